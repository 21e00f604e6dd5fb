/*
 * Holds the OddsMaker view's state and shell: the settings model, the last run's results, the page
 * in view, and the pill bars, More popup, dock and link overlays and theme choices that steer
 * them. Runs, file work, strategy picking and docking go to the host through events, and the host
 * answers with calls such as SetStrategy, SetExitAlert, ShowPage and ShowToast. One flag,
 * _syncing, is set while code moves controls to match the model, so Checked handlers and
 * RaiseSettingsChanged stay quiet during that work. ApplySettings must come before Mode, Setup,
 * Sizing, Thresholds or the status are read, since all of them read _s. MaxTestDays and
 * SessionMinutes should be set before ApplySettings, because it normalizes the setup with them.
 */
using System;
using CyleNia.TIProGUI.OddsMakerV2;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Automation;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using CyleNia.TIProGUI.AlertV2;
using CyleNia.TIProGUI.ModernTheme;

namespace CyleNia.TIProGUI.OddsMakerClassic
{
    /// <summary>
    /// OddsMaker Classic in one view: the setup, a progress page while a run goes on, and the results.
    /// The host performs the runs and the file work; the view asks for them through its events.
    /// </summary>
    public partial class OddsMakerClassicView : UserControl, IDisposable
    {
        /// <summary>
        /// The settings model the view edits in place: ApplySettings stores the caller's object
        /// itself, and the Settings property hands that same object back.
        /// </summary>
        private OddsMakerV2Settings _s;
        /// <summary>
        /// SetStrategy turns null into an empty string. UpdateStatus reads a blank value as "no
        /// strategy chosen yet".
        /// </summary>
        private string _config;
        private string _name;
        /// <summary>
        /// SetExitAlert and the ExitAlertName setter both turn null into an empty string.
        /// </summary>
        private string _exitAlertName;
        private OmPage _page;
        private OmRunResult _run;
        private OmEquityResult _equity;
        private OmQuantResult _quant;
        /// <summary>
        /// True while code moves controls to match the model. Checked handlers return early and
        /// RaiseSettingsChanged stays silent, so a programmatic sync never looks like a user edit.
        /// Sync methods save and restore the earlier value instead of clearing it, so a nested sync
        /// leaves the flag on until the outermost one finishes.
        /// </summary>
        private bool _syncing;
        /// <summary>
        /// Read by the dispatcher callbacks queued in OnThemeChanged and OnFontChanged. Those
        /// callbacks can run after disposal, so they check this flag before touching the view.
        /// </summary>
        private bool _disposed;
        /// <summary>
        /// ShowToast stops and restarts this timer, so the toast's time always counts from the
        /// newest note.
        /// </summary>
        private readonly DispatcherTimer _toastTimer;
        private readonly List<RadioButton> _modeButtons = new List<RadioButton>();
        private readonly List<RadioButton> _pageButtons = new List<RadioButton>();
        private readonly List<RadioButton> _themeButtons = new List<RadioButton>();
        private RadioButton _scopeAll;
        private RadioButton _scopeOwn;
        /// <summary>
        /// The user's pick of "This window only" made before the window has a theme of its own.
        /// ThemeScopeIsOwn ORs it with HasOwnTheme, so the next palette chosen goes into this
        /// window's resources instead of the shared theme.
        /// </summary>
        private bool _scopeOwnChoice;
        /// <summary>
        /// While this is set, RefreshColors does not rebuild the result body.
        /// </summary>
        private bool _buildingBody;
        /// <summary>
        /// One scaler per root registered through ScaleFonts, keyed by the root's reference.
        /// ApplyFont re-applies each one against this view's resources.
        /// </summary>
        private readonly List<KeyValuePair<DependencyObject, OmFontScaler>> _scalers = new List<KeyValuePair<DependencyObject, OmFontScaler>>();
        private List<OmFilterChoice> _filters;
        private TextBlock _strategyNameText;
        private TextBlock _strategyNoteText;
        private TextBlock _sentenceText;
        private TextBlock _modeNote;
        private Button _changeStrategyButton;
        private Button _buyButton;
        private Button _sellButton;
        private StackPanel _tabBar;
        private Border _tabBody;
        private string _tab;
        private readonly List<Action> _syncers = new List<Action>();
        private readonly List<OmFilterPicker> _pickers = new List<OmFilterPicker>();
        private string _progressNote;
        private TextBlock _progressTitle;
        private TextBlock _progressPercent;
        private TextBlock _progressStats;
        private ColumnDefinition _winnersColumn;
        private ColumnDefinition _losersColumn;
        private ColumnDefinition _restColumn;
        private OmChart _progressChart;
        private Button _cancelButton;
        private readonly List<double> _progressCurve = new List<double>();
        private double _progressEquity;
        private bool _progressDirty;
        private readonly DispatcherTimer _progressTimer;
        private StackPanel _statHost;
        private WrapPanel _sizingBar;
        private StackPanel _resultTabBar;
        private ScrollViewer _resultScroll;
        private string _resultTab;
        private DateTime? _dayFilter;
        private string _symbolFilter;
        private TextBox _equityBox;
        private TextBox _sizeBox;
        private TextBox _commissionBox;
        private TextBox _slippageBox;
        private readonly List<RadioButton> _sizingButtons = new List<RadioButton>();
        private readonly List<RadioButton> _basisButtons = new List<RadioButton>();
        private BreakdownState _breakdown;
        private readonly ScanState _scanState;
        private OmScanResult _scan;
        private object _scanRun;
        private object _scanEquity;
        private string _scanKey;
        private System.Threading.CancellationTokenSource _scanCancel;
        private bool _scanRunning;
        private double _scanProgress;
        private TextBlock _scanStatusText;
        private readonly Dictionary<string, OmReplication> _replications = new Dictionary<string, OmReplication>();
        private readonly Dictionary<string, string> _replicationFiles = new Dictionary<string, string>();
        private readonly HashSet<string> _replicationRunning = new HashSet<string>();
        private bool _acknowledged;
        private readonly Dictionary<int, OmSliceCheck> _sliceChecks = new Dictionary<int, OmSliceCheck>();
        private readonly Dictionary<int, string> _sliceNotes = new Dictionary<int, string>();
        private readonly HashSet<int> _sliceRunning = new HashSet<int>();

