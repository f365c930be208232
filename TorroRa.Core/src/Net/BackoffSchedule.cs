/*
 * The reconnect delay doubles from one second per attempt, capped at 60: attempts 0 to 5 give 1 to
 * 32 seconds, and 6 onward give 60. Negative attempts count as 0.
 */
namespace TorroRa.Core.Net;

public static class BackoffSchedule
{
    private const int MaxSeconds = 60;

    public static TimeSpan DelayFor(int attempt)
    {
        if (attempt < 0)
            attempt = 0;

        if (attempt >= 30)
            return TimeSpan.FromSeconds(MaxSeconds);

        return TimeSpan.FromSeconds(Math.Min(MaxSeconds, Math.Pow(2, attempt)));
    }
}
