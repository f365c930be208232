/*
 * Turns one capture outcome into the user-visible reaction: a toast notification or none, plus a
 * flag asking the caller to mark the phone disconnected. Only a Queued outcome sets that flag.
 * Test-origin outcomes that are unpaired, paused, text-only or rate-limited stay silent. Echo,
 * duplicate, burst and similar internal skips are silent whatever the origin. Outcome detail text
 * is tidied into a sentence before display, and an unknown kind throws.
 */
using TorroRa.Core.Capture;
using TorroRa.Core.Presentation;

namespace TorroRa.Core.Notifications;

/// <summary>
/// A null Notification means show nothing; MarkDisconnected is independent of whether a toast is
/// shown.
/// </summary>
public sealed record CaptureOutcomeUxDecision(
    NotificationContent? Notification,
    bool MarkDisconnected = false);

/// <summary>
/// Pure CaptureOutcome presentation boundary. Callers supply the already normalised Presentation
/// name, the result origin and the settings-derived size limit. UI frameworks do not belong here.
/// </summary>
public static class CaptureOutcomeUxRouter
{
    /// <summary>
    /// maximumBytes appears only in the Oversize message, and the phone text supplies the titles
    /// that name the device.
    /// </summary>
    public static CaptureOutcomeUxDecision Route(
        CaptureOutcome outcome,
        CaptureOutcomeOrigin origin,
        PhoneDisplayText phone,
        long maximumBytes)
    {
        ArgumentNullException.ThrowIfNull(outcome);
        ArgumentNullException.ThrowIfNull(phone);
        // Arms are tried in order, so each guarded Test arm must stay above the unguarded arm of
        // the same kind; otherwise the unguarded arm would take every case.
        return outcome.Kind switch
        {
            CaptureOutcomeKind.Sent => new CaptureOutcomeUxDecision(
                NotificationContentBuilder.SentToDevice(phone, outcome.SizeBytes)),
            CaptureOutcomeKind.Queued => Visible(
                phone.QueuedTitle,
                Lines(outcome.Detail, "TorroRa will try again automatically."),
                NotificationSeverity.Warning,
                markDisconnected: true),
            CaptureOutcomeKind.Failed => Visible(
                phone.SendFailedTitle,
                Sentence(outcome.Detail) ?? "TorroRa could not send this item. Please try again.",
                NotificationSeverity.Error),
            CaptureOutcomeKind.Oversize => Visible(
                phone.TooLargeTitle,
                $"This item is {UserVisibleFileSize.Describe(outcome.SizeBytes)}. " +
                $"Your current limit is {UserVisibleFileSize.Describe(maximumBytes)}.",
                NotificationSeverity.Warning),
            CaptureOutcomeKind.SkippedUnpaired when origin == CaptureOutcomeOrigin.Test
                => new CaptureOutcomeUxDecision(null),
            CaptureOutcomeKind.SkippedUnpaired => Visible("Phone not paired",
                "TorroRa is not paired with a phone. Open the tray menu to pair.",
                NotificationSeverity.Warning),
            CaptureOutcomeKind.SkippedPaused when origin == CaptureOutcomeOrigin.Test
                => new CaptureOutcomeUxDecision(null),
            CaptureOutcomeKind.SkippedPaused => Visible("Sending is paused",
                "TorroRa is paused. Resume sending and try again.",
                NotificationSeverity.Warning),
            CaptureOutcomeKind.SkippedTextOnly when origin == CaptureOutcomeOrigin.Test
                => new CaptureOutcomeUxDecision(null),
            CaptureOutcomeKind.SkippedTextOnly => Visible("Only text is enabled",
                "TorroRa is set to send only text. Change this setting and try again.",
                NotificationSeverity.Warning),
            CaptureOutcomeKind.SkippedRateLimited when origin == CaptureOutcomeOrigin.Test
                => new CaptureOutcomeUxDecision(null),
            CaptureOutcomeKind.SkippedRateLimited => Visible("TorroRa is busy",
                "TorroRa is busy sending another item. Please try again.",
                NotificationSeverity.Warning),
            CaptureOutcomeKind.SkippedSelfWritten or
            CaptureOutcomeKind.SkippedAwaitingDoubleCopy or
            CaptureOutcomeKind.SkippedDuplicate or
            CaptureOutcomeKind.SkippedPasteEcho or
            CaptureOutcomeKind.SkippedClipboardBurst => new CaptureOutcomeUxDecision(null),
            _ => throw new ArgumentOutOfRangeException(nameof(outcome), outcome.Kind, null)
        };
    }

    /// <summary>
    /// Wraps a single line into the list form used by the overload below.
    /// </summary>
    private static CaptureOutcomeUxDecision Visible(
        string title,
        string line,
        NotificationSeverity severity,
        bool markDisconnected = false)
        => Visible(title, [line], severity, markDisconnected);

    private static CaptureOutcomeUxDecision Visible(
        string title,
        IReadOnlyList<string> lines,
        NotificationSeverity severity,
        bool markDisconnected = false)
        => new(
            new NotificationContent(
                NotificationDelivery.Toast,
                title,
                lines,
                severity),
            markDisconnected);

    /// <summary>
    /// For example, a detail of "Server offline" gives ["Server offline.", fallback]; a null or
    /// blank detail gives [fallback] alone.
    /// </summary>
    private static IReadOnlyList<string> Lines(string? detail, string fallback)
    {
        string? first = Sentence(detail);
        return first is null ? [fallback] : [first, fallback];
    }

    private static string? Sentence(string? value)
    {
        // Blank detail returns null so callers substitute their own fallback text.
        if (string.IsNullOrWhiteSpace(value)) return null;
        // Keep server/client diagnostics literal; only adapt punctuation at this boundary.
        string text = value.Trim().Replace('—', '-').Replace('–', '-');
        // For example, "Timed out — retry" becomes "Timed out - retry.", while "Done!" is left
        // unchanged.
        return text is [.., '.' or '!' or '?'] ? text : text + ".";
    }
}