        internal StackPanel ModeBar;
        internal StackPanel PageBar;
        internal Button MoreButton;
        internal TextBlock StatusText;
        internal ScrollViewer SetupPage;
        internal StackPanel SetupHost;
        internal Grid ProgressPage;
        internal StackPanel ProgressHost;
        internal Grid ResultsPage;
        internal Border ToastBorder;
        internal TextBlock ToastText;
        internal Grid DockLayer;
        internal TextBlock DockStatus;
        internal StackPanel DockChoices;
        internal LinkChannelOverlay linkOverlay;
        internal Popup MorePopup;
        internal Button MoreLoadButton;
        internal Button MoreSaveCsvButton;
        internal Button MoreCopyButton;
        internal StackPanel ThemeBar;
        internal StackPanel ThemeScopeBar;
        internal TextBlock ThemeHint;
        internal Button MoreLinkButton;
        internal Button MoreDockButton;
        internal Button MoreDuplicateButton;
        internal Button MoreSaveAsButton;
        internal Button MoreSaveDefaultButton;

        /// <summary>
        /// Passed to Setup.Normalized in ApplySettings. SetupDays also reports it as the day count
        /// in Quant mode when _s.QuantLongest is set.
        /// </summary>
        public int MaxTestDays { get; set; }
        public int SessionMinutes { get; set; }
        public DateTime MarketOpen { get; set; }
        public DateTime MarketClose { get; set; }
        public Func<DateTime, bool> IsClosed { get; set; }

        /// <summary>
        /// The fields a filter picker offers, sorted by their description.
        /// </summary>
        public void SetFilters(IEnumerable<OmFilterChoice> filters)
        {
            // A null sequence becomes an empty list. The sort uses the current culture and ignores
            // case, so descriptions differing only in case sort together.
            _filters = (filters ?? Enumerable.Empty<OmFilterChoice>())
                .OrderBy(f => f.Description, StringComparer.CurrentCultureIgnoreCase).ToList();
            // Pushes the new list to the pickers that already exist.
            SyncFilterPickers();
        }

        /// <summary>The host runs this; the view waits behind a progress page.</summary>
        public event Action<OmSetup, OmMode> RunRequested;

        /// <summary>Cancel on the progress page: the host asks the run to stop.</summary>
        public event Action CancelRequested;

