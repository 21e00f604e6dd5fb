/*
 * Shows a live stock race in which each lane's car advances by how a symbol's chosen value
 * compares with the current leader's. The constructor takes its send manager from the connection
 * master, builds the designer controls, and wraps two user controls in hand-sized drop-down
 * popups. It also rewrites the config string through the time-frame settings and places a hidden
 * browser race control over the native one. MoveRaceCars does the core work: it picks rows from a
 * 1-based historical slice or from the live rows and scales the caller's percent by each symbol's
 * ratio to the leader. It then hands cloned rows to the browser control or moves each native lane
 * by symbol. The lane lookups all search the native control's children, and the start-value lookup
 * also searches the list of removed lanes, so both collections must hold the current lane objects.
 */
#region Using Directives
using Informacija;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;
using System.Xml;
using CyleNia.MiscSupport;
using CyleNia.ZenbeLio;
using CyleNia.ZenbeLio.Configuration;
using CyleNia.ZenbeLio.Interfaces;
using static CyleNia.ZenbeLio.TopListRequest;
using CyleNia.TIProGUI.Charting;
#endregion
namespace CyleNia.TIProGUI.RealTimeStockRace {

    public partial class RealTimeStockRaceForm : Form, TopListRequest.Listener, ISymbolLinkingChannel, ISaveLayout, IContextMenuStrip, ISnapToGrid, IFont, IHandlesStrategies {

        #region Instance Variables

        private DateTime? _rowDataUpdated;
        private Token _requestToken = null;

        private TopList _historyRequest;

        private string _config;

        private TopListInfo _metaData;

        private readonly IConnectionMaster _connectionMaster;

        private string _fileNameSaved = null;

        /// <summary>
        /// Initial sort choice from the constructor; a non-null value is also what makes the
        /// constructor choose between browser and native interfaces.
        /// </summary>
        private TopListSortType? _initSortType;
        private string _initSortOnColumnWireName;
        private string _initBasedOnColumnWireName;

        /// <summary>
        /// Taken from the connection master in the constructor, so it is set before any other
        /// constructor step runs.
        /// </summary>
        private ISendManager _sendManager;

        /// <summary>
        /// In historical replay mode, MoveRaceCars stamps the live-row price updates with this time
        /// instead of a data-set time.
        /// </summary>
        private DateTime? _lastHistoricalTime = null;

        private DateTime _lastHistoricalUpdate;

        #endregion Instance Variables

        #region Constant Variables

        private const string _topListFileName = "DEFAULT_TOPLIST.WTI";

        private const int DEFAULT_MAX_RECORD_COUNT = 100;

        private const int SECONDS_INTERVAL = 30;

        private const int RESORT_INTERVAL = 5;

        private const string CLOUD_LINK_CODE = "?code=";

        private const string LAST_STRING = "zzzz";

        /// <summary>
        /// Live rows; MoveRaceCars scans them when not using history, or when a symbol is missing
        /// from the current historical slice.
        /// </summary>
        private List<RowData> _rowDataList = new List<RowData>();

        /// <summary>
        /// Flat list of historical rows; each entry in _historicalDataSetList marks the StartIndex
        /// and Lanes count of one slice of this list.
        /// </summary>
        private List<RowData> _historicalDataList = new List<RowData>();

        private List<RowData> _addedSymbolsForHistoricalDataList = new List<RowData>();

        private List<RowData> _firstDataList = new List<RowData>();

        /// <summary>
        /// Indexed 1-based by MoveRaceCars: row set 3 reads element 2, and a row set of 0 or past
        /// the end leaves the live defaults in place.
        /// </summary>
        private List<HistoricalDataSet> _historicalDataSetList = new List<HistoricalDataSet>();

        /// <summary>
        /// Passed to InitializeTimeFrameSettings when the constructor rewrites the config string.
        /// </summary>
        private bool _liveAlways = true;

        //TI2020-06 sort
        private List<RowData> _serverSortedList = new List<RowData>();
        //TI2020-06 sort
        private TopListSortType _localSortType = TopListSortType.ServerSort;

        private LayoutManager _layoutManager = LayoutManager.Instance();

        private const string _defaultFileName = "DEFAULT_REAL_TIME_STOCK_RACE.WTI";

        public const int LANE_HEIGHT = 40;

        private const int DEFAULT_MAX_LANES = 10;

        private const string FORM_TYPE = "REAL_TIME_STOCK_RACE_WINDOW";

        private string _shortWindowName = "Real-Time Stock Race";

        private List<ColumnInfo> _additionalComplimentColumns = new List<ColumnInfo>();

        private string _mainDockPanelName = "MainDockForm";

        private string _mainDockPanelTitle = "CyleNia Pro Dock";

        private int _recordCount = 100;

        private const int MAX_DISPLAYED_WINNERS = 100;

        private const int RACE_START_SECONDS = 4;

