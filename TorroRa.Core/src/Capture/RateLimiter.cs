/*
 * Lets one send through per interval; TryAcquire refuses inside the interval, WaitAsync waits it
 * out.
 */
namespace TorroRa.Core.Capture;

public sealed class RateLimiter(
    TimeProvider time,
    TimeSpan interval,
    Func<TimeSpan, CancellationToken, Task>? delay)
{
    private readonly object _gate = new();
    private readonly Func<TimeSpan, CancellationToken, Task> _delay = delay ?? Task.Delay;
    private DateTimeOffset? _nextAllowedAt;

    public bool TryAcquire()
    {
        lock (_gate)
        {
            var now = time.GetUtcNow();
            if (_nextAllowedAt is { } next && now < next) return false;
            _nextAllowedAt = now + interval;
            return true;
        }
    }

    public async Task WaitAsync(CancellationToken ct)
    {
        while (true)
        {
            TimeSpan wait;
            lock (_gate)
            {
                var now = time.GetUtcNow();
                if (_nextAllowedAt is not { } next || now >= next)
                {
                    _nextAllowedAt = now + interval;
                    return;
                }
                wait = next - now;
            }
            await _delay(wait, ct).ConfigureAwait(false);
        }
    }
}