        /// <summary>The view wants to pick a different strategy: the host shows its strategy window, then calls SetStrategy.</summary>
        public event Action ChangeStrategyRequested;

        /// <summary>The host shows its strategy window for the exit alert, then calls SetExitAlert.</summary>
        public event Action ChangeExitAlertRequested;

        /// <summary>An action the host performs with its own machinery, named by a short key.</summary>
        public event Action<string> ActionRequested;

        /// <summary>A setting was changed; a programmatic sync does not raise this.</summary>
        public event Action SettingsChanged;

        /// <summary>The colours were refreshed.</summary>
        public event Action ColorsChanged;

        /// <summary>A dock choice was picked on the overlay.</summary>
        public event Action<DockMenuItem> DockChosen;

        /// <summary>A channel was picked on the overlay; the host runs its channel actions against this window.</summary>
        public event Action<LinkChannelChoice> LinkChosen;

        /// <summary>The overlay's Manage button; the host opens the channel registry.</summary>
        public event Action LinkManageRequested;

        /// <summary>
        /// Setting the current mode again does nothing and raises no event. A new mode is written
        /// to the model first, then the buttons, setup tabs, sentence, results and status are
        /// brought in line, and SettingsChanged comes last.
        /// </summary>
        public OmMode Mode
        {
            get => _s.Mode;
            set
            {
                if (_s.Mode == value)
                {
                    return;
                }
                _s.Mode = value;
                SyncModeButtons();
                BuildSetupTabs();
                RefreshSentence();
                // Results are rebuilt only when a run exists. Before a run there is nothing to
                // redraw in either mode.
                if (_run != null)
                {
                    RebuildResults();
                }
                UpdateStatus();
                RaiseSettingsChanged();
            }
        }

        public OmPage Page => _page;

        /// <summary>
        /// Setup, Sizing and Thresholds return Clone() on each read. Settings, by contrast, returns
        /// _s itself.
        /// </summary>
        public OmSetup Setup => _s.Setup.Clone();

        public OmSizing Sizing => _s.Sizing.Clone();

        public OmQuantThresholds Thresholds => _s.Thresholds.Clone();

        public OddsMakerV2Settings Settings => _s;

        public string AlertConfig => _config;

        public string StrategyName => _name;

        /// <summary>The classic run's own result, or null before a run.</summary>
        public OmRunResult Run => _run;

        public OmQuantResult QuantResult => _quant;

        /// <summary>A classic run's equity result, or null before a run.</summary>
        public OmEquityResult EquityResult => _equity;

        /// <summary>
        /// Null arguments become empty strings. Unlike SetExitAlert, this raises no
        /// SettingsChanged.
        /// </summary>
        public void SetStrategy(string config, string name)
        {
            _config = config ?? "";
            _name = name ?? "";
            RefreshStrategyCard();
            RefreshSentence();
            UpdateStatus();
        }

        /// <summary>
        /// Adopts the caller's settings object and brings every control in line with it without
        /// raising SettingsChanged.
        /// </summary>
        public void ApplySettings(OddsMakerV2Settings settings)
        {
            _s = settings;
            // Replaces the Setup on the caller's own object with the normalized one, using
            // MaxTestDays and SessionMinutes as they stand at this moment.
            _s.Setup = _s.Setup.Normalized(MaxTestDays, SessionMinutes);
            SyncModeButtons();
            BuildSetupTabs();
            SyncSetupFromModel();
            RefreshSentence();
            if (_run != null)
            {
                RebuildResults();
            }
        }

        /// <summary>
        /// A non-blank exit alert switches the advanced exit to ExitAlert. A blank one clears the
        /// config but leaves Advanced as it was.
        /// </summary>
        public void SetExitAlert(string config, string name)
        {
            _s.Setup.ExitAlertConfig = config ?? "";
            _exitAlertName = name ?? "";
            if (!string.IsNullOrWhiteSpace(_s.Setup.ExitAlertConfig))
            {
                _s.Setup.Advanced = OmAdvancedExit.ExitAlert;
            }
            SyncSetupFromModel();
            RefreshSentence();
            RaiseSettingsChanged();
        }