        /// <summary>
        /// Symbols whose cars are moved, in this order; MoveRaceCars replaces the whole list from a
        /// historical slice when Replace Cars is checked and the slice yields any symbols.
        /// </summary>
        private List<string> _raceCarSymbols = new List<string>();

        private string _lastWinnerSymbol = "";

        private string _leadCarSymbol = "";

        private string _secondPlaceCarSymbol = "";

        private string _thirdPlaceCarSymbol = "";

        private string _serverSort = "";

        private List<string> _basedOnWireNameList = new List<string>();

        private List<string> _basedOnDescriptionList = new List<string>();

        private List<string> _sortOnWireNameList = new List<string>();

        private bool _dockPanelMode = false;

        // keep track of all previously added lane controls, if the user wants to switch back over to a previous lane set up
        private List<RaceLaneControl> _removedRaceLaneControls = new List<RaceLaneControl>();

        private Dictionary<string, int> _raceWinners = new Dictionary<string, int>();

        /// <summary>
        /// Used in the menu text built by the constructor, which reads "Show Top 10 Winners" with
        /// this value.
        /// </summary>
        const int TOP_WINNERS = 10;

        private const int TOP_WINNER_LABEL_HEIGHT = 20;

        private bool _lanesAdded = false;

        private DateTime _raceStartTime;

        private DateTime _lastResortTime;

        private TimeSpan _raceTimeSpan;

        private double? _raceStartValue = null;

        private bool _raceRunning = false;

        private Color _leadCarSymbolColor = Color.Gold;

        private Color _secondPlaceCarSymbolColor = Color.Gainsboro;

        private Color _thirdPlaceCarSymbolColor = Color.SandyBrown;

        private double? _leadCarBasedOn = null;

        private double? _leadCarBasedOnCompliment = null;

        /// <summary>
        /// Captured in the constructor from the designer size, before any scrolling setup changes
        /// the panel.
        /// </summary>
        private Size _raceWinnersPanelOrigSize;

        private string _linkChannel = SymbolLinkChannels.DefaultLinkChannel;

        private bool _enableFastUpdates = true;

        const int MAX_SAVED_RACE_LANES = 50;

        private bool _showComplimentUnits = false;

        private DateTime _replayStartTime;

        private double _replaySecondsToRun;

        /// <summary>
        /// While set, MoveRaceCars also refreshes price and day change for each car after moving
        /// it.
        /// </summary>
        private bool _replayRunning = false;

        private bool _raceStartRunning = false;

        private int _raceStartSeconds = 0;

        private bool _resetTrackBar = false;

        private int _winnerControlHeight = 0;

        private bool _pinned = false;

        const int HISTORICAL_DATA_MINUTES = 5;

        private bool _showTopWinners = false;

        /// <summary>
        /// While set, the live-row path keeps refreshing prices and stamps them with
        /// _lastHistoricalTime.
        /// </summary>
        private bool _historicalReplayMode = false;

        private bool _restoredInitialComboboxes = false;

        private string _restoredBasedOnSelectedValue;

        private string _restoredSortOnSelectedValue;

        private Color DarkModeBackground = Color.FromArgb(23, 23, 23);

        private bool _addedComplimentColumns = false;

        private decimal _finishMinutes = 0;

        private bool _darkMode = false;

        private bool _showCompanyLogos = true;

        /// <summary>
        /// Hosted in _raceTopWinnersPopup; the popup and its host both take their size from this
        /// control's size at construction.
        /// </summary>
        private RaceTopWinnersControl _raceTopWinnersControl = new RaceTopWinnersControl();

        private bool _openConfigOnLoad = false;

        /// <summary>
        /// Feeds CalculateLaneFontSize, which in turn sets the widest-symbol width that every lane
        /// is drawn with.
        /// </summary>
        private LaneSizeMode _laneSize = LaneSizeMode.Normal;

        private int _lastWinnerControlHeight = 0;

        private string _baseWindowTitle = "Real-Time Stock Race";

        private bool _settingReplayDates = false;

        private ConfigurationWindowManager _configurationWindowManager;

        private List<RaceSymbolTopList> _raceSymbolTopLists = new List<RaceSymbolTopList>();

        private ToolStripDropDown _raceTopWinnersPopup;

        private ToolStripControlHost _raceTopWinnersHost;

        private RaceSetupForm _raceSetupForm;

        private RaceSymbolSetupControl _raceSymbolSetupControl;

        private ToolStripDropDown _raceSymbolSetupPopup;

        private ToolStripControlHost _raceSymbolSetupHost;

        private ChromiumRaceControl _chromiumRaceControl;

        /// <summary>
        /// Chooses the path in MoveRaceCars: browser data update when true, per-lane native moves
        /// when false.
        /// </summary>
        private bool _useBrowserInterface = false;


        #endregion Constant Variables

        #region Controls

