/*
 * Receives a chunked, encrypted item. It checks the item's manifest fields, picks a free
 * destination name, and downloads the chunks with at most four in flight. Each chunk is read into
 * a size-capped memory buffer, decrypted, and written at its own offset in a hidden partial file.
 * The `written` and `completedChunks` counters are shared across tasks under one lock. Once the
 * loop ends, the totals and the file length are checked, the file is flushed and closed, and only
 * then renamed. Any exception deletes the partial file and rethrows.
 */
using System.IO;
using System.Security.Cryptography;
using Microsoft.Win32.SafeHandles;
using TorroRa.Core.Crypto;
using TorroRa.Core.Model;
using TorroRa.Core.Net;

namespace TorroRa.Core.Transfers;

public sealed class ChunkedFileReceiver
{
    /// <summary>
    /// Each active download holds one whole encrypted chunk in memory, so peak buffer use grows
    /// with this value.
    /// </summary>
    public const int DownloadConcurrency = 4;

    private readonly IChunkedRelayApi _relay;
    /// <summary>
    /// Set only when the relay object also implements the presigned interface; the choice is made
    /// once here and applies to every chunk.
    /// </summary>
    private readonly IPresignedTransferApi? _presigned;

    public ChunkedFileReceiver(IChunkedRelayApi relay)
    {
        ArgumentNullException.ThrowIfNull(relay);
        _relay = relay;
        _presigned = relay as IPresignedTransferApi;
    }

    public async Task<ReceivedFile> ReceiveAsync(
        ItemResponse item,
        byte[] itemKey,
        string deviceSecret,
        string destinationDirectory,
        CancellationToken ct,
        IProgress<ChunkedDownloadProgress>? progress = null)
    {
        ArgumentNullException.ThrowIfNull(item);
        ArgumentNullException.ThrowIfNull(itemKey);
        ArgumentException.ThrowIfNullOrWhiteSpace(destinationDirectory);
        if (!item.Chunked)
        {
            throw new InvalidDataException("Item is not marked as chunked.");
        }
        if (item.ChunkVersion is not { } chunkVersion)
        {
            throw new InvalidDataException("Chunk version is missing.");
        }
        if (item.ChunkCount is not { } chunkCount)
        {
            throw new InvalidDataException("Chunk count is missing.");
        }
        if (item.TotalSizeBytes is not { } totalSizeBytes)
        {
            throw new InvalidDataException("Total plaintext size is missing.");
        }
        // The item size must agree with the manifest total, so a mismatch is rejected before any
        // directory or file is touched.
        if (item.SizeBytes != totalSizeBytes)
        {
            throw new InvalidDataException("Item size does not match its chunk manifest.");
        }
        ChunkedTransferProtocol.ValidateChunkedManifest(totalSizeBytes, chunkCount, chunkVersion);

        var type = ItemTypeExtensions.FromWire(item.Type);
        Directory.CreateDirectory(destinationDirectory);
        var filename = TransferFileName.SanitizeOrDefault(item.Filename, type);
        // The partial name adds a leading dot and a fresh GUID, so "a.pdf" becomes ".a.pdf.<32 hex
        // digits>.partial". Two receives of the same name therefore never share a temporary file.
        var destination = UniquePath(Path.Combine(destinationDirectory, filename));
        var partial = Path.Combine(
            destinationDirectory,
            $".{Path.GetFileName(destination)}.{Guid.NewGuid():N}.partial");
        long written = 0;
        var completedChunks = 0;
        var gate = new object();

        try
        {
            // CreateNew throws if the partial path already exists. Each write seeks to its explicit
            // offset under a lock, so the parallel tasks never share a stream position.
            using (var handle = new FileStream(
                partial,
                FileMode.CreateNew,
                FileAccess.Write,
                FileShare.None,
                4096,
                FileOptions.Asynchronous))
            {
                await Parallel.ForEachAsync(
                    Enumerable.Range(0, chunkCount),
                    new ParallelOptions
                    {
                        MaxDegreeOfParallelism = DownloadConcurrency,
                        CancellationToken = ct,
                    },
                    async (index, token) =>
                    {
                        // The buffer is capped at the expected length. A longer body throws while
                        // downloading, and a shorter one fails the exact-length check below.
                        var expectedWireLength = ChunkedTransferProtocol.GetWireLength(totalSizeBytes, chunkCount, index);
                        using var encrypted = new LengthLimitedMemoryStream(expectedWireLength);
                        await DownloadChunkAsync(item.ItemId, index, encrypted, deviceSecret, token).ConfigureAwait(false);
                        if (encrypted.Length != expectedWireLength)
                        {
                            throw new CryptographicException(
                                $"Chunk {index} wire body must be exactly {expectedWireLength} bytes.");
                        }
                        var plaintext = PocketCrypto.DecryptChunk(
                            encrypted.ToArray(),
                            itemKey,
                            item.ItemId,
                            index,
                            chunkCount,
                            totalSizeBytes);
                        // Chunks are laid out at a fixed stride of 8388608 bytes, so chunk 2 lands
                        // at offset 16777216 no matter which order the downloads finish in.
                        var plaintextOffset = (long)index * ChunkedTransferProtocol.PlaintextChunkBytes;
                        lock (handle)
                        {
                            handle.Position = plaintextOffset;
                            handle.Write(plaintext, 0, plaintext.Length);
                        }
                        // Tasks finish in any order, so progress reflects bytes completed so far,
                        // not the highest index done. The lock keeps the two counters and each
                        // report consistent with each other.
                        lock (gate)
                        {
                            written += plaintext.Length;
                            completedChunks++;
                            progress?.Report(new ChunkedDownloadProgress(
                                filename,
                                ChunkedTransferProtocol.PercentComplete(written, totalSizeBytes),
                                written,
                                totalSizeBytes));
                        }
                    }).ConfigureAwait(false);

                // This catches chunks that decrypted to unexpected sizes, which could leave gaps
                // or run past the declared total even when every chunk succeeded.
                if (completedChunks != chunkCount
                    || written != totalSizeBytes
                    || handle.Length != totalSizeBytes)
                {
                    throw new InvalidDataException("Downloaded chunks do not complete the declared file.");
                }

                // Flushes while the handle is still open, so data is on disk before the using
                // block closes it and the rename happens.
                handle.Flush(true);
            }

            // Runs after the handle is disposed. File.Move without overwrite throws if the
            // destination appeared meanwhile, and the catch block then removes the partial file.
            File.Move(partial, destination);
            return new ReceivedFile(destination, written);
        }
        catch
        {
            // Failures during cleanup are swallowed, so the bare throw below rethrows the original
            // exception.
            try
            {
                if (File.Exists(partial))
                {
                    File.Delete(partial);
                }
            }
            catch
            {
                // Preserve the original transfer or cryptographic failure.
            }
            throw;
        }
    }