        public string ExitAlertName
        {
            get => _exitAlertName;
            // Null becomes an empty string. The controls are resynced, but SettingsChanged is not
            // raised.
            set { _exitAlertName = value ?? ""; SyncSetupFromModel(); }
        }

        /// <summary>
        /// The single gate for SettingsChanged: nothing is raised while a sync is in progress.
        /// </summary>
        private void RaiseSettingsChanged()
        {
            if (!_syncing)
            {
                SettingsChanged?.Invoke();
            }
        }

        /// <summary>
        /// Only the page equal to the argument stays visible; the other two collapse. The page
        /// pills are then resynced, so showing Progress leaves both pills unchecked.
        /// </summary>
        public void ShowPage(OmPage page)
        {
            _page = page;
            SetupPage.Visibility = page == OmPage.Setup ? Visibility.Visible : Visibility.Collapsed;
            ProgressPage.Visibility = page == OmPage.Progress ? Visibility.Visible : Visibility.Collapsed;
            ResultsPage.Visibility = page == OmPage.Results ? Visibility.Visible : Visibility.Collapsed;
            SyncPageButtons();
            UpdateStatus();
        }

        // ---------- segmented buttons: the window's own pills, programmatically grouped ----------

        private void BuildToolbar()
        {
            var pill = (Style)FindResource("Om.PillBar");
            // Each index is cast to OmMode, so Classic must stay at 0 and Quant at 1.
            // SyncModeButtons matches buttons to the mode by the same index.
            string[] names = { "Classic", "Quant" };
            string[] tips = {
                "The OddsMaker as it has always been: the numbers, curves, calendar and breakdowns of a run.",
                "The same run, read for what would fool you: concentration, shorter look-backs, capped profit factor, the curve's shape, a verdict."
            };
            for (int i = 0; i < names.Length; i++)
            {
                // Declared inside the loop, so each Checked handler captures its own mode rather
                // than the loop counter.
                OmMode mode = (OmMode)i;
                var b = new RadioButton { Style = pill, Content = names[i], GroupName = "OmMode", Focusable = false, ToolTip = tips[i] };
                AutomationProperties.SetAutomationId(b, "Mode" + names[i]);
                // A button checked during a sync does not write Mode back.
                b.Checked += (s, e) => { if (!_syncing) { Mode = mode; } };
                _modeButtons.Add(b);
                ModeBar.Children.Add(b);
            }
            string[] pages = { "Setup", "Results" };
            for (int i = 0; i < pages.Length; i++)
            {
                // Only Setup and Results get pills; Progress is reached through ShowPage alone.
                OmPage page = i == 0 ? OmPage.Setup : OmPage.Results;
                var b = new RadioButton { Style = pill, Content = pages[i], GroupName = "OmPage", Focusable = false };
                AutomationProperties.SetAutomationId(b, "Page" + pages[i]);
                // While a run is in progress the pills are ignored, so a click cannot leave the
                // progress page.
                b.Checked += (s, e) => { if (!_syncing && _page != OmPage.Progress) { ShowPage(page); } };
                _pageButtons.Add(b);
                PageBar.Children.Add(b);
            }
            SyncModeButtons();
            SyncPageButtons();
        }

        public IReadOnlyList<RadioButton> ModeButtons => _modeButtons;
        public IReadOnlyList<RadioButton> PageButtons => _pageButtons;

        private void SyncModeButtons()
        {
            bool was = _syncing;
            _syncing = true;
            for (int i = 0; i < _modeButtons.Count; i++)
            {
                _modeButtons[i].IsChecked = i == (int)_s.Mode;
            }
            _syncing = was;
        }

        private void SyncPageButtons()
        {
            bool was = _syncing;
            _syncing = true;
            _pageButtons[0].IsChecked = _page == OmPage.Setup;
            _pageButtons[1].IsChecked = _page == OmPage.Results;
            // The Results pill stays disabled until a run exists.
            _pageButtons[1].IsEnabled = _run != null;
            _syncing = was;
        }