        private IContainer components;
        /// <summary>
        /// Native race area; lane lookups walk its Controls and skip any child that is not a
        /// RaceLaneControl.
        /// </summary>
        private RealTimeStockRaceControl realTimeStockRaceControl1;
        private TrackBar trckRaceProgress;
        private Button btnStartStop;
        private NumericUpDown numFinishValue;
        private Label lblTargetValueTitle;
        private Label label2;
        private ComboBox cboBasedOn;
        private Label label3;
        private NumericUpDown numRaceLanes;
        private Timer raceTimer;
        private Label lblRaceStatus;
        private Label lblRaceClock;
        private Timer finishFlagTimer;
        private ComboBox cboSortOn;
        private Label label4;
        private RadioButton radSortOnDescending;
        private RadioButton radSortOnAscending;
        private ComboBox cboGoal;
        private Label label5;
        private Panel pnlSortOrder;
        private Panel pnlDeltaTotal;
        private RadioButton radBasedOnTotal;
        private RadioButton radBasedOnDelta;
        /// <summary>
        /// When checked during history, each slice's symbols replace the set of racing cars.
        /// </summary>
        private CheckBox chkReplaceCars;
        private ContextMenuStrip contextMenuStrip1;
        private ToolStripMenuItem configureToolStripMenuItem;
        private ToolStripMenuItem symbolLinkingToolStripMenuItem;
        private ToolStripMenuItem duplicateToolStripMenuItem;
        private ToolStripMenuItem saveOrShareToCloudToolStripMenuItem;
        private ToolStripMenuItem pinnedToolStripMenuItem;
        private ToolStripMenuItem saveAsToolStripMenuItem;
        private ToolStripMenuItem saveAsDefaultToolStripMenuItem;
        private FormSnapper formSnapper1;
        private Panel pnlFinishLine;
        private PictureBox picFinishLine;
        private CheckBox chkAutoReRun;
        private Timer reRunTimer;
        private Panel pnlRaceWinnersHolder;
        private ToolStripMenuItem clearRaceWinnersToolStripMenuItem;
        private Button btnReplay;
        private Timer replayTimer;
        private Panel pnlRaceSetup;
        private ToolStripMenuItem raceSetupToolStripMenuItem;
        /// <summary>
        /// Flips which sign counts as leading, so the ratio in MoveRaceCars is inverted for a
        /// positive leader.
        /// </summary>
        private CheckBox chkBiggestLoserWins;
        private ToolStripMenuItem openTopListToolStripMenuItem;
        private ToolStripSeparator toolStripSeparator1;
        private ToolStripSeparator toolStripSeparator2;
        private CheckBox chkAutoStartOnLoad;
        private Timer raceStartTimer;
        private Label lblRaceMinutes;
        private Panel pnlRaceStatus;
        private Label label6;
        private Label label1;
        private Label lblRaceBasedOn;
        private PictureBox picWinnersScrollDown;
        private PictureBox picWinnersScrollUp;
        private Panel pnlRaceWinners;
        private Label lblReplayTo;
        private Label lblReplayFrom;
        private DateTimePicker datReplayTo;
        private DateTimePicker datReplayFrom;
        private Panel pnlRaceTopWinners;
        private ToolStripMenuItem showTopWinnersToolStripMenuItem;
        private CheckBox chkAutoStartAtTime;
        private DateTimePicker timStartTime;
        private Timer raceAutoStartTimer;
        private ToolTip toolTip1;
        private CheckBox chkAutoStartReplay;
        private ComboBox cboReplayMode;
        private Label label9;
        private DateTimePicker timReplayStartTime;
        private Label lblReplayMode;
        private Timer replayAutoStartTimer;
        private Label lblCustomReplayInstructions;
        private Button btnAddEditSymbols;
        private ToolStripMenuItem darkModeToolStripMenuItem;
        private ToolStripMenuItem laneSizeToolStripMenuItem;
        private ToolStripMenuItem smallToolStripMenuItem;
        private ToolStripMenuItem normalToolStripMenuItem;
        private ToolStripMenuItem largeToolStripMenuItem;
        private Button btnConfigure;
        private ToolStripMenuItem showChromeDevToolsToolStripMenuItem;
        private ToolStripMenuItem useBrowserInterfaceToolStripMenuItem;
        private Button btnShare;
        private Panel pnlMain;
        private ToolStripMenuItem restartAutoRunReplayToolStripMenuItem;
        private ToolStripMenuItem canAttachToMoneyMachineToolStripMenuItem;
        private Button btnLaunchMoneyMachine;

        #endregion Controls

        #region Constructors

