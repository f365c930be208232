/*
 * Immutable outcome of toast registration. The factories set IsAvailable and FailureReason
 * together: Available leaves the reason null.
 */
namespace TorroRa.Core.Notifications;

public sealed record ToastRegistrationResult(
    bool IsAvailable,
    string? FailureReason,
    ToastIdentityMode IdentityMode = ToastIdentityMode.ClassicUnpackaged,
    string AppUserModelId = "TorroRa.Desktop")
{
    public static ToastRegistrationResult Available(
        ToastIdentityMode identityMode = ToastIdentityMode.ClassicUnpackaged,
        string appUserModelId = "TorroRa.Desktop") =>
        new(true, null, identityMode, appUserModelId);

    /// <summary>
    /// A null or blank reason becomes "unknown failure", so unavailable results built here always
    /// carry text.
    /// </summary>
    public static ToastRegistrationResult Unavailable(
        string reason,
        ToastIdentityMode identityMode = ToastIdentityMode.ClassicUnpackaged,
        string appUserModelId = "TorroRa.Desktop") =>
        new(false, string.IsNullOrWhiteSpace(reason) ? "unknown failure" : reason, identityMode, appUserModelId);
}
