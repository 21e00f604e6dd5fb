/*
 * A WPF card-style editor for a strategy's configuration, where pages, search boxes and list icon
 * watchers are wired in the constructor before the catalogs and initial config are requested from
 * the server. The server load reports back through a callback that is marshalled onto the UI
 * thread with Dispatcher.BeginInvoke, and most of the state below is filled once that callback
 * runs. The assistant members read another config string with their own
 * ConfigurationWindowManager, leaving _manager alone. They either swap the result into the working
 * strategy or only hand back its name and summary. Every assistant entry point checks _loaded
 * first, so these calls are only honoured after the initial load finishes.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Controls;
using CyleNia.TIProGUI.AlertV2;
using CyleNia.TIProGUI.ModernTheme;
using CyleNia.ZenbeLio;
using CyleNia.ZenbeLio.Configuration;
using CyleNia.ZenbeLio.Interfaces;

namespace CyleNia.TIProGUI.ModernConfig
{
    /// <summary>
    /// The strategy editor laid out as cards.
    /// </summary>
    public partial class ModernConfigView : UserControl
    {
        readonly ConfigurationType _type;
        /// <summary>The server connection.</summary>
        readonly IConnectionMaster _connectionMaster;
        /// <summary>
        /// Never null: the constructor turns a null argument into an empty string, and this is the
        /// config passed to the first server load.
        /// </summary>
        readonly string _initialConfig;
        ICollectionView _sortView;
        /// <summary>
        /// Loads the catalogs and the initial config in the constructor; the assistant methods use
        /// separate instances so this one's state is not disturbed.
        /// </summary>
        readonly ConfigurationWindowManager _manager = new ConfigurationWindowManager();
        /// <summary>
        /// Filled in the constructor with one element per page, from the named XAML elements that
        /// InitializeComponent creates.
        /// </summary>
        readonly Dictionary<ConfigPage, FrameworkElement> _pages = new Dictionary<ConfigPage, FrameworkElement>();
        readonly Dictionary<string, ICollectionView> _searchViews = new Dictionary<string, ICollectionView>();
        /// <summary>
        /// Keyed by short lowercase section names ("strategies", "alerts", "filters", "columns",
        /// "sort", "lists") set in the constructor.
        /// </summary>
        readonly Dictionary<string, TextBox> _searchBoxes = new Dictionary<string, TextBox>();
        readonly Dictionary<string, System.Windows.Controls.ListBox> _searchListBoxes = new Dictionary<string, System.Windows.Controls.ListBox>();
        List<CatalogExchange> _searchExchanges;
        bool _showingExchangeSet;
        readonly Dictionary<string, Alert> _alertByCode = new Dictionary<string, Alert>();
        readonly Dictionary<string, Filter> _filterByCode = new Dictionary<string, Filter>();
        readonly Dictionary<string, IDisplayColumn> _columnByCode = new Dictionary<string, IDisplayColumn>();
        readonly Dictionary<string, SymbolList> _listByCode = new Dictionary<string, SymbolList>();
        readonly Dictionary<string, Exchange> _exchangeByCode = new Dictionary<string, Exchange>();
        readonly List<McRow> _availAlerts = new List<McRow>();
        readonly List<McRow> _availFilters = new List<McRow>();
        readonly List<McRow> _availColumns = new List<McRow>();
        readonly List<McRow> _sortRows = new List<McRow>();
        readonly Dictionary<string, int> _sortPosition = new Dictionary<string, int>();
        readonly Stack<PrepairedStrategy> _undo = new Stack<PrepairedStrategy>();
        /// <summary>
        /// The strategy being edited, exposed read-only through Strategy; it stays null until
        /// loading supplies one.
        /// </summary>
        CyleNia.ZenbeLio.Configuration.PrepairedStrategy _work;
        StrategyNode _pickedStrategy;
        /// <summary>
        /// Compared with the current config string in CurrentSetupForAssistant to tell whether
        /// anything changed.
        /// </summary>
        string _originalString;
        string _windowNameAtOpen;
        string _autoName;
        string _nameBeforePattern;
        /// <summary>
        /// Gate for the assistant entry points: while false they refuse to read or report a setup.
        /// </summary>
        bool _loaded;
        bool _building;
        readonly bool _hideColumns;
        readonly bool _onlyColumns;
        int _availColumnCount;
        int _availFilterCount;
        readonly HashSet<string> _pendingFilters = new HashSet<string>();
        readonly List<string> _filterOrder = new List<string>();
        HashSet<string> _sharedColumnNames = new HashSet<string>();
        StarterCheck _starterCheck;
        const int MostLoosenSteps = 40;
        readonly Dictionary<ListBox, McKind> _iconLists = new Dictionary<ListBox, McKind>();

        bool _reviewChipEdit;
        TextBox _typing;

        readonly IIconImages _iconImages;
        AlertIconProvider _icons;
        bool _iconsGone;
        bool _hasIcons;

        bool _columnDragWired;
        ColumnDrag _drag;
        const string SymbolCode = "D_Symbol";
        bool _columnsListMode;
        List<CyleNia.MiscSupport.RowData> _previewRowData;
        IList<ColumnInfo> _previewColumnInfo;
        string _focusColumnAfter;
        const int PreviewRowsShown = 3;
        readonly List<List<FrameworkElement>> _columnParts = new List<List<FrameworkElement>>();
        string _nameAtFocus;
        int _daysGroups;

        List<PowerItem> _powerAlerts;
        List<PowerItem> _powerFilters;
        bool _powerOnAlerts;
        bool _powerBuilding;
        string _powerFamily;
        int _powerSpin;
        PowerItem _powerSurprise;
        TextBox _powerSearch;
        Grid _powerStats;
        StackPanel _powerResults;
        string _powerText = "";
        int _powerShown = EverythingWords.Step;
        int _powerFoundShown = EverythingWords.Found;
        static ControlTemplate _bare;

        readonly bool _openOnStart;
        const double OverviewFont = 11.5;
        TextBox _overviewAsk;
        TextBlock _overviewSaid;
        Button _overviewDoIt;
        bool _overviewHeadBuilt;
        readonly List<Button> _overviewChips = new List<Button>();
        bool _assistantBusy;

        string _filterGoal = "popular";
        bool _filterGoalShowAll;
        bool _buildingGoals;
        bool _filterGoalsFolded;
        bool _filterFoldSearching;
        string _filterFoldTitle;
        const int GoalCardsShown = 24;
        bool _restoringViews;

        const int LiveAtOnce = 3;
        const string LiveKey = "live_value";
        /// <summary>
        /// Ordinal comparison, so keys match only on exact, case-sensitive text.
        /// </summary>
        readonly Dictionary<string, TextBlock> _liveLines = new Dictionary<string, TextBlock>(StringComparer.Ordinal);
        readonly FilterLiveCache _liveCache = new FilterLiveCache(null);
        readonly Queue<string> _liveWaiting = new Queue<string>();
        readonly List<TopListRequest.Token> _liveAsking = new List<TopListRequest.Token>();
        System.Windows.Threading.DispatcherTimer _liveTimer;
        int _liveRound;
        bool _liveHooked;
        bool _filterListMode;

        const int PreviewRows = 8;
        const int LaunchRowsShown = 3;
        const int SetupRowsShown = 5;
        System.Windows.Threading.DispatcherTimer _previewTimer;
        TopListRequest.Token _previewToken;
        string _previewAskedFor;
        bool _settingLaunchName;
        AlertCellFormatter _previewFormatter;

        const int RankPerShelf = 18;
        const int RankOrphans = 2;
        const string RankKey = "rank:";
        readonly Dictionary<string, int> _rankShelfShown =
            new Dictionary<string, int>(StringComparer.Ordinal);
        bool _rankShowAll;

        const int ListsPerShelf = 12;
        const int ListOrphans = 2;
        readonly Dictionary<string, int> _listShelfShown =
            new Dictionary<string, int>(StringComparer.Ordinal);
        readonly HashSet<string> _listOpen = new HashSet<string>(StringComparer.Ordinal);
        const string ChosenShelfKey = "\u0001chosen";
        bool _listOpenStarted;

        List<McRow> _strategyRows = new List<McRow>();

        List<CatalogField> _searchCatalog;
        List<CatalogList> _searchLists;
        SearchSetup _searchSetup;
        bool _searchNameTyped;
        bool _settingSearchName;
        AlertSearchResult _searchAlerts;
        const int NamedFiltersShown = 24;

        Dictionary<string, AlertTags> _alertTags;
        List<CatalogAlert> _searchAlertCatalog;
        AlertDirection? _alertDirectionShown;
        AlertSearchResult _alertQuick;
        bool _alertListMode;
        string _alertGoal = "popular";
        bool _alertGoalShowAll;
        bool _buildingAlertGoals;
        bool _alertGoalsFolded;
        bool _alertFoldSearching;
        string _alertFoldTitle;
        const int AlertGoalCardsShown = 24;
        const int AlertsPerKind = 12;
        const int KindOrphans = 2;
        readonly Dictionary<string, int> _alertKindShown =
            new Dictionary<string, int>(StringComparer.Ordinal);
        const double GoalCardWidth = 320d;
        const double KindCardWidth = 220d;

        public event Action<bool> CloseRequested;
        public event Action AssistantToggleRequested;

        public bool AllowOkayImmediately { get; set; }

        public PrepairedStrategy Strategy
        {
            get { return _work; }
        }

        /// <summary>
        /// Stores the options first, then builds the XAML tree, wires pages, searches and handlers,
        /// and starts the server load last. The load's completion therefore finds everything it
        /// touches already in place.
        /// </summary>
        public ModernConfigView(ConfigurationType type, IConnectionMaster connectionMaster,
            string initialConfig, bool allowOkayImmediately = false,
            bool hideColumns = false, bool onlyColumns = false,
            CyleNia.TIProGUI.AlertV2.IIconImages iconImages = null, bool openOnStart = false)
        {
            _type = type;
            _openOnStart = openOnStart;
            _hideColumns = hideColumns;
            _onlyColumns = onlyColumns;
            _iconImages = iconImages;
            _connectionMaster = connectionMaster;
            _initialConfig = initialConfig ?? "";
            AllowOkayImmediately = allowOkayImmediately;
            // Creates the named elements (pageStrategies, searchAlerts, txtTitle and the rest);
            // every line below that touches them depends on this running first.
            InitializeComponent();
            RestoreViewChoices();
            HookPicks();
            HookTyping();
            _pages[ConfigPage.Strategies] = pageStrategies;
            _pages[ConfigPage.Alerts] = pageAlerts;
            _pages[ConfigPage.Filters] = pageFilters;
            _pages[ConfigPage.Symbols] = pageSymbols;
            _pages[ConfigPage.Exchanges] = pageExchanges;
            _pages[ConfigPage.Columns] = pageColumns;
            _pages[ConfigPage.ServerSort] = pageSort;
            _pages[ConfigPage.Review] = pageReview;
            _searchBoxes["strategies"] = searchStrategies;
            _searchBoxes["alerts"] = searchAlerts;
            _searchBoxes["filters"] = searchFilters;
            _searchBoxes["columns"] = searchColumns;
            _searchBoxes["sort"] = searchSort;
            _searchBoxes["lists"] = searchLists;
            // Adds theme and font resources to this control's own resource dictionary, so lookups
            // from inside the control can find them.
            ModernThemeService.Register(Resources);
            ModernFontService.Register(Resources);
            WatchIcons(listAlertsSelected, McKind.AlertSelected);
            WatchIcons(listAlertsAvailable, McKind.AlertAvailable);
            WatchIcons(listFiltersSelected, McKind.FilterActive);
            WatchIcons(listFiltersAvailable, McKind.FilterAvailable);
            SetUpSearchPage();
            BuildNav();
            // Column-only mode overrides the title that would otherwise come from the
            // configuration type.
            txtTitle.Text = onlyColumns ? "Columns for every strategy" : TitleFor(type);
            // Placeholder until the catalogs arrive; if starting the load throws, it stays as is
            // and the error is shown in txtLoading instead.
            txtSubtitle.Text = "Loading…";
            txtCount.Text = "";
            Loaded += OnViewLoaded;
            Unloaded += OnViewUnloaded;
            PreviewKeyDown += OnPreviewKeyDown;
            try
            {
                // The callback ignores its argument and may run off the UI thread, so BeginInvoke
                // queues OnCatalogsLoaded on this control's dispatcher rather than calling it
                // directly.
                _manager.LoadFromServer(connectionMaster, type, m =>
                    Dispatcher.BeginInvoke(new Action(OnCatalogsLoaded)), _initialConfig, null, false);
            }
            catch (Exception e)
            {
                // Only exceptions thrown while starting the load reach here; the message goes to
                // the loading text and the view stays unloaded.
                txtLoading.Text = "Could not reach the server: " + e.Message;
            }
        }

        #region Assistant

        /// <summary>
        /// Makes the ask button visible and sets its open or closed colour in one call.
        /// </summary>
        public void EnableAssistant(bool open)
        {
            btnAsk.Visibility = Visibility.Visible;
            SetAssistantOpen(open);
        }

        public void SetAssistantOpen(bool open)
        {
            // SetResourceReference binds to the named brush dynamically, so the button follows
            // later changes to that resource instead of keeping a fixed brush.
            btnAsk.SetResourceReference(Control.ForegroundProperty, open ? "AccentBrush" : "TextBrush");
        }

        void Ask_Click(object sender, RoutedEventArgs e)
        {
            // Only raises the event; if the host has not subscribed, the click does nothing.
            AssistantToggleRequested?.Invoke();
        }

        /// <summary>
        /// Reads the given config in the background and, on the UI thread, swaps it into the editor
        /// through TakeAssistantSetup.
        /// </summary>
        public void LoadAssistantConfig(string config)
        {
            if (!_loaded)
            {
                Notice("Wait for the window to finish loading, then ask again.", true);
                return;
            }
            Notice("Reading the assistant's setup...", false);
            try
            {
                // A fresh manager per request keeps the assistant's setup out of _manager and out
                // of any earlier request.
                ConfigurationWindowManager reader = new ConfigurationWindowManager();
                reader.LoadFromServer(_connectionMaster, _type, m =>
                    Dispatcher.BeginInvoke(new Action(() => TakeAssistantSetup(reader))),
                    config, null, true);
            }
            catch (Exception e)
            {
                Notice("Could not read the assistant's setup: " + e.Message, true);
            }
        }

        /// <summary>
        /// Reads a config without touching the working strategy and reports its window name and
        /// summary sections through ready. Otherwise it reports a message through failed. failed
        /// can run before this method returns (not loaded yet, or the load throws on start), while
        /// ready and the unreadable-setup failure run later on the dispatcher.
        /// </summary>
        public void PreviewAssistantConfig(string config,
            Action<string, IReadOnlyList<SummarySection>> ready, Action<string> failed)
        {
            if (!_loaded)
            {
                failed("The window has not finished loading. Try again in a moment.");
                return;
            }
            try
            {
                ConfigurationWindowManager reader = new ConfigurationWindowManager();
                reader.LoadFromServer(_connectionMaster, _type, m =>
                    Dispatcher.BeginInvoke(new Action(() =>
                    {
                        PrepairedStrategy read = reader.CurrentSettings;
                        // A load that finishes without settings is reported as a failure rather
                        // than passing null to ready.
                        if (read == null)
                        {
                            failed("The setup could not be read.");
                            return;
                        }
                        ready(read.WindowName, ConfigSummary.For(read));
                    })),
                    config, null, true);
            }
            catch (Exception e)
            {
                failed("The setup could not be read: " + e.Message);
            }
        }

        /// <summary>
        /// Runs on the UI thread after a LoadAssistantConfig read. It hands Clone(read) to Replace
        /// with a notice and then opens the Review page, so the user checks the setup before
        /// applying it.
        /// </summary>
        void TakeAssistantSetup(ConfigurationWindowManager reader)
        {
            PrepairedStrategy read = reader.CurrentSettings;
            if (read == null)
            {
                Notice("The assistant's setup could not be read.", true);
                return;
            }
            Replace(Clone(read), "Loaded the assistant's setup. Review it, then Apply. Undo brings yours back.");
            GoToPage(ConfigPage.Review);
        }

        /// <summary>
        /// Returns null when the view is not loaded, there is no working strategy, or the config
        /// string is blank. It also returns null when AllowOkayImmediately is set and the string
        /// still equals _originalString. For example, a window opened with that flag and left
        /// unedited gives null, while the first edit makes it return the new string.
        /// </summary>
        public string CurrentSetupForAssistant()
        {
            if (!_loaded || _work == null)
                return null;
            string current = SafeConfigString(_work);
            if (string.IsNullOrWhiteSpace(current))
                return null;
            if (AllowOkayImmediately && current == _originalString)
                return null;
            return current;
        }

        /// <summary>
        /// Public entry to Notice so the host can show messages in the view's notice area.
        /// </summary>
        public void ShowNotice(string text, bool error = false)
        {
            Notice(text, error);
        }

        #endregion
    }
}
