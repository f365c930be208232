/*
 * Turns each app event into a NotificationContent by choosing toast or balloon delivery, title,
 * body lines, severity and actions. File and text receipt, pairing, startup and the test message
 * are built as toasts. Sent-to-device and progress messages go through the shared Balloon factory,
 * the only place that sets balloon delivery. Each factory checks its arguments first and throws
 * before building anything.
 */
using TorroRa.Core.Presentation;

namespace TorroRa.Core.Notifications;

/// <summary>
/// Central place where TorroRa's user-facing message patterns (titles, bodies, severities,
/// actions) are defined.
/// </summary>
public static class NotificationContentBuilder
{
    public static NotificationContent FileReceived(
        string savedPath,
        bool isImage = false,
        PhoneDisplayText? phoneText = null)
    {
        // The path is used both as the action target and as the source of the file name in the
        // body.
        ArgumentException.ThrowIfNullOrWhiteSpace(savedPath);

        // The same action is used for the View button and for a click on the body, so both open
        // the saved file.
        var viewAction = new NotificationAction(Label: "View", Kind: NotificationActionKind.ViewFile, TargetPath: savedPath);
        // Without phoneText, a PhoneDisplayText built from null supplies the title. Only images
        // get a hero image, which is the saved file itself; for example, C:\Drops\a.png gives the
        // body "a.png received".
        return new NotificationContent(
            Delivery: NotificationDelivery.Toast,
            Title: (phoneText ?? new PhoneDisplayText(null)).ReceivedTitle,
            BodyLines: [$"{Path.GetFileName(savedPath)} received"],
            Severity: NotificationSeverity.Info,
            ActionList: [viewAction],
            BodyAction: viewAction,
            HeroImagePath: isImage ? savedPath : null);
    }

    public const string PasteHint = "Copied - press Ctrl+V to paste.";

    /// <summary>
    /// Texts up to this length are shown whole in the toast.
    /// </summary>
    private const int TextExcerptLength = 60;

    public static NotificationContent TextReceived(string text, PhoneDisplayText? phoneText = null)
    {
        ArgumentNullException.ThrowIfNull(text);
        // A 60-character text is shown as is, while a 100-character text becomes its first 60
        // characters plus an ellipsis. Empty text is accepted and gives an empty first line.
        var excerpt = text.Length <= TextExcerptLength
            ? text
            : text[..TextExcerptLength] + "…";
        // The paste hint is always the second body line, and no actions are attached.
        return new NotificationContent(
            Delivery: NotificationDelivery.Toast,
            Title: (phoneText ?? new PhoneDisplayText(null)).ReceivedTitle,
            BodyLines: [excerpt, PasteHint]);
    }

    /// <summary>Balloon shown when TorroRa sends content to the paired phone.</summary>
    public static NotificationContent SentToDevice(PhoneDisplayText phoneText, long sizeBytes)
    {
        ArgumentNullException.ThrowIfNull(phoneText);

        // Negative sizes throw, but zero is passed on to the size description.
        ArgumentOutOfRangeException.ThrowIfNegative(sizeBytes);
        var size = UserVisibleFileSize.Describe(sizeBytes);

        return Balloon(
            title: phoneText.SentTitle,
            message: size,
            severity: NotificationSeverity.Info);
    }

    /// <summary>Toast shown after pairing completes so the user sees a clear confirmation.</summary>
    public static NotificationContent PairingCompleted(PhoneDisplayText phoneText)
    {
        ArgumentNullException.ThrowIfNull(phoneText);
        return new NotificationContent(
            Delivery: NotificationDelivery.Toast,
            Title: phoneText.PairedBalloonTitle,
            BodyLines: [phoneText.PairedBalloonMessage],
            Severity: NotificationSeverity.Info);
    }

    /// <summary>Status balloon shown while a send is in progress.</summary>
    public static NotificationContent SendingProgress(string message)
    {
        // Balloon itself accepts an empty message, but a progress message must contain visible
        // text.
        ArgumentException.ThrowIfNullOrWhiteSpace(message);
        return Balloon(title: "TorroRa", message: message);
    }

    /// <summary>Test toast, kept on the toast channel so toast delivery can be confirmed independently of balloons.</summary>
    public static NotificationContent TestNotification()
    {
        return new NotificationContent(
            Delivery: NotificationDelivery.Toast,
            Title: "TorroRa",
            BodyLines: ["Test notification received"]);
    }

    /// <summary>Toast shown on app startup. Paired and unpaired copy so the user immediately sees what to do next if TorroRa is not ready yet.</summary>
    public static NotificationContent StartupReady(bool paired, PhoneDisplayText phoneText)
    {
        ArgumentNullException.ThrowIfNull(phoneText);
        // Only the paired text uses the display name. phoneText is still required when paired is
        // false.
        var body = paired
            ? $"Paired with {phoneText.DisplayName}. Ready to receive."
            : "Not paired yet. Right-click the tray icon to pair.";

        return new NotificationContent(
            Delivery: NotificationDelivery.Toast,
            Title: "TorroRa is running",
            BodyLines: [body]);
    }

    /// <summary>Balloon-delivery factory for status messages.</summary>
    public static NotificationContent Balloon(
        string title,
        string message,
        NotificationSeverity severity = NotificationSeverity.Info)
    {
        // The title must contain visible text, but the message only has to be non-null, so an
        // empty message gives one empty body line.
        ArgumentException.ThrowIfNullOrWhiteSpace(title);
        ArgumentNullException.ThrowIfNull(message);

        return new NotificationContent(
            Delivery: NotificationDelivery.Balloon,
            Title: title,
            BodyLines: [message],
            Severity: severity);
    }
}