        public RealTimeStockRaceForm(IConnectionMaster connectionMaster, string config,
            bool? initialOmh = null, string initialHistoryTime = null, string initialCount = null, TopListSortType? initialSortType = null, string initialSortOnColumnWireName = null, string initialBasedOnColumnWireName = null) {

            // connectionMaster is dereferenced immediately, so a null argument throws here before
            // any control exists.
            _connectionMaster = connectionMaster;
            _sendManager = _connectionMaster.SendManager;

            // Designer controls are null until this runs, so every control access below depends on
            // this order.
            InitializeComponent();
            selectTheFont();

            realTimeStockRaceControl1.BackColor = DarkModeTrackColor;

            _raceWinnersPanelOrigSize = pnlRaceWinners.Size;

            // Turning AutoScroll off, zeroing the horizontal maximum and hiding the vertical bar
            // before switching AutoScroll back on keeps scrolling available while hiding both
            // scroll bars.
            pnlRaceWinners.AutoScroll = false;
            pnlRaceWinners.HorizontalScroll.Maximum = 0;
            pnlRaceWinners.VerticalScroll.Visible = false;
            pnlRaceWinners.AutoScroll = true;
            // Wheel scrolling moves the panel without going through the scroll arrows, so the
            // handler rechecks their visibility afterwards.
            pnlRaceWinners.MouseWheel += new MouseEventHandler(PnlRaceWinners_MouseWheel);

            pnlRaceTopWinners.AutoScroll = false;
            pnlRaceTopWinners.HorizontalScroll.Maximum = 0;
            pnlRaceTopWinners.VerticalScroll.Visible = false;
            pnlRaceTopWinners.AutoScroll = true;
            pnlRaceTopWinners.MouseWheel += new MouseEventHandler(PnlRaceTopWinners_MouseWheel);

            // Reparented so the top-winners list sits inside the same holder as the race-winners
            // panel.
            pnlRaceTopWinners.Parent = pnlRaceWinnersHolder;

            showTopWinnersToolStripMenuItem.Text = String.Format("Show Top {0} Winners", TOP_WINNERS);

            _initSortType = initialSortType;
            _initSortOnColumnWireName = initialSortOnColumnWireName;
            _initBasedOnColumnWireName = initialBasedOnColumnWireName;

            saveOrShareToCloudToolStripMenuItem.Image = SaveToCloud.WindowIconCache.MenuImage;

            // The designer size becomes the floor, so the window cannot shrink below its initial
            // layout.
            MinimumSize = this.Size;

            // Selecting the first goal and replay mode gives both combos a value before any
            // handler reads SelectedIndex.
            cboGoal.SelectedIndex = 0;

            cboReplayMode.SelectedIndex = 0;

            SetSnapToGrid(GuiEnvironment.SnapToGrid);

            timStartTime.CustomFormat = GuiEnvironment.AlertTimeShortFormat;
            timReplayStartTime.CustomFormat = GuiEnvironment.AlertTimeShortFormat;

            datReplayFrom.CustomFormat = GuiEnvironment.DateTimePickerFormat;
            datReplayTo.CustomFormat = GuiEnvironment.DateTimePickerFormat;

            // Each popup is a ToolStripDropDown holding one ToolStripControlHost; auto sizing and
            // padding are off and both are sized to the hosted control, so the drop-down shows
            // exactly that control.
            _raceTopWinnersPopup = new ToolStripDropDown {
                AutoSize = false,
                Margin = Padding.Empty, 
                Padding = Padding.Empty,
                Size = new Size(_raceTopWinnersControl.Width, _raceTopWinnersControl.Height)
            };

            _raceTopWinnersHost = new ToolStripControlHost(_raceTopWinnersControl) {
                AutoSize = false,
                Margin = Padding.Empty,
                Padding = Padding.Empty,
                Size = new Size(_raceTopWinnersControl.Width, _raceTopWinnersControl.Height)
            };

            _raceTopWinnersPopup.Items.Add(_raceTopWinnersHost);

            _raceSymbolSetupControl = new RaceSymbolSetupControl(_connectionMaster, this);
            // Lets the setup control close its own popup, which matters because that popup does
            // not auto-close.
            _raceSymbolSetupControl.HidePopupAction = new Action(() => { HideSymbolSetupPopup(); });

            // AutoClose is false, so clicks outside do not dismiss this popup; it stays open until
            // HideSymbolSetupPopup is called.
            _raceSymbolSetupPopup = new ToolStripDropDown {
                AutoSize = false,
                Margin = Padding.Empty,
                Padding = Padding.Empty,
                Size = new Size(_raceSymbolSetupControl.Width, _raceSymbolSetupControl.Height),
                AutoClose = false
            };

            _raceSymbolSetupHost = new ToolStripControlHost(_raceSymbolSetupControl) {
                AutoSize = false,
                Margin = Padding.Empty,
                Padding = Padding.Empty,
                Size = new Size(_raceSymbolSetupControl.Width, _raceSymbolSetupControl.Height)
            };

            _raceSymbolSetupPopup.Items.Add(_raceSymbolSetupHost);

            // The config is rewritten with the initial history time and count before it is stored,
            // so _config holds the adjusted version rather than the caller's string.
            config = InitializeTimeFrameSettings(config, _liveAlways, initialHistoryTime, initialCount);
            _config = config;

            InitConfigWindowManager();

            UpdateWindowTitle();

            _raceSetupForm = new RaceSetupForm(_connectionMaster);

            // The browser control takes the native control's location, size and anchors and starts
            // hidden, so switching interfaces shows one or the other in the same spot.
            _chromiumRaceControl = new ChromiumRaceControl(this) {
                Location = realTimeStockRaceControl1.Location,
                Size = realTimeStockRaceControl1.Size,
                Anchor = AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right,
                BorderStyle = BorderStyle.FixedSingle,
                Visible = false
            };

            pnlMain.Controls.Add(_chromiumRaceControl);

            // Only when an initial sort type is given does the constructor pick the interface:
            // browser mode follows the global setting but falls back to native when the browser is
            // not valid.
            if (_initSortType != null) {
                _useBrowserInterface = useBrowserInterfaceToolStripMenuItem.Checked = GlobalDataSettings.RaceBrowserMode;
                if (!_chromiumRaceControl.IsValidWebBrowser()) {
                    useBrowserInterfaceToolStripMenuItem.Checked = false;
                    _useBrowserInterface = false;
                }
                SetupRaceInterface();
            }
        }

