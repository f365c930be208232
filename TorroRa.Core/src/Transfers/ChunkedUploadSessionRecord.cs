/*
 * Holds the resume state of one chunked upload as plain settable properties, so a serializer can
 * read and write it whole. Matches decides whether a new send of a file may reuse this session, by
 * comparing the source file's identity and the chunk plan. Per-chunk digests, plaintext hashes and
 * nonces live in string-keyed dictionaries. Each is written by a Record method and read back by a
 * For method, which returns null when the index has no entry.
 */
using System.Globalization;
using System.Security.Cryptography;

namespace TorroRa.Core.Transfers;

// Remembers one chunked upload (the session id the workers joined plus which chunks are already
// confirmed and each one's digest) so re-sending the same file can resume it instead of starting
// over. Pure state + matching; the relay client does the I/O.
public sealed class ChunkedUploadSessionRecord
{
    /// <summary>
    /// Expected decoded nonce length in bytes; NonceFor rejects a value of any other length.
    /// </summary>
    private const int NonceSize = 24;

    public string ItemId { get; set; } = string.Empty;
    public string UploadSessionId { get; set; } = string.Empty;
    public string UploadGeneration { get; set; } = string.Empty;
    public string SourcePath { get; set; } = string.Empty;  // absolute device path of the source file...
    public long SourceSizeBytes { get; set; }                // ...and its size + last-write ticks
    public long SourceModifiedUtcTicks { get; set; }
    public string Filename { get; set; } = string.Empty;
    public long TotalSizeBytes { get; set; }
    public int ChunkCount { get; set; }
    public int ChunkVersion { get; set; }
    /// <summary>
    /// Indices in the order Confirm first saw them, without duplicates.
    /// </summary>
    public List<int> ConfirmedChunks { get; set; } = new();
    // Per-chunk digest of the encrypted body sent, keyed by chunk index.
    public Dictionary<string, string> ChunkChecksums { get; set; } = new();
    // Per-chunk nonce as base64 of the 24-byte nonce, keyed by chunk index. A stored value that is not
    // valid base64 or has the wrong length is treated as missing.
    public Dictionary<string, string> ChunkNonces { get; set; } = new();
    public Dictionary<string, string> ChunkPlaintextHashes { get; set; } = new();

    /// <summary>
    /// All conditions must hold. The path is compared ignoring case, while size and ticks must
    /// match exactly, so a file edited at the same size still fails once its last-write time moves.
    /// UploadGeneration and Filename are not compared.
    /// </summary>
    public bool Matches(ChunkedUploadSource source, long totalSizeBytes, int chunkCount, int chunkVersion)
        => !string.IsNullOrEmpty(ItemId)
            && !string.IsNullOrEmpty(UploadSessionId)
            && string.Equals(SourcePath, source.Path, StringComparison.OrdinalIgnoreCase)
            && SourceSizeBytes == source.SizeBytes
            && SourceModifiedUtcTicks == source.ModifiedUtcTicks
            && TotalSizeBytes == totalSizeBytes
            && ChunkCount == chunkCount
            && ChunkVersion == chunkVersion;

    /// <summary>
    /// Keys use the invariant culture, so index 12 is always stored as "12"; recording the same
    /// index again overwrites the earlier value.
    /// </summary>
    public void RecordChecksum(int index, string checksum) => ChunkChecksums[index.ToString(CultureInfo.InvariantCulture)] = checksum;

    public string? ChecksumFor(int index) =>
        ChunkChecksums.TryGetValue(index.ToString(CultureInfo.InvariantCulture), out var digest) ? digest : null;

    // SHA-256 of the chunk's exact plaintext bytes, as lowercase hex.
    public static string HashPlaintext(ReadOnlySpan<byte> plaintext)
        => Convert.ToHexString(SHA256.HashData(plaintext)).ToLowerInvariant();

    public void RecordPlaintextHash(int index, string hash) => ChunkPlaintextHashes[index.ToString(CultureInfo.InvariantCulture)] = hash;

    public string? PlaintextHashFor(int index) =>
        ChunkPlaintextHashes.TryGetValue(index.ToString(CultureInfo.InvariantCulture), out var hash) ? hash : null;

    public void RecordNonce(int index, byte[] nonce)
        => ChunkNonces[index.ToString(CultureInfo.InvariantCulture)] = Convert.ToBase64String(nonce);

    public byte[]? NonceFor(int index)
    {
        if (!ChunkNonces.TryGetValue(index.ToString(CultureInfo.InvariantCulture), out var value)) return null;
        try
        {
            // A malformed value throws FormatException, caught below; a well-formed one that
            // decodes to, say, 16 bytes falls through to null.
            var bytes = Convert.FromBase64String(value);
            return bytes.Length == NonceSize ? bytes : null;
        }
        catch (FormatException)
        {
            return null;
        }
    }

    public void Confirm(int index)
    {
        if (!ConfirmedChunks.Contains(index)) ConfirmedChunks.Add(index);
    }
}
