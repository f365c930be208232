/*
 * Manages the temporary folders for shares under a per-user local application data root.
 * TryDeleteOwned deletes a folder only if it sits directly under the root and is named as a
 * 32-hex-digit GUID ("N" format), refusing reparse points. ScavengeStale applies the same rules to
 * each child folder and deletes those last written at or before a cutoff, returning the count
 * deleted.
 */
namespace TorroRa.App;

internal static class ShareStagingDirectory
{
    public static string DefaultRoot { get; } = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "TorroRa", "ShareStaging");

    public static bool TryDeleteOwned(string root, string candidate)
    {
        if (string.IsNullOrWhiteSpace(root) || string.IsNullOrWhiteSpace(candidate)) return false;
        try
        {
            // Both paths are made absolute and stripped of trailing separators, so "C:\x\" and
            // "C:\x" compare equal, and the comparison ignores case.
            var rootName = Path.GetFullPath(root).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
            var candidateName = Path.GetFullPath(candidate).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
            var parent = Path.GetDirectoryName(candidateName)?.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
            var leaf = Path.GetFileName(candidateName);
            if (!string.Equals(parent, rootName, StringComparison.OrdinalIgnoreCase) || !Guid.TryParseExact(leaf, "N", out _)) return false;
            if (Directory.Exists(candidateName))
            {
                if ((File.GetAttributes(candidateName) & FileAttributes.ReparsePoint) != 0) return false;
                Directory.Delete(candidateName, true);
            }
            // True is also returned when the folder is already gone, since nothing owned remains.
            return true;
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or ArgumentException)
        {
            FileLog.Write("share staging cleanup failed: " + exception.Message);
            return false;
        }
    }

    public static int ScavengeStale(string root, TimeSpan maximumAge, DateTimeOffset now)
    {
        // A negative age would move the cutoff into the future and make every folder count as
        // stale.
        if (maximumAge < TimeSpan.Zero) throw new ArgumentOutOfRangeException(nameof(maximumAge));
        if (!Directory.Exists(root)) return 0;
        var deleted = 0;
        string[] children;
        try { children = Directory.GetDirectories(root, "*", SearchOption.TopDirectoryOnly); }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            FileLog.Write("share staging scavenging failed: " + exception.Message);
            return 0;
        }

        // For example, with maximumAge of two days, a folder whose last write was exactly two days
        // before now is deleted, because the test is <=.
        var cutoff = now - maximumAge;
        foreach (var child in children)
        {
            try
            {
                if (!Guid.TryParseExact(Path.GetFileName(child), "N", out _)
                    || (File.GetAttributes(child) & FileAttributes.ReparsePoint) != 0) continue;
                var lastWrite = new DateTimeOffset(Directory.GetLastWriteTimeUtc(child), TimeSpan.Zero);
                if (lastWrite <= cutoff && TryDeleteOwned(root, child)) deleted++;
            }
            catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or ArgumentException)
            {
                // A failure on one child is logged and the loop continues with the rest.
                FileLog.Write("share staging child cleanup failed: " + exception.Message);
            }
        }
        return deleted;
    }
}
