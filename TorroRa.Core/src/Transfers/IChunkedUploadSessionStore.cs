/*
 * Stores chunked upload sessions, so one that matches the source, total size, chunk count and
 * chunk version can be found and resumed; records are removed by item id.
 */
namespace TorroRa.Core.Transfers;

public interface IChunkedUploadSessionStore
{
    ChunkedUploadSessionRecord? FindResumable(ChunkedUploadSource source, long totalSizeBytes, int chunkCount, int chunkVersion);
    void Save(ChunkedUploadSessionRecord record, Action? change = null);
    void NoteProgress(ChunkedUploadSessionRecord record, Action? change = null);
    void Remove(string itemId);
}
