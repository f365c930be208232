/*
 * Runs the tray app's whole runtime. The constructor loads persisted state, builds the relay
 * client, capture pipeline, notification routing and tray menu, then wires clipboard capture, the
 * send hotkey, receiving, retry flushing and history pruning, and starts the relay WebSocket last
 * if credentials exist. Content to send arrives through clipboard-update events, the double-copy
 * probe timer, the hotkey coordinator, or explicit and share activations; each path prepares
 * items, submits them to the pipeline and passes each outcome to HandleOutcome for user feedback.
 * Callbacks from other threads are posted through a hidden control onto the UI thread, where the
 * shared AppState is changed and saved. Relay responses are checked against the device id and
 * secret captured when the request began, so a late reply cannot alter a newer pairing.
 */
using System.Windows.Forms;
using TorroRa.Core.Capture;
using TorroRa.Core.Hotkeys;
using TorroRa.Core.History;
using TorroRa.Core.Model;
using TorroRa.Core.Net;
using TorroRa.Core.Notifications;
using TorroRa.Core.Presentation;
using TorroRa.Core.State;
using TorroRa.Core.Transfers;

namespace TorroRa.App;

/// <summary>
/// An ApplicationContext lets the process run a message loop with no main form. The Exit menu item
/// calls ExitThread to end it, and Dispose tears down the timers, windows, hotkey, socket, HTTP
/// client and history store.
/// </summary>
public sealed class TrayApplicationContext : ApplicationContext
{
    /// <summary>
    /// Wait after a copy chord before the clipboard is probed. The timer is restarted on every
    /// chord, so a quick series of chords causes one probe, 120 ms after the last one.
    /// </summary>
    private const int ClipboardProbeDelayMilliseconds = 120;
    /// <summary>
    /// Pause between clipboard read attempts. With three attempts, a read that keeps failing adds
    /// at most two pauses, 80 ms in total, before its last result is returned.
    /// </summary>
    private const int ClipboardReadRetryDelayMilliseconds = 40;
    private const int ClipboardReadAttempts = 3;
    private static readonly System.Drawing.Color NormalColor = TrayIconFactory.BrandOrange;
    /// <summary>
    /// Shared by the context menu and the pair item. It is static and never disposed, so it lives
    /// as long as the process.
    /// </summary>
    private static readonly System.Drawing.Font PairMenuFont = new(
        System.Drawing.SystemFonts.MessageBoxFont?.FontFamily ?? System.Drawing.FontFamily.GenericSansSerif,
        11.25f);

    /// <summary>
    /// Tray icon. Forms get clones of it, because each form disposes the Icon it is given.
    /// </summary>
    private readonly System.Drawing.Icon _iconNormal;
    /// <summary>
    /// Hidden control whose handle is forced in the constructor. BeginInvoke on it posts work to
    /// the thread that created it, and InvokeRequired tells a caller whether it is already on that
    /// thread.
    /// </summary>
    private readonly Control _marshal;
    private readonly StateStore _store;
    private readonly PersistedChunkedUploadSessionStore _uploadSessions;
    private readonly HttpClient _http;
    private readonly RelayApiClient _api;
    private readonly DedupCache _dedup;
    private readonly RateLimiter _rate;
    private readonly RetryQueue _retryQueue;
    private readonly RetryDeadline _retryDeadline;
    /// <summary>
    /// One-shot record of content this app writes to the clipboard. CopyFromHistory arms it and the
    /// receive handler is given it, so the clipboard update that follows a self write can be
    /// consumed instead of being sent back to the phone.
    /// </summary>
    private readonly OneShotContentSuppressor _selfWrittenSuppressor;
    private readonly AccountPlanRefreshCoordinator _accountPlanRefresh;
    private readonly TrayClickActivation _trayClicks;
    private readonly WindowsImageEncoder _imageEncoder;
    private readonly HotkeyFileLoader _hotkeyFileLoader;
    private readonly ILaunchAtStartupService _launchAtStartup;
    private readonly CapturePipeline _pipeline;
    private readonly PasteChordMonitor _pasteChordMonitor;
    private readonly ClipboardCaptureCoordinator _clipboardCaptureCoordinator;
    private readonly NotifyIcon _notifyIcon;
    private readonly CommunityToolkitToastPresenter _toastPresenter;
    private readonly NotificationDiagnostics _notificationDiagnostics;
    private readonly INotifier _notifier;
    private readonly StartupReadyNotificationService _startupReadyNotifications;
    private readonly TransferNotificationService _transferNotifications;
    private readonly ClipboardListener _clipboardListener;
    private readonly System.Windows.Forms.Timer _clipboardProbeTimer;
    /// <summary>
    /// Allows one clipboard read at a time, for both listener updates and copy-chord probes.
    /// </summary>
    private readonly SemaphoreSlim _clipboardReadGate;
    /// <summary>
    /// Allows one explicit or share activation to submit at a time, so the items of two activations
    /// are not interleaved.
    /// </summary>
    private readonly SemaphoreSlim _explicitFileGate;
    private readonly IHistoryStore _historyStore;
    private readonly HistoryRecorder _historyRecorder;
    private readonly HistoryThumbnailFetcher _historyThumbnails;
    private readonly System.Windows.Forms.Timer _historyPruneTimer;
    /// <summary>
    /// Stays null if hotkey setup threw; ApplySettings treats that as a shortcut that could not be
    /// registered.
    /// </summary>
    private SendHotkeyCoordinator? _sendHotkeyCoordinator;
    private SettingsForm? _settingsForm;
    private HistoryForm? _historyForm;
    private System.Drawing.Icon? _historyIcon;
    /// <summary>
    /// Bitmap placed on the clipboard by the last history image copy. It is kept until the next
    /// successful copy replaces it or Dispose runs.
    /// </summary>
    private System.Drawing.Bitmap? _clipboardImage;
    private ToolStripMenuItem? _pairMenuItem;
    private ToolStripMenuItem? _pauseMenuItem;
    private ToolStripMenuItem? _textOnlyMenuItem;
    private ToolStripMenuItem? _sendEveryCopyMenuItem;
    private ReceiveHandler? _receiveHandler;
    private RelayWebSocketClient? _ws;
    private ReceiveWebSocketBinding? _receiveBinding;
    /// <summary>
    /// Canceled to stop the current socket loop when pairing restarts or is cleared.
    /// </summary>
    private CancellationTokenSource? _wsCts;
    private System.Windows.Forms.Timer? _flushTimer;
    /// <summary>
    /// Set while a flush runs. It stops overlapping flushes and keeps ScheduleNextRetry from arming
    /// the timer during a flush.
    /// </summary>
    private bool _flushInProgress;
    /// <summary>
    /// Raised while code writes Checked values into the menu, so the CheckedChanged handlers do not
    /// treat those writes as user toggles and save again.
    /// </summary>
    private bool _synchronizingMenu;
    /// <summary>
    /// Raised while ApplySettings tries a new shortcut. While it is up, hotkey failures are only
    /// logged; ApplySettings shows its own warning.
    /// </summary>
    private bool _suppressSendHotkeyFailureBalloon;
    private bool _connected;
    /// <summary>
    /// Incremented on each ConnectionChanged event. A deferred "paired" notice goes out only if the
    /// value has not moved since its own event.
    /// </summary>
    private long _connectionGeneration;
    private AppState _state;

    /// <summary>
    /// Rebuilt on every read from the current credentials, so renames and unpairing show up at
    /// once.
    /// </summary>
    private PhoneDisplayText PhoneText => new(_state.Credentials?.PhoneName);

