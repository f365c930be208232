/*
 * A toast counts as shown only when the platform accepts it and then reports the returned id as
 * delivered. Platform exceptions become a Failed result instead of propagating.
 */
namespace TorroRa.Core.Notifications;

public sealed class VerifyingToastNotificationPresenter : IToastNotificationPresenter
{
    private readonly IToastPlatformAdapter _platform;

    public VerifyingToastNotificationPresenter(IToastPlatformAdapter platform)
    {
        _platform = platform;
    }

    public ToastPresentationResult TryShow(NotificationContent content)
    {
        // This check sits outside the try, so null content throws instead of returning Failed.
        ArgumentNullException.ThrowIfNull(content);

        try
        {
            var toastId = _platform.Submit(content);
            return _platform.WasDelivered(toastId)
                ? ToastPresentationResult.Ok()
                : ToastPresentationResult.Failed("toast not present in notification history");
        }
        catch (Exception exception)
        {
            return ToastPresentationResult.Failed(
                string.IsNullOrWhiteSpace(exception.Message) ? exception.GetType().Name : exception.Message);
        }
    }
}
