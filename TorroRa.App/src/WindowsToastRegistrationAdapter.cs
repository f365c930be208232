/*
 * Registers the app with Windows so desktop notifications carry a stable identity and can be
 * clicked. The constructor picks an identity mode once from a package identity probe; the other
 * members read the shared constants in TorroRaToastIdentity. For unpackaged use, callers can
 * set the process AppUserModelID, write a Start menu shortcut carrying that ID and the activator
 * CLSID, and register the COM activator. RemoveClassicRegistration undoes the shortcut and
 * registry parts, and the packaged path hands activation to CommunityToolkitToastPresenter.
 */
using System.Runtime.InteropServices;
using System.IO;
using TorroRa.Core.Notifications;

namespace TorroRa.App;

/// <summary>
/// Uses <see cref="WindowsPackageIdentityProbe"/> and <see cref="ToastIdentitySelection"/>
/// to pick the Toast identity.
/// </summary>
public sealed class WindowsToastRegistrationAdapter : IToastRegistrationAdapter
{
    /// <summary>
    /// Chosen once in the constructor, so IdentityMode and AppUserModelId stay fixed for this
    /// instance's lifetime.
    /// </summary>
    private readonly ToastIdentitySelection _identity;

    public WindowsToastRegistrationAdapter()
    {
        // The probe's bool result is discarded; whatever it leaves in the out value is passed to
        // ToastIdentitySelection.From.
        WindowsPackageIdentityProbe.TryGetCurrent(out var packageIdentity);
        _identity = ToastIdentitySelection.From(packageIdentity);
    }

    /// <summary>
    /// True on Windows 10 and later.
    /// </summary>
    public bool IsSupported => OperatingSystem.IsWindowsVersionAtLeast(10);
    public ToastIdentityMode IdentityMode => _identity.Mode;
    public string AppUserModelId => _identity.AppUserModelId;

    [DllImport("shell32.dll", CharSet = CharSet.Unicode, SetLastError = false)]
    private static extern int SetCurrentProcessExplicitAppUserModelID(string appId);

    public void SetCurrentProcessAppId()
    {
        // ThrowExceptionForHR turns a failing HRESULT into an exception and returns quietly on
        // success.
        Marshal.ThrowExceptionForHR(SetCurrentProcessExplicitAppUserModelID(TorroRaToastIdentity.AppUserModelId));
    }

    public void EnsureStartMenuShortcut()
    {
        var executablePath = Environment.ProcessPath;
        // Environment.ProcessPath can be null, and the file check keeps the shortcut from pointing
        // at a missing target.
        if (string.IsNullOrWhiteSpace(executablePath) || !File.Exists(executablePath))
        {
            throw new InvalidOperationException("current executable path is unavailable");
        }

        var programs = Environment.GetFolderPath(Environment.SpecialFolder.Programs);
        if (string.IsNullOrWhiteSpace(programs))
        {
            throw new InvalidOperationException("Start Menu programs path is unavailable");
        }

        var iconPath = ResolveShortcutIconPath(executablePath, AppContext.BaseDirectory);
        // The shortcut goes to Programs\TorroRa.lnk with no arguments. Its working directory is
        // the executable's folder, falling back to the base directory, and it carries the
        // AppUserModelID and activator CLSID that notifications are matched against.
        var shortcut = new StartMenuShortcutSpec(
            ShortcutPath: Path.Combine(programs, TorroRaToastIdentity.ShortcutName),
            TargetPath: executablePath,
            Arguments: string.Empty,
            Description: "TorroRa",
            WorkingDirectory: Path.GetDirectoryName(executablePath) ?? AppContext.BaseDirectory,
            IconPath: iconPath,
            IconIndex: 0,
            AppUserModelId: TorroRaToastIdentity.AppUserModelId,
            ActivatorClsid: Guid.Parse(TorroRaToastIdentity.ActivatorClsid));

        var manager = new StartMenuShortcutManager(new WindowsShellLinkStore());
        manager.Ensure(shortcut);
    }

