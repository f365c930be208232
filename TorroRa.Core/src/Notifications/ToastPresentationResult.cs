/*
 * Reports whether a toast reached the platform; Failed substitutes "unknown failure" when the
 * given reason is blank.
 */
namespace TorroRa.Core.Notifications;

public readonly record struct ToastPresentationResult(
    bool HandedToPlatform,
    string? FailureReason)
{
    public static ToastPresentationResult Ok() => new(true, null);

    public static ToastPresentationResult Failed(string reason)
        => new(false, string.IsNullOrWhiteSpace(reason) ? "unknown failure" : reason);
}