    /// <summary>
    /// Build order matters. The marshal handle exists before any callback can use RunOnUi. State is
    /// loaded before the retry queue, upload sessions and menu read it. The NotifyIcon exists
    /// before the balloon presenter wraps it. The receive handler is created in WireReceiveAndFlush
    /// before StartWebSocketIfPaired dereferences it.
    /// </summary>
    public TrayApplicationContext(ToastRegistrationResult toastRegistration)
    {
        _iconNormal = AppIcon.LoadOrCreate(NormalColor);
        _marshal = new Control();
        _dedup = new DedupCache();
        _retryDeadline = new RetryDeadline();
        _selfWrittenSuppressor = new OneShotContentSuppressor();
        _accountPlanRefresh = new AccountPlanRefreshCoordinator();
        _trayClicks = new TrayClickActivation();
        _imageEncoder = new WindowsImageEncoder();
        _hotkeyFileLoader = new HotkeyFileLoader(new PhysicalSelectedFileProvider());
        _launchAtStartup = new WindowsLaunchAtStartupService();
        _clipboardListener = new ClipboardListener();
        _clipboardProbeTimer = new System.Windows.Forms.Timer
        {
            Interval = ClipboardProbeDelayMilliseconds
        };
        _clipboardReadGate = new SemaphoreSlim(1, 1);
        _explicitFileGate = new SemaphoreSlim(1, 1);
        _historyPruneTimer = new System.Windows.Forms.Timer { Interval = (int)TimeSpan.FromHours(24).TotalMilliseconds };
        // Reading Handle creates the native window on this thread, so InvokeRequired and
        // BeginInvoke work even though the control is never shown.
        _ = _marshal.Handle;

        _store = new StateStore(AppConfig.StatePath, new DpapiSecretProtector(), FileLog.Write);
        var firstRun = !_store.HasSavedState;
        _state = _store.Load();
        // If registering launch at startup fails, the error is only logged and startup continues.
        try
        {
            LaunchAtStartupInitialization.Apply(firstRun, _launchAtStartup);
        }
        catch (Exception ex)
        {
            FileLog.Write("startup: could not enable on first run " + ex.Message);
        }
        // Brings a persisted personal limit back into the range Settings.ClampMaxBytes allows
        // before any capture reads it.
        _state.Settings.PersonalMaxBytes = Settings.ClampMaxBytes(_state.Settings.PersonalMaxBytes);
        // The queue is seeded from uploads persisted in a previous run, so those resume once
        // ScheduleNextRetry arms the flush timer.
        _retryQueue = new RetryQueue(_state.PendingUploads);
        _historyStore = OpenHistoryStore();
        _historyRecorder = new HistoryRecorder(_historyStore, FileLog.Write);

        _http = RelayHttpClient.Create(AppConfig.RelayUrl).Client;
        _api = new RelayApiClient(_http);
        // Upload sessions are stored inside the same AppState. They persist through SaveState and
        // change state under the store's Synchronized lock, the same lock other state writers use.
        _uploadSessions = new PersistedChunkedUploadSessionStore(
            _state,
            SaveState,
            _store.Synchronized);
        _historyThumbnails = new HistoryThumbnailFetcher(_api, _historyRecorder, FileLog.Write);
        // Built on the system clock with a one-second interval.
        _rate = new RateLimiter(TimeProvider.System, TimeSpan.FromSeconds(1), null);
        // BuildContext is passed as a delegate, so each submit reads the current credentials,
        // settings and effective limit. It gets null while unpaired.
        _pipeline = new CapturePipeline(
            _api,
            _dedup,
            _rate,
            _imageEncoder,
            _retryQueue,
            _selfWrittenSuppressor,
            BuildContext,
            fileThumbnailProvider: new WindowsShellThumbnailProvider(_imageEncoder),
            chunkedUploadSessionStore: _uploadSessions);

        _pasteChordMonitor = new PasteChordMonitor();
        _clipboardCaptureCoordinator = new ClipboardCaptureCoordinator(
            _pipeline,
            _pasteChordMonitor,
            logWrite: FileLog.Write);

        _notifyIcon = new NotifyIcon
        {
            Icon = _iconNormal,
            Visible = true,
            Text = PhoneText.TrayTooltip(_state.Credentials is not null, connected: false)
        };
        _toastPresenter = new CommunityToolkitToastPresenter(toastRegistration);
        _notificationDiagnostics = new NotificationDiagnostics(
            toastRegistration,
            new WindowsNotificationPermissionProbe(),
            FileLog.Write);
        // Sends notifications either to the verified toast presenter or to balloons on the tray
        // icon, and logs through the notification diagnostics.
        _notifier = new NotificationRouter(
            new VerifyingToastNotificationPresenter(_toastPresenter),
            new NotifyIconBalloonPresenter(_notifyIcon),
            _notificationDiagnostics.WriteLog);
        _startupReadyNotifications = new StartupReadyNotificationService(_notifier, FileLog.Write);
        // The lambda reads the phone name when a notification is built, not once here.
        _transferNotifications = new TransferNotificationService(_notifier, () => PhoneText);
        _notifyIcon.ContextMenuStrip = BuildMenu();
        _notifyIcon.MouseUp += OnTrayMouseUp;
        // Double clicks go to the same handler; TrayClickActivation decides from the button
        // whether history opens.
        _notifyIcon.MouseDoubleClick += OnTrayMouseUp;

        WireClipboardCapture();
        WireSendHotkey();
        WireReceiveAndFlush();
        WireHistoryHousekeeping();
        // Not awaited. It returns at once when unpaired and logs its own failures.
        _ = RefreshAccountPlanAsync();
        // Must follow WireReceiveAndFlush, because the catch-up coordinator is handed
        // _receiveHandler with a null-forgiving dereference.
        StartWebSocketIfPaired();
        FileLog.Write("TorroRa started.");
    }

    /// <summary>
    /// Blank paths are dropped. The request has no text and no cleanup directory, so nothing staged
    /// is deleted afterwards.
    /// </summary>
    internal void QueueExplicitFilePaths(IReadOnlyList<string> paths)
    {
        ArgumentNullException.ThrowIfNull(paths);
        QueueExplicitActivation(new SingleInstanceActivationRequest(
            paths.Where(path => !string.IsNullOrWhiteSpace(path)).ToArray(),
            null,
            null));
    }

    /// <summary>
    /// Not awaited; the boolean result is discarded.
    /// </summary>
    internal void QueueExplicitActivation(SingleInstanceActivationRequest request)
    {
        _ = QueueExplicitActivationAsync(request, CancellationToken.None);
    }

    /// <summary>
    /// Feedback is shown on the UI thread. During shutdown BeginInvoke on the disposed control
    /// throws, and the filter turns that into a log line.
    /// </summary>
    internal void QueueActivationFeedback(SingleInstanceActivationFeedback feedback)
    {
        ArgumentNullException.ThrowIfNull(feedback);
        try
        {
            _marshal.BeginInvoke(() => HandleOutcome(
                feedback.ToOutcome(),
                CaptureOutcomeOrigin.ExplicitUser));
        }
        catch (InvalidOperationException) when (_marshal.IsDisposed)
        {
            FileLog.Write("activation feedback was not shown because TorroRa is exiting");
        }
    }

    /// <summary>
    /// Also the per-item size cap handed to the share broker.
    /// </summary>
    internal long MaximumShareItemBytes => _state.EffectiveMaxBytes;

    /// <summary>
    /// Share-target entry point. The lifetime becomes an absolute deadline, bounded by
    /// ShareActivationDeadline.Clamp, before the work is queued. For a 30 s lifetime the deadline
    /// is about now plus 30 s. The broker then runs on the UI thread, stages the shared items and
    /// passes them to QueueExplicitActivationAsync with that deadline.
    /// </summary>
    internal void QueueShareActivation(IShareOperationAdapter operation, TimeSpan lifetime)
    {
        ArgumentNullException.ThrowIfNull(operation);
        // A zero or negative lifetime is rejected before anything is queued.
        if (lifetime <= TimeSpan.Zero)
        {
            throw new ArgumentOutOfRangeException(nameof(lifetime));
        }
        var now = DateTimeOffset.UtcNow;
        var processingDeadlineUtc = ShareActivationDeadline.Clamp(now + lifetime, now);
        try
        {
            // An async lambda given to BeginInvoke runs as async void, so every exception must be
            // caught inside it or it would reach the message loop.
            _marshal.BeginInvoke(async () =>
            {
                try
                {
                    // The linked token is created when the posted work runs, so time spent waiting
                    // in the message queue still counts against the deadline.
                    using var processingCts = ShareActivationDeadline.CreateLinked(
                        CancellationToken.None,
                        processingDeadlineUtc,
                        DateTimeOffset.UtcNow);
                    await new ShareActivationBroker(
                        ShareStagingDirectory.DefaultRoot,
                        MaximumShareItemBytes,
                        outcome => HandleOutcome(
                            outcome,
                            CaptureOutcomeOrigin.ExplicitUser))
                        .HandleAsync(
                            operation,
                            QueueExplicitActivationAsync,
                            processingCts.Token,
                            processingDeadlineUtc);
                }
                catch (Exception exception)
                {
                    FileLog.Write("share activation failed: " + exception.Message);
                }
            });
        }
        catch (InvalidOperationException) when (_marshal.IsDisposed)
        {
            // When the app is exiting, the error goes back to the share operation so the sender is
            // told.
            TryReportShareError(operation, "TorroRa is exiting. Please try again.");
        }
    }

    /// <summary>
    /// Normalizes the request into a snapshot: blank paths are removed and whitespace-only text
    /// becomes null. It then posts the send to the UI thread and waits for its result. It returns
    /// true only when at least one outcome exists and all are Sent or Queued, and false on empty
    /// input, shutdown or deadline.
    /// </summary>
    internal async Task<bool> QueueExplicitActivationAsync(
        SingleInstanceActivationRequest request,
        CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(request);
        var snapshot = new SingleInstanceActivationRequest(
            request.FilePaths.Where(path => !string.IsNullOrWhiteSpace(path)).ToArray(),
            string.IsNullOrWhiteSpace(request.Text) ? null : request.Text,
            request.CleanupDirectory,
            request.AwaitProcessing,
            request.ProcessingDeadlineUtc,
            request.Feedback);
        // With nothing to send, no later step will clean up, so the staging directory is deleted
        // here.
        if (!snapshot.HasContent)
        {
            ShareStagingDirectory.TryDeleteOwned(
                ShareStagingDirectory.DefaultRoot,
                snapshot.CleanupDirectory);
            return false;
        }

        using var processingCts = ShareActivationDeadline.CreateLinked(
            cancellationToken,
            snapshot.ProcessingDeadlineUtc,
            DateTimeOffset.UtcNow);
        var processingCancellation = processingCts.Token;
        // Continuations run asynchronously, so the awaiting caller does not resume inline inside
        // TrySetResult on the UI thread.
        var completion = new TaskCompletionSource<bool>(
            TaskCreationOptions.RunContinuationsAsynchronously);
        try
        {
            _marshal.BeginInvoke(() =>
                _ = ProcessExplicitActivationAsync(snapshot, processingCancellation, completion));
        }
        catch (InvalidOperationException) when (_marshal.IsDisposed)
        {
            // The app is exiting, so nothing will send this request; the
            // staging directory must not outlive this process.
            ShareStagingDirectory.TryDeleteOwned(
                ShareStagingDirectory.DefaultRoot,
                snapshot.CleanupDirectory);
            completion.TrySetResult(false);
        }

        try
        {
            // The wait and the posted send share one token. When the deadline or the caller
            // cancels, this returns false and the send sees cancellation too.
            return await completion.Task.WaitAsync(processingCancellation);
        }
        catch (OperationCanceledException) when (processingCancellation.IsCancellationRequested)
        {
            return false;
        }
    }

    /// <summary>
    /// Passes the send's result to the waiting caller. SendExplicitActivationAsync catches its own
    /// exceptions, so the completion is always set.
    /// </summary>
    private async Task ProcessExplicitActivationAsync(
        SingleInstanceActivationRequest request,
        CancellationToken cancellationToken,
        TaskCompletionSource<bool> completion)
    {
        var result = await SendExplicitActivationAsync(request, cancellationToken);
        completion.TrySetResult(result);
    }