        #endregion Constructors

        #region Properties

        private FormWindowState _prevWindowState;

        AutoProfitLossControl _autoProfitLossControl;

        private bool _showAutoProfitLossControl = false;

        private bool _canAttachToMoneyMachine = false;
        /// <summary>
        /// The setter keeps the menu check mark in step with the flag.
        /// </summary>
        public bool CanAttachToMoneyMachine {
            get {
                return _canAttachToMoneyMachine;
            }
            set {
                _canAttachToMoneyMachine = value;
                canAttachToMoneyMachineToolStripMenuItem.Checked = _canAttachToMoneyMachine;
            }
        }

        private bool _attachedToMoneyMachine = false;
        public bool AttachedToMoneyMachine {
            get {
                return _attachedToMoneyMachine;
            }
            // The title refresh goes through BeginInvokeIfRequired, so the setter can be called
            // off the UI thread without touching controls directly.
            set {
                _attachedToMoneyMachine = value;
                MiscHelper.BeginInvokeIfRequired(this, new MethodInvoker(() => {
                    UpdateWindowTitle();
                }));
            }
        }

        private Action _updateMoneyMachine;

        public Action UpdateMoneyMachine {
            get {
                return _updateMoneyMachine;
            }
            set {
                _updateMoneyMachine = value;
            }
        }

        /// <summary>
        /// When set, MoveRaceCars calls this in browser mode with each row's symbol and passes the
        /// result to SetSymbolInPosition on that row's clone.
        /// </summary>
        public Func<string, bool> CheckRacePositionFunction;

        /// <summary>
        /// The menu item becomes visible only in development mode; the check runs through
        /// InvokeIfRequired so callers on other threads are handled.
        /// </summary>
        public void EnableShowChromeDevToolsMenuItem() {
            MiscHelper.InvokeIfRequired(this, new MethodInvoker(() => {
                if (GuiEnvironment.DevelopmentMode) {
                    showChromeDevToolsToolStripMenuItem.Visible = true;
                }
            }));
        }

        /// <summary>
        /// Converts the decimal lane count to int, e.g. 10m becomes 10.
        /// </summary>
        public int RaceLanes {
            get {
                return Convert.ToInt32(numRaceLanes.Value);
            }
        }

        public bool RaceRunning {
            get {
                return _raceRunning;
            }
        }

        public RaceSymbolSetupControl RaceSymbolSetupControl {
            get {
                return _raceSymbolSetupControl;
            }
        }

        private void PnlRaceWinners_MouseWheel(object sender, MouseEventArgs e) {
            SetWinnerScrollVisibility();
        }

        private void PnlRaceTopWinners_MouseWheel(object sender, MouseEventArgs e) {
            SetWinnerScrollVisibility();
        }

        #endregion Properties

        #region ISaveLayout

        // this is a reference to the context menu strip of the form, which can be obtained from the Control property
        // if the type of form supports a context menu strip
        public ContextMenuStrip MyContextMenuStrip {
            get {
                return contextMenuStrip1;
            }
        }

        public Rectangle? ActualSize {
            get;
            set;
        }
        public Action<Form> PreSaveLayoutCode { get; set; }

        public Action<Form, XmlNode> SaveLayoutCode { get; set; }

        public XmlNode RestoredLayout { get; set; }

        #endregion ISaveLayout

        #region Methods

        /// <summary>
        /// With a time goal and a finish value of 5, the label reads "5 MIN RACE"; any other goal
        /// hides it and clears the text.
        /// </summary>
        private void SetRaceMinutes() {
            if (GoalIsTime()) {
                lblRaceMinutes.Visible = true;
                lblRaceMinutes.Text = numFinishValue.Value.ToString("N0") + " MIN RACE";
            } else {
                lblRaceMinutes.Visible = false;
                lblRaceMinutes.Text = "";
            }
        }

