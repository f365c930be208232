/*
 * Pairing response shapes, whose JsonPropertyName attributes map the relay's snake_case fields
 * onto positional record properties.
 */
using System.Text.Json.Serialization;

namespace TorroRa.Core.Net;

public sealed record PairStartResponse(
    [property: JsonPropertyName("pairing_token")] string PairingToken,
    [property: JsonPropertyName("desktop_device_id")] string DesktopDeviceId,
    [property: JsonPropertyName("desktop_secret")] string DesktopSecret,
    [property: JsonPropertyName("expires_at")] string ExpiresAt);

/// <summary>
/// Only Status is non-nullable; missing phone fields deserialize as null.
/// </summary>
public sealed record PairStatusResponse(
    [property: JsonPropertyName("status")] string Status,
    [property: JsonPropertyName("phone_pub_b64")] string? PhonePubB64,
    [property: JsonPropertyName("key_envelope_b64")] string? KeyEnvelopeB64 = null,
    [property: JsonPropertyName("phone_name")] string? PhoneName = null);
