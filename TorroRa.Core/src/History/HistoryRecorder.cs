/*
 * Serialises history writes onto one chain of Task continuations. Record, AttachThumbnail and
 * PruneAged each append one action under the lock, and each action starts only after the previous
 * one finishes, on the default scheduler. RunSafely catches and logs, so one failed write does not
 * stop the ones queued after it. DrainAsync hands back the current end of the chain so callers can
 * wait for everything queued so far.
 */
namespace TorroRa.Core.History;

/// <summary>
/// Records transfers into a store off the caller's thread, so a slow or failing database can never
/// stall a transfer: every write is queued by the caller and performed in order on a background
/// continuation chain, and failures are logged, never thrown.
/// </summary>
public sealed class HistoryRecorder
{
    private readonly IHistoryStore _store;
    private readonly Action<string>? _log;
    private readonly object _gate = new();
    /// <summary>
    /// The last queued action; it is read and replaced only under _gate.
    /// </summary>
    private Task _tail = Task.CompletedTask;

    public HistoryRecorder(IHistoryStore store, Action<string>? log = null)
    {
        ArgumentNullException.ThrowIfNull(store);
        _store = store;
        _log = log;
    }

    public IHistoryStore Store => _store;

    /// <summary>Queues an upsert; returns immediately.</summary>
    public void Record(HistoryEntry entry)
    {
        ArgumentNullException.ThrowIfNull(entry);
        Enqueue(() => _store.Upsert(entry), $"record {entry.Direction.ToWire()} {entry.ItemId}");
    }

    /// <summary>Queues a derived thumbnail for an existing row; returns immediately.</summary>
    public void AttachThumbnail(string itemId, HistoryDirection direction, byte[] thumbnailJpeg)
    {
        ArgumentNullException.ThrowIfNull(thumbnailJpeg);
        Enqueue(() => _store.SetThumbnail(itemId, direction, thumbnailJpeg), $"thumbnail {itemId}");
    }

    /// <summary>
    /// Queues removal of rows older than the retention age. The cutoff is computed at call time; the
    /// pruning runs after every write queued before it.
    /// </summary>
    public void PruneAged(DateTimeOffset now)
    {
        // The cutoff is fixed now, so a prune that waits behind slow writes still removes rows
        // older than the caller's moment, not the moment it runs.
        var cutoff = now - HistoryRetention.MaxAge;
        Enqueue(() =>
        {
            var removed = _store.PruneOlderThan(cutoff);
            // Housekeeping runs after every prune, even when no rows were removed.
            _store.Housekeeping();
            if (removed > 0)
            {
                _log?.Invoke($"history: pruned {removed} rows past the age cap");
            }
        }, "prune");
    }

    /// <summary>Returns a task that completes when every write queued so far has finished.</summary>
    public Task DrainAsync()
    {
        lock (_gate)
        {
            // A snapshot: writes queued after this call are not covered by the returned task.
            return _tail;
        }
    }

    private void Enqueue(Action work, string description)
    {
        lock (_gate)
        {
            // The lock makes the read and replace of _tail atomic, so two concurrent callers
            // cannot chain onto the same tail and drop one action. The continuation runs whatever
            // the previous task's outcome, and RunSafely never lets an exception fault the chain.
            _tail = _tail.ContinueWith(_ => RunSafely(work, description), CancellationToken.None,
                TaskContinuationOptions.None, TaskScheduler.Default);
        }
    }

    private void RunSafely(Action work, string description)
    {
        try
        {
            work();
        }
        catch (Exception exception)
        {
            // Only the exception message is logged; the stack trace is not kept.
            _log?.Invoke($"history: {description} failed {exception.Message}");
        }
    }
}
