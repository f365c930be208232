/*
 * Tags a capture outcome with what started it: the clipboard, the user, or a retry.
 */
namespace TorroRa.Core.Notifications;

/// <summary>What started a capture whose outcome is being reported.</summary>
public enum CaptureOutcomeOrigin
{
    PassiveClipboard,
    ExplicitUser,
    Retry,
    Test,
}
