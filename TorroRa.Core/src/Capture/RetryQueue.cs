/*
 * Uploads that failed for a passing reason, oldest first. The list handed in is the one persisted
 * in AppState, so uploads left from a previous run are sent first; Changed tells the owner to save.
 */
using TorroRa.Core.Net;

namespace TorroRa.Core.Capture;

public sealed class RetryQueue(List<QueuedUpload> pendingUploads)
{
    private readonly object _gate = new();
    private readonly List<QueuedUpload> _items = new(pendingUploads);

    public event Action? Changed;

    public int Count
    {
        get { lock (_gate) return _items.Count; }
    }

    public void Enqueue(QueuedUpload upload)
    {
        lock (_gate) _items.Add(upload);
        Changed?.Invoke();
    }

    public bool TryPeek(out QueuedUpload upload)
    {
        lock (_gate)
        {
            upload = _items.Count > 0 ? _items[0] : null!;
            return _items.Count > 0;
        }
    }

    /// <summary>Removes the head only while it is still <paramref name="expected"/>.</summary>
    public bool TryRemoveHead(QueuedUpload expected)
    {
        lock (_gate)
        {
            if (_items.Count == 0 || !ReferenceEquals(_items[0], expected)) return false;
            _items.RemoveAt(0);
        }
        Changed?.Invoke();
        return true;
    }

    public bool TryReplaceHead(QueuedUpload expected, QueuedUpload replacement)
    {
        lock (_gate)
        {
            if (_items.Count == 0 || !ReferenceEquals(_items[0], expected)) return false;
            _items[0] = replacement;
        }
        Changed?.Invoke();
        return true;
    }

    public IReadOnlyList<QueuedUpload> Snapshot()
    {
        lock (_gate) return _items.ToArray();
    }
}
