/*
 * Turns a byte count into a short label. Example: 1_500 gives "1.5 KB", and 1_250_000_000 gives
 * "1.25 GB". The decimal separator follows the current culture.
 */
namespace TorroRa.Core.Notifications;

public static class UserVisibleFileSize
{
    // SI decimal units (1 MB = 10^6 bytes).
    public const long BytesPerMegabyte = 1_000_000L;
    public const long BytesPerGigabyte = 1_000_000_000L;

    public static string Describe(long bytes)
    {
        // Zero and negative counts both read "0 MB".
        if (bytes <= 0)
            return "0 MB";
        if (bytes < 1_000)
            return $"{bytes} B";
        if (bytes < BytesPerMegabyte)
            return $"{bytes / 1_000.0:0.#} KB";
        if (bytes < BytesPerGigabyte)
            return $"{bytes / (double)BytesPerMegabyte:0.#} MB";

        return $"{bytes / (double)BytesPerGigabyte:0.##} GB";
    }
}
