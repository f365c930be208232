/*
 * Decides when the same content copied twice is a double copy: the second copy must come at least
 * BurstMerge and at most Window after the first; sooner is one burst, later starts over.
 */
namespace TorroRa.Core.Capture;

public sealed class DoubleCopyDetector(TimeProvider time)
{
    public static readonly TimeSpan BurstMerge = TimeSpan.FromMilliseconds(150);
    public static readonly TimeSpan Window = TimeSpan.FromMilliseconds(1500);
    private string? _armedHash;
    private DateTimeOffset _armedAt;

    public DoubleCopyDecision Observe(string hash)
    {
        var now = time.GetUtcNow();
        if (_armedHash is not null && string.Equals(_armedHash, hash, StringComparison.Ordinal))
        {
            var elapsed = now - _armedAt;
            if (elapsed >= TimeSpan.Zero && elapsed < BurstMerge) return DoubleCopyDecision.BurstMerged;
            if (elapsed >= TimeSpan.Zero && elapsed <= Window)
            {
                Reset();
                return DoubleCopyDecision.Completed;
            }
        }

        _armedHash = hash;
        _armedAt = now;
        return DoubleCopyDecision.Awaiting;
    }

    public void Reset()
    {
        _armedHash = null;
        _armedAt = default;
    }
}
