/*
 * Runs a race of stock symbols as horizontal bars, where each runner's bar shows how far a chosen
 * metric has moved, either live or by replaying a trading day minute by minute. Live list races
 * stream rows from a top list request into Take, while symbol races gather per-symbol quotes from
 * RaceFeeds into _latest and hand them to Take; trades are buffered by Traded and applied once a
 * second by Catchup. Replays ask for historical list snapshots through RequestHistory, queue the
 * answers in _ready and show them in time order through StepReplay, which also ends in Take. Take
 * fixes each symbol's starting values in _guns, picks the runners for the lanes and calls Run for
 * each, then LayOutBars, Rank and Order redraw, reorder and publish the field. A one-second clock
 * drives Tick: its first beat decides whether to start, and later beats advance the race clock,
 * finish races and step replays, with layout saving, menus, docking and the side rail built around
 * this core.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Globalization;
using System.Linq;
using System.Windows.Forms;
using System.Windows.Forms.Integration;
using System.Xml;
using CyleNia.MiscSupport;
using CyleNia.ZenbeLio;
using CyleNia.ZenbeLio.Configuration;
using CyleNia.ZenbeLio.Interfaces;
using CyleNia.TIProGUI.AlertV2;
using CyleNia.TIProGUI.ModernTheme;
using CyleNia.TIProGUI.ToolbarV2;
using CyleNia.TIProGUI.TopListV2;
using CyleNia.XML;
using MediaColor = System.Windows.Media.Color;
using Thickness = System.Windows.Thickness;
using Visibility = System.Windows.Visibility;

namespace CyleNia.TIProGUI.RealTimeStockRace.NextGen
{
    /// <summary>
    /// A Windows Forms window that hosts a WPF race view and answers streaming top list callbacks.
    /// Given a host control it runs embedded: it marshals onto and draws into the host, adds no
    /// ElementHost of its own, and skips the rail, the title bar follower, snapping and the click
    /// handlers for runners, menu and podium.
    /// </summary>
    public class NextGenRaceWindow : Form,
        TopListRequest.Listener,
        ISaveLayout,
        ISymbolLinkingChannel,
        IContextMenuStrip,
        ISnapToGrid,
        IMoneyMachineRace,
        IThreeDWindow
    {
        /// <summary>
        /// The form type written by SaveLayout and matched by the restore rule that RegisterLayout
        /// adds, so a saved layout reopens as this window.
        /// </summary>
        public const string FORM_TYPE = "NEXTGEN_STOCK_RACE_WINDOW";

        /// <summary>
        /// Snaps the free-standing window to others and to the grid; SetSnapToGrid leaves it alone
        /// when the race is embedded.
        /// </summary>
        private readonly Informacija.FormSnapper _snapper;
        private readonly IConnectionMaster _connectionMaster;
        /// <summary>
        /// May be null when no connection master is given; Subscribe then sends no list request,
        /// and RecordRailUse records nothing.
        /// </summary>
        private readonly ISendManager _sendManager;
        /// <summary>
        /// The token of the list request now streaming. Each callback compares its own token with
        /// this one and drops answers from a request that was cancelled or replaced, so every
        /// resend must store its new token here.
        /// </summary>
        private TopListRequest.Token _requestToken;
        /// <summary>
        /// Per-symbol subscriptions: the Quoted event reaches Requote and the Traded event reaches
        /// Traded. Replays stop the feeds, and SeeOff drops a symbol from them once its runner is
        /// removed.
        /// </summary>
        private readonly RaceFeeds _feeds;

        /// <summary>
        /// The bound view model. Its Runners collection is the order drawn on screen, Settings
        /// holds the settings in force and Draft holds the ones being edited.
        /// </summary>
        private readonly RaceViewModel _model = new RaceViewModel();
        private readonly NextGenRaceView _view = new NextGenRaceView();
        /// <summary>
        /// Runners by symbol, the same objects as in _model.Runners. A runner being seen off stays
        /// in both until its fade ends, and Held uses membership here to favour runners already
        /// racing.
        /// </summary>
        private readonly Dictionary<string, RaceRunner> _runners = new Dictionary<string, RaceRunner>();
        /// <summary>
        /// Finishes recorded at the end of timed races and replays; RecallPodium replaces it with
        /// the saved one.
        /// </summary>
        private RacePodium _podium = new RacePodium();
        /// <summary>
        /// Each symbol's metric value, price and dollar change at the update where it was first
        /// seen since the last start. Start, Restart, NewField and RaceOn clear it, which makes the
        /// next update the new starting point for every runner.
        /// </summary>
        private readonly Dictionary<string, Gun> _guns = new Dictionary<string, Gun>();
        /// <summary>
        /// Maps a column description to its wire name. It is filled from list metadata, or with the
        /// two fixed change-from-close columns in a symbol race, and Apply looks up the chosen
        /// metric's code here.
        /// </summary>
        private readonly Dictionary<string, string> _columns = new Dictionary<string, string>();
        /// <summary>
        /// The one-second beat that drives Tick; it starts in the constructor and Shut stops it.
        /// </summary>
        private readonly Timer _clock = new Timer();

        /// <summary>Applies the trades received since the last beat, once a second.</summary>
        private readonly Timer _fast = new Timer();
        /// <summary>
        /// The top list configuration. It is empty or null in a symbol race, which is why replays
        /// are refused and the top list views are disabled there.
        /// </summary>
        private string _config;
        /// <summary>
        /// The list's name from metadata, or the field name given to a symbol race; it feeds the
        /// titles and is saved as FIELD_NAME.
        /// </summary>
        private string _listName = "";
        /// <summary>
        /// Non-null only in a symbol race set up by RaceThese; many branches test it for null to
        /// tell a list race from a symbol race.
        /// </summary>
        private List<string> _symbols;

        /// <summary>The latest row for each symbol of a symbol race.</summary>
        private readonly Dictionary<string, RowData> _latest = new Dictionary<string, RowData>();
        /// <summary>
        /// When _latest was last handed to Take. Together with TakeEvery it limits a symbol race to
        /// one field update a second once the field is set.
        /// </summary>
        private DateTime _took = DateTime.MinValue;
        private const double TakeEvery = 1000;
        /// <summary>
        /// False until the first Take of a symbol race. Until then Requote waits for every symbol
        /// to quote or for the grid wait to pass.
        /// </summary>
        private bool _fieldSet;
        /// <summary>
        /// Set to GridWait after Subscribe starts lining up a symbol race. After this deadline the
        /// first field is taken with whatever has quoted, and SayIfNothingArrives may report that
        /// nothing is trading.
        /// </summary>
        private DateTime _gridUntil;
        private const double GridWait = 5000;

        /// <summary>
        /// StillWaiting compares the status with these exact strings, so changing one of them
        /// changes which statuses later updates may overwrite.
        /// </summary>
        private const string LiningUp = "Lining up";
        private const string WaitingForData = "Waiting for data";
        private const string NoListToReplay = "Live - a race of symbols has no list to replay";
        private const string NothingTrading = "Waiting for quotes - nothing is trading";
        private const string NothingTradingNoReplay = "Nothing is trading - and a race of symbols has no list to replay";
        /// <summary>
        /// Set when a replay was wanted but there is no list configuration, so the race ran live
        /// instead; it selects the combined message in SayIfNothingArrives.
        /// </summary>
        private bool _replayRefused;

        /// <summary>
        /// Local time the race clock counts from, null while no race is timed. Pause moves it
        /// forward by the time spent paused, and Guarded, StopRace and both finishes clear it.
        /// </summary>
        private DateTime? _startedAt;
        private bool _paused;
        private DateTime _pausedAt;
        /// <summary>
        /// The market moment a replay is showing, converted into the server's time zone.
        /// StartReplay sets it to the open, and StepReplay moves it to each moment shown.
        /// </summary>
        private DateTime _replayAt;
        private DateTime _replayEnd;
        /// <summary>
        /// Whether the race is playing a past day. While it is true, live rows, quotes and trades
        /// are ignored.
        /// </summary>
        private bool _replaying;
        private readonly Control _ui;
        private string _linkChannel = SymbolLinkChannels.DefaultLinkChannel;
        /// <summary>
        /// Rows in display order, for GetSortedRaceData. Order replaces the whole list instead of
        /// editing it, and readers take a copy.
        /// </summary>
        private volatile List<RowData> _order = new List<RowData>();
        /// <summary>
        /// The right-click menu; its Tag points back to this window.
        /// </summary>
        private readonly ContextMenuStrip _menu = new ContextMenuStrip();
        private bool _attached;
        private ToolStripMenuItem _linkingItem;
        private ToolStripMenuItem _pinnedItem;
        private ToolStripMenuItem _stripItem;
        private ToolStripMenuItem _launchItem;
        private ToolStripMenuItem _configureItem;
        private ToolStripMenuItem _topListItem;
        /// <summary>
        /// The next market moment a replay asks for. Each request moves it one ReplayMinutesPerTick
        /// on, and no more requests go out once it passes _replayEnd.
        /// </summary>
        private DateTime _fetchAt;
        /// <summary>
        /// False until a replay shows its first moment. The first answer to arrive is shown at
        /// once, and any earlier moments still in flight are let go instead of waited on.
        /// </summary>
        private bool _primed;
        /// <summary>
        /// Set by the replay button. It forces a replay whatever the setting or the market; the
        /// Play and Restart buttons clear it, as does stopping an asked-for replay.
        /// </summary>
        private bool _replayAsked;
        /// <summary>
        /// Whether the buttons carry words as well as symbols; Fit sets it from the view width and
        /// ShowReplayLabel reads it.
        /// </summary>
        private bool _wideButtons = true;
        /// <summary>
        /// The latest trade per symbol, stored as price, dollar change and percent change. Traded
        /// writes it under _tickGate and Catchup drains it; a later trade for a symbol overwrites
        /// an earlier one that has not been applied.
        /// </summary>
        private readonly Dictionary<string, double[]> _ticks = new Dictionary<string, double[]>();
        private readonly object _tickGate = new object();
        /// <summary>
        /// When Rank last ran. Quote and trade updates re-rank only once RankEvery has passed since
        /// then.
        /// </summary>
        private DateTime _ranked = DateTime.MinValue;

        /// <summary>The symbols that have run since the start.</summary>
        private readonly HashSet<string> _raced = new HashSet<string>();
        /// <summary>
        /// The last metric value seen per symbol. When a row arrives without the metric, a runner
        /// that already has a starting value keeps racing on this value instead of dropping out.
        /// </summary>
        private readonly Dictionary<string, double> _lastBasedOn = new Dictionary<string, double>();
        /// <summary>
        /// The docks listed when the dock menu was last built. Each dock choice holds an index into
        /// this list, so the list must stay as it was when the menu opened.
        /// </summary>
        private List<MainDockForm> _railDocks = new List<MainDockForm>();
        /// <summary>
        /// The last row of each symbol placed at a finish, so a podium click can still send a
        /// symbol that is no longer racing.
        /// </summary>
        private readonly Dictionary<string, RowData> _podiumRows = new Dictionary<string, RowData>();

        /// <summary>Seconds a runner counts as newly joined.</summary>
        private const int NewFor = 6;

        /// <summary>Updates a drift mark is held before it turns steady.</summary>
        private const int HoldMark = 4;

        /// <summary>Updates a runner may be missing from a short list before it is seen off.</summary>
        private const int MissingFor = 3;

        /// <summary>
        /// Pixel widths kept for the position dot and the finish flag in the layout sums.
        /// </summary>
        private const double Dot = 12;
        private const double Flag = 16;

        /// <summary>
        /// Any of the five waiting messages counts. Take and SayIfNothingArrives overwrite the
        /// status only when this is true, so errors, replay messages and finish messages are not
        /// replaced by later updates.
        /// </summary>
        private static bool StillWaiting(string status)
        {
            return LiningUp == status || WaitingForData == status || NoListToReplay == status
                || NothingTrading == status || NothingTradingNoReplay == status;
        }

        /// <summary>
        /// A free-standing window with no host.
        /// </summary>
        public NextGenRaceWindow(IConnectionMaster connectionMaster, string config)
            : this(connectionMaster, config, null)
        {
        }

        /// <param name="host">
        /// The control to draw into and marshal onto, or null for a free-standing window.
        /// </param>
        public NextGenRaceWindow(IConnectionMaster connectionMaster, string config, Control host)
        {
            // Every BeginInvoke goes through _ui, so callbacks from other threads land on the
            // host's thread when embedded and on this form's thread otherwise.
            _ui = host ?? (Control)this;
            Embedded = host != null;
            _connectionMaster = connectionMaster;
            _sendManager = connectionMaster?.SendManager;
            _config = config;
            _feeds = new RaceFeeds(_sendManager);
            _feeds.Quoted += Requote;
            _feeds.Traded += Traded;
            // _fast runs from construction until Shut, whether or not a race is running; Catchup
            // returns early when there is nothing to apply.
            _fast.Interval = 1000;
            _fast.Tick += delegate { Guarded(Catchup); };
            _fast.Start();

            // These are the same size and minimum size that Undock falls back to when no floating
            // bounds were remembered.
            Size = new Size(1180, 720);
            MinimumSize = new Size(430, 280);

            _snapper = new Informacija.FormSnapper
            {
                ContainerControl = this,
                FamilyName = "",
                SnapDistance = 20,
            };

            SetSnapToGrid(GuiEnvironment.SnapToGrid);

            BackColor = Color.FromArgb(5, 8, 11);
            Icon = GuiEnvironment.DefaultIcon.Icon;
            // The view binds to the model, so the model changes made below show on screen without
            // further calls.
            _view.DataContext = _model;
            // Play and Restart clear the replay request first, so the start that follows chooses
            // live or replay from the setting and the market alone.
            _view.Play += delegate { _replayAsked = false; Start(); ShowReplayLabel(); };
            _view.Pause += delegate { Pause(); };
            _view.Restart += delegate { _replayAsked = false; Restart(); ShowReplayLabel(); };
            _view.Replay += delegate { Guarded(ToggleReplay); };
            // Opening the editor copies the live settings into the draft, so the editor starts
            // from the values in force and Apply can tell what changed.
            _view.EditSettings += delegate { _model.Draft.CopyFrom(_model.Settings); };
            _view.SaveSettings += delegate { Apply(); };
            // Only a free-standing window answers clicks on a runner, the menu request or a podium
            // symbol.
            if (!Embedded)
            {
                _view.SymbolChosen += (_, runner) => Guarded(() => Send(runner));
                _view.MenuWanted += delegate { Guarded(() => _menu.Show(Cursor.Position)); };
                _view.PodiumSymbolChosen += (_, symbol) => Guarded(() => SendFromPodium(symbol));
            }

            // BuildMenu creates the rail menu items that ShowRailMenuItems later shows or hides,
            // and SetLinkChannel sets the window's flag icon for the default channel.
            BuildMenu();
            InitRail();
            SetLinkChannel(_linkChannel);
            _view.TrackWidthChanged += delegate { LayOutBars(); };
            if (!Embedded)
            {
                // The WPF view fills the free-standing window through an ElementHost.
                Controls.Add(new ElementHost { Dock = DockStyle.Fill, Child = _view });
            }

            _clock.Interval = 1000;
            _clock.Tick += delegate { Tick(); };
            _clock.Start();

            Text = "Stock Race";
            // The list name is still empty here, so the title starts as plain "Stock Race".
            _model.Title = NameFor(_listName);
            Label();
            _model.BasedOnName = _model.Settings.BasedOnName;
            _model.Status = "Ready";

            ModernFrameChrome.WearOnHost(this, ModernIcons.Get("Mc.Icon.Race"));
            AdoptAppColors();
            Wear();
            // Theme changes reach OnAppColorsChanged until Shut unsubscribes.
            ModernThemeService.Changed += OnAppColorsChanged;
            if (!Embedded)
            {
                // The returned action repaints the title bar in the race's palette; Wear calls it
                // after each change of colors.
                _repaintTitleBar = ModernTitleBar.Follow(this, () => _model.Settings.Palette);
            }

            // Until the first clock tick, NewField changes the field without starting it, and that
            // first tick decides whether to start or only subscribe.
            _opening = true;
        }

        private Action _repaintTitleBar;

        /// <summary>
        /// When the race follows the application, it takes the application's palette and accent.
        /// </summary>
        private void AdoptAppColors()
        {
            // When the race does not follow the application, the saved or chosen palette and
            // accent stay as they are.
            if (!_model.Settings.FollowApp)
            {
                return;
            }

            _model.Settings.Palette = ModernThemeService.Current;
            _model.Settings.Accent = RaceAccent.ForApp(ModernThemeService.Accent);
        }

        /// <summary>
        /// Runs on each application color change while subscribed. The Gone check covers changes
        /// raised after Shut or disposal, and a failure is logged while the race keeps its present
        /// colors.
        /// </summary>
        private void OnAppColorsChanged(object sender, EventArgs e)
        {
            if (Gone || !_model.Settings.FollowApp)
            {
                return;
            }

            try
            {
                AdoptAppColors();
                Wear();
            }
            catch (Exception exception)
            {
                SupportUploadLogger.LogError("the race could not take the application's colors (it keeps the ones it has)", exception);
            }
        }

        /// <summary>
        /// Copies the draft into the live settings, then reacts only to what changed. The lanes,
        /// metric and replay-today setting are read before the copy, so the comparisons below see
        /// the old values.
        /// </summary>
        private void Apply()
        {
            int lanes = _model.Settings.Lanes;
            string formerMetric = _model.Settings.BasedOnName;
            bool formerReplay = _model.Settings.ReplayToday;
            _model.Settings.CopyFrom(_model.Draft);
            AdoptAppColors();
            // A draft with no metric keeps the metric already in use.
            if (string.IsNullOrEmpty(_model.Settings.BasedOnName))
            {
                _model.Settings.BasedOnName = formerMetric;
            }

            _model.BasedOnName = _model.Settings.BasedOnName;
            // A name not found among the list's columns leaves the metric code as it was.
            if (!string.IsNullOrEmpty(_model.Settings.BasedOnName) &&
                _columns.TryGetValue(_model.Settings.BasedOnName, out string wireName))
            {
                _model.Settings.BasedOnCode = wireName;
            }

            ShowSymbols();
            Label();
            Wear();
            // Pool depends on the lanes, and a symbol race's feeds follow the metric, so a change
            // to either one resubscribes.
            if (lanes != _model.Settings.Lanes || formerMetric != _model.Settings.BasedOnName)
            {
                Subscribe();
            }

            // Starting values held in the old metric cannot be compared with the new one, so a
            // metric change starts the race again.
            if (formerMetric != _model.Settings.BasedOnName)
            {
                Start();
            }

            // A running replay restarts when the replay-today choice changes, since that can
            // change which day ReplayDay picks.
            if (_replaying && formerReplay != _model.Settings.ReplayToday)
            {
                Start();
            }
        }

        /// <summary>
        /// Paints the race, its window and its menu in the chosen palette, accent and direction colors.
        /// </summary>
        private void Wear()
        {
            // UpDownWorn works out the up and down colors actually drawn from the follow setting,
            // the application's direction colors, the palette and the chosen colors. The results
            // are kept in _worn for UpColorWorn and DownColorWorn.
            ModernPalette palette = _model.Settings.Palette;
            RaceTheme.UpDownWorn(
                _model.Settings.FollowApp,
                ModernThemeService.UpDown,
                palette,
                _model.Settings.UpColor,
                _model.Settings.DownColor,
                out MediaColor? up,
                out MediaColor? down);
            _worn = new KeyValuePair<MediaColor?, MediaColor?>(up, down);
            _view.Theme(palette, _model.Settings.Accent, up, down);
            BackColor = RaceTheme.Shell(palette);
            _repaintTitleBar?.Invoke();
            WearMenu();
        }

        /// <summary>
        /// Key is the up color drawn and Value the down color, as last worked out by Wear.
        /// </summary>
        private KeyValuePair<MediaColor?, MediaColor?> _worn;

        /// <summary>The up color actually drawn, which is not always the one chosen.</summary>
        public MediaColor? UpColorWorn
        {
            get { return _worn.Key; }
        }

        /// <summary>The down color actually drawn, which is not always the one chosen.</summary>
        public MediaColor? DownColorWorn
        {
            get { return _worn.Value; }
        }

        /// <summary>The up color chosen in the settings.</summary>
        public MediaColor? UpColor
        {
            get { return _model.Settings.UpColor; }
        }

        /// <summary>The down color chosen in the settings.</summary>
        public MediaColor? DownColor
        {
            get { return _model.Settings.DownColor; }
        }

        /// <summary>
        /// Stores the chosen colors and repaints; the colors drawn may still differ, as UpColorWorn
        /// shows.
        /// </summary>
        public void SetDirectionColors(MediaColor? up, MediaColor? down)
        {
            _model.Settings.UpColor = up;
            _model.Settings.DownColor = down;
            Wear();
        }

        // ISymbolLinkingChannel
        void ISymbolLinkingChannel.SetLinkChannel(string linkChannel)
        {
            SetLinkChannel(linkChannel);
        }

        string ISymbolLinkingChannel.GetLinkChannel()
        {
            return _linkChannel;
        }

        /// <summary>
        /// A null or empty channel falls back to the default, and the window's flag icon is
        /// refreshed for the channel in use.
        /// </summary>
        private void SetLinkChannel(string linkChannel)
        {
            _linkChannel = string.IsNullOrEmpty(linkChannel)
                ? SymbolLinkChannels.DefaultLinkChannel
                : linkChannel;
            SymbolLinkingChannelsHelper.SetFormIcon(this, "FLAG", _linkChannel);
        }

        /// <summary>
        /// Sends the chosen runner's symbol to the link channel.
        /// </summary>
        private void Send(RaceRunner runner)
        {
            // A runner with no row yet sends nothing. The send is posted through BeginInvoke, so
            // it runs on _ui's thread after the current event has finished; a missing symbol or
            // exchange field is sent as an empty string.
            RowData row = runner?.Row;
            if (row == null)
            {
                return;
            }

            GuiEnvironment.RecordExternalLinkingUseCase(row, "StockRace", _sendManager);
            _ui.BeginInvoke(new MethodInvoker(() =>
            {
                GuiEnvironment.sendSymbolToExternalConnector(
                    CommonAlertFields.GetSymbol(row, ""),
                    CommonAlertFields.GetExchange(row, ""),
                    null,
                    this,
                    row,
                    false,
                    "",
                    false,
                    _linkChannel,
                    GuiEnvironment.GetDockWindowID(this));
            }));
        }

        // IMoneyMachineRace
        public bool CanAttachToMoneyMachine { get; set; }

        /// <summary>
        /// While attached, the launch item is disabled; MenuOpening works out its state again each
        /// time the menu opens.
        /// </summary>
        public bool AttachedToMoneyMachine
        {
            get { return _attached; }
            set
            {
                _attached = value;
                if (_launchItem != null)
                {
                    _launchItem.Enabled = !value;
                }
            }
        }

        public bool RaceRunning
        {
            get { return _model.Running; }
        }

        public bool Replaying
        {
            get { return _replaying; }
        }

        public string ThemeName
        {
            get { return _model.Settings.Palette.Name; }
        }

        /// <summary>The accent the race is actually using.</summary>
        public Color? AccentColor
        {
            // The accent worked out from the palette and the chosen accent, turned into a drawing
            // color with its alpha dropped.
            get
            {
                MediaColor accent = RaceTheme.AccentOf(_model.Settings.Palette, _model.Settings.Accent);
                return Color.FromArgb(accent.R, accent.G, accent.B);
            }
        }

        public string BaseWindowTitle
        {
            get { return Text; }
        }

        /// <summary>
        /// Set from outside to tell whether a symbol is held. Run marks runners for which it
        /// returns true, and FitColumn leaves room for the dot only while it is set.
        /// </summary>
        public Func<string, bool> CheckRacePositionFunction { get; set; }

        /// <summary>
        /// A copy, so the caller may keep or change it without touching the race's own list.
        /// </summary>
        public List<RowData> GetSortedRaceData()
        {
            return new List<RowData>(_order);
        }

        /// <summary>
        /// Skips runners that have no row yet, so the list can be shorter than the field. It runs
        /// after Take, after Rank and after each removal, so it matches the screen.
        /// </summary>
        private void Order()
        {
            _order = _model.Runners.Select(runner => runner.Row).Where(row => row != null).ToList();
        }

        /// <summary>
        /// Any failure goes through Guarded and ends as a stopped status.
        /// </summary>
        public void StartStopRaceClick()
        {
            Guarded(delegate
            {
                if (_model.Running)
                {
                    StopRace();
                }
                else
                {
                    Start();
                }
            });
        }

        /// <summary>
        /// Clearing _startedAt stops Run from counting or finishing. Steady is copied after
        /// _replaying is cleared, so it turns off, and pending replay moments are let go.
        /// </summary>
        private void StopRace()
        {
            _model.Running = false;
            _model.Status = "Stopped";
            _startedAt = null;
            _replaying = false;
            _model.Steady = _replaying;
            DropHistory();
        }

        public void EnableDisableLaunchMoneyMachineButton(bool enable)
        {
            if (_launchItem != null)
            {
                _launchItem.Enabled = enable;
            }
        }

        ContextMenuStrip IContextMenuStrip.MyContextMenuStrip
        {
            get { return _menu; }
        }

        /// <summary>
        /// Every item handler runs through Guarded, so a failure shows as a stopped status instead
        /// of escaping the handler.
        /// </summary>
        private void BuildMenu()
        {
            _menu.Tag = this;

            ToolStripMenuItem configure = _configureItem = new ToolStripMenuItem("Configure...");
            configure.Click += (s, e) => Guarded(Configure);

            // Both choices open the list behind the race, one as a table and one as a treemap.
            ToolStripMenuItem top = _topListItem = new ToolStripMenuItem("Open as");
            ToolStripMenuItem list = new ToolStripMenuItem("Top List");
            list.Click += (s, e) => Guarded(() => OpenTopList(false));
            ToolStripMenuItem map = new ToolStripMenuItem("Treemap");
            map.Click += (s, e) => Guarded(() => OpenTopList(true));
            top.DropDownItems.AddRange(new ToolStripItem[] { list, map });
            _linkingItem = new ToolStripMenuItem("Symbol Linking");

            ToolStripMenuItem duplicate = new ToolStripMenuItem("Duplicate");
            duplicate.Click += (s, e) => Guarded(() =>
            {
                GuiEnvironment.RecordUseCase("NextGenStockRace.RightClick.Duplicate", _sendManager);
                LayoutManager.Instance().Duplicate(this, false, "", "", "");
            });

            // CheckOnClick flips the check before Click runs, so the handler copies the new state
            // into Pinned; MenuOpening copies Pinned back each time the menu opens.
            _pinnedItem = new ToolStripMenuItem("Pinned") { CheckOnClick = true, Checked = Pinned };
            _pinnedItem.Click += (s, e) => Pinned = _pinnedItem.Checked;

            _stripItem = new ToolStripMenuItem("Money Machine strip");
            _stripItem.Click += (s, e) => Guarded(ToggleStrip);

            _launchItem = new ToolStripMenuItem("Launch Money Machine");
            _launchItem.Click += (s, e) => Guarded(LaunchMoneyMachine);

            // The rail items must exist before the AddRange below places them in the menu.
            BuildRailMenuItems();

            _menu.Items.AddRange(new ToolStripItem[]
            {
                configure, _railSettingsItem, _railColorsItem, new ToolStripSeparator(),
                _linkingItem, top, _rail3dItem, new ToolStripSeparator(),
                _stripItem, _launchItem, new ToolStripSeparator(),
                duplicate, _pinnedItem, _railPanelSeparator, _railPanelItem,
            });
            // The three handlers run in the order they are added: this window's state first, then
            // the layout manager's handler, then the palette, so the menu is painted last.
            _menu.Opening += MenuOpening;
            _menu.Opening += LayoutManager.Instance().contextMenuStrip_Opening;
            _menu.Opening += delegate { WearMenu(); };
        }

        /// <summary>
        /// The right-click menu wears the race's palette and accent.
        /// </summary>
        private void WearMenu()
        {
            ModernPalette palette = _model.Settings.Palette;
            ModernMenuRenderer.Apply(_menu, palette, RaceTheme.AccentOf(palette, _model.Settings.Accent));
        }

        /// <summary>
        /// Works out each item's state as the menu opens. Launch is hidden while
        /// BrokeragePlusV2Running reports true or when there is no launcher, and Configure and Open
        /// as are enabled only in a list race. The link submenu is rebuilt each time so its check
        /// mark follows the current channel.
        /// </summary>
        private void MenuOpening(object sender, CancelEventArgs e)
        {
            _pinnedItem.Checked = Pinned;
            bool v2 = GuiEnvironment.BrokeragePlusV2Running?.Invoke() ?? false;
            _launchItem.Visible = !v2 && GuiEnvironment.LaunchMoneyMachineFromRace != null;
            _launchItem.Enabled = !AttachedToMoneyMachine && GuiEnvironment.LaunchMoneyMachineFromRace != null;
            _configureItem.Enabled = _topListItem.Enabled = _symbols == null;
            _stripItem.Enabled = GuiEnvironment.ToggleMoneyMachineStrip != null;
            _stripItem.Checked = GuiEnvironment.HasMoneyMachineStrip != null
                && GuiEnvironment.HasMoneyMachineStrip(this);

            _linkingItem.DropDown.Items.Clear();
            AddLinkChannels(_linkingItem.DropDown.Items);
            ShowRailMenuItems();
        }

        /// <summary>
        /// Each channel item shows in its own color, with the text color that GradientInfo.AltColor
        /// gives for it, and the current channel is checked.
        /// </summary>
        private void AddLinkChannels(ToolStripItemCollection items)
        {
            // The dock group applies to windows in a dock only.
            bool standalone = string.IsNullOrEmpty(GuiEnvironment.GetDockWindowID(this));
            foreach (KeyValuePair<string, Color> channel in SymbolLinkChannels.Channels)
            {
                if (channel.Key == SymbolLinkChannels.DockWindowChannel && standalone)
                {
                    continue;
                }

                // The name is copied into a local, so each item's handler sets its own channel.
                string name = channel.Key;
                items.Add(new ToolStripMenuItem(name, null, (s, e) => Guarded(() => SetLinkChannel(name)))
                {
                    BackColor = channel.Value,
                    ForeColor = GradientInfo.AltColor(channel.Value),
                    Checked = _linkChannel == name,
                });
            }
        }

        /// <summary>
        /// The rail's money machine state is refreshed after the toggle.
        /// </summary>
        private void ToggleStrip()
        {
            GuiEnvironment.ToggleMoneyMachineStrip?.Invoke(this);
            ShowRailState();
        }

        /// <summary>
        /// Does nothing without a launcher. The race is marked as attachable before the launcher is
        /// called.
        /// </summary>
        private void LaunchMoneyMachine()
        {
            if (GuiEnvironment.LaunchMoneyMachineFromRace == null)
            {
                return;
            }

            CanAttachToMoneyMachine = true;
            GuiEnvironment.LaunchMoneyMachineFromRace(this);
        }

        /// <summary>
        /// The small configure dialog in race mode, with Ok allowed at once.
        /// </summary>
        private void Configure()
        {
            // The dialog starts from the current configuration and allows Ok at once. Cancel
            // leaves the race untouched; otherwise the chosen strategy becomes the new field.
            ConfigWindowWrapper dialog = SmallConfigWindowWrapper.Factory(
                ConfigurationType.TopList, _connectionMaster);
            dialog.InitialConfig = _config;
            dialog.AllowOkayImmediately = true;
            dialog.IsDefaultStrategy = true;
            dialog.RaceConfigMode = true;
            dialog.ShowIt();
            if (dialog.Canceled)
            {
                return;
            }

            NewField(dialog.Strategy.MakeConfigString());
        }

        /// <summary>
        /// Hands a new list to the race; only a changed one replaces the field.
        /// </summary>
        public void RaceList(string config)
        {
            // Handing in the same configuration keeps the field, its starting values and the
            // running race as they are.
            if (config != _config)
            {
                NewField(config);
            }
        }

        /// <summary>
        /// Sets a new field and races it.
        /// </summary>
        private void NewField(string config)
        {
            // Every runner, starting value and last value is dropped, so the new list starts with
            // an empty field. While the window is still opening, the first clock tick starts or
            // subscribes instead.
            _config = config;
            _runners.Clear();
            _model.Runners.Clear();
            _guns.Clear();
            _lastBasedOn.Clear();
            if (!_opening)
            {
                Start();
            }
        }

        /// <summary>
        /// Does nothing without a list configuration. The race's settings are written into a
        /// RACE_SETTINGS element and passed to the new view. A saved default top list definition is
        /// used when there is one; otherwise a new top list window is built.
        /// </summary>
        private void OpenTopList(bool treemap)
        {
            if (string.IsNullOrEmpty(_config))
            {
                return;
            }

            GuiEnvironment.RecordUseCase(
                "NextGenStockRace.RightClick." + (treemap ? "OpenTreemap" : "OpenTopList"),
                _sendManager);
            XmlElement settings = new XmlDocument().CreateElement("RACE_SETTINGS");
            SaveSettings(settings);
            LayoutManager manager = LayoutManager.Instance();
            XmlNode definition = DefaultTopListDefinition();
            if (definition != null)
            {
                XmlElement window = definition.Node("WINDOW");
                window.SetProperty("CONFIG", _config);
                TopListWindowV2.ChooseView(window, treemap, settings);
                // The new view opens offset from the race.
                window.Node("BASE").SetProperty("Top", Top + 50);
                // Both offsets are 50 pixels, so the new view opens below and to the right of the
                // race.
                window.Node("BASE").SetProperty("Left", Left + 50);
                manager.Restore(definition, false, false, GuiEnvironment.openInDockWindow, NewDockName, "CyleNia Pro Dock", -200, false);
            }
            else
            {
                // Without a saved definition, the new window opens in a dock or is placed relative
                // to the race, as the openInDockWindow setting says.
                TopListWindowV2 list = new TopListWindowV2(_connectionMaster, _config);
                list.ShowAs(treemap, settings);
                if (GuiEnvironment.openInDockWindow)
                {
                    list.DockOnOpening(NewDockName, "CyleNia Pro Dock");
                }
                else
                {
                    GuiEnvironment.SetWindowOpeningPosition(list, this);
                    list.Show();
                }
            }
        }

        /// <summary>
        /// The saved default top list definition, from the user's layout directory or else the shared defaults.
        /// </summary>
        private static XmlNode DefaultTopListDefinition()
        {
            // The user's own file wins over the shared one. The result is null when neither
            // exists, which both OpenTopList and the restore rule allow for.
            LayoutManager manager = LayoutManager.Instance();
            string mine = manager.Directory + @"\DEFAULT_TOPLIST_V2.WTI";
            string shared = ProductIdentity.Current.SharedDefaultsRoot + @"\" + GuiEnvironment.AppNameInternal + @"\DEFAULT_TOPLIST_V2.WTI";
            return System.IO.File.Exists(mine)
                ? manager.GetXmlFromFile(mine)
                : System.IO.File.Exists(shared) ? manager.GetXmlFromFile(shared) : null;
        }

        private void Retitle()
        {
            Text = string.IsNullOrWhiteSpace(_listName) ? "Stock Race" : "Stock Race - " + _listName;
            _model.Title = NameFor(_listName);
            ShowNameOnTab();
        }

        /// <summary>
        /// The list's own name with " Stock Race" behind it, or the plain name when there is none.
        /// </summary>
        public static string NameFor(string listName)
        {
            // For example, " Tech Leaders " gives "Tech Leaders Stock Race", while a null, empty
            // or blank name gives "Stock Race".
            if (!string.IsNullOrWhiteSpace(listName))
            {
                return listName.Trim() + " Stock Race";
            }

            return "Stock Race";
        }

        /// <summary>
        /// When the form is placed in a dock tab its parent changes, so the tab takes the race's
        /// name here.
        /// </summary>
        protected override void OnParentChanged(EventArgs e)
        {
            base.OnParentChanged(e);
            ShowNameOnTab();
        }

        /// <summary>
        /// An embedded race has no tab of its own. Otherwise the tab text is written only when it
        /// differs from the race's name.
        /// </summary>
        private void ShowNameOnTab()
        {
            if (Embedded)
            {
                return;
            }

            // The dock tab shows the race's name.
            WindowDocumentDock dock = ParentForm as WindowDocumentDock;
            string wanted = NameFor(_listName);
            if (dock != null && !dock.IsDisposed && dock.Text != wanted)
            {
                dock.Text = wanted;
            }
        }

        /// <summary>
        /// Sets the words around the bars from the settings. The unit is "%" when the metric's name
        /// contains a percent sign or the word percent in any case, so "Change from the close (%)"
        /// gives "%" and "Change from the close ($)" gives none. Loser wins swaps the edge labels,
        /// and the podium moves left only when losers win on a two-sided track.
        /// </summary>
        private void Label()
        {
            _model.Baseline = _model.Settings.MeasureDelta
                ? "since the race started"
                : "from yesterday's close";
            string metric = _model.Settings.BasedOnName ?? "";
            _model.Unit = metric.Contains("%") || metric.ToLowerInvariant().Contains("percent")
                ? "%"
                : "";
            bool loserWins = _model.Settings.LoserWins;
            _model.LeftLabel = loserWins ? "WINNERS" : "LOSERS";
            _model.RightLabel = loserWins ? "LOSERS" : "WINNERS";
            _view.PodiumAtLeft(loserWins && !_model.Settings.ForwardOnly);
        }

        /// <summary>
        /// Shows the symbols riding with their bars or staying on the axis.
        /// </summary>
        private void ShowSymbols()
        {
            // The axis mark goes away in forward-only mode, and the axis line shows only when
            // symbols ride on a two-sided track. Existing runners get the new flags here; new ones
            // get them in Run.
            bool riding = _model.Settings.Riding;
            bool forward = _model.Settings.ForwardOnly;
            _model.SymbolsRide = riding ? Visibility.Visible : Visibility.Collapsed;
            _model.SymbolsStay = riding ? Visibility.Collapsed : Visibility.Visible;
            _model.AxisMark = forward ? Visibility.Collapsed : Visibility.Visible;
            _model.AxisLine = riding && !forward ? Visibility.Visible : Visibility.Collapsed;
            foreach (RaceRunner runner in _model.Runners)
            {
                runner.Rides = riding;
                runner.ForwardOnly = forward;
            }

            LayOutBars();
        }

        /// <summary>
        /// Starts the race from the settings, live or as a replay. Starting values, last values,
        /// the raced set and the scale's memory are all reset, so every runner is measured from its
        /// next update; runners are kept but marked not started.
        /// </summary>
        private void Start()
        {
            _guns.Clear();
            _lastBasedOn.Clear();
            _widestCell = 0;
            _raced.Clear();

            _reachedBehind = _reachedAhead = 0;
            _bothAt = null;
            _easingBehind = _easingAhead = 0;

            foreach (RaceRunner runner in _runners.Values)
            {
                runner.Started = false;
            }

            _startedAt = GuiEnvironment.GetNowInLocalTimeZone();
            _paused = false;
            _model.Running = true;

            // A race of symbols has no list to replay, so it runs live instead.
            _replaying = _replayAsked || Replays(_model.Settings.PlaybackReplay, TradingNow());
            // A symbol race has no list configuration, so a replay it asks for is refused, and it
            // runs live with the usual length and subscription.
            bool emptyHanded = string.IsNullOrEmpty(_config);
            _replayRefused = _replaying && emptyHanded;
            if (_replayRefused)
            {
                _replaying = false;
                _model.Steady = _replaying;
                DropHistory();
                _model.RaceLength = _model.Settings.Minutes + " MIN RACE";
                _model.Stamp = "";
                Subscribe();
                _model.Status = NoListToReplay;
                return;
            }

            _model.Steady = _replaying;
            if (_replaying)
            {
                StartReplay();
                return;
            }

            // A live start lets go of anything left from a replay before it subscribes.
            DropHistory();
            _model.Status = "Running";
            _model.RaceLength = _model.Settings.Minutes + " MIN RACE";
            _model.Stamp = "";
            Subscribe();
        }

        /// <summary>
        /// A replay runs the chosen trading day from the open to the close.
        /// </summary>
        private void StartReplay()
        {
            // Cancels the live list request and stops the feeds, so only fetched moments move the
            // runners. ReplayDay picks the day in market time, and its open and close are
            // converted into the server's time zone.
            _requestToken?.Cancel();
            _requestToken = null;
            DropHistory();
            _feeds.StopAll();
            DateTime day = ReplayDay(
                GuiEnvironment.GetNowInMarketTimeZone(),
                _model.Settings.ReplayToday,
                d => GuiEnvironment.IsMarketClosed(d),
                MarketOpenOn,
                MarketCloseOn);
            TimeZoneInfo marketZone = GuiEnvironment.GetMarketTimeZone();
            _replayAt = GuiEnvironment.ConvertTimeCheckingKindProperty(
                MarketOpenOn(day), marketZone, ServerFormats.CurrentTimeZone);
            _replayEnd = GuiEnvironment.ConvertTimeCheckingKindProperty(
                MarketCloseOn(day), marketZone, ServerFormats.CurrentTimeZone);
            _model.ReplayMoment = _replayAt.ToString("ddd M/d h:mm tt");
            // Subscribe still runs. A list race gets its name and metrics from the new request's
            // metadata while OnRowData drops its rows during the replay, and a symbol race only
            // resets its lining up and follows no feeds; the status is set afterwards so the
            // lining-up message does not remain.
            Subscribe();
            _model.Status = "Replay";
            // Requests start at the open and move one step at a time toward the close.
            _fetchAt = _replayAt;
            ShowReplayLength();
            RequestHistory();
        }

        /// <summary>
        /// One replay minute is played each second, so the race's length follows the length of the day.
        /// </summary>
        private void ShowReplayLength()
        {
            // One step is played per clock second. For example, a session 390 market minutes long
            // gives 390 steps, and 390 / 60 = 6.5 is shown as "6.5 MIN RACE".
            double minutes = (_replayEnd - _replayAt).TotalMinutes / ReplayMinutesPerTick;
            _model.RaceLength = (minutes / FirstMinute).ToString("0.#") + " MIN RACE";
        }

        /// <summary>Market minutes a replay step moves on.</summary>
        private const int ReplayMinutesPerTick = 1;

        /// <summary>
        /// Whether the race replays the day instead of following it - asked for by the setting,
        /// or because the market is not trading.
        /// </summary>
        public static bool Replays(bool replaySetting, bool trading)
        {
            // For example, with the setting off, the race follows the market while it trades and
            // replays once it stops.
            return replaySetting || !trading;
        }

        /// <summary>
        /// Whether the market is open now, or in pre or post market on a trading day.
        /// </summary>
        internal static bool TradingNow()
        {
            // True during the regular session, and during pre or post market on a day the market
            // is not closed.
            DateTime now = GuiEnvironment.GetNowInLocalTimeZone();
            return GuiEnvironment.IsMarketOpenNow()
                || (!GuiEnvironment.IsMarketClosed(now)
                    && (GuiEnvironment.IsPreMarket(now) || GuiEnvironment.IsPostMarket(now)));
        }

        /// <summary>
        /// Extended hours are asked for only while trading outside the regular session.
        /// </summary>
        public static bool AsksForExtendedHours(bool tradingNow, bool marketOpenNow)
        {
            // Pre or post market gives true; the regular session and closed days give false.
            return tradingNow && !marketOpenNow;
        }

        /// <summary>
        /// A streaming request saved to the recent list, with metadata, for the given number of
        /// rows.
        /// </summary>
        public static TopListRequest ListRequest(string config, int rows, bool extendedHours)
        {
            return new TopListRequest
            {
                Collaborate = config,
                SaveToMru = true,
                Streaming = true,
                SkipMetaData = false,
                ResultCount = rows,
                OutsideMarketHours = extendedHours,
            };
        }

        /// <summary>
        /// The day a replay plays - today once it has closed (or has opened, when today is wanted),
        /// otherwise the last trading day before it.
        /// </summary>
        public static DateTime ReplayDay(
            DateTime nowInMarketTimeZone,
            bool replayToday,
            Func<DateTime, bool> marketClosedOn,
            Func<DateTime, DateTime> openOn,
            Func<DateTime, DateTime> closeOn)
        {
            // On a trading day after the close, today is played. During the session, today is
            // played only when replayToday is set, and otherwise the day before. Before the open,
            // or on a closed day, it steps back one day at a time past closed days, so a Monday
            // morning goes back to Friday when the weekend days are reported closed.
            DateTime day = nowInMarketTimeZone.Date;
            if (!marketClosedOn(day))
            {
                if (nowInMarketTimeZone >= closeOn(day))
                {
                    return day;
                }

                if (replayToday && nowInMarketTimeZone >= openOn(day))
                {
                    return day;
                }
            }

            day = day.AddDays(-1);
            while (marketClosedOn(day))
            {
                day = day.AddDays(-1);
            }

            return day;
        }

        /// <summary>Only a few moments in flight at once.</summary>
        public static bool MayAskForAMoment(int waiting)
        {
            // With MomentsInFlight at 5, up to five fetches may wait at once.
            return waiting < MomentsInFlight;
        }

        /// <summary>
        /// A moment is shown only when it is later than the one already shown.
        /// </summary>
        public static bool ShowsAMoment(DateTime answered, DateTime shown)
        {
            // The comparison is strictly later, so a repeated answer, or a late one for a moment
            // earlier than the one on screen, is dropped.
            return answered > shown;
        }

        /// <summary>
        /// How many moments may be asked for and waiting at once.
        /// </summary>
        public const int MomentsInFlight = 5;

        /// <summary>
        /// Milliseconds after which a moment that has not answered is let go.
        /// </summary>
        public const double MomentPatience = 60000;

        /// <summary>
        /// Midnight of the day plus the minutes until the open, in whatever zone the day is given
        /// in; StartReplay passes a day in the market zone.
        /// </summary>
        internal static DateTime MarketOpenOn(DateTime day)
        {
            return day.Date.AddMinutes(MarketHoursSettingsModel.MINUTES_UNTIL_MARKET_OPEN);
        }

        internal static DateTime MarketCloseOn(DateTime day)
        {
            // Half days close earlier, as HolidayManager reports them.
            DateTime open = MarketOpenOn(day);
            return open.AddMinutes(HolidayManager.Instance().IsHalfDay(day.Date)
                ? MarketHoursSettingsModel.MARKET_OPEN_MINUTES_HALF_DAY
                : MarketHoursSettingsModel.MARKET_OPEN_MINUTES_FULL_DAY);
        }

        /// <summary>How many moments may be asked for or waiting in all.</summary>
        private const int Lookahead = MomentsInFlight + 1;

        /// <summary>
        /// Asks for the next moments of the replay, a few at a time, and lets go of any that have
        /// waited too long.
        /// </summary>
        private void RequestHistory()
        {
            // Does nothing without a top list manager or a configuration. Fetches unanswered for
            // longer than MomentPatience, 60 seconds, are let go first. Requests are then added
            // while fewer than MomentsInFlight are waiting, fewer than Lookahead are waiting or
            // ready together, and the day has not ended; with two moments ready, at most four may
            // be waiting, six in all.
            if (_connectionMaster?.TopListManager == null || string.IsNullOrEmpty(_config))
            {
                return;
            }

            DateTime now = GuiEnvironment.GetNowInLocalTimeZone();
            foreach (Moment moment in _moments.Where(moment => (now - moment.AskedAt).TotalMilliseconds > MomentPatience).ToList())
            {
                LetGo(moment);
            }

            while (MayAskForAMoment(_moments.Count) && _moments.Count + _ready.Count < Lookahead && _fetchAt <= _replayEnd)
            {
                DateTime at = _fetchAt;
                // Each moment asks for the list as it stood at that exact time, with the same row
                // count as a live race.
                string config = _config + "&hist=1&exact_time=" + ServerFormats.ToTimeT(at) + "&count=" + Pool();
                TopList fetch = _connectionMaster.TopListManager.GetTopList(config);
                // A failed fetch stops this round without moving _fetchAt, so the same moment is
                // asked for again on the next call.
                if (fetch == null)
                {
                    return;
                }

                _fetchAt = at.AddMinutes(ReplayMinutesPerTick);
                _moments.Add(new Moment { List = fetch, At = at, AskedAt = now });
                fetch.TopListData += History_TopListData;
                fetch.Start();
            }
        }

        /// <summary>
        /// Detaches from a moment's fetch and stops it.
        /// </summary>
        private void LetGo(Moment moment)
        {
            // Used for answers, timeouts and every drop. Detaching the handler means any later
            // data from this fetch is not handled.
            moment.List.TopListData -= History_TopListData;
            moment.List.Stop();
            _moments.Remove(moment);
        }

        private void DropHistory()
        {
            // Iterates over a copy because LetGo removes from _moments.
            foreach (Moment moment in _moments.ToList())
            {
                LetGo(moment);
            }

            // Resetting the shown moment, the ready queue, the priming and the stall lets the next
            // replay start from nothing.
            _shownMoment = DateTime.MinValue;
            _ready.Clear();
            _primed = false;
            _stalledSince = null;
        }

        /// <summary>
        /// Answers arrive from the fetch and are posted to _ui. An answer whose fetch is no longer
        /// in _moments has already been let go and is ignored; a known fetch is let go at once,
        /// since each fetch stands for one moment.
        /// </summary>
        private void History_TopListData(List<RowData> rows, DateTime? start, DateTime? end, TopList sender)
        {
            MiscHelper.BeginInvokeIfRequired(_ui, new MethodInvoker(delegate ()
            {
                Moment moment = _moments.FirstOrDefault(m => m.List == sender);
                if (moment == null)
                {
                    return;
                }

                LetGo(moment);
                // Answers that arrive after the replay ended, that are at or before the moment on
                // screen, or that carry no rows are dropped.
                if (!_replaying || !ShowsAMoment(moment.At, _shownMoment) || rows == null)
                {
                    return;
                }

                // Keyed by market moment, so _ready keeps answers in time order; a second answer
                // for the same moment replaces the first.
                _ready[moment.At] = rows;
                // The first moment of a replay is shown as soon as it arrives, instead of at the
                // next clock tick.
                if (!_primed)
                {
                    StepReplay();
                }

                RequestHistory();
            }));
        }

        /// <summary>
        /// Shows the next moment that has arrived. Earlier moments still in flight are waited on
        /// for a while, then given up.
        /// </summary>
        private void StepReplay()
        {
            // Called on each clock tick of a replay and when the first answer arrives.
            if (!_replaying)
            {
                return;
            }

            DateTime now = GuiEnvironment.GetNowInLocalTimeZone();
            // With nothing ready, the replay finishes only when the whole day has been asked for
            // and nothing is still waiting.
            bool ended = _fetchAt > _replayEnd;
            if (_ready.Count == 0)
            {
                if (ended && _moments.Count == 0)
                {
                    FinishReplay();
                }

                return;
            }

            // The earliest moment that has arrived. Moments earlier than it that are still in
            // flight are waited on, because once it is shown ShowsAMoment would drop them.
            DateTime next = _ready.Keys[0];
            List<Moment> ahead = _moments.Where(m => m.At < next).ToList();
            // At the first step the earlier moments are let go instead of waited on, so the replay
            // begins at once.
            if (!_primed)
            {
                foreach (Moment moment in ahead)
                {
                    LetGo(moment);
                }

                ahead.Clear();
                _primed = true;
            }

            // Later steps wait up to StallPatience, 2.5 seconds from when the wait began. An
            // earlier moment that arrives in time becomes the earliest key on a later step; after
            // the wait, the earlier moments are let go and this one is shown.
            if (ahead.Count > 0)
            {
                if (!_stalledSince.HasValue)
                {
                    _stalledSince = now;
                }

                if ((now - _stalledSince.Value).TotalMilliseconds < StallPatience)
                {
                    return;
                }

                foreach (Moment moment in ahead)
                {
                    LetGo(moment);
                }
            }
            _stalledSince = null;

            // The moment leaves the queue and becomes the shown one before Take runs, so any later
            // answer for it is dropped.
            List<RowData> rows = _ready.Values[0];
            _ready.RemoveAt(0);
            _shownMoment = next;
            _replayAt = next;
            _model.ReplayMoment = _replayAt.ToString("ddd M/d h:mm tt");
            _model.Stamp = "Replay · " + _replayAt.ToString("M/d h:mm tt");
            Take(rows);
            RequestHistory();
        }

        /// <summary>
        /// The end of a replay records the podium as a race's finish does.
        /// </summary>
        private void FinishReplay()
        {
            // Takes the same finishing steps as a timed race. The podium is recorded, the clock
            // stops, pending moments are let go and the feeds stop, and AutoReRun starts the next
            // race.
            RecordPodium(true);
            _model.Running = false;
            _model.Status = "Finished";
            _startedAt = null;
            DropHistory();
            _feeds.StopAll();
            _model.Steady = _replaying;
            if (_model.Settings.AutoReRun)
            {
                Start();
            }
        }

        private void Pause()
        {
            // Pausing does nothing when no race is running.
            if (!_model.Running)
            {
                return;
            }

            _paused = !_paused;
            DateTime now = GuiEnvironment.GetNowInLocalTimeZone();
            // Time spent paused does not count toward the race's length.
            if (_paused)
            {
                // For example, a race started at 10:00:00, paused at 10:02:00 and resumed at
                // 10:05:00 has its start moved to 10:03:00, so the clock again reads 00:02:00.
                _pausedAt = now;
            }
            else if (_startedAt.HasValue)
            {
                _startedAt = _startedAt.Value + (now - _pausedAt);
            }

            _model.Status = _paused ? "Paused" : "Running";
        }

        /// <summary>
        /// Starts a replay, or stops the one asked for.
        /// </summary>
        private void ToggleReplay()
        {
            // If an asked-for replay is running, it stops; otherwise a replay is asked for and the
            // race restarts into it. The finally block refreshes the button label even when the
            // work throws, before Guarded catches the exception.
            try
            {
                if (_replayAsked && _model.Running)
                {
                    _replayAsked = false;
                    StopRace();
                    return;
                }

                _replayAsked = true;
                Restart();
            }
            finally
            {
                ShowReplayLabel();
            }
        }

        /// <summary>
        /// The replay button reads STOP while an asked-for replay runs.
        /// </summary>
        private void ShowReplayLabel()
        {
            // The label also shrinks to the symbol alone when Fit finds the window narrow.
            bool on = _replayAsked && _model.Running;
            _model.ReplayLabel = on
                ? (_wideButtons ? "■  STOP" : "■")
                : (_wideButtons ? "⏪  REPLAY" : "⏪");
        }

        /// <summary>
        /// Keeps the runners and starts the race again from zero.
        /// </summary>
        private void Restart()
        {
            // Unlike Start alone, every runner's delta, extent, bar width and text are zeroed, so
            // the bars redraw from the axis before fresh data arrives.
            _guns.Clear();
            _lastBasedOn.Clear();
            _widestCell = 0;
            _raced.Clear();
            _reachedBehind = _reachedAhead = 0;
            _bothAt = null;
            foreach (RaceRunner runner in _runners.Values)
            {
                runner.Started = false;
                runner.Delta = 0;
                runner.Extent = 0;
                runner.BarWidth = 0;
                runner.DeltaText = "";
            }

            Start();
        }

        /// <summary>
        /// When no quote has arrived within the grid wait, the status says nothing is trading.
        /// </summary>
        private void SayIfNothingArrives()
        {
            // Only a live race with no collected quotes, past its grid wait and still showing a
            // waiting status gets this message. _latest fills only in a symbol race, so a list
            // race passes the quote check whenever its status is still a waiting one.
            if (_replaying || _latest.Count > 0)
            {
                return;
            }

            if (GuiEnvironment.GetNowInLocalTimeZone() < _gridUntil)
            {
                return;
            }

            if (!StillWaiting(_model.Status))
            {
                return;
            }

            _model.Status = _replayRefused ? NothingTradingNoReplay : NothingTrading;
        }

        /// <summary>
        /// The first tick only decides how to begin.
        /// </summary>
        private void Tick()
        {
            if (_opening)
            {
                // The flag is cleared before the work runs, so a failing start is not tried again
                // on every tick.
                _opening = false;
                Guarded(delegate
                {
                    // Auto start, or a market that is not trading, starts at once, and Start then
                    // picks a replay when the market is not trading; otherwise the race only
                    // subscribes and waits for Play.
                    if (_model.Settings.AutoStartOnLoad || !TradingNow())
                    {
                        Start();
                    }
                    else
                    {
                        Subscribe();
                    }
                });
                return;
            }

            Guarded(Run);
            ShowReplayLabel();
            LogRaceSecond();
            KeepPodiumToday();
            // For example "1 symbol" or "12 symbols".
            _model.FieldSize = _runners.Count + (_runners.Count == 1 ? " symbol" : " symbols");
        }

        /// <summary>
        /// Any exception stops the race clock and the replay and shows the exception's type and
        /// message in the stamp, so one bad update does not escape an event handler.
        /// </summary>
        private void Guarded(Action work)
        {
            try
            {
                work();
            }
            catch (Exception exception)
            {
                _model.Status = "Stopped";
                _model.Stamp = exception.GetType().Name + ": " + exception.Message;
                _replaying = false;
                _startedAt = null;
            }
        }

        /// <summary>
        /// Advances the clock each second. A replay plays one moment per tick and tops up its
        /// requests, while a live race finishes once its clock reaches the set minutes.
        /// </summary>
        private void Run()
        {
            if (!_startedAt.HasValue || _paused)
            {
                return;
            }

            TimeSpan elapsed = GuiEnvironment.GetNowInLocalTimeZone() - _startedAt.Value;
            _model.Clock = elapsed.ToString(@"hh\:mm\:ss");
            SayIfNothingArrives();
            if (_replaying)
            {
                StepReplay();
                RequestHistory();
                return;
            }

            _model.Stamp = GuiEnvironment.GetNowInLocalTimeZone().ToString("M/d/yyyy h:mm:ss tt");
            // With Minutes at 5, the race finishes on the first tick at or after 00:05:00.
            if (elapsed.TotalMinutes >= _model.Settings.Minutes)
            {
                RecordPodium(false);
                _model.Running = false;
                _model.Status = "Finished";
                _startedAt = null;
                _feeds.StopAll();
                _model.Steady = _replaying;
                if (_model.Settings.AutoReRun)
                {
                    Start();
                }
            }
        }

        /// <summary>
        /// A symbol race lines up from its feeds: any list request is cancelled, collected quotes
        /// are dropped and the grid wait begins, and the feeds are followed only when live. A list
        /// race needs a send manager and a configuration, and sends a fresh request for Pool rows
        /// with the standard columns plus FCP, FCD and SmartStopD.
        /// </summary>
        private void Subscribe()
        {
            if (_symbols != null)
            {
                _requestToken?.Cancel();
                _requestToken = null;
                _latest.Clear();
                _fieldSet = false;
                _took = GuiEnvironment.GetNowInLocalTimeZone();
                _gridUntil = _took.AddMilliseconds(GridWait);
                _model.Status = LiningUp;
                if (!_replaying)
                {
                    _feeds.Follow(_symbols, BasedOnWireName);
                }

                return;
            }

            if (_sendManager == null || string.IsNullOrEmpty(_config))
            {
                return;
            }

            _requestToken?.Cancel();
            // Whether to ask for extended hours comes from ExtendedHoursNow, a settable function.
            TopListRequest request = ListRequest(_config, Pool(), ExtendedHoursNow());
            request.AddStandardRowDataColumns();
            request.AddExtraColumn("FCP");
            request.AddExtraColumn("FCD");
            request.AddExtraColumn("SmartStopD");
            _requestToken = request.Send(_sendManager, this, null);
        }

        /// <summary>
        /// Rows may arrive off the UI thread and are posted to _ui. Rows for a stale token are
        /// dropped, and rows that arrive during a replay or a pause are dropped as well, not
        /// queued.
        /// </summary>
        void TopListRequest.Listener.OnRowData(List<RowData> rows, DateTime? start, DateTime? end, TopListRequest.Token requestToken)
        {
            MiscHelper.BeginInvokeIfRequired(_ui, new MethodInvoker(() =>
            {
                if (requestToken != _requestToken)
                {
                    return;
                }

                if (_replaying || _paused)
                {
                    return;
                }

                Take(rows);
            }));
        }

        /// <summary>
        /// The list's name retitles the race. The metric choices are rebuilt from the columns that
        /// have a description; when two columns share a description the later wire name wins, and
        /// the metric in use is kept at the top even when the list lacks it.
        /// </summary>
        void TopListRequest.Listener.OnMetaData(TopListRequest.Token requestToken)
        {
            MiscHelper.BeginInvokeIfRequired(_ui, new MethodInvoker(() =>
            {
                if (requestToken != _requestToken)
                {
                    return;
                }

                TopListInfo info = requestToken.GetMetaData();
                if (info == null)
                {
                    return;
                }

                _listName = info.WindowName ?? "";
                Retitle();
                if (info.Columns == null)
                {
                    return;
                }

                _model.Metrics.Clear();
                _columns.Clear();
                foreach (ColumnInfo column in info.Columns)
                {
                    if (!string.IsNullOrWhiteSpace(column.Description))
                    {
                        _model.Metrics.Add(column.Description);
                        _columns[column.Description] = column.WireName;
                    }
                }

                if (!_model.Metrics.Contains(_model.Settings.BasedOnName))
                {
                    _model.Metrics.Insert(0, _model.Settings.BasedOnName);
                }
            }));
        }

        /// <summary>
        /// Sends the same request again and stores its new token, so any late callbacks from the
        /// dropped request are ignored.
        /// </summary>
        void TopListRequest.Listener.OnDisconnect(TopListRequest.Token requestToken)
        {
            MiscHelper.BeginInvokeIfRequired(_ui, new MethodInvoker(() =>
            {
                if (requestToken != _requestToken)
                {
                    return;
                }

                _requestToken = requestToken.GetRequest().Send(_sendManager, this, null);
            }));
        }

        /// <summary>
        /// How many rows are asked for - more than the lanes when symbols may be replaced.
        /// </summary>
        private int Pool()
        {
            // Asking for more rows than lanes lets replacements come in from below. For example,
            // 10 lanes ask for max(25, 40) = 40 rows, 3 lanes ask for 25, and 20 lanes are capped
            // at 60; without replacing, the lane count alone is asked for, and at least one row.
            int lanes = Math.Max(1, _model.Settings.Lanes);
            if (!_model.Settings.ReplaceSymbols)
            {
                return lanes;
            }

            return Math.Min(60, Math.Max(25, lanes * 4));
        }

        /// <summary>
        /// Turns a batch of rows into the field. Each row with a symbol becomes a contender whose
        /// delta is either the metric's move since its starting value or the raw metric. The best
        /// contenders fill the lanes through Run, and with replacing on, the rest are seen off.
        /// </summary>
        private void Take(List<RowData> rows)
        {
            if (rows == null)
            {
                return;
            }

            int lanes = Math.Max(1, _model.Settings.Lanes);
            bool sinceTheGun = _model.Settings.MeasureDelta;
            bool replace = _model.Settings.ReplaceSymbols;
            List<Contender> pool = new List<Contender>();
            foreach (RowData row in rows)
            {
                // Rows without a symbol are skipped.
                if (!row.Data.TryGetValue("c_D_Symbol", out object value) || value == null)
                {
                    continue;
                }

                string symbol = value.ToString();
                SmartStopCache.Note(symbol, row);
                double? basedOn = BasedOnOf(row);
                if (basedOn.HasValue)
                {
                    _lastBasedOn[symbol] = basedOn.Value;
                    _snapFresh++;
                }
                else
                {
                    _snapHeld++;
                }

                // A symbol seen for the first time with no metric value cannot start, so it is
                // skipped.
                bool hasGun = _guns.TryGetValue(symbol, out Gun gun);
                if (!hasGun && !basedOn.HasValue)
                {
                    continue;
                }

                double current;
                // A runner whose row lacks the metric keeps racing on its last known value.
                if (basedOn.HasValue)
                {
                    current = basedOn.Value;
                }
                else if (!_lastBasedOn.TryGetValue(symbol, out current))
                {
                    continue;
                }

                double price = CommonAlertFields.GetPrice(row, 0);
                // The first usable row fixes the symbol's starting values. For example, with
                // MeasureDelta on, a start of 1.20 and a current value of 1.75 give a delta of
                // 0.55; with it off, the delta is 1.75.
                if (!hasGun)
                {
                    gun = new Gun { BasedOn = current, Price = price, Fcd = row.GetAsDouble("c_FCD", 0) };
                    _guns[symbol] = gun;
                }

                pool.Add(new Contender
                {
                    Symbol = symbol,
                    Row = row,
                    BasedOn = current,
                    Price = price,
                    Gun = gun,
                    Delta = sinceTheGun ? current - gun.BasedOn : current,
                });
            }

            LogRaceUpdate(pool, sinceTheGun);
            // An empty batch and a batch of rows with no usable symbol get different messages.
            if (pool.Count == 0)
            {
                if (rows.Count == 0)
                {
                    _model.Status = _replaying ? "Replay - no rows" : "No rows";
                    return;
                }

                _model.Status = "Rows with no symbols (" + rows.Count + ")";
                return;
            }

            if (_replaying && "Replay - waiting for data" == _model.Status)
            {
                _model.Status = "Replay";
            }
            else if (!_replaying && StillWaiting(_model.Status))
            {
                _model.Status = "Running";
            }

            // Sorts best first. Runners already racing get the margin added in the winning
            // direction, so a newcomer must beat them by more than the margin to take their lane:
            // with gainers winning and a margin of 0.1, a runner at 2.00 scores 2.10 and stays
            // ahead of a newcomer at 2.05.
            if (replace)
            {
                bool loserWins = _model.Settings.LoserWins;
                double margin = Spread(pool);
                pool.Sort((a, b) =>
                {
                    double y = a.Delta + Held(a.Symbol, margin, loserWins);
                    double z = b.Delta + Held(b.Symbol, margin, loserWins);
                    return loserWins ? y.CompareTo(z) : z.CompareTo(y);
                });
            }

            // Run uses 40% of the spread as the move needed to mark a runner up or down.
            double step = Spread(pool) * 0.4;
            List<string> present = new List<string>();
            // Only the first contenders up to the lane count run; without replacing, they come in
            // the list's own order.
            foreach (Contender contender in pool.Take(lanes))
            {
                present.Add(contender.Symbol);
                Run(contender, sinceTheGun, step);
            }

            if (replace)
            {
                // When the pool fills every lane, runners pushed out are seen off at once. With a
                // short pool, they leave after MissingFor updates in a row without them, which is
                // 3.
                bool full = pool.Count >= lanes;
                foreach (RaceRunner runner in _model.Runners.Where(r => !present.Contains(r.Symbol)).ToList())
                {
                    if (!full && ++runner.Missing < MissingFor)
                    {
                        continue;
                    }

                    SeeOff(runner);
                }
            }

            // Live races keep the feeds on the symbol list, or, in a list race, on the runners now
            // racing.
            if (!_replaying)
            {
                _feeds.Follow(_symbols ?? _model.Runners.Select(r => r.Symbol).ToList(), BasedOnWireName);
            }

            LayOutBars();
            Rank();
            Order();
        }

        /// <summary>
        /// Called by the feeds, so it only records the trade under the lock and leaves the work to
        /// Catchup.
        /// </summary>
        private void Traded(string symbol, double price, double dollars, double percent)
        {
            lock (_tickGate)
            {
                _ticks[symbol] = new double[] { price, dollars, percent };
            }
        }

        /// <summary>
        /// Runs once a second. The trades are copied and cleared under the lock and applied outside
        /// it, so Traded is blocked only briefly. Bars are laid out only if a trade reached a
        /// runner, and ranking waits for RankEvery.
        /// </summary>
        private void Catchup()
        {
            if (Gone || _replaying || !_model.Running || _paused)
            {
                return;
            }

            Dictionary<string, double[]> moves;
            lock (_tickGate)
            {
                if (_ticks.Count == 0)
                {
                    return;
                }

                moves = new Dictionary<string, double[]>(_ticks);
                _ticks.Clear();
            }

            bool applied = false;
            foreach (KeyValuePair<string, double[]> move in moves)
            {
                applied |= Apply(move.Key, move.Value[0], move.Value[1], move.Value[2]);
            }

            if (!applied)
            {
                return;
            }

            LayOutBars();
            if ((GuiEnvironment.GetNowInLocalTimeZone() - _ranked).TotalMilliseconds >= RankEvery)
            {
                Rank();
            }
        }

        private bool Apply(string symbol, double price, double dollars, double percent)
        {
            // Trades for unknown symbols, leaving runners, runners without a row, or symbols
            // without a starting value change nothing.
            if (!_runners.TryGetValue(symbol, out RaceRunner runner) || runner.Leaving || runner.Row == null
                || !_guns.TryGetValue(symbol, out Gun gun))
            {
                return false;
            }

            // The trade is written into the runner's row, so the numbers and GetSortedRaceData see
            // the traded values.
            runner.Row.Data["c_Price"] = price;
            runner.Row.Data["c_FCD"] = dollars;
            runner.Row.Data["c_FCP"] = percent;

            // A trade moves the race directly only when it is based on the change from the close.
            string wire = BasedOnWireName;
            if ("c_FCP" == wire || "c_FCD" == wire)
            {
                // For example, racing on c_FCP with MeasureDelta on and a start of 1.0, a trade at
                // +1.4% sets the delta to 0.4. With any other metric the delta stays as it is, and
                // only the price and numbers move.
                double move = "c_FCP" == wire ? percent : dollars;
                runner.Delta = _model.Settings.MeasureDelta ? move - gun.BasedOn : move;
            }

            runner.Quote(price);
            Numbers(runner, runner.Row, price, _model.Settings.MeasureDelta);
            return true;
        }

        /// <summary>
        /// A quote for one symbol. In a symbol race the quotes also make up the field.
        /// </summary>
        private void Requote(string symbol, RowData row)
        {
            // Quotes are posted to _ui and ignored after closing, during a replay or while paused.
            MiscHelper.BeginInvokeIfRequired(_ui, new MethodInvoker(delegate ()
            {
                if (Gone || _replaying || _paused)
                {
                    return;
                }

                Guarded(delegate ()
                {
                    // In a symbol race the latest quotes make up the field. The first Take waits
                    // until every symbol has quoted or the grid wait has passed, so with four
                    // symbols and three quoted, the first quote at or after the deadline takes
                    // those three. After that, the field is taken again at most once per
                    // TakeEvery.
                    if (_symbols != null)
                    {
                        _latest[symbol] = row;
                        DateTime now = GuiEnvironment.GetNowInLocalTimeZone();
                        if (_fieldSet ? (now - _took).TotalMilliseconds >= TakeEvery : _latest.Count >= _symbols.Count || now >= _gridUntil)
                        {
                            _took = now;
                            _fieldSet = true;
                            Take(_latest.Values.ToList());
                        }
                    }

                    // A quote moves only a runner that is racing and has a starting value.
                    if (!_runners.TryGetValue(symbol, out RaceRunner runner) || runner.Leaving
                        || !_guns.TryGetValue(symbol, out Gun gun))
                    {
                        return;
                    }

                    // The quote's row replaces the runner's row, and the delta changes only when
                    // the row carries the metric.
                    SmartStopCache.Note(symbol, row);
                    double price = CommonAlertFields.GetPrice(row, 0);
                    runner.Row = row;
                    runner.Quote(price);
                    double? basedOn = BasedOnOf(row);
                    if (basedOn.HasValue)
                    {
                        _lastBasedOn[symbol] = basedOn.Value;
                        runner.Delta = _model.Settings.MeasureDelta ? basedOn.Value - gun.BasedOn : basedOn.Value;
                        _quoteFresh++; _secFresh++;
                    }
                    else
                    {
                        _quoteHeld++; _secHeld++;
                    }

                    Numbers(runner, row, price, _model.Settings.MeasureDelta);
                    LayOutBars();
                    if ((GuiEnvironment.GetNowInLocalTimeZone() - _ranked).TotalMilliseconds >= RankEvery)
                    {
                        Rank();
                    }
                });
            }));
        }

        /// <summary>
        /// Marks a runner as leaving and removes it after a short fade, moving the rows below it up.
        /// </summary>
        private void SeeOff(RaceRunner gone)
        {
            // Seeing a runner off twice changes nothing; the first call's timer does the work.
            if (gone.Leaving)
            {
                return;
            }

            gone.Leaving = true;
            // After 450 ms the runner is removed. If it was picked again in the meantime, Run
            // cleared Leaving and the timer does nothing.
            Timer fade = new Timer { Interval = 450 };
            fade.Tick += delegate
            {
                fade.Stop();
                fade.Dispose();
                if (!gone.Leaving || Gone)
                {
                    return;
                }

                int was = _model.Runners.IndexOf(gone);
                _model.Runners.Remove(gone);
                if (was >= 0)
                {
                    // Each row below the removed runner gets one row step of Shift; Shift is set
                    // to zero first so the value changes even when it already held one step.
                    double step = _model.RowHeight + 1;
                    for (int i = was; i < _model.Runners.Count; i++)
                    {
                        _model.Runners[i].Shift = 0;
                        _model.Runners[i].Shift = step;
                    }
                }

                Order();
                // The symbol is dropped from _runners and the feeds only if the stored runner is
                // still this one.
                if (_runners.TryGetValue(gone.Symbol, out RaceRunner still) && still == gone)
                {
                    _runners.Remove(gone.Symbol);
                    _feeds.Drop(gone.Symbol);
                }

                Guarded(LayOutBars);
            };
            fade.Start();
        }

        /// <summary>
        /// A small margin from the range of the deltas, which a runner already in the race keeps.
        /// </summary>
        private static double Spread(List<Contender> pool)
        {
            // Fewer than two contenders give no margin. Otherwise the margin is 5% of the range
            // with a floor of 0.05: deltas from -1 to 3 give 0.2, and deltas from 0 to 0.4 give
            // 0.05.
            if (pool.Count < 2)
            {
                return 0;
            }

            double highest = pool[0].Delta;
            double lowest = pool[0].Delta;
            foreach (Contender contender in pool)
            {
                highest = Math.Max(highest, contender.Delta);
                lowest = Math.Min(lowest, contender.Delta);
            }

            return Math.Max(0.05, (highest - lowest) * 0.05);
        }

        /// <summary>
        /// Newcomers get zero. Runners already in _runners, leaving ones included, get the margin
        /// with the sign that sorts them ahead.
        /// </summary>
        private double Held(string symbol, double margin, bool loserWins)
        {
            if (!_runners.ContainsKey(symbol))
            {
                return 0;
            }

            return loserWins ? -margin : margin;
        }

        /// <summary>
        /// A runner counts as new for NewFor seconds after it joined, which is 6.
        /// </summary>
        private static bool Joining(RaceRunner runner)
        {
            return (GuiEnvironment.GetNowInLocalTimeZone() - runner.Joined).TotalSeconds < NewFor;
        }

        /// <summary>
        /// Puts one contender in its lane, creating the runner on first sight.
        /// </summary>
        private void Run(Contender contender, bool sinceTheGun, double step)
        {
            if (!_runners.TryGetValue(contender.Symbol, out RaceRunner runner))
            {
                // A symbol that raced earlier since the start comes back marked as returned. Its
                // logo is fetched by callback, and its arriving state is cleared after 90 ms
                // unless the window is gone.
                runner = new RaceRunner(contender.Symbol)
                {
                    Returned = _raced.Contains(contender.Symbol),
                    Joined = GuiEnvironment.GetNowInLocalTimeZone(),
                };
                _runners[contender.Symbol] = runner;
                _model.Runners.Add(runner);
                runner.Rides = _model.Settings.Riding;
                runner.Finishes = _podium.Finishes(contender.Symbol);
                runner.ForwardOnly = _model.Settings.ForwardOnly;
                RaceRunner waiting = runner;
                RaceLogos.Fetch(contender.Symbol, logo => waiting.Logo = logo);
                Timer arrived = new Timer { Interval = 90 };
                arrived.Tick += delegate
                {
                    arrived.Stop();
                    arrived.Dispose();
                    if (!Gone)
                    {
                        waiting.Arriving = false;
                    }
                };
                arrived.Start();
            }

            // Being picked again cancels a pending see-off and resets the missing count.
            runner.Leaving = false;
            runner.Missing = 0;
            runner.Row = contender.Row;
            runner.InPosition = CheckRacePositionFunction != null && CheckRacePositionFunction(contender.Symbol);
            runner.Quote(contender.Price);
            runner.StartBasedOn = contender.Gun.BasedOn;
            runner.StartPrice = contender.Gun.Price;
            runner.StartFcd = contender.Gun.Fcd;
            runner.Started = true;
            _raced.Add(contender.Symbol);
            // While new, the runner is marked New or Back, and the mark's reference point is its
            // current delta.
            if (Joining(runner))
            {
                runner.DriftState = runner.Returned ? "Back" : "New";
                runner.DriftGlyph = runner.Returned ? "" : "◆";
                runner.MarkFrom = contender.Delta;
            }
            else if (!_model.Settings.RankRows)
            {
                // Without ranking, the mark follows the delta, and the threshold is never below
                // 0.02. With a step of 0.04, a runner marked at 1.00 that reaches 1.05 turns Up
                // and is marked again from 1.05; quiet updates add to its drift age, and the mark
                // turns Steady when that age reaches HoldMark.
                double moved = contender.Delta - runner.MarkFrom;
                double least = Math.Max(0.02, step);
                if (moved >= least)
                {
                    runner.DriftState = "Up";
                    runner.DriftGlyph = "▲";
                    runner.MarkFrom = contender.Delta;
                }
                else if (moved <= -least)
                {
                    runner.DriftState = "Down";
                    runner.DriftGlyph = "▼";
                    runner.MarkFrom = contender.Delta;
                }
                else if ("Steady" != runner.DriftState && ++runner.DriftAge >= HoldMark)
                {
                    runner.DriftState = "Steady";
                    runner.DriftGlyph = "";
                    runner.MarkFrom = contender.Delta;
                }
            }

            runner.Delta = contender.Delta;
            Numbers(runner, contender.Row, contender.Price, sinceTheGun);
        }

        private void Numbers(RaceRunner runner, RowData row, double price, bool sinceTheGun)
        {
            // The move is the dollar change since the start, or since the close when the race does
            // not measure from the start. The day text reads, for example, "+1.23  (+0.50%)", and
            // a change under half a cent counts as flat.
            runner.DeltaText = Label(runner.Delta);
            double moved = sinceTheGun
                ? row.GetAsDouble("c_FCD", 0) - runner.StartFcd
                : row.GetAsDouble("c_FCD", 0);
            runner.MoveText = (moved >= 0 ? "+" : "") + moved.ToString("N2");
            double dollars = row.GetAsDouble("c_FCD", 0);
            double percent = row.GetAsDouble("c_FCP", 0);
            runner.DayUp = dollars >= 0;
            runner.DayFlat = Math.Abs(dollars) < 0.005;
            runner.DayText = (dollars >= 0 ? "+" : "") + dollars.ToString("N2")
                + "  (" + (percent >= 0 ? "+" : "") + percent.ToString("0.00") + "%)";
        }

        private void Rank()
        {
            // Ranking needs the setting to be on and at least two runners.
            if (!_model.Settings.RankRows || _model.Runners.Count < 2)
            {
                return;
            }

            _ranked = GuiEnvironment.GetNowInLocalTimeZone();
            Dictionary<RaceRunner, int> was = new Dictionary<RaceRunner, int>();
            for (int i = 0; i < _model.Runners.Count; i++)
            {
                was[_model.Runners[i]] = i;
            }

            List<RaceRunner> order = new List<RaceRunner>(_model.Runners);
            // The sign turns every setting into a rule that the higher score leads. Gainers
            // winning with descending order give +1, so the largest delta leads; flipping either
            // setting puts the smallest delta first.
            double sign = (_model.Settings.LoserWins ? -1 : 1) * (_model.Settings.Descending ? 1 : -1);
            // Neighbours swap only when one leads by more than 2% of the largest delta, so near
            // ties keep their places.
            double margin = PassMargin(order.Select(r => r.Delta));
            Overtake(order, r => sign * r.Delta, margin);
            for (int i = 0; i < order.Count; i++)
            {
                int at = _model.Runners.IndexOf(order[i]);
                if (at != i)
                {
                    _model.Runners.Move(at, i);
                }
            }

            // Each runner is shifted by the number of rows it moved: one that rose from place 4 to
            // place 2 gets a Shift of two row steps. Shift is set to zero first so it changes even
            // when it already held that value, and an entering runner gets one step instead.
            double step = _model.RowHeight + 1;
            foreach (RaceRunner runner in _model.Runners)
            {
                int before = was[runner];
                int place = _model.Runners.IndexOf(runner);
                runner.Shift = 0;
                runner.Shift = (before - place) * step;
                if (runner.Entering)
                {
                    runner.Shift = step;
                    runner.Entering = false;
                }

                // New runners keep their New or Back mark. Others turn Up or Down when their place
                // changed, and Steady after HoldMark updates in the same place.
                if (Joining(runner))
                {
                    continue;
                }

                if (place != before)
                {
                    runner.DriftState = place < before ? "Up" : "Down";
                    runner.DriftGlyph = place < before ? "▲" : "▼";
                    runner.DriftAge = 0;
                }
                else if ("Steady" != runner.DriftState && ++runner.DriftAge >= HoldMark)
                {
                    runner.DriftState = "Steady";
                    runner.DriftGlyph = "";
                }
            }

            Order();
        }

        /// <summary>
        /// How far one runner must get past another before they change places.
        /// </summary>
        public static double PassMargin(IEnumerable<double> deltas)
        {
            // For example, deltas of -3 and 1.5 give 3 × 0.02 = 0.06, and no deltas give 0.
            double widest = 0;
            foreach (double delta in deltas)
            {
                widest = Math.Max(widest, Math.Abs(delta));
            }

            return widest * 0.02;
        }

        /// <summary>
        /// Bubbles higher scores forward, swapping neighbours only when the one behind leads by more than the margin.
        /// </summary>
        public static void Overtake<T>(IList<T> order, Func<T, double> score, double margin)
        {
            // Makes at most one pass per item and stops at the first pass with no swap. With a
            // margin of 0.06, scores of 1.00 then 1.05 stay as they are, while 1.00 then 1.10
            // swap.
            for (int pass = 0; pass < order.Count; pass++)
            {
                bool swapped = false;
                for (int i = 0; i + 1 < order.Count; i++)
                {
                    if (score(order[i + 1]) - score(order[i]) > margin)
                    {
                        T held = order[i];
                        order[i] = order[i + 1];
                        order[i + 1] = held;
                        swapped = true;
                    }
                }

                if (!swapped)
                {
                    return;
                }
            }
        }

        /// <summary>
        /// Sizes rows, bars, logos and fonts to the track. For example, a 600-pixel track with 10
        /// lanes gives 60-pixel rows, bars of 60 minus 19.2 floored to 40, 34-pixel logos, and a
        /// symbol font of 20.4 when the view is at least 720 pixels wide.
        /// </summary>
        private void Measure()
        {
            int lanes = Math.Max(1, _model.Settings.Lanes);
            double row = Math.Max(26, Math.Min(76, _view.TrackHeight / lanes));
            _model.RowHeight = Math.Floor(row);
            // There is one divider between each pair of lanes, so the lane list is trimmed or
            // grown to the lane count minus one.
            int dividers = Math.Max(0, lanes - 1);
            while (_model.Lanes.Count > dividers)
            {
                _model.Lanes.RemoveAt(_model.Lanes.Count - 1);
            }

            while (_model.Lanes.Count < dividers)
            {
                _model.Lanes.Add(_model.Lanes.Count);
            }

            _model.BarHeight = Math.Floor(Math.Max(9, row - Math.Max(4, row * 0.32)));
            bool logoLeft = GuiEnvironment.AlignSymbolPlusIconLeft;
            _model.LogoSide = logoLeft ? System.Windows.Controls.Dock.Left : System.Windows.Controls.Dock.Right;
            _model.LogoMargin = logoLeft ? new Thickness(0, 0, 9, 0) : new Thickness(9, 0, 0, 0);
            double logo = Math.Floor(Math.Min(34, row - 6));
            _model.LogoSize = Math.Max(10, logo);
            _model.LogoShown = Visibility.Visible;
            _model.InitialFont = Math.Max(7, _model.LogoSize * 0.46);
            // Narrower views scale the symbol font to 90% below 720 pixels and to 82% below 560
            // pixels.
            double scale = _view.RaceWidth >= 720 ? 1 : _view.RaceWidth >= 560 ? 0.9 : 0.82;
            _model.SymbolFont = Math.Max(9, Math.Min(21, row * 0.34) * scale);
            _model.DeltaFont = Math.Max(10, _model.SymbolFont * 0.84);
            _model.PriceFont = _model.SymbolFont;
            _model.DayFont = Math.Max(8, _model.SymbolFont * 0.72);
            _model.DriftFont = Math.Max(8, _model.DeltaFont * 0.8);
            _model.MarkWidth = Math.Round(_model.DriftFont * 0.92);
            _model.MarkThick = Math.Max(2, Math.Round(_model.DriftFont * 0.22));
            _model.MarkGap = new Thickness(0, Math.Max(2, Math.Round(_model.DriftFont * 0.26)), 0, 0);
            _model.MarkDot = Math.Round(_model.DriftFont * 0.92);
            // Fit sets what the width allows, then Shed drops columns until the bars have room.
            Fit(_view.RaceWidth);
            Shed(row);
        }

        private void LogRaceUpdate(List<Contender> pool, bool sinceTheGun)
        {
            try
            {
                // The counters gathered since the last update are read and reset together. Any
                // failure is caught below, so logging cannot interrupt Take.
                int fresh = _snapFresh, held = _snapHeld, qFresh = _quoteFresh, qHeld = _quoteHeld;
                _snapFresh = _snapHeld = _quoteFresh = _quoteHeld = 0;
                int moving = 0;
                double widest = 0;
                foreach (Contender contender in pool)
                {
                    if (Math.Abs(contender.Delta) > 0)
                    {
                        moving++;
                    }
                    if (Math.Abs(contender.Delta) > Math.Abs(widest))
                    {
                        widest = contender.Delta;
                    }
                }

                string elapsed = _startedAt == null ? "-" : ((int)(GuiEnvironment.GetNowInLocalTimeZone() - _startedAt.Value).TotalSeconds) + "s";
                _raceLogger.Value.Log("Race", $"t={elapsed} src={(string.IsNullOrEmpty(_config) ? "symbols" : "list")} metric={(string.IsNullOrEmpty(BasedOnWireName) ? "<none>" : BasedOnWireName)} sinceTheGun={sinceTheGun} replaying={_replaying} field={pool.Count} fresh={fresh} held={held} qfresh={qFresh} qheld={qHeld} moving={moving} widest={widest:0.####} | {string.Join(", ", pool.Take(5).Select(c => $"{c.Symbol} based={c.BasedOn:0.####} gun={c.Gun.BasedOn:0.####} d={c.Delta:0.####}"))}");
            }
            catch (Exception exception)
            {
                exception.ToString();
            }
        }

        private void LogRaceSecond()
        {
            // Logs once a second only during the first FirstMinute seconds of a race, and not at
            // all when no race is timed.
            if (_startedAt == null)
            {
                return;
            }
            try
            {
                double offsetSeconds = (GuiEnvironment.GetNowInLocalTimeZone() - _startedAt.Value).TotalSeconds;
                if (offsetSeconds > FirstMinute)
                {
                    return;
                }

                int fresh = _secFresh, held = _secHeld;
                _secFresh = _secHeld = 0;
                int moved = 0, drawn = 0;
                double widestDelta = 0, widestBar = 0;
                foreach (RaceRunner runner in _runners.Values)
                {
                    if (Math.Abs(runner.Delta) > 0)
                    {
                        moved++;
                    }
                    if (runner.BarWidth > 0)
                    {
                        drawn++;
                    }
                    if (Math.Abs(runner.Delta) > Math.Abs(widestDelta))
                    {
                        widestDelta = runner.Delta;
                    }
                    if (runner.BarWidth > widestBar)
                    {
                        widestBar = runner.BarWidth;
                    }
                }

                _raceLogger.Value.Log("Race", $"second t={(int)offsetSeconds}s src={(string.IsNullOrEmpty(_config) ? "symbols" : "list")} runners={_runners.Count} deltaMoved={moved} widestDelta={widestDelta:0.####} barsDrawn={drawn} widestBar={widestBar:0.#} qfresh={fresh} qheld={held}");
            }
            catch (Exception exception)
            {
                exception.ToString();
            }
        }

        /// <summary>
        /// Drops columns, one level at a time, until the bars have room.
        /// </summary>
        private void Shed(double row)
        {
            // Tries the levels from 0, which carries every column, up to 5, and keeps the first
            // level whose bars get enough room. Bringing back a column needs 95 pixels while
            // keeping the current level needs 70, so columns do not flip on and off at a boundary;
            // if no level fits, level 5 is used.
            int level = 5;
            for (int asked = 0; asked <= 5; asked++)
            {
                Carry(asked, row);
                // Coming back to a level that has been shed asks for more room than holding it.
                double need = asked < _carrying ? 95 : 70;
                if (Bars() >= need)
                {
                    level = asked;
                    break;
                }
            }

            Carry(level, row);
            // A new level starts the widest-chip memory again.
            if (level != _carrying)
            {
                _widestCell = 0;
            }

            _carrying = level;
            // Within one level the chip does not narrow. A wider measurement grows the chip and
            // the axis, and a narrower one is raised back to the remembered width.
            if (_widestCell > _model.ChipWidth)
            {
                _model.ChipWidth = _widestCell;
                _model.Axis = _model.Settings.Riding
                    ? 6
                    : Math.Round(Math.Max(58, Math.Min(260, _widestCell + Flag)));
                Keep();
                return;
            }

            _widestCell = _model.ChipWidth;
        }

        /// <summary>
        /// Which columns are carried at this shed level.
        /// </summary>
        private void Carry(int level, double row)
        {
            // The money column needs level 0 and rows at least 32 pixels tall; the day, price,
            // drift and logo columns go at levels 2, 3, 4 and 5.
            _model.MoneyShown = Seen(row >= 32 && level < 1);
            _model.DayShown = Seen(level < 2);
            _model.PriceShown = Seen(level < 3);
            _model.DriftShown = Seen(level < 4);
            _model.LogoShown = Seen(level < 5);
            FitColumn();
            Keep();
        }

        /// <summary>
        /// The room left for one side's bars.
        /// </summary>
        private double Bars()
        {
            // Half the track less the reserve, with the track at least 120 pixels wide. For
            // example, a 1000-pixel view with a 100-pixel axis leaves (1000 - 100 - 40) / 2 = 430.
            return Math.Max(120, _view.RaceWidth - _model.Axis - 40) / 2 - _model.Reserve;
        }

        private static Visibility Seen(bool shown)
        {
            return shown ? Visibility.Visible : Visibility.Collapsed;
        }

        /// <summary>
        /// What a column needs rounded up to the next step, so the width moves in steps.
        /// </summary>
        private static double Step(double want, double font)
        {
            // For example, a 20-point font gives 26-pixel steps, so a want of 70 becomes 78.
            double size = Math.Max(8, font * 1.3);
            return Math.Ceiling(want / size) * size;
        }

        /// <summary>
        /// Sizes the numbers beside the bars to what they show.
        /// </summary>
        private void Keep()
        {
            // The widths come from the widest texts shown. With no text yet, a sample "-99.99%" is
            // measured; the money and drift columns add room only while they are shown, and a
            // reserve is kept only in forward-only mode.
            double delta = 0, moved = 0;
            foreach (RaceRunner runner in _model.Runners)
            {
                delta = Math.Max(delta, TextWidth(runner.DeltaText, _model.DeltaFont));
                moved = Math.Max(moved, TextWidth(runner.MoveText, _model.DeltaFont));
            }

            if (delta <= 0)
            {
                delta = TextWidth("-99.99%", _model.DeltaFont);
            }

            bool shown = _model.MoneyShown == Visibility.Visible;
            bool drifting = _model.DriftShown == Visibility.Visible;
            double need = delta + (shown ? moved + 9 : 0) + 18
                + (drifting ? Math.Max(TextWidth("▲", _model.DriftFont), _model.MarkWidth) + 5 : 0);
            _model.NumbersWidth = Step(need, _model.DeltaFont);
            // The chip's numbers take the need rounded up to 4 pixels, but no more than the
            // stepped column.
            _model.ChipNumbers = Math.Min(_model.NumbersWidth, Math.Ceiling(need / 4) * 4);
            if (!_model.Settings.ForwardOnly)
            {
                _model.Reserve = 0;
                return;
            }

            _model.Reserve = Math.Round(
                _model.NumbersWidth + 8 + (_model.Settings.Riding ? _model.ChipWidth + Dot : 0));
        }

        private void Fit(double width)
        {
            // A width of 860 pixels or more shows the stamp; 640 or more shows the metric name,
            // the edge labels and the button words.
            bool spacious = width >= 860;
            bool competitive = width >= 640;
            _model.StampShown = spacious ? Visibility.Visible : Visibility.Collapsed;
            _model.BasedOnShown = competitive ? Visibility.Visible : Visibility.Collapsed;
            _model.EdgeLabels = competitive ? Visibility.Visible : Visibility.Collapsed;
            _model.PlayLabel = competitive ? "▶  PLAY" : "▶";
            _model.PauseLabel = competitive ? "❙❙  PAUSE" : "❙❙";
            _model.RestartLabel = competitive ? "↻  RESTART" : "↻";
            _model.SettingsLabel = competitive ? "⚙  SETTINGS" : "⚙";
            _wideButtons = competitive;
            ShowReplayLabel();
        }

        /// <summary>
        /// Sizes the symbol chip to the widest symbol, price and day change shown.
        /// </summary>
        private void FitColumn()
        {
            // Adds up the logo, the position dot, the wider of symbol plus price or day change,
            // and 8 pixels, then rounds up with Step. A symbol that has finishes also makes room
            // for its badge.
            bool priced = _model.PriceShown == Visibility.Visible;
            double symbol = 0;
            foreach (RaceRunner runner in _model.Runners)
            {
                symbol = Math.Max(symbol, TextWidth(runner.Symbol, _model.SymbolFont)
                    + (runner.Finishes > 0 ? TextWidth(runner.Badge, 10.5) + 13 : 0));
            }

            double price = 0;
            if (priced)
            {
                foreach (RaceRunner runner in _model.Runners)
                {
                    price = Math.Max(price, TextWidth(runner.PriceText, _model.PriceFont));
                }
            }

            double logo = _model.LogoShown == Visibility.Visible ? _model.LogoSize + 9 : 0;
            double day = 0;
            if (_model.DayShown == Visibility.Visible)
            {
                foreach (RaceRunner runner in _model.Runners)
                {
                    day = Math.Max(day, TextWidth(runner.DayText, _model.DayFont));
                }
            }

            double position = CheckRacePositionFunction != null ? Dot : 0;
            double want = logo + position + Math.Max(symbol + (priced ? 6 + price : 0), day) + 8;
            _model.ChipWidth = Step(want, Math.Max(_model.SymbolFont, _model.PriceFont));
            // With symbols riding, the axis is a thin 6 pixels; otherwise it holds the chip plus
            // the flag, kept between 58 and 260 pixels.
            _model.Axis = _model.Settings.Riding
                ? 6
                : Math.Round(Math.Max(58, Math.Min(260, _model.ChipWidth + Flag)));
        }

        private double TextWidth(string text, double size)
        {
            // Empty text measures 0. Other text is measured at the view's DPI in the semibold
            // Segoe UI face, with a missing DPI treated as 1.
            if (string.IsNullOrEmpty(text))
            {
                return 0;
            }

            double pixelsPerDip = System.Windows.Media.VisualTreeHelper.GetDpi(_view).PixelsPerDip;
            if (pixelsPerDip <= 0)
            {
                pixelsPerDip = 1;
            }

            return new System.Windows.Media.FormattedText(
                text,
                CultureInfo.CurrentCulture,
                System.Windows.FlowDirection.LeftToRight,
                SymbolFace,
                size,
                System.Windows.Media.Brushes.Black,
                pixelsPerDip).Width;
        }

        private void LayOutBars()
        {
            // Places every bar on one scale. The largest move in each direction sets the reach,
            // and in forward-only mode everything counts as ahead. The scale grows at once but
            // shrinks only after EaseBack updates below its rounded bound, and not within BothFor
            // seconds of both sides having runners, so bars do not jump on every quiet update.
            Measure();
            bool forward = _model.Settings.ForwardOnly;
            double behind = 0;
            double ahead = 0;
            foreach (RaceRunner runner in _model.Runners)
            {
                if (!forward && runner.Delta < 0)
                {
                    behind = Math.Max(behind, -runner.Delta);
                }
                else
                {
                    ahead = Math.Max(ahead, runner.Delta);
                }
            }

            double range = behind + ahead;
            double track = Math.Max(120, _view.RaceWidth - _model.Axis - 40);
            _reachedBehind = Math.Max(_reachedBehind, behind);
            _reachedAhead = Math.Max(_reachedAhead, ahead);
            DateTime now = GuiEnvironment.GetNowInLocalTimeZone();
            if (behind > 0 && ahead > 0)
            {
                _bothAt = now;
            }

            bool both = _bothAt.HasValue && (now - _bothAt.Value).TotalSeconds < BothFor;
            _easingAhead = Bound(ahead) < Bound(_reachedAhead) ? _easingAhead + 1 : 0;
            if (_easingAhead >= EaseBack && !both)
            {
                _reachedAhead = ahead;
                _easingAhead = 0;
            }

            _easingBehind = Bound(behind) < Bound(_reachedBehind) ? _easingBehind + 1 : 0;
            if (_easingBehind >= EaseBack && !both)
            {
                _reachedBehind = behind;
                _easingBehind = 0;
            }

            // The rounded bounds set the panes. A center line splits the track in half; otherwise
            // the behind side gets its share of the bounds, at most 60%, so bounds of 2 behind and
            // 3 ahead give it 40% of the track.
            double boundBehind = Bound(_reachedBehind);
            double boundAhead = Bound(_reachedAhead);
            double bounds = boundBehind + boundAhead;
            bool centered = _model.Settings.CenterLine && !forward && boundBehind > 0;
            _model.LeftPane = centered
                ? Math.Round(track / 2)
                : Math.Round(bounds <= 0 ? 0 : Math.Min(0.6, boundBehind / bounds) * track);
            // Room is kept beyond each bar for its chip and flag, but at most 45% of a pane.
            double riding = !forward && _model.Settings.SymbolsRide ? _model.ChipWidth + 10 : 0;
            double clearance = forward ? 0 : _model.ChipNumbers + riding + Flag + 10;
            double clearLeft = Math.Min(clearance, _model.LeftPane * 0.45);
            double clearRight = Math.Min(clearance, (track - _model.LeftPane) * 0.45);
            double roomLeft = Math.Max(0, _model.LeftPane - _model.Reserve - clearLeft);
            double roomRight = Math.Max(0, track - _model.LeftPane - _model.Reserve - clearRight);
            _model.LeftRoad = Math.Round(Math.Max(0, _model.LeftPane - _model.Reserve));
            _model.RightRoad = Math.Round(Math.Max(0, track - _model.LeftPane - _model.Reserve));
            _model.RoadFrom = new Thickness(forward ? Math.Round(_model.Reserve) : 0, 0, 0, 0);
            _model.RoadLeft = forward ? Visibility.Collapsed : Visibility.Visible;
            _model.RoadRight = Visibility.Visible;
            bool finishRight = forward || !_model.Settings.LoserWins;
            _model.FinishRight = finishRight && boundAhead > 0 ? Visibility.Visible : Visibility.Collapsed;
            _model.FinishLeft = !finishRight && boundBehind > 0 ? Visibility.Visible : Visibility.Collapsed;
            // For example, an 800-pixel track split into 320 and 480 with 80 pixels of clearance
            // leaves 240 and 400; bounds of 2 and 3 give 120 and 133 pixels per unit.
            double perLeft = boundBehind > 0 ? roomLeft / boundBehind : 0;
            double perRight = boundAhead > 0 ? roomRight / boundAhead : 0;
            if (!centered)
            {
                // Both sides share one scale unless the track is centered.
                double scale = double.MaxValue;
                // Only sides that have runners count, so the shared scale is the smaller one, 120
                // in the example, and no bar overruns its side.
                if (behind > 0)
                {
                    scale = Math.Min(scale, perLeft);
                }

                if (ahead > 0)
                {
                    scale = Math.Min(scale, perRight);
                }

                if (scale == double.MaxValue || range <= 0)
                {
                    scale = 0;
                }

                perLeft = perRight = scale;
            }

            foreach (RaceRunner runner in _model.Runners)
            {
                // Each bar is its move times the scale, capped at its room, so in the example a
                // move of 2.5 draws 300 pixels. The chip sits 10 pixels past the bar, but never
                // beyond the road's end less the chip and flag, and not before the axis.
                bool left = !forward && runner.Delta < 0;
                double size = forward ? Math.Max(0, runner.Delta) : Math.Abs(runner.Delta);
                runner.Extent = range <= 0 ? 0 : size / range;
                runner.BarWidth = Math.Min(size * (left ? perLeft : perRight), left ? roomLeft : roomRight);
                double road = left ? _model.LeftRoad : _model.RightRoad;
                double chip = _model.ChipNumbers + riding;
                double at = Math.Max(0, Math.Min(runner.BarWidth + 10, road - chip - Flag));
                runner.ChipAt = left ? new Thickness(0, 0, at, 0) : new Thickness(at, 0, 0, 0);
            }

            Mark(boundBehind, boundAhead, track, perLeft, perRight);
            _model.TicksLeft = behind > 0 ? Visibility.Visible : Visibility.Collapsed;
            _model.TicksRight = ahead > 0 ? Visibility.Visible : Visibility.Collapsed;
        }

        /// <summary>
        /// The next round number (1, 1.5, 2, 3, 5, 7.5 or 10 times a power of ten) above what was reached.
        /// </summary>
        private static double Bound(double reached)
        {
            // For example, 0.37 has magnitude 0.1 and goes to 0.5, while 7.5 is not below 7.5 and
            // goes to 10; zero or less gives 0.
            if (reached <= 0)
            {
                return 0;
            }

            double magnitude = Math.Pow(10, Math.Floor(Math.Log10(reached)));
            foreach (double step in new double[] { 1, 1.5, 2, 3, 5, 7.5 })
            {
                if (reached < step * magnitude)
                {
                    return step * magnitude;
                }
            }

            return 10 * magnitude;
        }

        /// <summary>
        /// Puts the scale's ticks along both sides of the track.
        /// </summary>
        private void Mark(double behind, double ahead, double track, double perLeft, double perRight)
        {
            // Ticks go out from the axis at each step until half a step past the bound, and stop
            // before the room kept for the edge label.
            _model.LeftTicks.Clear();
            _model.RightTicks.Clear();
            bool labelled = _model.EdgeLabels == Visibility.Visible;
            double leftLabel = labelled ? TextWidth(_model.LeftLabel + " ← ", 12.5) + 34 : Dot;
            double rightLabel = labelled ? TextWidth(_model.RightLabel + " → ", 12.5) + 34 : Dot;
            double leftRoom = Math.Max(0, _model.LeftPane - _model.Reserve);
            double rightRoom = Math.Max(0, track - _model.LeftPane - _model.Reserve);
            double leftStep = Step(behind, perLeft, leftRoom);
            for (double value = leftStep; leftStep > 0 && value <= behind + leftStep / 2; value += leftStep)
            {
                double at = value * perLeft;
                if (at > leftRoom - leftLabel)
                {
                    break;
                }

                // Left ticks are placed from the right end of the left room, since that side grows
                // toward the left.
                _model.LeftTicks.Add(new RaceTick(leftRoom - at - 30, Label(-value)) { Line = leftRoom - at });
            }

            double rightStep = Step(ahead, perRight, rightRoom);
            for (double value = rightStep; rightStep > 0 && value <= ahead + rightStep / 2; value += rightStep)
            {
                double at = value * perRight;
                if (at > rightRoom - rightLabel)
                {
                    break;
                }

                _model.RightTicks.Add(new RaceTick(at - 30, Label(value)) { Line = at });
            }
        }

        /// <summary>
        /// A round tick step for a range, kept between 58 pixels apart and what fits in the room.
        /// </summary>
        private static double Step(double range, double perUnit, double room)
        {
            // A quarter of the range is rounded to 1, 2, 2.5, 5 or 10 times a power of ten, then
            // doubled until ticks are at least 58 pixels apart and halved while wider than the
            // room. For example, a range of 3 at 120 pixels per unit gives 0.75, rounded to 1, so
            // ticks are 120 pixels apart.
            if (range <= 0 || perUnit <= 0)
            {
                return 0;
            }

            double rough = range / 4;
            double magnitude = Math.Pow(10, Math.Floor(Math.Log10(rough)));
            double fraction = rough / magnitude;
            double step = (fraction <= 1 ? 1 : fraction <= 2 ? 2 : fraction <= 2.5 ? 2.5 : fraction <= 5 ? 5 : 10) * magnitude;
            while (step * perUnit < 58)
            {
                step *= 2;
            }

            while (step * perUnit > room - Dot && step * perUnit > 24)
            {
                step /= 2;
            }

            return step;
        }

        private string Label(double value)
        {
            // For example, 1.5 gives "+1.50%" with a percent unit, -0.25 gives "-0.25%", and zero
            // gives "0.00%".
            return (value > 0 ? "+" : "") + value.ToString("0.00") + _model.Unit;
        }

        public void RaceOn(string wireName, string name)
        {
            if (string.IsNullOrEmpty(wireName))
            {
                return;
            }

            // Starting values are cleared so the next update measures from the new metric. The
            // code is stored without its "c_" prefix, which BasedOnWireName adds back, so "c_FCP"
            // is stored as "FCP"; no new subscription is made here.
            _guns.Clear();
            _lastBasedOn.Clear();
            _model.Settings.BasedOnCode = wireName.StartsWith("c_") ? wireName.Substring(2) : wireName;
            if (!string.IsNullOrEmpty(name))
            {
                _model.Settings.BasedOnName = name;
            }

            _model.BasedOnName = _model.Settings.BasedOnName;
            Label();
            Retitle();
        }

        public void RaceThese(IEnumerable<string> symbols, string name)
        {
            // Symbols are trimmed and upper-cased, blanks are dropped and duplicates removed, so "
            // abc" and "ABC" race once.
            _symbols = (symbols ?? new List<string>())
                .Where(s => !string.IsNullOrWhiteSpace(s))
                .Select(s => s.Trim().ToUpperInvariant())
                .Distinct()
                .ToList();
            ShowRailState();
            _listName = name ?? "";
            _columns.Clear();
            // A symbol race offers only the change from the close, in percent or in dollars.
            _columns["Change from the close (%)"] = "FCP";
            _columns["Change from the close ($)"] = "FCD";
            _model.Metrics.Clear();
            foreach (string metric in _columns.Keys)
            {
                _model.Metrics.Add(metric);
            }

            if (!string.IsNullOrEmpty(_model.Settings.BasedOnName) && !_model.Metrics.Contains(_model.Settings.BasedOnName))
            {
                _model.Metrics.Insert(0, _model.Settings.BasedOnName);
            }

            // A metric code that is neither of the two falls back to the change in percent.
            if (!_columns.ContainsValue(_model.Settings.BasedOnCode))
            {
                _model.Settings.BasedOnCode = "FCP";
                _model.Settings.BasedOnName = "Change from the close (%)";
                _model.BasedOnName = _model.Settings.BasedOnName;
            }

            Retitle();
            Subscribe();
        }

        public void AlsoFetch(string column)
        {
            // Follows the symbols again only when the feeds report the column as newly added and
            // the race is live.
            if (!_feeds.AlsoFetch(column) || _replaying)
            {
                return;
            }

            List<string> symbols = _symbols ?? _model.Runners.Select(runner => runner.Symbol).ToList();
            _feeds.Follow(symbols, BasedOnWireName);
        }

        private string BasedOnWireName
        {
            get
            {
                // "FCP" becomes "c_FCP", and "c_FCD" is used as it is.
                return _model.Settings.BasedOnCode.StartsWith("c_")
                    ? _model.Settings.BasedOnCode
                    : "c_" + _model.Settings.BasedOnCode;
            }
        }

        private double? BasedOnOf(RowData row)
        {
            // Null when there is no row or the row lacks the metric.
            return row != null ? row.GetAsDouble(BasedOnWireName, null) : null;
        }

        public bool Embedded { get; }

        ThreeDState IThreeDWindow.ThreeDNow
        {
            get
            {
                if (Embedded)
                {
                    return ThreeDState.None;
                }

                return _view.View3D ? ThreeDState.Solid : ThreeDState.Flat;
            }
        }

        void IThreeDWindow.SetThreeD(bool on)
        {
            if (!Embedded)
            {
                _view.SetView3D(on);
            }
        }

        public NextGenRaceView View
        {
            get { return _view; }
        }

        private bool Gone
        {
            // True after Shut or disposal. Fade timers, quotes, trades and theme changes check it
            // before they touch the view.
            get { return _shut || IsDisposed; }
        }

        protected override void OnFormClosed(FormClosedEventArgs e)
        {
            Shut();
            base.OnFormClosed(e);
        }

        public void Shut()
        {
            // Only the first call does anything; later calls return at once.
            if (_shut)
            {
                return;
            }

            // Set first, so Gone turns true before anything is released. Theme events, both
            // timers, replay fetches, the feeds and the list request are then released in turn.
            _shut = true;
            ModernThemeService.Changed -= OnAppColorsChanged;
            _clock.Stop();
            _fast.Stop();
            DropHistory();
            _feeds.Close();
            _requestToken?.Cancel();
            _requestToken = null;
        }

        public void SetSnapToGrid(bool enabled)
        {
            if (Embedded)
            {
                return;
            }

            _snapper.Enabled = enabled;
            // On Windows 10, the snapper gets the size corrections that GuiEnvironment provides.
            if (GuiEnvironment.RunningWin10 && enabled)
            {
                _snapper.Win10HeightAdjustment = GuiEnvironment.HEIGHT_INCREASE;
                _snapper.Win10WidthAdjustment = GuiEnvironment.WIDTH_INCREASE;
            }
        }

        public WindowIconCache WindowIconCache
        {
            get { return GuiEnvironment.DefaultIcon; }
        }

        public bool Pinned { get; set; }

        public void SaveLayout(XmlNode parent)
        {
            // The symbols and the field name are saved only for a symbol race, with the symbols
            // comma-joined.
            XmlNode description = LayoutManager.SaveBase(parent, this, FORM_TYPE, null, null);
            description.SetProperty("CONNECTION", GuiEnvironment.ConnectionName(_connectionMaster));
            description.SetProperty("CONFIG", _config);
            if (_symbols != null)
            {
                description.SetProperty("SYMBOLS", string.Join(",", _symbols));
                description.SetProperty("FIELD_NAME", _listName);
            }

            SaveSettings(description);
            SaveRail(description);
        }

        public void SaveSettings(XmlNode description)
        {
            // Playback is saved as LIVE, REPLAY or AUTO, and the podium goes into the same node.
            RaceSettings settings = _model.Settings;
            description.SetProperty("MINUTES", settings.Minutes.ToString());
            description.SetProperty("LANES", settings.Lanes.ToString());
            description.SetProperty("METRIC", settings.BasedOnName);
            description.SetProperty("METRIC_CODE", settings.BasedOnCode);
            description.SetProperty("MEASURE_DELTA", settings.MeasureDelta.ToString());
            description.SetProperty("DESCENDING", settings.Descending.ToString());
            description.SetProperty("GAINER_WINS", settings.GainerWins.ToString());
            description.SetProperty("REPLACE_SYMBOLS", settings.ReplaceSymbols.ToString());
            description.SetProperty("FOLLOW_APP", settings.FollowApp.ToString());
            description.SetProperty("THEME", settings.Palette.Name);
            description.SetProperty("LIGHT_THEME", settings.Palette.IsLight.ToString());
            description.SetProperty("ACCENT", settings.Accent.Name);
            description.SetProperty("UP_COLOR", RaceDirectionColors.Format(settings.UpColor));
            description.SetProperty("DOWN_COLOR", RaceDirectionColors.Format(settings.DownColor));
            description.SetProperty("VIEW", RaceSettings.FormatView(settings.View3D));
            description.SetProperty("CENTER_LINE", settings.CenterLine.ToString());
            description.SetProperty("RANK_ROWS", settings.RankRows.ToString());
            description.SetProperty("SYMBOLS_RIDE", settings.SymbolsRide.ToString());
            description.SetProperty("FORWARD_ONLY", settings.ForwardOnly.ToString());
            description.SetProperty("PLAYBACK", settings.PlaybackLive ? "LIVE" : settings.PlaybackReplay ? "REPLAY" : "AUTO");
            description.SetProperty("REPLAY_TODAY", settings.ReplayToday.ToString());
            description.SetProperty("AUTO_RERUN", settings.AutoReRun.ToString());
            description.SetProperty("AUTO_START", settings.AutoStartOnLoad.ToString());
            description.SetProperty("START_AT_TIME", settings.StartAtTime.ToString());
            description.SetProperty("START_TIME", settings.StartTime);
            description.SetProperty("LAST_DAY_REPLAY", settings.AutoStartLastDayReplay.ToString());
            description.SetProperty("LAST_DAY_REPLAY_TIME", settings.LastDayReplayTime);
            SavePodium(description);
        }

        public void RecallSettings(XmlNode description)
        {
            Recall(description);
        }

        private void Recall(XmlNode description)
        {
            // A missing node changes nothing. Missing properties keep their current values, except
            // FOLLOW_APP, which defaults to true.
            if (description == null)
            {
                return;
            }

            RaceSettings settings = _model.Settings;
            settings.Minutes = description.Property("MINUTES", settings.Minutes);
            settings.Lanes = description.Property("LANES", settings.Lanes);
            settings.BasedOnName = description.Property("METRIC", settings.BasedOnName);
            settings.BasedOnCode = description.Property("METRIC_CODE", settings.BasedOnCode);
            settings.MeasureDelta = description.Property("MEASURE_DELTA", settings.MeasureDelta);
            settings.Descending = description.Property("DESCENDING", settings.Descending);
            settings.GainerWins = description.Property("GAINER_WINS", settings.GainerWins);
            settings.ReplaceSymbols = description.Property("REPLACE_SYMBOLS", settings.ReplaceSymbols);
            settings.Palette = RaceSettings.PaletteFrom(
                description.Property("THEME", ""),
                description.Property("LIGHT_THEME", settings.LightTheme));
            settings.Accent = RaceAccent.FindByName(description.Property("ACCENT", ""));
            settings.FollowApp = description.Property("FOLLOW_APP", true);
            // Called after the palette and the follow setting are read, so a race that follows the
            // application takes the application's colors over the saved theme.
            AdoptAppColors();
            settings.UpColor = RaceDirectionColors.Parse(description.Property("UP_COLOR", ""));
            settings.DownColor = RaceDirectionColors.Parse(description.Property("DOWN_COLOR", ""));
            settings.View3D = RaceSettings.ParseView(description.Property("VIEW", ""));
            // The setting is also read under CENTRE_LINE when CENTER_LINE is absent.
            settings.CenterLine = description.Property("CENTER_LINE", description.Property("CENTRE_LINE", settings.CenterLine));
            settings.RankRows = description.Property("RANK_ROWS", settings.RankRows);
            // Symbol placement is a single choice: forward-only wins, then riding, and otherwise
            // symbols stay on the axis.
            if (description.Property("FORWARD_ONLY", settings.ForwardOnly))
            {
                settings.ForwardOnly = true;
            }
            else if (description.Property("SYMBOLS_RIDE", settings.SymbolsRide))
            {
                settings.SymbolsRide = true;
            }
            else
            {
                settings.SymbolsStay = true;
            }

            string playback = description.Property("PLAYBACK", "AUTO");
            if ("LIVE" == playback)
            {
                settings.PlaybackLive = true;
            }
            else if ("REPLAY" == playback)
            {
                settings.PlaybackReplay = true;
            }
            else
            {
                settings.PlaybackAutomatic = true;
            }

            settings.ReplayToday = description.Property("REPLAY_TODAY", settings.ReplayToday);
            settings.AutoReRun = description.Property("AUTO_RERUN", settings.AutoReRun);
            settings.AutoStartOnLoad = description.Property("AUTO_START", settings.AutoStartOnLoad);
            settings.StartAtTime = description.Property("START_AT_TIME", settings.StartAtTime);
            settings.StartTime = description.Property("START_TIME", settings.StartTime);
            settings.AutoStartLastDayReplay = description.Property("LAST_DAY_REPLAY", settings.AutoStartLastDayReplay);
            settings.LastDayReplayTime = description.Property("LAST_DAY_REPLAY_TIME", settings.LastDayReplayTime);
            _model.BasedOnName = settings.BasedOnName;
            string symbols = description.Property("SYMBOLS", "");
            // A saved symbol list turns this into a symbol race again.
            if (!string.IsNullOrWhiteSpace(symbols))
            {
                RaceThese(symbols.Split(','), description.Property("FIELD_NAME", ""));
            }

            ShowSymbols();
            Label();
            Wear();
            RecallPodium(description);
        }

        public void Restore(XmlNode description, bool ignorePosition, bool cascadePosition, bool dockPanelMode = false, string mainDockPanelName = "", string mainDockPanelTitle = "", string dockPanelID = "")
        {
            // Restores the position first, then the settings, then the rail.
            LayoutManager.RestoreBase(description, this, ignorePosition, cascadePosition, null, false, dockPanelMode, mainDockPanelName, mainDockPanelTitle, dockPanelID);
            Recall(description);
            RecallRail(description);
        }

        public static void RegisterLayout()
        {
            LayoutManager.Instance().AddRestoreRule(FORM_TYPE, new RestoreLayout(
                (description, ignorePosition, cascadePosition, dockPanelMode, mainDockPanelName, mainDockPanelTitle, dockPanelID) =>
                {
                    // Nothing opens when no connection matches the saved name.
                    IConnectionMaster connectionMaster = GuiEnvironment.FindConnectionMaster(description.Property("CONNECTION", ""));
                    if (connectionMaster == null)
                    {
                        return;
                    }

                    // A saved race may be opened as a top list instead.
                    XmlNode definition = DefaultTopListDefinition();
                    XmlElement window = definition == null ? null : definition.Node("WINDOW");
                    // RaceLayoutAsTopList may turn the saved race into a top list; in that case
                    // the top list opens and no race does.
                    XmlElement asTopList = TopListWindowV2.RaceLayoutAsTopList(description, window);
                    if (asTopList != null)
                    {
                        TopListWindowV2.OpenSaved(connectionMaster, asTopList, ignorePosition, cascadePosition, dockPanelMode, mainDockPanelName, mainDockPanelTitle, dockPanelID);
                        return;
                    }

                    NextGenRaceWindow race = new NextGenRaceWindow(connectionMaster, description.Property("CONFIG", (string)null));
                    race.Restore(description, ignorePosition, cascadePosition, dockPanelMode, mainDockPanelName, mainDockPanelTitle, dockPanelID);
                }));
        }

        private void InitRail()
        {
            // An embedded race shows no rail and listens to no rail buttons.
            _view.RailShown = !Embedded;
            if (Embedded)
            {
                return;
            }

            _view.RailWanted += tag => Guarded(() => RailWanted(tag));
            ShowRailState();
        }

        private void ShowRailState()
        {
            if (Embedded)
            {
                return;
            }

            // Configure and view work only in a list race, and the money machine button shows when
            // either money machine hook exists.
            bool listRace = _symbols == null;
            _view.RailButton("configure").IsEnabled = listRace;
            _view.RailButton("view").IsEnabled = listRace;
            bool moneyMachine = GuiEnvironment.ToggleMoneyMachineStrip != null || GuiEnvironment.LaunchMoneyMachineFromRace != null;
            _view.RailButton("moneymachine").Visibility = moneyMachine ? Visibility.Visible : Visibility.Collapsed;
            _view.ShowMoneyMachine(GuiEnvironment.HasMoneyMachineStrip != null && GuiEnvironment.HasMoneyMachineStrip(this));
        }

        private void RailWanted(string tag)
        {
            // Each use is recorded first. Configure and money machine act at once; the other tags
            // show a menu at the cursor.
            RecordRailUse("NextGenStockRace.Rail." + tag);
            if ("configure" == tag)
            {
                if (_symbols == null)
                {
                    Configure();
                }

                return;
            }

            if ("moneymachine" == tag && GuiEnvironment.ToggleMoneyMachineStrip != null)
            {
                ToggleStrip();
                return;
            }

            ContextMenuStrip menu = RailMenu(tag);
            if (menu == null)
            {
                return;
            }

            // The previous menu is released and disposed before the new one takes its place.
            if (_railMenu != null)
            {
                ReleaseRailMenu();
                _railMenu.Dispose();
            }

            _railMenu = menu;
            // The rail is held open while the menu shows. Closing releases the rail only if this
            // menu is still the current one, so an old menu that closes late does not release a
            // newer one.
            _view.HoldRail();
            _railMenuHeld = true;
            menu.Closed += (s, e) =>
            {
                if (_railMenu == menu)
                {
                    ReleaseRailMenu();
                }
            };
            menu.Show(Cursor.Position);
        }

        private void ReleaseRailMenu()
        {
            if (!_railMenuHeld)
            {
                return;
            }

            _railMenuHeld = false;
            _view.ReleaseRail();
        }

        public ContextMenuStrip RailMenu(string tag)
        {
            // Unknown tags give null, and a menu left empty is disposed and gives null.
            ContextMenuStrip menu = new ContextMenuStrip();
            switch (tag)
            {
                case "view":
                    bool enabled = !string.IsNullOrEmpty(_config) && _symbols == null;
                    menu.Items.Add(new ToolStripMenuItem("Top List", null, (s, e) => Guarded(() => OpenTopList(false))) { Enabled = enabled });
                    menu.Items.Add(new ToolStripMenuItem("Treemap", null, (s, e) => Guarded(() => OpenTopList(true))) { Enabled = enabled });
                    break;
                case "moneymachine":
                    if (GuiEnvironment.ToggleMoneyMachineStrip != null)
                    {
                        menu.Items.Add(new ToolStripMenuItem("Money Machine strip", null, (s, e) => Guarded(ToggleStrip))
                        {
                            Checked = GuiEnvironment.HasMoneyMachineStrip != null && GuiEnvironment.HasMoneyMachineStrip(this),
                        });
                    }

                    if (!(GuiEnvironment.BrokeragePlusV2Running?.Invoke() ?? false) && GuiEnvironment.LaunchMoneyMachineFromRace != null)
                    {
                        menu.Items.Add(new ToolStripMenuItem("Launch Money Machine", null, (s, e) => Guarded(LaunchMoneyMachine))
                        {
                            Enabled = !AttachedToMoneyMachine,
                        });
                    }

                    break;
                case "link":
                    AddLinkChannels(menu.Items);
                    break;
                case "dock":
                    AddDockChoices(menu.Items);
                    break;
                case "place":
                    AddRailChoices(menu.Items);
                    break;
                default:
                    menu.Dispose();
                    return null;
            }

            if (menu.Items.Count > 0)
            {
                return menu;
            }

            menu.Dispose();
            return null;
        }

        private WindowDocumentDock DockTab
        {
            get { return ParentForm as WindowDocumentDock; }
        }

        private bool IsDocked
        {
            get { return DockTab != null; }
        }

        private MainDockForm CurrentDock
        {
            // The dock form that holds the tab, or null when the window is floating.
            get { return DockTab?.DockHandler.DockPanel?.FindForm() as MainDockForm; }
        }

        private void AddDockChoices(ToolStripItemCollection items)
        {
            // The list is kept, so the index in each choice refers to the same docks when the
            // choice is applied.
            List<MainDockForm> docks = DockableWindowV2.OpenDocks();
            _railDocks = docks;
            MainDockForm current = CurrentDock;
            items.Add(new ToolStripMenuItem(DockMenu.Describe(IsDocked, current?.Text)) { Enabled = false });
            DockGroup? group = null;
            foreach (DockMenuItem item in DockMenu.Build(IsDocked, docks.IndexOf(current), docks.Select(d => d.Text).ToList()))
            {
                // A separator goes between groups, and also before the first group, after the
                // disabled header.
                if (group != item.Group)
                {
                    items.Add(new ToolStripSeparator());
                }

                group = item.Group;
                DockMenuItem chosen = item;
                items.Add(new ToolStripMenuItem(item.Label, null, (s, e) => Guarded(() => ApplyDockChoice(chosen))));
            }
        }

        private void ApplyDockChoice(DockMenuItem item)
        {
            MainDockForm target = null;
            // A choice that names a dock is ignored when its index is outside the kept list or the
            // dock has been disposed.
            if (item.DockIndex >= 0)
            {
                target = item.DockIndex < _railDocks.Count ? _railDocks[item.DockIndex] : null;
                if (target == null || target.IsDisposed)
                {
                    return;
                }
            }

            LayoutManager manager = LayoutManager.Instance();
            switch (item.Action)
            {
                case DockAction.Undock:
                    Undock();
                    break;
                case DockAction.SendToDock:
                    MoveToDock(target);
                    break;
                case DockAction.SendToNewDock:
                    MoveToDock(null);
                    break;
                case DockAction.DuplicateHere:
                    if (CurrentDock != null)
                    {
                        DuplicateInto(CurrentDock);
                    }

                    break;
                case DockAction.DuplicateFloating:
                    manager.Duplicate(this, false, "", "", "");
                    break;
                case DockAction.DuplicateIntoDock:
                    DuplicateInto(target);
                    break;
                case DockAction.DuplicateIntoNewDock:
                    DuplicateInto(null);
                    break;
            }
        }

        private void MoveToDock(MainDockForm target)
        {
            // With no target, a new dock is made; moving to the dock the window already sits in
            // does nothing.
            LayoutManager manager = LayoutManager.Instance();
            if (target == null)
            {
                target = manager.CreateDockPanelForm(NewDockName, NewDockTitle, DockLook.Modern);
            }

            if (target == CurrentDock)
            {
                return;
            }

            if (IsDocked)
            {
                LeaveDockTab();
            }
            else
            {
                // A floating window remembers its bounds before it hides, so Undock can put it
                // back there.
                if (TopLevel && WindowState == FormWindowState.Normal)
                {
                    _floatingBounds = Bounds;
                }

                Hide();
            }

            // A minimized target is restored and brought forward before the form joins it.
            if (target.WindowState == FormWindowState.Minimized)
            {
                target.WindowState = FormWindowState.Normal;
            }

            target.BringToFront();
            manager.DockPanelFormFocused = target;
            LayoutManager.AddFormToDockPanelForm(this, Text, target.Name, target.Text, "");
        }

        private void Undock()
        {
            // A floating window is left alone. Otherwise the form leaves its tab and becomes a
            // sizable top-level window again, at its remembered bounds or centered at the default
            // size.
            if (!IsDocked)
            {
                return;
            }

            LeaveDockTab();
            TopLevel = true;
            FormBorderStyle = FormBorderStyle.Sizable;
            Dock = DockStyle.None;
            MinimumSize = new Size(430, 280);
            StartPosition = FormStartPosition.Manual;
            if (_floatingBounds.HasValue)
            {
                Bounds = _floatingBounds.Value;
            }
            else
            {
                Size = new Size(1180, 720);
                CenterToScreen();
            }

            if (!GuiEnvironment.KeepRestoredFormsHidden)
            {
                LayoutManager.MakeFullyVisible(this, null);
            }

            // DockRules.LinkChannelFor gives the channel to use outside a dock.
            SetLinkChannel(DockRules.LinkChannelFor(_linkChannel, false));
            base.Show();
            Activate();
            SetSnapToGrid(GuiEnvironment.SnapToGrid);
        }

        private void LeaveDockTab()
        {
            // The form is hidden first, then taken out of the tab and out of the dock's child list
            // before the tab closes.
            WindowDocumentDock tab = DockTab;
            if (tab == null)
            {
                return;
            }

            MainDockForm dock = CurrentDock;
            Hide();
            tab.Controls.Remove(this);
            tab.ChildForm = null;
            dock?.ChildForms.Remove(this);
            tab.Close();
        }

        private void DuplicateInto(MainDockForm target)
        {
            // Like MoveToDock, except that a copy goes into the dock and this window stays where
            // it is.
            LayoutManager manager = LayoutManager.Instance();
            if (target == null)
            {
                target = manager.CreateDockPanelForm(NewDockName, NewDockTitle, DockLook.Modern);
            }

            if (target.WindowState == FormWindowState.Minimized)
            {
                target.WindowState = FormWindowState.Normal;
            }

            target.BringToFront();
            manager.DockPanelFormFocused = target;
            manager.Duplicate(this, true, target.Name, target.Text, "");
        }

        private void AddRailChoices(ToolStripItemCollection items)
        {
            // The disabled first item is a heading. Edges and display modes follow in a fixed
            // order, with the current ones checked.
            items.Add(new ToolStripMenuItem("Where the panel sits") { Enabled = false });
            foreach (AlertRailEdge edge in RailEdgeOrder)
            {
                AlertRailEdge chosen = edge;
                items.Add(new ToolStripMenuItem(edge.ToString(), null, (s, e) => Guarded(() => _view.RailEdge = chosen))
                {
                    Checked = _view.RailEdge == edge,
                });
            }

            items.Add(new ToolStripSeparator());
            foreach (AlertRailDisplay display in RailDisplayOrder)
            {
                AlertRailDisplay chosen = display;
                items.Add(new ToolStripMenuItem(AlertRailDisplays.Name(display), null, (s, e) => Guarded(() => _view.ChooseRailDisplay(chosen)))
                {
                    Checked = _view.RailDisplay == display,
                });
            }
        }

        private void BuildRailMenuItems()
        {
            // These items open the same rail actions from the right-click menu.
            _railSettingsItem = new ToolStripMenuItem("Settings...");
            _railSettingsItem.Click += (s, e) => Guarded(() => RailFromMenu("settings"));
            _railColorsItem = new ToolStripMenuItem("Colors...");
            _railColorsItem.Click += (s, e) => Guarded(() => RailFromMenu("colors"));
            _rail3dItem = new ToolStripMenuItem("3D");
            _rail3dItem.Click += (s, e) => Guarded(() => RailFromMenu("3d"));
            _railPanelItem = new ToolStripMenuItem("Icon panel");
            _railPanelSeparator = new ToolStripSeparator();
        }

        private void RailFromMenu(string tag)
        {
            RecordRailUse("NextGenStockRace.RightClick." + tag);
            _view.RailAction(tag);
        }

        private void RecordRailUse(string description)
        {
            if (_sendManager != null)
            {
                GuiEnvironment.RecordUseCase(description, _sendManager);
            }
        }

        private void ShowRailMenuItems()
        {
            // Settings, Colors and 3D show in the menu only when the rail itself is shown as a
            // menu, and the icon panel submenu appears only for free-standing windows.
            bool standalone = !Embedded;
            bool inMenu = standalone && _view.RailDisplay == AlertRailDisplay.Menu;
            _railSettingsItem.Visible = _railColorsItem.Visible = _rail3dItem.Visible = inMenu;
            _rail3dItem.Checked = _view.View3D;
            _railPanelItem.Visible = _railPanelSeparator.Visible = standalone;
            _railPanelItem.DropDownItems.Clear();
            if (standalone)
            {
                AddRailChoices(_railPanelItem.DropDownItems);
            }
        }

        private void SaveRail(XmlNode description)
        {
            // The pin is saved as two flags, open and collapsed. Edge and display are written only
            // when they have a saved form.
            description.SetProperty("RAIL_PINNED", (_view.RailPin == AlertRailPin.Open).ToString());
            description.SetProperty("RAIL_PIN_COLLAPSED", (_view.RailPin == AlertRailPin.Collapsed).ToString());
            string edge = AlertRailEdges.ToSaved(_view.RailEdge);
            if (edge != null)
            {
                description.SetProperty("RAIL_EDGE", edge);
            }

            string display = AlertRailDisplays.ToSaved(_view.RailDisplay);
            if (display != null)
            {
                description.SetProperty("RAIL_DISPLAY", display);
            }
        }

        private void RecallRail(XmlNode description)
        {
            _view.RailPin = AlertRailState.PinFromSaved(
                description.Property("RAIL_PINNED", (string)null),
                description.Property("RAIL_PIN_COLLAPSED", (string)null));
            _view.RailEdge = AlertRailEdges.FromSaved(description.Property("RAIL_EDGE", (string)null));
            _view.RailDisplay = AlertRailDisplays.FromSaved(description.Property("RAIL_DISPLAY", (string)null));
        }

        private static DateTime TradingDay()
        {
            // The trading day is the date in the market's time zone, which can differ from the
            // local date.
            return GuiEnvironment.GetNowInMarketTimeZone().Date;
        }

        private void RecordPodium(bool replay)
        {
            // Only runners that started and are not leaving are placed, and their rows are kept
            // for later podium clicks. A null result from Record means nothing was recorded, so
            // the podium is left as it is.
            List<RacePlace> places = new List<RacePlace>();
            foreach (RaceRunner runner in _model.Runners)
            {
                if (runner.Started && !runner.Leaving)
                {
                    places.Add(new RacePlace(runner.Symbol, runner.Delta, runner.DeltaText));
                    if (runner.Row != null)
                    {
                        _podiumRows[runner.Symbol] = runner.Row;
                    }
                }
            }

            if (_podium.Record(places, _model.Settings.LoserWins, GuiEnvironment.GetNowInLocalTimeZone(), TradingDay(), replay) == null)
            {
                return;
            }

            ShowPodium();
        }

        private void ShowPodium()
        {
            // Keep is given the trading day before the podium is shown, and each runner's finish
            // count is refreshed for its badge.
            _podium.Keep(TradingDay());
            _model.Podium.Show(_podium);
            foreach (RaceRunner runner in _model.Runners)
            {
                runner.Finishes = _podium.Finishes(runner.Symbol);
            }
        }

        private void KeepPodiumToday()
        {
            // When the trading day has moved on from the podium's day, the podium is shown again
            // through ShowPodium.
            if (_podium.Results.Count > 0 && _podium.Day != TradingDay())
            {
                ShowPodium();
            }
        }

        public RowData PodiumRow(string symbol)
        {
            // A racing runner's current row wins; otherwise the row kept at its last finish is
            // returned, or null.
            if (string.IsNullOrEmpty(symbol))
            {
                return null;
            }

            if (_runners.TryGetValue(symbol, out RaceRunner runner) && runner.Row != null)
            {
                return runner.Row;
            }

            _podiumRows.TryGetValue(symbol, out RowData row);
            return row;
        }

        public static string PodiumSymbol(RowData row, string symbol)
        {
            // The row's own symbol wins when it has one.
            string fromRow = row != null ? CommonAlertFields.GetSymbol(row, "") : null;
            if (!string.IsNullOrEmpty(fromRow))
            {
                return fromRow;
            }

            return symbol;
        }

        private void SendFromPodium(string symbol)
        {
            // Works even when no row is known: the symbol is sent as given, with no exchange.
            if (string.IsNullOrEmpty(symbol))
            {
                return;
            }

            RowData row = PodiumRow(symbol);
            if (row != null)
            {
                GuiEnvironment.RecordExternalLinkingUseCase(row, "StockRace", _sendManager);
            }

            _ui.BeginInvoke(new MethodInvoker(() =>
            {
                GuiEnvironment.sendSymbolToExternalConnector(
                    PodiumSymbol(row, symbol),
                    row == null ? null : CommonAlertFields.GetExchange(row, ""),
                    null,
                    this,
                    row,
                    false,
                    "",
                    false,
                    _linkChannel,
                    GuiEnvironment.GetDockWindowID(this));
            }));
        }

        private void SavePodium(XmlNode description)
        {
            description.SetProperty("PODIUM", _podium.Save());
            description.SetProperty("PODIUM_OPEN", _model.Podium.Open.ToString());
            description.SetProperty("PODIUM_BOARD", _model.Podium.BoardOpen.ToString());
            description.SetProperty("PODIUM_MOST_WINS", _model.Podium.MostWins.ToString());
        }

        private void RecallPodium(XmlNode description)
        {
            // When not saved, Open and BoardOpen default to true and MostWins to false.
            _podium = RacePodium.Load(description.Property("PODIUM", ""));
            _model.Podium.Open = description.Property("PODIUM_OPEN", true);
            _model.Podium.BoardOpen = description.Property("PODIUM_BOARD", true);
            _model.Podium.MostWins = description.Property("PODIUM_MOST_WINS", false);
            ShowPodium();
        }

        /// <summary>Whether a list request asks for extended hours now.</summary>
        public static Func<bool> ExtendedHoursNow { get; set; } =
            () => AsksForExtendedHours(TradingNow(), GuiEnvironment.IsMarketOpenNow());

        /// <summary>
        /// Created on first use, by a race update log or a once-a-second log.
        /// </summary>
        private static readonly Lazy<BufferedDebugLogger> _raceLogger =
            new Lazy<BufferedDebugLogger>(() => new BufferedDebugLogger("log.race.", 1000, true));

        /// <summary>
        /// The face that TextWidth measures with.
        /// </summary>
        private static readonly System.Windows.Media.Typeface SymbolFace = new System.Windows.Media.Typeface(
            new System.Windows.Media.FontFamily("Segoe UI"),
            System.Windows.FontStyles.Normal,
            System.Windows.FontWeights.SemiBold,
            System.Windows.FontStretches.Normal);

        /// <summary>
        /// The order in which the edges appear in the rail's placement menu.
        /// </summary>
        private static readonly AlertRailEdge[] RailEdgeOrder =
        {
            AlertRailEdge.Right, AlertRailEdge.Left, AlertRailEdge.Top, AlertRailEdge.Bottom,
        };

        private static readonly AlertRailDisplay[] RailDisplayOrder =
        {
            AlertRailDisplay.Shown, AlertRailDisplay.AutoHide, AlertRailDisplay.Menu,
        };

        bool IMoneyMachineRace.IsDisposed
        {
            get { return IsDisposed; }
        }

        /// <summary>
        /// The replay moments asked for and not yet answered.
        /// </summary>
        private readonly List<Moment> _moments = new List<Moment>();

        /// <summary>
        /// One historical fetch for one market moment of a replay.
        /// </summary>
        private sealed class Moment
        {
            /// <summary>
            /// The fetch; History_TopListData finds the moment by this reference.
            /// </summary>
            public TopList List;

            /// <summary>The market moment asked for.</summary>
            public DateTime At;

            /// <summary>When it was asked for.</summary>
            public DateTime AskedAt;
        }

        /// <summary>
        /// A candidate built from one row in Take, carrying what Run needs.
        /// </summary>
        private class Contender
        {
            public string Symbol;
            public RowData Row;
            public double BasedOn;
            public double Price;
            /// <summary>
            /// Either the move since the start or the raw metric, as MeasureDelta says.
            /// </summary>
            public double Delta;
            public Gun Gun;
        }

        /// <summary>A symbol's values when it started the race.</summary>
        private struct Gun
        {
            /// <summary>
            /// Gun is a struct, so each Contender holds its own copy of the starting values.
            /// </summary>
            public double BasedOn;
            public double Price;
            /// <summary>
            /// The dollar change at the start, which Numbers subtracts to show the move since the
            /// start.
            /// </summary>
            public double Fcd;
        }

        /// <summary>
        /// The latest moment shown.
        /// </summary>
        private DateTime _shownMoment = DateTime.MinValue;

        /// <summary>
        /// Moments that have arrived and wait their turn, keyed by market time.
        /// </summary>
        private readonly SortedList<DateTime, List<RowData>> _ready = new SortedList<DateTime, List<RowData>>();

        /// <summary>
        /// How long an earlier moment still in flight is waited for before the next is shown anyway.
        /// </summary>
        private const double StallPatience = 2500;

        /// <summary>
        /// Since when the replay has waited on an earlier moment.
        /// </summary>
        private DateTime? _stalledSince;

        /// <summary>
        /// The shed level carried now.
        /// </summary>
        private int _carrying;

        /// <summary>
        /// The widest chip measured at the current shed level; Shed keeps the chip from narrowing
        /// below it.
        /// </summary>
        private double _widestCell;

        /// <summary>
        /// Milliseconds between re-rankings while quotes arrive.
        /// </summary>
        private const double RankEvery = 400;

        /// <summary>How far each side's scale has reached.</summary>
        private double _reachedBehind, _reachedAhead;

        /// <summary>Updates each side has been below its reached scale.</summary>
        private int _easingBehind, _easingAhead;

        /// <summary>Updates a shrink is waited for before taking it.</summary>
        private const int EaseBack = 8;

        /// <summary>
        /// When both sides last had runners.
        /// </summary>
        private DateTime? _bothAt;

        /// <summary>Seconds after both sides had runners that the scale does not shrink.</summary>
        private const double BothFor = 30.0;

        /// <summary>
        /// Rows with and without the metric in Take, counted since the last update log.
        /// </summary>
        private int _snapFresh, _snapHeld;

        /// <summary>
        /// Quotes with and without the metric, counted since the last update log.
        /// </summary>
        private int _quoteFresh, _quoteHeld;

        /// <summary>
        /// The same quote counts, kept since the last once-a-second log.
        /// </summary>
        private int _secFresh, _secHeld;

        /// <summary>Seconds from the start logged every second; also seconds per minute.</summary>
        private const double FirstMinute = 60;

        /// <summary>
        /// _shut makes Gone true, and _opening holds off starting until the first tick.
        /// </summary>
        private bool _shut, _opening;

        /// <summary>
        /// The name and title given to docks this window creates.
        /// </summary>
        private const string NewDockName = "MainDockForm", NewDockTitle = "CyleNia Pro Dock - NEW";

        /// <summary>
        /// The rail menu now showing; it is replaced and disposed when another one opens.
        /// </summary>
        private ContextMenuStrip _railMenu;
        /// <summary>
        /// Whether the rail is held for that menu, so it is released only once.
        /// </summary>
        private bool _railMenuHeld;
        private ToolStripMenuItem _railSettingsItem;
        private ToolStripMenuItem _railColorsItem;
        private ToolStripMenuItem _rail3dItem;
        private ToolStripMenuItem _railPanelItem;
        private ToolStripSeparator _railPanelSeparator;

        /// <summary>Where the window floated, remembered across its time in a dock.</summary>
        private Rectangle? _floatingBounds;
    }
}
