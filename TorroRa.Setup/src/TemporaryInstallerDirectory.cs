/*
 * Creates a uniquely named folder directly under the user's temp path. It deletes a folder only
 * when it sits directly in that temp root and its name starts with the setup prefix; any other
 * path throws rather than being removed.
 */
namespace TorroRa.Setup;

internal static class TemporaryInstallerDirectory
{
    private const string DirectoryPrefix = "TorroRa-Setup-";

    public static string Create()
    {
        // The "N" format gives 32 hex digits without dashes, so each run gets its own folder.
        var directory = Path.Combine(Path.GetTempPath(), DirectoryPrefix + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(directory);
        return directory;
    }

    public static void Delete(string path)
    {
        // A blank or already missing path is a no-op.
        if (string.IsNullOrWhiteSpace(path) || !Directory.Exists(path)) return;

        // Trailing separators are removed so `GetDirectoryName` returns the real parent. For
        // example, a path ending in `TorroRa-Setup-abc\` gives the temp root, which is trimmed
        // the same way.
        var fullPath = Path.GetFullPath(path).TrimEnd(
            Path.DirectorySeparatorChar,
            Path.AltDirectorySeparatorChar);
        var temporaryRoot = Path.GetFullPath(Path.GetTempPath()).TrimEnd(
            Path.DirectorySeparatorChar,
            Path.AltDirectorySeparatorChar);
        // Nested folders or folders with other names fail this check and are never deleted
        // recursively.
        if (!string.Equals(Path.GetDirectoryName(fullPath), temporaryRoot, StringComparison.OrdinalIgnoreCase)
            || !Path.GetFileName(fullPath).StartsWith(DirectoryPrefix, StringComparison.Ordinal))
        {
            throw new InvalidOperationException("The temporary installer folder did not have the expected location.");
        }

        Directory.Delete(fullPath, recursive: true);
    }
}
