/*
 * Holds the fixed arithmetic and checks that chunk senders and receivers share: files are cut into
 * 8 MiB plaintext pieces, each carried on the wire with 40 extra bytes, and every per-piece helper
 * first checks that the declared size and piece count agree. Each piece's additional data names
 * the item and piece index, and the last piece also binds the count and total size. A separate
 * record snapshots a local file's full path, length and last-write time.
 */
using System.Globalization;
using System.Text;

namespace TorroRa.Core.Transfers;

/// <summary>
/// Pure deterministic arithmetic and AAD construction shared by the chunked sender and receiver.
/// </summary>
public static class ChunkedTransferProtocol
{
    public const int Version = 1;

    public const long LegacyMaxPlaintextBytes = 10L * 1024 * 1024;
    public const int PlaintextChunkBytes = 8 * 1024 * 1024;
    public const int NonceBytes = 24;
    public const int TagBytes = 16;
    public const int WireOverheadBytes = NonceBytes + TagBytes;

    public static int GetChunkCount(long totalSizeBytes)
    {
        ArgumentOutOfRangeException.ThrowIfNegativeOrZero(totalSizeBytes);
        // Rounds the division up, so 20 MiB (20971520) gives (20971520 + 8388607) / 8388608 = 3;
        // the checked cast throws if the count exceeds int range.
        return checked((int)((totalSizeBytes + PlaintextChunkBytes - 1L) / PlaintextChunkBytes));
    }

    public static int GetPlaintextLength(long totalSizeBytes, int chunkCount, int index)
    {
        ValidateManifest(totalSizeBytes, chunkCount);
        ValidateIndex(index, chunkCount);
        // Every piece but the last is full size; the last takes the remainder, so 20 MiB in 3
        // pieces gives index 2 a length of 20971520 - 2 * 8388608 = 4194304.
        return index < chunkCount - 1
            ? PlaintextChunkBytes
            : checked((int)(totalSizeBytes - ((long)(chunkCount - 1) * PlaintextChunkBytes)));
    }

    public static int GetWireLength(long totalSizeBytes, int chunkCount, int index)
        => checked(GetPlaintextLength(totalSizeBytes, chunkCount, index) + WireOverheadBytes);

    public static int PercentComplete(long completedBytes, long totalSizeBytes)
    {
        if (totalSizeBytes <= 0L || completedBytes <= 0L)
        {
            return 0;
        }

        // Rounds down, so 1 of 3 bytes reports 33, and any completed count at or past the total
        // reports 100.
        return completedBytes >= totalSizeBytes
            ? 100
            : checked((int)((completedBytes * 100L) / totalSizeBytes));
    }

    public static byte[] BuildAad(string itemId, int index, int chunkCount, long totalSizeBytes)
    {
        ValidateItemId(itemId);
        ValidateManifest(totalSizeBytes, chunkCount);
        ValidateIndex(index, chunkCount);

        // Only the final piece's data carries the count and total, e.g. "id:2:final:3:20971520"
        // versus "id:0"; invariant culture keeps the digits the same on every device.
        var aad = index == chunkCount - 1
            ? FormattableString.Invariant($"{itemId}:{index}:final:{chunkCount}:{totalSizeBytes}")
            : FormattableString.Invariant($"{itemId}:{index}");
        return Encoding.UTF8.GetBytes(aad);
    }

    public static void ValidateManifest(long totalSizeBytes, int chunkCount)
    {
        ArgumentOutOfRangeException.ThrowIfNegativeOrZero(totalSizeBytes);
        // A zero or negative count is rejected before comparing it with the count recomputed from
        // the size.
        if (chunkCount <= 0 || chunkCount != GetChunkCount(totalSizeBytes))
        {
            throw new InvalidDataException("Chunk count does not match the declared plaintext size.");
        }

    }

    /// <summary>
    /// Validates a chunked manifest, including its version and the legacy size boundary.
    /// </summary>
    public static void ValidateChunkedManifest(long totalSizeBytes, int chunkCount, int version)
    {
        if (version != Version)
        {
            throw new NotSupportedException($"Unsupported chunk version {version}.");
        }

        // Sizes up to and including exactly 10 MiB are refused here.
        if (totalSizeBytes <= LegacyMaxPlaintextBytes)
        {
            throw new InvalidDataException("Chunked items must be larger than the legacy boundary.");
        }

        ValidateManifest(totalSizeBytes, chunkCount);
    }

    private static void ValidateIndex(int index, int chunkCount)
    {
        if (index < 0 || index >= chunkCount)
        {
            throw new ArgumentOutOfRangeException(nameof(index));
        }
    }

    private static void ValidateItemId(string itemId)
    {
        // Checks short-circuit in order: parsing needs the hyphenated form, the round trip rejects
        // uppercase, and the version and variant characters are only indexed once the length of 36
        // is assured.
        if (!Guid.TryParseExact(itemId, "D", out var parsed) ||
            !string.Equals(parsed.ToString("D"), itemId, StringComparison.Ordinal) ||
            itemId[14] != '4' ||
            itemId[19] is not ('8' or '9' or 'a' or 'b'))
        {
            throw new ArgumentException("Chunk item id must be a canonical lowercase UUIDv4.", nameof(itemId));
        }

    }
}

/// <summary>
/// Exact local file snapshot.
/// </summary>
public sealed record ChunkedUploadSource(
    string Path,
    long SizeBytes,
    long ModifiedUtcTicks)
{
    /// <summary>
    /// Returns null for a blank path, a missing file, or any of the caught exceptions; FullName
    /// turns a relative path into an absolute one.
    /// </summary>
    public static ChunkedUploadSource? ForFile(string path)
    {
        if (string.IsNullOrWhiteSpace(path))
        {
            return null;
        }

        try
        {
            var info = new FileInfo(path);
            return info.Exists
                ? new ChunkedUploadSource(info.FullName, info.Length, info.LastWriteTimeUtc.Ticks)
                : null;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or ArgumentException or NotSupportedException)
        {
            return null;
        }
    }
}
