/*
 * COM-visible toast activator whose GUID equals TorroRaToastIdentity.ActivatorClsid; each click
 * passes its argument string to CommunityToolkitToastPresenter.Activate, tagged "manifest".
 */
using System.Runtime.InteropServices;
using CommunityToolkit.WinUI.Notifications;

namespace TorroRa.App;

[ComVisible(true)]
[Guid("F1D8C15A-9C78-45A5-A06D-0DB14D0C75E9")]
[ClassInterface(ClassInterfaceType.None)]
public sealed class TorroRaNotificationActivator : NotificationActivator
{
    public override void OnActivated(string arguments, NotificationUserInput userInput, string appUserModelId)
        => CommunityToolkitToastPresenter.Activate(arguments, CommunityToolkitToastPresenter.ManifestSource);
}
