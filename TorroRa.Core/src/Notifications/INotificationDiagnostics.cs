/*
 * Declares a source of point-in-time notification diagnostics snapshots.
 */
namespace TorroRa.Core.Notifications;

public interface INotificationDiagnostics
{
    NotificationDiagnosticsSnapshot GetSnapshot();
}
