/*
 * Declares the one method that hands notification content to the notifier.
 */
namespace TorroRa.Core.Notifications;

public interface INotifier
{
    void Notify(NotificationContent content);
}
