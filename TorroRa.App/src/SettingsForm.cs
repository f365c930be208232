/*
 * Provides the modal settings dialog, which loads a Settings snapshot into tabbed controls and
 * builds a new Settings object when the user saves. Before anything is saved, the file size limit
 * is held in _personalMaxBytes rather than read back from the spinner, because the spinner may be
 * showing the plan's limit. The _updatingLimitDisplay flag stops programmatic spinner updates from
 * overwriting that value. A timer refreshes the notification status every two seconds while
 * diagnostics are present. Owners can push live changes through the public Set methods, and they
 * listen for SettingsSaved or HistoryRequested.
 */
using System.ComponentModel;
using System.Text.Json;
using System.Diagnostics;
using TorroRa.Core.Hotkeys;
using TorroRa.Core.Notifications;
using TorroRa.Core.Presentation;
using TorroRa.Core.State;

namespace TorroRa.App;

public sealed class SettingsForm : Form
{
    /// <summary>
    /// Decimal megabytes are used, so 12.5 in the spinner means 12,500,000 bytes, not 12.5 ×
    /// 1,048,576.
    /// </summary>
    private const long BytesPerMegabyte = 1_000_000;
    /// <summary>
    /// The timer is created here but only started in OnShown, and only when diagnostics exist.
    /// </summary>
    private readonly System.Windows.Forms.Timer _notificationRefreshTimer = new() { Interval = 2_000 };
    private readonly CheckBox _launchAtStartupCheckBox = new() { Text = "Launch at startup", Location = new(20, 20), AutoSize = true };
    private readonly ILaunchAtStartupService _launchAtStartup;
    private readonly INotificationDiagnostics? _notificationDiagnostics;
    /// <summary>
    /// This is the startup state as last read or written, so SaveClicked only touches the startup
    /// service when the checkbox differs from it.
    /// </summary>
    private bool _startupInitiallyEnabled;
    /// <summary>
    /// This flag is true only while UpdateLimitControls sets the spinner, so the ValueChanged
    /// handler can ignore those programmatic changes.
    /// </summary>
    private bool _updatingLimitDisplay;
    private bool _isPaired;
    /// <summary>
    /// This is the user's own limit in bytes, kept apart from the spinner so that switching the
    /// plan checkbox on and off does not lose it.
    /// </summary>
    private long _personalMaxBytes;
    private PhoneDisplayText _phoneText;
    private AccountPlanCache? _accountPlan;
    private readonly CheckBox _paused = new() { Text = "Pause clipboard sending", Location = new(18, 27), AutoSize = true };
    private readonly CheckBox _textOnly = new() { Text = "Text only", Location = new(18, 57), AutoSize = true };
    /// <summary>
    /// The range of 1 to 2,000 MB matches the 2,000,000,000-byte cap applied in the ValueChanged
    /// handler.
    /// </summary>
    private readonly NumericUpDown _maxMb = new() { Name = "MaxFileSizeMb", Minimum = 1, Maximum = 2_000, DecimalPlaces = 2, Increment = 1, Location = new(360, 132), Width = 105 };
    private readonly Label _accountPlanDescription = new() { Name = "AccountPlanDescription", Location = new(18, 79), Size = new(430, 22), ForeColor = Color.DimGray };
    private readonly CheckBox _followPlanLimit = new() { Name = "FollowPlanLimit", Text = "Use my plan's file size limit.", Location = new(18, 104), AutoSize = true };
    private readonly RadioButton _doubleCopy = new() { Text = "Press Ctrl+C twice to send text, images, or files", Location = new(18, 27), AutoSize = true };
    private readonly RadioButton _sendEveryCopy = new() { Text = "Send every copy", Location = new(18, 57), AutoSize = true };
    private readonly RadioButton _off = new() { Text = "Off", Location = new(18, 87), AutoSize = true };
    private readonly ComboBox _sendShortcut = new() { DropDownStyle = ComboBoxStyle.DropDownList, Location = new(20, 198), Width = 235 };
    private readonly Label _pairingStatusHeader = new() { Name = "PairingStatusHeader", Location = new(18, 14), AutoSize = true, Font = new((SystemFonts.MessageBoxFont?.FontFamily ?? FontFamily.GenericSansSerif), 11.25f) };
    private readonly Label _notificationStatus = new() { Name = "NotificationStatus", Location = new(12, 20), Size = new(310, 47), ForeColor = Color.DimGray };
    private readonly Button _openHistory = new() { Name = "OpenHistory", Text = "Open History", Location = new(20, 500), Size = new(150, 28) };

    public event EventHandler? SettingsSaved;
    public event EventHandler? HistoryRequested;
    public Settings Result { get; private set; }

