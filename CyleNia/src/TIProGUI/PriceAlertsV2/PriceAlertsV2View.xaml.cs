/*
 * Shows price alerts in a WPF grid backed by a filtered, custom-sorted ListCollectionView over the
 * PriceAlertBook's rows. Sync pushes alert lists into the book, flashes rows that arrived, revived
 * or fired, and re-applies the view at once. ApplyQuote only updates the book and sets dirty
 * flags. A 300 ms dispatcher timer then expires flash cues, re-sorts at most about once per 900
 * ms, and refreshes totals and status. The constructor wires the overlay layers, the theme and
 * font services and the grid events, builds the chips, columns and cards, and ends with a first
 * ApplyView; Dispose stops the timers and leaves the theme and font services.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Input;
using CyleNia.TIProGUI.AlertV2;
using CyleNia.TIProGUI.ModernCard;
using CyleNia.TIProGUI.ModernTheme;
using CyleNia.TIProGUI.SymbolPlus;
using Button = System.Windows.Controls.Button;

namespace CyleNia.TIProGUI.PriceAlertsV2
{
    public partial class PriceAlertsV2View : UserControl, IDisposable
    {
        /// <summary>
        /// Owns the row collection that _rows wraps, so Sync and ApplyQuote change what the grid
        /// shows through this book.
        /// </summary>
        private readonly PriceAlertBook _book = new PriceAlertBook();
        private readonly PriceAlertFilter _filter = new PriceAlertFilter();
        /// <summary>
        /// Rows pass through Listed for filtering and PriceAlertSorter for ordering; ApplyView
        /// replaces the sorter whenever the sort column or direction is re-applied.
        /// </summary>
        private readonly System.Windows.Data.ListCollectionView _rows;
        private AlertGridFitter _fitter;
        private PriceAlertColumnLayout _layout = new PriceAlertColumnLayout();
        /// <summary>
        /// The initial order is the "Updated" column, newest first, as _sortDescending starts true.
        /// </summary>
        private PriceAlertColumn _sortColumn = PriceAlertColumns.Find("Updated");
        private bool _sortDescending = true;
        /// <summary>
        /// Dirty flags read by OnTick: _needsRefresh asks for a full ApplyView, while _needsTotals
        /// asks only for new totals and status.
        /// </summary>
        private bool _needsRefresh;
        private bool _needsTotals;
        private bool _disposed;
        private bool _syncing;
        private bool _buildingColumns;
        private readonly Dictionary<DataGridColumn, PriceAlertColumn> _columnOf =
            new Dictionary<DataGridColumn, PriceAlertColumn>();
        /// <summary>
        /// Drives OnTick; it starts in the constructor and stops only in Dispose.
        /// </summary>
        private readonly System.Windows.Threading.DispatcherTimer _timer =
            new System.Windows.Threading.DispatcherTimer { Interval = TimeSpan.FromMilliseconds(300) };
        /// <summary>
        /// Hides the toast; its tick handler stops the timer, so it fires once per ShowToast.
        /// </summary>
        private readonly System.Windows.Threading.DispatcherTimer _toastTimer =
            new System.Windows.Threading.DispatcherTimer { Interval = TimeSpan.FromSeconds(4) };
        /// <summary>
        /// Each row with a glow cue is paired with the UTC time its cue ends; Flash keeps at most
        /// one entry per row.
        /// </summary>
        private readonly List<KeyValuePair<PriceAlertRow, DateTime>> _cues =
            new List<KeyValuePair<PriceAlertRow, DateTime>>();
        /// <summary>
        /// MinValue lets the first pending refresh pass OnTick's 900 ms throttle at once.
        /// </summary>
        private DateTime _lastResort = DateTime.MinValue;
        private string _status = "";
        private bool _showGridLines = true;

        private Action _lockedAction;
        private System.Windows.Controls.Primitives.ToggleButton _allChip;
        private TextBlock _allCount;
        private bool _totalCounted;
        private PriceAlertDraft _draft;
        private bool _editorSyncing;
        private bool _touched;
        private bool _saving;
        private string _saveError;
        private PriceQuote _editorQuote;
        private RadioButton _scopeAll;
        private RadioButton _scopeOwn;
        private PriceAlertColumnLayout _choosing;
        private System.Windows.Controls.Primitives.ToggleButton _cardLockToggle;
        private IDisposable _cardLock;
        private IDisposable _railLock;
        private IList<PriceAlertRow> _rearming;
        private RearmExpiry _rearmChoice;
        private FloatingCard _actionsFloating;
        private Action<Actions> _actionsApply;
        private PriceAlertViewMode _viewMode;
        private bool _buildingViewChoice;
        private const double RailCollapsedWidth = 44;
        private const double RailExpandedWidth = 236;
        private const double RailGripSize = 14;
        private const double RailGripInset = 3;
        private const double RailCollapsedRow = 45;
        private AlertRailEdge _railEdge;
        private string _railMetricsKey;
        private bool _applyingRail;
        private bool _railPress;
        private bool _railDragging;
        private bool _railPickerBuilding;
        private Point _railPressAt;
        private AlertRailEdge? _railTarget;
        private AlertRailDisplay _railDisplay;
        private AlertRailAutoHider _autoHide;
        private bool _railCardHolds;
        private ContextMenu _railMenu;
        private bool _railNarrow;
        private bool _railAskedFor;
        private SymbolPlusSettings _plusDraft;
        private PriceAlertRow _plusSample;
        private bool _buildingPlus;
        private string _plusRailOff;
        private const double PlusChoiceWidth = 400;
        private const double PlusPreviewWidth = 200;
        private const double PlusPreviewCellWidth = 168;
        private PriceAlertColumnMode _columnMode;
        private DataTemplate _timeFirst;
        private bool _syncingMode;
        private PriceAlertRow _surfed;

        private string _noteInCaption = "";
        private readonly Dictionary<PriceAlertState, System.Windows.Controls.Primitives.ToggleButton> _stateChips =
            new Dictionary<PriceAlertState, System.Windows.Controls.Primitives.ToggleButton>();
        private readonly Dictionary<PriceAlertState, TextBlock> _stateCounts =
            new Dictionary<PriceAlertState, TextBlock>();
        private readonly List<KeyValuePair<TextBlock, PriceAlertState?>> _chipLabels =
            new List<KeyValuePair<TextBlock, PriceAlertState?>>();
        private readonly List<string> _fitHidden = new List<string>();
        private bool _likedWidths = true;
        /// <summary>
        /// Stopped in Dispose together with the other two timers.
        /// </summary>
        private readonly System.Windows.Threading.DispatcherTimer _quoteTimer =
            new System.Windows.Threading.DispatcherTimer { Interval = TimeSpan.FromMilliseconds(350) };
        private readonly List<Button> _presetButtons = new List<Button>();
        private readonly List<RadioButton> _themeButtons = new List<RadioButton>();
        private bool _scopeOwnChoice = true;
        private readonly Dictionary<RearmExpiry, RadioButton> _rearmButtons =
            new Dictionary<RearmExpiry, RadioButton>();
        private int _matrixClosest = PriceAlertMatrix.DefaultClosest;
        private double _matrixWithin = PriceAlertMatrix.DefaultWithin;
        private bool _matrixWords = true;
        private readonly PriceAlertFilter _matrixFilter = new PriceAlertFilter();
        private List<PriceAlertState> _matrixStates = new List<PriceAlertState>(PriceAlertMatrix.DefaultStates);
        private readonly AlertRailState _railState = AlertRailState.WithDefaultPin();
        private readonly System.Windows.Media.TranslateTransform _railSlide = new System.Windows.Media.TranslateTransform();
        private SymbolPlusSettings _plus = new SymbolPlusSettings();

        public bool DefaultAfterHours { get; set; } = true;
        public string DefaultStrategy { get; set; } = "";
        public int MaxAlerts { get; set; } = 500;

        public PriceAlertsV2View()
        {
            InitializeComponent();
            // Each layer is registered with OverlayCard under a key and a caption; only the
            // confirm layer is passed modal: true.
            OverlayCard.AttachScrimmed("IconPanel", railOverlay, "Icon panel");
            // The editor closes through CloseEditor, and its keys go to
            // EditorLayer_PreviewKeyDown.
            OverlayCard.AttachScrimmed("PriceAlertEditor", EditorLayer, "Price alert", CloseEditor,
                keys: e => { EditorLayer_PreviewKeyDown(EditorLayer, e); });
            OverlayCard.AttachScrimmed("PriceAlertConfirm", ConfirmLayer, "Confirm", modal: true);
            OverlayCard.AttachScrimmed("PriceAlertRearm", RearmLayer, "Re-arm");
            OverlayCard.AttachScrimmed("PriceAlertColumns", ColumnsLayer, "Columns");
            OverlayCard.AttachScrimmed("Dock", DockLayer, "Dock");
            OverlayCard.AttachScrimmed("PriceAlertColors", ColorsLayer, "Colors");
            OverlayCard.AttachScrimmed("PriceAlertView", ViewLayer, "View");
            // Enter is marked handled in the Symbol Plus overlay only when TryEnterAppliesPlus
            // accepts it.
            OverlayCard.AttachScrimmed("SymbolPlus", plusOverlay, "Symbol Plus",
                keys: e => { if (TryEnterAppliesPlus(e)) e.Handled = true; });
            InitActions();
            ModernThemeService.Register(Resources);
            ModernFontService.Register(Resources);
            ApplyStatusColors();
            // Each load drops and then redoes the theme and font registration, pairing with the
            // Unloaded handler that drops it, then refreshes colors and font.
            Loaded += (s, e) =>
            {
                ModernThemeService.Unregister(Resources);
                ModernThemeService.Register(Resources);
                ModernFontService.Unregister(Resources);
                ModernFontService.Register(Resources);
                RefreshColors();
                ApplyFont();
                AttachColorLock();
            };
            Unloaded += (s, e) => { ModernThemeService.Unregister(Resources);
                ModernFontService.Unregister(Resources); DetachColorLock(); };
            ModernThemeService.Changed += OnThemeChanged;
            ModernFontService.Changed += OnFontChanged;
            _toastTimer.Tick += (s, e) => { _toastTimer.Stop(); ToastBorder.Visibility = Visibility.Collapsed; };
            // The view is created only after the timers and handlers above, and the filter calls
            // Listed on every refresh.
            _rows = new ListCollectionView(_book.Rows) { Filter = o => Listed((PriceAlertRow)o),
                CustomSort = new PriceAlertSorter(_sortColumn, _sortDescending) };
            AlertGrid.ItemsSource = _rows;
            _fitter = new AlertGridFitter(AlertGrid);
            AlertGrid.Sorting += AlertGrid_Sorting;
            AlertGrid.ColumnReordered += AlertGrid_ColumnReordered;
            AlertGrid.SelectionChanged += (s, e) => UpdateButtons();
            AlertGrid.PreviewMouseLeftButtonUp += AlertGrid_PreviewMouseLeftButtonUp;
            AlertGrid.MouseDoubleClick += AlertGrid_MouseDoubleClick;
            AlertGrid.PreviewKeyDown += AlertGrid_PreviewKeyDown;
            EmptyButton.Click += (s, e) => EmptyButton_Click();
            // _syncing is set while code writes SearchBox.Text, so those writes are not fed back
            // into the filter.
            SearchBox.TextChanged += (s, e) => {
                if (_syncing) { return; }
                _filter.Text = SearchBox.Text;
                FilterChanged();
            };
            _timer.Tick += (s, e) => OnTick();
            _timer.Start();
            ConfirmCancel.Click += (s, e) => Decline();
            // The pending action is copied before CloseConfirm, so it runs after the dialog has
            // closed, and only if one was set.
            ConfirmOk.Click += (s, e) => { var action = _confirmed; CloseConfirm(); if (action != null) { action(); } };
            LockedButton.Click += LockedButton_Click;
            // The builders run before the size handler is attached and before the first ApplyView,
            // which fills chip counts, totals, the empty state, the status and the buttons.
            BuildChips();
            BuildColumns();
            BuildEditor();
            BuildRearm();
            BuildColumnsChooser();
            BuildColumnModeControls();
            BuildMore();
            InitRailDisplay();
            InitRail();
            InitMatrix();
            RefreshPlusRailItem();
            MainLayer.SizeChanged += (s, e) => ArrangeForSize();
            ApplyView();
        }

        /// <summary>Cell borders, kept in the "Pa.CellLines" resource.</summary>
        public bool ShowGridLines
        {
            get { return _showGridLines; }
            // On, each cell gets a 1-unit right and bottom border, so neighbouring cells share one
            // line; off, the thickness is zero.
            set { _showGridLines = value; Resources["Pa.CellLines"] = value ? new System.Windows.Thickness(0, 0, 1, 1) : new System.Windows.Thickness(0); }
        }

        public event Action<PriceAlertSave> SaveRequested;
        public event Action<IList<PriceAlertRow>> DeleteConfirmed;
        public event Action<IList<PriceAlertRow>> ShareRequested;
        public event Action<PriceAlertRow, bool> SymbolActivated;
        public event Action<string> ActionRequested;
        public event Action DisplayChanged;
        public event Action<string> QuoteWanted;
        public event Action<bool> PinnedChanged;

        public PriceAlertBook Book { get { return _book; } }
        public PriceAlertFilter Filter { get { return _filter; } }
        public PriceAlertColumnLayout ColumnLayout { get { return _layout; } }
        public PriceAlertColumn SortColumn { get { return _sortColumn; } }
        public bool SortDescending { get { return _sortDescending; } }
        /// <summary>
        /// A snapshot taken in the grid's current filter and sort order; later changes to the view
        /// do not alter the returned list.
        /// </summary>
        public IList<PriceAlertRow> ShownRows { get { return _rows.Cast<PriceAlertRow>().ToList(); } }

        /// <summary>The chip for a state (null: the all-records chip).</summary>
        public System.Windows.Controls.Primitives.ToggleButton ChipFor(PriceAlertState? state)
        {
            // A null state returns the all-records chip; a state with no built chip throws from
            // the dictionary lookup.
            if (state == null) { return _allChip; }
            return _stateChips[state.Value];
        }
        /// <summary>
        /// OfType keeps only PriceAlertRow items, so any other object in the selection is skipped.
        /// </summary>
        public IList<PriceAlertRow> SelectedRows { get { return AlertGrid.SelectedItems.OfType<PriceAlertRow>().ToList(); } }
        public System.Windows.Controls.DataGrid GridControl { get { return AlertGrid; } }
        public string FilterSummary
        {
            get
            {
                // Filtering on no states and filtering on every state both show all records, so
                // both read "All"; otherwise the chosen state names are joined with ", " in enum
                // declaration order.
                if (_filter.States.Count == 0
                    || _filter.States.Count == Enum.GetValues(typeof(PriceAlertState)).Length)
                {
                    return "All";
                }
                return string.Join(", ", ((PriceAlertState[])Enum.GetValues(typeof(PriceAlertState)))
                    .Where(_filter.Has).Select(s => s.ToString()));
            }
        }

        public PriceAlertBook.SyncResult Sync(IEnumerable<LimitAlerts.LimitAlert> alerts, bool quiet)
        {
            // The book works out what was added, revived, fired or changed; the view only reacts
            // to that result.
            var result = _book.Sync(alerts);
            if (!quiet)
            {
                // A quiet sync updates rows without any glow. Fired rows get the long cue.
                foreach (var row in result.Added) { Flash(row, false); }
                foreach (var row in result.Revived) { Flash(row, false); }
                foreach (var row in result.Fired) { Flash(row, true); }
            }
            // ApplyView clears this flag again at once. Setting it still keeps the view consistent
            // if ApplyView returns early after disposal.
            if (result.Changed) { _needsRefresh = true; }
            // A fire with no other change still re-applies the view, because state chips, counts
            // and sort position can depend on the fired state.
            if (result.Changed || result.Fired.Count > 0) { ApplyView(); }
            return result;
        }

        public void ApplyQuote(string symbol, PriceQuote quote)
        {
            _book.ApplyQuote(symbol, quote);
            // Totals are recomputed on the next tick instead of on every quote, so a burst of
            // quotes costs one update.
            _needsTotals = true;
            // re-sort only when the sort column shows values that move with quotes
            if (_sortColumn.SortKey != null && IsLive(_sortColumn)) { _needsRefresh = true; }
            OfferQuote(symbol, quote);
        }

        // the columns whose sort order can change with a quote alone
        private static bool IsLive(PriceAlertColumn column)
        {
            // Only these keys can move a row's rank when a quote arrives; any other sort column,
            // such as the default "Updated", skips the re-sort in ApplyQuote.
            switch (column.Key)
            {
                case "Current":
                case "VolBars":
                case "Company":
                case "ToGo":
                case "ToGoPercent":
                case "TodayVolume":
                case "SinceDollars":
                case "SincePercent":
                case "Volatility":
                case "RelVol":
                case "ChangeDollars":
                case "ChangePercent":
                    return true;
                default:
                    return false;
            }
        }

        public void SetStatus(string status)
        {
            // Null becomes empty, so Status never returns null.
            _status = status == null ? "" : status;
            UpdateStatus();
        }

        public string Status { get { return _status; } }
        public event Action<string> StatusNoteChanged;

        public void ShowToast(string text)
        {
            // An empty or null text shows nothing and leaves any visible toast alone.
            if (string.IsNullOrEmpty(text)) { return; }
            ToastText.Text = text;
            ToastBorder.Visibility = Visibility.Visible;
            // Restarting the timer gives each new toast the full 4 seconds, even if an older one
            // was still showing.
            _toastTimer.Stop();
            _toastTimer.Start();
        }

        public void SetLocked(string title, string text, string buttonText, Action action)
        {
            LockedTitle.Text = title == null ? "" : title;
            LockedText.Text = text == null ? "" : text;
            _lockedAction = action;
            LockedButton.Content = buttonText;
            // The button appears only when it has both text and an action to run.
            LockedButton.Visibility = !string.IsNullOrEmpty(buttonText) && action != null
                ? Visibility.Visible : Visibility.Collapsed;
            LockedLayer.Visibility = Visibility.Visible;
            // New alerts are blocked while the locked layer covers the grid; ClearLocked enables
            // the button again.
            NewButton.IsEnabled = false;
            UpdateEmptyState();
        }

        public void ClearLocked()
        {
            // When not locked, nothing changes, so NewButton keeps whatever state it has.
            if (LockedLayer.Visibility != Visibility.Visible) { return; }
            LockedLayer.Visibility = Visibility.Collapsed;
            NewButton.IsEnabled = true;
            UpdateEmptyState();
        }

        public bool IsLocked { get { return LockedLayer.Visibility == Visibility.Visible; } }

        public void Dispose()
        {
            // A second call returns at once, so services are left only once.
            if (_disposed) { return; }
            _disposed = true;
            _timer.Stop();
            _toastTimer.Stop();
            _quoteTimer.Stop();
            ModernThemeService.Changed -= OnThemeChanged;
            ModernThemeService.Unregister(Resources);
            ModernFontService.Changed -= OnFontChanged;
            ModernFontService.Unregister(Resources);
        }

        private void OnTick()
        {
            if (_disposed) { return; }
            var now = DateTime.UtcNow;
            // Walking backwards lets RemoveAt drop an entry without skipping the one after it.
            for (var i = _cues.Count - 1; i >= 0; i--)
            {
                if (_cues[i].Value <= now)
                {
                    // Setting the cue back to "None" ends the glow for that row.
                    _cues[i].Key.Cue = "None";
                    _cues.RemoveAt(i);
                }
            }
            // re-sort at most about once a second however much the quotes move
            if (_needsRefresh && (now - _lastResort).TotalMilliseconds >= 900)
            {
                // For example, with ticks every 300 ms a refresh pending 600 ms after the last
                // re-sort waits until the tick at 900 ms. ApplyView also redoes totals and status,
                // so returning here skips nothing.
                ApplyView();
                return;
            }
            // Runs only when no full refresh was due this tick.
            if (_needsTotals)
            {
                _needsTotals = false;
                UpdateTotal();
                UpdateStatus();
            }
        }

        public void Flash(PriceAlertRow row, bool fired)
        {
            // the same cue again restarts the glow
            row.Cue = "None";
            row.Cue = fired ? "Fired" : "Arrived";
            // A new flash replaces the row's earlier expiry, so the glow ends at the latest time.
            _cues.RemoveAll(c => c.Key == row);
            // Fired rows glow for 21 seconds, arrivals and revivals for 4.
            _cues.Add(new KeyValuePair<PriceAlertRow, DateTime>(row,
                DateTime.UtcNow.AddSeconds(fired ? 21 : 4)));
        }

        /// <summary>Re-filter and re-sort now.</summary>
        private void ApplyView()
        {
            if (_disposed) { return; }
            // Clearing both flags and stamping the time restarts OnTick's throttle window; quotes
            // that arrive later set the flags again.
            _needsRefresh = false;
            _needsTotals = false;
            _lastResort = DateTime.UtcNow;
            // Selection is remembered by Id, because the refresh below can remove selected rows or
            // reorder them.
            var selectedIds = SelectedRows.Select(r => r.Id).ToList();
            // Replacing CustomSort re-sorts and re-runs the filter; DeferRefresh makes that a
            // single refresh when the block ends.
            using (_rows.DeferRefresh())
            {
                _rows.CustomSort = new PriceAlertSorter(_sortColumn, _sortDescending);
            }
            // After the refresh, rows whose Ids were saved are selected again, and the chip
            // counts, totals, empty state, status and buttons are brought up to date.
            RestoreSelection(selectedIds);
            UpdateChips();
            UpdateTotal();
            UpdateEmptyState();
            UpdateStatus();
            UpdateButtons();
        }
    }
}
