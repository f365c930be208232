/*
 * Turns a user-supplied name into one usable as a file name on disk, falling back to a generated
 * name when nothing usable remains.
 */
using TorroRa.Core.Model;

namespace TorroRa.Core.Transfers;

public static class TransferFileName
{
    private static readonly HashSet<string> ReservedBaseNames = new(
        ["CON", "PRN", "AUX", "NUL", "CLOCK$",
            .. Enumerable.Range(1, 9).Select(i => $"COM{i}"),
            .. Enumerable.Range(1, 9).Select(i => $"LPT{i}")],
        StringComparer.OrdinalIgnoreCase);

    // Accents, CJK and emoji are kept; this only replaces the characters that are unsafe in a file name.
    public static string Sanitize(string filename)
    {
        ArgumentNullException.ThrowIfNull(filename);
        var invalid = Path.GetInvalidFileNameChars().ToHashSet();
        // Characters the platform forbids and control characters below 0x20 become underscores.
        // Trailing spaces and dots are then trimmed, so a name like ". ." ends up empty.
        var result = new string(filename.Select(ch => invalid.Contains(ch) || ch < 0x20 ? '_' : ch).ToArray()).TrimEnd(' ', '.');
        if (result.Length == 0) return string.Empty;
        var dot = result.IndexOf('.');
        var extension = dot < 0 ? string.Empty : result.Substring(dot);
        var baseName = dot < 0 ? result : result.Substring(0, dot);
        // The part before the first dot is checked, as Windows does: "con.txt" becomes "con_.txt"
        // and "con.tar.gz" becomes "con_.tar.gz".
        if (ReservedBaseNames.Contains(baseName))
            result = baseName + "_" + extension;
        return result;
    }

    // Empty filenames, or ones that sanitize away entirely, fall back to a timestamped name.
    public static string SanitizeOrDefault(string? filename, ItemType type)
    {
        if (!string.IsNullOrWhiteSpace(filename))
        {
            var sanitized = Sanitize(filename);
            if (sanitized.Length > 0) return sanitized;
        }
        // Images get .png and every other type gets .bin; the timestamp uses local time to the
        // second.
        var extension = type == ItemType.Image ? ".png" : ".bin";
        return $"torrora-{DateTime.Now:yyyyMMdd-HHmmss}{extension}";
    }
}
