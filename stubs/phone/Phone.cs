/*
 * Stand-in for the phone app: a command-line peer for trying the desktop without a phone. It
 * completes a pairing from the desktop's QR payload, sends encrypted text or files to the desktop,
 * and lists, decrypts and saves what the desktop sent, all with Core's PocketCrypto and relay
 * client. Its keys live in a small JSON file (--state, default ./phone-state.json).
 *   torrora-phone pair '<qr json>' [name]   |   send-text <text>   |   send-file <path>   |   receive [dir]
 */
using System.Net.Http.Json;
using System.Text;
using System.Text.Json;
using TorroRa.Core.Crypto;
using TorroRa.Core.Model;
using TorroRa.Core.Net;

namespace TorroRa.Phone;

internal sealed record PhoneState(string RelayUrl, string PhoneSecret, string ItemKeyB64, List<string> Seen);

internal static class Program
{
    private static async Task<int> Main(string[] args)
    {
        var statePath = "phone-state.json";
        if (args.Length > 1 && args[0] == "--state") { statePath = args[1]; args = args.Skip(2).ToArray(); }
        try
        {
            switch (args.FirstOrDefault())
            {
                case "pair" when args.Length >= 2:
                    await PairAsync(args[1], args.Length > 2 ? args[2] : "Test phone", statePath);
                    return 0;
                case "send-text" when args.Length >= 2:
                    await SendAsync(statePath, ItemType.Text, Encoding.UTF8.GetBytes(args[1]), "");
                    return 0;
                case "send-file" when args.Length >= 2:
                    await SendAsync(statePath, ItemType.File, File.ReadAllBytes(args[1]), Path.GetFileName(args[1]));
                    return 0;
                case "receive":
                    await ReceiveAsync(statePath, args.Length > 1 ? args[1] : ".");
                    return 0;
                default:
                    Console.Error.WriteLine("usage: torrora-phone [--state file] pair <qr json> [name] | send-text <text> | send-file <path> | receive [dir]");
                    return 2;
            }
        }
        catch (Exception ex) when (ex is RelayException or HttpRequestException or IOException or JsonException)
        {
            Console.Error.WriteLine("phone: " + ex.Message);
            return 1;
        }
    }

    private static async Task PairAsync(string qrJson, string name, string statePath)
    {
        using var payload = JsonDocument.Parse(qrJson);
        var root = payload.RootElement;
        var relayUrl = root.GetProperty("relay_url").GetString()!;
        var token = root.GetProperty("pairing_token").GetString()!;
        var desktopPub = Convert.FromBase64String(root.GetProperty("desktop_pub_b64").GetString()!);
        var keys = PocketCrypto.GenerateKeyPair();
        using var http = RelayHttpClient.Create(relayUrl).Client;
        using var response = await http.PostAsJsonAsync("/v1/pair/complete", new Dictionary<string, string>
        {
            ["pairing_token"] = token,
            ["phone_pub_b64"] = Convert.ToBase64String(keys.PublicKey),
            ["phone_name"] = name,
        });
        var body = await response.Content.ReadAsStringAsync();
        if (!response.IsSuccessStatusCode) throw new RelayException((int)response.StatusCode, body);
        var secret = JsonDocument.Parse(body).RootElement.GetProperty("phone_secret").GetString()!;
        var itemKey = PocketCrypto.DeriveItemKey(keys.PrivateKey, desktopPub, token);
        Save(statePath, new PhoneState(relayUrl, secret, Convert.ToBase64String(itemKey), []));
        Console.WriteLine("paired as " + name);
    }

    private static async Task SendAsync(string statePath, ItemType type, byte[] body, string filename)
    {
        var state = Load(statePath);
        var key = Convert.FromBase64String(state.ItemKeyB64);
        var itemId = Guid.NewGuid().ToString("N");
        var preview = type == ItemType.File ? Array.Empty<byte>() : body.Take(120).ToArray();
        using var http = RelayHttpClient.Create(state.RelayUrl).Client;
        var created = await new RelayApiClient(http).CreateItemAsync(new CreateItemRequest(
            itemId, type.ToWire(), filename, body.Length,
            PocketCrypto.EncryptToWireBlob(preview, key, itemId),
            PocketCrypto.EncryptToWireBlob(body, key, itemId)), state.PhoneSecret, CancellationToken.None);
        Console.WriteLine("sent " + created.ItemId);
    }

    /// <summary>Prints each new text, and saves each new image or file into the directory.</summary>
    private static async Task ReceiveAsync(string statePath, string directory)
    {
        var state = Load(statePath);
        var key = Convert.FromBase64String(state.ItemKeyB64);
        using var http = RelayHttpClient.Create(state.RelayUrl).Client;
        var api = new RelayApiClient(http);
        foreach (var listed in await api.ListItemsSinceAsync(100, null, state.PhoneSecret, CancellationToken.None))
        {
            if (state.Seen.Contains(listed.ItemId)) continue;
            var item = await api.GetItemAsync(listed.ItemId, state.PhoneSecret, CancellationToken.None);
            var plain = item.Chunked ? await DownloadChunksAsync(api, item, key, state.PhoneSecret) : PocketCrypto.DecryptWireBlob(item.BodyB64, key, item.ItemId);
            if (item.Type is "text" or "link")
            {
                Console.WriteLine($"{item.Type}: {Encoding.UTF8.GetString(plain)}");
            }
            else
            {
                var path = Path.Combine(directory, string.IsNullOrEmpty(item.Filename) ? item.ItemId : Path.GetFileName(item.Filename));
                File.WriteAllBytes(path, plain);
                Console.WriteLine($"{item.Type}: {path} ({plain.Length} bytes)");
            }
            state.Seen.Add(item.ItemId);
        }
        Save(statePath, state);
    }

    private static async Task<byte[]> DownloadChunksAsync(RelayApiClient api, ItemResponse item, byte[] key, string secret)
    {
        var output = new MemoryStream();
        for (var index = 0; index < item.ChunkCount; index++)
        {
            var wire = new MemoryStream();
            await api.DownloadItemChunkAsync(item.ItemId, index, wire, secret, CancellationToken.None);
            var plain = PocketCrypto.DecryptChunk(wire.ToArray(), key, item.ItemId, index, item.ChunkCount!.Value, item.TotalSizeBytes!.Value);
            output.Write(plain, 0, plain.Length);
        }
        return output.ToArray();
    }

    private static PhoneState Load(string path) =>
        JsonSerializer.Deserialize<PhoneState>(File.ReadAllText(path)) ?? throw new IOException("No phone state; pair first.");

    private static void Save(string path, PhoneState state) => File.WriteAllText(path, JsonSerializer.Serialize(state));
}
