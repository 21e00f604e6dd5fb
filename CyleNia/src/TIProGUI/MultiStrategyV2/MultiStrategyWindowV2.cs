/*
 * Merges alerts from several strategies into one grid, and tags and tints each row with the
 * strategy that produced it. The strategies sit in an observable collection that the side bank
 * shows. Adding, enabling, reconfiguring or removing one starts or stops its MsFeed, while a new
 * color, name or repeat setting only touches the rows that strategy already owns. Feed and history
 * callbacks are marshalled to the UI thread and held until the server has described the columns.
 * They are then filtered by the per-strategy and window-wide NoRepeat rules, and live rows may be
 * paced by the speed driver before they become grid rows. Choosing a history range stops the live
 * feeds and opens one History read per enabled strategy, whose rows are batched into the grid on a
 * short timer. Layout restore adds the saved strategies without starting them, then starts
 * everything in one pass.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using System.Xml;
using CyleNia.MiscSupport;
using CyleNia.ZenbeLio;
using CyleNia.ZenbeLio.Interfaces;
using CyleNia.TIProGUI.AlertV2;
using CyleNia.TIProGUI.ModernActions;
using CyleNia.TIProGUI.ModernCollaborate;
using CyleNia.TIProGUI.ModernConfig;
using CyleNia.TIProGUI.ModernTheme;
using CyleNia.TIProGUI.OddsMaker;
using CyleNia.TIProGUI.OddsMakerClassic;
using CyleNia.TIProGUI.OddsMakerV2;
using CyleNia.TIProGUI.PerformanceMonitorV2;
using CyleNia.TIProGUI.SymbolPlus;
using CyleNia.XML;

namespace CyleNia.TIProGUI.MultiStrategyV2
{
    /// <summary>
    /// The Multi-Strategy Window v2: one grid of alerts from any number of
    /// strategies. Rows color by strategy, and a strategy can be edited on
    /// the fly while its alerts keep coming.
    /// </summary>
    public sealed class MultiStrategyWindowV2 : DockableWindowV2, IGrid, IHandlesStrategies, IMsAddServices,
        ISaveClassicLayout, ICanRefreshNow, IPerformanceCounted
    {
        /// <summary>
        /// The layout node type written by SaveLayout and the key of the restore rule in
        /// RegisterLayout; a saved window only comes back if the two match.
        /// </summary>
        public const string FORM_TYPE = "MULTI_STRATEGY_WINDOW_V2";

        /// <summary>
        /// The file that SaveAsDefault writes into the layout manager's directory.
        /// </summary>
        public const string DefaultFileName = "DEFAULT_MULTI_V2.WTI";

        /// <summary>
        /// Used for use-case recording, symbol lists, configuration dialogs, cloud fetches and
        /// OddsMaker windows, and to find the connection's name for saved layouts.
        /// </summary>
        private readonly IConnectionMaster _connectionMaster;
        /// <summary>
        /// Opens the live feeds and the history reads; its IsDemo flag hides history and makes
        /// RefreshNow do nothing.
        /// </summary>
        private readonly IMsServer _server;
        /// <summary>
        /// The hosted grid with its rail, overlays and side panel; nearly every user event reaches
        /// this class through the view events wired in the constructor.
        /// </summary>
        private readonly AlertWindowV2View _view;
        private readonly AlertActions _actions;
        /// <summary>
        /// The side panel listing the strategies; it is handed the same collection as _strategies,
        /// so adds, removes and moves show there without further calls.
        /// </summary>
        private readonly MsBankView _bank;
        /// <summary>
        /// One card, built once and reused on every ShowAddCard call, so its Closed handler is
        /// attached only once in the constructor.
        /// </summary>
        private readonly MsAddCard _addCard;
        private readonly AlertCellFormatter _formatter;
        private readonly AlertIconProvider _icons;
        private readonly GeneralInfo _generalInfo;
        /// <summary>
        /// Starts at the enum's default value until a layout or the bank sets it. ApplyRowColors
        /// clears strategy colors for None, washes the whole row for WholeRow, and paints only the
        /// bar for any other value.
        /// </summary>
        private MsRowStyle _rowStyle;
        /// <summary>
        /// When Off, RowWash passes Color.Empty instead of the theme surface, so the wash ignores
        /// the theme; it is only saved when it is not Off.
        /// </summary>
        private MsMute _rowMute;
        /// <summary>
        /// Null means the configured default title is used; it is only ever set through
        /// RequestedWindowName, which trims the text and turns blank text into null.
        /// </summary>
        private string _requestedName;
        /// <summary>
        /// The file name, without its folder, of the last successful Save As; it is offered again
        /// as the suggested name next time.
        /// </summary>
        private string _fileNameSaved;
        /// <summary>
        /// Set first thing in OnFormClosed. Callbacks that may still arrive afterwards (OnUi, theme
        /// changes, feed starts, status updates) check it and return.
        /// </summary>
        private bool _closed;
        /// <summary>
        /// Static, so every window of this type shares one icon cache.
        /// </summary>
        private static readonly WindowIconCache MultiIcon = new WindowIconCache("MULTI_STRATEGY");

        // Paces live alerts; each one waits together with its strategy.
        private readonly AlertSpeedDriver<MsQueued> _speed;
        /// <summary>
        /// A held live row together with its owner. When the speed driver releases it, RowsLetIn
        /// can drop rows whose strategy was removed or turned off meanwhile, and RemoveWaiting can
        /// match rows by strategy reference.
        /// </summary>
        private struct MsQueued
        {
            public readonly MsStrategy Strategy;
            public readonly RowData Data;
            public MsQueued(MsStrategy strategy, RowData data) { Strategy = strategy; Data = data; }
        }

        /// <summary>
        /// The Win32 message for a double-click in the non-client area; WndProc intercepts it.
        /// </summary>
        private const int WM_NCLBUTTONDBLCLK = 0xA3;

        /// <summary>
        /// The Win32 hit-test value carried in WParam when the click landed on the caption.
        /// </summary>
        private const int HTCAPTION = 2;

        /// <summary>
        /// Whether the bank is collapsed because the window is too narrow, not because the person
        /// closed it; FitBankToWidth passes it back into MsBankFit.Next and stores the new answer.
        /// </summary>
        private bool _bankAutoHidden;

        /// <summary>
        /// True after the person opened the bank themselves. While it is true, FitBankToWidth
        /// passes false as the wanted state to MsBankFit.Next; it is cleared once the client width
        /// reaches 820.
        /// </summary>
        private bool _bankAskedFor;

        /// <summary>
        /// The bank's source of truth, in add order, except that DuplicateStrategy moves a copy
        /// under its original. Its CollectionChanged refreshes the empty-grid text and the
        /// collaborate panel.
        /// </summary>
        private readonly ObservableCollection<MsStrategy> _strategies =
            new ObservableCollection<MsStrategy>();

        /// <summary>
        /// The colors-and-rows panel: filled in OnColorPickerOpening and read back in
        /// OnColorsApplied.
        /// </summary>
        private readonly MsRowsOptions _rowsOptions = new MsRowsOptions();

        /// <summary>
        /// The channel that double-clicked symbols are sent on. It starts at the default channel
        /// and is saved as LINK_CHANNEL.
        /// </summary>
        private string _linkChannel = SymbolLinkChannels.DefaultLinkChannel;

        /// <summary>
        /// The last open or closed choice, saved as BANK_OPEN. The panel's real visibility may
        /// differ while the width keeps it collapsed.
        /// </summary>
        private bool _bankWanted = true;

        /// <summary>
        /// Keyed by strategy Id. A strategy has an entry only while its RepeatMinutes has a value,
        /// and Passes consults that entry before the window-wide rule.
        /// </summary>
        private readonly Dictionary<string, AlertNoRepeat> _strategyRepeat =
            new Dictionary<string, AlertNoRepeat>();

        /// <summary>
        /// The window-wide NoRepeat rule; null means it is off.
        /// </summary>
        private AlertNoRepeat _noRepeat;

        /// <summary>
        /// Once true, AddCandidates no longer takes the column list from the first strategies added
        /// to an empty window. Restore, the configuration dialog, a column drag and the
        /// strategy-column toggle all set it.
        /// </summary>
        private bool _columnsChosen;

        /// <summary>
        /// One feed per strategy Id. A feed is reused across restarts and new configurations, and
        /// leaves this map only through StopFeed.
        /// </summary>
        private readonly Dictionary<string, MsFeed> _feeds = new Dictionary<string, MsFeed>();
        /// <summary>
        /// Column codes in display order, including "StrategyName" while that column is shown. They
        /// are the source of the server column string, the view's column order and the saved
        /// COLUMN_CONFIG.
        /// </summary>
        private List<string> _columnCodes = new List<string>(MsStrategyConfig.DefaultColumnCodes);

        /// <summary>
        /// A column that lives only in this window. It is never part of the server string and is
        /// appended by ComposeAndApplyColumns while "StrategyName" is among the codes.
        /// </summary>
        private readonly ColumnInfo _strategyColumn;
        /// <summary>
        /// The server's columns narrowed to the chosen codes. It is null until the first
        /// description arrives, and reset to null when the configuration dialog changes the
        /// columns.
        /// </summary>
        private IList<ColumnInfo> _serverColumns;
        /// <summary>
        /// The server columns plus the strategy column. While it is null, incoming batches are
        /// parked in the early lists instead of becoming rows, because BuildCells needs it.
        /// </summary>
        private IList<ColumnInfo> _shownColumns;
        /// <summary>
        /// Live batches that arrived before the columns were known, each kept with its feed.
        /// FlushEarly moves them into the grid, and StopFeed drops those of a stopped feed.
        /// </summary>
        private readonly List<KeyValuePair<MsFeed, List<RowData>>> _earlyLive =
            new List<KeyValuePair<MsFeed, List<RowData>>>();
        /// <summary>
        /// The same holding list for past alerts a feed delivers; FlushEarly adds these before the
        /// live ones.
        /// </summary>
        private readonly List<KeyValuePair<MsFeed, List<RowData>>> _earlyPast =
            new List<KeyValuePair<MsFeed, List<RowData>>>();

        /// <summary>
        /// The history read of each enabled strategy, by Id, while a range is shown.
        /// </summary>
        private readonly Dictionary<string, History> _histories =
            new Dictionary<string, History>();
        /// <summary>
        /// The reverse lookup the history handlers use. A read missing from here belongs to a range
        /// that was stopped, and its events are ignored.
        /// </summary>
        private readonly Dictionary<History, MsStrategy> _historyOwner =
            new Dictionary<History, MsStrategy>();
        /// <summary>
        /// Reads that have reported Done or MoreAvailable. Progress compares its count with the
        /// number of reads in _histories.
        /// </summary>
        private readonly HashSet<History> _historyFinished = new HashSet<History>();
        /// <summary>
        /// Every row built while a range is shown, across all reads. ShowHistoryRows sorts this
        /// list and replaces the grid with it.
        /// </summary>
        private readonly List<AlertRowV2> _historyRows = new List<AlertRowV2>();
        /// <summary>
        /// History batches that came in before any read supplied columns; OnHistoryStatus adds them
        /// once columns arrive.
        /// </summary>
        private readonly List<KeyValuePair<History, List<RowData>>> _historyEarly =
            new List<KeyValuePair<History, List<RowData>>>();
        /// <summary>
        /// Non-null means the window shows a history range instead of live alerts. Live handlers
        /// and UpdateLiveStatus check it and stand down.
        /// </summary>
        private AlertHistoryRange _range;
        /// <summary>
        /// Created on the first history batch and disposed by StopHistory; it is a WinForms timer,
        /// so its Tick runs on the UI thread.
        /// </summary>
        private System.Windows.Forms.Timer _historyTimer;
        /// <summary>
        /// Set when any read stops with more to give; together with every read being finished, it
        /// enables Load More.
        /// </summary>
        private bool _historyMoreAvailable;

        /// <summary>
        /// The strategy being shared on its own, or null when the whole bank is shared.
        /// OnCollaborateImported uses it to choose between replacing that strategy and adding new
        /// ones.
        /// </summary>
        private MsStrategy _collaborateTarget;

        /// <summary>
        /// Wraps the connection in an MsConnectionServer and passes both to the other constructor.
        /// </summary>
        public MultiStrategyWindowV2(IConnectionMaster connectionMaster)
            : this(connectionMaster, new MsConnectionServer(connectionMaster))
        {
        }


        /// <summary>
        /// Builds the view, bank and speed driver, wires every view and bank event to this window,
        /// then sets up the formatter, icons and the strategy column. Nothing starts a feed here:
        /// strategies come later through AddStrategies or Restore.
        /// </summary>
        public MultiStrategyWindowV2(IConnectionMaster connectionMaster, IMsServer server)
        {
            this._connectionMaster = connectionMaster;
            this._server = server;
            Name = "MultiStrategyWindowV2";
            // _requestedName is still null at this point, so the frame takes the configured
            // default title.
            SetOwnName(BaseWindowName);
            // The larger default, and at least its floor.
            ClientSize = ScaledDefaultClientSize;
            // The floor comes from the FloatingMinimum override below.
            MinimumSize = FloatingMinimum;
            BackColor = Color.FromArgb(5, 8, 11);

            // The view must exist before setGridLines and every event subscription that follows,
            // since all of them go through it.
            _view = new AlertWindowV2View();
            setGridLines();
            _view.ConfigureForMultiStrategy();
            _bank = new MsBankView();
            // The bank is handed the same observable collection, so later Add, Remove and Move
            // calls show in it directly.
            _bank.SetStrategies(_strategies);
            _view.SetSidePanel(_bank);
            _addCard = new MsAddCard();
            // Closing the reused add card removes the overlay it was shown in.
            _addCard.Closed += () => _view.HideOverlay();
            _view.ActionRequested += OnAction;
            _view.DockChosen += OnDockChosen;
            _view.LinkChosen += OnLinkChosen;
            _view.LinkManageRequested += ManageLinkChannels;
            _view.CollaborateImported += OnCollaborateImported;
            _view.RowActivated += OnRowActivated;
            _view.HistoryRangeChosen += OnHistoryRangeChosen;
            _view.SortSpecChosen += OnSortSpecChosen;
            _view.NoRepeatChosen += ApplyNoRepeat;
            // The speed driver asks IsUnseen to decide whether the window can be spared a drain,
            // and calls ShowPacedAlerts for paced releases and ShowAlertsAtOnce to empty its queue
            // in one go.
            _speed = new AlertSpeedDriver<MsQueued>(_view, () => IsUnseen,
                ShowPacedAlerts, ShowAlertsAtOnce);
            _speed.Chosen += settings => GuiEnvironment.RecordUseCase("Multi2.Speed", _connectionMaster.SendManager);
            _speed.ShowedWaiting += () => GuiEnvironment.RecordUseCase("Multi2.Speed.ShowWaiting", _connectionMaster.SendManager);
            // A speed change refreshes the caption, since UpdateLiveStatus shows the pace instead
            // of "Live" while alerts are paced.
            _speed.SpeedChanged += UpdateLiveStatus;
            _view.SetColorsRowsPanel(_rowsOptions);
            _view.ColorPickerOpening += OnColorPickerOpening;
            _view.ColorsChanged += OnColorsApplied;
            _view.CustomGradientRequested += OnCustomGradientRequested;
            _view.BackToLiveRequested += GoLive;
            _view.LoadMoreRequested += LoadMoreHistory;
            _view.ColumnOrderChanged += OnColumnOrderChanged;
            _view.StatusNoteChanged += SetCaptionNote;
            // Alert actions name each row after its strategy. A row whose Strategy is not an
            // MsStrategy gives a null name.
            _actions = new AlertActions(this, AlertActionsFor.MultiStrategy,
                () => BaseWindowName,
                row => (row.Strategy as MsStrategy) == null ? null : (row.Strategy as MsStrategy).Name)
            {
                Docked = () => IsDocked
            };
            // The view reports rows that arrived live, so actions fire for live rows and not for
            // history or past alerts.
            _view.LiveAlertsAdded += rows => _actions.OnLiveAlerts(rows);
            ShowActionsState();
            // The bank's source argument becomes the tab the add card opens on.
            _bank.AddRequested += source => ShowAddCard(source);
            _bank.StrategyAction += OnStrategyAction;
            _bank.CollaborateAllRequested += CollaborateAll;
            _bank.RemoveAllRequested += RemoveAll;
            _bank.CollapseRequested += () => SetBankOpen(false, true);
            _bank.RowStyleChosen += SetRowStyle;
            _bank.StrategyColumnToggled += SetStrategyColumn;
            // Any add, remove, move or clear of strategies updates the empty-grid text and the
            // collaborate panel's contents.
            _strategies.CollectionChanged += (s, e) =>
            {
                UpdateEmptyText();
                _view.RefreshCollaborate();
            };
            _view.OwnThemeChanged += OnThemeChanged;
            // The static subscription is undone in OnFormClosed; otherwise the service would keep
            // a closed window reachable.
            ModernThemeService.Changed += OnThemeChanged;
            // The view goes into the base window's frame, and that frame is what the form hosts.
            Controls.Add(HostInFrame(_view));
            // ModernThemeService.Changed is static and runs on the thread that
            // sets the theme, so the handler marshals instead of touching the
            // grid directly.

            if (!IsHandleCreated)
            {
                // The handle is needed before the window is shown, so that
                // BeginInvoke works from the start.
                CreateHandle();
            }
            // Supplies the alert names and colors that BuildRow looks up by alert type.
            _generalInfo = GuiEnvironment.GetGeneralInfo(connectionMaster.SendManager);
            _formatter = new AlertCellFormatter(_generalInfo);
            // Icons by alert type for BuildRow; it is given the view's dispatcher and is disposed
            // when the window closes.
            _icons = new AlertIconProvider(connectionMaster.ImageCacheManager, _view.Dispatcher, AlertSvgIcons.Shared);
            MultiIcon.SetIcon(this, false);

            // Its InternalCode matches the "StrategyName" code that SetStrategyColumn, BuildCells
            // and RefreshStrategyCells look for.
            _strategyColumn = new ColumnInfo
            {
                InternalCode = "StrategyName",
                WireName = "StrategyName",
                Description = "Strategy",
                Format = "strategy name",
                TextHeader = true
            };
            _bank.StrategyColumnShown = true; // the columns start with it
            // Demo connections get no history picker; RunAction sets this again each time the
            // history rail button is used.
            _view.HistoryAvailable = !server.IsDemo;
            _view.SetTitle(BaseWindowName);
            _view.SetStatus("No strategies");
            // Shows the empty-grid text for zero strategies.
            UpdateEmptyText();
            // Snap to grid follows the global option.
            SetSnapToGrid(GuiEnvironment.SnapToGrid);
        }

        /// <summary>
        /// A larger default size, and a wider floor.
        /// </summary>
        protected override Size DefaultClientSize { get { return new Size(1100, 600); } }

        /// <summary>
        /// The floating minimum is derived from the base class helper with this window's own
        /// argument.
        /// </summary>
        protected override Size FloatingMinimum { get { return FloatingMinimumFor(200); } }

        /// <summary>
        /// Backs the base class's link channel with the field that OnRowActivated sends on and
        /// SaveLayout writes.
        /// </summary>
        protected override string LinkChannel { get { return _linkChannel; } set { _linkChannel = value; } }

        protected override string LinkIconPrefix { get { return "M"; } }

        protected override System.Windows.Media.Geometry FrameGlyph { get { return ModernIcons.Get("Mc.Icon.MultiStrategy"); } }

        /// <summary>
        /// Copies the global grid-lines option onto the view. The constructor calls it, and other
        /// code can call it again when the option changes.
        /// </summary>
        public void setGridLines()
        {
            _view.ShowGridLines = GuiEnvironment.ShowGridLines;
        }

        /// <summary>
        /// This window always counts as one grid.
        /// </summary>
        int IPerformanceCounted.PerformanceGrids { get { return 1; } }

        /// <summary>
        /// The row count the view currently holds.
        /// </summary>
        int IPerformanceCounted.PerformanceRows { get { return _view.RowCount; } }

        /// <summary>Nobody can see this window, so the speed driver can spare it a drain.</summary>
        private bool IsUnseen
        {
            // Hidden or minimized windows count as unseen.
            get { return !Visible || WindowState == FormWindowState.Minimized; }
        }

        /// <summary>
        /// Teardown runs in an order that matters: _closed is set first so that queued callbacks
        /// turn into no-ops, then the theme handlers are detached and the speed driver, history
        /// reads, feeds and icons are released before the base handles the close.
        /// </summary>
        protected override void OnFormClosed(FormClosedEventArgs e)
        {
            _closed = true;
            ModernThemeService.Changed -= OnThemeChanged;
            _view.OwnThemeChanged -= OnThemeChanged;
            _speed.Dispose();
            StopHistory();
            // Feeds are stopped without detaching their handlers. Any late event goes through
            // OnUi, which returns because _closed is set.
            foreach (MsFeed feed in _feeds.Values) feed.Stop();
            _feeds.Clear();
            _icons.Dispose();
            base.OnFormClosed(e);
        }

        /// <summary>
        /// The name the user gave this window, trimmed. Null until one is chosen.
        /// </summary>
        public string RequestedWindowName
        {
            get { return _requestedName; }
            set
            {
                // Blank or whitespace text becomes null, which brings back the default title; for
                // example "  Gaps  " is stored as "Gaps".
                string name = string.IsNullOrWhiteSpace(value) ? null : value.Trim();
                // Setting the same name again does nothing, so the title is not rewritten.
                if (name == _requestedName) return;
                _requestedName = name;
                // Both the frame's name and the view's title follow the effective name.
                SetOwnName(BaseWindowName);
                _view.SetTitle(BaseWindowName);
            }
        }

        /// <summary>The name the user gave, else the configured default title.</summary>
        public string BaseWindowName
        {
            get
            {
                // Reads the TITLE phrase's TEXT for the current culture from the
                // MULTI_STRATEGY_WINDOW section, falling back to the built-in text when the
                // configuration has none.
                return _requestedName ?? XmlHelper.PropertyForCulture(XmlHelper.Node(
                    XmlHelper.Node(XmlHelper.Node(GuiEnvironment.XmlConfig, "MULTI_STRATEGY_WINDOW"), "PHRASES"), "TITLE"),
                    "TEXT", "Multi-Strategy Window");
            }
        }

        // From the rail's rename, or a double-click on the name in the title bar.
        private void ShowNameCard()
        {
            // A new card each time. Its Saved answer goes through RequestedWindowName, so trimming
            // and the blank-means-default rule apply.
            MsNameCard card = new MsNameCard();
            // The card is shown the current name, which may be null, together with the configured
            // default title.
            card.Show(_requestedName, XmlHelper.PropertyForCulture(XmlHelper.Node(
                XmlHelper.Node(XmlHelper.Node(GuiEnvironment.XmlConfig, "MULTI_STRATEGY_WINDOW"), "PHRASES"), "TITLE"),
                "TEXT", "Multi-Strategy Window"));
            card.Saved += name => { RequestedWindowName = name; GuiEnvironment.RecordUseCase("Multi2.Name", _connectionMaster.SendManager); };
            card.Closed += () => _view.HideOverlay();
            _view.ShowOverlay(card);
        }

        /// <summary>
        /// A double-click on the window's name in the title bar opens the name card.
        /// </summary>
        protected override void WndProc(ref Message m)
        {
            // Only a double-click on the caption that lands over the window's name is taken here;
            // any other message, including a double-click elsewhere on the caption, goes to the
            // base.
            if (m.Msg == WM_NCLBUTTONDBLCLK &&
                m.WParam.ToInt64() == HTCAPTION && IsOnNameInTitleBar(m.LParam))
            {
                ShowNameCard();
                // Returning without calling the base keeps Windows from also treating the
                // double-click as maximize or restore.
                return;
            }
            base.WndProc(ref m);
        }

        /// <summary>
        /// Decides whether a caption double-click landed on the window's name, using the frame when
        /// there is one and a text measurement otherwise.
        /// </summary>
        private bool IsOnNameInTitleBar(IntPtr lParam)
        {
            try
            {
                // LParam carries screen coordinates, x in the low 16 bits and y in the high 16.
                // The short casts keep them signed, so 0xFFF6 reads as -10 on a monitor left of
                // the primary one.
                long xy = lParam.ToInt64();
                int screenX = unchecked((short)(xy & 0xFFFF));
                // With a frame, the frame answers from both coordinates.
                if (Frame != null) return Frame.IsOnTitleAtScreen(screenX, unchecked((short)((xy >> 16) & 0xFFFF)));
                bool maximized = WindowState == FormWindowState.Maximized;
                // Without a frame, x is measured from the caption's visible left edge, which
                // depends on the border width and whether the window is maximized.
                int left = MsTitleBar.VisibleLeft(Bounds.Left, SystemInformation.FrameBorderSize.Width, maximized);
                // The name's width is the window text drawn in the system caption font, without
                // prefix handling or padding.
                int nameWidth = TextRenderer.MeasureText(Text, SystemFonts.CaptionFont, Size.Empty, TextFormatFlags.NoPrefix | TextFormatFlags.NoPadding).Width;
                // IsOnName is given the click's offset from that left edge and the measured width.
                return MsTitleBar.IsOnName(screenX - left, nameWidth);
            }
            catch (Exception) { return false; }
        }

        /// <summary>
        /// The text of an empty grid says how many strategies there are and
        /// how many of them are on.
        /// </summary>
        private void UpdateEmptyText()
        {
            // After closing, the view is not touched.
            if (_closed) return;
            // Passes the total and the enabled count, for example 3 and 2 when one of three
            // strategies is off.
            _view.SetEmptyText(MsStatusText.Empty(_strategies.Count, _strategies.Count(s => s.Enabled)));
        }

        // -----------------------------------------------------------------
        // The strategies.
        // -----------------------------------------------------------------

        /// <summary>The strategies, in the order they were added.</summary>
        public IReadOnlyList<MsStrategy> Strategies
        {
            // The live collection itself, typed as read-only for callers.
            get { return _strategies; }
        }

        /// <summary>
        /// Add strategies, and run them.
        /// </summary>
        /// <param name="start">
        /// Start the connections, and so the alerts. False while a layout is
        /// being restored, which starts everything once, after the strategies
        /// are all in.
        /// </param>
        public void AddStrategies(IEnumerable<MsStrategy> strategies, bool start = true)
        {
            // Collects only the strategies actually accepted, so the start steps below touch
            // nothing that was skipped.
            List<MsStrategy> added = new List<MsStrategy>();
            foreach (MsStrategy strategy in strategies)
            {
                // A null strategy, or one without a configuration, is skipped entirely: no
                // subscription, no row in the bank.
                if (strategy == null || string.IsNullOrWhiteSpace(strategy.Config)) continue;
                // A strategy that arrives with a color keeps it.
                if (!strategy.HasColor)
                {
                    // The next palette color no other strategy here uses.
                    strategy.Color = MsPalette.NextFree(_strategies.Select(s => s.Color));
                }
                // The subscription is undone in RemoveStrategy and RemoveAll.
                strategy.PropertyChanged += OnStrategyChanged;
                _strategies.Add(strategy);
                added.Add(strategy);
            }
            // Nothing accepted means nothing to start or restart.
            if (added.Count == 0) return;
            // Restore passes false: its strategies stay unstarted until StartAll runs once after
            // all of them are in.
            if (!start) return;
            // Disabled strategies are marked "Off" here because StartFeed returns early for them
            // and would leave their status unset.
            foreach (MsStrategy strategy in added) strategy.Status = strategy.Enabled ? "Connecting" : "Off";
            // In history mode every read is redone, since each read's share depends on how many
            // strategies are enabled; when live, only the new strategies get feeds.
            if (_range != null) StartHistory(_range);
            else foreach (MsStrategy strategy in added) StartFeed(strategy);
        }

        /// <summary>
        /// Take a strategy out of this window, and its rows with it.
        /// Removing the last one is allowed.
        /// </summary>
        public void RemoveStrategy(MsStrategy strategy)
        {
            // A strategy that is not in this window is ignored.
            if (!_strategies.Contains(strategy)) return;
            strategy.PropertyChanged -= OnStrategyChanged;
            // Stopping the feed also drops that feed's batches still waiting for columns.
            StopFeed(strategy);
            _strategyRepeat.Remove(strategy.Id);
            _view.RemoveRowsWhere(row => ReferenceEquals(row.Strategy, strategy));
            // Rows already in the grid and rows still held by the speed driver both go, matched by
            // reference.
            _speed.RemoveWaiting(queued => ReferenceEquals(queued.Strategy, strategy));
            _strategies.Remove(strategy);
            // In history mode the remaining strategies are read again with their new share.
            if (_range != null) StartHistory(_range);
            UpdateLiveStatus();
        }

        // Ask first, so a stray click cannot clear a screenful of configured
        // strategies.
        private void RemoveAll()
        {
            // An empty window is left alone, without asking.
            if (_strategies.Count == 0) return;
            // Singular and plural wording, for example "Remove all 4 strategies from this
            // window?".
            string message = _strategies.Count == 1
                ? "Remove the strategy from this window?"
                : "Remove all " + _strategies.Count + " strategies from this window?";
            // Only an explicit Yes goes on.
            if (MessageBox.Show(this, message, "Remove all",
                MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes) return;
            GuiEnvironment.RecordUseCase("Multi2.RemoveAll", _connectionMaster.SendManager);
            foreach (MsStrategy strategy in _strategies.ToList())
            {
                strategy.PropertyChanged -= OnStrategyChanged;
                StopFeed(strategy);
            }
            // After the history reads stop and the range is cleared, the window is back in live
            // mode with nothing to run.
            StopHistory();
            _range = null;
            _strategyRepeat.Clear();
            _strategies.Clear();
            _view.ClearRows();
            _speed.Clear();
            // Clears any history label and Load More state the view still shows.
            _view.SetHistoryState(null, null, false);
            _view.SetStatus("No strategies");
            UpdateEmptyText();
        }

        /// <summary>
        /// A strategy was edited here. Enabling and disabling it runs and
        /// stops its connection, a new configuration sends the new request,
        /// and a new color, name or repeat number changes the rows it owns,
        /// not the connection.
        /// </summary>
        private void OnStrategyChanged(object sender, PropertyChangedEventArgs e)
        {
            // This handler is only attached to MsStrategy instances, so the cast holds.
            MsStrategy strategy = (MsStrategy)sender;
            switch (e.PropertyName)
            {
                case "Enabled":
                    // The status is set before the connection work, so the bank shows "Connecting"
                    // or "Off" right away.
                    strategy.Status = strategy.Enabled ? "Connecting" : "Off";
                    // A range is read again in full, because enabling or disabling changes the set
                    // of reads and each read's share.
                    if (_range != null) StartHistory(_range);
                    else if (strategy.Enabled) StartFeed(strategy);
                    else
                    {
                        // Off stops its connection and takes its rows out.
                        StopFeed(strategy);
                        _view.RemoveRowsWhere(row => ReferenceEquals(row.Strategy, strategy));
                        _speed.RemoveWaiting(queued => ReferenceEquals(queued.Strategy, strategy));
                    }
                    // The empty-grid text counts enabled strategies, so it follows every toggle.
                    UpdateEmptyText();
                    break;
                case "Color":
                case "TextColor":
                    // Only the rows owned by this strategy are recolored.
                    ApplyStrategyColors(strategy);
                    break;
                case "Name":
                    // Only the strategy-name cells of its rows change, and only while that column
                    // is shown.
                    RefreshStrategyCells(strategy);
                    break;
                case "RepeatMinutes":
                    // Rebuilds this strategy's own NoRepeat rule from its current setting.
                    ApplyStrategyRepeat(strategy);
                    break;
                case "Config":
                    // The old configuration's rows and held rows are dropped and the count reset,
                    // because they no longer match the request.
                    _view.RemoveRowsWhere(row => ReferenceEquals(row.Strategy, strategy));
                    _speed.RemoveWaiting(queued => ReferenceEquals(queued.Strategy, strategy));
                    strategy.AlertCount = 0;
                    if (_range != null) StartHistory(_range);
                    else StartFeed(strategy);
                    break;
            }
        }

        // -----------------------------------------------------------------
        // Views: the bank, the strategy column, row colors.
        // -----------------------------------------------------------------

        /// <summary>
        /// Open or close the bank, and remember which; the width of the window
        /// may still keep it collapsed.
        /// </summary>
        private void SetBankOpen(bool open, bool byPerson = true)
        {
            // The wanted state is what gets saved; the width may still keep the panel shut.
            _bankWanted = open;
            _bankAutoHidden = false;
            // Restore passes byPerson false, so a restored open bank does not count as the person
            // asking for it.
            _bankAskedFor = open && byPerson;
            _view.SidePanelVisible = open;
            // The rail button's tooltip reads as the opposite of the new state.
            SetRailItem("strategies", open ? "Hide the list of strategies" : "Show the list of strategies");
            // The width rules get the final say straight after the choice.
            FitBankToWidth();
        }

        /// <summary>
        /// Every resize reapplies the width rules to the bank.
        /// </summary>
        protected override void OnResize(EventArgs e)
        {
            base.OnResize(e);
            FitBankToWidth();
        }

        /// <summary>
        /// Keep the bank from eating the window: its width is capped by the
        /// window's, and it collapses while there is no width to spare.
        /// </summary>
        private void FitBankToWidth()
        {
            // ClientSize is set in the constructor before _view exists, and a resize raised then
            // lands here, so a missing view is skipped.
            if (_closed || _view == null) return;
            int width = ClientSize.Width;
            // The bank's maximum width scales with the window's client width.
            if (_bank != null) _bank.MaxWidth = MsBankFit.MaxWidthFor(width);
            // Once the window is at least 820 wide, the person's own request stops being treated
            // apart from the saved wish.
            if (_bankAskedFor && width >= 820) _bankAskedFor = false;
            bool open;
            bool hidden;
            // MsBankFit.Next takes the wish, the previous auto-hide flag, the current visibility
            // and the width, and answers whether the bank should be open and whether it is now
            // auto-hidden.
            MsBankFit.Next(_bankWanted && !_bankAskedFor, _bankAutoHidden, _view.SidePanelVisible,
                width, out open, out hidden);
            _bankAutoHidden = hidden;
            // Visibility is only written when it actually changes.
            if (open != _view.SidePanelVisible) _view.SidePanelVisible = open;
        }

        private void SetRailItem(string tag, string description)
        {
            // Every rail item this window sets belongs to the "Strategies" group.
            _view.SetRailItem(tag, "Strategies", description);
        }

        private void SetRowStyle(MsRowStyle style)
        {
            // Picking the current style again does not repaint every row.
            if (style == _rowStyle) return;
            _rowStyle = style;
            ReapplyRowColors();
        }

        /// <summary>
        /// Toggles the local strategy column; no server request is made, because that column never
        /// goes to the server.
        /// </summary>
        private void SetStrategyColumn(bool shown)
        {
            // Nothing to do when the codes already agree with the requested state.
            if (shown == _columnCodes.Contains("StrategyName")) return;
            // The new list is built by MsColumnRules, and the existing rows are re-celled from it
            // by ComposeAndApplyColumns.
            _columnCodes = MsColumnRules.WithStrategyColumn(_columnCodes, shown);
            _columnsChosen = true;
            ComposeAndApplyColumns();
        }

        /// <summary>
        /// The theme changed, globally or for this window alone; the row
        /// colors depend on its surface, so they are applied again.
        /// Marshalled, since the global event runs on whichever thread
        /// changed the theme.
        /// </summary>
        private void OnThemeChanged(object sender, EventArgs e)
        {
            // Skipped once the window is closed, disposed or has no handle, since BeginInvoke
            // needs a live handle.
            if (_closed || IsDisposed || !IsHandleCreated) return;
            // Queued onto the window's thread whichever thread raised the change.
            try { BeginInvoke(new MethodInvoker(ReapplyRowColors)); }
            catch (InvalidOperationException) { /* the window's own thread is gone */ }
        }

        private void ReapplyRowColors()
        {
            if (_closed) return;
            // Every row in the grid is recolored, for example after a theme or mute change.
            foreach (AlertRowV2 row in _view.Rows) ApplyRowColors(row);
        }

        private void ApplyStrategyColors(MsStrategy strategy)
        {
            foreach (AlertRowV2 row in _view.Rows)
            {
                // Rows are matched to the strategy by reference.
                if (ReferenceEquals(row.Strategy, strategy)) ApplyRowColors(row);
            }
        }

        /// <summary>
        /// The strategy's color at the chosen strength.
        /// </summary>
        private Color RowWash(MsStrategy strategy)
        {
            // With mute Off the surface is left out, so the wash depends only on the strategy
            // color and the mute setting.
            return MsRowLook.Wash(strategy.Color,
                _rowMute == MsMute.Off ? Color.Empty : _view.ThemeSurface,
                _rowMute);
        }

        private void OnColorPickerOpening()
        {
            // The panel is filled with the strategies, a way to read the current theme surface,
            // and the current style and mute.
            _rowsOptions.Show(_strategies, () => _view.ThemeSurface, _rowStyle, _rowMute);
        }

        private void OnColorsApplied()
        {
            // The use is recorded even when nothing changes.
            GuiEnvironment.RecordUseCase("Multi2.Colors", _connectionMaster.SendManager);
            MsRowStyle style = _rowsOptions.RowStyle;
            MsMute mute = _rowsOptions.Mute;
            // The same style and mute as before means no repaint.
            if (style == _rowStyle && mute == _rowMute) return;
            _rowStyle = style;
            _rowMute = mute;
            // The bank mirrors the style it displays.
            _bank.RowStyle = style;
            ReapplyRowColors();
        }

        private void ApplyRowColors(AlertRowV2 row)
        {
            // Rows without an MsStrategy or without a color, and the None style, get all strategy
            // colors cleared.
            MsStrategy strategy = row.Strategy as MsStrategy;
            if (strategy == null || !strategy.HasColor || _rowStyle == MsRowStyle.None)
            {
                row.SetStrategyColors(null, null, null);
                return;
            }
            // Any other style: the strategy's color on the bar only.
            if (_rowStyle != MsRowStyle.WholeRow)
            {
                // Only the bar brush is set; the background and text keep the grid's own colors.
                row.SetStrategyColors(MsBrushes.Solid(strategy.Color), null, null);
                return;
            }
            // Whole Row: the strategy's color at the chosen strength behind
            // text that reads on it.
            Color wash = RowWash(strategy);
            // The three brushes are the bar, the washed background, and a text color MsRowLook
            // picks to read on that wash.
            row.SetStrategyColors(MsBrushes.Solid(strategy.Color),
                MsBrushes.Solid(wash), MsBrushes.Solid(MsRowLook.Text(strategy, wash)));
        }

        /// <summary>
        /// The rail buttons answer to these names.
        /// </summary>
        private void OnAction(string action)
        {
            // The use is recorded before the action runs, whether or not it succeeds.
            GuiEnvironment.RecordUseCase("Multi2.Rail." + action, _connectionMaster.SendManager);
            try
            {
                // Rail actions with names not listed in RunAction do nothing.
                RunAction(action);
            }
            catch (Exception ex)
            {
                // A toast instead of a dialog, and the app goes on.
                _view.ShowToast("Could not " + action + ": " + ex.Message);
            }
        }

        private void RunAction(string action)
        {
            switch (action)
            {
                case "strategies":
                    // Toggles against what is visible now, not against the saved wish, so a bank
                    // collapsed by width opens on the first press.
                    SetBankOpen(!_view.SidePanelVisible);
                    break;
                case "addstrategy":
                    // The rail's Add Strategy opens the card on its "windows" tab.
                    ShowAddCard("windows");
                    break;
                case "rename":
                    ShowNameCard();
                    break;
                case "configure":
                    ShowConfiguration();
                    break;
                case "symbolplus":
                    _view.ShowSymbolPlusPicker();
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
                    // Availability is checked again before the picker opens, with the current
                    // range preselected.
                    _view.HistoryAvailable = !_server.IsDemo;
                    _view.ShowHistoryPicker(_range);
                    break;
                case "collaborate":
                    CollaborateAll();
                    break;
                case "duplicate":
                    // Duplicates the whole window through the layout manager.
                    LayoutManager.Instance().Duplicate(this, false, "", "", "");
                    break;
                case "link":
                    string currentLink;
                    IReadOnlyList<LinkChannelChoice> choices;
                    // The base class builds the channel list and the current channel; the view
                    // only shows them.
                    BuildLinkChoices(out currentLink, out choices);
                    _view.ShowLinkPicker(currentLink, choices);
                    break;
                case "dock":
                    string current;
                    IReadOnlyList<DockMenuItem> items;
                    // The dock menu is built the same way and shown by the view.
                    BuildDockChoices(out current, out items);
                    _view.ShowDockPicker(current, items);
                    break;
                case "clear":
                    ClearAlerts();
                    break;
                case "saveas":
                    SaveAs();
                    break;
                case "savedefault":
                    SaveAsDefault();
                    break;
            }
        }

        private void OnLinkChosen(LinkChannelChoice choice)
        {
            GuiEnvironment.RecordUseCase("Multi2.Link", _connectionMaster.SendManager);
            ApplyLinkChoice(choice);
        }

        private void OnDockChosen(DockMenuItem item)
        {
            // The use case carries the dock action's own name.
            GuiEnvironment.RecordUseCase("Multi2.Dock." + item.Action, _connectionMaster.SendManager);
            try
            {
                // A failing dock step becomes a toast instead of an exception.
                ApplyDockChoice(item);
            }
            catch (Exception ex)
            {
                // A toast instead of a dialog, and the app goes on.
                _view.ShowToast("Could not dock: " + ex.Message);
            }
        }

        private void ClearAlerts()
        {
            // Clears rows, held rows and every strategy's count. The NoRepeat rules stay in place
            // with their minutes, but their memory is cleared, so the next alert of any symbol
            // passes them.
            _view.ClearRows();
            _speed.Clear();
            foreach (MsStrategy strategy in _strategies) strategy.AlertCount = 0;
            if (_noRepeat != null) _noRepeat.Clear();
            foreach (AlertNoRepeat repeat in _strategyRepeat.Values) repeat.Clear();
        }

        /// <summary>
        /// The window-wide NoRepeat rule; a new one is seeded with the rows
        /// already in the grid.
        /// </summary>
        private void ApplyNoRepeat(int? minutes)
        {
            // Null turns the window-wide rule off.
            if (!minutes.HasValue)
            {
                _noRepeat = null;
            }
            else
            {
                // A new rule replaces any old one rather than adjusting it.
                _noRepeat = new AlertNoRepeat(minutes.Value);
                foreach (AlertRowV2 row in _view.Rows)
                {
                    // Each row contributes its symbol and its alert time.
                    _noRepeat.Seed(row.Symbol, CommonAlertFields.GetTime(row.Source));
                }
            }
            // The view shows the minutes, or that the rule is off.
            _view.SetNoRepeatStatus(minutes);
        }

        private void ApplyStrategyRepeat(MsStrategy strategy)
        {
            // No minutes removes the strategy's rule, so Passes only checks the window-wide one
            // for it.
            if (!strategy.RepeatMinutes.HasValue)
            {
                _strategyRepeat.Remove(strategy.Id);
                return;
            }
            // The rule is rebuilt from scratch on every change, seeded only with rows owned by
            // this strategy.
            AlertNoRepeat repeat = new AlertNoRepeat(strategy.RepeatMinutes.Value);
            foreach (AlertRowV2 row in _view.Rows)
            {
                if (ReferenceEquals(row.Strategy, strategy))
                    repeat.Seed(row.Symbol, CommonAlertFields.GetTime(row.Source));
            }
            // Replaces any earlier rule for the same Id.
            _strategyRepeat[strategy.Id] = repeat;
        }

        /// <summary>
        /// Both rules, the strategy's own first.
        /// </summary>
        private bool Passes(MsStrategy strategy, RowData row)
        {
            // A row without a symbol is checked under the empty symbol.
            string symbol = CommonAlertFields.GetSymbol(row, "");
            DateTime? time = CommonAlertFields.GetTime(row);
            AlertNoRepeat own;
            // When the strategy's own rule rejects the row, the window-wide rule is not asked at
            // all.
            if (_strategyRepeat.TryGetValue(strategy.Id, out own) && !own.Accept(symbol, time)) return false;
            // With no window-wide rule, whatever the strategy's rule let through is kept.
            return _noRepeat == null || _noRepeat.Accept(symbol, time);
        }

        /// <summary>
        /// A sort turns the window-wide NoRepeat off; leaving a grouped
        /// arrangement restarts the strategies so every alert comes back.
        /// </summary>
        private void OnSortSpecChosen(AlertSortSpec spec)
        {
            // Handles the sort picker's choice; null means no arrangement.
            GuiEnvironment.RecordUseCase("Multi2.Sort", _connectionMaster.SendManager);
            // Any non-null sort switches the window-wide NoRepeat off; clearing the sort leaves it
            // as it was.
            if (spec != null) ApplyNoRepeat(null);
            AlertSortSpec previous = _view.SortSpec;
            // A restart is needed only when the previous arrangement grouped rows (anything but
            // KeepAll) and the new choice drops or changes that grouping. Going from KeepAll to
            // any grouping does not restart.
            bool restart = previous != null && previous.Grouping != SortGrouping.KeepAll &&
                (spec == null || spec.Grouping != previous.Grouping);
            // The new arrangement is in place before the restart, so the alerts that come back
            // land in it.
            _view.SetArrangement(spec);
            if (restart) RestartAll();
        }

        private GradientInfo OnCustomGradientRequested(ColumnInfo column, GradientInfo current)
        {
            // The chooser edits a copy; a blank answer means the column's
            // gradient comes off.
            GradientColorChooser chooser = new GradientColorChooser
            {
                GradientInfo = current != null ? current.DeepCopy() : new GradientInfo()
            };
            // The wrapper is modal and limited to this one column, and is disposed when done.
            using (TopListColorChooser wrapper = new TopListColorChooser(_connectionMaster, false))
            {
                wrapper.LimitToColumn(column);
                wrapper.GradientColorChooser = chooser;
                wrapper.ShowDialog(this);
                // OK with a non-empty gradient returns it; a cancel or an empty result returns
                // null.
                return wrapper.DialogResult == DialogResult.OK
                    && chooser.GradientInfo != null && !chooser.GradientInfo.Empty()
                    ? chooser.GradientInfo : null;
            }
        }

        private void OnRowActivated(AlertRowV2 row, bool doubleClick)
        {
            // A single click only sends the symbol when the integration option for single clicks
            // is on.
            if (!doubleClick && !GuiEnvironment.IntegrationSupportSingleClick) return;
            // Rows without a symbol send nothing.
            if (string.IsNullOrEmpty(row.Symbol)) return;
            GuiEnvironment.RecordExternalLinkingUseCase(row.Source, "Multi2", _connectionMaster.SendManager);
            // The symbol goes out on this window's link channel with the row's exchange and source
            // row.
            GuiEnvironment.sendSymbolToExternalConnector(
                row.Symbol, row.Exchange, null, this, row.Source, false, "", false, _linkChannel, GuiEnvironment.GetDockWindowID(this));
        }

        /// <summary>
        /// This window's alert actions.
        /// </summary>
        public AlertActions WindowActions { get { return _actions; } }

        private void ShowActionsCard()
        {
            // Pop-up actions are offered only while the window floats.
            _view.ShowActions(new ActionsCardRequest
                {
                    Current = _actions.Settings,
                    Owner = this,
                    Kind = AlertActionsFor.MultiStrategy,
                    WindowName = BaseWindowName,
                    CanPopUp = !IsDocked
                }, chosen =>
                {
                    GuiEnvironment.RecordUseCase("Multi2.Actions", _connectionMaster.SendManager);
                    // The chosen settings are adopted and the rail's actions indicator is
                    // refreshed.
                    _actions.Adopt(chosen);
                    ShowActionsState();
                });
        }

        private void ShowActionsState()
        {
            // The rail shows the actions' summary and whether any are lit.
            _view.SetActionsState(_actions.Summary, _actions.IsLit);
        }

        protected override void OnParentChanged(EventArgs e)
        {
            base.OnParentChanged(e);
            // Docking changes the parent, which changes what the actions may do. The guard covers
            // a parent change raised before _actions is assigned.
            if (_actions != null) ShowActionsState();
        }

        /// <summary>
        /// Saves this window alone to a file the user picks; the window's own
        /// name stays as it is.
        /// </summary>
        private void SaveAs()
        {
            // Saves only this window, through the layout manager.
            LayoutManager layout = LayoutManager.Instance();
            List<XmlNode> phrases = XmlHelper.Node(
                XmlHelper.Node(GuiEnvironment.XmlConfig, "MULTI_STRATEGY_WINDOW"), "PHRASES");
            using (SaveFileDialog dlg = new SaveFileDialog())
            {
                // The dialog opens in the layout directory when one is known.
                if (layout.Directory != null) dlg.InitialDirectory = layout.Directory;
                dlg.Filter = XmlHelper.PropertyForCulture(XmlHelper.Node(phrases, "WINDOW_FILTER"),
                    "TEXT", "Window files (*.WTI)|*.WTI");
                dlg.DefaultExt = "WTI";
                // Suggests the last saved file name, else the configured file prefix followed by
                // the window's name, quoted for the dialog.
                dlg.FileName = FileNameMethod.QuoteFileName(_fileNameSaved ?? (
                    XmlHelper.PropertyForCulture(XmlHelper.Node(phrases, "FILE_PREFIX"), "TEXT", "") + BaseWindowName));
                // Cancelling the dialog saves nothing.
                if (dlg.ShowDialog(this) != DialogResult.OK) return;
                try
                {
                    layout.SaveOne(this, dlg.FileName);
                    // Only the file name is kept, not its folder.
                    _fileNameSaved = System.IO.Path.GetFileName(dlg.FileName);
                    _view.ShowToast("Saved " + _fileNameSaved);
                }
                catch (Exception ex)
                {
                    // A failed write shows a warning and leaves the previous saved name in place.
                    MessageBox.Show(this, "The window could not be saved: " + ex.Message, "Save as",
                        MessageBoxButtons.OK, MessageBoxIcon.Warning);
                }
            }
        }

        private void SaveAsDefault()
        {
            LayoutManager layout = LayoutManager.Instance();
            // Without a layout directory, nothing is saved and nothing is shown.
            if (layout.Directory == null) return;
            try
            {
                // Overwrites the shared default file in the layout directory.
                layout.SaveOne(this, System.IO.Path.Combine(layout.Directory, DefaultFileName));
                _view.ShowToast("Saved as the default for new Multi-Strategy Windows v2");
            }
            catch (Exception ex)
            {
                MessageBox.Show(this, "The default could not be saved: " + ex.Message, "Save as default",
                    MessageBoxButtons.OK, MessageBoxIcon.Warning);
            }
        }

        /// <summary>
        /// Whether any strategy runs on a private symbol list, which cannot
        /// be shared.
        /// </summary>
        public bool StrategyContainsPrivateList()
        {
            // The lists are null when there is no symbol-list cache manager; the check is then
            // made without them.
            List<SymbolListsCacheManager.SymbolListInfo> lists =
                GuiEnvironment.GetSymbolListsCacheManager(_connectionMaster)?.GetSymbolLists();
            // True as soon as one strategy's configuration uses a private list.
            return _strategies.Any(s => HandlesStrategyUtils.StrategyConfigContainsPrivateList(s.Config, lists));
        }

        public override WindowIconCache WindowIconCache { get { return MultiIcon; } }

        /// <summary>
        /// Writes every setting a restore reads back. Optional values are left out when they are at
        /// their defaults, and Restore supplies those same defaults.
        /// </summary>
        public override void SaveLayout(XmlNode parent)
        {
            // Writes the common window data under FORM_TYPE, so the restore rule registered in
            // RegisterLayout finds this node.
            XmlNode node = LayoutManager.SaveBase(parent, this, FORM_TYPE, ActualSize, null);
            // The connection is saved by name; restore looks it up again by that name.
            XmlHelper.SetProperty(node, "CONNECTION", GuiEnvironment.ConnectionName(_connectionMaster));
            // An unnamed window saves no WINDOW_NAME and comes back with the default title.
            if (_requestedName != null)
                XmlHelper.SetProperty(node, "WINDOW_NAME", _requestedName);
            // The codes are converted into a column configuration string, which Restore turns back
            // into codes.
            XmlHelper.SetProperty(node, "COLUMN_CONFIG", MsStrategyConfig.ColumnsFromCodes(_columnCodes));
            XmlHelper.SetProperty(node, "ROW_STYLE", _rowStyle.ToString());
            // ROW_MUTE is left out when Off, and Restore defaults to Off.
            if (_rowMute != MsMute.Off) XmlHelper.SetProperty(node, "ROW_MUTE", _rowMute.ToString());
            XmlHelper.SetProperty(node, "BANK_OPEN", _bankWanted.ToString());
            // The bank's width is stored as a whole number.
            XmlHelper.SetProperty(node, "BANK_WIDTH", (int)_bank.Width);
            // The strategies themselves, in bank order.
            MsLayout.Save(node, _strategies);
            // The rail's pin: open, or the strip collapsed.
            XmlHelper.SetProperty(node, "RAIL_PINNED", (_view.RailPin == AlertRailPin.Open).ToString());
            // Two flags together describe three states: open, collapsed, or neither.
            XmlHelper.SetProperty(node, "RAIL_PIN_COLLAPSED", (_view.RailPin == AlertRailPin.Collapsed).ToString());
            // An edge or display setting with no saved form is left out.
            string edge = AlertRailEdges.ToSaved(_view.RailEdge);
            if (edge != null) XmlHelper.SetProperty(node, "RAIL_EDGE", edge);
            string display = AlertRailDisplays.ToSaved(_view.RailDisplay);
            if (display != null) XmlHelper.SetProperty(node, "RAIL_DISPLAY", display);
            if (_view.OwnThemeName != null) XmlHelper.SetProperty(node, "OWN_THEME", _view.OwnThemeName);
            if (_view.OwnAccentName != null) XmlHelper.SetProperty(node, "OWN_ACCENT", _view.OwnAccentName);
            XmlHelper.SetProperty(node, "LINK_CHANNEL", _linkChannel);
            _view.ColorSettings.Save(node);
            _view.SymbolPlus.Save(node);
            _actions.Save(node);
            // NO_REPEAT_MINUTES is written only while the rule is on; Restore treats a missing
            // value as off.
            if (_noRepeat != null) XmlHelper.SetProperty(node, "NO_REPEAT_MINUTES", _noRepeat.Minutes.ToString());
            _speed.Settings.Save(node);
            AlertSavedColumnWidths.Save(node, _view.ColumnWidths);
            // Sort column, direction and grouping are saved only when an arrangement is set.
            AlertSortSpec sort = _view.SortSpec;
            if (sort != null)
            {
                XmlHelper.SetProperty(node, "SORT_COLUMN", sort.ColumnCode);
                XmlHelper.SetProperty(node, "SORT_DESCENDING", sort.Descending.ToString());
                XmlHelper.SetProperty(node, "SORT_GROUPING", sort.Grouping.ToString());
            }
        }

        /// <summary>Saves this window in the classic Multi-Strategy Window's format.</summary>
        public void SaveClassicLayout(XmlNode parent)
        {
            // Writes the classic window's node type, so a classic window can load this layout.
            XmlNode node = LayoutManager.SaveBase(parent, this, "MULTI_STRATEGY_WINDOW", ActualSize, null);
            // The classic format takes the connection name, window name, columns, strategies and
            // window-wide NoRepeat minutes (null when off).
            ClassicLayout.FillMultiStrategy(node,
                GuiEnvironment.ConnectionName(_connectionMaster), _requestedName,
                MsStrategyConfig.ColumnsFromCodes(_columnCodes), _strategies, _noRepeat?.Minutes);
            // Alert actions use the same saved form in both formats.
            _actions.Save(node);
            ClassicLayout.FillSpeed(node, _speed.Settings);
            ClassicLayout.FillColumnWidths(node, _view.ColumnWidths);
        }

        public void Restore(XmlNode description, bool ignorePosition, bool cascadePosition, bool dockPanelMode = false, string mainDockPanelName = "", string mainDockPanelTitle = "", string dockPanelID = "")
        {
            // Position, size and docking come first, from the common base data.
            LayoutManager.RestoreBase(description, this, ignorePosition, cascadePosition, null, false, dockPanelMode, mainDockPanelName, mainDockPanelTitle, dockPanelID);
            // The pin is rebuilt from the two saved flags.
            _view.RailPin = AlertRailState.PinFromSaved(
                XmlHelper.Property(description, "RAIL_PINNED", (string)null),
                XmlHelper.Property(description, "RAIL_PIN_COLLAPSED", (string)null));
            _view.RailEdge = AlertRailEdges.FromSaved(XmlHelper.Property(description, "RAIL_EDGE", (string)null));
            _view.RailDisplay = AlertRailDisplays.FromSaved(XmlHelper.Property(description, "RAIL_DISPLAY", (string)null));
            _view.SetOwnTheme(
                XmlHelper.Property(description, "OWN_THEME", (string)null),
                XmlHelper.Property(description, "OWN_ACCENT", (string)null));
            // The link channel is read back by the base class.
            RestoreLinkChannel(description);
            _view.ColorSettings = AlertColorSettings.Load(description);
            _view.SymbolPlus = SymbolPlusSettings.Load(description);
            _actions.Load(description);
            // The rail's actions indicator follows the loaded actions.
            ShowActionsState();
            // -1 stands for absent, so a saved 0 or more turns the window-wide rule on.
            int noRepeat = XmlHelper.Property(description, "NO_REPEAT_MINUTES", -1);
            if (noRepeat >= 0) ApplyNoRepeat(noRepeat);
            AlertSpeedSettings speed = AlertSpeedSettings.Load(description);
            // Only a paced speed is applied; anything else leaves the driver as it started.
            if (speed.IsPaced) _speed.Apply(speed);
            _view.SetColumnWidths(AlertSavedColumnWidths.Load(description));
            string sortColumn = XmlHelper.Property(description, "SORT_COLUMN", (string)null);
            if (!string.IsNullOrEmpty(sortColumn))
            {
                SortGrouping grouping;
                // A grouping that does not parse falls back to KeepAll.
                if (!Enum.TryParse(XmlHelper.Property(description, "SORT_GROUPING", "KeepAll"), out grouping))
                    grouping = SortGrouping.KeepAll;
                // Descending is the default when SORT_DESCENDING is missing.
                _view.SetArrangement(new AlertSortSpec(sortColumn,
                    XmlHelper.Property(description, "SORT_DESCENDING", true), grouping));
            }
            // Goes through the setter, so the name is trimmed and a blank one means the default
            // title.
            RequestedWindowName = XmlHelper.Property(description, "WINDOW_NAME", (string)null);
            string rowStyle = XmlHelper.Property(description, "ROW_STYLE", MsRowStyle.WholeRow.ToString());
            // A saved "BarAndTint" is read as WholeRow.
            if (rowStyle == "BarAndTint") rowStyle = MsRowStyle.WholeRow.ToString();
            MsRowStyle style;
            // A style that does not parse leaves the current style in place.
            if (Enum.TryParse(rowStyle, out style))
            {
                _rowStyle = style;
                // The bank carries the choice as data, one binding per card.
                _bank.RowStyle = style;
            }
            MsMute mute;
            // A missing or unparsable mute leaves the current value, which starts as Off.
            if (Enum.TryParse(XmlHelper.Property(description, "ROW_MUTE", MsMute.Off.ToString()), out mute)) _rowMute = mute;
            // The current bank width is the default when none was saved.
            double bankWidth = XmlHelper.Property(description, "BANK_WIDTH", (int)_bank.Width);
            // Clamped between 220 and 520, so a saved 600 comes back as 520 and 100 as 220.
            _bank.Width = Math.Max(220, Math.Min(520, bankWidth));
            // Loaded now because the bank's open state depends on how many strategies there are.
            List<MsStrategy> restored = MsLayout.Load(description);
            // A layout with strategies opens its list, one the person closed
            // stays closed, and one with none has nothing to show.
            SetBankOpen(MsBankFit.OpensOnRestore(
                XmlHelper.Property(description, "BANK_OPEN", true), restored.Count), false);
            // Taken before any row exists; the connections start once, after
            // the strategies are in.
            List<string> columns = AlertConfigColumns.ShowCodes(
                XmlHelper.Property(description, "COLUMN_CONFIG", "")).ToList();
            // An empty saved column list leaves the default codes in place and _columnsChosen
            // false, so the first strategies added later can still bring their own columns.
            if (columns.Count > 0)
            {
                _columnCodes = columns;
                _columnsChosen = true;
                // The bank's strategy-column toggle follows the restored codes.
                _bank.StrategyColumnShown = columns.Contains("StrategyName");
            }
            // The strategies go in unstarted, then StartAll starts them once, either live or over
            // a restored range.
            AddStrategies(restored, start: false);
            StartAll();
        }

        /// <summary>
        /// Registers the rule that restores this window from a layout.
        /// </summary>
        public static void RegisterLayout()
        {
            // Registers a restore callback under FORM_TYPE that builds a window for the saved
            // connection and restores it.
            LayoutManager.Instance().AddRestoreRule(FORM_TYPE,
                delegate(XmlNode description, bool ignorePosition, bool cascadePosition,
                    bool dockPanelMode, string mainDockPanelName, string mainDockPanelTitle, string dockPanelID)
                {
                    // A saved connection that cannot be found means the window is not recreated.
                    IConnectionMaster connection = GuiEnvironment.FindConnectionMaster(XmlHelper.Property(description, "CONNECTION", ""));
                    if (connection == null) return;
                    MultiStrategyWindowV2 window = new MultiStrategyWindowV2(connection);
                    window.Restore(description, ignorePosition, cascadePosition, dockPanelMode, mainDockPanelName, mainDockPanelTitle, dockPanelID);
                    // The global flag is consumed here, and the window takes the opening position
                    // in place of its saved one.
                    if (GuiEnvironment.CLICKED_MAIN_FORM_MENU)
                    {
                        GuiEnvironment.CLICKED_MAIN_FORM_MENU = false;
                        GuiEnvironment.SetWindowOpeningPosition(window);
                    }
                });
        }

        // -----------------------------------------------------------------
        // The server: columns, strategy requests, and the alerts.
        // -----------------------------------------------------------------

        /// <summary>The columns as the connection wants them, Strategy Name left out.</summary>
        private string ServerColumnsString
        {
            // MsColumnRules builds the string from the codes without "StrategyName", since the
            // server has no such column.
            get { return MsColumnRules.ForServer(_columnCodes); }
        }

        /// <summary>
        /// One strategy's request: the columns, plus a Show for every
        /// Symbol+ column the request is still missing.
        /// </summary>
        private string RequestConfig(MsStrategy strategy)
        {
            // Puts the window's column string into the strategy's own configuration.
            string config = MsStrategyConfig.WithColumns(strategy.Config, ServerColumnsString);
            // Any Symbol+ code the request does not already show is added as a Show, so those
            // columns come back from the server.
            return AlertConfigColumns.AddShows(config, AlertConfigColumns.MissingSymbolPlusCodes(config));
        }

        /// <summary>
        /// The server's columns, narrowed to what the user has chosen.
        /// </summary>
        private IList<ColumnInfo> VisibleColumns(IList<ColumnInfo> all)
        {
            // Narrows the server's columns to the chosen codes, with the Symbol+ codes the server
            // string lacks passed along.
            return MsColumnRules.Shown(all, _columnCodes, AlertConfigColumns.MissingSymbolPlusCodes(ServerColumnsString));
        }

        /// <summary>
        /// Runs the action at once on the UI thread, or queues it there from any other thread;
        /// after close or dispose the action is dropped.
        /// </summary>
        private void OnUi(Action action)
        {
            if (_closed || IsDisposed) return;
            if (!InvokeRequired) action();
            else
            {
                // BeginInvoke throws when the handle is gone; the action is then dropped.
                try { BeginInvoke(action); }
                catch (InvalidOperationException) { /* the window is closing */ }
            }
        }

        private void StartAll()
        {
            // With a range set, the history reads replace the live feeds.
            if (_range != null) { StartHistory(_range); return; }
            // StartFeed skips strategies that are off or have no configuration.
            foreach (MsStrategy strategy in _strategies) StartFeed(strategy);
            UpdateLiveStatus();
        }

        /// <summary>
        /// Clears the alerts and starts every strategy again, live or over
        /// the chosen history range.
        /// </summary>
        private void RestartAll()
        {
            // Feeds are stopped but stay in _feeds, so StartFeed restarts the same objects with
            // their handlers already attached.
            foreach (MsFeed feed in _feeds.Values) feed.Stop();
            // Early batches are cleared so nothing from before the restart reaches the grid.
            _earlyLive.Clear();
            _earlyPast.Clear();
            // Rows, held rows, counts and NoRepeat memory are cleared before anything starts
            // again.
            ClearAlerts();
            if (_range != null) { StartHistory(_range); return; }
            foreach (MsStrategy strategy in _strategies) StartFeed(strategy);
            UpdateLiveStatus();
        }

        void ICanRefreshNow.RefreshNow()
        {
            // Refresh does nothing once the window is closed or on a demo connection.
            if (_closed || _server.IsDemo) return;
            RestartAll();
        }

        private void StartFeed(MsStrategy strategy)
        {
            // Guards apply to every caller: nothing starts after close, for a disabled strategy,
            // or for an empty configuration.
            if (_closed || !strategy.Enabled || string.IsNullOrWhiteSpace(strategy.Config)) return;
            MsFeed feed;
            // A feed is created once per strategy Id and its three handlers are attached once;
            // later calls only restart it.
            if (!_feeds.TryGetValue(strategy.Id, out feed))
            {
                feed = new MsFeed(_server, strategy);
                feed.Data += OnFeedData;
                feed.Described += OnFeedDescribed;
                feed.PastAlert += OnFeedPastAlert;
                _feeds[strategy.Id] = feed;
            }
            strategy.Status = "Connecting";
            // The request carries the current columns and Symbol+ shows.
            feed.Start(RequestConfig(strategy), true);
            UpdateLiveStatus();
        }

        private void StopFeed(MsStrategy strategy)
        {
            MsFeed feed;
            // A strategy without a feed has nothing to stop.
            if (!_feeds.TryGetValue(strategy.Id, out feed)) return;
            feed.Stop();
            feed.Data -= OnFeedData;
            feed.Described -= OnFeedDescribed;
            feed.PastAlert -= OnFeedPastAlert;
            // After the feed leaves the map, a later StartFeed builds a fresh one.
            _feeds.Remove(strategy.Id);
            // What was still waiting for the columns goes with it.
            _earlyLive.RemoveAll(pair => ReferenceEquals(pair.Key, feed));
            _earlyPast.RemoveAll(pair => ReferenceEquals(pair.Key, feed));
            UpdateLiveStatus();
        }

        /// <summary>
        /// The caption's status while live: the strategies' state, or the
        /// speed while it paces the alerts.
        /// </summary>
        private void UpdateLiveStatus()
        {
            // In history mode the history state owns the caption, so nothing is written here.
            if (_closed || _range != null) return;
            // MsStatusText.Live gets the strategy count, the enabled count, and whether columns
            // have arrived.
            string status = MsStatusText.Live(
                _strategies.Count, _strategies.Count(s => s.Enabled), _serverColumns != null);
            // Only a plain "Live" gives way to the pace description, so other states still show
            // while alerts are paced.
            if (status == "Live" && _speed != null && _speed.Settings.IsPaced) status = _speed.Settings.Describe();
            _view.SetStatus(status);
        }

        private void OnFeedDescribed(MsFeed feed, StreamingAlerts source)
        {
            // The work runs on the UI thread.
            OnUi(() =>
            {
                // A description from an earlier stream of the same feed no longer matches its
                // current stream and is ignored.
                if (!ReferenceEquals(feed.Streaming, source)) return;
                // The server's name for the strategy, when it sends one.
                if (!string.IsNullOrWhiteSpace(source.WindowName)) feed.Strategy.ServerName = source.WindowName;
                // Any description marks the strategy live.
                feed.Strategy.Status = "Live";
                // Each description offers its columns; AdoptColumns only rebuilds when they
                // differ.
                AdoptColumns(source.Columns);
                UpdateLiveStatus();
            });
        }

        /// <summary>
        /// The columns a strategy brings; every existing row is formatted
        /// again whenever they change, and the rows waiting for them go in.
        /// </summary>
        private void AdoptColumns(IList<ColumnInfo> all)
        {
            // A description without columns changes nothing.
            if (all == null) return;
            IList<ColumnInfo> visible = VisibleColumns(all);
            // Columns are rebuilt on the first description or when the narrowed list differs; for
            // example a second strategy with the same columns causes no rebuild.
            if (_serverColumns == null || !ColumnInfo.Equal(_serverColumns, visible))
            {
                _serverColumns = visible;
                ComposeAndApplyColumns();
            }
            // Held batches are flushed even when the columns did not change.
            FlushEarly();
        }

        private void ComposeAndApplyColumns()
        {
            // Nothing is shown until the server's columns are known.
            if (_serverColumns == null) return;
            // A copy, so appending the strategy column does not change _serverColumns.
            List<ColumnInfo> columns = _serverColumns.ToList();
            // The strategy column goes on the end; the column order puts it
            // where the user dragged it.
            if (_columnCodes.Contains("StrategyName")) columns.Add(_strategyColumn);
            // From here on, incoming rows can be built instead of held.
            _shownColumns = columns;
            // The order is set before the columns, so they come out in the user's order.
            _view.SetColumnOrder(_columnCodes);
            _view.SetColumns(columns);
            // Every existing row's cells are rebuilt, since cell positions follow the column list.
            foreach (AlertRowV2 row in _view.Rows)
                row.SetCells(BuildCells(row.Source, row.Strategy as MsStrategy));
        }

        private void OnColumnOrderChanged(IList<string> order)
        {
            // The order of the codes is the order of the columns.
            _columnCodes = order.ToList();
            // Marks the columns as chosen, so a later add to an empty window keeps this order. No
            // restart follows; a reorder only changes the display.
            _columnsChosen = true;
        }

        /// <summary>
        /// Adds every batch that waited for columns, past alerts first and live ones after.
        /// </summary>
        private void FlushEarly()
        {
            if (_shownColumns == null) return;
            // Snapshots are taken and the lists cleared before adding, so anything that arrives
            // while these rows are added is not lost or added twice.
            List<KeyValuePair<MsFeed, List<RowData>>> past = _earlyPast.ToList();
            List<KeyValuePair<MsFeed, List<RowData>>> live = _earlyLive.ToList();
            _earlyPast.Clear();
            _earlyLive.Clear();
            foreach (KeyValuePair<MsFeed, List<RowData>> pair in past)
                AddRows(pair.Key.Strategy, pair.Value, live: false);
            foreach (KeyValuePair<MsFeed, List<RowData>> pair in live)
                AddRows(pair.Key.Strategy, pair.Value, live: true);
        }

        /// <summary>
        /// A live batch off the wire; it counts toward the strategy and the
        /// alert actions, and the pacing and NoRepeat apply.
        /// </summary>
        private void OnFeedData(MsFeed feed, List<RowData> data)
        {
            OnUi(() =>
            {
                // Batches from a stopped feed, or any batch while a range is shown, are dropped.
                if (!feed.Running || _range != null) return;
                // Row data extensions see every live batch.
                if (GuiEnvironment.RowDataExtensions != null)
                    foreach (IRowDataExtension extension in GuiEnvironment.RowDataExtensions)
                        extension.HandleRowData(this, feed.Streaming?.WindowName, _serverColumns, data);
                // With no columns yet the batch is parked with its feed.
                if (_shownColumns == null) { _earlyLive.Add(new KeyValuePair<MsFeed, List<RowData>>(feed, data)); return; }
                AddRows(feed.Strategy, data, live: true);
            });
        }

        /// <summary>
        /// Past alerts from a live feed. Unlike live batches there is no Running check, and
        /// extensions do not see them.
        /// </summary>
        private void OnFeedPastAlert(MsFeed feed, List<RowData> data)
        {
            OnUi(() =>
            {
                // Past alerts are dropped while a range is shown.
                if (_range != null) return;
                if (_shownColumns == null) { _earlyPast.Add(new KeyValuePair<MsFeed, List<RowData>>(feed, data)); return; }
                AddRows(feed.Strategy, data, live: false);
            });
        }

        private void AddRows(MsStrategy strategy, List<RowData> data, bool live)
        {
            // Rows of strategies no longer here, or turned off, are dropped.
            if (!_strategies.Contains(strategy) || !strategy.Enabled) return;
            // NoRepeat is applied before pacing, so the driver only holds rows that passed.
            List<RowData> kept = data.Where(row => Passes(strategy, row)).ToList();
            if (kept.Count == 0) return;
            // The speed holds the rows that already passed NoRepeat.
            if (live && _speed.IsPaced &&
                _speed.TryHold(kept.Select(row => new MsQueued(strategy, row)).ToList())) return;
            // Only live rows count toward a strategy's alert count; past alerts do not.
            if (live) strategy.AlertCount += kept.Count;
            // The live flag tells the view whether these are new alerts, which fires
            // LiveAlertsAdded and so the alert actions.
            _view.AddRows(kept.Select(row => BuildRow(strategy, row)).ToList(), live: live);
        }

        /// <summary>
        /// The speed driver's drain: what it held, minus rows of strategies
        /// removed or turned off since.
        /// </summary>
        private void ShowPacedAlerts(List<MsQueued> items, bool announce)
        {
            // Paced releases pass along the driver's announce flag.
            List<AlertRowV2> rows = RowsLetIn(items);
            if (rows.Count > 0) _view.AddRows(rows, announce);
        }

        /// <summary>
        /// Everything the speed still held, shown at once.
        /// </summary>
        private void ShowAlertsAtOnce(List<MsQueued> items)
        {
            List<AlertRowV2> rows = RowsLetIn(items);
            // The view adds the whole remainder in one go.
            if (rows.Count > 0) _view.AddRowsAtOnce(rows);
        }

        /// <summary>
        /// Builds rows for released items, skipping strategies removed or turned off since, and
        /// adds each strategy's share to its count.
        /// </summary>
        private List<AlertRowV2> RowsLetIn(List<MsQueued> items)
        {
            List<AlertRowV2> rows = new List<AlertRowV2>(items.Count);
            // Without columns nothing can be built, so the items are dropped and no counts change.
            if (_shownColumns == null) return rows;
            // Counts are totaled per strategy first, so each AlertCount changes once per release;
            // for example 5 rows from two strategies give +3 and +2.
            Dictionary<MsStrategy, int> counts = new Dictionary<MsStrategy, int>();
            foreach (MsQueued queued in items)
            {
                if (!_strategies.Contains(queued.Strategy) || !queued.Strategy.Enabled) continue;
                rows.Add(BuildRow(queued.Strategy, queued.Data));
                int count;
                counts.TryGetValue(queued.Strategy, out count);
                counts[queued.Strategy] = count + 1;
            }
            foreach (KeyValuePair<MsStrategy, int> pair in counts)
                pair.Key.AlertCount += pair.Value;
            return rows;
        }

        private AlertRowV2 BuildRow(MsStrategy strategy, RowData data)
        {
            // The alert type drives the icon, name and direction; a row with none gets an empty
            // name and the default direction.
            string alertType = CommonAlertFields.GetAlertType(data, "");
            AlertRowV2 row = new AlertRowV2
            {
                Cells = BuildCells(data, strategy),
                Source = data,
                Icon = _icons.Get(alertType),
                AlertName = string.IsNullOrEmpty(alertType) ? "" : _generalInfo.GetAlertName(alertType),
                Symbol = CommonAlertFields.GetSymbol(data, ""),
                Direction = string.IsNullOrEmpty(alertType) ? default(AlertColorType) : _generalInfo.GetAlertColor(alertType),
                Exchange = CommonAlertFields.GetExchange(data, ""),
                Strategy = strategy
            };
            // The colors are applied as the row is built, so new rows follow the current style and
            // mute.
            ApplyRowColors(row);
            return row;
        }

        /// <summary>
        /// One cell per column: the strategy's name for the strategy column,
        /// the standard formatter for everything else.
        /// </summary>
        private string[] BuildCells(RowData data, MsStrategy strategy)
        {
            // Needs _shownColumns set; every caller checks it or runs only after the columns
            // exist.
            IList<ColumnInfo> columns = _shownColumns;
            string[] cells = new string[columns.Count];
            for (int i = 0; i < cells.Length; i++)
            {
                // The strategy column shows the strategy's name, or empty text when the row has no
                // strategy; every other column goes through the shared formatter.
                cells[i] = columns[i].InternalCode == "StrategyName"
                    ? (strategy?.Name ?? "")
                    : _formatter.Format(columns[i], data);
            }
            return cells;
        }

        /// <summary>The cells that read a strategy's own display name.</summary>
        private void RefreshStrategyCells(MsStrategy strategy)
        {
            // Nothing to refresh before the columns exist or while the strategy column is hidden.
            if (_shownColumns == null || !_columnCodes.Contains("StrategyName")) return;
            foreach (AlertRowV2 row in _view.Rows)
            {
                // Only this strategy's rows are rebuilt.
                if (ReferenceEquals(row.Strategy, strategy)) row.SetCells(BuildCells(row.Source, strategy));
            }
        }

        // -----------------------------------------------------------------
        // Columns.
        // -----------------------------------------------------------------

        /// <summary>
        /// The columns for every strategy, chosen in the configuration
        /// window; a new choice restarts them all.
        /// </summary>
        public void ShowConfiguration()
        {
            // Opens the configuration window on columns only. The initial request is a fixed base
            // string with the current server columns appended, so the dialog opens with today's
            // columns.
            ModernConfigWindowWrapper wrapper = new ModernConfigWindowWrapper(
                CyleNia.ZenbeLio.Configuration.ConfigurationType.ALERT, _connectionMaster)
            {
                InitialConfig = "O=8000000000000000000000000_41D_0&WN=My+Alerts" + ServerColumnsString,
                OnlyShowColumns = true,
                Palette = ModernThemeService.OwnPalette(_view.Resources),
                Accent = ModernThemeService.OwnAccent(_view.Resources)
            };
            wrapper.ShowIt();
            // Cancelling changes nothing.
            if (wrapper.Canceled) return;
            // AfterDialog merges the dialog's shown codes into the current list and returns null
            // when no column is left.
            List<string> columns = MsColumnRules.AfterDialog(
                _columnCodes, AlertConfigColumns.ShowCodes(wrapper.Strategy.GetColumnConfig()));
            if (columns == null) { _view.ShowToast("Choose at least one column."); return; }
            _columnCodes = columns;
            _columnsChosen = true;
            // Both column lists are reset so the next description rebuilds them, and rows arriving
            // until then are held.
            _serverColumns = null;
            _shownColumns = null;
            // Every strategy is restarted so the server sends the new columns.
            RestartAll();
        }

        /// <summary>
        /// Takes the columns of the first strategies added to an empty window.
        /// </summary>
        private void AdoptColumnString(string columns)
        {
            // Codes that come out empty leave the current columns alone.
            List<string> codes = MsColumnRules.Adopted(columns);
            if (codes.Count == 0) return;
            _columnCodes = codes;
            _columnsChosen = true;
            // Adopted columns always show the strategy column, so the bank's toggle is set to
            // match.
            _bank.StrategyColumnShown = true;
        }

        // -----------------------------------------------------------------
        // History: a range of dates instead of live alerts.
        // -----------------------------------------------------------------

        private void OnHistoryRangeChosen(AlertHistoryRange range)
        {
            GuiEnvironment.RecordUseCase("Multi2.History", _connectionMaster.SendManager);
            // A null range means going back to live.
            if (range == null) { GoLive(); return; }
            StartHistory(range);
        }

        /// <summary>
        /// Back to live: the history reads stop and the live feeds start again.
        /// </summary>
        private void GoLive()
        {
            // The reads stop and the range is cleared before the restart, so RestartAll takes the
            // live path.
            StopHistory();
            _range = null;
            _view.SetHistoryState(null, null, false);
            UpdateEmptyText();
            // Rows from the range are cleared and every feed starts again.
            RestartAll();
        }

        /// <summary>
        /// One history read per enabled strategy, each with its share of the
        /// alerts; the live feeds stop while the range is shown.
        /// </summary>
        private void StartHistory(AlertHistoryRange range)
        {
            // Any earlier range's reads and batching are torn down first.
            StopHistory();
            // Feeds are stopped but kept, so going live again reuses them.
            foreach (MsFeed feed in _feeds.Values.ToList()) feed.Stop();
            _earlyLive.Clear();
            _earlyPast.Clear();
            // The grid and the speed driver start the range empty.
            _view.ClearRows();
            _speed.Clear();
            _range = range;
            _historyMoreAvailable = false;
            // Only enabled strategies get a read.
            List<MsStrategy> enabled = _strategies.Where(s => s.Enabled).ToList();
            if (enabled.Count == 0)
            {
                // With every strategy off, the range shows a note and no read is opened.
                _view.SetHistoryState(range.Label, "Every strategy is off", false);
                return;
            }
            _view.SetHistoryState(range.Label, "Loading…", false);
            // The row budget is split by the number of enabled strategies, one share per read.
            int share = MsStatusText.HistoryShare(enabled.Count);
            // Started only once every read exists, so a status that lands
            // before the last one is made sees the right count of them.
            foreach (MsStrategy strategy in enabled)
            {
                strategy.Status = "History";
                HistoryRequest request;
                request.Config = RequestConfig(strategy);
                request.StartTime = range.Start;
                request.EndTime = range.End;
                request.MaxCount = share;
                // A strategy whose read could not be opened keeps the "History" status but has no
                // read.
                History history = _server.OpenHistory(request);
                if (history == null) continue;
                _histories[strategy.Id] = history;
                _historyOwner[history] = strategy;
                history.HistoryData += OnHistoryData;
                history.HistoryStatus += OnHistoryStatus;
            }
            // The reads start from a copy of the map, after all of them are registered.
            foreach (History history in _histories.Values.ToList()) history.Start();
        }

        private void StopHistory()
        {
            // Handlers are detached before each read stops, so a stopped read's late events do not
            // arrive here.
            foreach (History history in _histories.Values)
            {
                history.HistoryData -= OnHistoryData;
                history.HistoryStatus -= OnHistoryStatus;
                history.Stop();
            }
            _histories.Clear();
            _historyOwner.Clear();
            _historyFinished.Clear();
            _historyRows.Clear();
            _historyEarly.Clear();
            // The batch timer is stopped and disposed; the next history batch creates a new one.
            if (_historyTimer != null) { _historyTimer.Stop(); _historyTimer.Dispose(); _historyTimer = null; }
        }

        private void OnHistoryData(List<RowData> data, History source)
        {
            OnUi(() =>
            {
                MsStrategy strategy;
                // Batches from reads not owned by the current range, and empty batches, are
                // ignored.
                if (!_historyOwner.TryGetValue(source, out strategy) || data == null || data.Count == 0) return;
                // Batches are held until a read's status brings columns.
                if (_shownColumns == null) { _historyEarly.Add(new KeyValuePair<History, List<RowData>>(source, data)); return; }
                AddHistoryRows(strategy, data);
            });
        }

        private void OnHistoryStatus(History source)
        {
            OnUi(() =>
            {
                MsStrategy strategy;
                if (!_historyOwner.TryGetValue(source, out strategy)) return;
                // The first status with columns sets them for the whole range, without the
                // equality check live mode uses.
                if (_shownColumns == null && source.Columns != null)
                {
                    AdoptHistoryColumns(source.Columns);
                    List<KeyValuePair<History, List<RowData>>> early = _historyEarly.ToList();
                    _historyEarly.Clear();
                    foreach (KeyValuePair<History, List<RowData>> pair in early)
                    {
                        MsStrategy owner;
                        // Held batches are added for reads that still belong to the range.
                        if (_historyOwner.TryGetValue(pair.Key, out owner)) AddHistoryRows(owner, pair.Value);
                    }
                }
                // The server's name for the strategy, when it sends one.
                if (!string.IsNullOrWhiteSpace(source.WindowName)) strategy.ServerName = source.WindowName;
                // Both Done and MoreAvailable count the read as finished; MoreAvailable also
                // enables Load More once every read is finished.
                if (source.HistoryDisposition == HistoryDisposition.Done)
                {
                    _historyFinished.Add(source);
                }
                else if (source.HistoryDisposition == HistoryDisposition.MoreAvailable)
                {
                    _historyFinished.Add(source);
                    _historyMoreAvailable = true;
                }
                // Progress is refreshed after every status.
                ShowHistoryProgress();
            });
        }

        private void AdoptHistoryColumns(IList<ColumnInfo> all)
        {
            IList<ColumnInfo> visible = VisibleColumns(all);
            _serverColumns = visible;
            ComposeAndApplyColumns();
        }

        /// <summary>
        /// The reads land while the rest are still scanning, and the grid is
        /// sorted on every set; batching a moment of adds keeps it responsive.
        /// </summary>
        private void AddHistoryRows(MsStrategy strategy, List<RowData> data)
        {
            // Rows are built now with the current columns, but only reach the grid when the timer
            // fires.
            _historyRows.AddRange(data.Select(row => BuildRow(strategy, row)));
            // The count is recomputed from all history rows of this strategy, not added to.
            strategy.AlertCount = _historyRows.Count(r => ReferenceEquals(r.Strategy, strategy));
            if (_historyTimer == null)
            {
                // The timer is created lazily with a 250 ms interval.
                _historyTimer = new System.Windows.Forms.Timer { Interval = 250 };
                // The timer stops itself on each tick, so it fires once per burst.
                _historyTimer.Tick += (s, e) => { _historyTimer.Stop(); ShowHistoryRows(); };
            }
            // A running timer is not restarted, so batches at 0, 100 and 200 ms are shown together
            // at about 250 ms.
            if (!_historyTimer.Enabled) _historyTimer.Start();
        }

        private void ShowHistoryRows()
        {
            // A tick after going live shows nothing.
            if (_range == null) return;
            // Newest first; rows without a time sort as the minimum date and end up last.
            List<AlertRowV2> rows = _historyRows
                .OrderByDescending(r => CommonAlertFields.GetTime(r.Source, DateTime.MinValue))
                .ToList();
            // SetRows replaces the grid's contents with the full sorted list on each tick.
            _view.SetRows(rows);
            ShowHistoryProgress();
        }

        private void ShowHistoryProgress()
        {
            if (_range == null) return;
            // Progress is built from the number of reads, how many have finished, the rows so far,
            // and whether more is available.
            string status = MsStatusText.HistoryProgress(
                _histories.Count, _historyFinished.Count, _historyRows.Count, _historyMoreAvailable);
            // Load More is offered only when every read has finished and at least one stopped with
            // more.
            _view.SetHistoryState(_range.Label, status,
                _historyMoreAvailable && _historyFinished.Count >= _histories.Count);
        }

        /// <summary>
        /// Continues every read that stopped with more to give; the others
        /// count as finished.
        /// </summary>
        private void LoadMoreHistory()
        {
            if (_range == null) return;
            // Only reads that stopped with more and can start again are continued.
            List<History> more = _histories.Values
                .Where(h => h.HistoryDisposition == HistoryDisposition.MoreAvailable && h.CanStart()).ToList();
            // With nothing to continue, the current rows stay.
            if (more.Count == 0) return;
            // Rows gathered so far are dropped, so the grid shows only what the continued reads
            // bring.
            _historyRows.Clear();
            _historyFinished.Clear();
            // Reads that are not continued count as finished, so progress still measures against
            // all reads.
            foreach (History history in _histories.Values.Where(h => !more.Contains(h))) _historyFinished.Add(history);
            _historyMoreAvailable = false;
            _view.ClearRows();
            _view.SetHistoryState(_range.Label, "Loading…", false);
            // The continued reads report through the same handlers, which are still attached.
            foreach (History history in more) history.Start();
        }

        // -----------------------------------------------------------------
        // The bank's add card.
        // -----------------------------------------------------------------

        /// <summary>
        /// From the bank footer's + or the rail's Add Strategy: the card, on
        /// the tab that was asked for.
        /// </summary>
        public void ShowAddCard(string tab)
        {
            GuiEnvironment.RecordUseCase("Multi2.AddCard." + tab, _connectionMaster.SendManager);
            // The card is given this window as its services and opened on the requested tab.
            _addCard.Show(this, tab);
            _view.ShowOverlay(_addCard);
        }

        /// <summary>
        /// Lists open windows the card can take strategies from.
        /// </summary>
        List<MsOpenSource> IMsAddServices.OpenWindows() { return MsOpenWindows.Find(this); }

        /// <summary>
        /// Lets the card mark candidates already in this window's bank.
        /// </summary>
        bool IMsAddServices.IsInBank(MsCandidate candidate) { return MsOpenWindows.IsIn(candidate, _strategies); }

        void IMsAddServices.Add(IList<MsCandidate> candidates)
        {
            GuiEnvironment.RecordUseCase("Multi2.Add", _connectionMaster.SendManager);
            // The same path as any other added candidates, after the use is recorded.
            AddCandidates(candidates);
        }

        /// <summary>
        /// Candidates become strategies.
        /// </summary>
        public void AddCandidates(IList<MsCandidate> candidates)
        {
            // A null or empty list adds nothing.
            if (candidates == null || candidates.Count == 0) return;
            // Only while the window is empty and no columns were chosen yet.
            if (_strategies.Count == 0 && !_columnsChosen)
            {
                // The candidates' combined columns become the window's columns only when there are
                // some.
                string columns = MsLayout.ColumnsOf(candidates);
                if (columns.Length > 0) AdoptColumnString(columns);
            }
            // Each candidate becomes a strategy and is started right away.
            AddStrategies(candidates.Select(c => c.ToStrategy()).ToList());
        }

        /// <summary>
        /// Shows the chosen source window.
        /// </summary>
        void IMsAddServices.ShowWindow(Form window) { MsOpenWindows.Show(window); }

        void IMsAddServices.FetchCloud(string link, Action<MsCloudResult> done)
        {
            // The result is handed back through the view's dispatcher.
            MsCloud.Fetch(_connectionMaster.SendManager, link, _view.Dispatcher, done);
        }

        /// <summary>
        /// The cloud browser: pick a saved layout, or none.
        /// </summary>
        void IMsAddServices.BrowseCloud(Action<MsCloudResult> done)
        {
            // A modal cloud browser that does not create a layout on load; it is disposed when
            // done.
            using (LoadFromCloud card = new LoadFromCloud(_connectionMaster.SendManager, false, false) { CreateLayoutOnLoad = false })
            {
                card.StartPosition = FormStartPosition.CenterParent;
                // A cancel, or no item chosen, answers null.
                if (card.ShowDialog(this) != DialogResult.OK || card.ItemDefinition == null)
                {
                    done((MsCloudResult)null);
                    return;
                }
                done(MsCloud.FromLayout(card.ItemDefinition));
            }
        }

        string IMsAddServices.ClipboardText()
        {
            // Any clipboard failure, or no text on it, answers null.
            try { return System.Windows.Clipboard.ContainsText() ? System.Windows.Clipboard.GetText() : null; }
            catch (Exception) { return null; }
        }

        // -----------------------------------------------------------------
        // Strategy card actions.
        // -----------------------------------------------------------------

        private void OnStrategyAction(MsStrategy strategy, string action)
        {
            // "more" opens the strategy's full card; every other action runs directly.
            if (action == "more") { ShowStrategyCard(strategy); return; }
            RunStrategyAction(strategy, action);
        }

        /// <summary>The color card, from its caret in the bank.</summary>
        private void ShowColorCard(MsStrategy strategy)
        {
            // A new card each time, given the strategy, the current style, and a preview wash
            // worked out the same way as RowWash but for any color.
            MsColorCard card = new MsColorCard();
            card.Show(strategy, _rowStyle, color => MsRowLook.Wash(color,
                _rowMute == MsMute.Off ? Color.Empty : _view.ThemeSurface, _rowMute));
            card.Closed += () => _view.HideOverlay();
            _view.ShowOverlay(card);
        }
        private void ShowStrategyCard(MsStrategy strategy)
        {
            MsStrategyCard card = new MsStrategyCard();
            card.Show(strategy);
            card.Closed += () => _view.HideOverlay();
            // The overlay is hidden before the action runs, since the action may show its own
            // overlay.
            card.ActionRequested += (s, action) => { _view.HideOverlay(); RunStrategyAction(s, action); };
            _view.ShowOverlay(card);
        }

        private void RunStrategyAction(MsStrategy strategy, string action)
        {
            // Recorded per action name; any failure becomes a toast.
            GuiEnvironment.RecordUseCase("Multi2.Strategy." + action, _connectionMaster.SendManager);
            try
            {
                switch (action)
                {
                    case "color":
                        ShowColorCard(strategy);
                        break;
                    case "configure":
                        ConfigureStrategy(strategy);
                        break;
                    case "collaborate":
                        CollaborateStrategy(strategy);
                        break;
                    case "duplicate":
                        DuplicateStrategy(strategy);
                        break;
                    case "oddsmaker":
                        RunOddsMaker(strategy);
                        break;
                    case "openalert":
                        OpenAsAlertWindow(strategy);
                        break;
                    case "remove":
                        RemoveStrategy(strategy);
                        break;
                }
            }
            catch (Exception ex)
            {
                // An unknown action name does nothing and shows no toast.
                _view.ShowToast("Could not " + action + ": " + ex.Message);
            }
        }

        /// <summary>
        /// The configuration window for one strategy, with the columns
        /// hidden; a saved answer becomes its new configuration.
        /// </summary>
        private void ConfigureStrategy(MsStrategy strategy)
        {
            // Opens the configuration window with columns hidden, starting from the strategy's
            // request with the window's columns in it.
            ModernConfigWindowWrapper wrapper = new ModernConfigWindowWrapper(
                CyleNia.ZenbeLio.Configuration.ConfigurationType.ALERT, _connectionMaster)
            {
                InitialConfig = MsStrategyConfig.WithColumns(strategy.Config, ServerColumnsString),
                HideColumns = true,
                Palette = ModernThemeService.OwnPalette(_view.Resources),
                Accent = ModernThemeService.OwnAccent(_view.Resources)
            };
            wrapper.ShowIt();
            // Cancelling leaves the strategy unchanged.
            if (wrapper.Canceled) return;
            // The edited request goes to the strategy through SetConfig.
            strategy.SetConfig(wrapper.Strategy.MakeConfigString());
        }

        /// <summary>
        /// A new strategy with the same settings and its own color, placed
        /// right under the original.
        /// </summary>
        private void DuplicateStrategy(MsStrategy strategy)
        {
            // The copy gets the next free palette color before it is added, so it does not share
            // the original's color.
            MsStrategy copy = strategy.Duplicate();
            copy.Color = MsPalette.NextFree(_strategies.Select(s => s.Color));
            // The original's position is taken before the add changes the list.
            int at = _strategies.IndexOf(strategy);
            // AddStrategies starts the copy right away.
            AddStrategies(new[] { copy });
            int now = _strategies.IndexOf(copy);
            // A copy added last is moved under its original; when the original is already last,
            // the copy is already there.
            if (at >= 0 && now > at + 1) _strategies.Move(now, at + 1); // under the original
            _view.ShowToast("Duplicated " + strategy.Name);
        }

        /// <summary>
        /// OddsMaker on the strategy's own request, columns included.
        /// </summary>
        private void RunOddsMaker(MsStrategy strategy)
        {
            // The strategy's own request with the window's columns.
            string request = MsStrategyConfig.WithColumns(strategy.Config, ServerColumnsString);
            // The classic OddsMaker window when the global option asks for it, then version 2 when
            // enabled, and otherwise the modal configuration window; each gets a holder that keeps
            // the result with the strategy.
            if (GuiEnvironment.BeakerOpensOddsMakerClassic)
            {
                OddsMakerClassicWindow.Open(_connectionMaster, this, request, strategy.Name,
                    new OddsMakerHolder(strategy), strategy.OddsMaker);
                return;
            }
            if (OddsMakerWindowV2.IsEnabled)
            {
                OddsMakerWindowV2.Open(_connectionMaster, this, request, strategy.Name,
                    new OddsMakerHolder(strategy), strategy.OddsMaker);
                return;
            }
            using (OddsMakerConfigWindow window = new OddsMakerConfigWindow(request,
                _connectionMaster, strategy.Name, new OddsMakerHolder(strategy), strategy.OddsMaker))
            {
                window.StartPosition = FormStartPosition.CenterParent;
                window.ShowDialog(this);
            }
        }

        /// <summary>
        /// An Alert Window that already runs this strategy is shown instead
        /// of a duplicate; otherwise one is made with it.
        /// </summary>
        private void OpenAsAlertWindow(MsStrategy strategy)
        {
            // The strategy is matched to open Alert Windows by configuration identity, not by
            // exact text.
            string identity = MsStrategyConfig.Identity(strategy.Config);
            AlertWindowV2 existing = MsOpenWindows.AllForms().OfType<AlertWindowV2>()
                .FirstOrDefault(open => !open.IsDisposed && MsStrategyConfig.Identity(open.Config) == identity);
            // A matching open window is shown instead of making another.
            if (existing != null) { MsOpenWindows.Show(existing); return; }
            AlertWindowV2 window = new AlertWindowV2(_connectionMaster,
                MsStrategyConfig.WithColumns(strategy.Config, ServerColumnsString));
            // The OddsMaker settings are cloned, so the new window does not share them with the
            // strategy.
            if (strategy.OddsMaker != null)
                window.SetOddsMakerSettings((OddsMakerConfiguration.OddsMakerConfigMemento)strategy.OddsMaker.Clone());
            GuiEnvironment.SetWindowOpeningPosition(window, this);
            window.Show();
        }

        /// <summary>The Alert Window's link prefix from the configuration.</summary>
        private string AlertLinkPrefix
        {
            get
            {
                // Falls back to the built-in prefix when the configuration has none.
                return XmlHelper.PropertyForCulture(XmlHelper.Node(
                    XmlHelper.Node(GuiEnvironment.XmlConfig, "ALERT_WINDOW"), "CONFIG_PREFIX"), "BASE", "***");
            }
        }

        private void CollaborateStrategy(MsStrategy strategy)
        {
            // Remembered so an import made from this share replaces the strategy.
            _collaborateTarget = strategy;
            // The refresh callback rebuilds the request, and gives null once the strategy has been
            // removed.
            _view.ShowCollaborate(StrategyShareRequest(strategy),
                () => _strategies.Contains(strategy) ? StrategyShareRequest(strategy) : null);
        }

        private CollaborateRequest StrategyShareRequest(MsStrategy strategy)
        {
            // The lists are null when the symbol-list cache manager is missing.
            List<SymbolListsCacheManager.SymbolListInfo> lists =
                GuiEnvironment.GetSymbolListsCacheManager(_connectionMaster)?.GetSymbolLists();
            return new CollaborateRequest
            {
                Type = CyleNia.ZenbeLio.Configuration.ConfigurationType.ALERT,
                Connection = _connectionMaster,
                Host = this,
                Name = strategy.Name,
                Config = MsLink.FormatSingle(strategy, ServerColumnsString),
                LinkPrefix = AlertLinkPrefix,
                UsesPrivateList = HandlesStrategyUtils.StrategyConfigContainsPrivateList(strategy.Config, lists)
            };
        }

        /// <summary>Everything in the bank, on the window's own link prefix.</summary>
        private void CollaborateAll()
        {
            // Starts on the automatic tab.
            CollaborateAllOn(CollaborateTab.Auto);
        }

        /// <summary>
        /// Everything in the bank, starting on the given tab.
        /// </summary>
        private void CollaborateAllOn(CollaborateTab tab)
        {
            // Sharing the whole bank clears any single target, so an import adds strategies.
            _collaborateTarget = null;
            // Refreshes always rebuild on the automatic tab.
            _view.ShowCollaborate(BankShareRequest(tab), () => BankShareRequest(CollaborateTab.Auto));
        }

        private CollaborateRequest BankShareRequest(CollaborateTab tab)
        {
            // The whole bank, with cloud sharing allowed and the window's own link prefix.
            return new CollaborateRequest
            {
                Type = CyleNia.ZenbeLio.Configuration.ConfigurationType.ALERT,
                Connection = _connectionMaster,
                Host = this,
                Name = BaseWindowName,
                AllowCloud = true,
                StartOn = tab,
                Config = MsLink.Format(_strategies, MsStrategyConfig.ColumnsFromCodes(_columnCodes)),
                LinkPrefix = XmlHelper.PropertyForCulture(XmlHelper.Node(
                    XmlHelper.Node(GuiEnvironment.XmlConfig, "MULTI_STRATEGY_CONFIG"), "CONFIG_ALL_PREFIX"), "BASE", "***"),
                UsesPrivateList = StrategyContainsPrivateList(),
                ForBank = true,
                Services = new MsCollaborateServices(null)
            };
        }

        /// <summary>
        /// An import while one strategy was shared replaces that strategy's
        /// configuration in place; otherwise the strategies are added. Both
        /// leave a toast, since nothing visible happens otherwise.
        /// </summary>
        private void OnCollaborateImported(string config)
        {
            // The target is read and cleared at once, so only the first import after a single
            // share can replace.
            MsStrategy target = _collaborateTarget;
            _collaborateTarget = null;
            if (target != null && _strategies.Contains(target))
            {
                // A link can name more than one strategy; the first is taken.
                MsLinkContents contents = MsLink.Parse(config);
                // When the link parses to no strategies, the raw text is used as the
                // configuration.
                string only = contents.Strategies.Count > 0 ? contents.Strategies[0].Config : config;
                // SetConfig on the strategy replaces its configuration in place.
                target.SetConfig(only);
                _view.ShowToast("Replaced " + target.Name);
                return;
            }
            MsLinkContents imported = MsLink.Parse(config);
            // A link with no strategies adds nothing.
            if (imported.Strategies.Count == 0) { _view.ShowToast("There were no strategies in that link."); return; }
            // Goes through AddCandidates, so an empty window with no chosen columns takes the
            // link's columns.
            AddCandidates(imported.Strategies);
            _view.ShowToast(imported.Strategies.Count == 1
                ? "Added 1 strategy" : "Added " + imported.Strategies.Count + " strategies");
        }

        /// <summary>
        /// Keeps the OddsMaker settings chosen for a strategy with that strategy.
        /// </summary>
        private sealed class OddsMakerHolder : IHoldOddsMakerConfig
        {
            /// <summary>
            /// The strategy whose OddsMaker settings this holder updates.
            /// </summary>
            private readonly MsStrategy _strategy;
            public OddsMakerHolder(MsStrategy strategy) { _strategy = strategy; }
            public void SetOddsMakerSettings(OddsMakerConfiguration.OddsMakerConfigMemento settings)
            {
                // The settings object is stored on the strategy as given.
                _strategy.OddsMaker = settings;
            }
        }
    }
}