        /// <summary>
        /// Status text has three cases, tried in order. On the progress page it shows the progress
        /// note. On the results page with a run it shows the trade count, for example "From a file
        /// · 1,234 trades · " plus the verdict word in Quant mode. Otherwise it shows either the
        /// prompt to choose a strategy or something like "Buy · 30 days".
        /// </summary>
        private void UpdateStatus()
        {
            string status;
            if (_page == OmPage.Progress)
            {
                status = _progressNote;
            }
            else if (_run != null && _page == OmPage.Results)
            {
                // A run with no equity result counts as zero trades, giving "0 trades". The plural
                // suffix is dropped only for exactly one trade.
                int trades = _equity == null ? 0 : _equity.Summary.Trades;
                status = (_run.FromFile ? "From a file · " : "")
                    + trades.ToString("N0", System.Globalization.CultureInfo.CurrentCulture)
                    + (trades == 1 ? " trade" : " trades")
                    + (_s.Mode == OmMode.Quant && _quant != null ? " · " + _quant.Verdict.Word : "");
            }
            else
            {
                status = string.IsNullOrWhiteSpace(_config) ? "Choose a strategy to test"
                    : (_s.Setup.Long ? "Buy" : "Short") + " · "
                      + SetupDays().ToString() + " days";
            }
            StatusText.Text = status;
        }

        /// <summary>
        /// In Quant mode with QuantLongest set this is MaxTestDays. Otherwise it is the setup's own
        /// TestDays.
        /// </summary>
        private int SetupDays() => _s.Mode == OmMode.Quant && _s.QuantLongest ? MaxTestDays : _s.Setup.TestDays;

        // ---------- the toast: a short note over everything ----------

        /// <summary>Show the toast; a newer call restarts its timer.</summary>
        public void ShowToast(string text)
        {
            // Null or empty text leaves the current toast and its timer untouched.
            if (string.IsNullOrEmpty(text))
            {
                return;
            }
            ToastText.Text = text;
            ToastBorder.Visibility = Visibility.Visible;
            // Stopping before starting restarts the interval from zero even when the timer was
            // already running.
            _toastTimer.Stop();
            _toastTimer.Start();
        }

        // ---------- More: the menu that does not want a button of its own ----------

        private void BuildMore()
        {
            MoreButton.Click += (s, e) =>
            {
                SyncMore();
                MorePopup.PlacementTarget = MoreButton;
                // Shifts the popup by the button's width minus 350. For example, an 80-wide button
                // gives an offset of -270.
                MorePopup.HorizontalOffset = MoreButton.ActualWidth - 350;
                MorePopup.IsOpen = true;
            };
            // Every item closes the popup before acting. Copy is handled in the view; the others
            // reach the host as a short key through ActionRequested.
            MoreLoadButton.Click += (s, e) => { MorePopup.IsOpen = false; ActionRequested?.Invoke("loadcsv"); };
            MoreSaveCsvButton.Click += (s, e) => { MorePopup.IsOpen = false; ActionRequested?.Invoke("savecsv"); };
            MoreCopyButton.Click += (s, e) => { MorePopup.IsOpen = false; CopySummary(); };
            MoreLinkButton.Click += (s, e) => { MorePopup.IsOpen = false; ActionRequested?.Invoke("link"); };
            MoreDockButton.Click += (s, e) => { MorePopup.IsOpen = false; ActionRequested?.Invoke("dock"); };
            MoreDuplicateButton.Click += (s, e) => { MorePopup.IsOpen = false; ActionRequested?.Invoke("duplicate"); };
            MoreSaveAsButton.Click += (s, e) => { MorePopup.IsOpen = false; ActionRequested?.Invoke("saveas"); };
            MoreSaveDefaultButton.Click += (s, e) => { MorePopup.IsOpen = false; ActionRequested?.Invoke("savedefault"); };
            var pill = (Style)FindResource("Mc.PillSmall");
            // One pill per palette in ThemesInOrder. SyncMore pairs pills with that list by index,
            // so the two must stay in the same order.
            foreach (ModernPalette palette in ThemesInOrder)
            {
                var chosen = palette;
                var swatch = new Border { Width = 11, Height = 11, CornerRadius = new CornerRadius(3), Margin = new Thickness(0, 0, 6, 0), VerticalAlignment = VerticalAlignment.Center,
                    Background = palette["SurfaceBrush"], BorderBrush = palette["LineHoverBrush"], BorderThickness = new Thickness(1) };
                var content = new StackPanel { Orientation = Orientation.Horizontal };
                content.Children.Add(swatch);
                content.Children.Add(new TextBlock { Text = palette.Name, VerticalAlignment = VerticalAlignment.Center });
                var b = new RadioButton { Style = pill, Content = content, GroupName = "OmTheme", Focusable = false, Margin = new Thickness(0, 0, 4, 0) };
                AutomationProperties.SetName(b, palette.Name);
                // Spaces are dropped from the palette name: a name "A B" gives the id "ThemeAB".
                AutomationProperties.SetAutomationId(b, "Theme" + palette.Name.Replace(" ", ""));
                // After a pick, SyncMore runs again, so the pills reflect the palette actually
                // worn even if ChooseTheme changed nothing.
                b.Checked += (s, e) => { if (_syncing) { return; } ChooseTheme(chosen); SyncMore(); };
                _themeButtons.Add(b);
                ThemeBar.Children.Add(b);
            }
            _scopeAll = new RadioButton { Style = pill, Content = "All windows", GroupName = "OmThemeScope", Focusable = false, Margin = new Thickness(0, 0, 4, 0), ToolTip = "The theme is shared: every modern window follows it" };
            _scopeOwn = new RadioButton { Style = pill, Content = "This window only", GroupName = "OmThemeScope", Focusable = false, ToolTip = "This window keeps a theme of its own, saved with it" };
            // Scope pills store the choice through SetThemeScope, then resync the hint and the
            // checked pills.
            _scopeAll.Checked += (s, e) => { if (!_syncing) { SetThemeScope(own: false); SyncMore(); } };
            _scopeOwn.Checked += (s, e) => { if (!_syncing) { SetThemeScope(own: true); SyncMore(); } };
            ThemeScopeBar.Children.Add(_scopeAll);
            ThemeScopeBar.Children.Add(_scopeOwn);
        }

