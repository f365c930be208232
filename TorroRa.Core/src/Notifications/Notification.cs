/*
 * Defines the notification model's enums: severity, delivery channel, action verbs, and the
 * outcome of one attempt, including a toast failure that fell back to a balloon.
 */
namespace TorroRa.Core.Notifications;

public enum NotificationSeverity
{
    Info,
    Warning,
    Error,
}

public enum NotificationDelivery
{
    Balloon,
    Toast,
}

/// <summary>Action verbs carried by the notification model.</summary>
public enum NotificationActionKind
{
    /// <summary>Open a received file.</summary>
    ViewFile,
}

public enum NotificationAttemptOutcome
{
    ToastAccepted,
    ToastFailedWithBalloon,
    BalloonShown,
}
