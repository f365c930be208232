/*
 * Tells the user that a Send To hand-off from a second instance failed, trying a toast first and
 * falling back to an error message box.
 */
using System.Windows.Forms;
using TorroRa.Core.Notifications;

namespace TorroRa.App;

internal static class SecondaryInstanceFeedback
{
    internal const string SendToFailureMessage = "TorroRa could not send these files. Please try again.";
    internal const string SendToFailureTitle = "TorroRa could not send the files.";

    /// <summary>
    /// Nothing is reported when forwarding succeeded. When only showMessage is supplied, the toast
    /// step is skipped and the message goes straight to that callback.
    /// </summary>
    public static void ReportSendToForwardingFailure(
        bool forwarded,
        Action<string, string>? showMessage = null,
        Func<string, string, bool>? showToast = null)
    {
        if (forwarded) return;
        var toast = showToast ?? (showMessage is not null ? static (_, _) => false : TryShowToast);
        if (toast(SendToFailureMessage, SendToFailureTitle)) return;
        (showMessage ?? ShowMessageBox)(SendToFailureMessage, SendToFailureTitle);
    }

    /// <summary>
    /// Any exception during registration or display is logged and turned into false, so the caller
    /// falls back to the message box.
    /// </summary>
    private static bool TryShowToast(string message, string title)
    {
        try
        {
            var registration = new ToastRegistrationCoordinator(new WindowsToastRegistrationAdapter()).EnsureRegistered();
            var result = new VerifyingToastNotificationPresenter(new CommunityToolkitToastPresenter(registration))
                .TryShow(new NotificationContent(NotificationDelivery.Toast, title, [message], NotificationSeverity.Error));
            FileLog.Write(result.HandedToPlatform
                ? "send-to failure toast shown"
                : "send-to failure toast unavailable: " + result.FailureReason);
            return result.HandedToPlatform;
        }
        catch (Exception ex)
        {
            FileLog.Write("send-to failure toast failed: " + ex.Message);
            return false;
        }
    }

    private static void ShowMessageBox(string message, string title)
        => MessageBox.Show(message, title, MessageBoxButtons.OK, MessageBoxIcon.Error);
}
