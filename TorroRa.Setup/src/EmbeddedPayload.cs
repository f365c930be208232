/*
 * The payload embedded in the setup program: a zip archive holding TorroRa-Setup.ps1 and the app,
 * and a manifest with one "sha256 relative-path" line per file to extract.
 */
using System.IO.Compression;
using System.Reflection;
using System.Security.Cryptography;

namespace TorroRa.Setup;

internal sealed record PayloadManifestEntry(string Sha256, string Path);

internal sealed record PayloadManifest(IReadOnlyList<PayloadManifestEntry> Files);

internal sealed class PayloadArchive(Stream stream) : IAsyncDisposable
{
    public ZipArchive Zip { get; } = new(stream, ZipArchiveMode.Read);

    public ValueTask DisposeAsync()
    {
        Zip.Dispose();
        stream.Dispose();
        return default;
    }
}

internal static class EmbeddedPayload
{
    private const string ArchiveResource = "TorroRa.Setup.Payload.payload.zip";
    private const string ManifestResource = "TorroRa.Setup.Payload.manifest.txt";

    public static PayloadManifest ReadManifest()
    {
        using var reader = new StreamReader(Open(ManifestResource));
        var files = new List<PayloadManifestEntry>();
        while (reader.ReadLine() is { } line)
        {
            if (string.IsNullOrWhiteSpace(line)) continue;
            var space = line.IndexOf(' ');
            if (space <= 0) throw new InvalidDataException("The setup manifest has an unreadable line.");
            files.Add(new PayloadManifestEntry(line.Substring(0, space), line.Substring(space + 1).Replace('\\', '/')));
        }
        return new PayloadManifest(files);
    }

    public static PayloadArchive OpenArchive() => new(Open(ArchiveResource));

    private static Stream Open(string name) =>
        Assembly.GetExecutingAssembly().GetManifestResourceStream(name)
        ?? throw new InvalidDataException($"The setup program lacks its resource {name}.");
}

internal static class PayloadExtractor
{
    /// <summary>
    /// Extracts each file the manifest names into `directory`, refusing paths that leave it and
    /// files whose SHA-256 differs from the manifest.
    /// </summary>
    public static async Task ExtractAsync(
        PayloadArchive archive,
        PayloadManifest manifest,
        string directory,
        CancellationToken cancellationToken)
    {
        var root = Path.GetFullPath(directory).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
        foreach (var file in manifest.Files)
        {
            cancellationToken.ThrowIfCancellationRequested();
            var entry = archive.Zip.GetEntry(file.Path)
                ?? throw new InvalidDataException($"The setup archive lacks {file.Path}.");
            var destination = Path.GetFullPath(Path.Combine(root, file.Path));
            if (!destination.StartsWith(root, StringComparison.OrdinalIgnoreCase))
            {
                throw new InvalidDataException($"The setup archive path {file.Path} leaves the install folder.");
            }

            Directory.CreateDirectory(Path.GetDirectoryName(destination)!);
            using var sha256 = SHA256.Create();
            using (var source = entry.Open())
            using (var target = new FileStream(destination, FileMode.Create, FileAccess.Write))
            using (var hashing = new CryptoStream(target, sha256, CryptoStreamMode.Write))
            {
                await source.CopyToAsync(hashing, 81920, cancellationToken);
            }

            var actual = BitConverter.ToString(sha256.Hash!).Replace("-", "");
            if (!string.Equals(actual, file.Sha256, StringComparison.OrdinalIgnoreCase))
            {
                throw new InvalidDataException($"The setup file {file.Path} is damaged.");
            }
        }
    }
}