        /// <summary>
        /// Mirrors the selected based-on item's text and clears it when nothing is selected.
        /// </summary>
        private void SetRaceBasedOnLabel() {
            if (cboBasedOn.SelectedItem != null) {
                lblRaceBasedOn.Text = cboBasedOn.SelectedItem.ToString();
            } else {
                lblRaceBasedOn.Text = "";
            }
        }

        /// <summary>
        /// Gives every lane the same percent with zero values, no delta flag and no color, which
        /// resets all cars to one position.
        /// </summary>
        private void MoveAllRaceCars(int percentComplete, int symbolWidth) {
            foreach (var control in realTimeStockRaceControl1.Controls) {
                var raceLaneControl = control as RaceLaneControl;
                if (raceLaneControl != null) {
                    raceLaneControl.MoveRaceCar(percentComplete, percentComplete, 0, 0, false, false, null, symbolWidth);
                }
            }
        }

        /// <summary>
        /// Returns the first lane whose symbol matches, or null when no active lane has it.
        /// </summary>
        private RaceLaneControl GetRaceLaneControl(string symbol) {
            foreach (var control in realTimeStockRaceControl1.Controls) {
                var raceLaneControl = control as RaceLaneControl;
                if (raceLaneControl != null) {
                    if (raceLaneControl.Symbol == symbol) {
                        return raceLaneControl;
                    }
                }
            }
            return null;
        }

        /// <summary>
        /// Same search over lanes taken off the track, so a returning symbol can reuse its earlier
        /// lane.
        /// </summary>
        private RaceLaneControl GetRemovedRaceLaneControl(string symbol) {
            foreach (var control in _removedRaceLaneControls) {
                if (control.Symbol == symbol) {
                    return control;
                }
            }
            return null;
        }

        /// <summary>
        /// Active lanes win over removed ones; a symbol found in neither gets 0, so its delta is
        /// measured from zero.
        /// </summary>
        private double GetRaceLaneStartBasedOn(string symbol) {
            foreach (var control in realTimeStockRaceControl1.Controls) {
                var raceLaneControl = control as RaceLaneControl;
                if (raceLaneControl != null) {
                    if (raceLaneControl.Symbol == symbol) {
                        return raceLaneControl.StartBasedOn;
                    }
                }
            }
            var removedRaceLaneControl = GetRemovedRaceLaneControl(symbol);
            if (removedRaceLaneControl != null) {
                return removedRaceLaneControl.StartBasedOn;
            }
            return 0;
        }

        /// <summary>
        /// Only the first matching lane moves; the delta flag is read from the radio button at call
        /// time.
        /// </summary>
        private void MoveRaceCar(string symbol, int percentComplete, int totalPercentComplete, double basedOn, double highestBasedOn, bool live, Color symbolTextColor, int symbolWidth, double? basedOnCompliment = null) {
            foreach (var control in realTimeStockRaceControl1.Controls) {
                var raceLaneControl = control as RaceLaneControl;
                if (raceLaneControl != null) {
                    if (raceLaneControl.Symbol == symbol) {
                        raceLaneControl.MoveRaceCar(percentComplete, totalPercentComplete, basedOn, highestBasedOn, live, radBasedOnDelta.Checked, symbolTextColor, symbolWidth, basedOnCompliment);
                        break;
                    }
                }
            }
        }

        /// <summary>
        /// Only the first lane with the symbol gets the price and day-change update.
        /// </summary>
        private void UpdateRaceCarPriceDayChange(string symbol, double price, double changeFromCloseDollars, double changeFromClosePercent, DateTime? indicatorTime) {
            foreach (var control in realTimeStockRaceControl1.Controls) {
                var raceLaneControl = control as RaceLaneControl;
                if (raceLaneControl != null) {
                    if (raceLaneControl.Symbol == symbol) {
                        raceLaneControl.UpdatePriceDayChange(price, changeFromCloseDollars, changeFromClosePercent, indicatorTime);
                        break;
                    }
                }
            }
        }

