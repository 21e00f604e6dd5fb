using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using CyleNia.TIProGUI.ModernTheme;

namespace CyleNia.TIProGUI.OddsMakerV2
{
    /// <summary>
    /// The rest of the view's field block: the past-runs shelf, the inline run bar, the Money Machine
    /// and simulator cards, auto-work's bookkeeping and the widths the pages fit to.
    /// </summary>
    public partial class OddsMakerV2View
    {
        // Widths (device-independent pixels) the past-runs page fits to.
        private const double PastRunsWidth = 1000;
        private const double PastRunsNarrow = 820;
        private const double PastRunsTight = 620;
        /// <summary>Below this width the pick-a-way cards no longer sit in one row.</summary>
        private const double PickWaysOneRowWidth = 560;
        /// <summary>Runs one optimize pass usually takes, for the time estimate (see EstimateText).</summary>
        private const int TypicalPassRuns = 20;
        /// <summary>The guess of seconds per run before any run has been timed.</summary>
        private const double FirstSecondsPerRun = 10;

        // The past-runs shelf.
        private readonly Dictionary<OmStrategySnapshot, Border> _pastRows = new Dictionary<OmStrategySnapshot, Border>();
        private readonly HashSet<OmStrategySnapshot> _pastChecked = new HashSet<OmStrategySnapshot>();
        private OmStrategySnapshot _pastPicked;
        private Action<OmStrategySnapshot> _pastPick;
        private ScrollViewer _pastScroll;
        private OmPastDays _pastDays = OmPastDays.All;
        private readonly string _pastGroup = "OmPastRuns" + Guid.NewGuid().ToString("N");

        // The inline run on the setup page.
        private FrameworkElement _inlineRun;
        private OmEquityCurve _inlineCurve;
        private TextBlock _inlineMoney;
        private TextBlock _inlineStatus;
        private OmSetupPicture _picture;
        private FrameworkElement _pictureCard;
        private Panel _pillRows;
        private TextBlock _estimateText;
        private Popup _chipPopup;
        private bool _multiDayAtOpen;

        // What the results were last drawn for.
        private OmLayout? _overviewDrawnFor;
        private bool? _bodyDrawnNarrow;
        private bool _chromeToday;
        private bool _appliedBanner;
        private DateTime? _calendarMonth;
        private string _chartTab = "equity";
        private bool _whyNarrow;
        private TextBlock _commissionHint;
        private TextBlock _slippageHint;
        private System.Windows.DataTemplate _tradeRowTemplate;
        private System.Windows.Style _tradeRowContainer;
        private List<OmFilterProfile> _profiles;
        private object _profilesFor;
        private string _exploreSearch = "";

        /// <summary>The user has read the verdict's warnings, so keeping the strategy is allowed.</summary>
        private bool _acknowledged;

        // The handshake.
        private OmSidePick _handshakeSide = OmSidePick.Long;
        private bool _handshakeOptimize;
        private readonly Random _coin = new Random();
        private OmRunResult _pickRaw;
        private List<OmOpenStrategy> _openStrategies;
        private bool _linkOpen;

        // The colour lock and the market clock.
        private ColorLockButton _lockToggle;
        private IDisposable _colorLock;
        private Func<OmMarketClock> _marketClock;
        private string _marketWords;

        // The Money Machine card and the simulator offer.
        private FrameworkElement _mmCard;
        private bool? _mmConfirmLive;
        private bool _mmAsTested = true;
        private object _mmAskedFor;
        private string _mmLastAccount;
        private bool _mmLastAsTested;
        private OmSimAccounts _simAccounts;
        private string _simPick;
        private OmSimLaunchResult _simResult;

        // Auto-work: what it started from, what stays turned down, and how long runs take.
        private OmAutoWork _opt;
        private string _workBaseConfig;
        private List<OmStrategyFilter> _workBaselineFilters;
        private List<OmStrategyFilter> _filtersRead;
        private string _filtersReadFor;
        private string _workInterrupted;
        private bool _startedReady;
        private double _autoStartNet;
        private double _autoStartPf = double.NaN;
        private string _autoStartWord = "";
        private readonly HashSet<string> _autoTurnedDown = new HashSet<string>();
        private readonly HashSet<string> _autoFiltersChanged = new HashSet<string>();
        private readonly Dictionary<string, OmAutoStep> _autoLadder = new Dictionary<string, OmAutoStep>();
        private readonly List<int> _passRuns = new List<int>();
        private readonly List<double> _runSeconds = new List<double>();

        /// <summary>
        /// The state the past-runs page's handlers share (search, checks, the day menu, the width
        /// level), kept together so the handlers can live as methods.
        /// </summary>
        private sealed partial class PastRunsPage
        {
            public OddsMakerV2View owner;
            public List<OmStrategySnapshot> all;
            public int fit;
            public bool drawn;
            public bool filling;
            public Action fill;
            public Action fillHead;
            public Action fillFooter;
            public Button days;
            public Popup daysMenu;
            public Border head;
            public StackPanel rows;
            public Border footer;
            public CheckBox headCheck;
            public TextBox search;
        }
    }
}
