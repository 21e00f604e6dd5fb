/*
 * Runs an alert list for one configuration string: a live alert stream, filled in first with
 * recent past rows, or pages of a chosen past period instead. Every feed callback hops onto the UI
 * thread, drops events from a subscription that is no longer current, and parks rows in a pending
 * list until column definitions arrive, since rows cannot be formatted without them. Live rows
 * pass the no-repeat filter, then the hidden-window buffer, then the speed pacer before the view
 * paints them. SetConfiguration and StartHistory each stop whatever feed is running and reset the
 * shared row state before opening a new one. SaveLayout and Restore round-trip the configuration,
 * view settings, speed, sort and actions through XML.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using System.Xml;
using CyleNia.MiscSupport;
using CyleNia.ZenbeLio;
using CyleNia.ZenbeLio.Configuration;
using CyleNia.ZenbeLio.Interfaces;
using CyleNia.TIProGUI.ModernActions;
using CyleNia.TIProGUI.ModernCollaborate;
using CyleNia.TIProGUI.ModernConfig;
using CyleNia.TIProGUI.ModernTheme;
using CyleNia.TIProGUI.MultiStrategyV2;
using CyleNia.TIProGUI.OddsMaker;
using CyleNia.TIProGUI.OddsMakerClassic;
using static CyleNia.TIProGUI.OddsMakerConfiguration;
using CyleNia.TIProGUI.OddsMakerV2;
using CyleNia.TIProGUI.ChartV2;
using CyleNia.TIProGUI.PerformanceMonitorV2;
using CyleNia.TIProGUI.SymbolPlus;
using CyleNia.XML;

namespace CyleNia.TIProGUI.AlertV2
{
    /// <summary>
    /// Hosts an AlertWindowV2View in the dockable frame and answers the odds-maker, strategy,
    /// theme, layout, refresh and performance interfaces from the view, the configuration string
    /// and the feeds below.
    /// </summary>
    public sealed class AlertWindowV2 : DockableWindowV2, IHoldOddsMakerConfig, IHoldAlertStrategy,
        IGrid, IWindowTheme, ISaveClassicLayout, ICanRefreshNow, IPerformanceCounted
    {
        /// <summary>
        /// SaveLayout writes this type key and RegisterLayout registers its restore rule under it,
        /// so both must agree for a saved window to reopen.
        /// </summary>
        public const string FORM_TYPE = "ALERT_WINDOW_V2";
        private static readonly WindowIconCache AlertIcon = new WindowIconCache("ALERTS");
        private readonly IConnectionMaster _connectionMaster;
        private readonly AlertWindowV2View _view;
        private readonly AlertActions _actions;
        private readonly AlertCellFormatter _formatter;
        private readonly AlertIconProvider _icons;
        private readonly GeneralInfo _generalInfo;

        /// <summary>
        /// The strategy string currently shown. It is never null after construction because every
        /// assignment swaps null for an empty string. Column reordering rewrites it without
        /// restarting the feeds.
        /// </summary>
        private string _config;
        /// <summary>
        /// The live subscription this window owns. Callbacks compare their source with it, so a
        /// stopped subscription's late events are ignored.
        /// </summary>
        private StreamingAlerts _streaming;
        /// <summary>
        /// The backfill request that fills the screen before live rows come. StopInitialHistory
        /// nulls it, which also makes its late callbacks ignored.
        /// </summary>
        private History _initialHistory;
        /// <summary>
        /// True once the wait for live rows has expired or was skipped. Held past rows may only be
        /// shown after that.
        /// </summary>
        private bool _pastWaitOver;
        /// <summary>
        /// Set once a live row arrives, a history period starts or the list is cleared. From then
        /// on no past rows are shown and no further lookback step is asked for.
        /// </summary>
        private bool _pastOff;
        /// <summary>
        /// Rows answered by the current backfill request. Zero at completion is what triggers the
        /// next lookback step.
        /// </summary>
        private int _initialRows;
        /// <summary>
        /// Index into AlertPastRows.LookbackDays for the backfill request in flight.
        /// </summary>
        private int _pastStep;
        /// <summary>
        /// When the market is open at request time, backfill rows go straight into the list like
        /// live rows instead of waiting in _pastRows.
        /// </summary>
        private bool _classicPast;
        private OddsMakerConfiguration.OddsMakerConfigMemento _userOddsSettings = new OddsMakerConfiguration.OddsMakerConfigMemento();
        /// <summary>
        /// Rows that arrived before column definitions. BuildRows needs columns, so the rows wait
        /// here and are flushed in arrival order when the columns come.
        /// </summary>
        private readonly List<RowData> _rowsBeforeColumns = new List<RowData>();
        /// <summary>
        /// Backfill rows held until ShowPastIfDue decides to show a pick of them at once.
        /// </summary>
        private readonly List<RowData> _pastRows = new List<RowData>();
        /// <summary>
        /// Used as a one-shot: its Tick handler stops it before acting.
        /// </summary>
        private readonly Timer _pastTimer = new Timer { Interval = (int)AlertPastRows.Wait.TotalMilliseconds };
        private History _history;
        /// <summary>
        /// Non-null while a past period is shown rather than live alerts. ApplyConfig uses it to
        /// decide which feed to restart.
        /// </summary>
        private AlertHistoryRange _range;
        /// <summary>
        /// Null while No Repeat is off.
        /// </summary>
        private AlertNoRepeat _noRepeat;
        /// <summary>
        /// Tells AddHistoryRows that the next arriving rows begin a fresh page. It is set each time
        /// the history request is started.
        /// </summary>
        private bool _historyReplaceNext;
        private readonly AlertHistoryPage _historyPage = new AlertHistoryPage();
        private IList<ColumnInfo> _columns;
        private string _oddsMakerName;
        private string _fileNameSaved;
        private string _linkChannel = SymbolLinkChannels.DefaultLinkChannel;
        private readonly AlertSpeedDriver<RowData> _speed;
        private bool _liveStatusShown;
        private readonly UnseenHold _unseen;
        private readonly List<RowData> _unseenRows = new List<RowData>();
        /// <summary>
        /// True only while the pacing in force was applied by a coach rather than by the user. Such
        /// pacing is saved as Live.
        /// </summary>
        private bool _coachCalm;
        /// <summary>
        /// The configuration last reported through AlertStrategyChanged. It lets AnnounceStrategy
        /// skip a repeat.
        /// </summary>
        private string _announcedConfig;
        /// <summary>
        /// Keeps the column retry Tick handler from being attached more than once across history
        /// runs.
        /// </summary>
        private bool _columnRetryWired;
        /// <summary>
        /// Polls every 40 ms for history column definitions that were missing when rows arrived.
        /// </summary>
        private readonly Timer _columnRetry = new Timer { Interval = 40 };

        public event Action ScanChanged;

        /// <summary>
        /// The oldest held rows are trimmed first. For example, 1,990 held plus a batch of 30 makes
        /// 2,020, so the first 20 are removed.
        /// </summary>
        private const int MaxUnseenRows = 2000;

        /// <summary>
        /// Replaces the view's Symbol Plus settings with new ones set to the symbol-and-logo
        /// layout.
        /// </summary>
        public void UseFactoryLook() =>
            _view.SymbolPlus = new SymbolPlus.SymbolPlusSettings { Layout = SymbolPlus.SymbolPlusLayout.SymbolLogo };

        /// <summary>
        /// Wires the view and helpers, forces the window handle, and only then calls
        /// SetConfiguration to open the feeds. The feed callbacks marshal through InvokeRequired
        /// and BeginInvoke, which need a handle.
        /// </summary>
        public AlertWindowV2(IConnectionMaster connectionMaster, string config)
        {
            _connectionMaster = connectionMaster;
            _config = config ?? "";
            Name = "AlertWindowV2";
            SetOwnName(GuiEnvironment.GetWindowName(_config));
            ClientSize = ScaledDefaultClientSize;
            MinimumSize = FloatingMinimum;
            BackColor = Color.FromArgb(5, 8, 11);

            _view = new AlertWindowV2View();
            _view.SetRailItemVisible("removedefault", true);
            setGridLines();
            _view.ActionRequested += OnAction;
            _view.DockChosen += OnDockChosen;
            _view.LinkChosen += OnLinkChosen;
            _view.LinkManageRequested += ManageLinkChannels;
            _view.CollaborateImported += text => ApplyConfig(text);
            _view.CloudLinkRequested += link => LoadFromCloudV2.LoadFromCloudWindowV2.DoIt(_connectionMaster.SendManager, false, false, link);
            _view.RowActivated += OnRowActivated;
            _view.HistoryRangeChosen += OnHistoryRangeChosen;
            _view.SortSpecChosen += OnSortSpecChosen;
            _view.NoRepeatChosen += ApplyNoRepeat;
            // The pacer checks IsUnseen itself. It hands paced rows back to ShowPacedRows one by
            // one, and a whole waiting batch to ShowRowsAtOnce.
            _speed = new AlertSpeedDriver<RowData>(_view, () => IsUnseen,
                (rows, announce) => ShowPacedRows(rows, announce),
                rows => ShowRowsAtOnce(rows));
            _unseen = new UnseenHold(this);
            // When the wait for live rows runs out, the held past rows may be shown if nothing
            // live has taken the screen yet.
            _pastTimer.Tick += (sender, e) => { _pastTimer.Stop(); _pastWaitOver = true; ShowPastIfDue(); };
            // Showing, hiding, minimizing or restoring the window makes the unseen hold check
            // again whether it is out of sight.
            VisibleChanged += (s, e) => _unseen.Look();
            Resize += (s, e) => _unseen.Look();
            // A speed the user chooses replaces any coach pacing, so clearing the flag makes that
            // speed the one SpeedToSave writes.
            _speed.Chosen += settings =>
            {
                _coachCalm = false;
                GuiEnvironment.RecordUseCase("Alert2.Speed", _connectionMaster.SendManager);
            };
            _speed.ShowedWaiting += () =>
                GuiEnvironment.RecordUseCase("Alert2.Speed.ShowWaiting", _connectionMaster.SendManager);
            // The status line is only rewritten once the live stream has reported its columns, so
            // "Connecting…" or a history label is not overwritten.
            _speed.SpeedChanged += () =>
            {
                if (_liveStatusShown) _view.SetStatus(LiveStatus());
            };
            _view.ColorsChanged += () =>
                GuiEnvironment.RecordUseCase("Alert2.Colors", _connectionMaster.SendManager);
            // Every new scan or set of columns refreshes the view's collaborate panel.
            ScanChanged += _view.RefreshCollaborate;
            _view.CustomGradientRequested += OnCustomGradientRequested;

            // Out of history, the screen is live again — not closed.
            _view.BackToLiveRequested += GoLive;
            _view.LoadMoreRequested += LoadMoreHistory;
            _view.ColumnOrderChanged += OnColumnOrderChanged;

            _view.StatusNoteChanged += SetCaptionNote;
            SetCaptionNote(_view.StatusNote);

            // Docked is read lazily, so the actions always see the window's current docking state.
            _actions = new AlertActions(this, AlertActionsFor.Alert, () => OwnName)
            {
                Docked = () => IsDocked,
            };
            // Rows the view actually shows as live are passed on to the alert actions.
            _view.LiveAlertsAdded += rows => _actions.OnLiveAlerts(rows);
            ShowActionsState();
            Controls.Add(HostInFrame(_view));
            // Forced here because the handle must exist before SetConfiguration starts feeds that
            // marshal back through it.
            if (!IsHandleCreated) CreateHandle();

            _generalInfo = GuiEnvironment.GetGeneralInfo(connectionMaster.SendManager);
            _formatter = new AlertCellFormatter(_generalInfo);
            _icons = new AlertIconProvider(connectionMaster.ImageCacheManager, _view.Dispatcher, AlertSvgIcons.Shared);
            AlertIcon.SetIcon(this);
            // Marks the odds settings as never saved or loaded. Restore may later replace them
            // from the layout.
            _userOddsSettings.isNew = true;
            _view.SetTitle(OwnName);
            SetConfiguration(_config);
            // The catalog may finish after the window has closed, so the callback checks
            // IsDisposed before touching the view.
            ColumnCatalog.Warm(connectionMaster, () => {
                if (!IsDisposed) _view.RefreshColumnNames();
            });
            _view.RefreshMoneyMachine(this);
            SetSnapToGrid(GuiEnvironment.SnapToGrid);
        }

        protected override Size DefaultClientSize => new Size(1000, 560);
        protected override Size FloatingMinimum => FloatingMinimumFor(200);
        protected override string LinkChannel { get => _linkChannel; set => _linkChannel = value; }
        protected override string LinkIconPrefix => "A";
        protected override System.Windows.Media.Geometry FrameGlyph => ModernIcons.Get("Mc.Icon.Alerts");

        public void setGridLines() => _view.ShowGridLines = GuiEnvironment.ShowGridLines;

        internal AlertWindowV2View CoachView => _view;

        internal bool CoachCalmed => _coachCalm;

        // The coaches slow a copy of this window down on screen, to show how a setting
        // works. Pacing a window that is already paced is something the user did on
        // purpose, and has to win. Handing in null lets go of the coach's speed.
        internal void CoachCalm(AlertSpeedSettings speed)
        {
            // Null releases the coach's pacing only if the coach set it. A user's own pacing stays
            // untouched.
            if (speed == null)
            {
                if (!_coachCalm) return;
                _coachCalm = false;
                // Releasing drops whatever the calmed speed was still holding.
                _speed.Apply(AlertSpeedSettings.Live);
                return;
            }
            // The user already paced this window, so the coach leaves it alone. A window already
            // under coach pacing may be re-paced by the coach.
            if (_speed.IsPaced && !_coachCalm) return;
            // A Live speed from the coach clears the flag. The flag stays set only while coach
            // pacing is actually in effect.
            _coachCalm = speed.IsPaced;
            _speed.Apply(speed);
        }

        /// <summary>
        /// Coach pacing is written as Live, so a demonstration never ends up in a saved layout.
        /// </summary>
        private AlertSpeedSettings SpeedToSave => _coachCalm ? AlertSpeedSettings.Live : _speed.Settings;

        int IPerformanceCounted.PerformanceGrids => 1;
        /// <summary>
        /// The performance monitor counts one grid with however many rows the view holds now.
        /// </summary>
        int IPerformanceCounted.PerformanceRows => _view.RowCount;

        /// <summary>
        /// Timers and helpers are disposed before the feeds are stopped and unsubscribed, and the
        /// base close runs last.
        /// </summary>
        protected override void OnFormClosed(FormClosedEventArgs e)
        {
            _speed.Dispose();
            _unseen.Dispose();
            _pastTimer.Dispose();
            StopHistory();
            _columnRetry.Dispose();
            StopStreaming();
            _icons.Dispose();
            base.OnFormClosed(e);
        }

        // The building blocks an iB can assemble on — the saved configuration string, and
        // the live results.
        public string Config => _config;
        public StreamingAlerts LiveAlerts => _streaming;

        /// <summary>
        /// Returns the window to live mode on a new configuration. Everything tied to the old one
        /// is cleared before the new subscriptions open: the history range, No Repeat memory, paced
        /// and hidden rows, shown rows, past rows and columns.
        /// </summary>
        public void SetConfiguration(string config)
        {
            StopHistory();
            StopStreaming();
            _range = null;
            // No Repeat stays on with the same gap, but forgets which symbols it has already seen.
            _noRepeat?.Clear();
            _speed.Clear();
            DropUnseen();
            _liveStatusShown = false;
            _view.SetHistoryState(null, null, false);
            _view.ClearRows();
            // ResetPast, not DropPast, so the new configuration gets a fresh backfill and lookback
            // sequence.
            ResetPast();
            _columns = null;
            _rowsBeforeColumns.Clear();
            _config = config ?? "";
            // Applies the configured column order before the columns arrive, so the first
            // SetColumns uses it.
            _view.SetColumnOrder(AlertConfigColumns.ShowCodes(_config));
            WearConfiguredName();
            _view.SetStatus("Connecting…");
            // The request asks for the Symbol Plus columns the configuration lacks. VisibleColumns
            // hides them again.
            _streaming = _connectionMaster.StreamingAlertsManager.GetAlerts(RequestConfig(_config), true);
            // Handlers are attached before Start, so nothing Start raises is missed.
            _streaming.StreamingAlertsData += OnStreamingData;
            _streaming.StreamingAlertsConfig += OnStreamingConfig;
            _streaming.Start();
            // The backfill starts after the live stream, and StartInitialHistory returns early for
            // a demo login.
            StartInitialHistory();
            ScanChanged?.Invoke();
            AnnounceStrategy();
        }

        // The Odds Maker window follows this one. Announcing here reaches every way the
        // configuration can arrive — opened, re-linked, imported, or looked up by number.
        private void AnnounceStrategy()
        {
            // The first call always announces because _announcedConfig starts null. After that, a
            // configuration OmAlertWindowLink.Same judges equal is not announced again.
            if (_announcedConfig != null &&
                CyleNia.TIProGUI.OddsMakerV2.OmAlertWindowLink.Same(_announcedConfig, _config))
                return;
            _announcedConfig = _config;
            AlertStrategyChanged?.Invoke();
        }

        // The first rows paint at once and live alerts push the past ones along. A step
        // further back is only asked for when a floor has nothing.
        private void StartInitialHistory(int lookbackStep = 0)
        {
            // With a demo login no backfill is asked for. _initialHistory stays null, so no past
            // rows ever appear.
            if (_connectionMaster.LoginManager.IsDemo) return;   // A demo login is real-time only.
            _classicPast = AlertPastRows.MarketOpenNow();
            var request = new HistoryRequest
            {
                Config = RequestConfig(_config),
                StartTime = null,
                EndTime = ServerFormats.Now.Date.AddDays(-AlertPastRows.LookbackDays[lookbackStep]),
                MaxCount = AlertPastRows.AskFor(_classicPast),
            };
            _pastTimer.Stop();
            // A market-open backfill never waits, since its rows are added directly. Otherwise the
            // wait is skipped on a further lookback step, or when AlertPastRows says nothing live
            // is coming. In the remaining case the timer waits for live rows first.
            _pastWaitOver = !_classicPast && (lookbackStep > 0 || AlertPastRows.NothingLiveIsComing());
            if (!_classicPast && !_pastWaitOver) _pastTimer.Start();
            _initialRows = 0;
            _pastStep = lookbackStep;
            LogInitialHistory($"asked {request.MaxCount}" +
                (lookbackStep > 0 ? $" back {AlertPastRows.LookbackDays[lookbackStep]} days" : " from today on")
                + $", market open now {_classicPast}, nothing live is coming {_pastWaitOver}");
            _initialHistory = _connectionMaster.HistoryManager.GetHistory(request);
            _initialHistory.HistoryData += OnInitialHistoryData;
            _initialHistory.HistoryStatus += OnInitialHistoryStatus;
            _initialHistory.Start();
        }

        private void StopInitialHistory()
        {
            // The field is cleared before Stop, so any callback still queued fails its
            // ReferenceEquals check and is ignored.
            var history = _initialHistory;
            if (history == null) return;
            _initialHistory = null;
            history.HistoryData -= OnInitialHistoryData;
            history.HistoryStatus -= OnInitialHistoryStatus;
            history.Stop();
        }

        private void OnInitialHistoryData(List<RowData> data, History source)
        {
            // Feed callbacks can arrive off the UI thread, so the call re-posts itself to the UI
            // thread and returns.
            if (InvokeRequired) { BeginInvoke((MethodInvoker)(() => OnInitialHistoryData(data, source))); return; }
            if (!ReferenceEquals(source, _initialHistory) || data.Count == 0) return;
            _initialRows += data.Count;
            // With the market open, backfill rows follow the same path as live ones. They go
            // through the row extensions and then AddRows with live false, so they are never held
            // or paced.
            if (_classicPast)
            {
                if (GuiEnvironment.RowDataExtensions != null)
                    foreach (var extension in GuiEnvironment.RowDataExtensions)
                        extension.HandleRowData(this, source.WindowName, _columns, data);
                if (_columns == null)
                    _rowsBeforeColumns.AddRange(data);
                else
                    AddRows(data, false);
            }
            else
            {
                // Otherwise the rows are held, and ShowPastIfDue decides whether they can be shown
                // yet.
                _pastRows.AddRange(data);
                ShowPastIfDue();
            }
        }

        /// <summary>
        /// Prepares for a new backfill, unlike DropPast, which shuts past rows off for good.
        /// </summary>
        private void ResetPast()
        {
            _pastStep = 0;
            _pastTimer.Stop();
            _pastRows.Clear();
            _pastWaitOver = false;
            _pastOff = false;
        }

        // The live stream is here, or the screen is being thrown away.
        private void DropPast()
        {
            _pastTimer.Stop();
            _pastRows.Clear();
            _pastOff = true;
            StopInitialHistory();
        }

        /// <summary>
        /// Shows a pick of the held rows only when AlertPastRows.ShouldShow allows it, given the
        /// wait, the off switch, rows already shown, rows held and whether columns exist. The
        /// newest picked row's time sets the "as of" and day labels relative to today. The backfill
        /// is then stopped because its job is done.
        /// </summary>
        private void ShowPastIfDue()
        {
            if (!AlertPastRows.ShouldShow(_pastWaitOver, _pastOff, _view.RowCount, _pastRows.Count, _columns != null)) return;
            var picked = AlertPastRows.Pick(_pastRows, row => row.GetTime(DateTime.MinValue));
            _pastRows.Clear();
            var newest = picked.Max(row => row.GetTime(DateTime.MinValue));
            _view.ShowPastRows(BuildRows(picked), AlertPastRows.AsOf(newest, ServerFormats.Now.Date),
                AlertPastRows.DayOf(newest, ServerFormats.Now.Date));
            StopInitialHistory();
        }

        private void OnInitialHistoryStatus(History source)
        {
            if (InvokeRequired) { BeginInvoke((MethodInvoker)(() => OnInitialHistoryStatus(source))); return; }
            if (!ReferenceEquals(source, _initialHistory)) return;
            // Only a finished answer, Done or MoreAvailable, ends the request. Working updates are
            // ignored here.
            if (source.HistoryDisposition == HistoryDisposition.Done || source.HistoryDisposition == HistoryDisposition.MoreAvailable)
            {
                LogInitialHistory($"answered {_initialRows} rows, {source.HistoryDisposition}");
                StopInitialHistory();
                // An empty answer steps one place further back, but only if another lookback step
                // exists and nothing has been shown or held. For example, with three lookback
                // entries, an empty step 0 asks step 1, an empty step 1 asks step 2, and an empty
                // step 2 stops there.
                if (_initialRows == 0 && _pastStep + 1 < AlertPastRows.LookbackDays.Length && !_pastOff
                    && _view.RowCount == 0 && _pastRows.Count == 0)
                    StartInitialHistory(_pastStep + 1);
            }
        }

        private void LogInitialHistory(string what)
        {
            // Logging failures are swallowed, so they never interrupt the feed.
            try { SupportUploadLogger.Log($"{nameof(AlertWindowV2)} history - {OwnName}: {what}"); } catch (Exception) { }
        }

        private void StopStreaming()
        {
            // Stopping the stream always ends any backfill too, since the backfill only makes
            // sense alongside it.
            StopInitialHistory();
            var streaming = _streaming;
            if (streaming == null) return;
            _streaming = null;
            streaming.StreamingAlertsData -= OnStreamingData;
            streaming.StreamingAlertsConfig -= OnStreamingConfig;
            streaming.Stop();
        }

        private void OnStreamingConfig(StreamingAlerts source)
        {
            if (InvokeRequired) { BeginInvoke((MethodInvoker)(() => OnStreamingConfig(source))); return; }
            if (!ReferenceEquals(source, _streaming)) return;
            // Columns come from the live stream's definitions, minus the Symbol Plus columns added
            // to the request.
            _columns = VisibleColumns(source.Columns);
            _oddsMakerName = source.WindowName;
            // A name chosen in the configuration or sent by the server renames the window and its
            // title. A null choice leaves the current name.
            var chosen = WindowNames.Chosen(_config, source.WindowName);
            if (chosen != null) { SetOwnName(chosen); _view.SetTitle(chosen); }
            _view.SetColumns(_columns);
            _liveStatusShown = true;
            _view.SetStatus(LiveStatus());
            ScanChanged?.Invoke();
            // Columns now exist, so held past rows may have become due.
            ShowPastIfDue();
            // The pending rows are copied and the list cleared before AddRows runs, so AddRows
            // never works on the list being emptied.
            if (_rowsBeforeColumns.Count > 0)
            {
                var rows = new List<RowData>(_rowsBeforeColumns);
                _rowsBeforeColumns.Clear();
                AddRows(rows);
            }
        }

        private void OnStreamingData(List<RowData> data, StreamingAlerts source)
        {
            if (InvokeRequired)
            {
                BeginInvoke((MethodInvoker)(() => OnStreamingData(data, source)));
                return;
            }
            if (!ReferenceEquals(source, _streaming)) return;
            // Any non-empty live batch ends the past display and cancels the backfill for good.
            if (data.Count > 0) DropPast();   // A live row is the list.
            if (GuiEnvironment.RowDataExtensions != null)
                foreach (var extension in GuiEnvironment.RowDataExtensions)
                    extension.HandleRowData(this, source.WindowName, _columns, data);
            // Without columns the rows cannot be formatted yet, so they wait in arrival order.
            if (_columns == null)
                _rowsBeforeColumns.AddRange(data);
            else
                AddRows(data, live: true);
        }

        /// <summary>
        /// Shared by live rows and by rows flushed from the pending list. Only live rows may be
        /// held while unseen or paced; everything else paints straight away.
        /// </summary>
        private void AddRows(List<RowData> data, bool live = false)
        {
            // No Repeat filters first, so rows it rejects never enter the hidden buffer or the
            // pacer.
            if (_noRepeat != null)
                data = data.Where(r => _noRepeat.Accept(r.GetSymbol(""), r.GetTime())).ToList();
            if (live && HoldWhileUnseen(data)) return;
            // When the pacer takes the rows, it later paints them through ShowPacedRows or
            // ShowRowsAtOnce.
            if (live && _speed.TryHold(data)) return;     // The pace timer calls back.
            _view.AddRows(BuildRows(data), live);
        }

        // While the window is out of sight, the live rows wait in a buffer instead of being
        // painted — a screen that cannot be seen costs nothing — and paint as one lump when
        // it comes back. The buffer is bounded so a window left hidden for hours cannot
        // grow toward the process limit.
        private bool HoldWhileUnseen(List<RowData> data)
        {
            // When rows need not be held, any hold still pending is released and the caller paints
            // these rows itself.
            if (!HoldsUnseen(_actions.InUse, UnseenHold.IsUnseen(this))) { _unseen.Release(); return false; }
            _unseenRows.AddRange(data);
            // Trims from the front, keeping only the newest MaxUnseenRows rows.
            if (_unseenRows.Count > MaxUnseenRows)
                _unseenRows.RemoveRange(0, _unseenRows.Count - MaxUnseenRows);
            // Asks the hold to call ShowUnseenRows once the window can be seen again.
            _unseen.Hold(ShowUnseenRows);
            return true;
        }

        // Live rows are held only while the window is out of sight and no alert action is in use.
        public static bool HoldsUnseen(bool actionsInUse, bool unseen) => !actionsInUse && unseen;

        private void ShowUnseenRows()
        {
            if (_unseenRows.Count == 0) return;
            // Copies then clears, so rows held again during painting start a new buffer.
            var rows = new List<RowData>(_unseenRows);
            _unseenRows.Clear();
            ShowRowsAtOnce(rows);
        }

        private void DropUnseen()
        {
            _unseen.Drop();
            _unseenRows.Clear();
        }

        /// <summary>
        /// Both paint callbacks skip work when the columns have been reset in the meantime or there
        /// are no rows.
        /// </summary>
        private void ShowPacedRows(List<RowData> rows, bool announce)
        {
            if (_columns == null || rows.Count == 0) return;
            _view.AddRows(BuildRows(rows), announce);
        }

        private void ShowRowsAtOnce(List<RowData> rows)
        {
            if (_columns == null || rows.Count == 0) return;
            _view.AddRowsAtOnce(BuildRows(rows));
        }

        /// <summary>
        /// Shows "Live" when unpaced, otherwise the pacing settings' own description.
        /// </summary>
        private string LiveStatus() =>
            _speed.Settings.IsLive ? "Live" : _speed.Settings.Describe();

        private bool IsUnseen => !Visible || WindowState == FormWindowState.Minimized;

        /// <summary>
        /// One formatted cell per current column, plus the icon, name and colour of the row's alert
        /// type. An empty type gives an empty name and Neutral direction without asking
        /// GeneralInfo.
        /// </summary>
        private List<AlertRowV2> BuildRows(List<RowData> data)
        {
            var columns = _columns;
            var result = new List<AlertRowV2>(data.Count);
            foreach (var d in data)
            {
                var cells = new string[columns.Count];
                for (var i = 0; i < cells.Length; i++) cells[i] = _formatter.Format(columns[i], d);
                var type = d.GetAlertType("");
                result.Add(new AlertRowV2
                {
                    Cells = cells,
                    Source = d,
                    Icon = _icons.Get(type),
                    AlertName = string.IsNullOrEmpty(type) ? "" : _generalInfo.GetAlertName(type),
                    Symbol = d.GetSymbol(""),
                    Direction = string.IsNullOrEmpty(type) ? AlertColorType.Neutral : _generalInfo.GetAlertColor(type),
                    Exchange = d.GetExchange(""),
                });
            }
            return result;
        }

        /// <summary>
        /// Adds show options for each Symbol Plus column code the configuration lacks, so the
        /// server sends those values even though they are not shown as columns.
        /// </summary>
        private string RequestConfig(string config) =>
            AlertConfigColumns.AddShows(config, AlertConfigColumns.MissingSymbolPlusCodes(config));

        /// <summary>
        /// Hides the columns RequestConfig added. For example, if the configuration lacks one
        /// Symbol Plus code, the server returns it among the columns and it is removed here. Codes
        /// the configuration lists itself stay visible.
        /// </summary>
        private IList<ColumnInfo> VisibleColumns(IList<ColumnInfo> all)
        {
            var added = new HashSet<string>(AlertConfigColumns.MissingSymbolPlusCodes(_config));
            return all.Where(c => !added.Contains(c.InternalCode)).ToList();
        }

        private GradientInfo OnCustomGradientRequested(ColumnInfo column, GradientInfo current)
        {
            // The chooser edits a deep copy, so a cancelled dialog leaves the current gradient
            // untouched.
            var picker = new GradientColorChooser
            {
                GradientInfo = current != null ? current.DeepCopy() : new GradientInfo(),
            };
            using var chooser = new TopListColorChooser(_connectionMaster, false);
            chooser.LimitToColumn(column);
            chooser.GradientColorChooser = picker;
            chooser.ShowDialog(this);
            // Returns the edited gradient only on OK with a non-empty result. Null otherwise.
            return chooser.DialogResult == DialogResult.OK && picker.GradientInfo != null && !picker.GradientInfo.Empty()
                ? picker.GradientInfo : null;
        }

        // A set gap of this many minutes: any matching alert seen again inside it is left out.
        private void ApplyNoRepeat(int? minutes)
        {
            // Null turns the filter off; a value starts a fresh filter with that many minutes.
            if (minutes == null) { _noRepeat = null; }
            else
            {
                _noRepeat = new AlertNoRepeat(minutes.Value);
                // Seeding with rows already on screen means a symbol shown within the gap is
                // filtered out when it comes back.
                foreach (var row in _view.Rows)
                    _noRepeat.Seed(row.Symbol, row.Source.GetTime());
            }
            // The view's No Repeat status follows the new setting, whether on or off.
            _view.SetNoRepeatStatus(minutes);
        }

        private void OnSortSpecChosen(AlertSortSpec spec)
        {
            GuiEnvironment.RecordUseCase("Alert2.Sort", _connectionMaster.SendManager);
            // Choosing a sort clears No Repeat.
            if (spec != null) ApplyNoRepeat(null);
            // Each grouping is its own listing, so changing how the rows are gathered asks
            // the server again rather than re-shuffling rows that were dropped.
            var wasGrouping = _view.SortSpec;
            // A restart is needed only when the old arrangement grouped rows other than KeepAll,
            // and the new spec is null or groups differently. For example, moving from KeepAll to
            // some grouping just rearranges what is shown.
            var regroups = wasGrouping != null && wasGrouping.Grouping != SortGrouping.KeepAll
                && (spec == null || !spec.Grouping.Equals(wasGrouping.Grouping));
            _view.SetArrangement(spec);
            if (regroups)
                ApplyConfig(_config);
        }

        // Saved back through the same option the column chooser writes, so the
        // chosen order travels between sessions inside the strategy string.
        private void OnColumnOrderChanged(IList<string> order) =>
            _config = AlertConfigColumns.WithOrder(_config, order);

        // A name set in the configuration is worn at once.
        private void WearConfiguredName()
        {
            // A null result means the configuration names nothing, and the current name is kept.
            var configured = WindowNames.Configured(_config);
            if (configured == null) return;
            SetOwnName(configured);
            _view.SetTitle(configured);
        }

        internal string NameShown => OwnName;

        // Watching a past period and re-measuring live both keep their reach.
        private void ApplyConfig(string config)
        {
            // While a past period is shown, a new configuration reloads that period instead of
            // going live.
            if (_range != null) StartHistory(config, _range);
            else SetConfiguration(config);
        }

        void ICanRefreshNow.RefreshNow()
        {
            // A demo login is rejected by the hub, so there is no live stream to read and
            // nothing here to refresh.
            if (_connectionMaster.LoginManager.IsDemo) return;
            // Restarts whichever feed is current, the live stream or the history period.
            ApplyConfig(_config);
        }

        private void OnHistoryRangeChosen(AlertHistoryRange range)
        {
            // A null range means the user chose live alerts again.
            if (range == null) GoLive();
            else StartHistory(_config, range);
        }

        private void GoLive()
        {
            // Restarting the live read also clears the history state and lets go of the page.
            StopHistory();
            SetConfiguration(_config);
        }

        /// <summary>
        /// Switches to a past period. It mirrors SetConfiguration's reset, but calls DropPast so no
        /// backfill rows can appear, and opens one history request capped at 1,000 rows per page.
        /// </summary>
        private void StartHistory(string config, AlertHistoryRange range)
        {
            StopHistory();
            StopStreaming();
            _speed.Clear();
            DropUnseen();
            _liveStatusShown = false;
            _view.ClearRows();
            DropPast();   // A past period is not the screen being built now.
            _columns = null;
            _rowsBeforeColumns.Clear();
            _historyPage.Clear();
            _config = config ?? "";
            _view.SetColumnOrder(AlertConfigColumns.ShowCodes(_config));
            WearConfiguredName();
            _range = range;
            // The first rows of the period start a fresh page.
            _historyReplaceNext = true;
            var request = new HistoryRequest
            {
                Config = RequestConfig(_config),
                StartTime = range.Start,
                EndTime = range.End,
                MaxCount = 1000,
            };
            _history = _connectionMaster.HistoryManager.GetHistory(request);
            _history.HistoryData += OnHistoryData;
            _history.HistoryStatus += OnHistoryStatus;
            _view.SetHistoryState(range.Label, "Loading…", false);
            _history.Start();
            // Collaborate and linked windows see the new configuration and the history mode.
            ScanChanged?.Invoke();
            AnnounceStrategy();
        }

        private void StopHistory()
        {
            var history = _history;
            if (history == null) return;
            _history = null;
            // The column retry only serves this history, so it stops with it.
            _columnRetry.Stop();
            history.HistoryData -= OnHistoryData;
            history.HistoryStatus -= OnHistoryStatus;
            history.Stop();
        }

        // Another page of the same period, from alert number zero — the server holds no open
        // position and this rebuilds it oldest first, so everything shown is asked for again.
        private void LoadMoreHistory()
        {
            // A finished or missing history cannot be started again, so the button does nothing
            // then.
            if (_history == null || !_history.CanStart()) return;
            _historyReplaceNext = true;
            _view.SetHistoryState(_range.Label, "Loading…", false);
            _history.Start();
        }

        private void OnHistoryData(List<RowData> data, History source)
        {
            if (InvokeRequired)
            {
                BeginInvoke((MethodInvoker)(() => OnHistoryData(data, source)));
                return;
            }
            if (!ReferenceEquals(source, _history)) return;
            // Rows are marked as part of a history run before anything else reads them.
            foreach (var row in data) ChartLinkedAlertReader.MarkHistoryRun(row);
            // Columns may already sit on the source when data arrives, so they are installed
            // first.
            InstallHistoryColumns(source);
            if (_columns == null)
            {
                _rowsBeforeColumns.AddRange(data);
                // Rows with no columns wait, and the retry timer keeps looking for the columns.
                WatchForHistoryColumns();
            }
            else
            {
                AddHistoryRows(data);
            }
        }

        // The column names may arrive after the first rows, so this asks again until the
        // names arrive or the history goes away.
        private void WatchForHistoryColumns()
        {
            if (!_columnRetryWired)
            {
                _columnRetryWired = true;
                _columnRetry.Tick += (sender, e) =>
                {
                    // Each tick installs columns if they have appeared. The timer stops once they
                    // are set or the history is gone.
                    var source = _history;
                    if (source != null && _columns == null) InstallHistoryColumns(source);
                    if (source == null || _columns != null) _columnRetry.Stop();
                };
            }
            // A running timer is left alone, so repeated batches do not restart its interval.
            if (!_columnRetry.Enabled) _columnRetry.Start();
        }

        private void InstallHistoryColumns(History source)
        {
            // Does nothing once columns are set or while the source still has none, so the retry
            // timer and the callbacks may call it freely.
            if (_columns != null || source.Columns == null) return;
            _columns = VisibleColumns(source.Columns);
            _view.SetColumns(_columns);
            if (_rowsBeforeColumns.Count > 0)
            {
                // The pending rows are copied and the list cleared before being added, the same as
                // the live flush.
                var pending = new List<RowData>(_rowsBeforeColumns);
                _rowsBeforeColumns.Clear();
                AddHistoryRows(pending);
            }
        }

        private void AddHistoryRows(List<RowData> data)
        {
            // The first batch after a (re)start clears the page, because each load rebuilds the
            // period from its oldest alert.
            if (_historyReplaceNext)
            {
                _historyPage.Clear();
                _historyReplaceNext = false;
            }
            // When the page reports the batch continued the current one and the view accepts the
            // appended piece, that is enough. Otherwise the whole page is set on the view again.
            if (_historyPage.Add(BuildRows(data)) == AlertHistoryPage.Arrival.Continued
                && _view.AppendHistoryRows(_historyPage.LastPiece.ToList()))
                return;
            _view.SetRows(_historyPage.Rows.ToList());
        }

        private void OnHistoryStatus(History source)
        {
            if (InvokeRequired)
            {
                BeginInvoke((MethodInvoker)(() => OnHistoryStatus(source)));
                return;
            }
            if (!ReferenceEquals(source, _history)) return;
            // Columns are installed here too, since the status may arrive after the columns
            // appear.
            InstallHistoryColumns(source);
            var status = source.HistoryDisposition;
            var count = _historyPage.Count;
            // With nothing loaded yet and work in progress this shows "Loading…". Otherwise it
            // shows a count: one row with more available reads "1 alert · older alerts available",
            // and three rows when done reads "3 alerts".
            var text = status == HistoryDisposition.Working && count == 0
                ? "Loading…"
                : count + (count == 1 ? " alert" : " alerts")
                    + (status == HistoryDisposition.MoreAvailable ? " · older alerts available" : "");
            _view.SetHistoryState(_range.Label, text, status == HistoryDisposition.MoreAvailable);
        }

        private void OnAction(string action)
        {
            // Each rail action is recorded, and any exception it throws becomes a toast naming the
            // action.
            GuiEnvironment.RecordUseCase("Alert2.Rail." + action, _connectionMaster.SendManager);
            try { RunAction(action); }
            catch (Exception e) { _view.ShowToast("Could not " + action + ": " + e.Message); }
        }

        private void RunAction(string action)
        {
            // An action string no case matches is ignored.
            switch (action)
            {
                case "symbolplus":
                    _view.ShowSymbolPlusPicker();
                    break;
                case "speed":
                    _view.ShowSpeedCard();
                    break;
                case "configure":
                    ShowConfiguration();
                    break;
                case "sort":
                    _view.ShowSortPicker();
                    break;
                case "colors":
                    _view.ShowColorPicker();
                    break;
                case "actions":
                    ShowActionsCard();
                    break;
                case "history":
                    // The history picker is marked unavailable for a demo login, matching the demo
                    // checks in StartInitialHistory and RefreshNow.
                    _view.HistoryAvailable = !_connectionMaster.LoginManager.IsDemo;
                    _view.ShowHistoryPicker(_range);
                    break;
                case "oddsmaker":
                    RunOddsMaker();
                    break;
                case "collaborate":
                    Collaborate();
                    break;
                case "duplicate":
                    LayoutManager.Instance().Duplicate(this, false, "", "", "");
                    break;
                case "link":
                    BuildLinkChoices(out var linkSelected, out var linkChoices);
                    _view.ShowLinkPicker(linkSelected, linkChoices);
                    break;
                case "dock":
                    BuildDockChoices(out var dockScope, out var dockChoices);
                    _view.ShowDockPicker(dockScope, dockChoices);
                    break;
                // Clears the screen for good for this run. Past rows are shut off, and paced or
                // hidden rows are dropped, so none of them reappear.
                case "clear":
                    _view.ClearRows();
                    DropPast();
                    _speed.Clear();
                    DropUnseen();
                    break;
                case "saveas":
                    SaveAs();
                    break;
                case "savedefault":
                    SaveAsDefault();
                    break;
                case "removedefault":
                    RemoveDefault();
                    break;
                case "moneymachine":
                    _view.ToggleMoneyMachine(this);
                    break;
            }
        }

        private void OnLinkChosen(LinkChannelChoice choice)
        {
            GuiEnvironment.RecordUseCase("Alert2.Link", _connectionMaster.SendManager);
            ApplyLinkChoice(choice);
        }

        private void OnDockChosen(DockMenuItem item)
        {
            GuiEnvironment.RecordUseCase("Alert2.Dock." + item.Action, _connectionMaster.SendManager);
            // Docking errors are shown as a toast instead of propagating.
            try { ApplyDockChoice(item); }
            catch (Exception e) { _view.ShowToast("Could not dock: " + e.Message); }
        }

        /// <summary>
        /// The theme members expose the view's own theme and accent, and pass theme-change
        /// subscriptions through to the view.
        /// </summary>
        string IWindowTheme.ThemeName => _view.OwnThemeName;
        Color? IWindowTheme.AccentColor => _view.OwnAccentColor;
        event EventHandler IWindowTheme.ThemeChanged { add => _view.OwnThemeChanged += value; remove => _view.OwnThemeChanged -= value; }

        public void ShowConfiguration()
        {
            var window = new ModernConfigWindowWrapper(ConfigurationType.ALERT_WINDOW, _connectionMaster)
            {
                OwnerWindow = this,
                InitialConfig = _config,
                Palette = ModernThemeService.OwnPalette(_view.Resources),
                Accent = ModernThemeService.OwnAccent(_view.Resources),
            };
            window.ShowIt();
            // A confirmed strategy goes through ApplyConfig, so a history view reloads its period
            // on the new strategy.
            if (!window.Canceled)
                ApplyConfig(window.Strategy.MakeConfigString());
        }

        private void SaveAs()
        {
            var layouts = LayoutManager.Instance();
            var phrases = XmlHelper.Node(XmlHelper.Node(GuiEnvironment.XmlConfig, "ALERT_WINDOW"), "PHRASES");
            using var dialog = new SaveFileDialog();
            if (layouts.Directory != null) dialog.InitialDirectory = layouts.Directory;
            dialog.Filter = XmlHelper.PropertyForCulture(XmlHelper.Node(phrases, "WINDOW_FILTER"), "TEXT", "Window files (*.WTI)|*.WTI");
            dialog.DefaultExt = "WTI";
            // The suggested file name is the last name saved; otherwise the configured prefix plus
            // the odds maker name, or the window's own name when that is empty.
            var oddsMakerName = string.IsNullOrEmpty(_oddsMakerName) ? OwnName : _oddsMakerName;
            dialog.FileName = FileNameMethod.QuoteFileName(_fileNameSaved
                ?? XmlHelper.PropertyForCulture(XmlHelper.Node(phrases, "FILE_PREFIX"), "TEXT", "") + oddsMakerName);
            if (dialog.ShowDialog(this) != DialogResult.OK) return;
            // Only the file part of the chosen path is kept, so it serves as the next suggested
            // file name.
            try { layouts.SaveOne(this, dialog.FileName); _fileNameSaved = System.IO.Path.GetFileName(dialog.FileName); _view.ShowToast("Saved " + _fileNameSaved); }
            catch (Exception e) { ModernMessage.Tell(this, "The window could not be saved: " + e.Message, "Save as"); }
        }

        public const string DefaultFileName = "DEFAULT_ALERT_V2.WTI";

        // One default for every Alert Window v2. Saved again at any time, newest wins.
        private void SaveAsDefault()
        {
            var layouts = LayoutManager.Instance();
            // Without a layout directory there is nowhere to save, so the action does nothing.
            if (layouts.Directory == null) return;
            try
            {
                layouts.SaveOne(this, System.IO.Path.Combine(layouts.Directory, DefaultFileName));
                _view.ShowToast("Saved as the default for new Alert Windows v2");
            }
            catch (Exception e) { ModernMessage.Tell(this, "The default could not be saved: " + e.Message, "Save as default"); }
        }

        // The beaker's Remove default: the next Alert Window v2 opens on the start screen
        // again, the way it did before any alert was saved as default.
        private void RemoveDefault()
        {
            var layouts = LayoutManager.Instance();
            if (layouts.Directory == null) return;
            // The same fixed file name SaveAsDefault writes.
            var path = System.IO.Path.Combine(layouts.Directory, DefaultFileName);
            if (!System.IO.File.Exists(path))
            {
                _view.ShowToast("There is no saved default for new Alert Windows v2");
                return;
            }
            if (!ModernMessage.Ask(this, "Remove your saved default? New Alert Windows v2 will open on the start screen again.",
                "Remove my default", "Yes", "No"))
                return;
            try { System.IO.File.Delete(path); _view.ShowToast("Removed your default for new Alert Windows v2"); }
            catch (Exception e) { ModernMessage.Tell(this, "The default could not be removed: " + e.Message, "Remove my default"); }
        }

        // Opens the Odds Maker on the current configuration: the classic window when the
        // beaker asks for it, the v2 window when its switch is set, the config dialog otherwise.
        public void RunOddsMaker()
        {
            if (GuiEnvironment.BeakerOpensOddsMakerClassic)
            {
                OddsMakerClassicWindow.Open(_connectionMaster, this, _config, _oddsMakerName, this, _userOddsSettings);
                return;
            }
            if (OddsMakerWindowV2.IsEnabled)
            {
                OddsMakerWindowV2.Open(_connectionMaster, this, _config, _oddsMakerName, this, _userOddsSettings);
                return;
            }
            // The config dialog is modal and is disposed once it closes.
            using var oddsWindow = new OddsMakerConfigWindow(_config, _connectionMaster, _oddsMakerName, this, _userOddsSettings);
            oddsWindow.StartPosition = FormStartPosition.CenterParent;
            oddsWindow.ShowDialog(this);
        }

        /// <summary>
        /// The request factory lets the panel rebuild its request on the Auto tab, with the
        /// configuration current at that moment.
        /// </summary>
        private void Collaborate(CollaborateTab tab = CollaborateTab.Auto) =>
            _view.ShowCollaborate(ShareRequest(tab), () => ShareRequest(CollaborateTab.Auto));

        /// <summary>
        /// Builds the sharing request from the current configuration. The link prefix falls back to
        /// "***" when the XML has none, and the private-list flag is a plain substring test on the
        /// string.
        /// </summary>
        private CollaborateRequest ShareRequest(CollaborateTab tab) => new CollaborateRequest
        {
            Type = ConfigurationType.ALERT_WINDOW,
            Connection = _connectionMaster,
            Host = this,
            Name = OwnName,
            AllowCloud = true,
            StartOn = tab,
            Config = _config,
            LinkPrefix = XmlHelper.PropertyForCulture(
                XmlHelper.Node(XmlHelper.Node(GuiEnvironment.XmlConfig, "ALERT_WINDOW"), "CONFIG_PREFIX"), "BASE", "***"),
            UsesPrivateList = _config.Contains("SL_0_"),
            AddToMulti = new MsAddOffer(MsSendToBank.CandidateFor(_config,
                string.IsNullOrEmpty(_oddsMakerName) ? OwnName : _oddsMakerName, _userOddsSettings, "Alert Window v2")),
        };

        public AlertActions WindowActions => _actions;
        /// <summary>
        /// Popping up is offered only while the window floats. A confirmed choice is adopted and
        /// the rail's action state is refreshed.
        /// </summary>
        private void ShowActionsCard() => _view.ShowActions(
            new ActionsCardRequest
            {
                Current = _actions.Settings,
                Owner = this,
                Kind = AlertActionsFor.Alert,
                WindowName = OwnName,
                CanPopUp = !IsDocked,
            },
            chosen =>
            {
                GuiEnvironment.RecordUseCase("Alert2.Actions", _connectionMaster.SendManager);
                _actions.Adopt(chosen);
                ShowActionsState();
            });

        private void ShowActionsState() => _view.SetActionsState(_actions.Summary, _actions.IsLit);

        protected override void OnParentChanged(EventArgs e)
        {
            base.OnParentChanged(e);
            // The null check covers a parent change before the constructor has assigned _actions.
            if (_actions != null) ShowActionsState();
        }

        private void OnRowActivated(AlertRowV2 row, bool doubleClick)
        {
            // A single click only counts when the integration setting allows it. A row without a
            // symbol is never sent.
            if (!doubleClick && !GuiEnvironment.IntegrationSupportSingleClick) return;
            if (string.IsNullOrEmpty(row.Symbol)) return;
            GuiEnvironment.RecordExternalLinkingUseCase(row.Source, "Alert2", _connectionMaster.SendManager);
            // Sends the symbol on this window's link channel, with its dock window id.
            GuiEnvironment.sendSymbolToExternalConnector(row.Symbol, row.Exchange, null, this, row.Source,
                false, "", false, _linkChannel, GuiEnvironment.GetDockWindowID(this));
        }

        public void SetOddsMakerSettings(OddsMakerConfiguration.OddsMakerConfigMemento settings) => _userOddsSettings = settings;

        public string AlertStrategyConfig => _config;
        public event Action AlertStrategyChanged;

        public void SetAlertStrategy(string config)
        {
            // Blank strings and the string already in use are ignored, so setting the same
            // strategy again does not restart the feeds.
            if (string.IsNullOrWhiteSpace(config) || config == _config) return;
            SetConfiguration(config);
        }

        public OddsMakerConfiguration.OddsMakerConfigMemento GetOddsMakerSettings() => _userOddsSettings;
        public override WindowIconCache WindowIconCache => AlertIcon;

        /// <summary>
        /// Optional view settings are written only when they have a saved form, so Restore's
        /// defaults apply to the rest. Speed is written through SpeedToSave, so coach pacing is
        /// saved as Live.
        /// </summary>
        public override void SaveLayout(XmlNode parent)
        {
            var node = LayoutManager.SaveBase(parent, this, FORM_TYPE, ActualSize);
            XmlHelper.SetProperty(node, "CONFIG", _config);
            XmlHelper.SetProperty(node, "CONNECTION", GuiEnvironment.ConnectionName(_connectionMaster));
            XmlHelper.SetProperty(node, "RAIL_PINNED", (_view.RailPin == AlertRailPin.Open).ToString());
            XmlHelper.SetProperty(node, "RAIL_PIN_COLLAPSED", (_view.RailPin == AlertRailPin.Collapsed).ToString());
            var savedRailEdge = AlertRailEdges.ToSaved(_view.RailEdge);
            if (savedRailEdge != null) XmlHelper.SetProperty(node, "RAIL_EDGE", savedRailEdge);
            var savedRailDisplay = AlertRailDisplays.ToSaved(_view.RailDisplay);
            if (savedRailDisplay != null) XmlHelper.SetProperty(node, "RAIL_DISPLAY", savedRailDisplay);
            var savedNotice = AlertNotice.FoldToSaved(_view.NoticeFolded);
            if (savedNotice != null) XmlHelper.SetProperty(node, "NOTICE_FOLDED", savedNotice);
            if (_view.OwnThemeName != null) XmlHelper.SetProperty(node, "OWN_THEME", _view.OwnThemeName);
            if (_view.OwnAccentName != null) XmlHelper.SetProperty(node, "OWN_ACCENT", _view.OwnAccentName);
            XmlHelper.SetProperty(node, "LINK_CHANNEL", _linkChannel);
            _userOddsSettings.Save(node);
            _view.ColorSettings.Save(node);
            _view.SymbolPlus.Save(node);
            _actions.Save(node);
            // The No Repeat entry is absent when the filter is off. Restore treats absence as off.
            if (_noRepeat != null) XmlHelper.SetProperty(node, "NO_REPEAT_MINUTES", _noRepeat.Minutes.ToString());
            SpeedToSave.Save(node);
            AlertSavedColumnWidths.Save(node, _view.ColumnWidths);
            var spec = _view.SortSpec;
            if (spec != null)
            {
                XmlHelper.SetProperty(node, "SORT_COLUMN", spec.ColumnCode);
                XmlHelper.SetProperty(node, "SORT_DESCENDING", spec.Descending.ToString());
                XmlHelper.SetProperty(node, "SORT_GROUPING", spec.Grouping.ToString());
            }
            GuiEnvironment.SaveMoneyMachineStrip?.Invoke(this, node);
        }

        /// <summary>
        /// Writes the older ALERT_WINDOW node format, with the same configuration, odds settings,
        /// sort, No Repeat gap, actions, speed and widths.
        /// </summary>
        public void SaveClassicLayout(XmlNode parent)
        {
            var node = LayoutManager.SaveBase(parent, this, "ALERT_WINDOW", ActualSize);
            ClassicLayout.FillAlert(node, GuiEnvironment.ConnectionName(_connectionMaster), _config, _userOddsSettings,
                _view.SortSpec, _noRepeat?.Minutes);
            _actions.Save(node);
            ClassicLayout.FillSpeed(node, SpeedToSave);
            ClassicLayout.FillColumnWidths(node, _view.ColumnWidths);
        }

        /// <summary>
        /// Runs after the constructor has already opened the feeds on the saved configuration. It
        /// restores placement and view settings over the running window.
        /// </summary>
        public void Restore(XmlNode description, bool ignorePosition, bool cascadePosition,
            bool dockPanelMode = false, string mainDockPanelName = "", string mainDockPanelTitle = "", string dockPanelID = "")
        {
            LayoutManager.RestoreBase(description, this, ignorePosition, cascadePosition, null, false,
                dockPanelMode, mainDockPanelName, mainDockPanelTitle, dockPanelID);
            _view.RailPin = AlertRailState.PinFromSaved(
                XmlHelper.Property(description, "RAIL_PINNED", (string)null),
                XmlHelper.Property(description, "RAIL_PIN_COLLAPSED", (string)null));
            _view.RailEdge = AlertRailEdges.FromSaved(XmlHelper.Property(description, "RAIL_EDGE", (string)null));
            _view.RailDisplay = AlertRailDisplays.FromSaved(XmlHelper.Property(description, "RAIL_DISPLAY", (string)null));
            _view.NoticeFolded = AlertNotice.FoldFromSaved(XmlHelper.Property(description, "NOTICE_FOLDED", (string)null));
            _view.SetOwnTheme(XmlHelper.Property(description, "OWN_THEME", (string)null),
                XmlHelper.Property(description, "OWN_ACCENT", (string)null));
            RestoreLinkChannel(description);
            _userOddsSettings.Load(description);
            _view.ColorSettings = AlertColorSettings.Load(description);
            // Load(node, strategy) would fold the strategy's own settings back over a
            // window that carries its own — which is the one thing this must never do.
            _view.SymbolPlus = SymbolPlusSettings.Load(description);
            _actions.Load(description);
            ShowActionsState();
            // -1 stands for a missing entry. Any value zero or above turns No Repeat on, seeded
            // from rows already shown.
            var noRepeat = XmlHelper.Property(description, "NO_REPEAT_MINUTES", -1);
            if (noRepeat >= 0) ApplyNoRepeat(noRepeat);
            var speed = AlertSpeedSettings.Load(description);
            // Only paced speeds are applied. An unpaced saved speed leaves the pacer at its
            // default.
            if (speed.IsPaced) _speed.Apply(speed);
            _view.SetColumnWidths(AlertSavedColumnWidths.Load(description));
            var sortColumn = XmlHelper.Property(description, "SORT_COLUMN", (string)null);
            if (!string.IsNullOrEmpty(sortColumn))
            {
                // A missing or unreadable grouping falls back to KeepAll. A missing descending
                // flag defaults to true.
                if (!Enum.TryParse(XmlHelper.Property(description, "SORT_GROUPING", "KeepAll"),
                        out SortGrouping sortGrouping))
                    sortGrouping = SortGrouping.KeepAll;
                _view.SetArrangement(new AlertSortSpec(sortColumn,
                    XmlHelper.Property(description, "SORT_DESCENDING", true), sortGrouping));
            }
            GuiEnvironment.RestoreMoneyMachineStrip?.Invoke(this, description);
            _view.RefreshMoneyMachine(this);
        }

        public static void RegisterLayout()
        {
            LayoutManager.Instance().AddRestoreRule(FORM_TYPE,
                (XmlNode description, bool ignorePosition, bool cascadePosition,
                    bool dockPanelMode, string mainDockPanelName, string mainDockPanelTitle, string dockPanelID) =>
                {
                    // A layout whose saved connection cannot be found is skipped and no window is
                    // created.
                    var connection = GuiEnvironment.FindConnectionMaster(XmlHelper.Property(description, "CONNECTION", ""));
                    if (connection == null) return;
                    var window = new AlertWindowV2(connection, XmlHelper.Property(description, "CONFIG", ""));
                    window.Restore(description, ignorePosition, cascadePosition, dockPanelMode, mainDockPanelName, mainDockPanelTitle, dockPanelID);
                    // The flag is consumed once, so only the window opened from the main menu gets
                    // the opening position.
                    if (GuiEnvironment.CLICKED_MAIN_FORM_MENU)
                    {
                        GuiEnvironment.CLICKED_MAIN_FORM_MENU = false;
                        GuiEnvironment.SetWindowOpeningPosition(window);
                    }
                });
        }
    }
}