    private Task DownloadChunkAsync(
        string itemId,
        int index,
        Stream destination,
        string deviceSecret,
        CancellationToken ct)
    {
        // Both paths stream the chunk body into the caller's buffer, which enforces the length
        // cap.
        return _presigned is null
            ? _relay.DownloadItemChunkAsync(itemId, index, destination, deviceSecret, ct)
            : _presigned.DownloadItemChunkPresignedAsync(itemId, index, destination, deviceSecret, ct);
    }

    /// <summary>
    /// The original name is returned when free; otherwise it counts upward: if "photo.jpg" and
    /// "photo (1).jpg" exist, this returns "photo (2).jpg". The loop has no upper bound.
    /// </summary>
    private static string UniquePath(string path)
    {
        if (!File.Exists(path))
        {
            return path;
        }
        var directory = Path.GetDirectoryName(path)!;
        var name = Path.GetFileNameWithoutExtension(path);
        var extension = Path.GetExtension(path);
        for (var copy = 1; ; copy++)
        {
            var candidate = Path.Combine(directory, $"{name} ({copy}){extension}");
            if (!File.Exists(candidate))
            {
                return candidate;
            }
        }
    }

    /// <summary>
    /// Initial capacity equals the cap. All four write overloads check the limit before delegating,
    /// so no write path can skip it.
    /// </summary>
    private sealed class LengthLimitedMemoryStream(int maximumLength) : MemoryStream(maximumLength)
    {
        private readonly long _maximumLength = maximumLength;

        public override void Write(byte[] buffer, int offset, int count)
        {
            EnsureCapacity(count);
            base.Write(buffer, offset, count);
        }

#if NETCOREAPP
        public override void Write(ReadOnlySpan<byte> buffer)
        {
            EnsureCapacity(buffer.Length);
            base.Write(buffer);
        }
#endif

        public override Task WriteAsync(
            byte[] buffer, int offset, int count, CancellationToken cancellationToken)
        {
            EnsureCapacity(count);
            return base.WriteAsync(buffer, offset, count, cancellationToken);
        }

#if NETCOREAPP
        public override ValueTask WriteAsync(
            ReadOnlyMemory<byte> buffer, CancellationToken cancellationToken = default)
        {
            EnsureCapacity(buffer.Length);
            return base.WriteAsync(buffer, cancellationToken);
        }
#endif

        private void EnsureCapacity(int additionalBytes)
        {
            // Checks against Position, not Length: with a cap of 100 and Position 90, a 20-byte
            // write throws before any byte is stored.
            if (Position + additionalBytes > _maximumLength)
            {
                throw new InvalidDataException("Encrypted chunk exceeds its declared wire length.");
            }
        }
    }
}

/// <summary>
/// An IOException subtype that carries only a message.
/// </summary>
public sealed class ChunkedSourceChangedException(string message) : IOException(message);
