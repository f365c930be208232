/*
 * Holds constants and contracts shared across the tray app: clipboard read outcomes, reasons a
 * toast action is declined, the package and toast identities, and interfaces for launch at
 * startup, SendTo and Start menu shortcut storage, tray menu actions, and shared files with size
 * and bounded copy.
 */
namespace TorroRa.App;

internal enum ClipboardReadStatus
{
    Content,
    Empty,
    Excluded,
    Unavailable,
}

internal static class TorroRaPackageIdentity
{
    public const string ApplicationId = "TorroRa";
}

internal static class TorroRaToastIdentity
{
    public const string AppUserModelId = "TorroRa.Desktop";
    /// <summary>
    /// Must match the Guid attribute on TorroRaNotificationActivator; the Start menu shortcut
    /// and IsClassicToastShortcut both use this value, so the two must change together.
    /// </summary>
    public const string ActivatorClsid = "F1D8C15A-9C78-45A5-A06D-0DB14D0C75E9";
    /// <summary>
    /// Used both to create the shortcut and to locate it for cleanup.
    /// </summary>
    public const string ShortcutName = "TorroRa.lnk";
}

internal enum ToastDeclineReason
{
    None,
    NoArguments,
    NotViewAction,
    OutsideDropFolder,
    NotPlainFile,
    FileMissing,
    LinkOnPath,
    BadArguments,
}

public interface ILaunchAtStartupService
{
    bool IsEnabled { get; }
    void SetEnabled(bool enabled);
}

internal interface ISendToShortcutStore
{
    SendToShortcutSpec Read(string shortcutPath);
    void Write(SendToShortcutSpec shortcut);
}

internal interface IStartMenuShortcutStore
{
    StartMenuShortcutSpec Read(string shortcutPath);
    void Write(StartMenuShortcutSpec shortcut);
}

public interface ITrayActions
{
    string PairLabel { get; }
    bool IsPaused { get; }
    bool IsTextOnly { get; }
    bool SendsEveryCopy { get; }
    void Pair();
    void SetPaused(bool paused);
    void SetTextOnly(bool textOnly);
    void SetSendEveryCopy(bool sendEveryCopy);
    void OpenSettings();
}

internal interface IShareStorageFile
{
    string Name { get; }
    Task<long> GetSizeAsync(CancellationToken cancellationToken);
    Task CopyToAsync(string destinationPath, long maximumBytes, CancellationToken cancellationToken);
}
