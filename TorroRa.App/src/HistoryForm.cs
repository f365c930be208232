/*
 * Shows the stored transfer history in a list that is gated by a plan state. The constructor
 * builds the controls and ends in ApplyAccess, which either shows a locked panel or calls Reload.
 * Reload captures the filter and search text, bumps a generation counter and starts LoadAsync.
 * LoadAsync lists, filters and decodes thumbnails on a worker, and Bind fills the ListView only if
 * that generation is still current. Row commands map the selected item's Tag back into _rows.
 * Closing by the user only hides the form until AllowClose or Dispose runs, and an optional tool
 * strip mirrors tray toggles, guarded by _syncingActions.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Threading.Tasks;
using System.Windows.Forms;
using TorroRa.Core.History;
using TorroRa.Core.Model;
using Timer = System.Windows.Forms.Timer;

namespace TorroRa.App;

public sealed class HistoryForm : Form
{
    /// <summary>
    /// The plan timer's period: 60000 ms means one plan-refresh request per minute while the form
    /// is visible.
    /// </summary>
    internal const int PlanRefreshIntervalMilliseconds = 60000;
    private const int ActionStripHeight = 34;

    private readonly IHistoryStore _store;
    /// <summary>
    /// Receives a copy plan and returns whether the clipboard write worked; a false result makes
    /// CopySelected show a notice.
    /// </summary>
    private readonly Func<HistoryCopyPlan, bool> _copyToClipboard;
    /// <summary>
    /// Optional hook that asks the host to re-check the plan; it runs on show, on becoming visible,
    /// on each plan timer tick and when access turns Pending.
    /// </summary>
    private readonly Action? _requestPlanRefresh;
    private readonly Action<string>? _log;
    /// <summary>
    /// Holds the four kind fallback icons plus one 40x40 preview per row that has a decoded
    /// thumbnail; Bind and ClearBoundRows empty it each time.
    /// </summary>
    private readonly ImageList _thumbnails = new()
    {
        ImageSize = new Size(40, 40),
        ColorDepth = ColorDepth.Depth32Bit,
    };
    /// <summary>
    /// Attached to the list only while unlocked; OnListMouseUp sets each item's Enabled flag from
    /// the clicked row before showing it.
    /// </summary>
    private readonly ContextMenuStrip _rowMenu = new();
    private readonly ToolStripMenuItem _openItem = new("Open");
    private readonly ToolStripMenuItem _showItem = new("Show in folder");
    private readonly ToolStripMenuItem _copyItem = new("Copy");
    private readonly ToolStripMenuItem _removeItem = new("Remove from history");
    private readonly Timer _planTimer = new() { Interval = PlanRefreshIntervalMilliseconds };
    /// <summary>
    /// Search debounce: each keystroke restarts the 250 ms wait, so typing "photo" quickly causes
    /// one Reload about 250 ms after the last letter.
    /// </summary>
    private readonly Timer _searchTimer = new() { Interval = 250 };
    /// <summary>
    /// Rows in the same order as the ListView items; each item's Tag is its index in this list,
    /// which SelectedRow uses to find it.
    /// </summary>
    private readonly List<HistoryRow> _rows = new();
    /// <summary>
    /// Passed to the path check only for received items; sent items are resolved with a null root.
    /// </summary>
    private readonly string? _downloadsRoot;
    private readonly ITrayActions? _actions;
    private readonly ListView _list;
    private readonly TextBox _search;
    private readonly RadioButton _filterAll;
    private readonly RadioButton _filterReceived;
    private readonly RadioButton _filterSent;
    private readonly Label _statusLabel;
    private readonly Label _lockedHeadline;
    private readonly Label _lockedDetail;
    private readonly Panel _lockedPanel;
    private readonly Button _clearButton;
    private readonly ToolStrip _actionStrip;
    private readonly ToolStripButton _pairButton;
    private readonly ToolStripButton _pauseButton;
    private readonly ToolStripButton _textOnlyButton;
    private readonly ToolStripButton _sendEveryCopyButton;
    private HistoryFilter _filter = HistoryFilter.All;
    private HistoryAccess _access;
    /// <summary>
    /// The single text window for text-like drops, reused while it is open and cleared when it
    /// closes.
    /// </summary>
    private TextDropForm? _textView;
    /// <summary>
    /// Incremented by Reload and ClearBoundRows; a load whose captured value no longer matches is
    /// thrown away instead of bound.
    /// </summary>
    private long _loadGeneration;
    /// <summary>
    /// When false, a user close hides the form instead of closing it; AllowClose and Dispose set
    /// it.
    /// </summary>
    private bool _allowClose;
    /// <summary>
    /// True while RefreshCommandState pushes tray state into the toggle buttons, so SetActionState
    /// forwards nothing during that time.
    /// </summary>
    private bool _syncingActions;

    /// <summary>
    /// store and copyToClipboard are required and throw on null. Every other argument may be
    /// omitted, and each use of them is null-checked. Controls are placed at fixed coordinates for
    /// the 960x594 client area and rely on anchors to resize.
    /// </summary>
    public HistoryForm(
        IHistoryStore store,
        HistoryAccess access,
        Func<HistoryCopyPlan, bool> copyToClipboard,
        string? downloadsRoot,
        Icon? icon = null,
        Action? onRefreshEntitlement = null,
        Action<string>? log = null,
        ITrayActions? actions = null)
    {
        ArgumentNullException.ThrowIfNull(store);
        ArgumentNullException.ThrowIfNull(copyToClipboard);

        _store = store;
        _copyToClipboard = copyToClipboard;
        _requestPlanRefresh = onRefreshEntitlement;
        _log = log;
        _downloadsRoot = downloadsRoot;
        _actions = actions;
        Text = "TorroRa History";
        Icon = icon;
        Font = HistoryTheme.BodyFont();
        BackColor = HistoryTheme.Paper;
        ForeColor = HistoryTheme.Ink;
        StartPosition = FormStartPosition.CenterScreen;
        ClientSize = new Size(960, 594);
        MinimumSize = new Size(700, 494);
        KeyPreview = true;

        var title = new Label
        {
            Name = "HistoryTitle",
            Text = "Your drops",
            Font = HistoryTheme.TitleFont(),
            ForeColor = HistoryTheme.Ink,
            AutoSize = true,
            Location = new Point(20, 52),
        };

        var stored = new Label
        {
            Name = "HistoryStoredNote",
            Text = "History is kept on this PC until you clear it.",
            ForeColor = HistoryTheme.InkSoft,
            AutoSize = true,
            Location = new Point(20, 84),
        };

        // Passes each button's left x and its filter; BuildFilterButton picks the width, so
        // "Received" at 120 gets 120 px and "Sent" starts at 250.
        _filterAll = BuildFilterButton("All", 20, HistoryFilter.All);
        _filterReceived = BuildFilterButton("Received", 120, HistoryFilter.Received);
        _filterSent = BuildFilterButton("Sent", 250, HistoryFilter.Sent);
        // Starts with All selected, which matches the initial value of _filter.
        _filterAll.Checked = true;

        var searchLabel = new Label
        {
            Name = "HistorySearchLabel",
            Text = "Search by name",
            ForeColor = HistoryTheme.InkSoft,
            AutoSize = true,
            Location = new Point(580, 122),
            Anchor = AnchorStyles.Top | AnchorStyles.Right,
        };

        _search = new TextBox
        {
            Name = "HistorySearch",
            Location = new Point(730, 118),
            Width = 210,
            Anchor = AnchorStyles.Top | AnchorStyles.Right,
            BackColor = Color.White,
            ForeColor = HistoryTheme.Ink,
        };
        // Restarting the timer rather than reloading here keeps one load per pause in typing
        // instead of one per character.
        _search.TextChanged += (_, _) =>
        {
            _searchTimer.Stop();
            _searchTimer.Start();
        };
        // Stopping first makes the timer fire once per pause; otherwise it would reload every 250
        // ms forever.
        _searchTimer.Tick += (_, _) =>
        {
            _searchTimer.Stop();
            Reload();
        };

        _list = new ListView
        {
            Name = "HistoryList",
            Location = new Point(20, 156),
            Size = new Size(920, 376),
            Anchor = AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right,
            View = View.Details,
            FullRowSelect = true,
            MultiSelect = false,
            HideSelection = false,
            HeaderStyle = ColumnHeaderStyle.Nonclickable,
            SmallImageList = _thumbnails,
            BackColor = Color.White,
            ForeColor = HistoryTheme.Ink,
            OwnerDraw = false,
        };

        _list.Columns.Add("Drop", 230);
        _list.Columns.Add("Sent or received", 236);
        _list.Columns.Add("When", 134);
        _list.Columns.Add("Size", 72);
        _list.Columns.Add("Status", 218);
        // Double-click, Enter and the menu's Open all go through OpenSelected, so they follow the
        // same row checks.
        _list.DoubleClick += (_, _) => OpenSelected();
        // Right-click handling selects the row under the pointer before the menu opens, so the
        // menu acts on the clicked row.
        _list.MouseUp += OnListMouseUp;

        // Give empty text its own band under the header instead of sharing the first row.
        _statusLabel = new Label
        {
            Name = "HistoryStatus",
            Location = new Point(32, 172),
            Size = new Size(900, 60),
            Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right,
            BackColor = Color.White,
            ForeColor = HistoryTheme.InkSoft,
            Visible = false,
        };

        // The starting text is replaced by ApplyAccess, which picks a Pending or locked wording.
        _lockedHeadline = new Label
        {
            Name = "HistoryLockedHeadline",
            Text = "History is part of TorroRa Pro.",
            Font = HistoryTheme.TitleFont(),
            ForeColor = HistoryTheme.Ink,
            AutoSize = true,
            Location = new Point(24, 24),
        };

        _lockedDetail = new Label
        {
            Name = "HistoryLockedDetail",
            Text = "Upgrade in the iPhone app.",
            ForeColor = HistoryTheme.InkSoft,
            AutoSize = true,
            Location = new Point(24, 58),
        };

        // Uses the same bounds and anchors as the list, so ApplyAccess can swap the two in place
        // by toggling Visible.
        _lockedPanel = new Panel
        {
            Name = "HistoryLockedPanel",
            Location = new Point(20, 156),
            Size = new Size(920, 376),
            Anchor = AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right,
            BackColor = HistoryTheme.PaperDeep,
            Visible = false,
        };
        _lockedPanel.Controls.Add(_lockedHeadline);
        _lockedPanel.Controls.Add(_lockedDetail);
        // The paint handler draws placeholder rows under the locked message.
        _lockedPanel.Paint += OnLockedPanelPaint;

        // ApplyAccess keeps this button enabled in every access state, so history can be cleared
        // even while the list is locked.
        _clearButton = new Button
        {
            Name = "HistoryClear",
            Text = "Clear history",
            Location = new Point(20, 546),
            Size = new Size(160, 32),
            Anchor = AnchorStyles.Bottom | AnchorStyles.Left,
        };
        _clearButton.Click += (_, _) => ClearHistory();

        // Set below as the CancelButton, so Escape and a click both call Close, which
        // OnFormClosing turns into a hide.
        var close = new Button
        {
            Name = "HistoryClose",
            Text = "Close",
            Location = new Point(840, 546),
            Size = new Size(100, 32),
            Anchor = AnchorStyles.Bottom | AnchorStyles.Right,
            DialogResult = DialogResult.Cancel,
        };
        close.Click += (_, _) => Close();

        _rowMenu.Font = HistoryTheme.BodyFont();
        _rowMenu.Items.AddRange(new ToolStripItem[]
        {
            _openItem,
            _showItem,
            _copyItem,
            new ToolStripSeparator(),
            _removeItem,
        });
        _openItem.Click += (_, _) => OpenSelected();
        _showItem.Click += (_, _) => ShowSelectedInFolder();
        _copyItem.Click += (_, _) => CopySelected();
        _removeItem.Click += (_, _) => RemoveSelected();
        // The menu stays closed while locked or when no row is selected, whatever opened it.
        _rowMenu.Opening += (_, e) =>
        {
            if (!IsUnlocked || SelectedRow() is null)
            {
                e.Cancel = true;
            }
        };

        // Without ITrayActions the strip and its buttons are never created and stay null;
        // RefreshCommandState, the later Controls.Add and Dispose all check for that.
        if (_actions is not null)
        {
            _actionStrip = new ToolStrip
            {
                Name = "HistoryActions",
                Dock = DockStyle.Top,
                GripStyle = ToolStripGripStyle.Hidden,
                RenderMode = ToolStripRenderMode.System,
                Font = HistoryTheme.BodyFont(),
                BackColor = HistoryTheme.PaperDeep,
                ForeColor = HistoryTheme.Ink,
                Padding = new Padding(8, 2, 8, 2),
                ImageScalingSize = new Size(1, 1),
            };
            // The label comes from the actions object and is re-read on each RefreshCommandState.
            _pairButton = BuildActionButton(
                "HistoryActionPair",
                _actions.PairLabel,
                (_, _) => _actions.Pair());
            // CheckOnClick flips Checked before Click is raised, so the handler passes on the
            // state the user just chose. The lambda reads _pauseButton when it is clicked, by
            // which time the field is assigned.
            _pauseButton = BuildActionButton(
                "HistoryActionPause",
                "Pause",
                (_, _) => SetActionState(button => _actions.SetPaused(button.Checked), _pauseButton),
                checkable: true);
            _textOnlyButton = BuildActionButton(
                "HistoryActionTextOnly",
                "Text only",
                (_, _) => SetActionState(button => _actions.SetTextOnly(button.Checked), _textOnlyButton),
                checkable: true);
            _sendEveryCopyButton = BuildActionButton(
                "HistoryActionSendEveryCopy",
                "Send every copy",
                (_, _) => SetActionState(
                    button => _actions.SetSendEveryCopy(button.Checked),
                    _sendEveryCopyButton),
                checkable: true);
            var settings = BuildActionButton(
                "HistoryActionSettings",
                "Settings",
                (_, _) => _actions.OpenSettings());
            _actionStrip.Items.AddRange(new ToolStripItem[]
            {
                _pairButton,
                new ToolStripSeparator(),
                _pauseButton,
                _textOnlyButton,
                _sendEveryCopyButton,
                new ToolStripSeparator(),
                settings,
            });
            // Loads the pair label and the three checked states from the tray actions before the
            // form is shown.
            RefreshCommandState();
        }

        // Controls earlier in this collection sit higher in z-order, so the status label, added
        // before the list, draws over it.
        Controls.AddRange(new Control[]
        {
            title,
            stored,
            _filterAll,
            _filterReceived,
            _filterSent,
            searchLabel,
            _search,
            _statusLabel,
            _list,
            _lockedPanel,
            _clearButton,
            close,
        });
        if (_actionStrip is not null)
        {
            Controls.Add(_actionStrip);
        }
        // Escape triggers the Close button, which leads to a hide as described above.
        CancelButton = close;

        // Each minute the host is asked to re-check the plan; the form only changes when
        // ApplyAccess is called.
        _planTimer.Tick += (_, _) => _requestPlanRefresh?.Invoke();
        // Runs last so every control it touches exists. Because _rows is still empty, an Unlocked
        // start always reaches Reload even if the default _access already equals access.
        ApplyAccess(access);
    }

    /// <summary>
    /// Copies the tray's current label and toggle states into the strip, and does nothing without
    /// actions. The flag is set around the updates and cleared in finally, so a throwing property
    /// read cannot leave SetActionState muted.
    /// </summary>
    public void RefreshCommandState()
    {
        if (_actions is null)
        {
            return;
        }

        _syncingActions = true;
        try
        {
            if (_pairButton is not null)
            {
                _pairButton.Text = _actions.PairLabel;
            }
            if (_pauseButton is not null)
            {
                _pauseButton.Checked = _actions.IsPaused;
            }
            if (_textOnlyButton is not null)
            {
                _textOnlyButton.Checked = _actions.IsTextOnly;
            }
            if (_sendEveryCopyButton is not null)
            {
                _sendEveryCopyButton.Checked = _actions.SendsEveryCopy;
            }
        }
        finally
        {
            _syncingActions = false;
        }
    }

    internal ToolStrip? ActionStrip => _actionStrip;

    /// <summary>
    /// Makes a text-only strip button; with checkable set, each click flips Checked automatically
    /// before onClick runs.
    /// </summary>
    private ToolStripButton BuildActionButton(
        string name,
        string text,
        EventHandler onClick,
        bool checkable = false)
    {
        var button = new ToolStripButton(text)
        {
            Name = name,
            DisplayStyle = ToolStripItemDisplayStyle.Text,
            CheckOnClick = checkable,
            Margin = new Padding(2, 1, 2, 1),
            Padding = new Padding(6, 2, 6, 2),
            ForeColor = HistoryTheme.Ink,
        };
        button.Click += onClick;
        return button;
    }

    /// <summary>
    /// Forwards a toggle's new Checked value to the tray action unless RefreshCommandState is
    /// writing the values.
    /// </summary>
    private void SetActionState(Action<ToolStripButton> apply, ToolStripButton button)
    {
        if (_syncingActions)
        {
            return;
        }

        // Checked has already changed; pass the new state on to the action.
        apply(button);
    }

    internal bool IsUnlocked => _access == HistoryAccess.Unlocked;
    internal HistoryAccess Access => _access;
    /// <summary>
    /// The rows currently bound, in list order.
    /// </summary>
    internal IReadOnlyList<HistoryRow> BoundRows => _rows;

    /// <summary>
    /// After this call a user close really closes the form instead of hiding it.
    /// </summary>
    internal void AllowClose()
    {
        _allowClose = true;
    }

    /// <summary>
    /// Sets the access state and switches list, filters and search against the locked panel. When
    /// locked it fills in Pending or upgrade wording, drops bound rows (which also cancels any load
    /// in flight) and closes the text window; Pending also requests a plan check at once. When
    /// unlocked it reloads only if the state changed or nothing is bound, so repeated Unlocked
    /// calls with 12 rows shown leave the list alone.
    /// </summary>
    public void ApplyAccess(HistoryAccess access)
    {
        var changed = _access != access;
        _access = access;
        var unlocked = access == HistoryAccess.Unlocked;
        _list.Visible = unlocked;
        _list.ContextMenuStrip = unlocked ? _rowMenu : null;
        _list.Enabled = unlocked;
        _lockedPanel.Visible = !unlocked;
        _filterAll.Enabled = unlocked;
        _filterReceived.Enabled = unlocked;
        _filterSent.Enabled = unlocked;
        _search.Enabled = unlocked;
        _clearButton.Enabled = true;

        if (!unlocked)
        {
            _lockedHeadline.Text = access == HistoryAccess.Pending
                ? "Checking your plan"
                : "History is part of TorroRa Pro.";
            _lockedDetail.Text = access == HistoryAccess.Pending
                ? "TorroRa is asking about your plan. This list opens when it answers."
                : "Upgrade in the iPhone app.";
            ClearBoundRows();
            ShowEmptyState(false, string.Empty);
            CloseTextView();
            if (access == HistoryAccess.Pending)
            {
                _requestPlanRefresh?.Invoke();
            }
            return;
        }

        // Recover the stored list when access changes or nothing is bound yet.
        if (changed || _rows.Count == 0)
        {
            Reload();
        }
    }

    /// <summary>
    /// Returns early when locked or disposed. Otherwise it snapshots the filter, the search text
    /// and the current UTC time on the UI thread, because the worker in LoadAsync must not read
    /// controls. Example: typing then clicking Sent starts generations 5 and 6; when 5 finishes it
    /// no longer matches and is discarded.
    /// </summary>
    public void Reload()
    {
        if (!IsUnlocked || IsDisposed)
        {
            return;
        }
        _loadGeneration++;
        var generation = _loadGeneration;
        var filter = _filter;
        var search = _search.Text;
        var now = DateTimeOffset.UtcNow;
        // Keep heavy history listing and thumbnail decode off the UI thread; reject stale work on the way out.
        _ = LoadAsync(generation, filter, search, now);
    }

    /// <summary>
    /// Starts the minute timer and asks for a plan check as the form first appears; if
    /// OnVisibleChanged also reloads for the same showing, only the latest generation binds.
    /// </summary>
    protected override void OnShown(EventArgs e)
    {
        base.OnShown(e);
        _requestPlanRefresh?.Invoke();
        _planTimer.Start();
        if (IsUnlocked)
        {
            Reload();
        }
    }

    /// <summary>
    /// Re-checks the plan and reloads each time the hidden form is shown again, and stops the timer
    /// while hidden so no refresh requests run then.
    /// </summary>
    protected override void OnVisibleChanged(EventArgs e)
    {
        base.OnVisibleChanged(e);
        if (Visible)
        {
            _requestPlanRefresh?.Invoke();
            _planTimer.Start();
            if (IsUnlocked)
            {
                Reload();
            }
        }
        else
        {
            _planTimer.Stop();
        }
    }

    /// <summary>
    /// A user close or one with no reason is cancelled and turned into a hide, closing the text
    /// window too. Other reasons, such as Windows shutting down, and any close after AllowClose, go
    /// through.
    /// </summary>
    protected override void OnFormClosing(FormClosingEventArgs e)
    {
        if (!_allowClose && e.CloseReason is CloseReason.UserClosing or CloseReason.None)
        {
            e.Cancel = true;
            CloseTextView();
            Hide();
            return;
        }
        base.OnFormClosing(e);
    }

    /// <summary>
    /// The three shortcuts apply only while unlocked and the list has focus, so Ctrl+C in the
    /// search box still copies text. Keys not matched here, such as Escape, fall through to the
    /// base handling.
    /// </summary>
    protected override bool ProcessCmdKey(ref Message msg, Keys keyData)
    {
        if (IsUnlocked && _list.Focused)
        {
            switch (keyData)
            {
                case Keys.Enter:
                    OpenSelected();
                    return true;
                case Keys.Delete:
                    RemoveSelected();
                    return true;
                case Keys.Control | Keys.C:
                    CopySelected();
                    return true;
            }
        }
        return base.ProcessCmdKey(ref msg, keyData);
    }

    /// <summary>
    /// Sets _allowClose first so a close raised during teardown is not turned into a hide. It then
    /// stops and frees the timers, the menu, the image list and the text window.
    /// </summary>
    protected override void Dispose(bool disposing)
    {
        if (disposing)
        {
            _allowClose = true;
            _planTimer.Stop();
            _planTimer.Dispose();
            _searchTimer.Stop();
            _searchTimer.Dispose();
            _rowMenu.Dispose();
            _actionStrip?.Dispose();
            _thumbnails.Images.Clear();
            _thumbnails.Dispose();
            _textView?.Dispose();
        }
        base.Dispose(disposing);
    }

    /// <summary>
    /// On a worker it lists up to 1000 stored items, filters by direction and search, builds rows
    /// using File.Exists, and decodes each row's thumbnail. ConfigureAwait(true) resumes on the UI
    /// thread, where the checks and Bind run. A failure is only logged and the current list stays.
    /// A stale, disposed or locked result frees its decoded bitmaps without binding.
    /// </summary>
    private async Task LoadAsync(
        long generation,
        HistoryFilter filter,
        string search,
        DateTimeOffset now)
    {
        LoadedRows loaded;
        try
        {
            loaded = await Task.Run(
                () =>
                {
                    var all = _store.List(HistoryRetention.MaxRows);
                    var selected = HistoryListPresenter.Filter(all, filter, search);
                    var rows = HistoryListPresenter.BuildRows(
                        selected,
                        now,
                        File.Exists);
                    var images = new Bitmap?[rows.Count];
                    for (var index = 0; index < rows.Count; index++)
                    {
                        images[index] = HistoryThumbnailImages.TryDecode(rows[index].Item.ThumbnailJpeg);
                    }
                    // StoredCount is the count List returned before filtering; Bind uses it to
                    // tell an empty store from a filter that matched nothing.
                    return new LoadedRows(rows, images, all.Count);
                }).ConfigureAwait(true);
        }
        catch (Exception error)
        {
            _log?.Invoke($"history: list load failed {error.Message}");
            return;
        }

        if (IsDisposed || generation != _loadGeneration || !IsUnlocked)
        {
            loaded.DisposeImages();
            return;
        }
        Bind(loaded);
    }

    /// <summary>
    /// Rebuilds the list inside BeginUpdate/EndUpdate. It adds the four kind icons first so every
    /// row has a fallback key, then gives a row the key "row:{index}" when its thumbnail decoded.
    /// Each item's Tag is its index in _rows, and rows with a state note are drawn in the soft ink
    /// colour.
    /// </summary>
    private void Bind(LoadedRows loaded)
    {
        _list.BeginUpdate();
        try
        {
            _list.Items.Clear();
            _thumbnails.Images.Clear();
            _rows.Clear();
            // With its handle made, the list copies each bitmap it is given, so freeing them below
            // leaves no row pointing at a disposed image even when the window was never shown.
            _ = _thumbnails.Handle;

            foreach (var kind in new[] { ItemType.Text, ItemType.Link, ItemType.Image, ItemType.File })
            {
                using var fallback = HistoryThumbnailImages.KindIcon(kind);
                _thumbnails.Images.Add(HistoryListPresenter.KindIconKey(kind), fallback);
            }

            for (var rowIndex = 0; rowIndex < loaded.Rows.Count; rowIndex++)
            {
                var row = loaded.Rows[rowIndex];
                _rows.Add(row);
                var imageKey = HistoryListPresenter.KindIconKey(row.Item.Kind);
                var preview = loaded.Images[rowIndex];
                if (preview is not null)
                {
                    imageKey = $"row:{rowIndex}";
                    _thumbnails.Images.Add(imageKey, preview);
                }

                var item = new ListViewItem(row.Title)
                {
                    ImageKey = imageKey,
                    Tag = rowIndex,
                };
                item.SubItems.Add(row.DirectionLine);
                item.SubItems.Add(row.TimeText);
                item.SubItems.Add(row.SizeText);
                item.SubItems.Add(row.StateNote ?? string.Empty);
                if (row.StateNote is not null)
                {
                    item.ForeColor = HistoryTheme.InkSoft;
                }
                _list.Items.Add(item);
            }
        }
        finally
        {
            _list.EndUpdate();
            // Runs even if binding throws, so the decoded bitmaps from the worker are freed either
            // way.
            loaded.DisposeImages();
        }

        // Example: 20 drops stored and a search for "zzz" gives 0 rows, so the filter message
        // appears; with 0 stored the first-run message appears instead.
        var emptyMessage = loaded.StoredCount == 0
            ? "No drops yet. Send something from your phone to see it here."
            : "No drops match this filter.";
        ShowEmptyState(loaded.Rows.Count == 0, emptyMessage);
    }

    /// <summary>
    /// Hides the column header while empty and places the label inside the list, 12 px in and 16 px
    /// down. Its width is the list's width minus 24 with a floor of 120: a 920 px list gives 896.
    /// BringToFront keeps it above the list.
    /// </summary>
    internal void ShowEmptyState(bool empty, string message)
    {
        _list.HeaderStyle = empty ? ColumnHeaderStyle.None : ColumnHeaderStyle.Nonclickable;
        _statusLabel.Text = message;
        _statusLabel.Visible = empty;
        if (empty)
        {
            _statusLabel.Bounds = new Rectangle(
                _list.Left + 12,
                _list.Top + 16,
                Math.Max(120, _list.Width - 24),
                48);
            _statusLabel.BringToFront();
        }
    }

    /// <summary>
    /// Bumping the generation here makes any load already running be discarded rather than refill a
    /// locked list.
    /// </summary>
    private void ClearBoundRows()
    {
        _list.Items.Clear();
        _thumbnails.Images.Clear();
        _rows.Clear();
        _loadGeneration++;
    }

    /// <summary>
    /// Builds a push-button style radio: texts longer than six characters, like "Received", get 120
    /// px and the rest 92 px. The handler skips the event raised when a button is unchecked, so
    /// switching filters runs one Reload, not two.
    /// </summary>
    private RadioButton BuildFilterButton(string text, int left, HistoryFilter filter)
    {
        var button = new RadioButton
        {
            Name = $"HistoryFilter{filter}",
            Text = text,
            Appearance = Appearance.Button,
            TextAlign = ContentAlignment.MiddleCenter,
            FlatStyle = FlatStyle.Standard,
            AutoSize = false,
            Size = new Size(text.Length > 6 ? 120 : 92, 32),
            Location = new Point(left, 116),
        };
        button.CheckedChanged += (_, _) =>
        {
            if (!button.Checked)
            {
                return;
            }
            _filter = filter;
            Reload();
        };
        return button;
    }

    /// <summary>
    /// Draws five grey placeholder rows 52 px apart from y 110 (tops 110, 162, 214, 266, 318). Each
    /// has a 40x40 block and two bars, and the last ends at 358, inside the panel's 376 px height.
    /// </summary>
    private void OnLockedPanelPaint(object? sender, PaintEventArgs e)
    {
        using var block = new SolidBrush(Color.FromArgb(226, 216, 198));
        using var line = new SolidBrush(Color.FromArgb(210, 199, 178));
        for (var index = 0; index < 5; index++)
        {
            var top = 110 + index * 52;
            e.Graphics.FillRectangle(block, 24, top, 40, 40);
            e.Graphics.FillRectangle(line, 76, top + 6, 280, 12);
            e.Graphics.FillRectangle(line, 76, top + 26, 160, 10);
        }
    }

    /// <summary>
    /// Right-clicks are ignored while locked or off any item. Otherwise it selects the hit item,
    /// sets each menu command from that row's Can flags and shows the menu at the pointer.
    /// </summary>
    private void OnListMouseUp(object? sender, MouseEventArgs e)
    {
        if (e.Button != MouseButtons.Right || !IsUnlocked)
        {
            return;
        }
        var hit = _list.HitTest(e.Location);
        if (hit.Item is null)
        {
            return;
        }
        hit.Item.Selected = true;

        var row = SelectedRow();
        if (row is null)
        {
            return;
        }
        _openItem.Enabled = row.CanOpen;
        _showItem.Enabled = row.CanShowInFolder;
        _copyItem.Enabled = row.CanCopy;
        _removeItem.Enabled = row.CanRemove;
        _rowMenu.Show(_list, e.Location);
    }

    /// <summary>
    /// Returns null when locked, when nothing is selected, or when the item's Tag is not an int
    /// index inside _rows.
    /// </summary>
    private HistoryRow? SelectedRow()
    {
        if (!IsUnlocked || _list.SelectedItems.Count == 0)
        {
            return null;
        }
        return _list.SelectedItems[0].Tag is int index && index >= 0 && index < _rows.Count
            ? _rows[index]
            : null;
    }

    /// <summary>
    /// Text-like drops open in the text window. Other drops need a resolved path and are then
    /// handed to the shell to open; a path that does not resolve shows a notice and reloads the
    /// list.
    /// </summary>
    private void OpenSelected()
    {
        var row = SelectedRow();
        if (row is null || !row.CanOpen)
        {
            return;
        }

        if (row.Item.IsTextLike)
        {
            _ = ShowTextViewAsync(row);
            return;
        }

        if (!TryResolvePath(row.Item, out var path))
        {
            ReportMissingFile();
            return;
        }

        try
        {
            System.Diagnostics.Process.Start(
                new System.Diagnostics.ProcessStartInfo { FileName = path, UseShellExecute = true });
        }
        catch (Exception error)
        {
            _log?.Invoke($"history: open failed {error.Message}");
            ShowNotice("TorroRa could not open this file. It may have moved or been deleted.");
        }
    }

    /// <summary>
    /// Asks Explorer to open the folder with the file selected; the path is quoted so spaces in it
    /// stay one argument.
    /// </summary>
    private void ShowSelectedInFolder()
    {
        var row = SelectedRow();
        if (row is null || !row.CanShowInFolder)
        {
            return;
        }
        if (!TryResolvePath(row.Item, out var path))
        {
            ReportMissingFile();
            return;
        }

        try
        {
            System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo
            {
                FileName = "explorer.exe",
                Arguments = $"/select,\"{path}\"",
                UseShellExecute = true,
            });
        }
        catch (Exception error)
        {
            _log?.Invoke($"history: show in folder failed {error.Message}");
            ShowNotice("TorroRa could not open this file. It may have moved or been deleted.");
        }
    }

    /// <summary>
    /// Builds the copy plan on a worker from the item, the store and File.Exists. A plan of kind
    /// None, a false result from the clipboard callback or a planning failure each show the same
    /// notice.
    /// </summary>
    private async void CopySelected()
    {
        var row = SelectedRow();
        if (row is null || !row.CanCopy)
        {
            return;
        }
        var item = row.Item;
        HistoryCopyPlan plan;
        try
        {
            plan = await Task.Run(
                () => HistoryCopyPlanner.Plan(item, _store, File.Exists));
        }
        catch (Exception error)
        {
            _log?.Invoke($"history: copy load failed {error.Message}");
            ShowNotice("TorroRa could not copy this drop.");
            return;
        }
        if (IsDisposed)
        {
            return;
        }
        if (plan.Kind == HistoryCopyKind.None)
        {
            ShowNotice("TorroRa could not copy this drop.");
            return;
        }
        if (!_copyToClipboard(plan))
        {
            ShowNotice("TorroRa could not copy this drop.");
        }
    }

    /// <summary>
    /// Removes the entry by its id and direction on a worker. A failure is only logged, and the
    /// list reloads either way so it matches the store.
    /// </summary>
    private async void RemoveSelected()
    {
        var row = SelectedRow();
        if (row is null || !row.CanRemove)
        {
            return;
        }
        var item = row.Item;
        try
        {
            await Task.Run(() => _store.Remove(item.ItemId, item.Direction));
        }
        catch (Exception error)
        {
            _log?.Invoke($"history: remove failed {error.Message}");
        }
        if (!IsDisposed)
        {
            Reload();
        }
    }

    /// <summary>
    /// Asks for confirmation first; the message states that only the list is cleared and the files
    /// stay where they are. A failing clear is only logged. It then closes the text window and
    /// reloads only when unlocked, since a locked form binds no rows.
    /// </summary>
    private async void ClearHistory()
    {
        if (MessageBox.Show(
            this,
            "Clear the history list on this PC? Your files stay where they are.",
            "Clear history",
            MessageBoxButtons.OKCancel,
            MessageBoxIcon.Question) != DialogResult.OK)
        {
            return;
        }
        try
        {
            await Task.Run(() => _store.Clear());
        }
        catch (Exception error)
        {
            _log?.Invoke($"history: clear failed {error.Message}");
        }
        if (IsDisposed)
        {
            return;
        }
        CloseTextView();
        if (IsUnlocked)
        {
            Reload();
        }
    }

    /// <summary>
    /// Loads the drop's text on a worker and shows nothing if loading fails or yields null or empty
    /// text. An open window gets the new text and is brought forward; otherwise a new window is
    /// owned by this form and given a clone of the icon.
    /// </summary>
    private async Task ShowTextViewAsync(HistoryRow row)
    {
        var item = row.Item;
        string? text;
        try
        {
            text = await Task.Run(
                () => _store.LoadText(item.ItemId, item.Direction));
        }
        catch (Exception error)
        {
            _log?.Invoke($"history: text load failed {error.Message}");
            return;
        }
        if (IsDisposed || !IsUnlocked || string.IsNullOrEmpty(text))
        {
            return;
        }

        var existing = _textView;
        if (existing is not null && !existing.IsDisposed)
        {
            existing.SetText(text);
            existing.Show();
            existing.Activate();
            return;
        }

        var view = new TextDropForm(text, _copyToClipboard, (Icon?)Icon?.Clone());
        _textView = view;
        // Clears _textView only if it still refers to this window, so a newer window is not
        // forgotten when an older one closes.
        view.FormClosed += (_, _) =>
        {
            if (ReferenceEquals(_textView, view))
            {
                _textView = null;
            }
            view.Dispose();
        };
        view.Show(this);
    }

    /// <summary>
    /// Closes the open text window if there is one; the field is cleared even when the window was
    /// already disposed.
    /// </summary>
    private void CloseTextView()
    {
        var view = _textView;
        if (view is not null && !view.IsDisposed)
        {
            view.Close();
        }
        _textView = null;
    }

    /// <summary>
    /// Received drops are checked against the downloads root; sent drops are passed a null root.
    /// </summary>
    private bool TryResolvePath(HistoryListItem item, out string path)
    {
        return HistoryPathValidator.TryResolve(
            item.FilePath,
            item.Direction == HistoryDirection.Received ? _downloadsRoot : null,
            out path);
    }

    /// <summary>
    /// Reloading after the notice rebuilds the rows, so each row's state is worked out again
    /// through File.Exists.
    /// </summary>
    private void ReportMissingFile()
    {
        ShowNotice("TorroRa could not open this file. It may have moved or been deleted.");
        Reload();
    }

    /// <summary>
    /// Shows a modal message owned by this form with an OK button.
    /// </summary>
    private void ShowNotice(string message)
    {
        MessageBox.Show(
            this,
            message,
            "TorroRa History",
            MessageBoxButtons.OK,
            MessageBoxIcon.Information);
    }

    /// <summary>
    /// A worker result in which Images[i] is the decoded thumbnail for Rows[i], or null;
    /// StoredCount feeds Bind's empty message.
    /// </summary>
    private sealed record LoadedRows(
        IReadOnlyList<HistoryRow> Rows,
        Bitmap?[] Images,
        int StoredCount)
    {
        /// <summary>
        /// Disposes each bitmap and sets its slot to null, so a second call does nothing.
        /// </summary>
        public void DisposeImages()
        {
            for (var index = 0; index < Images.Length; index++)
            {
                Images[index]?.Dispose();
                Images[index] = null;
            }
        }
    }
}
