/*
 * The phone text delegate is read again for every notice, so a renamed phone appears in the next
 * one. When no delegate is given, each notice gets a PhoneDisplayText built from null.
 */
using TorroRa.Core.Presentation;

namespace TorroRa.Core.Notifications;

/// <summary>
/// The product-specific entry points the app calls on receive/send. Each builds
/// the user-facing wording and hands it to the platform <see cref="INotifier"/>.
/// </summary>
public sealed class TransferNotificationService
{
    private readonly INotifier _notifier;
    private readonly Func<PhoneDisplayText> _phoneText;

    public TransferNotificationService(INotifier notifier, Func<PhoneDisplayText>? phoneText = null)
    {
        _notifier = notifier;
        _phoneText = phoneText ?? (() => new PhoneDisplayText(null));
    }

    public void FileReceived(string savedPath, bool isImage = false) =>
        _notifier.Notify(NotificationContentBuilder.FileReceived(savedPath, isImage, _phoneText()));

    public void TextReceived(string text) =>
        _notifier.Notify(NotificationContentBuilder.TextReceived(text, _phoneText()));

    public void SentToDevice(long sizeBytes) =>
        _notifier.Notify(NotificationContentBuilder.SentToDevice(_phoneText(), sizeBytes));

    /// <summary>
    /// This call and Test do not read the phone text.
    /// </summary>
    public void SendingProgress(string message) =>
        _notifier.Notify(NotificationContentBuilder.SendingProgress(message));

    public void Test() =>
        _notifier.Notify(NotificationContentBuilder.TestNotification());
}
