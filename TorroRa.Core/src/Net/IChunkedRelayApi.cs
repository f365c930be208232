/*
 * Declares the relay calls for chunked transfer. Begin returns a session, each chunk is then
 * uploaded by index under that session id, and finish turns the session into a created item.
 * Downloads fetch chunks by index into a caller's stream.
 */
namespace TorroRa.Core.Net;

using System.IO;
using System.Threading.Tasks;
public interface IChunkedRelayApi
{
    Task<BeginChunkedUploadResponse> BeginChunkedUploadAsync(BeginChunkedUploadRequest request, string deviceSecret, CancellationToken ct);

    /// <summary>
    /// The content length is passed beside the stream, so the body length must be known before the
    /// upload.
    /// </summary>
    Task UploadItemChunkAsync(string itemId, int index, Stream encryptedBody, long contentLength, string uploadSessionId, string deviceSecret, CancellationToken ct);

    Task<UploadStateSnapshot> GetUploadStateAsync(
        string itemId, string uploadSessionId, string deviceSecret, CancellationToken ct,
        IReadOnlyCollection<int>? presignIndexes = null);

    Task<CreateItemResponse> FinishChunkedUploadAsync(string itemId, string uploadSessionId, string deviceSecret, CancellationToken ct);

    Task DownloadItemChunkAsync(string itemId, int index, Stream destination, string deviceSecret, CancellationToken ct);
}
