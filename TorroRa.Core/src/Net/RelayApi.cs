/*
 * Declares the core relay calls and the live-event source. Pairing starts with the desktop public
 * key and name, and its status is then polled by pairing token. Items are created, fetched and
 * listed with the device secret. Live events arrive through two events, one for received items and
 * one for connection changes.
 */
namespace TorroRa.Core.Net;

using System.Collections.Generic;
using System.Threading.Tasks;

public interface IRelayApi
{
    /// <summary>Begin first-time desktop pairing.</summary>
    Task<PairStartResponse> PairStartAsync(string desktopPubB64, string desktopName, CancellationToken ct);

    Task<PairStatusResponse> PairStatusAsync(string pairingToken, string desktopSecret, CancellationToken ct);

    /// <summary>Read-only desktop status.</summary>
    Task<DeviceStatusResponse> DeviceStatusAsync(string desktopDeviceId, string desktopSecret, CancellationToken ct);

    Task<CreateItemResponse> CreateItemAsync(CreateItemRequest req, string deviceSecret, CancellationToken ct);

    Task<ItemResponse> GetItemAsync(string itemId, string deviceSecret, CancellationToken ct);

    Task<IReadOnlyList<ItemMetadataResponse>> ListItemsAsync(int limit, string deviceSecret, CancellationToken ct);
}

/// <summary>Live-event subscription.</summary>
public interface IRelayWebSocketEventSource
{
    event Action<WsEvent> ItemReceived;

    /// <summary>
    /// The bool carries the connection state after the change.
    /// </summary>
    event Action<bool> ConnectionChanged;
}
