/*
 * Declares the balloon fallback presenter and a probe that queries the current notification
 * permission status.
 */
namespace TorroRa.Core.Notifications;

/// <summary>Fallback presenter for the NotifyIcon balloon path.</summary>
public interface IBalloonNotificationPresenter
{
    void Show(NotificationContent content);
}

public interface INotificationPermissionProbe
{
    NotificationPermissionStatus Query();
}