    /// <summary>
    /// Files are preflighted first and text is checked next; each rejection is shown right away.
    /// The gate is taken only if something remains to submit, and files are sent before text. The
    /// finally block releases the gate only if it was entered, and always deletes the staging
    /// directory.
    /// </summary>
    private async Task<bool> SendExplicitActivationAsync(
        SingleInstanceActivationRequest request,
        CancellationToken cancellationToken)
    {
        var gateEntered = false;
        try
        {
            var outcomes = new List<CaptureOutcome>();
            var preparedFiles = PrepareFilePaths(
                request.FilePaths,
                CaptureOutcomeOrigin.ExplicitUser);
            outcomes.AddRange(preparedFiles.Outcomes);

            CaptureItem? textItem = null;
            if (request.Text is not null)
            {
                // The item type is chosen from the text's content; the payload is its UTF-8 bytes.
                var type = ItemTypeDetector.DetectText(request.Text);
                textItem = new CaptureItem(
                    type,
                    System.Text.Encoding.UTF8.GetBytes(request.Text));
                var preflight = _pipeline.PreflightDeclaredSize(textItem);
                if (preflight is not null)
                {
                    // A rejected text item has ReleaseSuppression called for it and is reported,
                    // then dropped from the send.
                    _pipeline.ReleaseSuppression(textItem);
                    HandleOutcome(preflight, CaptureOutcomeOrigin.ExplicitUser);
                    outcomes.Add(preflight);
                    textItem = null;
                }
            }

            // Nothing is left to submit. The result comes from the rejection outcomes alone, and
            // an empty list yields false.
            if (preparedFiles.Items.Count == 0 && textItem is null)
            {
                return IsSuccessfulExplicitShare(outcomes);
            }

            // The gate covers both the files and the text, so another activation cannot submit
            // between them.
            await _explicitFileGate.WaitAsync(cancellationToken);
            gateEntered = true;
            if (preparedFiles.Items.Count > 0)
            {
                outcomes.AddRange(await SendPreparedFilesAsync(
                    preparedFiles.Items,
                    keyboardDoubleCopyCompleted: true,
                    cancellationToken));
            }
            if (textItem is not null)
            {
                var outcome = await _pipeline.SubmitAsync(
                    textItem,
                    CaptureSubmitOptions.ExplicitUserGesture,
                    cancellationToken);
                HandleOutcome(outcome, CaptureOutcomeOrigin.ExplicitUser);
                outcomes.Add(outcome);
            }
            return IsSuccessfulExplicitShare(outcomes);
        }
        catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested)
        {
            FileLog.Write("explicit file submit canceled");
            HandleOutcome(
                new CaptureOutcome(CaptureOutcomeKind.Failed, Detail: "Sending was canceled. Please try again."),
                CaptureOutcomeOrigin.ExplicitUser);
            return false;
        }
        catch (Exception exception)
        {
            FileLog.Write($"explicit file submit error: {exception}");
            HandleOutcome(
                new CaptureOutcome(CaptureOutcomeKind.Failed, Detail: "TorroRa could not send this item. Please try again."),
                CaptureOutcomeOrigin.ExplicitUser);
            return false;
        }
        finally
        {
            if (gateEntered)
            {
                _explicitFileGate.Release();
            }
            ShareStagingDirectory.TryDeleteOwned(
                ShareStagingDirectory.DefaultRoot,
                request.CleanupDirectory);
        }
    }

    /// <summary>
    /// A share counts as successful only if every item was sent or queued. For example, Sent and
    /// Queued gives true; Sent and Failure gives false; an empty list gives false.
    /// </summary>
    internal static bool IsSuccessfulExplicitShare(
        IReadOnlyCollection<CaptureOutcome> outcomes)
        => outcomes.Count > 0
            && outcomes.All(outcome => outcome.Kind is CaptureOutcomeKind.Sent or CaptureOutcomeKind.Queued);

    /// <summary>
    /// ReportError may throw once the share operation is gone; that is logged and swallowed.
    /// </summary>
    private static void TryReportShareError(IShareOperationAdapter operation, string message)
    {
        try
        {
            operation.ReportError(message);
        }
        catch (Exception exception)
        {
            FileLog.Write("share activation error reporting failed: " + exception.Message);
        }
    }

    /// <summary>
    /// Three entry points: listener updates, copy chords from the paste monitor, and the delayed
    /// probe they trigger.
    /// </summary>
    private void WireClipboardCapture()
    {
        _clipboardListener.ClipboardUpdated += OnClipboardUpdated;
        _pasteChordMonitor.CopyChordObserved += OnCopyChordObserved;
        _clipboardProbeTimer.Tick += OnClipboardProbeTimerTick;
    }

    /// <summary>
    /// The chord event is handled on the UI thread. When the monitor is unavailable or the mode is
    /// not double copy, any pending probe is canceled instead.
    /// </summary>
    private void OnCopyChordObserved(DateTimeOffset _)
    {
        RunOnUi(() =>
        {
            if (!_pasteChordMonitor.IsAvailable || _state.Settings.SendMode != SendMode.DoubleCopy)
            {
                _clipboardProbeTimer.Stop();
                return;
            }

            // Give Windows a brief chance to update the clipboard before
            // probing it. The timer is restarted on every chord so only the
            // latest copy is probed.
            _clipboardProbeTimer.Stop();
            _clipboardProbeTimer.Start();
        });
    }

    /// <summary>
    /// Stopping first makes the timer fire once per chord burst. The mode is checked again because
    /// settings may have changed during the delay.
    /// </summary>
    private async void OnClipboardProbeTimerTick(object? sender, EventArgs e)
    {
        _clipboardProbeTimer.Stop();
        if (_state.Settings.SendMode != SendMode.DoubleCopy) return;
        // Marked as a probe, so an empty or unreadable clipboard after a completed chord pair can
        // be reported to the user.
        await CaptureCurrentClipboardAsync(isCopyProbe: true);
    }

    /// <summary>
    /// Files read by the hotkey go through SendClipboardFilesAsync with true, so they are sent as
    /// an explicit gesture.
    /// </summary>
    private void WireSendHotkey()
    {
        try
        {
            _sendHotkeyCoordinator = new SendHotkeyCoordinator(
                new Win32HotkeyRegistrar(),
                new CurrentClipboardReader(_selfWrittenSuppressor),
                _pipeline,
                async (paths, cancellationToken) =>
                    await SendClipboardFilesAsync(paths, true, cancellationToken));
            _sendHotkeyCoordinator.SendCompleted += OnSendHotkeyCompleted;
            _sendHotkeyCoordinator.SendFailed += OnSendHotkeyFailed;
            // False means the system refused the registration, for example because another app
            // holds that key combination.
            if (!_sendHotkeyCoordinator.UpdateShortcut(_state.Settings.SendShortcut))
            {
                ShowBalloon(
                    "Send shortcut unavailable",
                    DescribeShortcut(_state.Settings.SendShortcut) + " is already in use by another app.",
                    ToolTipIcon.Warning);
            }
        }
        catch (Exception exception)
        {
            // The tray app must remain usable even if a system hotkey cannot be
            // registered. Log it and keep clipboard sync alive.
            FileLog.Write($"send hotkey setup failed: {exception}");
            ShowBalloon(
                "Send shortcut unavailable",
                "TorroRa could not initialize global shortcuts.",
                ToolTipIcon.Warning);
        }
    }

    /// <summary>
    /// The coordinator may raise this off the UI thread, so the outcome is posted before it is
    /// handled.
    /// </summary>
    private void OnSendHotkeyCompleted(CaptureOutcome outcome)
    {
        RunOnUi(() => HandleOutcome(outcome, CaptureOutcomeOrigin.ExplicitUser));
    }

    /// <summary>
    /// The failure is always logged. The user-facing notice is skipped only while ApplySettings has
    /// raised the suppression flag.
    /// </summary>
    private void OnSendHotkeyFailed(Exception exception)
    {
        RunOnUi(() =>
        {
            FileLog.Write($"send hotkey failed: {exception}");
            if (_suppressSendHotkeyFailureBalloon) return;
            HandleOutcome(
                new CaptureOutcome(CaptureOutcomeKind.Failed, Detail: exception.Message),
                CaptureOutcomeOrigin.ExplicitUser);
        });
    }

    private static IHistoryStore OpenHistoryStore()
    {
        // A history failure must never impede syncing, so an unopenable index
        // degrades to a no-op store rather than surfacing an error.
        try
        {
            return new SqliteHistoryStore(
                AppConfig.HistoryDatabasePath,
                new DpapiBlobProtector(),
                FileLog.Write);
        }
        catch (Exception exception)
        {
            FileLog.Write("history: index unavailable " + exception.Message);
            return new NullHistoryStore();
        }
    }

    private void WireHistoryHousekeeping()
    {
        // Prune once at startup, then daily while the app keeps running.
        _historyRecorder.PruneAged(DateTimeOffset.UtcNow);
        _historyPruneTimer.Tick += (_, _) => _historyRecorder.PruneAged(DateTimeOffset.UtcNow);
        _historyPruneTimer.Start();
    }

    /// <summary>
    /// The receive handler reads credentials through a delegate, so it sees re-pairing. The final
    /// ScheduleNextRetry arms the flush timer for uploads restored from disk.
    /// </summary>
    private void WireReceiveAndFlush()
    {
        _receiveHandler = new ReceiveHandler(_api, () => _state.Credentials, RunOnUi, _transferNotifications, _selfWrittenSuppressor, onEntry: OnReceivedHistoryEntry);

        _pipeline.ItemTransferSent += OnItemTransferSent;
        _pipeline.ChunkedTransferProgress += OnChunkedTransferProgress;
        _pipeline.RetryOutcome += OnRetryOutcome;
        _retryQueue.Changed += OnRetryQueueChanged;
        _flushTimer = new System.Windows.Forms.Timer();
        _flushTimer.Tick += OnFlushTimerTick;
        ScheduleNextRetry();
    }

    /// <summary>
    /// When unpaired, it refreshes device text and shows the unpaired startup notice. Otherwise the
    /// previous binding is disposed and its token canceled before a new socket is built, so only
    /// one receive loop is driven. The credentials are captured once and every callback below
    /// compares against them.
    /// </summary>
    private void StartWebSocketIfPaired()
    {
        var credentials = _state.Credentials;
        if (credentials is null)
        {
            SynchronizeDeviceText();
            _startupReadyNotifications.NotifyUnpaired(PhoneText);
            return;
        }

        _receiveBinding?.Dispose();
        _receiveBinding = null;
        _wsCts?.Cancel();
        _wsCts = new CancellationTokenSource();
        var ct = _wsCts.Token;
        // Catch-up resumes from the persisted cursor and received item ids, and also gets the item
        // ids already in sent history.
        var catchUp = new ReceiveCatchUpCoordinator(
            _api,
            credentials.DesktopSecret,
            new ReceiveCheckpoint(
                _state.LastReceivedCursor,
                _state.ReceivedItemIds.ToArray()),
            _receiveHandler!.HandleAndGetCreatedAtAsync,
            checkpoint => RunOnUiAsync(() =>
            {
                var current = _state.Credentials;
                if (current is null
                    || current.DesktopDeviceId != credentials.DesktopDeviceId
                    || current.DesktopSecret != credentials.DesktopSecret)
                {
                    return;
                }
                // Persist through the shared state lock.
                _store.Synchronized(() =>
                {
                    _state.LastReceivedCursor = checkpoint.Cursor;
                    _state.ReceivedItemIds = checkpoint.ReceivedItemIds.ToList();
                });
                SaveState();
            }),
            _state.History.Select(record => record.ItemId).ToArray());
        _ws = new RelayWebSocketClient(credentials.RelayUrl, credentials.DesktopSecret);
        _receiveBinding = new ReceiveWebSocketBinding(
            _ws,
            catchUp,
            ct,
            ex => FileLog.Write("receive synchronization error: " + ex.Message));
        // Clears the pairing only if the credentials still match those this socket was built with.
        _ws.PairingInvalidated += () =>
            RunOnUi(() => ClearPairing(
                credentials,
                "The relay no longer recognizes this pairing."));
        _ws.ConnectionChanged += connected =>
        {
            // The generation is bumped on the socket's thread before marshaling, so the captured
            // value identifies this event and any later event supersedes it.
            var connectionGeneration = Interlocked.Increment(ref _connectionGeneration);
            RunOnUi(() =>
            {
                SetConnected(connected);
                if (connected)
                {
                    // The "paired and ready" notice waits for a phone-name refresh, then goes out
                    // only if this socket and generation are still the current connected pairing.
                    _startupReadyNotifications.NotifyPairedAfterRefreshAsync(
                        RefreshPhoneNameAsync,
                        () => IsCurrentConnectedPairing(credentials, connectionGeneration),
                        () => PhoneText);
                    _ = RefreshAccountPlanAsync();
                }
            });
        };
        // Not awaited; the loop runs until ct is canceled by re-pairing, clearing or Dispose.
        _ws.RunAsync(ct);
        FileLog.Write("websocket started");
    }

    private bool IsCurrentConnectedPairing(
        DeviceCredentials expectedCredentials,
        long connectionGeneration)
    {
        // The state file is not itself evidence that a socket in this process
        // is currently connected to that pairing. Require both the live
        // transport state and an unchanged monotonic generation: a stale
        // Connected event from a replaced socket must not announce new pairing.
        var current = _state.Credentials;
        return _connected
            && Interlocked.Read(ref _connectionGeneration) == connectionGeneration
            && current is not null
            && current.DesktopDeviceId == expectedCredentials.DesktopDeviceId
            && current.DesktopSecret == expectedCredentials.DesktopSecret;
    }

    /// <summary>
    /// Async void handler for the listener event; CaptureCurrentClipboardAsync catches its own
    /// exceptions.
    /// </summary>
    private async void OnClipboardUpdated()
    {
        await CaptureCurrentClipboardAsync(isCopyProbe: false);
    }

    /// <summary>
    /// The read and the double-copy fingerprint check both happen under the gate, so fingerprints
    /// are seen in read order. Outside the gate the snapshot is handled: an empty one may produce a
    /// failure notice; a suppressed one is dropped; files go through the file path; one item goes
    /// to the pipeline. A completed double copy is submitted directly as an explicit gesture, and
    /// anything else goes to the capture coordinator with Automatic origin.
    /// </summary>
    private async Task CaptureCurrentClipboardAsync(bool isCopyProbe)
    {
        var snapshot = ClipboardSnapshot.Empty;
        var readStatus = ClipboardReadStatus.Empty;
        var keyboardDoubleCopyCompleted = false;
        try
        {
            // Serialize all clipboard access. WM_CLIPBOARDUPDATE callbacks and
            // the explicit copy-chord probe share this gate.
            await _clipboardReadGate.WaitAsync();
            try
            {
                var read = await ReadClipboardSnapshotWithRetryAsync();
                snapshot = read.Snapshot;
                readStatus = read.Status;

                if (!snapshot.IsEmpty
                    && _pasteChordMonitor.IsAvailable
                    && _state.Settings.SendMode == SendMode.DoubleCopy)
                {
                    var fingerprint = snapshot.Fingerprint();
                    if (fingerprint is not null)
                    {
                        // True when this read completes the double-copy gesture; the clipboard
                        // sequence number is passed along with the fingerprint.
                        keyboardDoubleCopyCompleted =
                            _clipboardCaptureCoordinator.ObserveKeyboardClipboardFingerprint(
                                fingerprint,
                                snapshot.ClipboardSequenceNumber);
                    }
                }
            }
            finally
            {
                _clipboardReadGate.Release();
            }

            // An empty read produces a notice only for a probe that follows a completed chord pair
            // in double-copy mode. Listener-driven empty reads stay silent.
            if (snapshot.IsEmpty)
            {
                var emptyOutcome = GetEmptyClipboardOutcome(
                    readStatus,
                    _pasteChordMonitor.IsAvailable
                    && _state.Settings.SendMode == SendMode.DoubleCopy
                    && IsExplicitClipboardReadFailure(
                        isCopyProbe,
                        _pasteChordMonitor.Snapshot));
                if (emptyOutcome is not null)
                {
                    HandleOutcome(emptyOutcome, CaptureOutcomeOrigin.ExplicitUser);
                }
                return;
            }

            // In double-copy mode with the monitor available, every snapshot is treated as
            // keyboard driven, so it is held back until the gesture completes.
            var explicitDoubleCopy = _pasteChordMonitor.IsAvailable
                && _state.Settings.SendMode == SendMode.DoubleCopy;
            if (!ShouldSubmitClipboardSnapshot(
                    snapshot,
                    _state.Settings.SendMode,
                    keyboardDrivenDoubleCopy: explicitDoubleCopy,
                    keyboardDoubleCopyCompleted,
                    _selfWrittenSuppressor))
            {
                return;
            }
            if (snapshot.FilePaths.Count > 0)
            {
                await SendClipboardFilesAsync(snapshot.FilePaths, keyboardDoubleCopyCompleted);
                return;
            }

            var item = snapshot.Item!;
            FileLog.Write(
                $"clipboard captured type={item.Type} bytes={item.Content.Length}"
                + (isCopyProbe ? " source=double-copy-probe" : string.Empty));
            CaptureOutcome outcome;
            if (keyboardDoubleCopyCompleted)
            {
                outcome = await _pipeline.SubmitAsync(
                    item,
                    CaptureSubmitOptions.ExplicitUserGesture);
            }
            else
            {
                outcome = await _clipboardCaptureCoordinator.SubmitAsync(item);
            }
            HandleOutcome(outcome, keyboardDoubleCopyCompleted
                ? CaptureOutcomeOrigin.ExplicitUser
                : CaptureOutcomeOrigin.PassiveClipboard);
        }
        catch (Exception exception)
        {
            FileLog.Write($"clipboard submit error: {exception}");
            HandleOutcome(
                new CaptureOutcome(CaptureOutcomeKind.Failed, Detail: "TorroRa could not send this item. Please try again."),
                GetClipboardFailureOrigin(isCopyProbe, keyboardDoubleCopyCompleted));
        }
    }

    /// <summary>
    /// Worked cases: keyboard-driven and not completed returns false, for example the first copy of
    /// a pair. Files in Everything mode, not keyboard driven, return true. Files in DoubleCopy mode
    /// with the monitor unavailable return false, because file sends outside Everything need a
    /// completed gesture; text in that case returns true. When the result is false, any pending
    /// self-write entry matching the dropped content is consumed.
    /// </summary>
    internal static bool ShouldSubmitClipboardSnapshot(
        ClipboardSnapshot snapshot,
        SendMode sendMode,
        bool keyboardDrivenDoubleCopy,
        bool keyboardDoubleCopyCompleted,
        OneShotContentSuppressor suppressor)
    {
        ArgumentNullException.ThrowIfNull(snapshot);
        ArgumentNullException.ThrowIfNull(suppressor);

        var suppressPendingKeyboardGesture = keyboardDrivenDoubleCopy
            && !keyboardDoubleCopyCompleted;
        var suppressExplicitFileSend = snapshot.FilePaths.Count > 0
            && !keyboardDoubleCopyCompleted
            && sendMode != SendMode.Everything;
        if (!suppressPendingKeyboardGesture && !suppressExplicitFileSend)
        {
            return true;
        }

        ReleaseSelfWriteSuppression(snapshot, suppressor);
        return false;
    }

    /// <summary>
    /// For a snapshot with files, each path is consumed on its own and the item is never checked.
    /// Otherwise the single item, if present, is consumed.
    /// </summary>
    internal static void ReleaseSelfWriteSuppression(
        ClipboardSnapshot snapshot,
        OneShotContentSuppressor suppressor)
    {
        ArgumentNullException.ThrowIfNull(snapshot);
        ArgumentNullException.ThrowIfNull(suppressor);

        if (snapshot.FilePaths.Count > 0)
        {
            foreach (var path in snapshot.FilePaths)
            {
                suppressor.ConsumeIfMatchesFilePath(path);
            }
            return;
        }
        var item = snapshot.Item;
        if (item is not null)
        {
            suppressor.ConsumeIfMatches(item);
        }
    }

    /// <summary>
    /// For example, a probe with no completed gesture still counts as explicit; a listener read
    /// counts as explicit only after a completed gesture.
    /// </summary>
    internal static CaptureOutcomeOrigin GetClipboardFailureOrigin(
        bool isCopyProbe,
        bool keyboardDoubleCopyCompleted)
        => isCopyProbe || keyboardDoubleCopyCompleted
            ? CaptureOutcomeOrigin.ExplicitUser
            : CaptureOutcomeOrigin.PassiveClipboard;

    /// <summary>
    /// Worked cases: Unavailable with an explicit gesture gives the "could not read" failure. Empty
    /// with an explicit gesture gives the "does not contain anything" failure. Excluded content, or
    /// any read without an explicit gesture, gives null, so no notice is shown.
    /// </summary>
    internal static CaptureOutcome? GetEmptyClipboardOutcome(
        ClipboardReadStatus status,
        bool explicitGestureCompleted)
    {
        if (!explicitGestureCompleted || status == ClipboardReadStatus.Excluded)
        {
            return null;
        }
        var error = status == ClipboardReadStatus.Unavailable
            ? "TorroRa could not read the clipboard. Please copy the item and try again."
            : "The clipboard does not contain anything TorroRa can send.";
        return new CaptureOutcome(CaptureOutcomeKind.Failed, Detail: error);
    }

    /// <summary>
    /// Needs two increasing copy sequences with timestamps and no cancellation after the earlier
    /// copy. The gap between them must lie between DoubleCopyDetector.BurstMerge and Window, both
    /// inclusive. For example, sequences 5 then 6 with a cancellation at 6 fail; without it, they
    /// pass only if their time gap is within those bounds.
    /// </summary>
    internal static bool HasCompletedCopyChordPair(ClipboardChordState state)
    {
        if (state.PreviousCopySequence <= 0L
            || state.LastCopySequence <= state.PreviousCopySequence
            || !state.PreviousCopyAt.HasValue
            || !state.LastCopyAt.HasValue
            || state.LastCancellationSequence > state.PreviousCopySequence)
        {
            return false;
        }

        var difference = state.LastCopyAt.Value - state.PreviousCopyAt.Value;
        return difference >= DoubleCopyDetector.BurstMerge
            && difference <= DoubleCopyDetector.Window;
    }

    internal static bool IsExplicitClipboardReadFailure(
        bool isCopyProbe,
        ClipboardChordState state)
        => isCopyProbe
            && HasCompletedCopyChordPair(state);

    /// <summary>
    /// Example: three Unavailable reads return the third result after two 40 ms pauses. A Success
    /// on the second attempt returns after one pause.
    /// </summary>
    private async Task<ClipboardReadResult> ReadClipboardSnapshotWithRetryAsync()
    {
        // Some applications publish a clipboard update slightly before every
        // data format is available. A transient failed read is retried; a
        // successful or excluded read returns immediately.
        for (var attempt = 1; attempt <= ClipboardReadAttempts; attempt++)
        {
            var result = ClipboardReader.ReadSnapshotWithStatus(
                _selfWrittenSuppressor.Clear);
            if (result.Status is ClipboardReadStatus.Content or ClipboardReadStatus.Excluded
                || attempt == ClipboardReadAttempts)
            {
                return result;
            }
            await Task.Delay(ClipboardReadRetryDelayMilliseconds);
        }
        return new ClipboardReadResult(ClipboardSnapshot.Empty, ClipboardReadStatus.Unavailable);
    }

    /// <summary>
    /// Preflight outcomes come first in the result, followed by the batch outcomes in pipeline
    /// order; each was already shown through HandleOutcome.
    /// </summary>
    private async Task<IReadOnlyList<CaptureOutcome>> SendClipboardFilesAsync(
        IReadOnlyList<string> paths,
        bool keyboardDoubleCopyCompleted,
        CancellationToken cancellationToken = default)
    {
        var origin = keyboardDoubleCopyCompleted
            ? CaptureOutcomeOrigin.ExplicitUser
            : CaptureOutcomeOrigin.PassiveClipboard;
        var preparedBatch = PrepareFilePaths(paths, origin);
        var results = new List<CaptureOutcome>(preparedBatch.Outcomes);
        if (preparedBatch.Items.Count == 0)
        {
            return results;
        }

        results.AddRange(await SendPreparedFilesAsync(
            preparedBatch.Items,
            keyboardDoubleCopyCompleted,
            cancellationToken));
        return results;
    }

    /// <summary>
    /// Each path goes through three checks. A metadata rejection is shown and recorded. A null item
    /// with no outcome is dropped silently. A declared size over the limit is shown and recorded.
    /// Only paths that pass all three are kept. Every dropped path consumes its self-write entry,
    /// so an armed entry for that file does not stay behind.
    /// </summary>
    private FileBatchPreparation PrepareFilePaths(
        IReadOnlyList<string> paths,
        CaptureOutcomeOrigin origin)
    {
        var batch = new List<CaptureItem>(paths.Count);
        var outcomes = new List<CaptureOutcome>(paths.Count);
        foreach (var path in paths)
        {
            var metadataResult = _hotkeyFileLoader.PreflightMetadata(path);
            var metadataOutcome = metadataResult.Outcome;
            if (metadataOutcome is not null)
            {
                _selfWrittenSuppressor.ConsumeIfMatchesFilePath(path);
                HandleOutcome(metadataOutcome, origin);
                outcomes.Add(metadataOutcome);
                continue;
            }

            var metadataItem = metadataResult.Item;
            if (metadataItem is null)
            {
                _selfWrittenSuppressor.ConsumeIfMatchesFilePath(path);
                continue;
            }
            var preflight = _pipeline.PreflightDeclaredSize(metadataItem);
            if (preflight is not null)
            {
                _selfWrittenSuppressor.ConsumeIfMatchesFilePath(path);
                HandleOutcome(preflight, origin);
                outcomes.Add(preflight);
                continue;
            }
            batch.Add(metadataItem);
        }

        return new FileBatchPreparation(batch, outcomes);
    }

    /// <summary>
    /// Outcomes are shown and returned in the order the pipeline gives them; the origin follows
    /// whether the gesture completed.
    /// </summary>
    private async Task<IReadOnlyList<CaptureOutcome>> SendPreparedFilesAsync(
        IReadOnlyList<CaptureItem> batch,
        bool keyboardDoubleCopyCompleted,
        CancellationToken cancellationToken)
    {
        var origin = keyboardDoubleCopyCompleted
            ? CaptureOutcomeOrigin.ExplicitUser
            : CaptureOutcomeOrigin.PassiveClipboard;
        var results = new List<CaptureOutcome>(batch.Count);
        FileLog.Write($"clipboard captured type=file count={batch.Count}");
        // A completed keyboard gesture is an explicit send, so pass that
        // capability into the batch submit path.
        var batchOutcomes = keyboardDoubleCopyCompleted
            ? await _pipeline.SubmitBatchAsync(
                batch,
                CaptureSubmitOptions.ExplicitUserGesture,
                cancellationToken)
            : await _pipeline.SubmitBatchAsync(batch, cancellationToken);
        foreach (var outcome in batchOutcomes)
        {
            HandleOutcome(outcome, origin);
            results.Add(outcome);
        }

        return results;
    }

    /// <summary>
    /// Called by the pipeline for each submit, so it sees the current credentials and settings. It
    /// returns null while unpaired. The item key is decoded from base64 on every call; malformed
    /// text makes Convert throw FormatException here.
    /// </summary>
    private CaptureContext? BuildContext()
    {
        var creds = _state.Credentials;
        if (creds is null) return null;
        return new CaptureContext(
            Convert.FromBase64String(creds.ItemKeyB64),
            creds.DesktopSecret,
            _state.Settings,
            MaximumItemBytes: _state.EffectiveMaxBytes);
    }

    /// <summary>
    /// Menu order is pair, pause, text only, send every copy, history, settings, separator, exit.
    /// The toggle handlers ignore changes made while SynchronizeTrayMenu is writing Checked values.
    /// </summary>
    private ContextMenuStrip BuildMenu()
    {
        var menu = new ContextMenuStrip
        {
            Font = PairMenuFont
        };
        _pairMenuItem = new ToolStripMenuItem();
        SynchronizePairMenuItem(_pairMenuItem, _state.Credentials);
        _pairMenuItem.Click += (_, _) => OpenPairing();
        menu.Items.Add(_pairMenuItem);

        _pauseMenuItem = new ToolStripMenuItem("Pause")
        {
            CheckOnClick = true,
            Checked = _state.Settings.Paused
        };
        _pauseMenuItem.CheckedChanged += (_, _) =>
        {
            if (_synchronizingMenu) return;
            ApplyPaused(_pauseMenuItem.Checked);
        };

        _textOnlyMenuItem = new ToolStripMenuItem("Text only")
        {
            CheckOnClick = true,
            Checked = _state.Settings.TextOnly
        };
        _textOnlyMenuItem.CheckedChanged += (_, _) =>
        {
            if (_synchronizingMenu) return;
            ApplyTextOnly(_textOnlyMenuItem.Checked);
        };

        _sendEveryCopyMenuItem = new ToolStripMenuItem("Send every copy")
        {
            CheckOnClick = true,
            Checked = _state.Settings.SendMode == SendMode.Everything
        };
        _sendEveryCopyMenuItem.CheckedChanged += (_, _) =>
        {
            if (_synchronizingMenu) return;
            ApplySendEveryCopy(_sendEveryCopyMenuItem.Checked);
        };

        var exitItem = new ToolStripMenuItem("Exit");
        exitItem.Click += (_, _) => ExitThread();

        var settingsItem = new ToolStripMenuItem("Settings…");
        settingsItem.Click += (_, _) => OpenSettings();

        var historyItem = new ToolStripMenuItem("History");
        historyItem.Click += (_, _) => OpenHistory();

        menu.Items.Add(_pauseMenuItem);
        menu.Items.Add(_textOnlyMenuItem);
        menu.Items.Add(_sendEveryCopyMenuItem);
        menu.Items.Add(historyItem);
        menu.Items.Add(settingsItem);
        menu.Items.Add(new ToolStripSeparator());
        menu.Items.Add(exitItem);
        return menu;
    }

    /// <summary>
    /// Shared by the menu and the history window's adapter. It updates the open settings form,
    /// persists, re-syncs the menu without firing handlers, and refreshes history commands.
    /// </summary>
    private void ApplyPaused(bool paused)
    {
        _state.Settings.Paused = paused;
        _settingsForm?.SetPaused(paused);
        SaveState();
        SynchronizeTrayMenu();
        _historyForm?.RefreshCommandState();
    }

    private void ApplyTextOnly(bool textOnly)
    {
        _state.Settings.TextOnly = textOnly;
        _settingsForm?.SetTextOnly(textOnly);
        SaveState();
        SynchronizeTrayMenu();
        _historyForm?.RefreshCommandState();
    }

    /// <summary>
    /// Changing the mode discards any half-observed copy gesture before the new mode is saved.
    /// </summary>
    private void ApplySendEveryCopy(bool sendEveryCopy)
    {
        _state.Settings.SendMode = sendEveryCopy ? SendMode.Everything : SendMode.DoubleCopy;
        _clipboardCaptureCoordinator.ResetGesture();
        _settingsForm?.SetSendMode(_state.Settings.SendMode);
        SaveState();
        SynchronizeTrayMenu();
        _historyForm?.RefreshCommandState();
    }

    private void OpenSettings()
    {
        if (_settingsForm is { IsDisposed: false } window)
        {
            // Focus the existing dialog instead of opening a second settings
            // window bound to the same mutable UI controls.
            if (window.WindowState == FormWindowState.Minimized)
            {
                window.WindowState = FormWindowState.Normal;
            }
            window.Show();
            window.Activate();
            window.BringToFront();
            return;
        }

        // The form owns and disposes its Icon; clone rather than handing it a shared
        // singleton that it would dispose out from under the tray, pairing window, and
        // every later settings window.
        var settingsIcon = (System.Drawing.Icon)_iconNormal.Clone();
        var form = new SettingsForm(
            _state.Settings,
            _launchAtStartup,
            AppConfig.RelayUrl,
            _state.Credentials is not null,
            _state.Credentials?.PhoneName,
            settingsIcon,
            _notificationDiagnostics,
            _state.AccountPlan);
        _settingsForm = form;
        // The form's Result is read when Save fires, not when the form opens.
        form.SettingsSaved += (_, _) => ApplySettings(form.Result);
        form.HistoryRequested += (_, _) => OpenHistory();
        // Closing disposes the cloned icon and clears the field only if it still refers to this
        // form, not a newer one.
        form.FormClosed += (_, _) =>
        {
            settingsIcon.Dispose();
            if (ReferenceEquals(_settingsForm, form))
            {
                _settingsForm = null;
            }
        };
        form.Show();
        form.Activate();
    }

    /// <summary>
    /// A shortcut change is tried first. If it is refused, the original key is re-registered and
    /// written back into settings, so saved state names the key in use. Example: F9 is active and
    /// F10 is requested but taken, so F10 fails, F9 is restored, and the warning says F10 is in use
    /// and F9 was kept. If the restore also fails, settings still record F9 but no shortcut is
    /// active, and the warning says so.
    /// </summary>
    private void ApplySettings(Settings settings)
    {
        var originalMode = _state.Settings.SendMode;
        var originalShortcut = _state.Settings.SendShortcut;
        var requestedShortcut = settings.SendShortcut;
        var sendShortcutRejected = false;
        var originalShortcutRestored = false;
        if (requestedShortcut != originalShortcut)
        {
            _suppressSendHotkeyFailureBalloon = true;
            try
            {
                if (_sendHotkeyCoordinator is null
                    || !_sendHotkeyCoordinator.UpdateShortcut(requestedShortcut))
                {
                    // With no coordinator, the null-conditional result is not true, so the
                    // original shortcut counts as not restored.
                    originalShortcutRestored = _sendHotkeyCoordinator?
                        .UpdateShortcut(originalShortcut) == true;
                    settings.SendShortcut = originalShortcut;
                    sendShortcutRejected = true;
                }
            }
            finally
            {
                _suppressSendHotkeyFailureBalloon = false;
            }
        }

        // The whole settings object is replaced, including the shortcut that may have been
        // rewritten above.
        _state.Settings = settings;
        if (settings.SendMode != originalMode)
        {
            // A mode transition invalidates any partially observed user gesture.
            _clipboardProbeTimer.Stop();
            _clipboardCaptureCoordinator.ResetGesture();
        }
        SynchronizeTrayMenu();
        SaveState();
        _historyForm?.RefreshCommandState();
        if (sendShortcutRejected)
        {
            ShowBalloon(
                "Send shortcut unavailable",
                originalShortcutRestored
                    ? DescribeShortcut(requestedShortcut)
                        + " is already in use. "
                        + DescribeShortcut(originalShortcut)
                        + " was kept."
                    : DescribeShortcut(requestedShortcut)
                        + " is already in use. The previous shortcut could not be restored, so no send shortcut is currently active.",
                ToolTipIcon.Warning);
        }
        else
        {
            var title = "Settings saved";
            // Example summary: "Max 25 MB · active · text only", using UserVisibleFileSize for the
            // limit.
            ShowBalloon(title,
                $"Max {UserVisibleFileSize.Describe(settings.PersonalMaxBytes)} · {(settings.Paused ? "paused" : "active")}{(settings.TextOnly ? " · text only" : "")}",
                ToolTipIcon.Info);
        }
    }

    private void SynchronizeTrayMenu()
    {
        // The flag is reset in finally, so a throwing setter cannot leave menu toggles ignored for
        // good.
        _synchronizingMenu = true;
        try
        {
            if (_pauseMenuItem is not null)
            {
                _pauseMenuItem.Checked = _state.Settings.Paused;
            }
            if (_textOnlyMenuItem is not null)
            {
                _textOnlyMenuItem.Checked = _state.Settings.TextOnly;
            }
            if (_sendEveryCopyMenuItem is not null)
            {
                _sendEveryCopyMenuItem.Checked = _state.Settings.SendMode == SendMode.Everything;
            }
        }
        finally
        {
            _synchronizingMenu = false;
        }
    }

    /// <summary>
    /// Shows the pairing dialog modally. If PairingStateTransition.TryApply rejects the result,
    /// state is left untouched. On success the new credentials are saved, UI text and plan are
    /// refreshed, and a new socket is started for them.
    /// </summary>
    private void OpenPairing()
    {
        var alreadyPaired = _state.Credentials is not null;
        using var icon = (System.Drawing.Icon)_iconNormal.Clone();
        using var form = new QrPairingForm(
            _api,
            AppConfig.RelayUrl,
            _state.Credentials?.PhoneName,
            icon,
            alreadyPaired);
        var dialogResult = form.ShowDialog();
        if (!PairingStateTransition.TryApply(
                _state,
                dialogResult,
                form.Session,
                form.Result,
                AppConfig.RelayUrl))
        {
            return;
        }

        // Marked disconnected until the new socket reports Connected, so the tooltip and the
        // paired-notice check do not use the old socket's status.
        _connected = false;
        SaveState();
        SynchronizeDeviceText();
        _ = RefreshAccountPlanAsync();
        StartWebSocketIfPaired();
        FileLog.Write("paired with " + PhoneText.DisplayName + "; credentials stored");
        _notifier.Notify(NotificationContentBuilder.PairingCompleted(PhoneText));
    }

    /// <summary>
    /// Saves the whole AppState; callers invoke it after each mutation.
    /// </summary>
    private void SaveState()
    {
        _store.Save(_state);
        FileLog.Write($"state saved (paused={_state.Settings.Paused} textOnly={_state.Settings.TextOnly})");
    }

    /// <summary>
    /// Uses credentials captured before the request. The normalized phone name is saved only when
    /// it differs, so an unchanged name causes no write.
    /// </summary>
    private async Task RefreshPhoneNameAsync()
    {
        var requestedCredentials = _state.Credentials;
        if (requestedCredentials is null)
        {
            return;
        }

        try
        {
            var status = await _api.DeviceStatusAsync(
                requestedCredentials.DesktopDeviceId,
                requestedCredentials.DesktopSecret,
                CancellationToken.None);
            var normalized = PhoneDisplayText.NormalizeStoredName(status.PhoneName);
            RunOnUi(() =>
            {
                var current = _state.Credentials;
                if (current is null
                    || current.DesktopDeviceId != requestedCredentials.DesktopDeviceId
                    || current.DesktopSecret != requestedCredentials.DesktopSecret)
                {
                    // Never let an old response overwrite a newer pairing or
                    // resurrect credentials cleared while the request was running.
                    return;
                }
                if (current.PhoneName != normalized)
                {
                    _state.Credentials = current with { PhoneName = normalized };
                    SaveState();
                }
                SynchronizeDeviceText();
            });
        }
        // The same race exists for invalid-pairing failures: a request started
        // against pairing A must not clear replacement pairing B if it completes late.
        catch (RelayException exception)
            when (exception.StatusCode is 401 or 403)
        {
            RunOnUi(() => ClearPairing(requestedCredentials, "The relay no longer recognizes this pairing."));
        }
        catch (Exception exception)
        {
            FileLog.Write("device name refresh failed: " + exception.Message);
        }
    }

    /// <summary>
    /// Each call takes a generation from the coordinator before anything else and hands it back to
    /// ApplyIfCurrent with the result. The result is also checked against the pairing captured at
    /// the start.
    /// </summary>
    private async Task RefreshAccountPlanAsync()
    {
        var refreshGeneration = _accountPlanRefresh.BeginRequest();
        var requestedCredentials = _state.Credentials;
        if (requestedCredentials is null)
        {
            return;
        }

        try
        {
            var status = await _api.AccountStatusAsync(
                requestedCredentials.DesktopSecret,
                CancellationToken.None);
            AccountPlanCache? cache = null;
            try
            {
                var candidate = new AccountPlanCache(
                    status.ResolvedPlan,
                    status.ResolvedMaxItemBytes,
                    status.ResolvedDailyTransferBytes,
                    status.ResolvedMaxPcs,
                    DateTimeOffset.UtcNow);
                // Invalid limits or a JSON error leave the cache null; KeepLastGood then combines
                // that with the stored plan.
                cache = candidate.HasValidLimits ? candidate : null;
            }
            catch (System.Text.Json.JsonException)
            {
                cache = null;
            }

            RunOnUi(() => _accountPlanRefresh.ApplyIfCurrent(
                refreshGeneration,
                () =>
                {
                    // Ignore a response for a pairing that was replaced or
                    // cleared while the request was running.
                    var current = _state.Credentials;
                    if (current is null
                        || current.DesktopDeviceId != requestedCredentials.DesktopDeviceId
                        || current.DesktopSecret != requestedCredentials.DesktopSecret)
                    {
                        return;
                    }

                    _state.AccountPlan = HistoryEntitlement.KeepLastGood(
                        _state.AccountPlan,
                        cache);
                    SaveState();
                    _settingsForm?.SetAccountPlan(_state.AccountPlan);
                    _historyForm?.ApplyAccess(CurrentHistoryAccess());
                }));
        }
        catch (Exception exception)
        {
            FileLog.Write("account plan refresh failed: " + exception.Message);
        }
    }

    /// <summary>
    /// Pushes pairing and connection status into the pair item, the tray tooltip, the settings form
    /// and the history window.
    /// </summary>
    private void SynchronizeDeviceText()
    {
        var phoneText = PhoneText;
        var paired = _state.Credentials is not null;
        if (_pairMenuItem is not null)
        {
            SynchronizePairMenuItem(_pairMenuItem, _state.Credentials);
        }
        _notifyIcon.Text = phoneText.TrayTooltip(paired, _connected);
        SynchronizeSettingsForm(_settingsForm, _state);
        _historyForm?.RefreshCommandState();
    }

    /// <summary>
    /// Static and null-tolerant on the form, so it can run whether or not settings is open.
    /// </summary>
    internal static void SynchronizeSettingsForm(
        SettingsForm? settingsForm,
        AppState state)
    {
        ArgumentNullException.ThrowIfNull(state);
        if (settingsForm is null)
        {
            return;
        }

        var paired = state.Credentials is not null;
        settingsForm.SetPairingState(
            paired,
            state.Credentials?.PhoneName);
        settingsForm.SetAccountPlan(state.AccountPlan);
    }

    /// <summary>
    /// Re-applies text, font and Enabled on every call, so the item always matches the credentials
    /// passed in.
    /// </summary>
    internal static void SynchronizePairMenuItem(
        ToolStripMenuItem pairMenuItem,
        DeviceCredentials? credentials)
    {
        ArgumentNullException.ThrowIfNull(pairMenuItem);
        pairMenuItem.Text = new PhoneDisplayText(credentials?.PhoneName)
            .PairMenuText(credentials is not null);
        pairMenuItem.Font = PairMenuFont;
        pairMenuItem.Enabled = true;
    }

    /// <summary>
    /// The static overload decides whether the pairing still matches. Only then is the socket
    /// canceled, the binding disposed, the app marked disconnected, state saved, the UI updated and
    /// the user notified.
    /// </summary>
    private void ClearPairing(
        DeviceCredentials expectedCredentials,
        string reason)
    {
        var content = ClearPairing(_state, expectedCredentials);
        if (content is null)
        {
            return;              // A replacement pairing must not be erased by an old connection.
        }

        _wsCts?.Cancel();
        _receiveBinding?.Dispose();
        _receiveBinding = null;
        _connected = false;
        SaveState();
        SynchronizeDeviceText();
        FileLog.Write(reason);
        _notifier.Notify(content);
    }

    /// <summary>
    /// On a match, it clears credentials, account plan, receive cursor and received ids, so a later
    /// pairing starts catch-up fresh. It returns the notice to show, or null when the current
    /// pairing differs.
    /// </summary>
    internal static NotificationContent? ClearPairing(
        AppState state,
        DeviceCredentials expectedCredentials)
    {
        ArgumentNullException.ThrowIfNull(state);
        ArgumentNullException.ThrowIfNull(expectedCredentials);

        // Compare the complete pairing identity, including the relay-resolved
        // desktopDeviceId, so a replacement pairing is never erased.
        var current = state.Credentials;
        if (current is null
            || current.DesktopDeviceId != expectedCredentials.DesktopDeviceId
            || current.DesktopSecret != expectedCredentials.DesktopSecret)
        {
            return null;
        }

        state.Credentials = null;
        state.AccountPlan = null;
        state.LastReceivedCursor = null;
        state.ReceivedItemIds.Clear();
        return new NotificationContent(
            NotificationDelivery.Balloon,
            "Pairing ended",
            ["TorroRa is no longer paired with your phone. Open the tray menu to pair again."],
            NotificationSeverity.Warning);
    }

    /// <summary>
    /// The sent record is appended under the store's lock and saved, then also written to the
    /// history store.
    /// </summary>
    private void OnItemTransferSent(SentTransfer transfer)
    {
        RunOnUi(() =>
        {
            _store.Synchronized(() => _state.History.Add(new SentRecord(transfer.ItemId, transfer.Type, DateTimeOffset.UtcNow, Success: true)));
            SaveState();
            RecordSentHistory(transfer);
        });
    }

    /// <summary>
    /// Skipped when unpaired or when FromWire rejects the wire type. A missing filename falls back
    /// to the source path's file name; for example, an empty Filename with SourcePath
    /// C:\docs\notes.txt records "notes.txt".
    /// </summary>
    private void RecordSentHistory(SentTransfer transfer)
    {
        var credentials = _state.Credentials;
        if (credentials is null)
        {
            return;
        }
        ItemType type;
        try
        {
            type = ItemTypeExtensions.FromWire(transfer.Type);
        }
        catch (ArgumentOutOfRangeException)
        {
            return;
        }
        var name = transfer.Filename;
        if (string.IsNullOrWhiteSpace(name) && !string.IsNullOrWhiteSpace(transfer.SourcePath))
        {
            name = Path.GetFileName(transfer.SourcePath);
        }
        _historyRecorder.Record(new HistoryEntry(
            transfer.ItemId,
            HistoryDirection.Sent,
            credentials.DesktopDeviceId,
            credentials.PhoneName,
            type,
            name,
            transfer.SizeBytes,
            DateTimeOffset.UtcNow,
            SourcePath: transfer.SourcePath,
            Text: transfer.Text,
            ThumbnailJpeg: transfer.PreviewJpeg,
            ImageBytes: transfer.ImageBytes,
            ImageState: HistoryImageState.Stored));
        ReloadHistoryWindow();
    }

    /// <summary>
    /// The entry is recorded on the calling thread; only the window reload is posted to the UI
    /// thread. A file or image with no thumbnail starts a background fetch.
    /// </summary>
    private void OnReceivedHistoryEntry(HistoryEntry entry)
    {
        _historyRecorder.Record(entry);
        RunOnUi(ReloadHistoryWindow);
        // Files and images that arrived without a thumbnail get one fetched.
        var payloadLessThumbnail = entry.ThumbnailJpeg is null
            && entry.Kind is ItemType.File or ItemType.Image;
        if (payloadLessThumbnail)
        {
            _ = FetchHistoryThumbnailAsync(entry);
        }
    }

    /// <summary>
    /// A malformed item key means no thumbnail is fetched, and nothing is reported. The window
    /// reloads only when the fetch reports success.
    /// </summary>
    private async Task FetchHistoryThumbnailAsync(HistoryEntry entry)
    {
        var credentials = _state.Credentials;
        if (credentials is null)
        {
            return;
        }
        byte[] itemKey;
        try
        {
            itemKey = Convert.FromBase64String(credentials.ItemKeyB64);
        }
        catch (FormatException)
        {
            return;
        }
        if (await _historyThumbnails.FetchAsync(
                entry.ItemId, entry.Direction, itemKey, credentials.DesktopSecret, CancellationToken.None))
        {
            RunOnUi(ReloadHistoryWindow);
        }
    }

    /// <summary>
    /// Reloads only a history window that is open and visible.
    /// </summary>
    private void ReloadHistoryWindow()
    {
        if (_historyForm is { IsDisposed: false } open && open.Visible)
        {
            open.Reload();
        }
    }

    private HistoryAccess CurrentHistoryAccess()
        => HistoryEntitlement.Evaluate(_state.AccountPlan);

    /// <summary>
    /// An open history window gets fresh access and commands and is brought forward. A new window
    /// reuses one icon clone, created once and disposed in Dispose.
    /// </summary>
    private void OpenHistory()
    {
        if (_historyForm is { IsDisposed: false } window)
        {
            window.ApplyAccess(CurrentHistoryAccess());
            window.RefreshCommandState();
            if (window.WindowState == FormWindowState.Minimized)
            {
                window.WindowState = FormWindowState.Normal;
            }
            window.Show();
            window.Activate();
            window.BringToFront();
            return;
        }

        // The form owns and disposes its Icon, so it is cloned off the shared
        // tray icon rather than handed it.
        _historyIcon ??= (System.Drawing.Icon)_iconNormal.Clone();
        var form = new HistoryForm(
            _historyStore,
            CurrentHistoryAccess(),
            CopyFromHistory,
            AppConfig.DownloadsDirectory,
            _historyIcon,
            onRefreshEntitlement: () => _ = RefreshAccountPlanAsync(),
            log: FileLog.Write,
            actions: new TrayActionsAdapter(this));
        _historyForm = form;
        form.FormClosed += (_, _) =>
        {
            if (ReferenceEquals(_historyForm, form))
            {
                _historyForm = null;
            }
        };
        form.Show();
        form.Activate();
    }

    /// <summary>Puts an entry back on the system clipboard for paste, with
    /// self-write suppression armed the same way a send is.</summary>
    private bool CopyFromHistory(HistoryCopyPlan plan)
    {
        ArgumentNullException.ThrowIfNull(plan);
        if (plan.Kind == HistoryCopyKind.None)
        {
            return false;
        }

        // Text is set without format conversion; file drop and bitmap allow conversion to related
        // clipboard formats.
        var data = new DataObject();
        System.Drawing.Bitmap? immutableImage = null;
        try
        {
            switch (plan.Kind)
            {
                case HistoryCopyKind.Text:
                    data.SetData(DataFormats.UnicodeText, autoConvert: false, plan.Text!);
                    data.SetData(DataFormats.Text, autoConvert: false, plan.Text!);
                    break;
                case HistoryCopyKind.File:
                    data.SetData(DataFormats.FileDrop, autoConvert: true, new[] { plan.FilePath! });
                    break;
                case HistoryCopyKind.Image:
                    using (var stream = new MemoryStream(plan.ImageBytes!, writable: false))
                    using (var decoded = System.Drawing.Image.FromStream(stream))
                    {
                        // Copy the decoded image so it no longer depends on the stream.
                        immutableImage = new System.Drawing.Bitmap(decoded);
                    }
                    data.SetData(DataFormats.Bitmap, autoConvert: true, immutableImage);
                    break;
            }
            // Clipboard history tools honor this registered format and keep a
            // re-copy out of their histories.
            data.SetData(
                "ExcludeClipboardContentFromMonitorProcessing",
                autoConvert: false,
                new MemoryStream(BitConverter.GetBytes(0), writable: false));
            // Arm suppression before the write so the resulting clipboard
            // update is not sent again.
            TorroRa.Core.History.HistoryClipboardSuppression.Arm(_selfWrittenSuppressor, plan);
            // With copy set to true, the data remains on the clipboard after this process exits.
            Clipboard.SetDataObject(data, copy: true);
        }
        catch (Exception exception)
        {
            // Clearing the suppressor drops the entry armed above, so a failed write cannot
            // swallow the user's next real copy.
            _selfWrittenSuppressor.Clear();
            immutableImage?.Dispose();
            FileLog.Write("history: copy failed " + exception.Message);
            return false;
        }
        // On success the previous history image is disposed and the new one kept until the next
        // copy or Dispose.
        _clipboardImage?.Dispose();
        _clipboardImage = immutableImage;
        FileLog.Write($"history: copied {plan.Kind} through self write suppression");
        return true;
    }

    private void OnTrayMouseUp(object? sender, MouseEventArgs e)
    {
        if (_trayClicks.ShouldOpen(e.Button)) OpenHistory();
    }

    private void OnChunkedTransferProgress(ChunkedTransferProgress update)
    {
        // Progress text from the pipeline is shown on the UI thread.
        RunOnUi(() => _transferNotifications.SendingProgress(update.Message));
    }

    private void OnRetryOutcome(CaptureOutcome outcome)
    {
        // Retry results use the Retry origin, so the router can treat them apart from
        // first attempts.
        RunOnUi(() => HandleOutcome(outcome, CaptureOutcomeOrigin.Retry));
    }

    /// <summary>
    /// The queue's snapshot is copied into state under the lock and saved, then the flush timer is
    /// aimed at the new earliest deadline.
    /// </summary>
    private void OnRetryQueueChanged()
    {
        RunOnUi(() =>
        {
            _store.Synchronized(() =>
            {
                _state.PendingUploads = _retryQueue.Snapshot().ToList();
            });
            SaveState();
            ScheduleNextRetry();
        });
    }

    /// <summary>
    /// Stopping first makes each tick a single shot. The stored deadline is cleared so NextDelay
    /// computes a fresh one. A tick during a flush is ignored, and finally always reschedules.
    /// </summary>
    private async void OnFlushTimerTick(object? sender, EventArgs e)
    {
        _flushTimer?.Stop();
        _retryDeadline.Clear();
        if (_flushInProgress) return;
        _flushInProgress = true;
        try
        {
            await _pipeline.FlushAsync(CancellationToken.None);
        }
        catch (Exception exception)
        {
            FileLog.Write("flush error: " + exception.Message);
        }
        finally
        {
            _flushInProgress = false;
            ScheduleNextRetry();
        }
    }

    /// <summary>
    /// Worked cases: a 0.2 ms delay rounds up to 1 ms; a zero delay is raised to 1 ms. A delay
    /// above int.MaxValue milliseconds, about 24.8 days, is capped. A null delay leaves the timer
    /// stopped.
    /// </summary>
    private void ScheduleNextRetry()
    {
        if (_flushTimer is null)
        {
            return;
        }
        _flushTimer.Stop();
        if (_flushInProgress)
        {
            return;
        }
        var delay = _retryDeadline.NextDelay(_retryQueue, DateTimeOffset.UtcNow);
        if (delay is null)
        {
            return;
        }
        // Round up and keep at least one millisecond, since a WinForms timer
        // cannot use a zero interval.
        _flushTimer.Interval = (int)Math.Clamp(
            Math.Ceiling(delay.Value.TotalMilliseconds),
            1d,
            int.MaxValue);
        _flushTimer.Start();
    }

    /// <summary>
    /// When already on the UI thread the action runs inline, so it happens before the caller
    /// continues.
    /// </summary>
    private void RunOnUi(Action action)
    {
        // A native WebSocket callback must not mutate UI-owned receive and upload state directly.
        if (_marshal.InvokeRequired)
        {
            _marshal.BeginInvoke(action);
        }
        else
        {
            action();
        }
    }

    /// <summary>Runs an action on the UI thread and completes once it has run.</summary>
    private Task RunOnUiAsync(Action action)
    {
        if (!_marshal.InvokeRequired)
        {
            try { action(); return Task.CompletedTask; }
            catch (Exception exception) { return Task.FromException(exception); }
        }

        var completion = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        try
        {
            _marshal.BeginInvoke(() =>
            {
                try { action(); completion.TrySetResult(); }
                catch (Exception exception) { completion.TrySetException(exception); }
            });
        }
        catch (Exception exception)
        {
            completion.TrySetException(exception);
        }
        return completion.Task;
    }

    /// <summary>
    /// Resets the tray icon, records the status and refreshes tooltip and windows.
    /// </summary>
    private void SetConnected(bool connected)
    {
        _notifyIcon.Icon = _iconNormal;
        _connected = connected;
        SynchronizeDeviceText();
    }

    /// <summary>
    /// Maps the WinForms icon to a severity: Warning to Warning, Error to Failure, anything else to
    /// Info.
    /// </summary>
    private void ShowBalloon(string title, string message, ToolTipIcon icon = ToolTipIcon.Info)
    {
        var severity = icon switch
        {
            ToolTipIcon.Warning => NotificationSeverity.Warning,
            ToolTipIcon.Error => NotificationSeverity.Error,
            _ => NotificationSeverity.Info
        };
        _notifier.Notify(NotificationContentBuilder.Balloon(title, message, severity));
    }

    /// <summary>
    /// Every outcome is logged. CaptureOutcomeUxRouter decides, from origin, phone text and the
    /// effective limit, whether to notify and whether to mark the relay disconnected.
    /// </summary>
    private void HandleOutcome(
        CaptureOutcome outcome,
        CaptureOutcomeOrigin origin = CaptureOutcomeOrigin.PassiveClipboard)
    {
        FileLog.Write($"outcome={outcome.Kind} id={outcome.ItemId} size={outcome.SizeBytes}");
        var decision = CaptureOutcomeUxRouter.Route(
            outcome,
            origin,
            PhoneText,
            _state.EffectiveMaxBytes);
        if (decision.Notification is not null)
        {
            _notifier.Notify(decision.Notification);
        }

        if (decision.MarkDisconnected)
        {
            SetConnected(false);
        }
    }

    /// <summary>
    /// Any value without a case here, including SendShortcut.None, is described as "None".
    /// </summary>
    private static string DescribeShortcut(SendShortcut shortcut) => shortcut switch
    {
        SendShortcut.CtrlShiftC => "Ctrl+Shift+C",
        SendShortcut.CtrlShiftX => "Ctrl+Shift+X",
        SendShortcut.CtrlShiftS => "Ctrl+Shift+S",
        SendShortcut.CtrlAltC => "Ctrl+Alt+C",
        SendShortcut.CtrlAltS => "Ctrl+Alt+S",
        SendShortcut.F9 => "F9",
        SendShortcut.F10 => "F10",
        _ => "None"
    };

    /// <summary>
    /// Event handlers are removed before their sources are disposed, so no callback arrives
    /// mid-teardown. The history window gets AllowClose before Close. The socket loop is canceled,
    /// the HTTP client disposed, and the history store disposed only if it implements IDisposable.
    /// </summary>
    protected override void Dispose(bool disposing)
    {
        if (disposing)
        {
            _pasteChordMonitor.CopyChordObserved -= OnCopyChordObserved;
            _clipboardListener.ClipboardUpdated -= OnClipboardUpdated;
            _clipboardProbeTimer.Stop();
            _clipboardProbeTimer.Dispose();
            _historyPruneTimer.Stop();
            _historyPruneTimer.Dispose();
            if (_historyForm is { IsDisposed: false } historyForm)
            {
                historyForm.AllowClose();
                historyForm.Close();
                historyForm.Dispose();
            }
            _historyForm = null;
            _historyIcon?.Dispose();
            _clipboardImage?.Dispose();
            _settingsForm?.Close();
            if (_sendHotkeyCoordinator is not null)
            {
                _sendHotkeyCoordinator.SendCompleted -= OnSendHotkeyCompleted;
                _sendHotkeyCoordinator.SendFailed -= OnSendHotkeyFailed;
                _sendHotkeyCoordinator.Dispose();
            }
            _notifyIcon.MouseUp -= OnTrayMouseUp;
            _notifyIcon.MouseDoubleClick -= OnTrayMouseUp;
            _notifyIcon.Visible = false;
            _notifyIcon.Dispose();
            _iconNormal.Dispose();
            _marshal.Dispose();
            _clipboardListener.Dispose();
            _pasteChordMonitor.Dispose();
            _pipeline.ItemTransferSent -= OnItemTransferSent;
            _pipeline.ChunkedTransferProgress -= OnChunkedTransferProgress;
            _pipeline.RetryOutcome -= OnRetryOutcome;
            _retryQueue.Changed -= OnRetryQueueChanged;
            _flushTimer?.Dispose();
            _receiveBinding?.Dispose();
            _wsCts?.Cancel();
            _http.Dispose();
            (_historyStore as IDisposable)?.Dispose();
            FileLog.Write("TorroRa exited.");
        }
        base.Dispose(disposing);
    }

    /// <summary>
    /// Items still to submit, with the outcomes of paths rejected during preparation.
    /// </summary>
    private sealed record FileBatchPreparation(
        IReadOnlyList<CaptureItem> Items,
        IReadOnlyList<CaptureOutcome> Outcomes);

    /// <summary>
    /// Lets the history window read and change tray settings through the same Apply methods the
    /// menu uses, so state, settings form and menu stay in step.
    /// </summary>
    private sealed class TrayActionsAdapter : ITrayActions
    {
        private readonly TrayApplicationContext _context;

        public TrayActionsAdapter(TrayApplicationContext context) =>
            _context = context;

        /// <summary>
        /// Built on each read, so it follows pairing changes.
        /// </summary>
        public string PairLabel =>
            new PhoneDisplayText(_context._state.Credentials?.PhoneName)
                .PairMenuText(_context._state.Credentials is not null);

        public bool IsPaused => _context._state.Settings.Paused;

        public bool IsTextOnly => _context._state.Settings.TextOnly;

        public bool SendsEveryCopy =>
            _context._state.Settings.SendMode == SendMode.Everything;

        public void Pair() => _context.OpenPairing();

        public void SetPaused(bool paused) => _context.ApplyPaused(paused);

        public void SetTextOnly(bool textOnly) => _context.ApplyTextOnly(textOnly);

        public void SetSendEveryCopy(bool sendEveryCopy) =>
            _context.ApplySendEveryCopy(sendEveryCopy);

        public void OpenSettings() => _context.OpenSettings();
    }
}
