/*
 * Shows a setup window that starts installing as soon as it is shown. It creates a temporary
 * folder, extracts the embedded archive into it according to the manifest, and runs the extracted
 * script through PowerShell. Each output line that converts to a plain sentence is added to the
 * list. The `_running` and `_closeRequested` flags link closing to the install: a close during the
 * install becomes a cancel request, and the install's final step then closes the window.
 * `SetupExitCode` holds the result for the caller.
 */
using System.Reflection;

namespace TorroRa.Setup;

internal sealed class SetupForm : Form
{
    private static readonly Color Cream = ColorTranslator.FromHtml("#F7F2E9");
    private static readonly Color Orange = ColorTranslator.FromHtml("#FF5A1F");
    private static readonly Color Ink = ColorTranslator.FromHtml("#25211E");
    private readonly IReadOnlyList<string> _userArguments;
    private readonly Label _heading;
    private readonly Label _status;
    private readonly ListBox _progress;
    private readonly Button _closeButton;
    /// <summary>
    /// One token is shared by extraction and the PowerShell run, so a single cancel from
    /// `OnFormClosing` stops whichever step is active.
    /// </summary>
    private readonly CancellationTokenSource _cancellation = new();
    private bool _running;
    private bool _closeRequested;

    /// <summary>
    /// Stays 1, meaning failure, unless `InstallAsync` stores the mapped PowerShell code. Any
    /// cancellation, exception or cleanup error sets it back to 1.
    /// </summary>
    public int SetupExitCode { get; private set; } = 1;

    public SetupForm(IReadOnlyList<string> userArguments)
    {
        _userArguments = userArguments;
        AutoScaleMode = AutoScaleMode.Dpi;
        BackColor = Cream;
        ClientSize = new Size(720, 520);
        MinimumSize = new Size(620, 480);
        StartPosition = FormStartPosition.CenterScreen;
        Text = "TorroRa Setup";
        Font = new Font("Segoe UI", 12F);
        ForeColor = Ink;
        MaximizeBox = false;
        TrySetIcon();

        var title = new Label
        {
            AutoSize = true,
            Font = new Font("Segoe UI", 26F, FontStyle.Bold),
            ForeColor = Orange,
            Location = new Point(42, 30),
            Text = "TorroRa"
        };
        _heading = new Label
        {
            AutoSize = false,
            Font = new Font("Segoe UI", 18F, FontStyle.Bold),
            ForeColor = Ink,
            Location = new Point(44, 96),
            Size = new Size(630, 44),
            Text = "TorroRa is being installed."
        };
        var explanation = new Label
        {
            AutoSize = false,
            Font = new Font("Segoe UI", 12F),
            ForeColor = Ink,
            Location = new Point(46, 148),
            Size = new Size(625, 62),
            Text = "Windows may ask for permission once so TorroRa can appear in the Share menu. If you say no, everything else still installs."
        };
        var accent = new Panel { BackColor = Orange, Location = new Point(47, 218), Size = new Size(90, 6) };
        _status = new Label
        {
            AutoSize = false,
            Font = new Font("Segoe UI", 14F, FontStyle.Bold),
            ForeColor = Ink,
            Location = new Point(46, 244),
            Size = new Size(625, 38),
            Text = "Getting ready."
        };
        _progress = new ListBox
        {
            BackColor = Cream,
            BorderStyle = BorderStyle.None,
            Font = new Font("Segoe UI", 12F),
            ForeColor = Ink,
            IntegralHeight = false,
            Location = new Point(47, 294),
            Size = new Size(625, 128),
            TabStop = false
        };
        _closeButton = new Button
        {
            BackColor = Orange,
            FlatStyle = FlatStyle.Flat,
            Font = new Font("Segoe UI", 12F, FontStyle.Bold),
            ForeColor = Color.White,
            Location = new Point(512, 438),
            Size = new Size(160, 48),
            Text = "Close",
            UseVisualStyleBackColor = false,
            Visible = false
        };
        _closeButton.FlatAppearance.BorderSize = 0;
        _closeButton.Click += (_, _) => Close();
        Controls.AddRange([title, _heading, explanation, accent, _status, _progress, _closeButton]);
    }

    /// <summary>
    /// `_running` is set before the delay, so a close during the 150 ms pause is turned into a
    /// cancel instead of closing the window. Awaiting the delay returns to the message loop, which
    /// lets the window paint before the work starts.
    /// </summary>
    protected override async void OnShown(EventArgs e)
    {
        base.OnShown(e);
        _running = true;
        await Task.Delay(150);
        await InstallAsync();
    }

