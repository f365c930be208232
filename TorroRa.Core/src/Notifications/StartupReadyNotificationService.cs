/*
 * Sends at most one startup-ready notice per instance: either the unpaired one right away, or the
 * paired one after trying to refresh the phone name. Whichever call reaches NotifyOnce first wins,
 * and any later call is dropped.
 */
using TorroRa.Core.Presentation;

namespace TorroRa.Core.Notifications;

public sealed class StartupReadyNotificationService
{
    private readonly INotifier _notifier;
    private readonly Action<string> _log;
    private readonly object _notificationGate = new();
    /// <summary>
    /// Set under the lock before notifying and never reset.
    /// </summary>
    private bool _notificationSent;

    public StartupReadyNotificationService(INotifier notifier, Action<string>? log = null)
    {
        _notifier = notifier ?? throw new ArgumentNullException(nameof(notifier));
        _log = log ?? (_ => { });
    }

    public void NotifyUnpaired(PhoneDisplayText phoneText)
    {
        ArgumentNullException.ThrowIfNull(phoneText);
        NotifyOnce(NotificationContentBuilder.StartupReady(paired: false, phoneText));
    }

    public async Task NotifyPairedAfterRefreshAsync(
        Func<Task> refreshPhoneNameAsync,
        Func<bool> isStillReady,
        Func<PhoneDisplayText> currentPhoneText)
    {
        ArgumentNullException.ThrowIfNull(refreshPhoneNameAsync);
        ArgumentNullException.ThrowIfNull(isStillReady);
        ArgumentNullException.ThrowIfNull(currentPhoneText);

        try
        {
            // A failed refresh is only logged. The paired notice still goes out, using whatever
            // currentPhoneText returns.
            await refreshPhoneNameAsync();
        }
        catch (Exception error)
        {
            _log($"startup ready phone name refresh failed: {error.Message}");
        }

        // Readiness is checked again after the await. If it is gone, nothing is sent and the flag
        // stays unset, so a later call can still notify.
        if (!isStillReady())
            return;

        NotifyOnce(NotificationContentBuilder.StartupReady(paired: true, currentPhoneText()));
    }

    private void NotifyOnce(NotificationContent content)
    {
        lock (_notificationGate)
        {
            if (_notificationSent)
                return;

            _notificationSent = true;
        }

        // Notify runs outside the lock. Because the flag is already set, a notifier that throws
        // still counts as sent.
        _notifier.Notify(content);
    }
}