    public SettingsForm(Settings current, ILaunchAtStartupService launchAtStartup, string relayUrl, bool isPaired, string phoneName,
        Icon? icon = null, INotificationDiagnostics? notificationDiagnostics = null, AccountPlanCache? accountPlan = null)
    {
        _launchAtStartup = launchAtStartup;
        _notificationDiagnostics = notificationDiagnostics;
        _phoneText = new PhoneDisplayText(phoneName);
        _accountPlan = accountPlan;
        _personalMaxBytes = current.PersonalMaxBytes;
        // Result starts as a copy of the incoming settings, so a caller reading it after Cancel
        // sees the original values.
        Result = Clone(current);
        Text = "TorroRa Settings"; Icon = icon;
        FormBorderStyle = FormBorderStyle.FixedDialog; MaximizeBox = false; MinimizeBox = false; StartPosition = FormStartPosition.CenterScreen; ClientSize = new(560, 540);

        var tabs = new TabControl { Location = new(12, 45), Size = new(536, 435) };
        tabs.TabPages.Add(BuildGeneralTab(relayUrl));
        tabs.TabPages.Add(BuildSendingTab());
        tabs.TabPages.Add(BuildAboutTab());

        var save = new Button { Text = "Save", Location = new(376, 500), Size = new(80, 28) };
        var cancel = new Button { Text = "Cancel", DialogResult = DialogResult.Cancel, Location = new(468, 500), Size = new(80, 28) };
        save.Click += SaveClicked; cancel.Click += (_, _) => Close();
        _openHistory.Click += (_, _) => HistoryRequested?.Invoke(this, EventArgs.Empty);
        Controls.AddRange(new Control[] { _pairingStatusHeader, tabs, _openHistory, save, cancel });
        AcceptButton = save; CancelButton = cancel;

        // The checkbox is initialised from UsesPlanLimit, while the saved Settings carries
        // FollowPlanLimit.
        _followPlanLimit.Checked = current.UsesPlanLimit;
        _followPlanLimit.CheckedChanged += (_, _) => UpdateLimitControls();
        // Only user edits made while the plan limit is off reach _personalMaxBytes; for example,
        // 250.5 MB becomes 250,500,000 bytes, and anything above 2,000,000,000 bytes is capped.
        _maxMb.ValueChanged += (_, _) => { if (!_updatingLimitDisplay && !_followPlanLimit.Checked) _personalMaxBytes = Math.Min((long)(_maxMb.Value * BytesPerMegabyte), Settings.ProMaxBytes); };
        // This runs after the checkbox and the handler are wired up, so the first display already
        // reflects the plan choice without changing _personalMaxBytes.
        UpdateLimitControls();
        _paused.Checked = current.Paused; _textOnly.Checked = current.TextOnly;
        SetSendMode(current.SendMode); SelectShortcut(current.SendShortcut); SetPairedStatus(isPaired);
        _notificationRefreshTimer.Tick += (_, _) => RefreshNotificationStatus();
        RefreshNotificationStatus();

        // Reading the startup state can throw; in that case the checkbox is disabled, which also
        // makes SaveClicked skip writing it.
        try { _startupInitiallyEnabled = _launchAtStartup.IsEnabled; _launchAtStartupCheckBox.Checked = _startupInitiallyEnabled; }
        catch (Exception exception)
        {
            FileLog.Write("startup setting read failed: " + exception.Message);
            _launchAtStartupCheckBox.Enabled = false;
            _launchAtStartupCheckBox.Text = "Launch at startup (unavailable)";
        }
    }

    /// <summary>
    /// All three radio buttons are assigned; an unknown mode leaves none checked, and ReadSendMode
    /// then reports DoubleCopy.
    /// </summary>
    public void SetSendMode(SendMode mode) { _doubleCopy.Checked = mode == SendMode.DoubleCopy; _sendEveryCopy.Checked = mode == SendMode.Everything; _off.Checked = mode == SendMode.Off; }
    public void SetPaused(bool paused) => _paused.Checked = paused;
    public void SetTextOnly(bool textOnly) => _textOnly.Checked = textOnly;
    public void SetPairedStatus(bool paired) { _isPaired = paired; _pairingStatusHeader.Text = _phoneText.PairingStatus(paired); _pairingStatusHeader.ForeColor = paired ? Color.ForestGreen : Color.DimGray; }
    /// <summary>
    /// The phone name changes but the last paired flag is kept, so the header is rebuilt with the
    /// current status.
    /// </summary>
    public void SetPhoneName(string phoneName) { _phoneText = new(phoneName); SetPairedStatus(_isPaired); }
    public void SetPairingState(bool paired, string phoneName) { _phoneText = new(phoneName); SetPairedStatus(paired); }
    /// <summary>
    /// Passing null returns the description to its "will appear when TorroRa connects" text, and
    /// the spinner shows the personal limit.
    /// </summary>
    public void SetAccountPlan(AccountPlanCache? accountPlan) { _accountPlan = accountPlan; UpdateLimitControls(); }

