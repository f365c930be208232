/*
 * Works on a caller-owned list kept oldest-first, because Save appends. FindResumable and Save
 * both mutate that list, so the stores shown call them under a lock.
 */
namespace TorroRa.Core.Transfers;

// Pure matching/remembering logic shared by the session stores: given the saved sessions and a new
// try at sending a file, pick the one to resume (or none), and record a new one.
public static class ChunkedUploadSessions
{
    /// <summary>
    /// Save drops entries from the front once past this count, so the oldest goes first.
    /// </summary>
    public const int MaximumRemembered = 8; // bound the persisted list

    // Return the most recent remembered session that matches the source file and its chunk plan; every
    // other remembered session for the same file is discarded.
    public static ChunkedUploadSessionRecord? FindResumable(
        List<ChunkedUploadSessionRecord> records, ChunkedUploadSource source,
        long totalSizeBytes, int chunkCount, int chunkVersion)
    {
        ArgumentNullException.ThrowIfNull(records);
        ArgumentNullException.ThrowIfNull(source);
        ChunkedUploadSessionRecord? match = null;
        // Walks newest to oldest so the first match found is the newest, and removing backwards
        // keeps the remaining indices valid. Example: entries A (same path, size changed), B and C
        // (both matching) return C, and A and B are removed.
        for (var i = records.Count - 1; i >= 0; i--)
        {
            var record = records[i];
            // Records for other files are left alone.
            if (!string.Equals(record.SourcePath, source.Path, StringComparison.OrdinalIgnoreCase)) continue;
            if (record.Matches(source, totalSizeBytes, chunkCount, chunkVersion) && match is null)
                match = record;
            else
                records.RemoveAt(i);   // a stale or older session for the same file
        }
        return match;
    }

    public static void Save(List<ChunkedUploadSessionRecord> records, ChunkedUploadSessionRecord record)
    {
        ArgumentNullException.ThrowIfNull(records);
        ArgumentNullException.ThrowIfNull(record);
        // Keeps at most one record per item id and per path, so saving a new session for a path
        // replaces any earlier one, even one under another id.
        records.RemoveAll(existing =>
            string.Equals(existing.ItemId, record.ItemId, StringComparison.Ordinal)
            || string.Equals(existing.SourcePath, record.SourcePath, StringComparison.OrdinalIgnoreCase));
        records.Add(record);
        while (records.Count > MaximumRemembered) records.RemoveAt(0);
    }

    public static void Remove(List<ChunkedUploadSessionRecord> records, string itemId)
    {
        ArgumentNullException.ThrowIfNull(records);
        records.RemoveAll(existing => string.Equals(existing.ItemId, itemId, StringComparison.Ordinal));
    }
}
