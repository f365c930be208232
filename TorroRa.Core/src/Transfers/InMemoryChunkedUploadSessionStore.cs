/*
 * Keeps the records in a list guarded by one lock, and each member hands the matching and trimming
 * rules to ChunkedUploadSessions under that lock; nothing is written to storage.
 */
namespace TorroRa.Core.Transfers;

// Holds remembered chunked uploads in memory and answers: when the user sends the same file again,
// is there one we can resume, and which of its chunks are already confirmed?
public sealed class InMemoryChunkedUploadSessionStore : IChunkedUploadSessionStore
{
    private readonly List<ChunkedUploadSessionRecord> _records = [];
    private readonly object _gate = new();

    public IReadOnlyList<ChunkedUploadSessionRecord> Records
    {
        // Returns a copied list so callers can enumerate it without the lock, though the record
        // objects inside are shared.
        get { lock (_gate) return _records.ToList(); }
    }

    public ChunkedUploadSessionRecord? FindResumable(ChunkedUploadSource source, long totalSizeBytes, int chunkCount, int chunkVersion)
    {
        ArgumentNullException.ThrowIfNull(source);
        lock (_gate) return ChunkedUploadSessions.FindResumable(_records, source, totalSizeBytes, chunkCount, chunkVersion);
    }

    public void Save(ChunkedUploadSessionRecord record, Action? change = null)
    {
        ArgumentNullException.ThrowIfNull(record);
        lock (_gate)
        {
            // The caller's change runs inside the same lock just before saving, so its edits to
            // the record land together with the save.
            change?.Invoke();
            ChunkedUploadSessions.Save(_records, record);
        }
    }

    public void NoteProgress(ChunkedUploadSessionRecord record, Action? change = null) => Save(record, change);

    public void Remove(string itemId)
    {
        lock (_gate) ChunkedUploadSessions.Remove(_records, itemId);
    }
}