        /// <summary>
        /// Brings the More popup in line with the view. Save CSV and Copy are enabled only with a
        /// run, the theme pill is matched to the worn palette, the scope pill is set, and the hint
        /// is chosen, all under _syncing.
        /// </summary>
        private void SyncMore()
        {
            bool was = _syncing;
            _syncing = true;
            MoreSaveCsvButton.IsEnabled = _run != null;
            MoreCopyButton.IsEnabled = _run != null;
            ModernPalette current = ThemePalette;
            for (int i = 0; i < _themeButtons.Count; i++)
            {
                // Palettes are matched by instance, not by name.
                _themeButtons[i].IsChecked = ReferenceEquals(ThemesInOrder[i], current);
            }
            (ThemeScopeIsOwn ? _scopeOwn : _scopeAll).IsChecked = true;
            // The first match wins: an own theme already worn, then the own scope picked before
            // any palette, then the shared theme.
            ThemeHint.Text = HasOwnTheme ? "Worn by this window alone, and kept with it." + " The other windows keep the shared theme."
                : ThemeScopeIsOwn ? "A theme picked here is worn by this window alone, and kept with it."
                : "Shared by every modern window.";
            _syncing = was;
        }

        // ---------- the dock picker: an overlay drawn over this view ----------

        /// <summary>Show the picker over the main view: one status line and the choices, grouped.</summary>
        public void ShowDockPicker(string status, IReadOnlyList<DockMenuItem> items)
        {
            // Choices are rebuilt from scratch on every call.
            DockStatus.Text = status ?? "";
            DockChoices.Children.Clear();
            DockGroup? group = null;
            foreach (DockMenuItem item in items)
            {
                // A header is added whenever the group changes from the previous item, so items
                // are expected grouped. Interleaved Move and Copy items would repeat headers. Any
                // group other than Move is labelled as copy.
                if (group != item.Group)
                {
                    DockChoices.Children.Add(new TextBlock
                    {
                        Text = item.Group == DockGroup.Move ? "MOVE THIS WINDOW" : "COPY THIS WINDOW",
                        Style = (Style)FindResource("Mc.SectionLabel"),
                        Margin = new Thickness(0, group == null ? 0 : 12, 0, 6)
                    });
                    group = item.Group;
                }
                var chosen = item;
                var button = new Button { Content = item.Label, Style = (Style)FindResource("Mc.Button"),
                    HorizontalContentAlignment = HorizontalAlignment.Left, Margin = new Thickness(0, 0, 0, 4),
                    Padding = new Thickness(12, 8, 12, 8) };
                // The overlay is hidden before DockChosen fires, so the host's handler runs with
                // it already gone.
                button.Click += (s, e) => { DockLayer.Visibility = Visibility.Collapsed; DockChosen?.Invoke(chosen); };
                DockChoices.Children.Add(button);
            }
            DockLayer.Visibility = Visibility.Visible;
        }

