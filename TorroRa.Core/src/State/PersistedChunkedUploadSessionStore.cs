/*
 * Keeps remembered chunked uploads in the app state's ChunkedUploads list and calls the supplied
 * save action to persist them. Every operation runs through one synchronizing wrapper, either the
 * host's or a private lock, and the shared ChunkedUploadSessions rules do the matching. Save
 * writes every time, Remove only when a record was removed, and FindResumable only when it
 * discarded stale ones. NoteProgress updates memory on each call but writes only once the interval
 * has passed since the last write of any kind.
 */
using System.Diagnostics;
using TorroRa.Core.Transfers;

namespace TorroRa.Core.State;

// Adapts AppState as the shared chunk-session code's storage API while preserving the state's
// persistence. The optional callback lets the host run each change under its own lock.
public sealed class PersistedChunkedUploadSessionStore : IChunkedUploadSessionStore
{
    public static readonly TimeSpan ConfirmationWriteInterval = TimeSpan.FromSeconds(2);

    private readonly AppState _state;
    private readonly Action _save;
    private readonly Action<Action> _synchronized;
    private readonly object _ownGate = new();
    /// <summary>
    /// Stopwatch timestamp of the last write; 0 means nothing has been written yet.
    /// </summary>
    private long _lastWriteTimestamp;

    public PersistedChunkedUploadSessionStore(
        AppState state,
        Action save,
        Action<Action>? synchronized = null)
    {
        ArgumentNullException.ThrowIfNull(state);
        ArgumentNullException.ThrowIfNull(save);
        _state = state;
        _save = save;
        // Without a host callback, a private lock serializes this store's own calls.
        _synchronized = synchronized ?? (change => { lock (_ownGate) { change(); } });
    }

    public ChunkedUploadSessionRecord? FindResumable(
        ChunkedUploadSource source, long totalSizeBytes, int chunkCount, int chunkVersion)
    {
        ArgumentNullException.ThrowIfNull(source);
        ChunkedUploadSessionRecord? match = null;
        _synchronized(() =>
        {
            var count = _state.ChunkedUploads.Count;
            match = ChunkedUploadSessions.FindResumable(
                _state.ChunkedUploads, source, totalSizeBytes, chunkCount, chunkVersion);
            // FindResumable may discard stale entries, so the state is written only when the count
            // shows that it did.
            if (_state.ChunkedUploads.Count != count) Write();
        });
        return match;
    }

    public void Save(ChunkedUploadSessionRecord record, Action? change = null)
    {
        ArgumentNullException.ThrowIfNull(record);
        _synchronized(() =>
        {
            change?.Invoke();
            ChunkedUploadSessions.Save(_state.ChunkedUploads, record);
            Write();
        });
    }

    // Confirmation-only progress only needs to survive a crash, not every chunk, so it is written
    // at most once per ConfirmationWriteInterval.
    public void NoteProgress(ChunkedUploadSessionRecord record, Action? change = null)
    {
        ArgumentNullException.ThrowIfNull(record);
        _synchronized(() =>
        {
            change?.Invoke();
            ChunkedUploadSessions.Save(_state.ChunkedUploads, record);
            // Any write resets the clock: after a Save at 0 s, progress at 1.5 s stays in memory
            // and the next call at 2.1 s writes.
            if (DueForWrite()) Write();
        });
    }

    public void Remove(string itemId) => _synchronized(() =>
    {
        var count = _state.ChunkedUploads.Count;
        ChunkedUploadSessions.Remove(_state.ChunkedUploads, itemId);
        if (_state.ChunkedUploads.Count != count) Write();
    });

    private bool DueForWrite() => _lastWriteTimestamp == 0
        || Stopwatch.GetElapsedTime(_lastWriteTimestamp) >= ConfirmationWriteInterval;

    private void Write()
    {
        _lastWriteTimestamp = Stopwatch.GetTimestamp();
        _save();
    }
}
