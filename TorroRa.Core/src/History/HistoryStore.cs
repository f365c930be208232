/*
 * Declares the local history store and the enums its callers use for filter, copy kind, direction,
 * lock state, image state and path rejection. Loads, thumbnails and removals address an entry by
 * item id together with direction, so both values are needed to reach a row. The store also offers
 * clearing, age-based pruning, counting and housekeeping.
 */
namespace TorroRa.Core.History;

public enum HistoryFilter { All, Received, Sent }

public enum HistoryCopyKind { None, Text, File, Image }

public enum HistoryAccess { Unknown, Locked, Unlocked, Pending }

public interface IHistoryStore
{
    void Upsert(HistoryEntry entry);
    /// <summary>List display rows.</summary>
    IReadOnlyList<HistoryListItem> List(int limit);
    /// <summary>Stored text or file path, or null when unavailable.</summary>
    string? LoadText(string itemId, HistoryDirection direction);
    /// <summary>Raw image bytes, or null when unavailable.</summary>
    byte[]? LoadImage(string itemId, HistoryDirection direction);
    /// <summary>Stores a display thumbnail for the entry.</summary>
    bool SetThumbnail(string itemId, HistoryDirection direction, byte[] thumbnailJpeg);
    /// <summary>
    /// Returns a bool, so callers can tell whether a matching entry was there to remove.
    /// </summary>
    bool Remove(string itemId, HistoryDirection direction);
    void Clear();
    /// <summary>Delete entries older than <paramref name="cutoff"/>; returns rows removed.</summary>
    int PruneOlderThan(DateTimeOffset cutoff);
    int Count();
    void Housekeeping();
}
