namespace TorroRa.Core.Notifications;

/// <summary>
/// A clickable button shown on a Windows toast.
/// </summary>
public sealed record NotificationAction(
    string Label,
    NotificationActionKind Kind,
    string TargetPath);
