/*
 * One live event from the relay WebSocket, such as a new item for this device.
 */
using System.Text.Json.Serialization;

namespace TorroRa.Core.Net;

public sealed record WsEvent(
    [property: JsonPropertyName("event")] string Event,
    [property: JsonPropertyName("item_id")] string ItemId,
    [property: JsonPropertyName("type")] string Type);
