/*
 * Remembers the content hash of the last item sent, so the same content is not sent twice in a row.
 */
namespace TorroRa.Core.Capture;

public sealed class DedupCache
{
    private readonly object _gate = new();
    private string? _lastSentHash;

    public bool IsDuplicate(string hash)
    {
        lock (_gate) return string.Equals(_lastSentHash, hash, StringComparison.Ordinal);
    }

    public void Remember(string hash)
    {
        lock (_gate) _lastSentHash = hash;
    }
}