        /// <summary>
        /// Cancel only hides the overlay; no event reaches the host.
        /// </summary>
        private void DockCancel_Click(object sender, RoutedEventArgs e)
        {
            DockLayer.Visibility = Visibility.Collapsed;
        }

        /// <summary>
        /// A click on the scrim behaves like Cancel.
        /// </summary>
        private void DockScrim_MouseDown(object sender, MouseButtonEventArgs e)
        {
            DockLayer.Visibility = Visibility.Collapsed;
        }

        // ---------- the link-channel overlay: picked over this view, acted on by the host ----------

        public void ShowLinkPicker(string status, IReadOnlyList<LinkChannelChoice> items)
        {
            // Picks come back through LinkOverlay_Chosen and LinkOverlay_ManageRequested, which
            // forward them to the host's events.
            linkOverlay.Show(status, items);
        }

        public void HideLinkPicker()
        {
            linkOverlay.Close();
        }

        private void LinkOverlay_Chosen(LinkChannelChoice choice)
        {
            LinkChosen?.Invoke(choice);
        }

        private void LinkOverlay_ManageRequested()
        {
            LinkManageRequested?.Invoke();
        }

        // ---------- theme: one choice, every modern window following it; this one can keep its own ----------

        public ModernPalette ThemePalette
        {
            // Read from this view's own resources, so it reflects an own theme when one is worn.
            get { return ModernThemeService.PaletteFor(Resources); }
        }

        public bool HasOwnTheme
        {
            get { return ModernThemeService.HasOwn(Resources); }
        }

        /// <summary>The theme this window keeps of its own, by palette name, or null if it follows the shared one.</summary>
        public string OwnThemeName
        {
            get { ModernPalette p = ModernThemeService.OwnPalette(Resources); return p == null ? null : p.Name; }
        }

        public string OwnAccentName
        {
            // Null when the window keeps no accent of its own, or when ModernAccent.Of returns
            // null for the stored colour.
            get { Color? c = ModernThemeService.OwnAccent(Resources); ModernAccent a = c.HasValue ? ModernAccent.Of(c.Value) : null; return a == null ? null : a.Name; }
        }

        /// <summary>The theme background, for a host that needs it.</summary>
        public System.Drawing.Color BackgroundColor
        {
            get
            {
                var brush = TryFindResource("BgBrush") as SolidColorBrush;
                // Falls back to a fixed colour when BgBrush is missing or is not a
                // SolidColorBrush. Otherwise the brush's alpha and channels are copied across.
                return brush == null ? System.Drawing.Color.FromArgb(5, 8, 11)
                    : System.Drawing.Color.FromArgb(brush.Color.A, brush.Color.R, brush.Color.G, brush.Color.B);
            }
        }

        /// <summary>Where a picked theme goes: this window's own while it has one (or is choosing this window only), the shared theme otherwise.</summary>
        public bool ThemeScopeIsOwn { get { return HasOwnTheme || _scopeOwnChoice; } }

        /// <summary>Wear a palette: into this window's own resources (keeping its glow, or the shared one) when it keeps a theme of its own, the shared theme otherwise.</summary>
        public void ChooseTheme(ModernPalette palette)
        {
            // A null palette or the one already worn returns early, so no repaint happens and no
            // SettingsChanged is raised.
            if (palette == null || ReferenceEquals(palette, ThemePalette))
            {
                return;
            }
            if (HasOwnTheme)
            {
                // An own theme keeps its own accent across palette changes.
                ModernThemeService.SetOwn(Resources, palette, ModernThemeService.OwnAccent(Resources));
            }
            else if (_scopeOwnChoice)
            {
                // The first own palette takes the accent currently in effect, so the glow does not
                // change when the window leaves the shared theme.
                ModernThemeService.SetOwn(Resources, palette, ModernThemeService.AccentFor(Resources));
            }
            else
            {
                // Changes the shared theme for every modern window.
                ModernThemeService.Set(palette);
            }
            ThemeApplied();
        }

