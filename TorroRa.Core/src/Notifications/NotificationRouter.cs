/*
 * Each Notify call writes exactly one log line: toast accepted, toast failed then balloon, or
 * balloon only. These are the exact strings NotificationDiagnostics parses. Content whose delivery
 * is not Toast never touches the toast presenter.
 */
namespace TorroRa.Core.Notifications;

/// <summary>
/// Routes a notification to the OS toast presenter with a custom-balloon fallback.
///
/// A toast that throws or is not handed to the platform must not kill the
/// message or crash the sender flow: any toast failure falls back to the
/// custom balloon so the user still sees the message. The toast failure
/// reason and the balloon result are logged once per notification.
/// </summary>
public sealed class NotificationRouter : INotifier
{
    private readonly IToastNotificationPresenter _toast;
    private readonly IBalloonNotificationPresenter _balloon;
    private readonly Action<string> _log;

    public NotificationRouter(
        IToastNotificationPresenter toast,
        IBalloonNotificationPresenter balloon,
        Action<string>? log = null)
    {
        _toast = toast;
        _balloon = balloon;
        // A null log becomes a no-op, so the logging calls below need no null checks.
        _log = log ?? (_ => { });
    }

    public void Notify(NotificationContent content)
    {
        ArgumentNullException.ThrowIfNull(content);

        if (content.Delivery == NotificationDelivery.Toast)
        {
            string failureReason;
            try
            {
                var result = _toast.TryShow(content);
                if (result.HandedToPlatform)
                {
                    _log("notify: toast ok");
                    return;
                }

                // A toast that was not handed over and gives no reason is logged as "unknown
                // failure".
                failureReason = result.FailureReason ?? "unknown failure";
            }
            catch (Exception exception)
            {
                failureReason = string.IsNullOrWhiteSpace(exception.Message)
                    ? exception.GetType().Name
                    : exception.Message;
            }

            // The balloon call sits outside the try. An exception from it reaches the caller, and
            // no log line is written for that notice.
            _balloon.Show(content);
            _log($"notify: toast failed {SingleLine(failureReason)}, balloon shown");
            return;
        }

        _balloon.Show(content);
        _log("notify: balloon shown");
    }

    /// <summary>
    /// Line breaks are flattened so the entry stays on one line and keeps the shape the diagnostics
    /// parser matches.
    /// </summary>
    private static string SingleLine(string value) =>
        value.Replace('\r', ' ').Replace('\n', ' ');
}