    private TabPage BuildGeneralTab(string relayUrl)
    {
        var tab = new TabPage("General");
        var urlLabel = new Label { Text = "Relay URL", Location = new(20, 55), AutoSize = true };
        var urlBox = new TextBox { Text = relayUrl, ReadOnly = true, Location = new(20, 75), Width = 475 };
        var notificationBox = new GroupBox { Text = "Notifications", Location = new(20, 115), Size = new(475, 75) };
        notificationBox.Controls.Add(_notificationStatus);
        var clipboardBox = new GroupBox { Text = "Clipboard controls", Location = new(20, 200), Size = new(475, 165) };
        var limitLabel = new Label { Text = "Set a lower personal file size limit in MB.", Location = new(18, 135), AutoSize = true };
        clipboardBox.Controls.AddRange(new Control[] { _paused, _textOnly, _accountPlanDescription, _followPlanLimit, limitLabel, _maxMb });
        tab.Controls.AddRange(new Control[] { _launchAtStartupCheckBox, urlLabel, urlBox, notificationBox, clipboardBox });
        return tab;
    }

    /// <summary>
    /// Status is refreshed again when the form appears, because time may have passed since
    /// construction.
    /// </summary>
    protected override void OnShown(EventArgs e)
    {
        base.OnShown(e);
        RefreshNotificationStatus();
        // Without diagnostics the status text never changes, so there is nothing to poll.
        if (_notificationDiagnostics is not null) _notificationRefreshTimer.Start();
    }

    protected override void Dispose(bool disposing)
    {
        // The timer is stopped before it is disposed, so no Tick fires against controls that are
        // being torn down.
        if (disposing) { _notificationRefreshTimer.Stop(); _notificationRefreshTimer.Dispose(); }
        base.Dispose(disposing);
    }

    private void RefreshNotificationStatus() =>
        _notificationStatus.Text = _notificationDiagnostics is null ? "Status unavailable until TorroRa restarts" : NotificationDiagnosticsText.Format(_notificationDiagnostics.GetSnapshot());

    private TabPage BuildSendingTab()
    {
        var tab = new TabPage("Sending");
        var group = new GroupBox { Text = "Clipboard sending", Location = new(20, 20), Size = new(475, 130) };
        group.Controls.AddRange(new Control[] { _doubleCopy, _sendEveryCopy, _off });
        var shortcutLabel = new Label { Text = "Optional send shortcut", Location = new(20, 175), AutoSize = true };
        // Each item carries its enum value, and ShortcutOption.ToString supplies the text the
        // combo box shows.
        _sendShortcut.Items.AddRange(new object[]
        {
            new ShortcutOption("None", SendShortcut.None),
            new ShortcutOption("Ctrl+Shift+C", SendShortcut.CtrlShiftC),
            new ShortcutOption("Ctrl+Shift+X", SendShortcut.CtrlShiftX),
            new ShortcutOption("Ctrl+Shift+S", SendShortcut.CtrlShiftS),
            new ShortcutOption("Ctrl+Alt+C", SendShortcut.CtrlAltC),
            new ShortcutOption("Ctrl+Alt+S", SendShortcut.CtrlAltS),
            new ShortcutOption("F9", SendShortcut.F9),
            new ShortcutOption("F10", SendShortcut.F10)
        });
        var note = new Label { Text = "The shortcut sends the current clipboard once; double Ctrl+C works for every supported type.", Location = new(20, 235), Size = new(475, 35), ForeColor = Color.DimGray };
        tab.Controls.AddRange(new Control[] { group, shortcutLabel, _sendShortcut, note });
        return tab;
    }

    private static TabPage BuildAboutTab()
    {
        var tab = new TabPage("About");
        var name = new Label { Text = "TorroRa", Font = new(SystemFonts.MessageBoxFont?.FontFamily ?? FontFamily.GenericSansSerif, 15, FontStyle.Bold), Location = new(20, 25), AutoSize = true };
        var version = new Label { Text = $"Version {Application.ProductVersion}", Location = new(20, 65), AutoSize = true };
        var logLabel = new Label { Text = "Log file", Location = new(20, 115), AutoSize = true };
        var log = new LinkLabel { Text = AppConfig.LogPath, Location = new(20, 138), Size = new(475, 45), AutoEllipsis = true };
        log.LinkClicked += (_, _) => OpenLogFile();
        tab.Controls.AddRange(new Control[] { name, version, logLabel, log });
        return tab;
    }

