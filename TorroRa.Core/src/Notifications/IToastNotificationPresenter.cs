/*
 * Declares a toast presenter that returns a presentation result, and a platform adapter that
 * submits content and can later check delivery by the returned id.
 */
namespace TorroRa.Core.Notifications;

/// <summary>The preferred toast presenter.</summary>
public interface IToastNotificationPresenter
{
    ToastPresentationResult TryShow(NotificationContent content);
}

/// <summary>The platform toast boundary.</summary>
public interface IToastPlatformAdapter
{
    string Submit(NotificationContent content);
    bool WasDelivered(string notificationId);
}
