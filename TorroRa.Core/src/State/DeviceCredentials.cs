/*
 * Immutable pairing details; every field is a string, and only PhoneName is optional, defaulting
 * to null.
 */
namespace TorroRa.Core.State;

public sealed record DeviceCredentials(
    string DesktopPrivB64,
    string DesktopPubB64,
    string PhonePubB64,
    string DesktopSecret,
    string DesktopDeviceId,
    string ItemKeyB64,
    string RelayUrl,
    string PairingToken,
    string? PhoneName = null);
