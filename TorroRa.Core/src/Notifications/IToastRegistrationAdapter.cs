/*
 * Declares toast identity setup for unpackaged and packaged modes: the app user model id, the
 * process app id, the shortcut, COM or packaged activator registration, and removal of classic
 * registration.
 */
namespace TorroRa.Core.Notifications;

public enum ToastIdentityMode
{
    ClassicUnpackaged,
    Packaged,
}

/// <summary>
/// Toast identity setup for the unpackaged and packaged modes.
/// </summary>
public interface IToastRegistrationAdapter
{
    bool IsSupported { get; }
    ToastIdentityMode IdentityMode { get; }
    string AppUserModelId { get; }
    void SetCurrentProcessAppId();
    void EnsureStartMenuShortcut();
    void RegisterComActivator();
    void RemoveClassicRegistration();
    void RegisterPackagedActivator();
}
