/*
 * Runs pairing and a large file transfer against a local relay script started with python3 and a
 * phone program run under mono. The constructor asks the OS for a free loopback port, releases it
 * and passes it to the script, then blocks until the script prints its first line before any test
 * talks to it; Dispose kills the process. The pairing test plays the phone side by posting to the
 * relay itself, while the upload test runs the phone program twice, once to pair from the QR JSON
 * and once to receive into a folder.
 */
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.Json;
using TorroRa.Core.Capture;
using TorroRa.Core.Crypto;
using TorroRa.Core.Model;
using TorroRa.Core.Net;
using TorroRa.Core.State;
using Xunit;

namespace TorroRa.Tests;

/// <summary>Pairs and sends through the relay stand-in on this machine.</summary>
public class RelayTests : IDisposable
{
    private readonly Process _relay;
    private readonly string _url;

    public RelayTests()
    {
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        _url = $"http://localhost:{port}";
        // Resolved four levels above the test output folder.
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
        // The phone side takes the pairing token from the QR JSON and completes pairing with a
        // fresh key pair of its own.
        var token = qr.GetProperty("pairing_token").GetString()!;
        var phone = PocketCrypto.GenerateKeyPair();
        var complete = JsonSerializer.Serialize(new { pairing_token = token, phone_pub_b64 = Convert.ToBase64String(phone.PublicKey), phone_name = "Phone" });
        (await http.PostAsync("/v1/pair/complete", new StringContent(complete, Encoding.UTF8, "application/json"))).EnsureSuccessStatusCode();

        using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(10));
        // Polls every 50 ms on the system clock, and the token gives up after ten seconds.
        var result = await pairing.WaitForCompletionAsync(session, TimeSpan.FromMilliseconds(50), TimeProvider.System, timeout.Token);

        // The key recomputed from the phone's private key and the QR's desktop public key must
        // equal the key the desktop ended with.
        var desktopPub = Convert.FromBase64String(qr.GetProperty("desktop_pub_b64").GetString()!);
        Assert.Equal(PocketCrypto.DeriveItemKey(phone.PrivateKey, desktopPub, token), result.ItemKey);
        Assert.Equal("Phone", result.PhoneName);
    }

    [Fact]
    public async Task A_file_over_the_single_request_limit_reaches_the_phone_through_the_chunked_upload()
    {
        var dir = Path.Combine(Path.GetTempPath(), "torrora-chunked-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(dir);
        try
        {
            using var http = RelayHttpClient.Create(_url).Client;
            var pairing = new PairingClient(new RelayApiClient(http));
            var session = await pairing.StartAsync(_url, CancellationToken.None, "Desk");
            var phoneState = Path.Combine(dir, "phone.json");
            Phone(phoneState, "pair", session.QrJson);
            using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(10));
            var paired = await pairing.WaitForCompletionAsync(session, TimeSpan.FromMilliseconds(50), TimeProvider.System, timeout.Token);

            var source = Path.Combine(dir, "big.bin");
            // 11 MiB plus 5 bytes of random data seeded with 7, so every run sends the same bytes
            // and the size is not a whole number of MiB.
            var bytes = new byte[11 * 1024 * 1024 + 5];
            new Random(7).NextBytes(bytes);
            File.WriteAllBytes(source, bytes);
            // The desktop's limit comes from a paid plan here; the relay stand-in answers free.
            var pipeline = new CapturePipeline(
                new RelayApiClient(http), new DedupCache(), new RateLimiter(TimeProvider.System, TimeSpan.FromSeconds(1), null), new CoreTests.PngEncoder(),
                new RetryQueue([]), new OneShotContentSuppressor(),
                () => new CaptureContext(paired.ItemKey, session.Start.DesktopSecret, new Settings(), MaximumItemBytes: 64L * 1024 * 1024));

            var outcome = await pipeline.SubmitAsync(new CaptureItem(ItemType.File, [], source, bytes.Length), CaptureSubmitOptions.ExplicitUserGesture);

            Assert.Equal(CaptureOutcomeKind.Sent, outcome.Kind);
            // The relay must list exactly one item, the one just sent, before the phone program
            // downloads it and the received bytes are compared in full.
            var listed = await new RelayApiClient(http).ListItemsAsync(10, session.Start.DesktopSecret, CancellationToken.None);
            Assert.Equal(outcome.ItemId, Assert.Single(listed).ItemId);
            var received = Path.Combine(dir, "received");
            Directory.CreateDirectory(received);
            Phone(phoneState, "receive", received);
            Assert.Equal(bytes, File.ReadAllBytes(Path.Combine(received, "big.bin")));
        }
        finally
        {
            Directory.Delete(dir, recursive: true);
        }
    }

    /// <summary>
    /// Each of the program path, state file, command and argument is wrapped in quotes with inner
    /// quotes escaped, and a non-zero exit code fails the test.
    /// </summary>
    private static void Phone(string state, string command, string argument)
    {
        var exe = Path.Combine(AppContext.BaseDirectory, "../../../../stubs/phone/bin/Debug/torrora-phone.exe");
        var arguments = string.Join(" ", new[] { exe, "--state", state, command, argument }.Select(a => "\"" + a.Replace("\"", "\\\"") + "\""));
        using var phone = Process.Start(new ProcessStartInfo("mono", arguments) { UseShellExecute = false })!;
        phone.WaitForExit();
        Assert.Equal(0, phone.ExitCode);
    }
}
