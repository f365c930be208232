/*
 * Holds the content this desktop just wrote to the clipboard, so the clipboard change that follows
 * is not captured and sent back. Each armed entry is consumed by the first capture that matches it.
 */
using System.Security.Cryptography;

namespace TorroRa.Core.Capture;

public sealed class OneShotContentSuppressor
{
    private readonly object _gate = new();
    private readonly HashSet<string> _contentHashes = new(StringComparer.Ordinal);
    private readonly HashSet<string> _filePaths = new(StringComparer.OrdinalIgnoreCase);

    public void Arm(byte[] content)
    {
        var hash = Hash(content);
        lock (_gate) _contentHashes.Add(hash);
    }

    public void ArmFilePaths(IEnumerable<string> paths)
    {
        lock (_gate)
        {
            foreach (var path in paths) _filePaths.Add(Path.GetFullPath(path));
        }
    }

    public void Clear()
    {
        lock (_gate)
        {
            _contentHashes.Clear();
            _filePaths.Clear();
        }
    }

    public bool ConsumeIfMatches(CaptureItem item)
    {
        if (item.Type == Model.ItemType.File && item.SourcePath is { } path)
        {
            return ConsumeIfMatchesFilePath(path);
        }

        var hash = Hash(item.Content);
        lock (_gate) return _contentHashes.Remove(hash);
    }

    public bool ConsumeIfMatchesFilePath(string path)
    {
        lock (_gate) return _filePaths.Remove(Path.GetFullPath(path));
    }

    internal static string Hash(byte[] content)
    {
        using var sha = SHA256.Create();
        return Convert.ToBase64String(sha.ComputeHash(content));
    }
}
