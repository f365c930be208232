/*
 * Mirrors every log message to the caller's sink and, when a message matches one of the three
 * outcome lines NotificationRouter writes, records a timestamped attempt in a bounded queue.
 * GetSnapshot combines the fixed toast registration result, a fresh permission query and the
 * newest recorded attempt. One lock guards the queue, so WriteLog, RecentAttempts and GetSnapshot
 * can be called from different threads.
 */
using System.Collections.Generic;
using System.Linq;

namespace TorroRa.Core.Notifications;

public sealed class NotificationDiagnostics : INotificationDiagnostics
{
    /// <summary>
    /// When the cap is reached, the oldest attempts are dropped first.
    /// </summary>
    private const int DefaultMaxAttempts = 16;
    /// <summary>
    /// The prefix and suffix must match the text NotificationRouter logs for a failed toast. If
    /// either side changes, failed toasts stop being recorded.
    /// </summary>
    private const string ToastFailedPrefix = "notify: toast failed ";
    private const string BalloonShownSuffix = ", balloon shown";

    private readonly ToastRegistrationResult _toastRegistration;
    private readonly INotificationPermissionProbe _permissionProbe;
    private readonly Action<string> _log;
    private readonly Func<DateTimeOffset> _clock;
    private readonly int _maxAttempts;
    /// <summary>
    /// Ordered oldest first, and never longer than _maxAttempts once WriteLog returns.
    /// </summary>
    private readonly Queue<NotificationAttempt> _attempts = new();
    private readonly object _gate = new();

    public NotificationDiagnostics(
        ToastRegistrationResult toastRegistration,
        INotificationPermissionProbe permissionProbe,
        Action<string> log,
        int maxAttempts = DefaultMaxAttempts,
        Func<DateTimeOffset>? clock = null)
    {
        ArgumentNullException.ThrowIfNull(toastRegistration);
        ArgumentNullException.ThrowIfNull(permissionProbe);
        ArgumentNullException.ThrowIfNull(log);

        // A cap of zero would let the trimming loop empty the queue on every write, so no attempt
        // would ever be kept.
        if (maxAttempts <= 0)
            throw new ArgumentOutOfRangeException(nameof(maxAttempts));

        _toastRegistration = toastRegistration;
        _permissionProbe = permissionProbe;
        _log = log;
        _maxAttempts = maxAttempts;
        // Timestamps come from this clock at the moment WriteLog runs, not from the message text.
        _clock = clock ?? (() => DateTimeOffset.Now);
    }

    public IReadOnlyList<NotificationAttempt> RecentAttempts
    {
        get
        {
            lock (_gate)
                return _attempts.ToArray();
        }
    }

    public void WriteLog(string message)
    {
        ArgumentNullException.ThrowIfNull(message);

        // Every message reaches the sink, including ones that are not attempts. The sink is called
        // outside the lock.
        _log(message);
        NotificationAttempt? attempt = ParseAttempt(message, _clock());
        if (attempt is null)
            return;

        lock (_gate)
        {
            _attempts.Enqueue(attempt);
            // Example: with a cap of 16 and 16 stored, the 17th enqueue raises the count to 17,
            // and one dequeue removes the oldest.
            while (_attempts.Count > _maxAttempts)
                _attempts.Dequeue();
        }
    }

    public NotificationDiagnosticsSnapshot GetSnapshot()
    {
        NotificationPermissionStatus permissionStatus;
        // A probe that returns null or throws still produces a snapshot, with an Unavailable
        // status in place of the query result.
        try
        {
            permissionStatus = _permissionProbe.Query()
                ?? NotificationPermissionStatus.Unavailable("Windows notification permission is unavailable");
        }
        catch (Exception exception)
        {
            permissionStatus = NotificationPermissionStatus.Unavailable(
                string.IsNullOrWhiteSpace(exception.Message) ? exception.GetType().Name : exception.Message);
        }

        NotificationAttempt? lastAttempt;
        lock (_gate)
            lastAttempt = _attempts.Count == 0 ? null : _attempts.Last();

        return new NotificationDiagnosticsSnapshot(_toastRegistration, permissionStatus, lastAttempt);
    }

    private static NotificationAttempt? ParseAttempt(string message, DateTimeOffset timestamp)
    {
        if (message.Equals("notify: toast ok", StringComparison.Ordinal))
            return new NotificationAttempt(timestamp, NotificationAttemptOutcome.ToastAccepted, "Toast handed to Windows");

        if (message.Equals("notify: balloon shown", StringComparison.Ordinal))
            return new NotificationAttempt(timestamp, NotificationAttemptOutcome.BalloonShown, "Balloon shown");

        if (!message.StartsWith(ToastFailedPrefix, StringComparison.Ordinal)
            || !message.EndsWith(BalloonShownSuffix, StringComparison.Ordinal))
        {
            return null;
        }

        // The text between the prefix and suffix becomes the reason. Example: "notify: toast
        // failed timeout, balloon shown" yields "timeout". A blank reason becomes "unknown
        // failure".
        var reason = message[ToastFailedPrefix.Length..^BalloonShownSuffix.Length].Trim();
        if (reason.Length == 0)
            reason = "unknown failure";

        return new NotificationAttempt(
            timestamp,
            NotificationAttemptOutcome.ToastFailedWithBalloon,
            "Toast failed: " + reason + "; balloon shown");
    }
}
