/*
 * The live connection to the relay: a WebSocket at /v1/ws authorized with the desktop secret. Each
 * text message is a JSON event; "item" events are raised as ItemReceived, "pairing_invalidated"
 * (or a refused upgrade with 401/403) as PairingInvalidated. It reconnects with backoff until
 * cancelled.
 */
using System.Net;
using System.Net.WebSockets;
using System.Text;
using System.Text.Json;
using TorroRa.Core.Net;

namespace TorroRa.App;

internal sealed class RelayWebSocketClient(string relayUrl, string desktopSecret) : IRelayWebSocketEventSource
{
    public event Action<WsEvent>? ItemReceived;
    public event Action<bool>? ConnectionChanged;
    public event Action? PairingInvalidated;

    public async Task RunAsync(CancellationToken ct)
    {
        var uri = new UriBuilder(new Uri(new Uri(relayUrl), "/v1/ws"));
        uri.Scheme = uri.Scheme == "https" ? "wss" : "ws";
        for (var attempt = 0; !ct.IsCancellationRequested; attempt++)
        {
            using var socket = new ClientWebSocket();
            socket.Options.SetRequestHeader("Authorization", "Bearer " + desktopSecret);
            var connected = false;
            try
            {
                await socket.ConnectAsync(uri.Uri, ct).ConfigureAwait(false);
                connected = true;
                attempt = 0;
                ConnectionChanged?.Invoke(true);
                if (await ReceiveLoopAsync(socket, ct).ConfigureAwait(false)) return;
            }
            catch (OperationCanceledException) when (ct.IsCancellationRequested)
            {
                return;
            }
            catch (WebSocketException ex) when (ex.InnerException is WebException { Response: HttpWebResponse { StatusCode: HttpStatusCode.Unauthorized or HttpStatusCode.Forbidden } }
                                                || ex.Message.Contains("401") || ex.Message.Contains("403"))
            {
                PairingInvalidated?.Invoke();
                return;
            }
            catch (Exception ex)
            {
                FileLog.Write("websocket: " + ex.Message);
            }
            finally
            {
                if (connected) ConnectionChanged?.Invoke(false);
            }

            try { await Task.Delay(BackoffSchedule.DelayFor(attempt), ct).ConfigureAwait(false); }
            catch (OperationCanceledException) { return; }
        }
    }

    /// <summary>True when the pairing was invalidated and the client must stop.</summary>
    private async Task<bool> ReceiveLoopAsync(ClientWebSocket socket, CancellationToken ct)
    {
        var buffer = new byte[16 * 1024];
        var message = new MemoryStream();
        while (socket.State == WebSocketState.Open)
        {
            var result = await socket.ReceiveAsync(new ArraySegment<byte>(buffer), ct).ConfigureAwait(false);
            if (result.MessageType == WebSocketMessageType.Close) return false;
            message.Write(buffer, 0, result.Count);
            if (!result.EndOfMessage) continue;
            var json = Encoding.UTF8.GetString(message.ToArray());
            message.SetLength(0);
            var evt = JsonSerializer.Deserialize<WsEvent>(json);
            if (evt?.Event == "pairing_invalidated")
            {
                PairingInvalidated?.Invoke();
                return true;
            }
            if (evt is { Event: "item", ItemId.Length: > 0 }) ItemReceived?.Invoke(evt);
        }
        return false;
    }
}