    /// <summary>
    /// While the install runs, closing is refused and recorded. Once `_running` is false, the
    /// `Close` call in `InstallAsync`'s finally block passes through this method unchanged.
    /// </summary>
    protected override void OnFormClosing(FormClosingEventArgs e)
    {
        if (_running)
        {
            e.Cancel = true;
            _closeRequested = true;
            _status.Text = "Stopping setup safely.";
            _cancellation.Cancel();
        }

        base.OnFormClosing(e);
    }

    protected override void Dispose(bool disposing)
    {
        if (disposing)
        {
            _cancellation.Dispose();
        }

        base.Dispose(disposing);
    }

    private async Task InstallAsync()
    {
        // Stays null until the folder exists, so the finally block deletes nothing if `Create`
        // itself failed.
        string? temporaryDirectory = null;
        try
        {
            AddProgress("Checking the installer files.");
            temporaryDirectory = TemporaryInstallerDirectory.Create();
            var manifest = EmbeddedPayload.ReadManifest();
            // The archive is disposed when this block ends, on both success and failure, before
            // the temporary folder is deleted.
            await using (var archive = EmbeddedPayload.OpenArchive())
            {
                await PayloadExtractor.ExtractAsync(
                    archive,
                    manifest,
                    temporaryDirectory,
                    _cancellation.Token);

                AddProgress("The installer files are ready.");
                // The script must sit at the root of the extracted folder.
                var script = Path.Combine(temporaryDirectory, "TorroRa-Setup.ps1");
                var arguments = InstallerArguments.ForBootstrapper(_userArguments);
                _status.Text = "Installing TorroRa.";
                AddProgress("TorroRa is being copied to this computer.");
                // A `Progress<T>` created on the UI thread posts each report to that thread, so
                // `AddProgress` touches the controls safely even if the runner reports from
                // elsewhere. Lines that convert to null are dropped.
                var progress = new Progress<(string Line, bool IsError)>(item =>
                {
                    var sentence = ProgressText.FromInstallerLine(item.Line, item.IsError);
                    if (sentence is not null)
                    {
                        AddProgress(sentence);
                    }
                });
                // The cast is needed because `Progress<T>.Report` is only reachable through the
                // `IProgress<T>` interface.
                var exitCode = await PowerShellRunner.RunAsync(
                    PowerShellCommand.Create(script, arguments),
                    (line, isError) => ((IProgress<(string Line, bool IsError)>)progress).Report((line, isError)),
                    _cancellation.Token);
                // The failure message below shows the raw PowerShell code, not this mapped value.
                SetupExitCode = TorroRa.Setup.SetupExitCode.FromPowerShell(exitCode);
                if (SetupExitCode == 0)
                {
                    _heading.Text = "TorroRa is ready.";
                    _status.Text = "Installation finished successfully.";
                    AddProgress("You can close this window and use TorroRa from the tray.");
                }
                else
                {
                    ShowFailure($"Setup stopped with error code {exitCode}.");
                }
            }
        }
        catch (OperationCanceledException)
        {
            SetupExitCode = 1;
            ShowFailure("Setup was canceled before it finished.");
        }
        catch (Exception)
        {
            SetupExitCode = 1;
            ShowFailure("Setup could not finish. Please close this window and try again.");
        }
        finally
        {
            // A failed cleanup marks the whole setup as failed, even when the installation itself
            // succeeded.
            if (temporaryDirectory is not null)
            {
                try
                {
                    await Task.Run(() => TemporaryInstallerDirectory.Delete(temporaryDirectory));
                }
                catch
                {
                    SetupExitCode = 1;
                    ShowFailure("Setup could not clean up its temporary files.");
                }
            }

            _running = false;
            _closeButton.Visible = true;
            _closeButton.Focus();
            // With no arguments and no close request, the window stays open with the Close button.
            // With any argument it closes itself.
            if (_closeRequested || _userArguments.Count > 0)
            {
                Close();
            }
        }
    }

    private void ShowFailure(string sentence)
    {
        _heading.Text = "TorroRa could not be installed.";
        _status.Text = sentence;
    }

    private void AddProgress(string sentence)
    {
        // Repeated sentences are shown once. If the installer prints the same line twice, the list
        // gains only one entry.
        if (_progress.Items.Contains(sentence)) return;
        _progress.Items.Add(sentence);
        // Scrolls so the newest sentence stays visible.
        _progress.TopIndex = _progress.Items.Count - 1;
    }

    private void TrySetIcon()
    {
        try
        {
            using var stream = Assembly.GetExecutingAssembly()
                .GetManifestResourceStream("TorroRa.Setup.Assets.tray-icon.ico");
            if (stream is null) return;
            using var icon = new Icon(stream);
            // The icon is cloned so the form keeps a valid icon after the stream and the icon read
            // from it are disposed. Any failure leaves the default icon.
            Icon = (Icon)icon.Clone();
        }
        catch
        {
        }
    }
}
