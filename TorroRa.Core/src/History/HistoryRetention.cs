/*
 * Holds the numeric limits that History enforces and two pure string helpers that apply them.
 * CapText cuts text to a UTF-8 byte ceiling without splitting a character, and Snippet flattens
 * text into a single line for list rows. Other code reads the constants directly; for example,
 * HistoryThumbnailPolicy checks thumbnails against MaxThumbnailBytes. All members are static, so
 * no state is shared.
 */
using System.Text;

namespace TorroRa.Core.History;

/// <summary>
/// Pure retention and trimming rules for History v1. History prunes rows older
/// than <see cref="MaxAge"/>, caps stored text at <see cref="MaxTextBytes"/>, and
/// refuses to keep an image file larger than <see cref="MaxImageBytes"/>. Kept free
/// of I/O so it is unit testable.
/// </summary>
public static class HistoryRetention
{
    /// <summary>
    /// Thumbnails arrive by history-id after the row exists, at most 512px on the
    /// long edge. 200KB covers that ceiling.
    /// </summary>
    public const int MaxThumbnailBytes = 200 * 1024;

    /// <summary>Where list snippets stop.</summary>
    public const int SnippetMaxChars = 200;

    /// <summary>
    /// Truncates long text to <see cref="MaxTextBytes"/> of UTF-8, backing off so it
    /// never cuts a multi-byte character in half. Short text is returned unchanged.
    /// </summary>
    public static string CapText(string text)
    {
        // Null or empty input comes back as is, so a null passes through without an exception.
        if (string.IsNullOrEmpty(text))
        {
            return text;
        }
        var bytes = Encoding.UTF8.GetBytes(text);
        // MaxTextBytes is 65536 bytes, and text at or under that size returns the same string
        // instance.
        if (bytes.Length <= MaxTextBytes)
        {
            return text;
        }
        // The byte at index cut is the first byte to be dropped. That index is in range because
        // the array is known to be longer than MaxTextBytes.
        var cut = MaxTextBytes;
        // UTF-8 continuation bytes have 10 as their top bits. If a 3-byte character starts at
        // 65535, then byte 65536 is a continuation, so cut steps back to 65535 and the kept prefix
        // is 65535 bytes.
        while (cut > 0 && (bytes[cut] & 0xC0) == 0x80)
        {
            cut--;
        }
        // Only the prefix is decoded, so the result never exceeds MaxTextBytes of UTF-8.
        return Encoding.UTF8.GetString(bytes, 0, cut);
    }

    /// <summary>
    /// A one-line preview for the list from the stored text. Newlines and carriage
    /// returns become spaces and the result is trimmed of both ends. Longer than
    /// <see cref="SnippetMaxChars"/> is cut to that many characters without a marker:
    /// the view decides whether to show an ellipsis. Empty text stays empty.
    /// </summary>
    public static string Snippet(string text)
    {
        if (string.IsNullOrEmpty(text))
        {
            return text;
        }
        // Each CR and each LF is replaced separately, so CRLF becomes two spaces. Inner runs of
        // spaces are kept, and only the ends are trimmed.
        var flat = text.Replace('\r', ' ').Replace('\n', ' ').Trim();
        // The limit counts UTF-16 characters, not bytes, so a 250-character flattened string keeps
        // its first 200.
        return flat.Length <= SnippetMaxChars ? flat : flat.Substring(0, SnippetMaxChars);
    }

    /// <summary>Rows older than this are pruned.</summary>
    public static readonly TimeSpan MaxAge = TimeSpan.FromDays(90);

    /// <summary>At most this many rows are kept.</summary>
    public const int MaxRows = 1000;

    /// <summary>Text longer than this is truncated when recorded.</summary>
    public const int MaxTextBytes = 64 * 1024;

    /// <summary>An image file larger than this is not recorded.</summary>
    public const long MaxImageBytes = 10L * 1024 * 1024;
}
