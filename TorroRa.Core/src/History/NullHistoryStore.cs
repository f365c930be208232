/*
 * Implements IHistoryStore without any storage. Writes are discarded and reads return an empty
 * list or null. Success flags come back false and counts come back zero. Callers therefore always
 * see an empty history, and nothing they do can change it.
 */
namespace TorroRa.Core.History;

/// <summary>
/// A store that remembers nothing and serves nothing. Used when there is no usable
/// data directory, so the app still runs and History simply shows as empty.
/// </summary>
public sealed class NullHistoryStore : IHistoryStore
{
    public void Upsert(HistoryEntry entry)
    {
    }

    public IReadOnlyList<HistoryListItem> List(int limit)
    {
        // Array.Empty returns a shared empty array, so each call allocates nothing.
        return Array.Empty<HistoryListItem>();
    }

    public string? LoadText(string itemId, HistoryDirection direction)
    {
        return null;
    }

    public byte[]? LoadImage(string itemId, HistoryDirection direction)
    {
        return null;
    }

    /// <summary>
    /// False tells the caller that no thumbnail was attached.
    /// </summary>
    public bool SetThumbnail(string itemId, HistoryDirection direction, byte[] thumbnailJpeg)
    {
        return false;
    }

    public bool Remove(string itemId, HistoryDirection direction)
    {
        return false;
    }

    public void Clear()
    {
    }

    public int PruneOlderThan(DateTimeOffset cutoff)
    {
        return 0;
    }

    /// <summary>
    /// Always zero, which matches List returning no rows.
    /// </summary>
    public int Count()
    {
        return 0;
    }

    public void Housekeeping()
    {
    }
}
