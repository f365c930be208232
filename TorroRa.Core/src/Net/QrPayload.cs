/*
 * Serializes the pairing details into one compact JSON string, tagged with version 1, for display
 * as a QR code. The attributes on the private record fix the snake_case keys, so renaming the C#
 * members does not change the JSON.
 */
using System.Text.Json.Serialization;

namespace TorroRa.Core.Net;

/// <summary>JSON pair payload encoded as the QR contents.</summary>
public static class QrPayload
{
    /// <summary>Builds <c>{v, pairing_token, desktop_pub_b64, relay_url, desktop_name}</c>.</summary>
    public static string Build(string pairingToken, string desktopPubB64, string relayUrl, string? desktopName)
        => System.Text.Json.JsonSerializer.Serialize(new Payload(1, pairingToken, desktopPubB64, relayUrl, desktopName));

    /// <summary>
    /// A null DesktopName is still written as "desktop_name": null, because the default serializer
    /// options do not skip null properties.
    /// </summary>
    private sealed record Payload(
        [property: JsonPropertyName("v")] int V,
        [property: JsonPropertyName("pairing_token")] string PairingToken,
        [property: JsonPropertyName("desktop_pub_b64")] string DesktopPubB64,
        [property: JsonPropertyName("relay_url")] string RelayUrl,
        [property: JsonPropertyName("desktop_name")] string? DesktopName);
}