        private void MoveRaceCars(int percentComplete, double highestBasedOn, bool useHistoricalData, int historicalRowSet, bool live) {

            // Computed once per call so every lane draws its symbol at the same width for the
            // current lane size.
            int symbolWidth = GetMaxSymbolWidth(useHistoricalData, CalculateLaneFontSize(this.Font, _laneSize));

            // In delta mode a zero leader leaves nothing to divide by: cars are reset only when
            // percent is 0, and otherwise stay where they are.
            if (radBasedOnDelta.Checked && highestBasedOn == 0) {
                if (percentComplete == 0) {
                    MoveAllRaceCars(percentComplete, symbolWidth);
                }
                return;
            }

            // An empty symbol list for this slice keeps the previous cars; the copy is made before
            // the local list is cleared.
            if (useHistoricalData && chkReplaceCars.Checked) {
                List<string> symbols = LoadRaceCarSymbolsFromHistoricalData(historicalRowSet);
                if (symbols.Count > 0) {
                    _raceCarSymbols = new List<string>(symbols);
                }
                symbols.Clear();
            }

            // Live defaults: start at row 0 with as many lanes as the lane counter shows, and no
            // update time.
            int startIndex = 0;
            int numLanes = Convert.ToInt32(numRaceLanes.Value);
            DateTime? updated = null;

            // Example: row set 3 reads _historicalDataSetList[2]; with StartIndex 20 and Lanes 10
            // the scan covers rows 20 through 29 and uses that set's update time.
            if (useHistoricalData) {
                if (historicalRowSet > 0) {
                    if (historicalRowSet - 1 < _historicalDataSetList.Count) {
                        startIndex = _historicalDataSetList[historicalRowSet - 1].StartIndex;
                        numLanes = _historicalDataSetList[historicalRowSet - 1].Lanes;
                        updated = _historicalDataSetList[historicalRowSet - 1].Updated;
                    }
                }
            }

            // The browser path computes no per-car fraction; it sends the matched rows with the
            // leader value and percent, and the race settings.
            if (_useBrowserInterface) {
                List<RowData> dataList = new List<RowData>();

                // The output order follows _raceCarSymbols, and a symbol with no matching row is
                // left out of the list.
                foreach (var symbol in _raceCarSymbols) {
                    if (useHistoricalData) {
                        for (int index = startIndex; index < startIndex + numLanes; index++) {
                            // Out-of-range indices are skipped here, while the native path stops
                            // scanning at the first one.
                            if (index >= 0 && index < _historicalDataList.Count) {
                                // Rows are cloned before SetSymbolInPosition marks them, and only
                                // the clones are sent.
                                var currRowData = _historicalDataList[index].Clone();
                                string rowDataSymbol = GetSymbolValue(currRowData);
                                if (symbol == rowDataSymbol) {
                                    if (CheckRacePositionFunction != null) {
                                        SetSymbolInPosition(currRowData, CheckRacePositionFunction(rowDataSymbol));
                                    }
                                    dataList.Add(currRowData);
                                    break;
                                }
                            }
                        }
                    } else {
                        // The sorted live list is fetched for each symbol, and the first row with
                        // a matching symbol is used.
                        List<RowData> addList = GetSortedRaceData();
                        foreach (var rowData in addList) {
                            string rowDataSymbol = GetSymbolValue(rowData);
                            if (symbol == rowDataSymbol) {
                                var currRowData = rowData.Clone();
                                if (CheckRacePositionFunction != null) {
                                    SetSymbolInPosition(currRowData, CheckRacePositionFunction(rowDataSymbol));
                                }
                                dataList.Add(currRowData);
                                break;
                            }
                        }
                    }
                }
                _chromiumRaceControl.UpdateBrowserData(dataList, radBasedOnDelta.Checked, highestBasedOn, percentComplete, GetBasedOnUnits(), _showComplimentUnits, chkBiggestLoserWins.Checked);
            } else {
                foreach (var symbol in _raceCarSymbols) {
                    bool foundCar = false;
                    if (useHistoricalData) {
                        // The scan ends at the first index outside the historical list.
                        for (int index = startIndex; index < startIndex + numLanes; index++) {
                            if (index < 0 || index >= _historicalDataList.Count) {
                                break;
                            }
                            var rowData = _historicalDataList[index];
                            string rowDataSymbol = GetSymbolValue(rowData);
                            if (symbol == rowDataSymbol) {
                                foundCar = true;
                                double basedOn = GetBasedOnValue(rowData);
                                double? basedOnCompliment = GetBasedOnComplimentValue(rowData);
                                double pctComplete;
                                Color symbolTextColor = GetRaceCarSymbolColor(rowData);
                                // Delta mode measures from the lane's start value: basedOn 12,
                                // start 10 and leader 4 give (12 - 10) / 4 = 0.5.
                                if (radBasedOnDelta.Checked) {
                                    double raceLaneStartBasedOn = GetRaceLaneStartBasedOn(symbol);
                                    // When the leader is negative in a normal race, or positive
                                    // with loser-wins, the ratio is inverted: leader -1 and
                                    // basedOn -2 give -1 / -2 = 0.5, so the leader still sits at
                                    // 100 percent.
                                    if ((highestBasedOn < 0 && !chkBiggestLoserWins.Checked) || (highestBasedOn > 0 && chkBiggestLoserWins.Checked)) {
                                        pctComplete = highestBasedOn / (basedOn - raceLaneStartBasedOn);
                                    } else {
                                        pctComplete = (basedOn - raceLaneStartBasedOn) / highestBasedOn;
                                    }
                                } else {
                                    if ((highestBasedOn < 0 && !chkBiggestLoserWins.Checked) || (highestBasedOn > 0 && chkBiggestLoserWins.Checked)) {
                                        pctComplete = highestBasedOn / basedOn;
                                    } else {
                                        // Normal case: leader 4.0 and basedOn 2.0 give 0.5, so a
                                        // percent of 80 puts the car at 40.
                                        pctComplete = basedOn / highestBasedOn;
                                    }
                                }

                                // A zero divisor produces NaN or infinity; the car is left
                                // unmoved, and because foundCar is already true the live fallback
                                // is skipped too.
                                if (Double.IsNaN(pctComplete) ||
                                    Double.IsInfinity(pctComplete) ||
                                    Double.IsPositiveInfinity(pctComplete) ||
                                    Double.IsNegativeInfinity(pctComplete)) {
                                    break;
                                }

                                int adjustedPctComplete;
                                // A product too large for int throws OverflowException, which is
                                // caught so that car keeps its place.
                                try {
                                    adjustedPctComplete = Convert.ToInt32(Convert.ToDouble(percentComplete) * pctComplete);
                                    MoveRaceCar(symbol, adjustedPctComplete, percentComplete, basedOn, highestBasedOn, live, symbolTextColor, symbolWidth, basedOnCompliment);
                                } catch {

                                }
                                // Outside a replay, only the position changes; price and day
                                // change are refreshed only while replaying.
                                if (!_replayRunning) {
                                    break;
                                }
                                // Price and day-change fields default to 0 when missing, and carry
                                // the historical set's update time.
                                double price = CommonAlertFields.GetPrice(rowData, 0);
                                double changeFromCloseDollars = rowData.GetAsDouble("c_FCD", 0);
                                double changeFromClosePercent = rowData.GetAsDouble("c_FCP", 0);
                                UpdateRaceCarPriceDayChange(symbol, price, changeFromCloseDollars, changeFromClosePercent, updated);
                                break;
                            }
                        }
                    }
                    // Runs for every car when not using history, and for history cars that were
                    // not found in the current slice.
                    if (!useHistoricalData || (useHistoricalData && !foundCar)) {
                        // edge case here where we could be displaying a symbol in a lane that is actually from a previous historical data set
                        // If the symbol was removed within the time range we're looking at, but it still is showing up in the race
                        // We'll just try to replace it with the live data to keep it moving, even though it will start at 100%
                        foreach (var rowData in _rowDataList) {
                            string rowDataSymbol = GetSymbolValue(rowData);
                            if (symbol == rowDataSymbol) {
                                // Same ratio rules as the historical branch, applied to the live
                                // row.
                                double basedOn = GetBasedOnValue(rowData);
                                double? basedOnCompliment = GetBasedOnComplimentValue(rowData);
                                double pctComplete;
                                Color symbolTextColor = GetRaceCarSymbolColor(rowData);
                                if (radBasedOnDelta.Checked) {
                                    double raceLaneStartBasedOn = GetRaceLaneStartBasedOn(symbol);
                                    if ((highestBasedOn < 0 && !chkBiggestLoserWins.Checked) || (highestBasedOn > 0 && chkBiggestLoserWins.Checked)) {
                                        pctComplete = highestBasedOn / (basedOn - raceLaneStartBasedOn);
                                    } else {
                                        pctComplete = (basedOn - raceLaneStartBasedOn) / highestBasedOn;
                                    }
                                } else {
                                    if ((highestBasedOn < 0 && !chkBiggestLoserWins.Checked) || (highestBasedOn > 0 && chkBiggestLoserWins.Checked)) {
                                        pctComplete = highestBasedOn / basedOn;
                                    } else {
                                        pctComplete = basedOn / highestBasedOn;
                                    }
                                }

                                if (Double.IsNaN(pctComplete) ||
                                    Double.IsInfinity(pctComplete) ||
                                    Double.IsPositiveInfinity(pctComplete) ||
                                    Double.IsNegativeInfinity(pctComplete)) {
                                    break;
                                }

                                int adjustedPctComplete = Convert.ToInt32(Convert.ToDouble(percentComplete) * pctComplete);
                                MoveRaceCar(symbol, adjustedPctComplete, percentComplete, basedOn, highestBasedOn, live, symbolTextColor, symbolWidth, basedOnCompliment);
                                // The price refresh continues during a replay or historical replay
                                // mode; other live updates stop after the move.
                                if (!_replayRunning && !_historicalReplayMode) {
                                    break;
                                }
                                double price = CommonAlertFields.GetPrice(rowData, 0);
                                double changeFromCloseDollars = rowData.GetAsDouble("c_FCD", 0);
                                double changeFromClosePercent = rowData.GetAsDouble("c_FCP", 0);
                                // In historical replay mode the stamp is _lastHistoricalTime;
                                // otherwise it is the slice's time, which stays null when no slice
                                // was found.
                                if (_historicalReplayMode) {
                                    updated = _lastHistoricalTime;
                                }
                                UpdateRaceCarPriceDayChange(symbol, price, changeFromCloseDollars, changeFromClosePercent, updated);
                                break;
                            }
                        }
                    }
                }
            }
        }
        #endregion Methods
    }
}
