/*
 * Immutable record holding what one notification shows: delivery channel, title, body lines,
 * severity, buttons, a body click action and an optional hero image.
 */
namespace TorroRa.Core.Notifications;

/// <summary>
/// Platform-neutral description of what to show the user.
///
/// Construct one of these via <see cref="NotificationContentBuilder"/> rather than directly.
/// </summary>
public sealed record NotificationContent(
    NotificationDelivery Delivery,
    string Title,
    IReadOnlyList<string> BodyLines,
    NotificationSeverity Severity = NotificationSeverity.Info,
    IReadOnlyList<NotificationAction>? ActionList = null,
    NotificationAction? BodyAction = null,
    string? HeroImagePath = null)
{
    /// <summary>
    /// Null ActionList becomes an empty list here, so callers can enumerate Actions without a null
    /// check.
    /// </summary>
    public IReadOnlyList<NotificationAction> Actions { get; } = ActionList ?? [];
}