    internal static string ResolveShortcutIconPath(string executablePath, string baseDirectory)
    {
        // For example, a base directory of C:\App gives C:\App\Assets\tray-icon.ico; if that file
        // is absent, the executable itself supplies the icon.
        var trayIconPath = Path.Combine(baseDirectory, "Assets", "tray-icon.ico");
        return File.Exists(trayIconPath) ? trayIconPath : executablePath;
    }

    public void RegisterComActivator()
    {
        // The toolkit first registers the AUMID and COM server for the activator type, then
        // registers the activator class object in this process.
        CommunityToolkit.WinUI.Notifications.DesktopNotificationManagerCompat.RegisterAumidAndComServer<TorroRaNotificationActivator>(TorroRaToastIdentity.AppUserModelId);
        CommunityToolkit.WinUI.Notifications.DesktopNotificationManagerCompat.RegisterActivator<TorroRaNotificationActivator>();
    }

    public void RemoveClassicRegistration()
    {
        // The shortcut is removed before the registry keys, and missing keys are ignored rather
        // than thrown.
        RemoveClassicShortcut();
        foreach (var keyPath in ClassicRegistrationSubKeys)
        {
            Microsoft.Win32.Registry.CurrentUser.DeleteSubKeyTree(keyPath, throwOnMissingSubKey: false);
        }
    }

    public void RegisterPackagedActivator() => CommunityToolkitToastPresenter.RegisterPackagedActivationHandler();
    /// <summary>
    /// Registers only the in-process class object, without the registry step in
    /// RegisterComActivator, then logs the CLSID.
    /// </summary>
    internal static void RegisterClassicActivatorClassObject()
    {
        CommunityToolkit.WinUI.Notifications.DesktopNotificationManagerCompat.RegisterActivator<TorroRaNotificationActivator>();
        FileLog.Write("notify: classic activator registered clsid={" + TorroRaToastIdentity.ActivatorClsid + "}");
    }

    private static void RemoveClassicShortcut()
    {
        var programs = Environment.GetFolderPath(Environment.SpecialFolder.Programs);
        if (string.IsNullOrWhiteSpace(programs))
        {
            return;
        }

        var shortcutPath = Path.Combine(programs, TorroRaToastIdentity.ShortcutName);
        if (!File.Exists(shortcutPath))
        {
            return;
        }

        // Read or delete failures are logged and swallowed, so cleanup never stops
        // RemoveClassicRegistration.
        try
        {
            var store = new WindowsShellLinkStore();
            if (IsClassicToastShortcut(store.Read(shortcutPath)))
            {
                File.Delete(shortcutPath);
            }
        }
        catch (Exception ex)
        {
            FileLog.Write("notify: classic shortcut cleanup failed " + ex.Message);
        }
    }

    /// <summary>
    /// A shortcut counts as this app's only when both its AppUserModelID and activator CLSID match,
    /// so a same-named shortcut with other values is left in place.
    /// </summary>
    internal static bool IsClassicToastShortcut(StartMenuShortcutSpec shortcut) =>
        shortcut is not null &&
        string.Equals(shortcut.AppUserModelId, TorroRaToastIdentity.AppUserModelId, StringComparison.Ordinal) &&
        shortcut.ActivatorClsid == Guid.Parse(TorroRaToastIdentity.ActivatorClsid);

    /// <summary>
    /// Holds the keys under HKCU that RegisterComActivator writes: the AppUserModelId entry named
    /// by the app's toast ID and the COM server entry of the activator CLSID.
    /// </summary>
    internal static IReadOnlyList<string> ClassicRegistrationSubKeys { get; } = new[]
    {
        @"Software\Classes\AppUserModelId\" + TorroRaToastIdentity.AppUserModelId,
        @"Software\Classes\CLSID\{" + TorroRaToastIdentity.ActivatorClsid + "}",
    };
}