        /// <summary>Switch this window between the shared theme and a theme of its own.</summary>
        public void SetThemeScope(bool own)
        {
            // The choice is stored before the early return, so picking "This window only" still
            // steers later palette picks.
            _scopeOwnChoice = own;
            if (own == HasOwnTheme)
            {
                return;
            }
            // Going own copies the palette and accent worn now into this window, so nothing
            // visibly changes until a new palette is picked. Going shared drops the window's own
            // theme.
            if (own)
            {
                ModernThemeService.SetOwn(Resources, ThemePalette, ModernThemeService.AccentFor(Resources));
            }
            else
            {
                ModernThemeService.ClearOwn(Resources);
            }
            ThemeApplied();
        }

        /// <summary>Wear the theme this window kept of its own (by palette name, optionally its glow by name).</summary>
        public void SetOwnTheme(string paletteName, string accentName)
        {
            // Names are trimmed and compared ignoring case, with or without spaces, so "ab"
            // matches a palette named "A B". A blank or unknown name passes null on to SetOwn.
            ModernPalette palette = string.IsNullOrWhiteSpace(paletteName) ? null
                : ModernPalette.All.FirstOrDefault(p => string.Equals(p.Name, paletteName.Trim(), StringComparison.OrdinalIgnoreCase)
                    || string.Equals(p.Name.Replace(" ", ""), paletteName.Trim(), StringComparison.OrdinalIgnoreCase));
            ModernAccent accent = string.IsNullOrWhiteSpace(accentName) ? null
                : ModernAccent.All.FirstOrDefault(a => string.Equals(a.Name, accentName.Trim(), StringComparison.OrdinalIgnoreCase));
            // Repaints through RefreshColors but raises no SettingsChanged, unlike ChooseTheme.
            ModernThemeService.SetOwn(Resources, palette, accent == null ? (Color?)null : accent.Color);
            RefreshColors();
        }

        private void ThemeApplied()
        {
            RefreshColors();
            RaiseSettingsChanged();
        }

        private void OnThemeChanged(object sender, System.EventArgs e)
        {
            // The repaint is queued on the view's dispatcher. _disposed is checked when the
            // callback runs, since the view may be disposed before then.
            Dispatcher.BeginInvoke(new Action(() => { if (!_disposed) { RefreshColors(); } }));
        }

        private void OnFontChanged(object sender, System.EventArgs e)
        {
            // Fonts are re-applied before colours are refreshed.
            Dispatcher.BeginInvoke(new Action(() => { if (!_disposed) { ApplyFont(); RefreshColors(); } }));
        }

        /// <summary>The theme changed: repaint what draws colours in code (the charts, the calendar months, and the breakdown body).</summary>
        private void RefreshColors()
        {
            if (_disposed)
            {
                return;
            }
            // Charts and calendar months draw their colours in code, so each one found under this
            // view is told to repaint.
            foreach (OmChart chart in Descendants<OmChart>(this))
            {
                chart.RefreshTheme();
            }
            foreach (OmCalendarMonth month in Descendants<OmCalendarMonth>(this))
            {
                month.InvalidateVisual();
            }
            // The breakdown body is rebuilt only when the breakdown tab shows a run that has an
            // equity result and the scroll already holds content. No rebuild starts while
            // _buildingBody is set.
            if (!_buildingBody && _resultTab == "breakdown" && _run != null && _equity != null
                && _resultScroll != null && _resultScroll.Content != null)
            {
                BuildResultBody();
            }
            ColorsChanged?.Invoke();
        }

        /// <summary>Scale the text under a root; a root registered again replaces its earlier scaler.</summary>
        private void ScaleFonts(DependencyObject root)
        {
            // Removal by reference means registering the same root again replaces its scaler
            // instead of adding a second one. The new scaler is applied at once.
            _scalers.RemoveAll(p => ReferenceEquals(p.Key, root));
            var scaler = new OmFontScaler(root);
            _scalers.Add(new KeyValuePair<DependencyObject, OmFontScaler>(root, scaler));
            scaler.Apply(Resources);
        }

        private void ApplyFont()
        {
            // Re-applies every registered scaler against the current resources, in the order the
            // roots were registered.
            foreach (KeyValuePair<DependencyObject, OmFontScaler> pair in _scalers)
            {
                pair.Value.Apply(Resources);
            }
        }
    }
}
