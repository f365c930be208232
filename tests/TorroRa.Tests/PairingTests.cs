using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.Json;
using TorroRa.Core.Crypto;
using TorroRa.Core.Net;
using Xunit;

namespace TorroRa.Tests;

/// <summary>Pairs through the relay stand-in on this machine, with the phone's side done here.</summary>
public class PairingTests : IDisposable
{
    private readonly Process _relay;
    private readonly string _url;

    public PairingTests()
    {
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        _url = $"http://localhost:{port}";
        var script = Path.Combine(AppContext.BaseDirectory, "../../../../stubs/relay/relay.py");
        _relay = Process.Start(new ProcessStartInfo("python3", $"\"{script}\" --port {port}") { UseShellExecute = false, RedirectStandardOutput = true })!;
        _relay.StandardOutput.ReadLine();
    }

    public void Dispose() => _relay.Kill();

    [Fact]
    public async Task Desktop_and_phone_end_a_pairing_with_the_same_item_key()
    {
        using var http = RelayHttpClient.Create(_url).Client;
        var pairing = new PairingClient(new RelayApiClient(http));
        var session = await pairing.StartAsync(_url, CancellationToken.None, "Desk");
        var qr = JsonDocument.Parse(session.QrJson).RootElement;
        var token = qr.GetProperty("pairing_token").GetString()!;
        var phone = PocketCrypto.GenerateKeyPair();
        var complete = JsonSerializer.Serialize(new { pairing_token = token, phone_pub_b64 = Convert.ToBase64String(phone.PublicKey), phone_name = "Phone" });
        (await http.PostAsync("/v1/pair/complete", new StringContent(complete, Encoding.UTF8, "application/json"))).EnsureSuccessStatusCode();

        using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(10));
        var result = await pairing.WaitForCompletionAsync(session, TimeSpan.FromMilliseconds(50), TimeProvider.System, timeout.Token);

        var desktopPub = Convert.FromBase64String(qr.GetProperty("desktop_pub_b64").GetString()!);
        Assert.Equal(PocketCrypto.DeriveItemKey(phone.PrivateKey, desktopPub, token), result.ItemKey);
        Assert.Equal("Phone", result.PhoneName);
    }
}
