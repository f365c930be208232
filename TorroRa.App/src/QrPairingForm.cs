/*
 * The pairing window: starts a pairing with the relay, shows its payload as a QR code for the
 * phone to scan, and waits for the phone to complete it. It closes with OK and the result once the
 * phone has paired, or with Cancel when the user closes it.
 */
using QRCoder;
using TorroRa.Core.Net;
using TorroRa.Core.Presentation;

namespace TorroRa.App;

internal sealed class QrPairingForm : Form
{
    private static readonly TimeSpan PollInterval = TimeSpan.FromSeconds(1);
    private readonly PairingClient _pairing;
    private readonly string _relayUrl;
    private readonly PhoneDisplayText _phoneText;
    private readonly PictureBox _code = new() { Dock = DockStyle.Fill, SizeMode = PictureBoxSizeMode.Zoom, BackColor = Color.White };
    private readonly Label _status = new() { Dock = DockStyle.Bottom, Height = 48, TextAlign = ContentAlignment.MiddleCenter };
    private readonly CancellationTokenSource _closing = new();

    public QrPairingForm(IRelayApi api, string relayUrl, string? phoneName, Icon icon, bool alreadyPaired)
    {
        _pairing = new PairingClient(api);
        _relayUrl = relayUrl;
        _phoneText = new PhoneDisplayText(phoneName);
        Text = alreadyPaired ? _phoneText.PairMenuText(true) : _phoneText.PairWindowTitle;
        Icon = (Icon)icon.Clone();
        ClientSize = new Size(360, 420);
        StartPosition = FormStartPosition.CenterScreen;
        _status.Text = "Starting pairing…";
        Controls.Add(_code);
        Controls.Add(_status);
        Shown += async (_, _) => await PairAsync();
        FormClosed += (_, _) => _closing.Cancel();
    }

    public PairingSession? Session { get; private set; }
    public PairingResult? Result { get; private set; }

    /// <summary>The QR payload on screen, for the phone to read.</summary>
    public string? Payload => Session?.QrJson;

    private async Task PairAsync()
    {
        try
        {
            Session = await _pairing.StartAsync(_relayUrl, _closing.Token);
            FileLog.Write("pairing payload " + Session.QrJson);
            using (var generator = new QRCodeGenerator())
            using (var data = generator.CreateQrCode(Session.QrJson, QRCodeGenerator.ECCLevel.M))
            {
                var png = new PngByteQRCode(data).GetGraphic(8);
                _code.Image = Image.FromStream(new MemoryStream(png));
            }
            _status.Text = _phoneText.PairInstruction;
            Result = await _pairing.WaitForCompletionAsync(Session, PollInterval, TimeProvider.System, _closing.Token);
            _status.Text = new PhoneDisplayText(Result.PhoneName).PairCompletedStatus;
            DialogResult = DialogResult.OK;
            Close();
        }
        catch (OperationCanceledException) when (_closing.IsCancellationRequested)
        {
        }
        catch (Exception ex)
        {
            FileLog.Write("pairing failed: " + ex.Message);
            _status.Text = "Pairing failed: " + ex.Message;
        }
    }

    protected override void Dispose(bool disposing)
    {
        if (disposing)
        {
            _code.Image?.Dispose();
            _closing.Dispose();
        }
        base.Dispose(disposing);
    }
}
