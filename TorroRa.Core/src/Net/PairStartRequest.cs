/*
 * Holds the two strings a pair-start request sends, under JSON keys desktop_pub_b64 and
 * desktop_name.
 */
using System.Text.Json.Serialization;

namespace TorroRa.Core.Net;

public sealed record PairStartRequest(
    [property: JsonPropertyName("desktop_pub_b64")] string DesktopPubB64,
    [property: JsonPropertyName("desktop_name")] string DesktopName);
