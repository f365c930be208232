/*
 * Judges decrypted thumbnail bytes without decoding them. IsAcceptable checks emptiness and the
 * byte cap, then the JPEG start-of-image magic, then the dimensions. It gets those dimensions from
 * TryReadSize, which walks the marker segments up to the first start-of-frame header. JpegSize
 * carries the width and height back to the caller. HistoryThumbnailFetcher calls IsAcceptable
 * before anything is stored.
 */
namespace TorroRa.Core.History;

/// <summary>
/// A decoded JPEG's pixel dimensions, read from the markers without a decoder.
/// </summary>
public readonly record struct JpegSize(int Width, int Height)
{
    /// <summary>
    /// For example, 512x384 and 384x512 both have a long edge of 512.
    /// </summary>
    public int LongEdge => Math.Max(Width, Height);
}

/// <summary>
/// Pure rules for the thumbnails TorroRa keeps in History: what is an acceptable
/// size, what is actually a JPEG, and its dimensions. None of this resizes anything
/// or links an image library: resizing happens on the phone before encryption, which
/// is the one place the plaintext still exists.
/// </summary>
public static class HistoryThumbnailPolicy
{
    /// <summary>The ceiling for a stored thumbnail's long edge, in pixels.</summary>
    public const int MaxLongEdge = 512;

    /// <summary>
    /// A candidate is acceptable when it is a real JPEG, non-empty, no larger than
    /// <see cref="HistoryRetention.MaxThumbnailBytes"/>, and its long edge is at most
    /// <see cref="MaxLongEdge"/>.
    /// </summary>
    public static bool IsAcceptable(byte[]? candidate)
    {
        // This overload discards the dimensions and keeps only the verdict.
        return IsAcceptable(candidate, out _);
    }

    public static bool IsAcceptable(byte[]? candidate, out JpegSize size)
    {
        // When TryReadSize succeeds but a later check fails, size still holds the dimensions it
        // read.
        size = default;
        if (candidate is null || candidate.Length == 0)
        {
            return false;
        }
        // The byte cap is checked before parsing, so an oversized candidate is never walked.
        if (candidate.Length > HistoryRetention.MaxThumbnailBytes)
        {
            return false;
        }
        if (!HasJpegMagic(candidate))
        {
            return false;
        }
        if (!TryReadSize(candidate, out size))
        {
            return false;
        }
        // A frame header that declares zero width or height is refused, even though it parsed.
        if (size.Width <= 0 || size.Height <= 0)
        {
            return false;
        }
        // The limit is inclusive: 512x512 passes, while 640x480 fails because its long edge is
        // 640.
        return size.LongEdge <= MaxLongEdge;
    }

    /// <summary>
    /// True when the bytes start with the JPEG start-of-image marker. PNG, GIF and
    /// WEBP do not, which is how a thumbnail that is not a JPEG is refused.
    /// </summary>
    public static bool HasJpegMagic(byte[]? candidate)
    {
        // The first two bytes are the FF D8 start of image, and the third must be FF to begin the
        // next marker.
        return candidate is not null
            && candidate.Length >= 3
            && candidate[0] == 0xFF
            && candidate[1] == 0xD8
            && candidate[2] == 0xFF;
    }

    /// <summary>
    /// Reads the pixel dimensions off the JPEG markers without a decoder: the start of
    /// frame header carries them. Walks segments from the SOI; any stream that is not
    /// walkable, including one that was never really a JPEG, returns false.
    /// </summary>
    public static bool TryReadSize(byte[] jpeg, out JpegSize size)
    {
        ArgumentNullException.ThrowIfNull(jpeg);
        size = default;
        if (!HasJpegMagic(jpeg))
        {
            return false;
        }
        // SOI (2 bytes), then segments: 0xFF <marker> <length:2, big endian>.
        var i = 2;
        // The loop keeps i+3 in range so the marker and its two-byte length can both be read.
        while (i + 3 < jpeg.Length)
        {
            // Bytes that are not FF are skipped one at a time until a marker appears.
            if (jpeg[i] != 0xFF)
            {
                i++;
                continue;
            }
            var marker = jpeg[i + 1];
            i += 2;
            // TEM and a repeated SOI stand alone and have no length field to skip.
            if (marker == 0x01 || marker == 0xD8)
            {
                continue;
            }
            // The restart markers RST0 to RST7 also carry no length.
            if (marker >= 0xD0 && marker <= 0xD7)
            {
                continue;
            }
            if (marker == 0xFF)
            {
                // fill byte, the next byte is the real marker
                i--;
                // After i += 2 and i--, i points at the second FF, so the next pass reads that
                // byte as the start of the marker.
                continue;
            }
            if (marker == 0xD9 || marker == 0xDA)
            {
                // end of image, or start of scan with no frame header before it
                return false;
            }
            // Two bytes are needed for the segment length.
            if (i + 1 >= jpeg.Length)
            {
                return false;
            }
            // The length is big-endian and counts its own two bytes, so a value under 2 is
            // malformed. Adding it to i lands on the next marker.
            var length = (jpeg[i] << 8) | jpeg[i + 1];
            if (length < 2)
            {
                return false;
            }
            // start-of-frame markers carry the dimensions; DHT, JPG and DAC do not
            var isStartOfFrame = marker >= 0xC0
                && marker <= 0xCF
                && marker != 0xC4
                && marker != 0xC8
                && marker != 0xCC;
            // This covers SOF0 to SOF15, except C4, C8 and CC.
            if (isStartOfFrame)
            {
                // segment: length, then precision byte, then height, then width
                if (i + 6 >= jpeg.Length)
                {
                    return false;
                }
                // i points at the high byte of the length, so precision is at i+2, height at
                // i+3..4 and width at i+5..6. For example, the bytes 00 11 08 01 E0 02 80 give
                // height 480 and width 640.
                var height = (jpeg[i + 3] << 8) | jpeg[i + 4];
                var width = (jpeg[i + 5] << 8) | jpeg[i + 6];
                // The first start-of-frame segment decides the size, and later segments are never
                // examined.
                size = new JpegSize(width, height);
                return true;
            }
            // The whole segment is skipped; an APP0 segment of length 16 moves i 16 bytes past its
            // marker.
            i += length;
        }
        // The bytes ran out before any frame header was found.
        return false;
    }
}
