/*
 * Declares presigned chunk transfer. Chunk checksums are registered to get a batch of presigned
 * targets, and wire bytes are then PUT straight to each target. Upload state can be read back for
 * a session, optionally with fresh presigns for the listed indexes.
 */
namespace TorroRa.Core.Net;

using System.IO;
using System.Threading.Tasks;
public interface IPresignedTransferApi
{
    Task<PresignedChunkBatch> PresignChunksAsync(
        string itemId, IReadOnlyList<ChunkChecksumRegistration> chunks, string uploadSessionId, string deviceSecret, CancellationToken ct);
    Task<UploadStateSnapshot> GetUploadStateAsync(
        string itemId, string uploadSessionId, string deviceSecret, CancellationToken ct,
        IReadOnlyCollection<int>? presignIndexes = null);
    /// <summary>
    /// Unlike the other calls, this one takes no device secret, only the target and the wire bytes.
    /// </summary>
    Task<PresignedPutResult> PutPresignedChunkAsync(PresignedChunkTarget target, ReadOnlyMemory<byte> wire, CancellationToken ct);

    Task DownloadItemChunkPresignedAsync(string itemId, int index, Stream destination, string deviceSecret, CancellationToken ct);
}

/// <summary>
/// Outcome of a presigned chunk PUT.
/// </summary>
public enum PresignedPutResult
{
    Stored,
    AlreadyStored,
    Expired,
}
