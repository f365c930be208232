/*
 * Records for reporting notification health: permission state, the latest delivery attempt, and a
 * snapshot that combines both with the toast registration result. Permission values come from
 * three factories, and the two that take text clean it first.
 */
namespace TorroRa.Core.Notifications;

/// <summary>
/// Tri-state Windows notification permission: Unavailable when it cannot be queried,
/// Enabled / Disabled otherwise.
/// </summary>
public sealed record NotificationPermissionStatus(
    bool IsQueryable,
    bool? IsEnabled,
    string Description)
{
    public static NotificationPermissionStatus Enabled() => new(true, true, "Enabled");

    public static NotificationPermissionStatus Disabled(string description) =>
        new(true, false, Normalize(description));

    /// <summary>
    /// IsEnabled is null here, so callers must check IsQueryable rather than read null as disabled.
    /// </summary>
    public static NotificationPermissionStatus Unavailable(string reason) =>
        new(false, null, Normalize(reason));

    /// <summary>
    /// Null or whitespace becomes "Unknown"; other text is trimmed, so "  denied " becomes
    /// "denied".
    /// </summary>
    private static string Normalize(string value) =>
        string.IsNullOrWhiteSpace(value) ? "Unknown" : value.Trim();
}

/// <summary>
/// Immutable snapshot of a notification attempt.
/// </summary>
public sealed record NotificationAttempt(
    DateTimeOffset Timestamp,
    NotificationAttemptOutcome Outcome,
    string Summary);

/// <summary>
/// Combines toast registration, Windows permission, and the last-attempt state into one snapshot.
/// </summary>
public sealed record NotificationDiagnosticsSnapshot(
    ToastRegistrationResult ToastRegistration,
    NotificationPermissionStatus WindowsPermission,
    NotificationAttempt? LastAttempt);