    /// <summary>
    /// The startup registration is written first; if it fails, the method returns before Result is
    /// replaced, so the dialog stays open with nothing saved.
    /// </summary>
    private void SaveClicked(object? sender, EventArgs e)
    {
        bool desired = _launchAtStartupCheckBox.Checked;
        if (_launchAtStartupCheckBox.Enabled && desired != _startupInitiallyEnabled)
        {
            try
            {
                _launchAtStartup.SetEnabled(desired);
                // The baseline is updated so that saving again without a change does not rewrite
                // the startup setting.
                _startupInitiallyEnabled = desired;
            }
            catch (Exception exception)
            {
                FileLog.Write("startup setting write failed: " + exception.Message);
                MessageBox.Show(this, "TorroRa could not update the Windows startup setting.\n\n" + exception.Message, "Startup setting unavailable", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }
        }

        // The size limit comes from _personalMaxBytes, not from the spinner, so a plan limit shown
        // in the spinner is not stored as the personal value.
        Result = new Settings
        { PersonalMaxBytes = _personalMaxBytes, FollowPlanLimit = _followPlanLimit.Checked, Paused = _paused.Checked, TextOnly = _textOnly.Checked, SendMode = ReadSendMode(), SendShortcut = SelectedShortcut() };
        SettingsSaved?.Invoke(this, EventArgs.Empty); Close();
    }

    /// <summary>
    /// The order is SendEveryCopy, then Off, and otherwise DoubleCopy, which also covers the case
    /// where no button is checked.
    /// </summary>
    private SendMode ReadSendMode() => _sendEveryCopy.Checked ? SendMode.Everything : _off.Checked ? SendMode.Off : SendMode.DoubleCopy;
    /// <summary>
    /// An empty selection maps to SendShortcut.None.
    /// </summary>
    private SendShortcut SelectedShortcut() => (_sendShortcut.SelectedItem as ShortcutOption)?.Value ?? SendShortcut.None;
    private void SelectShortcut(SendShortcut shortcut)
    {
        // The first item with a matching value is selected; a value missing from the list falls
        // through to index 0, the "None" item.
        foreach (var item in _sendShortcut.Items.OfType<ShortcutOption>()) if (item.Value == shortcut) { _sendShortcut.SelectedItem = item; return; }
        _sendShortcut.SelectedIndex = 0;
    }
    /// <summary>
    /// A field-by-field copy is made, so edits to Result do not alter the Settings instance the
    /// caller passed in.
    /// </summary>
    private static Settings Clone(Settings settings) => new()
    {
        PersonalMaxBytes = settings.PersonalMaxBytes,
        FollowPlanLimit = settings.FollowPlanLimit,
        Paused = settings.Paused,
        TextOnly = settings.TextOnly,
        SendMode = settings.SendMode,
        SendShortcut = settings.SendShortcut
    };

    private void UpdateLimitControls()
    {
        _accountPlanDescription.Text = _accountPlan is null
            ? "Your plan limit will appear when TorroRa connects."
            : $"Your {PlanDisplayName(_accountPlan.Plan)} plan allows files up to {UserVisibleFileSize.Describe(_accountPlan.MaxItemBytes)}.";
        // The plan limit is shown only when following it and a plan is known; otherwise the
        // personal value is shown, including while following a plan that has not loaded yet.
        long available = _followPlanLimit.Checked && _accountPlan is not null ? _accountPlan.MaxItemBytes : _personalMaxBytes;
        _updatingLimitDisplay = true;
        // The displayed value is clamped to 1 to 2,000 MB. For example, a 500,000-byte plan limit
        // shows as 1.00, but the flag keeps that clamped figure out of _personalMaxBytes.
        try { _maxMb.Value = Math.Clamp((decimal)available / BytesPerMegabyte, _maxMb.Minimum, _maxMb.Maximum); }
        finally { _updatingLimitDisplay = false; }
        // The spinner is disabled whenever the plan box is checked, even if no plan is known yet.
        _maxMb.Enabled = !_followPlanLimit.Checked;
    }

    /// <summary>
    /// The first letter is uppercased and the rest lowercased, so "pRO" becomes "Pro"; a null or
    /// blank plan reads as "current".
    /// </summary>
    private static string PlanDisplayName(string? plan) =>
        string.IsNullOrWhiteSpace(plan) ? "current" : char.ToUpperInvariant(plan[0]) + plan[1..].ToLowerInvariant();

    private static void OpenLogFile()
    {
        // UseShellExecute hands the log path to the shell, which opens it in the application
        // associated with the file type.
        try { FileLog.Write("Opening log file."); Process.Start(new ProcessStartInfo { FileName = AppConfig.LogPath, UseShellExecute = true }); }
        catch (Exception exception) { FileLog.Write("open log failed: " + exception.Message); MessageBox.Show("TorroRa could not open the log file.\n\n" + exception.Message, "Log file unavailable", MessageBoxButtons.OK, MessageBoxIcon.Warning); }
    }

    private sealed record ShortcutOption(string Label, SendShortcut Value)
    {
        public override string ToString() => Label;
    }
}
