using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Xml;
using CyleNia.MiscSupport;
using CyleNia.ZenbeLio;
using CyleNia.ZenbeLio.Configuration;
using CyleNia.ZenbeLio.Interfaces;
using CyleNia.TIProGUI.AlertV2;
using CyleNia.TIProGUI.ChartV2;
using CyleNia.TIProGUI.ModernCard;
using CyleNia.TIProGUI.ModernConfig;
using CyleNia.TIProGUI.ModernTheme;
using CyleNia.XML;

namespace CyleNia.TIProGUI.SingleStockV2
{
    /// <summary>The modern Single Stock window: a symbol header with the
    /// day's quote beside it - move, volume, Relative Volume, session -
    /// navigation between Details, News, Company Profile and Related, a
    /// tabbed or docked layout, a customization drawer, and real data:
    /// quotes and movement from the data server's snapshot and the live
    /// quote stream (delayed under delayed entitlements), profile and
    /// country flag, symbol-specific news, competitor relationships and
    /// daily price action.</summary>
    public partial class SingleStockV2View : UserControl, System.ComponentModel.INotifyPropertyChanged, TopListRequest.Listener
    {
        /// <summary>
        /// The selTheme items are built from this array in this order, so a combo index and an
        /// array index name the same palette: SyncThemeControls selects by Array.IndexOf and
        /// Pref_Changed maps the chosen index back through it.
        /// </summary>
        private static readonly ModernPalette[] ThemesInOrder = ModernPalette.PickerOrder; // the picker lists palettes by light / dark, the order they're shown
        /// <summary>
        /// ScopeIsOwn ORs this with HasOwnTheme, so while it is true a pick goes to this window
        /// alone even before an own theme exists; Customize_Click sets it back to true each time
        /// the drawer opens.
        /// </summary>
        private bool _scopeOwnChoice = true;           // the choice behind a scope when no own theme is set
        /// <summary>
        /// Parallel to ModernAccent.All: SyncThemeControls checks button i against
        /// ModernAccent.All[i], so BuildAccentSwatches has to add exactly one button per accent in
        /// that order.
        /// </summary>
        private readonly List<System.Windows.Controls.RadioButton> _accentButtons = new List<System.Windows.Controls.RadioButton>();

        /// <summary>The Details / News / Profile / Related navigation
        /// compacts below this width.</summary>
        public const double TabsCompactWidth = 360;

        /// <summary>
        /// ShowToast restarts this timer and its Tick handler in WireActions stops it and hides the
        /// toast, so a toast disappears four seconds after the latest ShowToast call.
        /// </summary>
        private readonly System.Windows.Threading.DispatcherTimer _toastTimer = new System.Windows.Threading.DispatcherTimer { Interval = TimeSpan.FromSeconds(4) };

        /// <summary>
        /// Raised by ThemeApplied, so after each ChooseTheme, ChooseAccent, SetThemeScope or
        /// SetOwnTheme that changes something; theme changes arriving through OnThemeChanged raise
        /// only ColorsChanged.
        /// </summary>
        public event EventHandler OwnThemeChanged;
        /// <summary>
        /// Raised at the end of every RefreshColors, whether the change came from this window or
        /// from the theme service.
        /// </summary>
        public event Action ColorsChanged;

        /// <summary>
        /// Every request method reads _cm.SendManager, so Initialize has to set this before a
        /// symbol is set; the watchdog may swap it for the default connection.
        /// </summary>
        private IConnectionMaster _cm;
        private CompanyProfileManager _profileMgr;
        private NewsManager _newsMgr;
        private GoogleNews _googleNews;
        /// <summary>
        /// Set by HandleMainRow before each news request and cleared by the first reply from the
        /// news manager, so only that first empty reply starts the fallback search.
        /// </summary>
        private bool _newsFallbackPending;
        /// <summary>
        /// The company name and raw exchange code of the latest snapshot, kept so
        /// RequestGoogleNewsFallback can build its search after the news manager answers.
        /// </summary>
        private string _newsCompany = "";
        private string _newsExchRaw = "";
        private ConfigurationWindowManager _listMgr;
        /// <summary>
        /// The token of the running main request; OnRowData and OnDisconnect compare against it, so
        /// replies to a cancelled or superseded request are dropped.
        /// </summary>
        private TopListRequest.Token _mainToken;
        /// <summary>
        /// The token of the running related-stocks request, checked the same way by PeerListener.
        /// </summary>
        private TopListRequest.Token _peerToken;
        private readonly PeerListener _peerListener;
        /// <summary>
        /// A five-second timer created per request by ArmMainWatchdog and discarded by
        /// StopMainWatchdog.
        /// </summary>
        private System.Windows.Threading.DispatcherTimer _mainWatchdog;
        /// <summary>
        /// True from sending until a current reply arrives; the watchdog only retries while it is
        /// still set.
        /// </summary>
        private bool _mainRowPending;
        /// <summary>
        /// Retries for the current symbol and config; reset by every StartMainRequest that is not
        /// itself a watchdog retry, capped at two.
        /// </summary>
        private int _mainRetryCount;
        /// <summary>
        /// Becomes true on the first SetSymbol or SetSymbolAndConfig; before that, config, column
        /// and OMH changes only update fields and send nothing.
        /// </summary>
        private bool _loaded;
        /// <summary>
        /// The latest main reply's metadata and row, reused by RebuildMetrics, SyncColumnSelection
        /// and the catalog build that may finish after the reply.
        /// </summary>
        private TopListInfo _lastMeta;
        private RowData _lastRow;

        /// <summary>
        /// InitializeComponent runs first because every helper after it reaches named controls; the
        /// column view gets its filter and custom sort before BuildColumnCatalog adds any choice.
        /// </summary>
        public SingleStockV2View()
        {
            InitializeComponent();
            OverlayCard.AttachScrimmed("Dock", dockLayer, "Dock", null, false, null, null);
            // The XAML bindings read this control's own properties.
            DataContext = this;
            // One listener object for the related request keeps its replies apart from the main
            // request, which uses this control as listener.
            _peerListener = new PeerListener(this);
            _columnView = System.Windows.Data.CollectionViewSource.GetDefaultView(_columnChoices);
            _columnView.Filter = ColumnFilterPredicate;
            ((System.Windows.Data.ListCollectionView)_columnView).CustomSort = SsColumnChoiceComparer.Instance;
            // Appearance is wired before SyncCustomizeControls so the theme, arrangement and
            // accent pickers already have items to select.
            WireAppearance();
            WireActions();
            // Gives the dock tree its default shape so switching to docked mode always has
            // something to render.
            InitDefaultDockLayout();
            SyncCustomizeControls();
            // Unloaded pauses and Loaded resumes, so a view that leaves and rejoins the visual
            // tree stops and restarts its server traffic; on the first Loaded nothing was paused
            // and ResumeRequests does nothing.
            Unloaded += (s, e) => PauseRequests();
            Loaded += (s, e) => ResumeRequests();
        }

        /// <summary>
        /// Which requests were running at unload, so ResumeRequests restarts only those.
        /// </summary>
        private bool _pausedMain, _pausedPeer;

        /// <summary>Stops the requests and the quote stream while the window
        /// is unloaded; ResumeRequests restarts them on reload.</summary>
        private void PauseRequests()
        {
            // Read before the tokens are cleared below, since null is what means "not running".
            _pausedMain = _mainToken != null;
            _pausedPeer = _peerToken != null;
            // Cancellation errors are ignored; the token is dropped either way.
            try { _mainToken?.Cancel(); } catch { }
            try { _peerToken?.Cancel(); } catch { }
            _mainToken = null; _peerToken = null;
            StopMainWatchdog();
            // Also stops the live timer and disposes the quote source, so no stream quotes arrive
            // while unloaded.
            UnsubscribeTrades();
        }

        private void ResumeRequests()
        {
            // UnsubscribeTrades stopped _liveTimer without clearing it, and StartLiveTimer returns
            // early for a non-null timer, so it is started here by hand; StartMainRequest then
            // resubscribes the quote stream.
            if (_pausedMain) { _liveTimer?.Start(); StartMainRequest(); }
            if (_pausedPeer)
            {
                // Restarts whichever related mode was showing; competitors reuse the
                // classification candidates of the last snapshot.
                if (_related == SingleStockRelatedMode.PriceAction) StartPeerRequestPriceAction();
                else StartPeerRequest(_lastPeerCandidates);
            }
            // Cleared so a later Loaded without an Unloaded in between sends nothing.
            _pausedMain = false; _pausedPeer = false;
        }

        /// <summary>Connects the window to the data server: the profile
        /// manager, the news sources and the symbol lists and column
        /// catalog.</summary>
        public void Initialize(IConnectionMaster connectionMaster)
        {
            _cm = connectionMaster;
            _profileMgr = _cm.CompanyProfileManager;
            // Shutdown removes this handler; replies for other symbols are filtered inside
            // ProfileMgr_ProfileReceived.
            _profileMgr.ProfileReceived += ProfileMgr_ProfileReceived;
            // Each source is set up in its own try block, so a failing news source leaves the
            // other sources and the symbol lists working.
            try
            {
                // Both settings default to off and empty when the global settings lack the node.
                bool useWebEndpoint = XmlHelper.Property(XmlHelper.Node(GuiEnvironment.GlobalSettings, "NEWS_USE_WEBENDPOINT"), "VALUE", false);
                string webEndpointUrl = XmlHelper.Property(XmlHelper.Node(GuiEnvironment.GlobalSettings, "NEWS_WEBENDPOINT_URL"), "VALUE", "");
                _newsMgr = new NewsManager(_cm.SendManager, useWebEndpoint, webEndpointUrl);
                _newsMgr.NewsReceived += NewsMgr_NewsReceived;
            }
            catch { }
            try
            {
                _googleNews = new GoogleNews();
                // The global excluded-source list is copied in once at setup.
                _googleNews.ExcludedNewsSources = GuiEnvironment.ExcludedNewsSources;
                _googleNews.NewsReceivedEvent += GoogleNews_NewsReceived;
            }
            catch { }
            try
            {
                _listMgr = new ConfigurationWindowManager();
                // The top-list configuration arrives asynchronously through OnSymbolListsLoaded,
                // which fills the symbol lists and the column catalog.
                _listMgr.LoadFromServer(_cm, ConfigurationType.TopList, OnSymbolListsLoaded, "", null, false);
            }
            catch { }
        }

        /// <summary>
        /// Fills _symbolLists, the pool BuildPeerConfig matches classification names against, and
        /// queues the catalog build; lists whose internal code contains either excluded prefix are
        /// left out.
        /// </summary>
        private void OnSymbolListsLoaded(ConfigurationWindowManager mgr)
        {
            try
            {
                foreach (var list in mgr.SymbolListsInOrder)
                    if (!list.InternalCode.Contains("SL_0_") && !list.InternalCode.Contains("SL_1_")) _symbolLists.Add(list);
            }
            catch { }
            // Queued through the dispatcher because the catalog fills collections the drawer binds
            // to.
            try { Dispatcher.BeginInvoke((Action)(() => BuildColumnCatalog(mgr))); } catch { }
            // A competitor request made before the lists existed found no list for any
            // classification and fell back to the generic config; it is re-run once now, but only
            // while competitors mode is showing.
            if (_peerNeedsRetryAfterListsLoad && _related == SingleStockRelatedMode.Competitors)
            {
                _peerNeedsRetryAfterListsLoad = false;
                try { Dispatcher.BeginInvoke((Action)(() => StartPeerRequest(_lastPeerCandidates))); } catch { }
            }
        }

        /// <summary>The customize drawer's metric catalog: display-only
        /// fields, then filters, each code once.</summary>
        private void BuildColumnCatalog(ConfigurationWindowManager mgr)
        {
            // Built once; a later callback leaves the existing catalog and its handlers alone.
            if (_columnChoices.Count > 0) return;
            // Case-insensitive, so a code already taken by a display-only field is not added again
            // as a filter.
            var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            var choices = new List<SsColumnChoice>();
            try
            {
                if (mgr.DisplayOnlyFieldsInOrder != null)
                    foreach (var field in mgr.DisplayOnlyFieldsInOrder)
                        if (!string.IsNullOrEmpty(field.InternalCode) && seen.Add(field.InternalCode))
                            choices.Add(new SsColumnChoice { Code = field.InternalCode, Name = field.Description, Detail = field.InternalCode });
            }
            catch { }
            try
            {
                if (mgr.FiltersInOrder != null)
                    foreach (var filter in mgr.FiltersInOrder)
                        if (!string.IsNullOrEmpty(filter.InternalCode) && seen.Add(filter.InternalCode))
                            choices.Add(new SsColumnChoice { Code = filter.InternalCode, Name = filter.Description, Detail = string.IsNullOrEmpty(filter.Units) ? filter.InternalCode : filter.InternalCode + " · " + filter.Units });
            }
            catch { }
            // Handlers are attached only after both lists are collected, each choice getting
            // exactly one.
            foreach (var c in choices)
            {
                c.PropertyChanged += ColumnChoice_PropertyChanged;
                _columnChoices.Add(c);
            }
            // Marks the choices already on the wire as selected, if a main reply has arrived
            // before the catalog.
            SyncColumnSelection();
        }

        /// <summary>Let the header and customize drawers scale with the
        /// window's own font.</summary>
        private void WireAppearance()
        {
            // Registers this control's resources with both services so they resolve palette,
            // accent and font for this window.
            ModernThemeService.Register(Resources);
            ModernFontService.Register(Resources);
            // On every load the registrations are renewed (unregistered first so none is doubled),
            // the handlers reattached and colors and font reapplied, catching up on changes made
            // while unloaded.
            Loaded += (s, e) => { ModernThemeService.Unregister(Resources); ModernThemeService.Register(Resources); ModernFontService.Unregister(Resources); ModernFontService.Register(Resources); SubscribeAppearance(); RefreshColors(); ApplyFont(); };
            // Unloading drops the service handlers and registrations so the services hold no
            // handler of an unloaded view.
            Unloaded += (s, e) => { UnsubscribeAppearance(); ModernThemeService.Unregister(Resources); ModernFontService.Unregister(Resources); };
            // Subscribes at construction too, since Loaded has not fired yet.
            SubscribeAppearance();
            // The pickers are filled before RefreshColors, whose SyncCustomizeControls selects
            // items in them.
            BuildThemeSelect(); BuildArrangementSelect(); BuildAccentSwatches();
            RefreshColors(); ApplyFont();
        }


        /// <summary>
        /// Removing before adding keeps exactly one subscription, however often Loaded fires.
        /// </summary>
        private void SubscribeAppearance()
        {
            ModernThemeService.Changed -= OnThemeChanged;
            ModernThemeService.Changed += OnThemeChanged;
            ModernFontService.Changed -= OnFontChanged;
            ModernFontService.Changed += OnFontChanged;
            // AttachColorLock detaches any previous lock first, so repeated subscription does not
            // stack locks.
            AttachColorLock();
        }
        private void UnsubscribeAppearance() { ModernThemeService.Changed -= OnThemeChanged; ModernFontService.Changed -= OnFontChanged; DetachColorLock(); }
        /// <summary>Whether this region keeps its own theme rather than
        /// following the application's theme and colors.</summary>
        public bool ColorsLocked => ColorLock.IsLocked(Resources);
        private IDisposable _colorLock;
        /// <summary>
        /// Attached only when the colorLock control exists; it is given SetThemeScope and
        /// SyncCustomizeControls as callbacks, and the returned handle is what DetachColorLock
        /// disposes.
        /// </summary>
        private void AttachColorLock() { DetachColorLock(); if (colorLock != null) _colorLock = ColorLock.AttachCard(colorLock, Resources, SetThemeScope, SyncCustomizeControls); }
        private void DetachColorLock() { _colorLock?.Dispose(); _colorLock = null; }

        /// <summary>
        /// Theme changes may be raised off the UI thread; the refresh is then queued to this
        /// control's dispatcher.
        /// </summary>
        private void OnThemeChanged(object sender, EventArgs e) { if (Dispatcher.CheckAccess()) RefreshColors(); else Dispatcher.BeginInvoke((Action)RefreshColors); }
        private void OnFontChanged(object sender, EventArgs e) { if (Dispatcher.CheckAccess()) ApplyFont(); else Dispatcher.BeginInvoke((Action)ApplyFont); }

        /// <summary>The current look - application defaults unless this
        /// window owns its own.</summary>
        public ModernPalette ThemePalette => ModernThemeService.PaletteFor(Resources);
        public bool HasOwnTheme => ModernThemeService.HasOwn(Resources);
        /// <summary>
        /// True when the window has its own theme or the drawer's scope is set to own, which
        /// decides where ChooseTheme and ChooseAccent write.
        /// </summary>
        public bool ScopeIsOwn => HasOwnTheme || _scopeOwnChoice;
        public string OwnThemeName => ModernThemeService.OwnPalette(Resources)?.Name;
        public string OwnAccentName => ModernThemeService.OwnAccent(Resources) is System.Windows.Media.Color c ? ModernAccent.Of(c)?.Name : null;
        /// <summary>
        /// Converts the own accent to a System.Drawing color with alpha kept; null when the window
        /// has no own accent.
        /// </summary>
        public System.Drawing.Color? OwnAccentColor => ModernThemeService.OwnAccent(Resources) is System.Windows.Media.Color c ? System.Drawing.Color.FromArgb(c.A, c.R, c.G, c.B) : (System.Drawing.Color?)null;
        /// <summary>
        /// Alpha is dropped; when the palette's background is not a solid brush a fixed fallback
        /// color is returned.
        /// </summary>
        public System.Drawing.Color BackgroundColor => ThemePalette["BgBrush"] is System.Windows.Media.SolidColorBrush bg ? System.Drawing.Color.FromArgb(bg.Color.R, bg.Color.G, bg.Color.B) : System.Drawing.Color.FromArgb(5, 8, 11);

        /// <summary>Recolors the whole window: the token dictionary is
        /// rebuilt from the current palette and accent and placed first in
        /// the merged dictionaries; the controls bind it through
        /// DynamicResource.</summary>
        private void RefreshColors()
        {
            // Walks backwards so RemoveAt does not shift entries not yet visited; every earlier
            // tokens dictionary is removed, leaving exactly one.
            var merged = Resources.MergedDictionaries;
            for (int i = merged.Count - 1; i >= 0; i--) if (merged[i] is SingleStockThemeTokens) merged.RemoveAt(i);
            // The fresh tokens dictionary goes in at index 0, built from the palette and accent
            // the services resolve for this window.
            merged.Insert(0, new SingleStockThemeTokens(ThemePalette, ModernThemeService.AccentFor(Resources)));
            // Skipped while IsInitialized is false, when the drawer's controls cannot be synced
            // yet.
            if (IsInitialized) SyncCustomizeControls();
            // The customize card, once created, is told to recolor as well.
            _customizeCard?.RefreshTheme();
            ColorsChanged?.Invoke();
        }

        /// <summary>Invoked when an own theme or accent is picked: refresh
        /// this window, then describe the change to the host.</summary>
        private void ThemeApplied() { RefreshColors(); OwnThemeChanged?.Invoke(this, EventArgs.Empty); }

        /// <summary>Picks a palette: for this window alone when its scope is
        /// its own, otherwise for the application.</summary>
        public void ChooseTheme(ModernPalette palette)
        {
            // A null palette or the one already showing changes nothing and raises no event.
            if (palette == null || palette == ThemePalette) return;
            // An own-scope pick keeps the window's own accent and changes only the palette.
            if (ScopeIsOwn) ModernThemeService.SetOwn(Resources, palette, ModernThemeService.OwnAccent(Resources));
            else ModernThemeService.Set(palette, null);
            ThemeApplied();
        }

        /// <summary>Picks an accent: for this window alone when its scope is
        /// its own, otherwise for the application.</summary>
        public void ChooseAccent(ModernAccent accent)
        {
            // Compares the accent colors, so picking the accent already in effect is a no-op.
            if (accent == null || ModernThemeService.AccentFor(Resources) == accent.Color) return;
            // Keeps the own palette, which may be null, and changes only the accent.
            if (ScopeIsOwn) ModernThemeService.SetOwn(Resources, ModernThemeService.OwnPalette(Resources), accent.Color);
            else ModernThemeService.Set(ModernThemeService.Current, accent.Color);
            ThemeApplied();
        }

        /// <summary>The customize Colors choice: the window's own theme, or
        /// keep tracking the application's (setting back to the application
        /// is described to the host by clearing the own theme).</summary>
        public void SetThemeScope(bool own)
        {
            // Stored first so ScopeIsOwn reflects the choice even when nothing else changes.
            _scopeOwnChoice = own;
            // When the choice already matches whether an own theme exists, only the controls are
            // re-synced and no event is raised.
            if (own == HasOwnTheme) { SyncThemeControls(); return; }
            // Switching to own copies the palette and accent currently in effect, so the look does
            // not jump.
            if (own) ModernThemeService.SetOwn(Resources, ThemePalette, ModernThemeService.AccentFor(Resources));
            else ModernThemeService.ClearOwn(Resources);
            ThemeApplied();
        }

        /// <summary>Restores a remembered own theme by palette and accent
        /// name; an unknown name is passed on as none.</summary>
        public void SetOwnTheme(string paletteName, string accentName)
        {
            // Matches case-insensitively against the name, or the name with spaces removed, so a
            // palette named "A B" is found from "AB" as well; no match gives null.
            var palette = string.IsNullOrWhiteSpace(paletteName) ? null : ModernPalette.All.FirstOrDefault(p => string.Equals(p.Name, paletteName.Trim(), StringComparison.OrdinalIgnoreCase) || string.Equals(p.Name.Replace(" ", ""), paletteName.Trim(), StringComparison.OrdinalIgnoreCase));
            // Accents are matched by name only, case-insensitively.
            var accent = string.IsNullOrWhiteSpace(accentName) ? null : ModernAccent.All.FirstOrDefault(a => string.Equals(a.Name, accentName.Trim(), StringComparison.OrdinalIgnoreCase));
            // Null palette and accent are passed on as they are, leaving the service to decide
            // what "none" means.
            ModernThemeService.SetOwn(Resources, palette, accent?.Color);
            ThemeApplied();
        }

        private void BuildThemeSelect()
        {
            selTheme.Items.Clear();
            // One item per palette, in ThemesInOrder order, which SyncThemeControls and
            // Pref_Changed rely on.
            foreach (var p in ThemesInOrder) selTheme.Items.Add(new System.Windows.Controls.ComboBoxItem { Content = p.Name });
        }

        public IReadOnlyList<System.Windows.Controls.RadioButton> AccentSwatches => _accentButtons;

        private void BuildAccentSwatches()
        {
            accentBar.Children.Clear();
            // The buttons are cleared with the bar so the list stays parallel to the visible
            // swatches.
            _accentButtons.Clear();
            foreach (var a in ModernAccent.All)
            {
                // Each handler captures its own accent.
                var chosen = a;
                // Frozen, as the brush is never changed.
                var brush = new System.Windows.Media.SolidColorBrush(a.Color); brush.Freeze();
                var swatch = new RadioButton { GroupName = "ngAccent", Style = (Style)FindResource("Ti.Swatch"), Background = brush, ToolTip = a.Name, Focusable = false };
                System.Windows.Automation.AutomationProperties.SetName(swatch, a.Name);
                // Ignores programmatic checks while SyncThemeControls runs and before
                // initialization, so only a user's click picks an accent.
                swatch.Checked += (s, e) => { if (!_syncing && IsInitialized) ChooseAccent(chosen); };
                _accentButtons.Add(swatch);
                accentBar.Children.Add(swatch);
            }
        }

        private void SyncThemeControls()
        {
            // The drawer's controls may not exist yet.
            if (selTheme == null) return;
            // A palette not in the picker list gives -1, which clears the selection.
            selTheme.SelectedIndex = Array.IndexOf(ThemesInOrder, ThemePalette);
            var accent = ModernAccent.Of(ModernThemeService.AccentFor(Resources));
            // Exactly one swatch is checked, or none when the current accent is not among
            // ModernAccent.All.
            for (int i = 0; i < _accentButtons.Count; i++) _accentButtons[i].IsChecked = ModernAccent.All[i] == accent;
            // The two scope radios mirror ScopeIsOwn.
            if (scopeAll != null) scopeAll.IsChecked = !ScopeIsOwn;
            if (scopeOwn != null) scopeOwn.IsChecked = ScopeIsOwn;
        }

        /// <summary>
        /// Own scope when the sender is scopeOwn, the application otherwise; ignored during syncs.
        /// </summary>
        private void ThemeScope_Checked(object sender, RoutedEventArgs e) { if (_syncing || !IsInitialized) return; SetThemeScope(sender == scopeOwn); }

        private void BuildArrangementSelect()
        {
            selArrangement.Items.Clear();
            foreach (var p in SingleStockDockPresets.All) selArrangement.Items.Add(new System.Windows.Controls.ComboBoxItem { Content = p.Name });
            // A disabled "Custom" item at index SingleStockDockPresets.All.Count, selected by
            // SyncCustomizeControls when the docked grouping matches no preset and never pickable
            // by hand.
            selArrangement.Items.Add(new System.Windows.Controls.ComboBoxItem { Content = "Custom", IsEnabled = false });
        }

        /// <summary>Applies the current face family and point scale to the
        /// font resources and the window's own body text. Re-run on app
        /// changes and on load.</summary>
        private void ApplyFont()
        {
            var family = ModernFontService.FamilyFor(Resources);
            System.Windows.Media.FontFamily fontFamily;
            // An unknown family name falls back to Segoe UI.
            try { fontFamily = new System.Windows.Media.FontFamily(family); } catch (Exception) { fontFamily = new System.Windows.Media.FontFamily("Segoe UI"); }

            // The chosen point size against the 12-point base, in pixels.
            double scale = ModernFontService.PointsFor(Resources) * 96.0 / 72.0 / 12.0;

            // The text and number fonts always share the chosen family.
            SetIfChanged("Ti.Font", fontFamily);
            SetIfChanged("Ti.NumFont", fontFamily);

            // Writes Ti.Size8 through Ti.Size40, each the base pixel size times the scale.
            for (int px = 8; px <= 40; px++)
                SetIfChanged("Ti.Size" + px.ToString(), px * scale);

            // Set only on a change, comparing by Source as new FontFamily instances are never
            // equal.
            if (FontFamily == null || FontFamily.Source != fontFamily.Source) FontFamily = fontFamily;
            // The body size follows the same scale from a 12 px base.
            if (FontSize != 12 * scale) FontSize = 12 * scale;
        }

        /// <summary>
        /// Leaves a resource untouched when its value is unchanged; font families compare by
        /// Source, all other values by Equals.
        /// </summary>
        private void SetIfChanged(string key, object value)
        {
            object current = Resources.Contains(key) ? Resources[key] : null;
            if ((current is System.Windows.Media.FontFamily a && value is System.Windows.Media.FontFamily b ? a.Source == b.Source : Equals(current, value))) return;
            Resources[key] = value;
        }
        /// <summary>
        /// True while SyncCustomizeControls sets the drawer's controls; every change handler checks
        /// it, so a programmatic selection is not taken as a user pick.
        /// </summary>
        private bool _syncing;

        /// <summary>
        /// Top-list symbol lists available for competitor requests, matched by list name.
        /// </summary>
        private readonly List<CyleNia.ZenbeLio.Configuration.SymbolList> _symbolLists = new List<CyleNia.ZenbeLio.Configuration.SymbolList>();
        private string _symbol = "";
        private string _config = "";
        /// <summary>
        /// The sub-industry of the previous snapshot; a change triggers a new competitor request.
        /// </summary>
        private string _lastSubIndustry = "";
        /// <summary>
        /// Decimal places of the last snapshot's price, used to format dollar metrics.
        /// </summary>
        private int _lastDecimals = 2;
        /// <summary>
        /// Related rows in server order; RebuildPeers fills Peers from it, sorted or not by mode.
        /// </summary>
        private readonly List<SsPeer> _peerRaw = new List<SsPeer>();
        // Price action: the last snapshot's fields, with -1 / NaN read as "not
        // yet known".
        private double _paRY = -1, _paRV = -1, _paFCP = double.NaN, _paR10D = -1, _paR3MO = -1, _paR6MO = -1;

        /// <summary>
        /// Bound display collections, cleared and refilled on the dispatcher.
        /// </summary>
        public System.Collections.ObjectModel.ObservableCollection<SsMetric> Metrics { get; } = new System.Collections.ObjectModel.ObservableCollection<SsMetric>();
        public System.Collections.ObjectModel.ObservableCollection<SsFact> ClassificationPrimary { get; } = new System.Collections.ObjectModel.ObservableCollection<SsFact>();
        public System.Collections.ObjectModel.ObservableCollection<SsFact> ClassificationExtra { get; } = new System.Collections.ObjectModel.ObservableCollection<SsFact>();
        public System.Collections.ObjectModel.ObservableCollection<SsNews> News { get; } = new System.Collections.ObjectModel.ObservableCollection<SsNews>();
        public System.Collections.ObjectModel.ObservableCollection<SsPeer> Peers { get; } = new System.Collections.ObjectModel.ObservableCollection<SsPeer>();

        /// <summary>
        /// The full metric catalog; the drawer sees it only through the filtered and sorted
        /// _columnView.
        /// </summary>
        private readonly System.Collections.ObjectModel.ObservableCollection<SsColumnChoice> _columnChoices = new System.Collections.ObjectModel.ObservableCollection<SsColumnChoice>();
        private System.ComponentModel.ICollectionView _columnView;
        /// <summary>
        /// The first reply's columns, captured once and restored by ResetMetrics.
        /// </summary>
        private List<string> _defaultColumnOrder;
        /// <summary>
        /// Suppresses ColumnChoice_PropertyChanged while the code sets Selected on many choices at
        /// once.
        /// </summary>
        private bool _applyingColumns;
        /// <summary>
        /// Coalesces view refreshes; see QueueColumnRefresh.
        /// </summary>
        private bool _refreshQueued;
        /// <summary>
        /// The filtered, sorted view the drawer's metric list binds to.
        /// </summary>
        public System.ComponentModel.ICollectionView ColumnChoices => _columnView;

        private SsConfigTab _configTab;
        public SsConfigTab ConfigTab
        {
            get => _configTab;
            set
            {
                // Only an actual change raises the two bool properties and, for Arrange, positions
                // the tiles.
                if (Set(ref _configTab, value))
                {
                    Raise("IsAppearanceTab");
                    Raise("IsArrangeTab");
                    if (value == SsConfigTab.Arrange) LayoutArrangeTiles();
                }
            }
        }
        /// <summary>
        /// Radio-button style: setting true selects the tab, setting false is ignored since the
        /// other radio's true does the switch.
        /// </summary>
        public bool IsAppearanceTab { get => _configTab == SsConfigTab.Appearance; set { if (value) ConfigTab = SsConfigTab.Appearance; } }
        public bool IsArrangeTab { get => _configTab == SsConfigTab.Arrange; set { if (value) ConfigTab = SsConfigTab.Arrange; } }

        private string _activeMetricCode;
        /// <summary>
        /// The chosen metric codes in display order; ApplyColumnConfig writes them out as show0,
        /// show1 and so on.
        /// </summary>
        private readonly List<string> _selectedOrder = new List<string>();
        private string _arrangeStatus = "Select a metric";
        private bool _canMoveUp, _canMoveDown, _canMoveLeft, _canMoveRight;
        /// <summary>
        /// The same choices as tiles in the arrangement grid, kept in the order of _selectedOrder.
        /// </summary>
        public System.Collections.ObjectModel.ObservableCollection<SsColumnChoice> SelectedColumns { get; } = new System.Collections.ObjectModel.ObservableCollection<SsColumnChoice>();
        public string ArrangeStatus { get => _arrangeStatus; private set => Set(ref _arrangeStatus, value); }
        public bool CanMoveUp { get => _canMoveUp; private set => Set(ref _canMoveUp, value); }
        public bool CanMoveDown { get => _canMoveDown; private set => Set(ref _canMoveDown, value); }
        public bool CanMoveLeft { get => _canMoveLeft; private set => Set(ref _canMoveLeft, value); }
        public bool CanMoveRight { get => _canMoveRight; private set => Set(ref _canMoveRight, value); }

        /// <summary>
        /// The drawer's search text; empty shows every catalog entry.
        /// </summary>
        private string _columnSearch = "";
        
        /// <summary>
        /// At least one column, so the row and column arithmetic below never divides by zero.
        /// </summary>
        private int ArrangeColumns => Math.Max(1, DetailColumns);

        /// <summary>
        /// Tiles flow row by row across ArrangeColumns columns.
        /// </summary>
        private void LayoutArrangeTiles()
        {
            for (int i = 0; i < SelectedColumns.Count; i++)
            {
                var c = SelectedColumns[i];
                // With two columns, the tile at index 3 is "Row 2, column 2": 3 / 2 + 1 = 2 and 3
                // % 2 + 1 = 2.
                c.Position = $"Row {(i / ArrangeColumns) + 1}, column {(i % ArrangeColumns) + 1}";
                c.IsActiveTile = c.Code == _activeMetricCode;
            }
            // When the active metric is gone or unset, the first tile becomes active, or none when
            // the list is empty.
            if (_activeMetricCode == null || !SelectedColumns.Any(c => c.Code == _activeMetricCode))
                _activeMetricCode = SelectedColumns.FirstOrDefault()?.Code;
            UpdateArrangeSelectionState();
        }

        /// <summary>
        /// Marks the active tile, writes its position to the status line and enables only the moves
        /// that have a destination.
        /// </summary>
        private void UpdateArrangeSelectionState()
        {
            foreach (var c in SelectedColumns) c.IsActiveTile = c.Code == _activeMetricCode;
            int i = SelectedColumns.ToList().FindIndex(c => c.Code == _activeMetricCode);
            ArrangeStatus = i < 0 ? "Select a metric" : $"{SelectedColumns[i].Name} · Row {(i / ArrangeColumns) + 1}, column {(i % ArrangeColumns) + 1}";
            CanMoveUp = MoveDestination("up") >= 0;
            CanMoveDown = MoveDestination("down") >= 0;
            CanMoveLeft = MoveDestination("left") >= 0;
            CanMoveRight = MoveDestination("right") >= 0;
        }

        /// <summary>
        /// Returns the index the active tile would move to, or -1; with three columns and seven
        /// tiles, index 5 (row 2, column 3) gives up 2, left 4, right -1 (last column) and down -1
        /// (index 8 does not exist).
        /// </summary>
        private int MoveDestination(string direction)
        {
            int i = SelectedColumns.ToList().FindIndex(c => c.Code == _activeMetricCode);
            if (i < 0) return -1;
            int columns = ArrangeColumns;
            int target;
            switch (direction)
            {
                case "up": target = i - columns; break;
                case "down": target = i + columns; break;
                // Left and right never wrap to the neighbouring row.
                case "left": if (i % columns == 0) return -1; target = i - 1; break;
                case "right": if (i % columns == columns - 1) return -1; target = i + 1; break;
                default: return -1;
            }
            return target < 0 || target >= SelectedColumns.Count ? -1 : target;
        }

        /// <summary>
        /// The tile's Tag carries its choice; a click only changes the active metric.
        /// </summary>
        private void ArrangeTile_Click(object sender, RoutedEventArgs e)
        {
            if ((sender as FrameworkElement)?.Tag is SsColumnChoice c) { _activeMetricCode = c.Code; UpdateArrangeSelectionState(); }
        }

        /// <summary>
        /// Moves the active tile to the destination index, rebuilds the order from the tiles and
        /// resends the request with the new show order; out-of-range or same-place moves do
        /// nothing.
        /// </summary>
        private void CommitMetricMove(int destination)
        {
            int i = SelectedColumns.ToList().FindIndex(c => c.Code == _activeMetricCode);
            if (i < 0 || destination < 0 || destination >= SelectedColumns.Count || i == destination) return;
            SelectedColumns.Move(i, destination);
            // _selectedOrder is rebuilt from the tiles so ApplyColumnConfig writes the new order.
            _selectedOrder.Clear(); _selectedOrder.AddRange(SelectedColumns.Select(x => x.Code));
            // LayoutArrangeTiles recomputes the positions, then ApplyColumnConfig resends the
            // request when loaded.
            LayoutArrangeTiles(); ApplyColumnConfig();
        }

        private Point _arrangeDragStart; private SsColumnChoice _arrangeDragCandidate;
        /// <summary>
        /// Remembers where the press began and which tile it began on; no drag starts yet.
        /// </summary>
        private void ArrangeTile_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e) { _arrangeDragStart = e.GetPosition(null); _arrangeDragCandidate = (sender as FrameworkElement)?.Tag as SsColumnChoice; }
        private void ArrangeTile_PreviewMouseMove(object sender, MouseEventArgs e)
        {
            if (e.LeftButton != MouseButtonState.Pressed || _arrangeDragCandidate == null) return;
            var p = e.GetPosition(null);
            // The drag starts only after the pointer passes the system's minimum drag distance on
            // either axis.
            if (Math.Abs(p.X - _arrangeDragStart.X) < SystemParameters.MinimumHorizontalDragDistance && Math.Abs(p.Y - _arrangeDragStart.Y) < SystemParameters.MinimumVerticalDragDistance) return;
            // The candidate is cleared before DoDragDrop so one press starts at most one drag.
            var dragged = _arrangeDragCandidate; _arrangeDragCandidate = null;
            DragDrop.DoDragDrop((DependencyObject)sender, new DataObject(typeof(SsColumnChoice), dragged), DragDropEffects.Move);
        }
        private void ArrangeTile_Drop(object sender, DragEventArgs e)
        {
            if (!e.Data.GetDataPresent(typeof(SsColumnChoice))) return;
            var dragged = (SsColumnChoice)e.Data.GetData(typeof(SsColumnChoice)); var target = (sender as FrameworkElement)?.Tag as SsColumnChoice;
            // Tiles not found in SelectedColumns, or a drop on itself, change nothing.
            int i = SelectedColumns.IndexOf(dragged), t = SelectedColumns.IndexOf(target); if (i < 0 || t < 0 || i == t) return;
            // The dragged tile takes the target's index and becomes active; the order is rewritten
            // and the request resent, as for the arrow buttons.
            SelectedColumns.Move(i, t); _activeMetricCode = dragged.Code; _selectedOrder.Clear(); _selectedOrder.AddRange(SelectedColumns.Select(x => x.Code)); LayoutArrangeTiles(); ApplyColumnConfig();
        }
        private void ArrangeUp_Click(object sender, RoutedEventArgs e) => CommitMetricMove(MoveDestination("up"));
        private void ArrangeDown_Click(object sender, RoutedEventArgs e) => CommitMetricMove(MoveDestination("down"));
        private void ArrangeLeft_Click(object sender, RoutedEventArgs e) => CommitMetricMove(MoveDestination("left"));
        private void ArrangeRight_Click(object sender, RoutedEventArgs e) => CommitMetricMove(MoveDestination("right"));
        /// <summary>
        /// Restores catalog order for the chosen metrics, keeping the selection; ResetMetrics
        /// instead restores the first reply's selection.
        /// </summary>
        private void ResetOrder_Click(object sender, RoutedEventArgs e)
        {
            var ordered = _columnChoices.Where(c => c.Selected).ToList();
            SelectedColumns.Clear(); foreach (var c in ordered) SelectedColumns.Add(c);
            _selectedOrder.Clear(); _selectedOrder.AddRange(ordered.Select(c => c.Code));
            LayoutArrangeTiles(); ApplyColumnConfig(); ArrangeStatus = "Default order restored.";
        }

        /// <summary>
        /// Reacts to the user ticking a metric; bulk changes made under _applyingColumns are
        /// skipped.
        /// </summary>
        private void ColumnChoice_PropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            if (_applyingColumns || e.PropertyName != "Selected") return;
            var c = (SsColumnChoice)sender;
            // A new selection is appended at the end of both the order and the tiles, each code
            // once.
            if (c.Selected) { if (!_selectedOrder.Contains(c.Code)) _selectedOrder.Add(c.Code); if (!SelectedColumns.Contains(c)) SelectedColumns.Add(c); }
            else { _selectedOrder.Remove(c.Code); SelectedColumns.Remove(c); if (_activeMetricCode == c.Code) _activeMetricCode = null; }
            // Re-lays the tiles, resends the request and queues a view refresh so the sort can
            // reflect the change.
            LayoutArrangeTiles(); ApplyColumnConfig(); QueueColumnRefresh();
        }

        private void ResetMetrics_Click(object sender, RoutedEventArgs e)
        {
            // Nothing to restore until a main reply has set the default order.
            if (_defaultColumnOrder == null) return;
            var selectedSet = new HashSet<string>(_defaultColumnOrder, StringComparer.OrdinalIgnoreCase);
            // Selection changes here go through _applyingColumns so the handler does not rebuild
            // the order once per choice.
            _applyingColumns = true;
            try { foreach (var c in _columnChoices) c.Selected = selectedSet.Contains(c.Code); }
            finally { _applyingColumns = false; }
            _selectedOrder.Clear(); _selectedOrder.AddRange(_defaultColumnOrder);
            var byCode = _columnChoices.ToDictionary(c => c.Code, StringComparer.OrdinalIgnoreCase);
            SelectedColumns.Clear();
            // Tiles follow the default order; codes missing from the catalog are left out of the
            // tiles but stay in _selectedOrder.
            foreach (var code in _defaultColumnOrder) if (byCode.TryGetValue(code, out var c)) SelectedColumns.Add(c);
            LayoutArrangeTiles();
            ApplyColumnConfig(); QueueColumnRefresh();
        }

        /// <summary>
        /// Collapses many requests in one pass into a single Refresh at Background priority.
        /// </summary>
        private void QueueColumnRefresh()
        {
            if (_refreshQueued) return;
            _refreshQueued = true;
            // The flag is cleared inside the queued call, so a request made after the refresh
            // queues another.
            Dispatcher.BeginInvoke((Action)(() => { _refreshQueued = false; _columnView?.Refresh(); }), System.Windows.Threading.DispatcherPriority.Background);
        }

        /// <summary>The symbol's column choices already on the wire (the
        /// meta holds every column the request named) become the initial
        /// selection, in wire order; the catalog need not be loaded yet.</summary>
        private void SyncColumnSelection()
        {
            // Nothing to sync before the first main reply.
            if (_lastMeta == null) return;
            // The reply's columns minus the symbol column, in wire order.
            var onWire = _lastMeta.Columns.Where(c => c.InternalCode != "D_Symbol" && c.WireName != "c_D_Symbol").Select(c => c.InternalCode).Where(s => !string.IsNullOrEmpty(s)).ToList();
            // The order is taken from the wire even before the catalog exists, so
            // ApplyColumnConfig writes the server's current columns.
            _selectedOrder.Clear(); _selectedOrder.AddRange(onWire);
            if (_columnChoices.Count == 0) return;
            var byCode = _columnChoices.ToDictionary(c => c.Code, StringComparer.OrdinalIgnoreCase);
            var set = new HashSet<string>(onWire, StringComparer.OrdinalIgnoreCase);
            _applyingColumns = true;
            try
            {
                // Every catalog choice is set, ticked only when its code is on the wire, under
                // _applyingColumns so the handler stays quiet.
                foreach (var c in _columnChoices) c.Selected = set.Contains(c.Code);
                SelectedColumns.Clear();
                // Codes on the wire but not in the catalog get no tile.
                foreach (var code in onWire) if (byCode.TryGetValue(code, out var c)) SelectedColumns.Add(c);
            }
            finally { _applyingColumns = false; }
            LayoutArrangeTiles();
            QueueColumnRefresh();
        }

        /// <summary>Rewrites the symbol's column keys (showN) in _config so
        /// the request follows the new choices.</summary>
        private void ApplyColumnConfig()
        {
            // Without a config there is nothing to rewrite and nothing is sent.
            if (string.IsNullOrWhiteSpace(_config)) return;
            // Splits on '&'; a pair without '=' keeps an empty value and gains "=" when rejoined.
            var pairs = _config.Split(new[] { '&' }, StringSplitOptions.RemoveEmptyEntries)
                .Select(p => { int i = p.IndexOf('='); return i >= 0 ? new KeyValuePair<string, string>(p.Substring(0, i), p.Substring(i + 1)) : new KeyValuePair<string, string>(p, ""); })
                .Where(kv => !System.Text.RegularExpressions.Regex.IsMatch(kv.Key, @"^show\d+$")).ToList();
            // For example "a=1&show0=X&show1=Y" with the order [Y, Z] becomes
            // "a=1&show0=Y&show1=Z&show2=".
            for (int i = 0; i < _selectedOrder.Count; i++) pairs.Add(new KeyValuePair<string, string>("show" + i, _selectedOrder[i]));
            pairs.Add(new KeyValuePair<string, string>("show" + _selectedOrder.Count, "")); // the server's shown-column list is terminated
            var sb = new System.Text.StringBuilder();
            foreach (var kv in pairs) { if (sb.Length > 0) sb.Append('&'); sb.Append(kv.Key).Append('=').Append(kv.Value); }
            _config = sb.ToString();
            // The new config is sent only after the view has been loaded with a symbol.
            if (_loaded) StartMainRequest();
        }

        private bool ColumnFilterPredicate(object o)
        {
            if (!(o is SsColumnChoice c)) return false;
            // An empty or blank search shows every choice.
            if (string.IsNullOrWhiteSpace(_columnSearch)) return true;
            // Matches against the display name and the code.
            return ClassicSearch.MatchesOrContains(_columnSearch, c.Name, c.Code);
        }

        /// <summary>
        /// Every keystroke re-filters the view.
        /// </summary>
        private void colSearch_TextChanged(object sender, System.Windows.Controls.TextChangedEventArgs e) { _columnSearch = colSearch.Text ?? ""; _columnView?.Refresh(); }


        /// <summary>The symbol currently shown (the host's link-channel
        /// feedback keys on it).</summary>
        public string CurrentSymbol => _symbol;
        /// <summary>The live collaborate config (columns, sort and filters).</summary>
        public string CurrentConfig => _config;

        private bool _omh;
        /// <summary>
        /// Changing OMH resends the main request once loaded, so the session filter takes effect.
        /// </summary>
        public bool OutsideMarketHours { get => _omh; set { _omh = value; if (_loaded) StartMainRequest(); } }

        /// <summary>Restores the window from saved windows: symbol, the
        /// collaborate config and OMH together, then requests the
        /// snapshot.</summary>
        public void SetSymbolAndConfig(string symbol, string config, bool outsideMarketHours)
        {
            // Symbols are trimmed and upper-cased everywhere they are accepted, so comparisons
            // stay exact.
            _symbol = (symbol ?? "").Trim().ToUpperInvariant();
            _config = config ?? "";
            _omh = outsideMarketHours;
            SyncSymbolCombos(_symbol);
            // Marks the view loaded so later config and column changes resend.
            _loaded = true;
            // Sent even when the symbol is unchanged, since config or OMH may differ.
            StartMainRequest();
        }

        /// <summary>Adopts the collaborate config without touching the
        /// symbol.</summary>
        public void SetConfig(string config)
        {
            _config = config ?? "";
            if (_loaded) StartMainRequest();
        }

        /// <summary>Sets the symbol to snapshot and clears any Idea Surfing
        /// source.</summary>
        public void SetSymbol(string symbol)
        {
            var s = (symbol ?? "").Trim().ToUpperInvariant();
            // An empty symbol, or the one already shown, sends nothing.
            if (s == "" || s == _symbol) return;
            _symbol = s;
            // A symbol set this way was not taken from an Idea Surfing source, so the source label
            // is cleared.
            ClearSurfedFrom();
            SyncSymbolCombos(s); // header combos; _loaded below marks the page loaded
            _loaded = true;
            StartMainRequest();
        }

        private readonly List<System.Windows.Controls.ComboBox> _symbolCombos = new List<System.Windows.Controls.ComboBox>();
        /// <summary>
        /// Called from each symbol combo's Loaded; a combo registers once and drops out of the list
        /// when unloaded.
        /// </summary>
        internal void RegisterSymbolCombo(System.Windows.Controls.ComboBox cb)
        {
            if (cb == null || _symbolCombos.Contains(cb)) return;
            _symbolCombos.Add(cb);
            cb.Unloaded += (s, e) => _symbolCombos.Remove(cb);
            cb.KeyDown += cboSymbol_KeyDown;
            cb.GotKeyboardFocus += cboSymbol_GotFocus;
            cb.SelectionChanged += cboSymbol_SelectionChanged;
            // A newly loaded combo starts out showing the current symbol.
            cb.Text = _symbol;
            // The current symbol is put at the top of the dropdown when missing.
            if (!string.IsNullOrEmpty(_symbol) && !cb.Items.Contains(_symbol)) cb.Items.Insert(0, _symbol);
        }
        private void SymbolCombo_Loaded(object sender, RoutedEventArgs e) { RegisterSymbolCombo(sender as System.Windows.Controls.ComboBox); }

        /// <summary>
        /// Every registered combo shows the committed symbol, which also joins its dropdown once.
        /// </summary>
        private void SyncSymbolCombos(string s)
        {
            foreach (var cb in _symbolCombos)
            {
                cb.Text = s;
                if (!string.IsNullOrEmpty(s) && !cb.Items.Contains(s)) cb.Items.Insert(0, s);
            }
        }

        /// <summary>The company profile summary text.</summary>
        public string GetProfileText() => ProfileSummary ?? "";

        /// <summary>Window selection persistence.</summary>
        public int SelectedTabIndex { get => (int)_view; set { if (value >= 0 && value <= 3) SelectedView = (SingleStockView)value; } }

        /// <summary>Cancels this window's server requests and unhooks its
        /// manager callbacks (called when the host closes the window, so
        /// replies cannot land afterwards).</summary>
        public void Shutdown()
        {
            // Cancellation errors are ignored; afterwards no token matches, so late replies are
            // dropped by the token checks.
            try { _mainToken?.Cancel(); } catch { }
            try { _peerToken?.Cancel(); } catch { }
            _mainToken = null; _peerToken = null;
            if (_profileMgr != null) _profileMgr.ProfileReceived -= ProfileMgr_ProfileReceived;
            // The news manager is unhooked and disposed; the profile manager is only unhooked, as
            // it comes from the connection master.
            if (_newsMgr != null) { _newsMgr.NewsReceived -= NewsMgr_NewsReceived; _newsMgr.Dispose(); }
            if (_googleNews != null) _googleNews.NewsReceivedEvent -= GoogleNews_NewsReceived;
            // Closing the customize card may throw when it was never opened; that is ignored.
            try { _customizeCard?.Close(); } catch { }
            // Stops the timers and disposes the quote stream and its owner control.
            UnsubscribeTrades();
            UnsubscribeAppearance();
        }

        /// <summary>
        /// The letter shown in the logo placeholder, the symbol's first character once a reply
        /// arrives.
        /// </summary>
        private string _logoLetter = "•";
        public string LogoLetter { get => _logoLetter; private set => Set(ref _logoLetter, value); }

        private System.Windows.Media.ImageSource _logoImage;
        public System.Windows.Media.ImageSource LogoImage { get => _logoImage; private set => Set(ref _logoImage, value); }

        private bool _logoShowImage;
        public bool LogoShowImage { get => _logoShowImage; private set => Set(ref _logoShowImage, value); }

        private System.Windows.Media.Brush _logoFallbackBrush = System.Windows.Media.Brushes.Gray;
        public System.Windows.Media.Brush LogoFallbackBrush { get => _logoFallbackBrush; private set => Set(ref _logoFallbackBrush, value); }

        /// <summary>
        /// The symbol whose logo was last requested; the download handlers compare against it.
        /// </summary>
        private string _logoLoadedFor;

        private bool _showAllClassifications;
        public bool ShowAllClassifications { get => _showAllClassifications; set => Set(ref _showAllClassifications, value); }

        /// <summary>
        /// The fallback color is refreshed on every call, while the logo is fetched only when the
        /// symbol differs from the last request.
        /// </summary>
        private void LoadLogo(string symbol)
        {
            symbol = (symbol ?? "").Trim().ToUpperInvariant();
            // The placeholder color is derived from the symbol, so each symbol keeps the same
            // color.
            var c = CompanyLogoManager.ColorFromSymbol(symbol);
            var fallback = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(c.R, c.G, c.B));
            fallback.Freeze();
            LogoFallbackBrush = fallback;
            if (symbol == _logoLoadedFor) return;
            _logoLoadedFor = symbol;
            // The old logo is hidden before the new one loads, so the previous symbol's image
            // never shows for the new one.
            LogoShowImage = false; LogoImage = null;
            // An empty symbol gets only the fallback.
            if (symbol == "") return;
            var url = CompanyLogoManager.GetLogoUrl(symbol);
            var img = new System.Windows.Media.Imaging.BitmapImage();
            img.BeginInit();
            // OnLoad reads the whole image when it arrives, and IgnoreImageCache bypasses WPF's
            // image cache.
            img.CacheOption = System.Windows.Media.Imaging.BitmapCacheOption.OnLoad;
            img.CreateOptions = System.Windows.Media.Imaging.BitmapCreateOptions.IgnoreImageCache;
            img.UriSource = new Uri(url, UriKind.Absolute);
            // Both handlers compare the captured symbol with _logoLoadedFor, so a late download
            // for an earlier symbol changes nothing.
            img.DownloadFailed += (s, e) => { if (symbol == _logoLoadedFor) { LogoShowImage = false; LogoImage = null; } };
            // The image is shown only after its download completes; until then the placeholder
            // letter stays.
            img.DownloadCompleted += (s, e) => { if (symbol == _logoLoadedFor) LogoShowImage = true; };
            // A failing EndInit hides the image and leaves the placeholder.
            try { img.EndInit(); } catch { LogoShowImage = false; LogoImage = null; return; }
            LogoImage = img;
        }

        private string _symbolText = "";
        public string Symbol { get => _symbolText; private set => Set(ref _symbolText, value); }
        private string _company = "";
        /// <summary>
        /// CompanyShort is derived from Company, so it is raised on every change.
        /// </summary>
        public string Company { get => _company; private set { if (Set(ref _company, value)) Raise("CompanyShort"); } }
        private string _sub = "";
        public string Sub { get => _sub; private set => Set(ref _sub, value); }

        // The display is the full text by default; on a narrow window the
        // header swaps in its short forms (a company "Inc." name, the
        // exchange code, a short session word).
        public string CompanyShort => ShortCompany(_company);
        /// <summary>
        /// The short session word, set together with MarketSession from ShortSession.
        /// </summary>
        private string _marketSessionShort = "Closed";
        public string MarketSessionShort { get => _marketSessionShort; private set => Set(ref _marketSessionShort, value); }
        private string _exchangeLine = "";
        public string ExchangeLine { get => _exchangeLine; private set => Set(ref _exchangeLine, value); }

        private string _marketSession = "Market closed";
        public string MarketSession
        {
            get => _marketSession;
            private set => Set(ref _marketSession, value);
        }

        /// <summary>
        /// Set by HandleMainRow: true for any session label other than "Market closed".
        /// </summary>
        private bool _marketOpen;
        /// <summary>Whether the delivered snapshot looks like an open session.</summary>
        public bool MarketOpen
        {
            get => _marketOpen;
            // The live word depends on this, so it is recomputed on a change.
            private set { if (Set(ref _marketOpen, value)) RefreshLive(); }
        }

        /// <summary>
        /// The time-only form of the quote time, shown on a narrow window.
        /// </summary>
        private string _quoteTimeShort = "";
        private string _price = "—";
        public string Price { get => _price; private set => Set(ref _price, value); }
        private string _move = "";
        /// <summary>
        /// MoveAmount and MovePercent are both derived from Move, so both are raised.
        /// </summary>
        public string Move { get => _move; private set { if (Set(ref _move, value)) { Raise("MoveAmount"); Raise("MovePercent"); } } }
        /// <summary>The move line split at its gap: the signed amount, and
        /// the bracketed percentage.</summary>
        public string MoveAmount { get { var m = _move ?? ""; int i = m.IndexOf("  ("); return i < 0 ? m : m.Substring(0, i); } }
        /// <summary>
        /// A move of "+1.25  (+0.80%)" splits into "+1.25" and "(+0.80%)"; without the gap the
        /// whole text is the amount and the percentage is empty.
        /// </summary>
        public string MovePercent { get { var m = _move ?? ""; int i = m.IndexOf("  ("); return i < 0 ? "" : m.Substring(i + 2); } } // the text without its two-space gap

        private int _moveDir;
        /// <summary>
        /// -1, 0 or 1 from QuoteText.Change; 0 when the change is unknown.
        /// </summary>
        public int MoveDir { get => _moveDir; private set => Set(ref _moveDir, value); }

        private string _quoteTime = "";
        /// <summary>
        /// QuoteTimeShown depends on this, so it is raised too.
        /// </summary>
        public string QuoteTime { get => _quoteTime; private set { if (Set(ref _quoteTime, value)) Raise("QuoteTimeShown"); } }

        private bool _narrow;
        /// <summary>
        /// Called from the width handler with width below NarrowWidth; only a real change raises
        /// QuoteTimeShown.
        /// </summary>
        internal void SetNarrow(bool narrow) { if (_narrow != narrow) { _narrow = narrow; Raise("QuoteTimeShown"); } }

        /// <summary>The text the quote-time field shows: the full date and
        /// time when there is room, the time alone on a narrow window.</summary>
        public string QuoteTimeShown => _narrow ? _quoteTimeShort : _quoteTime;

        /// <summary>Which of the header's degradation steps is showing, zero
        /// when everything fits.</summary>
        public int HeaderStep => tabbedHeader != null ? tabbedHeader.HeaderStep : 0;
        /// <summary>Re-fits the tabbed header to the window.</summary>
        public void FitHeader() => tabbedHeader?.Fit();

        private string _earningsBanner = "";
        public string EarningsBanner { get => _earningsBanner; private set => Set(ref _earningsBanner, value); }

        private string _earningsBannerTip = "";
        public string EarningsBannerTip { get => _earningsBannerTip; private set => Set(ref _earningsBannerTip, value); }

        private string _qVolume = "—"; public string QVolume { get => _qVolume; private set => Set(ref _qVolume, value); }
        private string _qRvol = "—";   public string QRvol { get => _qRvol; private set => Set(ref _qRvol, value); }
        /// <summary>
        /// Set when relative volume is above 2.
        /// </summary>
        private bool _rvolHigh;        public bool RvolHigh { get => _rvolHigh; private set => Set(ref _rvolHigh, value); }
        private string _qStop = "—";   public string QStop { get => _qStop; private set => Set(ref _qStop, value); }

        /// <summary>
        /// Bounds for split weights: parsed and dragged weights are clamped into MinStar..MaxStar.
        /// </summary>
        private const double MaxStar = 1000;
        private const double MinStar = 0.1;

        /// <summary>
        /// Parse limits for a saved arrangement: nesting depth and text length.
        /// </summary>
        private const int MaxDockDepth = 6;
        private const int MaxDockText = 400;

        public string ProfileSummary { get => _profileSummary; private set => Set(ref _profileSummary, value); }
        private string _profileSummary = "";

        private string _companyWebsiteText = "";
        public string CompanyWebsiteText { get => _companyWebsiteText; private set => Set(ref _companyWebsiteText, value); }
        private string _companyWebsiteUrl = "";
        public string CompanyWebsiteUrl { get => _companyWebsiteUrl; private set => Set(ref _companyWebsiteUrl, value); }

        /// <summary>
        /// False after a reply without exactly one row or without metadata.
        /// </summary>
        private bool _dataValid = true;
        public bool DataValid { get => _dataValid; private set => Set(ref _dataValid, value); }

        private bool _linkChannelActive;
        public bool LinkChannelActive { get => _linkChannelActive; private set => Set(ref _linkChannelActive, value); }
        private string _linkChannelName = "Not linked";
        public string LinkChannelName { get => _linkChannelName; private set => Set(ref _linkChannelName, value); }
        private System.Windows.Media.Brush _linkChannelBrush = System.Windows.Media.Brushes.Gray;
        public System.Windows.Media.Brush LinkChannelBrush { get => _linkChannelBrush; private set => Set(ref _linkChannelBrush, value); }

        /// <summary>The header's link-channel indicator.</summary>
        public void SetLinkChannelIndicator(bool enabled, string channelName, System.Drawing.Color color)
        {
            // The name shown is "Not linked" when disabled, whatever name is passed.
            LinkChannelActive = enabled;
            LinkChannelName = enabled ? channelName : "Not linked";
            // The brush is built from the given color even when disabled; alpha is dropped.
            var brush = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(color.R, color.G, color.B));
            brush.Freeze();
            LinkChannelBrush = brush;
        }

        private System.Windows.Media.ImageSource _flagImage;
        public System.Windows.Media.ImageSource FlagImage { get => _flagImage; private set => Set(ref _flagImage, value); }
        private string _flagTooltip;
        public string FlagTooltip { get => _flagTooltip; private set => Set(ref _flagTooltip, value); }
        /// <summary>
        /// The country whose flag was last looked up; repeats do nothing.
        /// </summary>
        private string _flagLoadedFor;

        // ---------------- detail columns, layout, density, view ---------------

        private int _detailColumns = 2;
        /// <summary>
        /// True follows the width through ColumnsForWidth; false uses _columnsChoice.
        /// </summary>
        private bool _columnsAuto = true;
        /// <summary>
        /// The fixed column count from the drawer, kept even while auto is on.
        /// </summary>
        private int _columnsChoice = 2;
        public int DetailColumns
        {
            get => _detailColumns;
            // Clamped to 1..3, so 5 becomes 3; a change re-syncs the drawer and re-lays the tiles,
            // whose positions depend on the column count.
            private set { if (Set(ref _detailColumns, Math.Max(1, Math.Min(3, value)))) { SyncCustomizeControls(); LayoutArrangeTiles(); } }
        }
        public bool DetailColumnsAuto => _columnsAuto;
        public int DetailColumnsChoice => _columnsChoice;

        /// <summary>One to three metric columns, as many as fit at the
        /// minimum column width.</summary>
        public static int ColumnsForWidth(double width)
        {
            // Width after the side margins over the minimum column width, floored: 800 gives (800
            // - 36) / 240 = 3.18, so 3; 500 gives 1.93, so 1; 250 gives 0.89, floored to 0 and
            // raised to 1.
            int columns = (int)Math.Floor((width - ColumnsSideMargins) / MinColumnWidth);
            return Math.Max(1, Math.Min(3, columns));
        }

        public void SetDetailColumns(int choice, bool auto)
        {
            // A choice outside 1..3 is clamped.
            _columnsChoice = Math.Max(1, Math.Min(3, choice));
            _columnsAuto = auto;
            ApplyColumns();
        }

        /// <summary>
        /// In docked mode with a Details pane that has width, that pane's width counts; otherwise
        /// the whole control's width.
        /// </summary>
        private double AutoColumnsWidth => IsDocked && _detailsPanelHost != null && _detailsPanelHost.ActualWidth > 0 ? _detailsPanelHost.ActualWidth : ActualWidth;

        private void ApplyColumns()
        {
            double width = AutoColumnsWidth;
            // Auto with no width yet falls back to the fixed choice.
            DetailColumns = _columnsAuto && width > 0 ? ColumnsForWidth(width) : _columnsChoice;
            SyncCustomizeControls();
        }

        private SingleStockLayoutMode _layout;
        public SingleStockLayoutMode LayoutMode
        {
            get => _layout;
            set
            {
                // An unchanged mode does nothing.
                if (!Set(ref _layout, value)) return;
                Raise("IsTabbed");
                Raise("IsDocked");
                SyncCustomizeControls();
                // Docked rendering sets the details host and applies columns itself.
                if (value == SingleStockLayoutMode.Docked) { RenderDockedLayout(); return; }
                // Leaving docked mode drops the pane reference so auto columns follow the window
                // width.
                _detailsPanelHost = null;
                // The docked "···" button exists only for the docked layout.
                if (moreButtonDocked != null) moreButtonDocked.Visibility = Visibility.Collapsed;
                if (_columnsAuto) ApplyColumns();
            }
        }
        public bool IsTabbed => _layout == SingleStockLayoutMode.Tabbed;
        public bool IsDocked => _layout == SingleStockLayoutMode.Docked;

        private SingleStockDensity _density = SingleStockDensity.Compressed;
        /// <summary>
        /// Only the drawer is re-synced; the density itself is used by bindings.
        /// </summary>
        public SingleStockDensity Density { get => _density; set { if (Set(ref _density, value)) SyncCustomizeControls(); } }

        private SingleStockView _view;
        public SingleStockView SelectedView
        {
            get => _view;
            // Each of the four view flags depends on the selected view, so all four are raised.
            set { if (Set(ref _view, value)) { Raise("IsDetailsView"); Raise("IsNewsView"); Raise("IsProfileView"); Raise("IsRelatedView"); } }
        }
        /// <summary>
        /// Radio-button style: only true selects; false is ignored.
        /// </summary>
        public bool IsDetailsView { get => _view == SingleStockView.Details; set { if (value) SelectedView = SingleStockView.Details; } }
        public bool IsNewsView { get => _view == SingleStockView.News; set { if (value) SelectedView = SingleStockView.News; } }
        public bool IsProfileView { get => _view == SingleStockView.Profile; set { if (value) SelectedView = SingleStockView.Profile; } }
        public bool IsRelatedView { get => _view == SingleStockView.Related; set { if (value) SelectedView = SingleStockView.Related; } }

        /// <summary>
        /// Competitors or price action for the Related panel.
        /// </summary>
        private SingleStockRelatedMode _related;
        public bool IsCompetitors
        {
            get => _related == SingleStockRelatedMode.Competitors;
            // Switching to competitors starts that request with the last snapshot's
            // classifications; re-selecting the current mode does nothing.
            set { if (value && _related != SingleStockRelatedMode.Competitors) { _related = SingleStockRelatedMode.Competitors; Raise("IsPriceAction"); StartPeerRequest(_lastPeerCandidates); } }
        }
        public bool IsPriceAction
        {
            get => _related == SingleStockRelatedMode.PriceAction;
            // Switching to price action starts the request built from the last snapshot's daily
            // fields.
            set { if (value && _related != SingleStockRelatedMode.PriceAction) { _related = SingleStockRelatedMode.PriceAction; Raise("IsCompetitors"); StartPeerRequestPriceAction(); } }
        }

        private void SyncCustomizeControls()
        {
            // Drawer controls do not exist before initialization.
            if (!IsInitialized) return;
            // Under _syncing every handler ignores the selection changes made below.
            _syncing = true;
            try
            {
                SyncThemeControls();
                if (selLayout != null) selLayout.SelectedIndex = IsDocked ? 1 : 0;
                if (selArrangement != null)
                {
                    var preset = CurrentDockPreset;
                    // Tabbed mode shows no arrangement; docked mode with no matching preset
                    // selects the "Custom" item at index All.Count.
                    selArrangement.SelectedIndex = !IsDocked ? -1 : preset == null ? SingleStockDockPresets.All.Count : IndexOfPreset(preset);
                }
                // Index 0 is Compressed, 1 Normal, any other Expanded; Pref_Changed uses the same
                // mapping back.
                if (selDensity != null) selDensity.SelectedIndex = _density == SingleStockDensity.Compressed ? 0 : _density == SingleStockDensity.Normal ? 1 : 2;
                // Index 0 is Auto; indexes 1 to 3 are fixed counts, so the index is the count.
                if (selColumns != null) selColumns.SelectedIndex = _columnsAuto ? 0 : _columnsChoice;
            }
            finally { _syncing = false; }
        }

        private void Pref_Changed(object sender, SelectionChangedEventArgs e)
        {
            if (_syncing || !IsInitialized) return;
            // A -1 selection, from a palette outside the list, is ignored.
            if (sender == selTheme) { if (selTheme.SelectedIndex >= 0) ChooseTheme(ThemesInOrder[selTheme.SelectedIndex]); }
            else if (sender == selLayout) LayoutMode = selLayout.SelectedIndex == 1 ? SingleStockLayoutMode.Docked : SingleStockLayoutMode.Tabbed;
            else if (sender == selArrangement)
            {
                int i = selArrangement.SelectedIndex;
                // The "Custom" item and -1 fall outside the range and apply nothing.
                if (i >= 0 && i < SingleStockDockPresets.All.Count) ApplyDockPreset(SingleStockDockPresets.All[i]);
            }
            else if (sender == selDensity) Density = selDensity.SelectedIndex == 0 ? SingleStockDensity.Compressed : selDensity.SelectedIndex == 1 ? SingleStockDensity.Normal : SingleStockDensity.Expanded;
            else if (sender == selColumns)
            {
                int i = selColumns.SelectedIndex;
                // Auto keeps the last fixed choice for when auto is turned off again.
                if (i == 0) SetDetailColumns(_columnsChoice, true);
                else if (i > 0) SetDetailColumns(i, false);
            }
        }

        private static int IndexOfPreset(SingleStockDockPreset preset)
        {
            // Reference comparison against the preset list; -1 when not there.
            for (int i = 0; i < SingleStockDockPresets.All.Count; i++) if (SingleStockDockPresets.All[i] == preset) return i;
            return -1;
        }

        /// <summary>The "···" drawer's content, hosted by the shared
        /// ModernCard controller: a card window while the drawer is in use.</summary>
        private FloatingCard _customizeCard;
        /// <summary>
        /// Created on first use and kept; the palette callback lets the card follow this window's
        /// theme.
        /// </summary>
        private FloatingCard CustomizeCard => _customizeCard ?? (_customizeCard = new FloatingCard("SingleStockCustomize", this, customizer, () => ThemePalette));
        public CardWindow CustomizeWindow => _customizeCard?.Window;
        /// <summary>
        /// Drawer open or closed is read from its visibility.
        /// </summary>
        public bool CustomizeOpen => customizer.Visibility == Visibility.Visible;

        private void Customize_Click(object sender, RoutedEventArgs e)
        {
            // The same handler serves the header button and the menu's customize action.
            var open = customizer.Visibility == Visibility.Visible;

            // While the drawer floats, a click from inside it closes the
            // card; any other click brings the card forward.
            if (open && _customizeCard != null && _customizeCard.IsFloating)
            {
                bool insideDrawer = false;
                // Walks up from the clicked element through visual, then logical parents, looking
                // for the drawer itself.
                for (DependencyObject d = sender as DependencyObject; d != null && !insideDrawer; d = Parent(d)) insideDrawer = d == customizer;
                if (insideDrawer) { _customizeCard.Close(); } else { _customizeCard.Window.BringForward(); }
                return;
            }
            // A docked, non-floating drawer closes on a second click.
            if (open) { customizer.Visibility = Visibility.Collapsed; return; }
            customizer.Visibility = Visibility.Visible;
            _scopeOwnChoice = true; // the Colors picker opens on Own theme
            SyncCustomizeControls();
            // Refreshed on open so the catalog shows current selections and search.
            _columnView?.Refresh();
            if (IsArrangeTab) LayoutArrangeTiles();
            // The drawer binds to this control whether shown inline or in the card.
            customizer.DataContext = this;
            customizer.ClearValue(UIElement.EffectProperty);
            // The card is titled with the symbol when there is one; when TryOpen reports false the
            // drawer stays inline and gets the popover shadow back.
            if (!CustomizeCard.TryOpen("Customize Single Stock" + (string.IsNullOrEmpty(Symbol) ? "" : " - " + Symbol), new Size(560, 720), new Size(500, 520), OnCustomizeClosed))
                customizer.SetResourceReference(UIElement.EffectProperty, "Ti.PopoverShadow");
        }

        private void OnCustomizeClosed(CardCloseReason reason)
        {
            // Whatever the close reason, the drawer is hidden and given its inline shadow for the
            // next opening.
            customizer.Visibility = Visibility.Collapsed;
            customizer.SetResourceReference(UIElement.EffectProperty, "Ti.PopoverShadow");
        }

        // ---------------- docked panels ---------------

        private SsDockNode _dockRoot;
        /// <summary>
        /// The property key SaveDockArrangement and RestoreDockArrangement use.
        /// </summary>
        private const string DockKey = "STUDIO_DOCK";
        /// <summary>
        /// The tab group that carries the ⋯ button, chosen anew on each render.
        /// </summary>
        private SsDockTabGroup _dotsGroup;
        /// <summary>
        /// The ⋯ button made during the latest render; null when no group received one.
        /// </summary>
        private System.Windows.Controls.Button _panelDots;
        /// <summary>
        /// Each render's drop overlays, made hit-testable only while a panel is being dragged.
        /// </summary>
        private readonly List<Grid> _dropOverlays = new List<Grid>();

        /// <summary>The default docked grouping: Details, Profile and
        /// Related tabbed above News.</summary>
        private void InitDefaultDockLayout()
        {
            var top = new SsDockTabGroup { Active = SsPanelId.Details };
            top.Panels.Add(SsPanelId.Details);
            top.Panels.Add(SsPanelId.Profile);
            top.Panels.Add(SsPanelId.Related);
            var bottom = new SsDockTabGroup { Active = SsPanelId.News };
            bottom.Panels.Add(SsPanelId.News);
            // Two groups split top over bottom with weights 1.6 to 1.0, so the top gets 1.6 / 2.6,
            // about 62%, of the height.
            _dockRoot = new SsDockSplit { Orientation = Orientation.Vertical, First = top, Second = bottom, FirstStar = 1.6, SecondStar = 1.0 };
        }

        /// <summary>Text form of the dock grouping, for the window's
        /// description to save under its DOCK key.</summary>
        public string DockArrangement => _dockRoot != null ? FormatDock(_dockRoot) : "";

        /// <summary>Saves the dock grouping under the window's STUDIO_DOCK
        /// property.</summary>
        public void SaveDockArrangement(XmlNode description) { if (description != null && _dockRoot != null) XmlHelper.SetProperty(description, DockKey, DockArrangement); }
        /// <summary>Restores a saved grouping; a missing or invalid value
        /// keeps the current one.</summary>
        public bool RestoreDockArrangement(XmlNode description) => description != null && SetDockArrangement(XmlHelper.Property(description, DockKey, null));
        /// <summary>The preset the current docked grouping matches, or null.</summary>
        public SingleStockDockPreset CurrentDockPreset => IsDocked ? SingleStockDockPresets.Find(DockArrangement) : null;
        /// <summary>Applies a preset: validates its grouping first and
        /// switches to docked mode only when the text parses.</summary>
        public bool ApplyDockPreset(SingleStockDockPreset preset) { if (preset == null || !SetDockArrangement(preset.Arrangement)) return false; LayoutMode = SingleStockLayoutMode.Docked; return true; }
        /// <summary>Restores a validated dock grouping: four panels, each
        /// exactly once, bounded depth, star weights clamped; anything off
        /// keeps the current grouping.</summary>
        public bool SetDockArrangement(string text)
        {
            // Empty text or text over MaxDockText characters is rejected before parsing.
            if (string.IsNullOrWhiteSpace(text) || text.Length > MaxDockText) return false;
            SsDockNode root;
            // The whole trimmed text has to be consumed; trailing characters after a complete tree
            // reject it.
            try { int at = 0; root = ParseDock(text.Trim(), ref at, 0); if (at != text.Trim().Length) return false; }
            catch (FormatException) { return false; }
            // Panels are gathered from every group in the tree.
            var seen = new List<SsPanelId>(); CollectPanels(root, seen);
            // Exactly four entries, all distinct; a missing or repeated panel rejects the
            // arrangement and leaves the current tree.
            if (seen.Count != 4 || seen.Distinct().Count() != 4) return false;
            _dockRoot = root;
            // In tabbed mode the new tree is kept and drawn when docked mode begins.
            if (IsDocked) RenderDockedLayout();
            return true;
        }

        /// <summary>
        /// The default tree formats as "V1.6/1(GDetails:Details;Profile;Related,GNews:News)": a
        /// split letter with its two weights, then its two children in brackets; a group is "G",
        /// its active panel, a colon and its panels joined by semicolons.
        /// </summary>
        private static string FormatDock(SsDockNode node)
        {
            if (node is SsDockTabGroup g) return "G" + g.Active.ToString() + ":" + string.Join(";", g.Panels);
            var s = (SsDockSplit)node;
            // Weights use at most three decimals in invariant culture, so 1.0 is written "1", and
            // ParseDock reads them back the same way.
            return (s.Orientation == Orientation.Vertical ? "V" : "H") + s.FirstStar.ToString("0.###", System.Globalization.CultureInfo.InvariantCulture) + "/" + s.SecondStar.ToString("0.###", System.Globalization.CultureInfo.InvariantCulture) + "(" + FormatDock(s.First) + "," + FormatDock(s.Second) + ")";
        }

        private static void CollectPanels(SsDockNode node, List<SsPanelId> into)
        {
            // Panels are collected in tree order, first child before second.
            if (node is SsDockTabGroup g) into.AddRange(g.Panels);
            else { var s = (SsDockSplit)node; CollectPanels(s.First, into); CollectPanels(s.Second, into); }
        }

        /// <summary>
        /// A recursive-descent reader: `at` is the read position shared by every level, and depth
        /// grows by one per split.
        /// </summary>
        private static SsDockNode ParseDock(string s, ref int at, int depth)
        {
            // Running out of text, or a node more than MaxDockDepth levels below the root, is an
            // error.
            if (at >= s.Length || depth > MaxDockDepth) throw new FormatException();
            char kind = s[at];
            if (kind == 'G')
            {
                at++;
                // A group needs a colon after its active panel.
                int colon = s.IndexOf(':', at); if (colon < 0) throw new FormatException();
                var active = ParsePanel(s.Substring(at, colon - at));
                at = colon + 1;
                // The panel list ends at the next ',' or ')' or at the end of the text, which is
                // where the enclosing split continues reading.
                int end = at; while (end < s.Length && s[end] != ',' && s[end] != ')') end++;
                var g = new SsDockTabGroup { Active = active };
                // An empty name between semicolons fails in ParsePanel, so "A;;B" is rejected.
                foreach (var name in s.Substring(at, end - at).Split(';')) g.Panels.Add(ParsePanel(name));
                at = end;
                // The active panel has to be one of the group's panels.
                if (g.Panels.Count == 0 || !g.Panels.Contains(active)) throw new FormatException();
                return g;
            }
            if (kind == 'V' || kind == 'H')
            {
                at++;
                int slash = s.IndexOf('/', at); int paren = s.IndexOf('(', at);
                // Both the slash and the opening bracket must follow, slash first.
                if (slash < 0 || paren < slash) throw new FormatException();
                // Weights are parsed in invariant culture; NaN and infinity are rejected, other
                // values are clamped below.
                if (!(double.TryParse(s.Substring(at, slash - at), System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out double first)
                      && double.TryParse(s.Substring(slash + 1, paren - slash - 1), System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out double second))
                    || double.IsNaN(first) || double.IsInfinity(first) || double.IsNaN(second) || double.IsInfinity(second)) throw new FormatException();
                at = paren + 1;
                var f = ParseDock(s, ref at, depth + 1);
                // The two children must be separated by a comma and the split closed by a bracket.
                if (at >= s.Length || s[at] != ',') throw new FormatException();
                at++;
                var t = ParseDock(s, ref at, depth + 1);
                if (at >= s.Length || s[at] != ')') throw new FormatException();
                at++;
                // Weights are clamped into MinStar..MaxStar, so "V0/5000(...)" gets 0.1 and 1000.
                return new SsDockSplit { Orientation = kind == 'V' ? Orientation.Vertical : Orientation.Horizontal, First = f, Second = t, FirstStar = Math.Min(MaxStar, Math.Max(MinStar, first)), SecondStar = Math.Min(MaxStar, Math.Max(MinStar, second)) };
            }
            throw new FormatException();
        }

        /// <summary>
        /// Enum.TryParse also accepts numeric text, so the IsDefined check rejects numbers that
        /// name no panel; names are case-sensitive.
        /// </summary>
        private static SsPanelId ParsePanel(string name) { if (!Enum.TryParse(name.Trim(), false, out SsPanelId id) || !Enum.IsDefined(typeof(SsPanelId), id)) throw new FormatException(); return id; }
        /// <summary>Rebuilds the docked panels from the dock tree.</summary>
        private void RenderDockedLayout()
        {
            // Nothing to render before the host exists or without a tree.
            if (dockHost == null || _dockRoot == null) return;
            dockHost.Children.Clear();
            // Cleared before building; BuildTabGroup sets it again only when a group shows
            // Details.
            _detailsPanelHost = null;
            _panelDots = null;
            _dropOverlays.Clear();
            // Chosen before building so BuildTabGroup knows which group gets the ⋯ button.
            _dotsGroup = FindDotsGroup(_dockRoot);
            dockHost.Children.Add(BuildDockNode(_dockRoot));
            // The standalone docked button shows only when no group received the ⋯ button.
            moreButtonDocked.Visibility = IsDocked && _panelDots == null ? Visibility.Visible : Visibility.Collapsed;
            SyncCustomizeControls();
            // When the Details pane is not showing, auto columns are sized from the window width
            // now; a showing pane re-applies through its own SizeChanged.
            if (_columnsAuto && _detailsPanelHost == null) ApplyColumns();
        }

        /// <summary>Makes the overlays hit-testable only while a drag is
        /// directing, so the panels' own controls keep their clicks.</summary>
        internal void SetDropOverlaysHitTestable(bool on) { foreach (var g in _dropOverlays) g.IsHitTestVisible = on; }


        /// <summary>
        /// Collects every tab group, first child before second.
        /// </summary>
        private static SsDockTabGroup FindDotsGroup(SsDockNode root)
        {
            var groups = new List<SsDockTabGroup>();
            Action<SsDockNode> walk = null;
            walk = n => { if (n is SsDockTabGroup g) groups.Add(g); else if (n is SsDockSplit sN) { walk(sN.First); walk(sN.Second); } };
            walk(root);
            Func<SsDockTabGroup, bool> hasHeader = g => g.Panels.Count >= 1; // single and multi groups both draw a header band
            // The first group containing Details wins; otherwise the first non-empty group.
            return groups.FirstOrDefault(g => hasHeader(g) && g.Panels.Contains(SsPanelId.Details)) ?? groups.FirstOrDefault(hasHeader);
        }

        /// <summary>The ⋯ affordance, placed by FindDotsGroup.</summary>
        private System.Windows.Controls.Button MakePanelDots()
        {
            // The docked layout's ⋯ button opens the same menu as the header's.
            var dots = new Button { Content = "⋯", Style = (Style)FindResource("Ti.GlyphButton"), VerticalAlignment = VerticalAlignment.Center, ToolTip = "Customize, configure, dock, duplicate, save" };
            dots.Click += More_Click;
            // Remembered so OpenMore and MoreButtonDockedControl can anchor to it.
            _panelDots = dots;
            return dots;
        }

        private static string PanelTitle(SsPanelId id)
        {
            switch (id)
            {
                case SsPanelId.Details: return "Details";
                case SsPanelId.News: return "News";
                case SsPanelId.Profile: return "Profile";
                // Other values fall back to the enum name.
                case SsPanelId.Related: return "Related stocks";
                default: return id.ToString();
            }
        }

        private FrameworkElement BuildPanelContent(SsPanelId id)
        {
            switch (id)
            {
                // Each render loads a new content instance from the template, so the panel
                // controls are rebuilt every time.
                case SsPanelId.Details: return (FrameworkElement)((DataTemplate)FindResource("Ti.DockedDetailsPanelContent")).LoadContent();
                case SsPanelId.News: return (FrameworkElement)((DataTemplate)FindResource("Ti.NewsPanelContent")).LoadContent();
                case SsPanelId.Profile: return (FrameworkElement)((DataTemplate)FindResource("Ti.ProfilePanelContent")).LoadContent();
                case SsPanelId.Related: return (FrameworkElement)((DataTemplate)FindResource("Ti.RelatedPanelContent")).LoadContent();
                // An unknown panel gets an empty grid.
                default: return new Grid();
            }
        }

        private FrameworkElement BuildDockNode(SsDockNode node)
        {
            // The tree holds only splits and groups, so anything not a split is cast to a group.
            if (node is SsDockSplit split) return BuildSplit(split);
            return BuildTabGroup((SsDockTabGroup)node);
        }

        private FrameworkElement BuildSplit(SsDockSplit split)
        {
            // Three tracks: first child, a 6-pixel splitter, second child.
            var grid = new Grid();
            var splitter = new GridSplitter { ResizeBehavior = GridResizeBehavior.PreviousAndNext };
            splitter.SetResourceReference(Control.BackgroundProperty, "Ti.Line");
            // Each finished drag writes the new track weights back into the tree, so a later save
            // or re-render keeps them.
            splitter.DragCompleted += (s, e) => PersistSplitterSizes(grid, split);

            if (split.Orientation == Orientation.Vertical)
            {
                // Rows for a vertical split, columns for a horizontal one; the children get the
                // saved weights as star sizes.
                grid.RowDefinitions.Add(new RowDefinition { Height = new GridLength(split.FirstStar, GridUnitType.Star) });
                grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
                grid.RowDefinitions.Add(new RowDefinition { Height = new GridLength(split.SecondStar, GridUnitType.Star) });
                splitter.Height = 6;
                splitter.HorizontalAlignment = HorizontalAlignment.Stretch;
                splitter.ResizeDirection = GridResizeDirection.Rows;
                Grid.SetRow(splitter, 1);
            }
            else
            {
                grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(split.FirstStar, GridUnitType.Star) });
                grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
                grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(split.SecondStar, GridUnitType.Star) });
                splitter.Width = 6;
                splitter.VerticalAlignment = VerticalAlignment.Stretch;
                splitter.ResizeDirection = GridResizeDirection.Columns;
                Grid.SetColumn(splitter, 1);
            }

            var first = BuildDockNode(split.First);
            var second = BuildDockNode(split.Second);
            // The children go in tracks 0 and 2, around the splitter in track 1.
            if (split.Orientation == Orientation.Vertical) { Grid.SetRow(first, 0); Grid.SetRow(second, 2); }
            else { Grid.SetColumn(first, 0); Grid.SetColumn(second, 2); }

            grid.Children.Add(first);
            grid.Children.Add(splitter);
            grid.Children.Add(second);
            return grid;
        }

        /// <summary>
        /// Reads the two outer tracks' values back into the split, raised to at least MinStar;
        /// grids of another shape are left alone.
        /// </summary>
        private static void PersistSplitterSizes(Grid grid, SsDockSplit split)
        {
            if (split.Orientation == Orientation.Vertical && grid.RowDefinitions.Count == 3)
            {
                split.FirstStar = Math.Max(MinStar, grid.RowDefinitions[0].Height.Value);
                split.SecondStar = Math.Max(MinStar, grid.RowDefinitions[2].Height.Value);
            }
            else if (split.Orientation == Orientation.Horizontal && grid.ColumnDefinitions.Count == 3)
            {
                split.FirstStar = Math.Max(MinStar, grid.ColumnDefinitions[0].Width.Value);
                split.SecondStar = Math.Max(MinStar, grid.ColumnDefinitions[2].Width.Value);
            }
        }

        /// <summary>
        /// Builds one group: a header band, its active panel's content, a drop highlight and a drop
        /// overlay stacked over the content.
        /// </summary>
        private FrameworkElement BuildTabGroup(SsDockTabGroup group)
        {
            var stack = new DockPanel();
            // Two or more panels get a tab strip; a single panel gets a title strip.
            bool hasHeader = group.Panels.Count > 1;
            bool mergedStrip = group.Panels.Count == 1;

            if (hasHeader)
            {
                var navPanel = new StackPanel { Orientation = Orientation.Horizontal };
                // A group name per tab group, so the radio buttons of different groups do not
                // uncheck each other.
                string groupName = "dock_" + group.GetHashCode();
                foreach (var p in group.Panels)
                {
                    var rb = new RadioButton
                    {
                        Content = PanelTitle(p),
                        GroupName = groupName,
                        IsChecked = p == group.Active,
                        Style = (Style)FindResource("Ti.NavButton"),
                        Tag = new Tuple<SsDockTabGroup, SsPanelId>(group, p),
                        Cursor = Cursors.Hand
                    };
                    rb.Checked += DockTab_Checked;
                    // Pressing a tab may start a drag into another group.
                    rb.PreviewMouseLeftButtonDown += DockTabHeader_MouseDown;
                    navPanel.Children.Add(rb);
                }
                var tabHeader = new DockPanel { Margin = new Thickness(8, 6, 8, 0), LastChildFill = false };
                // Only the chosen group carries the ⋯ button, at the right of its tab strip.
                if (group == _dotsGroup)
                {
                    var dots = MakePanelDots();
                    DockPanel.SetDock(dots, Dock.Right);
                    tabHeader.Children.Add(dots);
                }
                tabHeader.Children.Add(navPanel);
                DockPanel.SetDock(tabHeader, Dock.Top);
                stack.Children.Add(tabHeader);
                
                var tabBorder = new Border { BorderThickness = new Thickness(0, 0, 0, 1) };
                tabBorder.SetResourceReference(Border.BorderBrushProperty, "Ti.Line");
                DockPanel.SetDock(tabBorder, Dock.Top);
                stack.Children.Add(tabBorder);
            }
            else if (mergedStrip)
            {
                var strip = new Border
                {
                    BorderThickness = new Thickness(0, 0, 0, 1),
                    Padding = new Thickness(12, 8, 12, 8),
                    Cursor = Cursors.Hand,
                    Tag = new Tuple<SsDockTabGroup, SsPanelId>(group, group.Panels[0])
                };
                strip.SetResourceReference(Border.BackgroundProperty, "Ti.Panel");
                strip.SetResourceReference(Border.BorderBrushProperty, "Ti.Line");
                var title = new TextBlock { Text = PanelTitle(group.Panels[0]), Style = (Style)FindResource("Ti.PanelTitle"), VerticalAlignment = VerticalAlignment.Center };
                if (group == _dotsGroup)
                {
                    // The ⋯ rides the title row: the one title line this
                    // group already has, no extra band.
                    var row = new DockPanel { LastChildFill = true };
                    var dots = MakePanelDots();
                    // Negative margins let the button extend into the strip's padding, so it takes
                    // no extra height.
                    dots.Margin = new Thickness(0, -6, -6, -6);
                    DockPanel.SetDock(dots, Dock.Right);
                    row.Children.Add(dots);
                    row.Children.Add(title);
                    strip.Child = row;
                }
                else
                {
                    strip.Child = title;
                }
                strip.PreviewMouseLeftButtonDown += DockTabHeader_MouseDown;
                DockPanel.SetDock(strip, Dock.Top);
                stack.Children.Add(strip);
            }

            // Only the active panel's content is built; switching tabs re-renders the tree.
            var content = BuildPanelContent(group.Active);

            // Shown over the half where a dragged panel would land; never takes hits.
            var highlight = new Border { BorderThickness = new Thickness(2), Opacity = 0.7, Visibility = Visibility.Collapsed, IsHitTestVisible = false };
            highlight.SetResourceReference(Border.BackgroundProperty, "Ti.Soft");
            highlight.SetResourceReference(Border.BorderBrushProperty, "Ti.Accent");
            
            // A transparent background makes the overlay hit-testable when enabled; it starts
            // disabled so clicks reach the content.
            var dropOverlay = new Grid { Background = System.Windows.Media.Brushes.Transparent, AllowDrop = true, IsHitTestVisible = false };
            _dropOverlays.Add(dropOverlay);
            // Each overlay carries its group, highlight and the zone last hovered.
            var zoneState = new DropZoneState { Group = group, Highlight = highlight };
            dropOverlay.Tag = zoneState;
            dropOverlay.DragEnter += DockZone_DragOver;
            dropOverlay.DragOver += DockZone_DragOver;
            dropOverlay.DragLeave += DockZone_DragLeave;
            dropOverlay.Drop += DockZone_Drop;

            var overlayContainer = new Grid();
            // Keep a Details-pane reference so Columns=Auto follows the pane
            // width.
            if (group.Active == SsPanelId.Details)
            {
                _detailsPanelHost = overlayContainer;
                // The sender is compared with the current host, so a container from an earlier
                // render no longer resizes the columns.
                overlayContainer.SizeChanged += (s, e) => { if (_columnsAuto && e.WidthChanged && s == _detailsPanelHost) ApplyColumns(); };
            }
            overlayContainer.Children.Add(content);
            overlayContainer.Children.Add(highlight);
            // Content, then highlight, then overlay, so the overlay lies on top.
            overlayContainer.Children.Add(dropOverlay);
            stack.Children.Add(overlayContainer);

            return stack;
        }

        private void DockTab_Checked(object sender, RoutedEventArgs e)
        {
            // Every tab's Tag holds its group and panel.
            var args = (Tuple<SsDockTabGroup, SsPanelId>)((FrameworkElement)sender).Tag;
            if (args.Item1.Active == args.Item2) return;
            // Activating a tab changes the tree and redraws everything.
            args.Item1.Active = args.Item2;
            RenderDockedLayout();
        }

        /// <summary>
        /// Where the press began and whether a drag is underway, shared by the header handlers.
        /// </summary>
        private Point _dockDragStart;
        private bool _dockDragging;

        /// <summary>
        /// Move and release handlers are attached per press and removed on release or after a drag.
        /// </summary>
        private void DockTabHeader_MouseDown(object sender, MouseButtonEventArgs e)
        {
            _dockDragStart = e.GetPosition(null);
            _dockDragging = false;
            var source = (FrameworkElement)sender;
            source.PreviewMouseMove += DockTabHeader_MouseMove;
            source.PreviewMouseLeftButtonUp += DockTabHeader_MouseUp;
        }

        private void DockTabHeader_MouseMove(object sender, MouseEventArgs e)
        {
            if (e.LeftButton != MouseButtonState.Pressed || _dockDragging) return;
            Point curr = e.GetPosition(null);
            // A drag starts only after the pointer moves 5 pixels on either axis.
            if (Math.Abs(curr.X - _dockDragStart.X) < 5 && Math.Abs(curr.Y - _dockDragStart.Y) < 5) return;
            
            _dockDragging = true;
            var source = (FrameworkElement)sender;
            SsPanelId panelId;
            // A dock tab or strip carries its group and panel; a Tag holding only a panel id comes
            // from a tabbed-layout tab and switches to docked mode first.
            if (source.Tag is Tuple<SsDockTabGroup, SsPanelId> groupTag) panelId = groupTag.Item2;
            else if (source.Tag is SsPanelId sp) { panelId = sp; EnterDockedFromTabbed(panelId); }
            else return;

            var data = new DataObject(typeof(SsPanelId), panelId);
            // DoDragDrop blocks until the drop, so the overlays are hit-testable exactly for the
            // drag and turned off again even if it throws.
            SetDropOverlaysHitTestable(true);
            try { DragDrop.DoDragDrop(source, data, DragDropEffects.Move); }
            finally { SetDropOverlaysHitTestable(false); }
            // Handlers are detached here because the release happens inside DoDragDrop.
            source.PreviewMouseMove -= DockTabHeader_MouseMove;
            source.PreviewMouseLeftButtonUp -= DockTabHeader_MouseUp;
            _dockDragging = false;
        }

        private void DockTabHeader_MouseUp(object sender, MouseButtonEventArgs e)
        {
            var source = (FrameworkElement)sender;
            source.PreviewMouseMove -= DockTabHeader_MouseMove;
            source.PreviewMouseLeftButtonUp -= DockTabHeader_MouseUp;
        }

        /// <summary>
        /// All four panels in one group with the dragged one active, then docked mode, so the drag
        /// has drop overlays to land on.
        /// </summary>
        private void EnterDockedFromTabbed(SsPanelId active)
        {
            _dockRoot = new SsDockTabGroup { Active = active };
            ((SsDockTabGroup)_dockRoot).Panels.Add(SsPanelId.Details);
            ((SsDockTabGroup)_dockRoot).Panels.Add(SsPanelId.News);
            ((SsDockTabGroup)_dockRoot).Panels.Add(SsPanelId.Profile);
            ((SsDockTabGroup)_dockRoot).Panels.Add(SsPanelId.Related);
            LayoutMode = SingleStockLayoutMode.Docked;
        }

        /// <summary>Five-zone hit test: a quarter band each side, the rest
        /// is "center".</summary>
        private static string DockHitZone(Point p, double w, double h)
        {
            // Top and bottom bands are tested first, so corners count as top or bottom; for a 400
            // by 200 overlay, a point at (50, 100) is neither above 50 nor below 150 and lies left
            // of 100, so it is "left".
            if (p.Y < h * 0.25) return "top";
            if (p.Y > h * 0.75) return "bottom";
            if (p.X < w * 0.25) return "left";
            if (p.X > w * 0.75) return "right";
            return "center";
        }

        private void DockZone_DragOver(object sender, DragEventArgs e)
        {
            var overlay = (Grid)sender;
            var zoneState = (DropZoneState)overlay.Tag;
            double w = overlay.ActualWidth, h = overlay.ActualHeight;
            // A zero-size overlay or foreign data refuses the drop.
            if (w <= 0 || h <= 0 || !e.Data.GetDataPresent(typeof(SsPanelId)))
            {
                e.Effects = DragDropEffects.None;
                e.Handled = true;
                return;
            }
            var p = e.GetPosition(overlay);
            string zone = DockHitZone(p, w, h);
            zoneState.CurrentZone = zone;
            zoneState.Highlight.Visibility = Visibility.Visible;
            zoneState.Highlight.HorizontalAlignment = HorizontalAlignment.Stretch;
            zoneState.Highlight.VerticalAlignment = VerticalAlignment.Stretch;
            // Reset to full size, then reduced to the hovered half.
            zoneState.Highlight.Width = double.NaN;
            zoneState.Highlight.Height = double.NaN;
            switch (zone)
            {
                // The highlight covers the half where the new group would go; the centre zone
                // highlights the whole group.
                case "top": zoneState.Highlight.VerticalAlignment = VerticalAlignment.Top; zoneState.Highlight.Height = h / 2; break;
                case "bottom": zoneState.Highlight.VerticalAlignment = VerticalAlignment.Bottom; zoneState.Highlight.Height = h / 2; break;
                case "left": zoneState.Highlight.HorizontalAlignment = HorizontalAlignment.Left; zoneState.Highlight.Width = w / 2; break;
                case "right": zoneState.Highlight.HorizontalAlignment = HorizontalAlignment.Right; zoneState.Highlight.Width = w / 2; break;
            }
            e.Effects = DragDropEffects.Move;
            e.Handled = true;
        }

        private void DockZone_DragLeave(object sender, DragEventArgs e)
        {
            var overlay = (Grid)sender;
            var zoneState = (DropZoneState)overlay.Tag;
            // The zone is forgotten so a drop without a fresh DragOver joins the centre.
            zoneState.Highlight.Visibility = Visibility.Collapsed;
            zoneState.CurrentZone = null;
        }

        private void DockZone_Drop(object sender, DragEventArgs e)
        {
            var overlay = (Grid)sender;
            var zoneState = (DropZoneState)overlay.Tag;
            zoneState.Highlight.Visibility = Visibility.Collapsed;
            if (!e.Data.GetDataPresent(typeof(SsPanelId))) return;

            var draggedPanel = (SsPanelId)e.Data.GetData(typeof(SsPanelId));
            // No remembered zone is taken as the centre.
            CommitDock(draggedPanel, zoneState.Group, zoneState.CurrentZone ?? "center");
            zoneState.CurrentZone = null;
        }

        private void CommitDock(SsPanelId dragged, SsDockTabGroup targetGroup, string zone)
        {
            // Dragging a group's only panel onto that same group changes nothing.
            if (targetGroup.Panels.Count == 1 && targetGroup.Panels[0] == dragged) return;

            // The panel is taken out of the tree first; a source group left empty is collapsed
            // into its sibling.
            RemovePanel(ref _dockRoot, dragged);

            if (zone == "center")
            {
                // The centre joins the target group's tabs and activates the panel.
                if (!targetGroup.Panels.Contains(dragged)) targetGroup.Panels.Add(dragged);
                targetGroup.Active = dragged;
            }
            else
            {
                var newGroup = new SsDockTabGroup { Active = dragged };
                newGroup.Panels.Add(dragged);

                // Top and bottom make a vertical split, left and right a horizontal one; top and
                // left put the new group first, and both halves get equal weight.
                var split = new SsDockSplit
                {
                    Orientation = (zone == "top" || zone == "bottom") ? Orientation.Vertical : Orientation.Horizontal,
                    First = (zone == "top" || zone == "left") ? (SsDockNode)newGroup : targetGroup,
                    Second = (zone == "top" || zone == "left") ? targetGroup : (SsDockNode)newGroup,
                    FirstStar = 1.0,
                    SecondStar = 1.0
                };
                // When the target group is no longer found in the tree, nothing is re-rendered.
                if (!ReplaceInTree(ref _dockRoot, targetGroup, split)) return;
            }

            RenderDockedLayout();
        }

        /// <summary>
        /// Removes a panel wherever it sits; returns whether it was found.
        /// </summary>
        private static bool RemovePanel(ref SsDockNode node, SsPanelId panel)
        {
            if (node is SsDockTabGroup g)
            {
                if (!g.Panels.Remove(panel)) return false;
                // A removed active panel hands activity to the group's first remaining panel.
                if (g.Active == panel && g.Panels.Count > 0) g.Active = g.Panels[0];
                return true;
            }
            var s = (SsDockSplit)node;
            // After removing from a child, a split whose child group became empty is replaced by
            // its other child.
            if (RemovePanel(ref s.First, panel)) { CollapseIfEmpty(ref node, s); return true; }
            if (RemovePanel(ref s.Second, panel)) { CollapseIfEmpty(ref node, s); return true; }
            return false;
        }

        private static void CollapseIfEmpty(ref SsDockNode node, SsDockSplit split)
        {
            // Only direct children are checked; the empty group's sibling takes the split's place.
            if (split.First is SsDockTabGroup gF && gF.Panels.Count == 0) { node = split.Second; return; }
            if (split.Second is SsDockTabGroup gS && gS.Panels.Count == 0) { node = split.First; return; }
        }

        private static bool ReplaceInTree(ref SsDockNode node, SsDockNode find, SsDockNode replacement)
        {
            // Compared by reference, replacing the first occurrence; false when not found.
            if (node == find) { node = replacement; return true; }
            if (node is SsDockSplit s)
            {
                if (ReplaceInTree(ref s.First, find, replacement)) return true;
                if (ReplaceInTree(ref s.Second, find, replacement)) return true;
            }
            return false;
        }

        private void cboSymbol_KeyDown(object sender, KeyEventArgs e)
        {
            // Enter commits whatever is typed in that combo.
            if (e.Key == Key.Return || e.Key == Key.Enter)
            {
                CommitSymbol((sender as System.Windows.Controls.ComboBox)?.Text);
                e.Handled = true;
            }
        }

        private void cboSymbol_GotFocus(object sender, KeyboardFocusChangedEventArgs e)
        {
            // The whole typed text is selected when the field is entered,
            // so typing replaces it rather than appending.
            var cb = sender as System.Windows.Controls.ComboBox;
            (cb?.Template.FindName("PART_EditableTextBox", cb) as System.Windows.Controls.TextBox)?.SelectAll();
        }

        private void cboSymbol_SelectionChanged(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
        {
            // A dropdown click commits the picked symbol, the same as
            // typing it and pressing Enter; only a real (open) pick counts.
            var cb = sender as System.Windows.Controls.ComboBox;
            // Selection changes made by code while the dropdown is closed do not commit.
            if (cb == null || !cb.IsDropDownOpen || e.AddedItems.Count != 1) return;
            var picked = e.AddedItems[0] as string;
            if (!string.IsNullOrEmpty(picked)) CommitSymbol(picked);
        }

        /// <summary>Type-to-search: a typed letter, digit or symbol
        /// character focuses the header's symbol field with the character
        /// already in it; committing happens on Enter exactly as for the
        /// header field.</summary>
        private void Root_PreviewTextInput(object sender, TextCompositionEventArgs e)
        {
            // Already handled text or empty input is ignored.
            if (e.Handled || string.IsNullOrEmpty(e.Text)) return;
            char ch = e.Text[0]; // TextInput arrives one character at a time
            // Letters, digits and . - ^ / = start a symbol search; everything else passes through.
            if (!char.IsLetterOrDigit(ch) && ch != '.' && ch != '-' && ch != '^' && ch != '/' && ch != '=') return;
            // Not while the drawer, the dock picker, the link overlay or the menu is up.
            if (customizer.Visibility == Visibility.Visible || dockLayer.Visibility == Visibility.Visible
                || linkOverlay.Visibility == Visibility.Visible || morePopup.IsOpen) return;
            // A control that already handles text keeps the keystroke.
            for (DependencyObject d = Keyboard.FocusedElement as DependencyObject; d != null; d = Parent(d))
                if (d is System.Windows.Controls.Primitives.TextBoxBase || d is System.Windows.Controls.ComboBox || d is System.Windows.Controls.DataGrid) return;
            // The first visible, enabled symbol combo, so the active layout's header receives the
            // text.
            var cb = _symbolCombos.FirstOrDefault(c => c.IsVisible && c.IsEnabled);
            if (cb == null) return; // no visible symbol field in the active layout
            var tb = cb.Template.FindName("PART_EditableTextBox", cb) as System.Windows.Controls.TextBox;
            if (tb == null) return;
            cb.Focus();
            tb.Focus();
            // The text box gets just the typed character, upper-cased, with the caret after it.
            tb.Text = e.Text.ToUpperInvariant();
            tb.CaretIndex = tb.Text.Length;
            e.Handled = true;
        }

        private void CommitSymbol(string text)
        {
            string s = (text ?? "").Trim().ToUpperInvariant();
            // Empty text or the symbol already shown does nothing.
            if (s == "" || s == _symbol) return;
            _symbol = s;
            SyncSymbolCombos(s);
            StartMainRequest();
            // Unlike SetSymbol, committing from the header keeps any surfed-from label and tells
            // the host through SymbolCommitted.
            SymbolCommitted?.Invoke(s);
        }

        public event Action<string> SymbolCommitted;

        // ---------------------------------------------------------------
        //  Actions, the "···" menu, pickers, news items and website links.
        // ---------------------------------------------------------------

        /// <summary>Raised when a menu or drawer action needs host support
        /// (dock picker, pop-out, theme colors, window name).</summary>
        public event Action<string> ActionRequested;

        /// <summary>
        /// Bound to the menu's checkbox; the host sets it through SetMoreState.
        /// </summary>
        private bool _moreOutsideMarketHours;
        /// <summary>The "···" menu's market-hours checkbox.</summary>
        public bool MoreOutsideMarketHours { get => _moreOutsideMarketHours; private set => Set(ref _moreOutsideMarketHours, value); }

        private bool _morePinned;
        /// <summary>The "···" menu's pin checkbox.</summary>
        public bool MorePinned { get => _morePinned; private set => Set(ref _morePinned, value); }

        /// <summary>Raised just before the "···" menu opens so the host
        /// syncs its persisted flags into the two properties above.</summary>
        public event Action MoreOpening;

        /// <summary>Sets the "···" menu's two checkboxes.</summary>
        public void SetMoreState(bool outsideMarketHours, bool pinned)
        {
            // Raises change notification for each box whose value changes.
            MoreOutsideMarketHours = outsideMarketHours;
            MorePinned = pinned;
        }

        /// <summary>The tabbed layout's "···" anchor, for hosts that show
        /// the menu outside this control.</summary>
        public System.Windows.Controls.Button MoreButtonControl => moreButton;
        /// <summary>The docked layout's "···" anchor.</summary>
        public System.Windows.Controls.Button MoreButtonDockedControl => _panelDots ?? moreButtonDocked;
        /// <summary>The "···" menu itself, for the shared
        /// window-menu extension to add provider sections to.</summary>
        public System.Windows.Controls.Primitives.Popup MorePopupControl => morePopup;

        /// <summary>Raised when a dock picker row is chosen.</summary>
        public event Action<DockMenuItem> DockChosen;
        /// <summary>Raised when a link channel is picked in the overlay.</summary>
        public event Action<LinkChannelChoice> LinkChosen;
        /// <summary>Raised when the overlay's manage command is used.</summary>
        public event Action LinkManageRequested;

        private void WireActions()
        {
            // Each toast hides itself when the timer first ticks.
            _toastTimer.Tick += (s, e) => { _toastTimer.Stop(); toastBorder.Visibility = Visibility.Collapsed; };
            SizeChanged += (s, e) =>
            {
                // Auto columns follow width changes.
                if (_columnsAuto && e.WidthChanged) ApplyColumns();
                // Narrow mode and the nav strip's compaction are both decided by the new width.
                if (e.WidthChanged) { SetNarrow(e.NewSize.Width < NarrowWidth); FitTabs(e.NewSize.Width); }
            };
        }

        private void FitTabs(double width)
        {
            // Below 360 pixels the nav buttons get tighter padding and "Related stocks" becomes
            // "Related".
            bool compact = width < TabsCompactWidth;
            var padding = compact ? new Thickness(5, 7, 5, 7) : new Thickness(12, 7, 12, 7);
            // Pads every radio button beside navDetails in its panel.
            if (navDetails != null && navDetails.Parent is Panel panel)
                foreach (UIElement child in panel.Children) if (child is RadioButton rb) rb.Padding = padding;
            if (navRelated != null) navRelated.Content = compact ? "Related" : "Related stocks";
        }

        private void More_Click(object sender, RoutedEventArgs e) => OpenMore(false);

        private void OpenMore(bool atPointer)
        {
            // Lets the host update the menu's checkboxes before they are shown.
            MoreOpening?.Invoke();
            if (atPointer)
            {
                // A right-click opens the menu at the pointer.
                morePopup.PlacementTarget = this;
                morePopup.Placement = System.Windows.Controls.Primitives.PlacementMode.MousePoint;
            }
            else
            {
                // The header button when visible, else the docked ⋯, else the standalone docked
                // button.
                var anchor = moreButton.IsVisible ? moreButton : _panelDots != null && _panelDots.IsVisible ? _panelDots : moreButtonDocked;
                // A header or panel-strip anchor drops the menu below it; the standalone docked
                // button opens it above.
                bool strip = anchor != moreButtonDocked;
                morePopup.PlacementTarget = anchor;
                morePopup.Placement = System.Windows.Controls.Primitives.PlacementMode.Custom;
                // Right edges line up: a 30-pixel anchor and a 200-pixel menu give an x offset of
                // -170.
                morePopup.CustomPopupPlacementCallback = (popupSize, targetSize, offset) => new[]
                {
                    new System.Windows.Controls.Primitives.CustomPopupPlacement(new Point(targetSize.Width - popupSize.Width, strip ? targetSize.Height : -popupSize.Height), System.Windows.Controls.Primitives.PopupPrimaryAxis.None)
                };
            }
            morePopup.IsOpen = true;
        }

        private void MoreAction_Click(object sender, RoutedEventArgs e)
        {
            // The menu closes before any action runs.
            morePopup.IsOpen = false;
            var action = (sender as FrameworkElement)?.Tag as string;
            if (action == "customize")
            {
                // Customize opens the drawer when it is closed or floating; an open inline drawer
                // is left as is.
                if (!CustomizeOpen || _customizeCard != null && _customizeCard.IsFloating) Customize_Click(sender, e);
                return;
            }
            // Any other tagged action goes to the host.
            if (action != null) ActionRequested?.Invoke(action);
        }

        private void Root_MouseRightButtonUp(object sender, MouseButtonEventArgs e)
        {
            // Grids, text fields, combos and the drawer keep their own right-click; the walk stops
            // at this control.
            for (DependencyObject d = e.OriginalSource as DependencyObject; d != null; d = Parent(d))
            {
                if (d is System.Windows.Controls.DataGrid || d is System.Windows.Controls.Primitives.TextBoxBase || d is System.Windows.Controls.ComboBox || d == customizer) return;
                if (d == this) break;
            }
            // Handled so no other context menu appears.
            e.Handled = true;
            OpenMore(true);
        }

        private static DependencyObject Parent(DependencyObject node)
        {
            // Content elements are not visuals, so they only have logical parents.
            if (!(node is System.Windows.Media.Visual)) return LogicalTreeHelper.GetParent(node);
            // The visual parent first, then the logical one for elements whose visual parent is
            // missing.
            return System.Windows.Media.VisualTreeHelper.GetParent(node) ?? LogicalTreeHelper.GetParent(node);
        }

        public void ShowLinkPicker(string status, IReadOnlyList<LinkChannelChoice> items) => linkOverlay.Show(status, items);
        public void HideLinkPicker() => linkOverlay.Close();
        public bool LinkPickerIsUp => linkOverlay.Visibility == Visibility.Visible;
        public IReadOnlyList<System.Windows.Controls.Button> LinkPickerRows => linkOverlay.Rows;
        private void LinkOverlay_Chosen(LinkChannelChoice choice) => LinkChosen?.Invoke(choice);
        private void LinkOverlay_ManageRequested() => LinkManageRequested?.Invoke();

        /// <summary>Shows the dock picker: the rows grouped under a "MOVE"
        /// or "COPY" heading.</summary>
        public void ShowDockPicker(string status, IReadOnlyList<DockMenuItem> items)
        {
            dockStatus.Text = status ?? "";
            dockChoices.Children.Clear();
            // The heading changes whenever an item's group differs from the one before it.
            DockGroup? lastGroup = null;
            foreach (var item in items)
            {
                if (lastGroup != item.Group)
                {
                    // The default group is labelled MOVE, every other group COPY; headings after
                    // the first get 12 pixels above.
                    dockChoices.Children.Add(new TextBlock { Text = item.Group == default(DockGroup) ? "MOVE THIS WINDOW" : "COPY THIS WINDOW", Style = (Style)FindResource("Ti.SectionLabel"), Margin = new Thickness(0, lastGroup.HasValue ? 12 : 0, 0, 6) });
                    lastGroup = item.Group;
                }
                var chosen = item;
                var row = new Button { Style = (Style)FindResource("Ti.MenuRow"), Content = new TextBlock { Text = item.Label, Style = (Style)FindResource("Ti.Body") } };
                // A row closes the picker before telling the host.
                row.Click += (s, e) => { CloseDockPicker(); DockChosen?.Invoke(chosen); };
                dockChoices.Children.Add(row);
            }
            dockLayer.Visibility = Visibility.Visible;
        }

        public void CloseDockPicker() => dockLayer.Visibility = Visibility.Collapsed;
        public bool DockPickerIsUp => dockLayer.Visibility == Visibility.Visible;
        private void DockClose_Click(object sender, RoutedEventArgs e) => CloseDockPicker();
        private void DockScrim_MouseDown(object sender, MouseButtonEventArgs e) => CloseDockPicker();

        /// <summary>Shows a short message for four seconds.</summary>
        public void ShowToast(string text)
        {
            toastText.Text = text ?? "";
            // Empty or null text hides the toast and starts no timer.
            toastBorder.Visibility = string.IsNullOrEmpty(text) ? Visibility.Collapsed : Visibility.Visible;
            _toastTimer.Stop();
            if (!string.IsNullOrEmpty(text)) _toastTimer.Start();
        }
        public string ToastTextNow => toastBorder.Visibility != Visibility.Visible ? "" : toastText.Text;

        // Idea Surfing: which window this one's symbol was taken from, and
        // the "from" label; empty outside a surf.
        private string _surfedFrom = "";
        public string SurfedFrom
        {
            get => _surfedFrom;
            private set { if (Set(ref _surfedFrom, value ?? "")) { Raise("SurfedFromText"); Raise("SurfedFromTip"); } }
        }
        /// <summary>
        /// Empty outside a surf, otherwise "from " and the source window.
        /// </summary>
        public string SurfedFromText => _surfedFrom.Length > 0 ? "from " + _surfedFrom : "";
        public string SurfedFromTip => _surfedFrom.Length > 0 ? "Idea Surfing: from " + _surfedFrom : "";
        /// <summary>
        /// The source is trimmed; null becomes empty.
        /// </summary>
        public void ShowSurfedFrom(string sourceWindow) => SurfedFrom = (sourceWindow ?? "").Trim();
        public void ClearSurfedFrom() => SurfedFrom = "";
        /// <summary>The "pop out related stocks" action: carries the
        /// current related-stocks config for the host to open standalone.</summary>
        public event Action<string> PopOutRelatedRequested;

        /// <summary>Raised with the new window name after each snapshot;
        /// the host sets it as the host window's Title.</summary>
        public event Action<string> WindowNameChanged;

        /// <summary>Raised when the link-channel indicator is clicked
        /// (the host opens its picker).</summary>
        public event EventHandler LinkIndicatorClicked;

        /// <summary>The symbol's profile: summary, country flag and
        /// website.</summary>
        private void ProfileMgr_ProfileReceived(CompanyProfileInfo info)
        {
            // Profiles for any other symbol are ignored, so an answer arriving after the symbol
            // changed is dropped.
            if (info == null || !string.Equals(info.Symbol, _symbol, StringComparison.OrdinalIgnoreCase)) return;
            Dispatcher.BeginInvoke((Action)(() =>
            {
                // A blank summary shows a fixed placeholder.
                ProfileSummary = string.IsNullOrWhiteSpace(info.Summary) ? "No business summary available." : info.Summary;
                LoadFlag(info.Country);
                SetWebsite(info.Website);
            }));
        }

        private void LoadFlag(string country)
        {
            country = (country ?? "").Trim();
            // The same country as last time, including empty, does nothing.
            if (country == _flagLoadedFor) return;
            _flagLoadedFor = country;
            if (country == "") { FlagImage = null; FlagTooltip = null; return; }
            try
            {
                // Spaces become hyphens: a country named "New Zealand" is looked for as
                // flags\New-Zealand.png under the application's base folder.
                string fileName = country.Replace(' ', '-') + ".png";
                string flagPath = System.IO.Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "flags", fileName);
                // No file for the country means no flag and no tooltip.
                if (!System.IO.File.Exists(flagPath)) { FlagImage = null; FlagTooltip = null; return; }
                var img = new System.Windows.Media.Imaging.BitmapImage();
                img.BeginInit();
                img.CacheOption = System.Windows.Media.Imaging.BitmapCacheOption.OnLoad;
                img.UriSource = new Uri(flagPath, UriKind.Absolute);
                // Loaded at once and frozen.
                img.EndInit(); img.Freeze();
                FlagImage = img;
                FlagTooltip = country;
            }
            catch { FlagImage = null; FlagTooltip = null; }
        }

        /// <summary>Symbol-specific news from the news manager; when it has
        /// nothing for the symbol, the Google fallback runs once.</summary>
        private void NewsMgr_NewsReceived(NewsManager.NewsItemsResponseModel resp)
        {
            Dispatcher.BeginInvoke((Action)(() =>
            {
                // A null reply counts as an empty list.
                var items = (resp?.Items ?? new List<NewsManager.NewsItem>())
                    .Where(i => string.IsNullOrEmpty(i.Symbol) || string.Equals(i.Symbol, _symbol, StringComparison.OrdinalIgnoreCase)).ToList();
                // Any item ends the fallback chance for this request.
                if (items.Count > 0) { _newsFallbackPending = false; PopulateNews(items); return; }
                // Only the first empty reply after a request starts the fallback; later empty
                // replies only clear the list.
                if (_newsFallbackPending) { _newsFallbackPending = false; News.Clear(); RequestGoogleNewsFallback(); }
                else News.Clear(); // the symbol genuinely has none
            }));
        }

        /// <summary>When the data server has nothing for the symbol, the
        /// Google fallback runs once (name sanitized, exchange mapped,
        /// forPrimarySymbol = the symbol).</summary>
        private void RequestGoogleNewsFallback()
        {
            // No fallback without the news source or a symbol.
            if (_googleNews == null || string.IsNullOrWhiteSpace(_symbol)) return;
            try
            {
                string company = SanitizeCompanyNameForSearch(_newsCompany);
                // A name that sanitizes to nothing searches by the symbol.
                if (string.IsNullOrWhiteSpace(company)) company = _symbol;
                // The exchange is mapped, and the symbol is passed as the one the results belong
                // to.
                _googleNews.GetNewsAsync(company, GoogleExchangeFor(_newsExchRaw), _symbol);
            }
            catch { }
        }

        private void GoogleNews_NewsReceived(NewsManager.NewsItemsResponseModel resp)
        {
            Dispatcher.BeginInvoke((Action)(() =>
            {
                // Unlike the primary source, only items marked with the current symbol are kept.
                var items = (resp?.Items ?? new List<NewsManager.NewsItem>())
                    .Where(i => string.Equals(i.Symbol, _symbol, StringComparison.OrdinalIgnoreCase)).ToList();
                // An empty fallback reply leaves the list as it is.
                if (items.Count > 0) PopulateNews(items);
            }));
        }

        private void PopulateNews(IEnumerable<NewsManager.NewsItem> items)
        {
            News.Clear();
            // Newest first, at most 30.
            foreach (var it in items.OrderByDescending(i => i.PubDate).Take(30))
            {
                // Today's items show a time, older ones a date, undated ones nothing.
                string when = it.PubDate != default(DateTime)
                    ? (it.PubDate.Date == DateTime.Today ? it.PubDate.ToString("h:mm tt") : it.PubDate.ToString("MMM d, yyyy"))
                    : "";
                News.Add(new SsNews
                {
                    Meta = string.Join("  ·  ", new[] { it.NewsSource, when }.Where(s => !string.IsNullOrEmpty(s))),
                    Title = it.Title ?? "",
                    Link = it.Link ?? ""
                });
            }
        }

        /// <summary>Drops commas and periods, upper-cases, then keeps
        /// everything through the first corporate suffix (INC, LTD, CO,
        /// CORP, LLC, LLP, LP, PLC, SA).</summary>
        private static string SanitizeCompanyNameForSearch(string companyName)
        {
            if (string.IsNullOrWhiteSpace(companyName)) return "";
            // For example "Acme Widgets, Inc. Common" becomes "ACME WIDGETS INC COMMON" here and
            // "ACME WIDGETS INC" after the loop.
            string cleaned = companyName.Replace(",", "").Replace(".", "");
            string[] words = cleaned.ToUpperInvariant().Split(' ');
            string result = "";
            foreach (var w in words)
            {
                // Words before the first suffix are kept with a trailing space; the suffix is kept
                // and ends the name; a name without a suffix keeps every word.
                if (w != "INC" && w != "LTD" && w != "CO" && w != "CORP" && w != "LLC" && w != "LLP" && w != "LP" && w != "PLC" && w != "SA")
                { result += w + " "; continue; }
                result += w;
                break;
            }
            return result.Trim();
        }

        /// <summary>Exchange mapper for the Google fallback.</summary>
        private static GoogleNews.Exchange GoogleExchangeFor(string exch)
        {
            switch ((exch ?? "").ToUpperInvariant())
            {
                // Unknown or empty codes map to NONE.
                case "ARCA": case "NYSE": return GoogleNews.Exchange.NYSE;
                case "NASD": return GoogleNews.Exchange.NASDAQ;
                case "PINK": case "OTC": return GoogleNews.Exchange.OTC;
                default: return GoogleNews.Exchange.NONE;
            }
        }

        private void NewsItem_Click(object sender, RoutedEventArgs e) => OpenWebLink((sender as Button)?.Tag as string);

        /// <summary>An http(s) address for a link, a bare host getting
        /// http://; anything else (other schemes, paths) is refused.</summary>
        public static Uri WebLinkFor(string link)
        {
            // Blank links give null.
            if (string.IsNullOrWhiteSpace(link)) return null;
            link = link.Trim();
            if (Uri.TryCreate(link, UriKind.Absolute, out Uri uri))
                return uri.Scheme == Uri.UriSchemeHttp || uri.Scheme == Uri.UriSchemeHttps ? uri : null;
            // Text with a colon, or starting with a slash or backslash, is refused rather than
            // given a scheme.
            if (link.IndexOf(':') >= 0 || link.StartsWith("\\") || link.StartsWith("/")) return null;
            return Uri.TryCreate("http://" + link, UriKind.Absolute, out uri) ? uri : null;
        }

        private static void OpenWebLink(string link)
        {
            var uri = WebLinkFor(link);
            if (uri == null) return;
            // The address is handed to the shell to open; failures are ignored.
            try { System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(uri.AbsoluteUri) { UseShellExecute = true }); } catch { }
        }

        private void SetWebsite(string url)
        {
            // A blank website clears both the link and its text.
            if (string.IsNullOrWhiteSpace(url)) { CompanyWebsiteUrl = ""; CompanyWebsiteText = ""; return; }
            CompanyWebsiteUrl = url;
            string text = System.Text.RegularExpressions.Regex.Replace(url.Trim(), @"^https?://(www\.)?", "", System.Text.RegularExpressions.RegexOptions.IgnoreCase);
            CompanyWebsiteText = text.TrimEnd('/');
        }

        private void Website_Click(object sender, RoutedEventArgs e) => OpenWebLink(CompanyWebsiteUrl);
        private void ToggleClassifications_Click(object sender, RoutedEventArgs e) => ShowAllClassifications = !ShowAllClassifications;

        private void Peers_DoubleClick(object sender, MouseButtonEventArgs e)
        {
            // Double-clicking a related row makes that symbol the current one, as if typed.
            if ((sender as System.Windows.Controls.DataGrid)?.SelectedItem is SsPeer peer && !string.IsNullOrEmpty(peer.Symbol)) CommitSymbol(peer.Symbol);
        }

        private void PopOutRelated_Click(object sender, RoutedEventArgs e)
        {
            // Passes the config of the related request now running; nothing when none has been
            // sent.
            if (!string.IsNullOrEmpty(_currentPeerConfig)) PopOutRelatedRequested?.Invoke(_currentPeerConfig);
        }

        private static string FirstNonEmpty(params string[] v) => v.FirstOrDefault(s => !string.IsNullOrEmpty(s)) ?? "";
        /// <summary>
        /// NaN counts as no direction.
        /// </summary>
        private static int SignOf(double v) => double.IsNaN(v) ? 0 : Math.Sign(v);
        /// <summary>
        /// 1.234 gives "+1.23%", -0.5 gives "−0.5%" with a true minus sign, 0 gives "0%", NaN gives
        /// a dash.
        /// </summary>
        private static string Pct(double v) => double.IsNaN(v) ? "—" : (v > 0 ? "+" : v < 0 ? "−" : "") + Math.Abs(v).ToString("0.##", System.Globalization.CultureInfo.InvariantCulture) + "%";

        /// <summary>Five decimals for sub-dollar prices, two otherwise.</summary>
        private static int PlacesPastDecimal(RowData row)
        {
            // A price below 1, such as 0.42, gives five places; anything else, or an unreadable
            // price, two.
            return ServerFormats.TryParse(row.GetAsString("c_Price", ""), out double price) && price < 1 ? 5 : 2;
        }

        private static string NumOrDash(RowData row, string wire, int decimals)
        {
            // A number with the given fixed places, or a dash when the field does not parse.
            return ServerFormats.TryParse(row.GetAsString(wire, ""), out double v)
                ? v.ToString("N" + decimals, System.Globalization.CultureInfo.InvariantCulture) : "—";
        }

        private static string Abbrev(double value)
        {
            // Thresholds compare magnitudes, so negatives abbreviate too: -2500 gives "-2.5K" and
            // 1234567 gives "1.23M".
            double a = Math.Abs(value);
            if (a >= 1e12) return (value / 1e12).ToString("0.##", System.Globalization.CultureInfo.InvariantCulture) + "T";
            if (a >= 1e9) return (value / 1e9).ToString("0.##", System.Globalization.CultureInfo.InvariantCulture) + "B";
            if (a >= 1e6) return (value / 1e6).ToString("0.##", System.Globalization.CultureInfo.InvariantCulture) + "M";
            if (a >= 1e3) return (value / 1e3).ToString("0.##", System.Globalization.CultureInfo.InvariantCulture) + "K";
            return value.ToString("0.##", System.Globalization.CultureInfo.InvariantCulture);
        }

        /// <summary>A metric's decimal places: dollars follow the price's
        /// places; format "p" gives two for percentages and the price's
        /// otherwise; a single-digit format gives that many, at most two
        /// for percentages; two by default.</summary>
        public static int PlacesFor(string format, string units, int priceDecimals)
        {
            units = units ?? "";
            // A one-character digit format gives its digit; every other format gives two.
            int digit = format != null && format.Length == 1 && format[0] >= '0' && format[0] <= '9' ? format[0] - '0' : 2;
            // Dollars always follow the price, so 0.42 prices show dollar metrics with five
            // places.
            if (units == "$") return Math.Max(0, priceDecimals);
            // Format "p" is two places for percentages, the price's places otherwise.
            if (format == "p") return units == "%" ? 2 : Math.Max(0, priceDecimals);
            // Percentages never exceed two places: format "4" with "%" gives 2, without units 4.
            return units == "%" ? Math.Min(2, digit) : digit;
        }

        /// <summary>One metric: missing is empty, text is shown as-is,
        /// numbers of a thousand or more are abbreviated, and the units are
        /// attached.</summary>
        private string FormatColumn(RowData row, ColumnInfo c, int decimals)
        {
            // The sentinel tells a missing column apart from an empty one.
            string raw = row.GetAsString(c.WireName, "***");
            if (raw == "***" || raw == null) return ""; // missing
            // Values that don't parse as numbers are shown as sent.
            if (!ServerFormats.TryParse(raw, out double value)) return raw; // text (names, times, symbols), shown as-is
            string units = c.Units ?? "";
            // Magnitudes of 1000 or more are abbreviated and ignore the places; 2500000 with units
            // "$" shows "$2.5M", 12.5 with format "1" and units "%" shows "12.5%".
            string number = Math.Abs(value) >= 1000 ? Abbrev(value) : value.ToString("N" + PlacesFor(c.Format, units, decimals), System.Globalization.CultureInfo.InvariantCulture);
            if (units == "$") return "$" + number;
            if (units == "%") return number + "%";
            // Other units follow the number after a space.
            return string.IsNullOrWhiteSpace(units) ? number : number + " " + units;
        }

        // ---------------- live state and the quote stream ---------------

        public const double LiveMaxAgeMinutes = 15;
        private System.Windows.Threading.DispatcherTimer _liveTimer;
        /// <summary>
        /// The clock RefreshLive and ApplyQuote read; internal, so it can be swapped for a
        /// controlled one.
        /// </summary>
        internal Func<DateTime> LiveClock = () => DateTime.UtcNow;
        /// <summary>
        /// Time of the latest snapshot or stream quote; MinValue means nothing yet.
        /// </summary>
        private DateTime _lastDataUtc = DateTime.MinValue;

        /// <summary>The market-hours word and its tooltip: "Closed" /
        /// "Delayed" / "Quiet" (open but nothing fresh) / "Live".</summary>
        private string _liveWord = "Closed", _liveTip = "The market is closed. The price is the last one traded.";
        public string LiveWord { get => _liveWord; private set => Set(ref _liveWord, value); }
        public string LiveTip { get => _liveTip; private set => Set(ref _liveTip, value); }

        public void RefreshLive()
        {
            string word, tip;
            // The checks run in order: closed first, then delayed entitlement, then freshness.
            if (!_marketOpen) { word = "Closed"; tip = "The market is closed. The price is the last one traded."; }
            else if (_quoteSource != null && _quoteSource.IsDelayed) { word = "Delayed"; tip = "This login gets delayed data."; }
            else if ((_lastDataUtc == DateTime.MinValue ? double.MaxValue : (LiveClock() - _lastDataUtc).TotalMinutes) <= LiveMaxAgeMinutes) { word = "Live"; tip = "The price is real time."; }
            else { word = "Quiet"; tip = "The market is open, but nothing has come for this symbol lately."; }
            LiveWord = word; LiveTip = tip;
        }
        private void StartLiveTimer()
        {
            // One timer for the view's lifetime; ResumeRequests restarts it after a pause.
            if (_liveTimer != null) return;
            _liveTimer = new System.Windows.Threading.DispatcherTimer { Interval = TimeSpan.FromSeconds(15) };
            // Every 15 seconds the word is re-evaluated, so "Live" turns "Quiet" once data ages
            // past the limit.
            _liveTimer.Tick += (s, e) => RefreshLive();
            _liveTimer.Start();
        }

        /// <summary>Raised when the shown last price moves, true for up.</summary>
        internal event Action<bool> LastTicked;

        /// <summary>
        /// The last price shown, compared with each new one to raise LastTicked; 0 before any.
        /// </summary>
        private double _shownLast;
        /// <summary>
        /// Set by the first stream quote; from then on snapshots keep only the previous close.
        /// </summary>
        private bool _fastLastSeen;
        /// <summary>
        /// Derived from snapshots or taken from quotes; null until known.
        /// </summary>
        private double? _previousClose;
        /// <summary>
        /// The symbol the price state belongs to; a different symbol resets it.
        /// </summary>
        private string _priceSymbol;
        private ServerChartDataSource _quoteSource;
        /// <summary>
        /// A WinForms control given to the quote source as its owner, with its handle created
        /// first.
        /// </summary>
        private System.Windows.Forms.Control _quoteOwner;
        private IDisposable _quoteSubscription;
        private string _quoteSymbol;
        private const int QuoteIntervalMilliseconds = 250;
        private System.Windows.Threading.DispatcherTimer _quoteTimer;
        private ChartQuote _pendingQuote;
        /// <summary>
        /// A quote is waiting to be shown at the next throttle tick.
        /// </summary>
        private bool _hasPendingQuote;
        /// <summary>
        /// True from a shown quote until a 250 ms tick finds nothing waiting.
        /// </summary>
        private bool _quoteCooling;

        private void ShowPriceAndChange(double last, double change, double percent)
        {
            // Raised only when both prices are positive and differ; the first price after a reset
            // raises nothing.
            if (_shownLast > 0 && last > 0 && last != _shownLast) LastTicked?.Invoke(last > _shownLast);
            _shownLast = last;
            Price = QuoteText.Price(last);
            // An unknown change shows the price alone.
            if (double.IsNaN(change) || double.IsNaN(percent)) { Move = ""; MoveDir = 0; return; }
            string amount = QuoteText.Change(change, percent, last < 1, out string pct, out int dir);
            MoveDir = dir;
            // Two spaces separate amount and percentage, the split point MoveAmount and
            // MovePercent look for.
            Move = amount + "  (" + pct + ")";
        }

        /// <summary>The snapshot's price and change; once a live trade has
        /// arrived the snapshot only keeps the previous close.</summary>
        private void ApplySnapshot(double last, double change, double percent)
        {
            // The previous close is last minus change: a last of 10.50 with a change of 0.30 gives
            // 10.20.
            if (!double.IsNaN(last) && !double.IsNaN(change)) _previousClose = last - change;
            if (_fastLastSeen) return;
            // A snapshot without a price shows a dash and no move.
            if (double.IsNaN(last)) { Price = "—"; Move = ""; MoveDir = 0; return; }
            ShowPriceAndChange(last, change, percent);
        }

        /// <summary>
        /// A price with no change recomputes nothing for the previous close.
        /// </summary>
        public void ApplySnapshotLast(double price) => ApplySnapshot(price, double.NaN, double.NaN);

        public void ApplyQuote(ChartQuote quote)
        {
            // Non-positive prices are dropped.
            if (quote.Last <= 0) return;
            _fastLastSeen = true;
            // Any accepted quote counts as fresh data for the live word.
            _lastDataUtc = LiveClock();
            RefreshLive();
            double previousClose = quote.PreviousClose > 0 ? quote.PreviousClose : _previousClose.GetValueOrDefault();
            // A quote with its own previous close is shown with its own change figures and becomes
            // the stored close.
            if (quote.PreviousClose > 0)
            {
                _previousClose = quote.PreviousClose;
                ShowPriceAndChange(quote.Last, quote.Change, quote.PercentChange);
                return;
            }
            // Otherwise change is derived from the stored close: a last of 10.60 against 10.20
            // gives +0.40, (0.40 / 10.20) x 100 = 3.92%.
            if (previousClose > 0) { ShowPriceAndChange(quote.Last, quote.Last - previousClose, (quote.Last - previousClose) / previousClose * 100); return; }
            // Without any close only the price is shown.
            ShowPriceAndChange(quote.Last, double.NaN, double.NaN);
        }

        public void ApplyLastTrade(double price, double? previousClose = null)
        {
            double close = previousClose.GetValueOrDefault();
            // A missing or zero close gives zero change fields and is then ignored by ApplyQuote.
            ApplyQuote(new ChartQuote { Last = price, PreviousClose = close, Change = close > 0 ? price - close : 0, PercentChange = close > 0 ? (price - close) / close * 100 : 0 });
        }

        private void SubscribeTrades()
        {
            StartLiveTimer();
            // A new symbol resets freshness, the waiting quote, the close and the last shown
            // price, so nothing carries over.
            if (!string.Equals(_priceSymbol, _symbol, StringComparison.OrdinalIgnoreCase))
            {
                _priceSymbol = _symbol;
                _lastDataUtc = DateTime.MinValue;
                RefreshLive();
                _fastLastSeen = false;
                _hasPendingQuote = false;
                _previousClose = null;
                _shownLast = 0;
            }
            // An existing subscription for the same symbol is kept.
            if (_quoteSubscription != null && string.Equals(_quoteSymbol, _symbol, StringComparison.OrdinalIgnoreCase)) return;
            try
            {
                if (_quoteSource == null)
                {
                    // The quote source is created once and reused across symbols until
                    // UnsubscribeTrades disposes it.
                    _quoteOwner = new System.Windows.Forms.Control();
                    // Reading Handle creates the control's window handle before the source
                    // receives the control.
                    _ = _quoteOwner.Handle;
                    _quoteSource = new ServerChartDataSource(_cm, _quoteOwner);
                }
                // The old subscription is dropped before subscribing the new symbol.
                _quoteSubscription?.Dispose();
                _quoteSubscription = null;
                _quoteSymbol = null;
                if (!string.IsNullOrWhiteSpace(_symbol))
                {
                    _quoteSubscription = _quoteSource.SubscribeQuotes(_symbol, OnChartQuote);
                    // Remembered so the same symbol is not subscribed twice.
                    _quoteSymbol = _symbol;
                }
            }
            catch (Exception ex)
            {
                // A failed subscription is only traced; the snapshot still fills the price.
                System.Diagnostics.Trace.WriteLine("Single Stock v2: the quote feed could not follow " + _symbol + ": " + ex.Message);
            }
        }

        private void UnsubscribeTrades()
        {
            // Each step is guarded so one failure does not stop the rest.
            try { _quoteTimer?.Stop(); } catch (Exception) { }
            try { _liveTimer?.Stop(); } catch (Exception) { }
            try { _quoteSubscription?.Dispose(); } catch (Exception) { }
            try { _quoteSource?.Dispose(); } catch (Exception) { }
            try { _quoteOwner?.Dispose(); } catch (Exception) { }
            _quoteSubscription = null;
            _quoteSource = null;
            _quoteOwner = null;
            _quoteSymbol = null;
            // A waiting quote is dropped and the throttle ends.
            _hasPendingQuote = false;
            _quoteCooling = false;
        }

        /// <summary>Quotes are shown at most every 250 ms: the first at
        /// once, later ones in the cooling interval as the latest.</summary>
        private void OnChartQuote(ChartQuote quote)
        {
            // The newest quote replaces any waiting one.
            _pendingQuote = quote;
            _hasPendingQuote = true;
            // During cooling the quote waits for the timer's next tick.
            if (_quoteCooling) return;
            // Outside cooling the quote shows at once, and cooling begins.
            FlushQuote();
            _quoteCooling = true;
            if (_quoteTimer == null)
            {
                _quoteTimer = new System.Windows.Threading.DispatcherTimer { Interval = TimeSpan.FromMilliseconds(QuoteIntervalMilliseconds) };
                _quoteTimer.Tick += (s, e) =>
                {
                    // Each tick shows a waiting quote and keeps cooling; a tick with nothing
                    // waiting ends cooling, so three quotes 50 ms apart show the first at once and
                    // the third at the 250 ms tick.
                    if (_hasPendingQuote) { FlushQuote(); return; }
                    _quoteCooling = false;
                    _quoteTimer.Stop();
                };
            }
            _quoteTimer.Start();
        }

        private void FlushQuote()
        {
            if (!_hasPendingQuote) return;
            _hasPendingQuote = false;
            // The waiting quote is shown through the same path as any quote.
            ApplyQuote(_pendingQuote);
        }

        /// <summary>The exchange's name from the server's table; the raw
        /// code when the name isn't known.</summary>
        private string ExchangeName(string code)
        {
            // Blank codes give an empty name.
            if (string.IsNullOrWhiteSpace(code)) return "";
            try
            {
                var info = GuiEnvironment.GetGeneralInfo(_cm.SendManager);
                string name = info?.GetExchangeName(code, null);
                // An unknown code, or any error, shows the code itself.
                return string.IsNullOrEmpty(name) ? code : name;
            }
            catch { return code; }
        }

        /// <summary>The session word: regular session between the local
        /// open and close times, extended hours named only when the
        /// window's OMH is set.</summary>
        private string SessionLabel()
        {
            try
            {
                // Uses the server's current time, not a trade time from the row.
                DateTime tradeTime = ServerFormats.Now;
                DateTime open = GuiEnvironment.GetMarketOpenLocalTime(null), close = GuiEnvironment.GetMarketCloseLocalTime(null);
                // Between open and close inclusive is the regular session.
                if (tradeTime >= open && tradeTime <= close) return "Regular session";
                // Pre-market and after-hours are named only when the window's OMH is set;
                // otherwise outside hours is "Market closed".
                if (_omh && GuiEnvironment.IsPreMarketWithTimeCheck(tradeTime)) return "Pre-market";
                if (_omh && GuiEnvironment.IsPostMarketWithTimeCheck(tradeTime)) return "After hours";
                return "Market closed";
            }
            catch { return "Regular session"; }
        }

        /// <summary>NASDAQ's markets share one label; other known exchange
        /// names map to their short codes, the rest pass through with
        /// "Exchange" shortened.</summary>
        public static string ShortExchange(string name)
        {
            if (string.IsNullOrWhiteSpace(name)) return "";
            string n = name.Trim();
            var map = new[,]
            {
                { "New York Stock Exchange", "NYSE" }, { "NYSE American", "NYSE American" },
                { "NYSE MKT", "NYSE American" }, { "NYSE Arca", "NYSE Arca" },
                { "American Stock Exchange", "NYSE American" }, { "Toronto Stock Exchange", "TSX" },
                { "TSX Venture", "TSXV" }, { "London Stock Exchange", "LSE" },
                { "OTC Markets", "OTC" }, { "OTC Bulletin Board", "OTCBB" },
                { "Cboe", "Cboe" }, { "BATS", "Cboe" }
            };
            // Any name starting with NASDAQ gives one label.
            if (n.StartsWith("NASDAQ", StringComparison.OrdinalIgnoreCase)) return "NASDAQ";
            // Prefix matches in table order, case-insensitively; the first hit wins.
            for (int i = 0; i < map.GetLength(0); i++)
                if (n.StartsWith(map[i, 0], StringComparison.OrdinalIgnoreCase)) return map[i, 1];
            // Unknown names are shortened, so "Example Stock Exchange" gives "Example Exch.".
            return n.Replace("Stock Exchange", "Exch.").Replace("Securities Exchange", "Exch.");
        }

        /// <summary>The short form of a session word.</summary>
        public static string ShortSession(string session)
        {
            switch (session)
            {
                case "Regular session": return "Regular";
                case "Pre-market": return "Pre-mkt";
                case "After hours": return "After hrs";
                case "Market closed": return "Closed";
            }
            // Any other word passes through; null gives empty.
            return session ?? "";
        }

        /// <summary>The header's company-name abbreviations, whole words
        /// only, after dropping a trailing "Common Stock".</summary>
        public static string ShortCompany(string name)
        {
            if (string.IsNullOrWhiteSpace(name)) return "";
            var map = new[,]
            {
                { "Corporation", "Corp." }, { "Incorporated", "Inc." }, { "Company", "Co." }, {
                    "Limited", "Ltd."
                }, { "International", "Intl." }, { "Pharmaceuticals", "Pharma" }, { "Pharmaceutical", "Pharma" },
                { "Technologies", "Tech" }, { "Holdings", "Hldgs" }, { "Communications", "Comm." },
                { "Industries", "Inds." }, { "Brothers", "Bros." }
            };
            // A trailing "Common Stock", in any case, is dropped first.
            string result = System.Text.RegularExpressions.Regex.Replace(name.Trim(), @"\s+Common\s+Stock\s*$", "", System.Text.RegularExpressions.RegexOptions.IgnoreCase);
            // Whole-word replacements in table order, case-sensitive, so "Acme Holdings
            // Corporation" gives "Acme Hldgs Corp."; the plural "Pharmaceuticals" comes before the
            // singular.
            for (int i = 0; i < map.GetLength(0); i++)
                result = System.Text.RegularExpressions.Regex.Replace(result, @"\b" + System.Text.RegularExpressions.Regex.Escape(map[i, 0]) + @"\b", map[i, 1]);
            return result;
        }

        // ---------------- main symbol request ---------------

        /// <summary>Sends the symbol's streaming request (the layout's
        /// config, OMH and the extra header fields) and fills the window
        /// from the one row that comes back; a watchdog retries when no row
        /// arrives.</summary>
        private void StartMainRequest(bool isWatchdogRetry = false)
        {
            // The previous request is always cancelled first, even when nothing new can be sent.
            try { _mainToken?.Cancel(); } catch { }
            _mainToken = null;
            StopMainWatchdog();
            // A fresh start resets the retry budget; watchdog retries keep counting.
            if (!isWatchdogRetry) _mainRetryCount = 0;
            // Without both a config and a symbol no request is sent.
            if (string.IsNullOrWhiteSpace(_config) || string.IsNullOrWhiteSpace(_symbol)) return;
            var request = new TopListRequest();
            // The header fields are added on top of the config's own columns.
            foreach (var f in EXTRA_FIELDS) request.AddExtraColumn(f);
            request.Collaborate = _config;
            request.OutsideMarketHours = _omh;
            request.SaveToMru = false;
            request.SkipMetaData = false; // the reply is the column-header source
            // Constant sort and filter formulas; the symbol is selected by SingleSymbol.
            request.SortFormula = "1";
            request.Streaming = true;
            request.WhereFormula = "1";
            request.SingleSymbol = _symbol;
            _mainToken = request.Send(_cm.SendManager, this, null);
            // Cleared by the first current reply; the watchdog checks it.
            _mainRowPending = true;
            ArmMainWatchdog();
            // The quote stream follows the symbol right away, before any reply.
            SubscribeTrades();
        }

        private void ArmMainWatchdog()
        {
            StopMainWatchdog();
            // A new timer per request; the tick handler is removed again in StopMainWatchdog.
            _mainWatchdog = new System.Windows.Threading.DispatcherTimer { Interval = TimeSpan.FromSeconds(5) };
            _mainWatchdog.Tick += MainWatchdog_Tick;
            _mainWatchdog.Start();
        }

        private void StopMainWatchdog()
        {
            if (_mainWatchdog == null) return;
            _mainWatchdog.Stop();
            _mainWatchdog.Tick -= MainWatchdog_Tick;
            _mainWatchdog = null;
        }

        /// <summary>
        /// One shot: the timer is stopped at once and re-armed only by a retry.
        /// </summary>
        private void MainWatchdog_Tick(object sender, EventArgs e)
        {
            StopMainWatchdog();
            // A reply already came, or the request was cancelled.
            if (!_mainRowPending || _mainToken == null) return;
            // At most two retries per fresh request, so three sends in all.
            if (_mainRetryCount >= 2) return;
            _mainRetryCount++;
            try { _mainToken?.Cancel(); } catch { }
            _mainToken = null;
            // An empty name looks up the default connection.
            try { _cm = GuiEnvironment.FindConnectionMaster(""); } catch { }
            StartMainRequest(isWatchdogRetry: true);
        }

        /// <summary>
        /// Metadata is read from the token when rows arrive.
        /// </summary>
        void TopListRequest.Listener.OnMetaData(TopListRequest.Token token) { }

        void TopListRequest.Listener.OnDisconnect(TopListRequest.Token token)
        {
            Dispatcher.BeginInvoke((Action)(() =>
            {
                // Only the current request is resent, reusing its request object so config and
                // flags match.
                if (_mainToken == token)
                    _mainToken = _mainToken.GetRequest().Send(_cm.SendManager, this, null);
            }));
        }

        void TopListRequest.Listener.OnRowData(List<RowData> rows, DateTime? start, DateTime? end, TopListRequest.Token token)
        {
            Dispatcher.BeginInvoke((Action)(() =>
            {
                // Replies from cancelled or replaced requests are dropped.
                if (_mainToken != token) return;
                _mainRowPending = false;
                StopMainWatchdog();
                HandleMainRow(rows, start, end);
            }));
        }

        private void HandleMainRow(List<RowData> rows, DateTime? start, DateTime? end)
        {
            var meta = _mainToken?.GetMetaData();
            // Exactly one row with metadata is expected; anything else marks the data invalid and
            // names the window "No data available".
            if (rows == null || rows.Count != 1 || meta == null)
            {
                DataValid = false; EarningsBanner = ""; EarningsBannerTip = "";
                WindowNameChanged?.Invoke("No data available");
                return;
            }
            var row = rows[0];
            // The request's timestamp records the latest reply.
            _mainToken.GetRequest().LastUpdate = DateTime.Now;
            DataValid = true;
            _lastMeta = meta;
            _lastRow = row;
            // The first reply's columns, without the symbol, become the Reset target for the
            // view's lifetime.
            if (_defaultColumnOrder == null)
                _defaultColumnOrder = meta.Columns.Where(c => c.InternalCode != "D_Symbol" && c.WireName != "c_D_Symbol").Select(c => c.InternalCode).Where(s => !string.IsNullOrEmpty(s)).ToList();

            // Identity and classification.
            string company = CommonAlertFields.GetCompanyName(row, "");
            string exch = CommonAlertFields.GetExchange(row, "");
            string sector = row.GetAsString("c_D_Sector", "");
            string subSector = row.GetAsString("c_D_SubSector", "");
            string industryGroup = row.GetAsString("c_D_IndGrp", "");
            string industry = row.GetAsString("c_D_Industry", "");
            string subIndustry = row.GetAsString("c_D_SubIndustry", "");
            // The most specific classification available, from sub-industry up to sector.
            string most = FirstNonEmpty(subIndustry, industry, industryGroup, subSector, sector);
            // The window name: "COMPANY - MOST SPECIFIC CLASSIFICATION".
            string windowName = string.IsNullOrEmpty(most) ? company : company + " - " + most;
            WindowNameChanged?.Invoke(windowName);
            // The placeholder letter is the symbol's first character.
            LogoLetter = string.IsNullOrEmpty(_symbol) ? "•" : _symbol.Substring(0, 1);
            LoadLogo(_symbol);
            Symbol = _symbol;
            Company = company;
            // Exchange, classification and currency, skipping empty parts.
            Sub = string.Join(" · ", new[] { ExchangeName(exch), most, "USD" }.Where(s => !string.IsNullOrEmpty(s)));
            ExchangeLine = ShortExchange(ExchangeName(exch));
            MarketSession = SessionLabel();
            MarketSessionShort = ShortSession(MarketSession);
            // Any label other than "Market closed" counts as open.
            MarketOpen = MarketSession != "Market closed";
            // Taken before formatting so dollar metrics use this price's places.
            _lastDecimals = PlacesPastDecimal(row);

            // The quote block's fixed cells come from the same row.
            bool hasPrice = ServerFormats.TryParse(row.GetAsString("c_Price", ""), out double price);
            // Change and percent missing from the row are NaN.
            double fastChange = row.GetAsDouble("c_FCD", double.NaN), fastPct = row.GetAsDouble("c_FCP", double.NaN);
            ApplySnapshot(hasPrice ? price : double.NaN, fastChange, fastPct);
            // The snapshot counts as fresh data.
            _lastDataUtc = LiveClock(); RefreshLive();
            double volume = row.GetAsDouble("c_TV", double.NaN);
            QVolume = double.IsNaN(volume) ? "—" : volume.ToString("#,0", System.Globalization.CultureInfo.InvariantCulture);
            double rvol = row.GetAsDouble("c_RV", double.NaN);
            // Missing relative volume shows a dash; otherwise two places and a multiplication
            // sign.
            QRvol = double.IsNaN(rvol) ? "—" : rvol.ToString("0.00", System.Globalization.CultureInfo.InvariantCulture) + " ×";
            RvolHigh = !double.IsNaN(rvol) && rvol > 2;
            double stop = row.GetAsDouble("c_SmartStopD", double.NaN);
            QStop = double.IsNaN(stop) ? "—" : "$" + stop.ToString("#,0.00", System.Globalization.CultureInfo.InvariantCulture);
            double earn = row.GetAsDouble("c_EarningD", double.NaN);
            DateTime day = end ?? start ?? DateTime.Today; // the snapshot's span dates "tomorrow"
            EarningsBanner = SingleStockEarningsBanner.TextOf(earn, day, System.Globalization.CultureInfo.CurrentCulture);
            EarningsBannerTip = SingleStockEarningsBanner.TipOf(earn, day, System.Globalization.CultureInfo.CurrentCulture);
            // The short time falls back to now when the reply carries no dates.
            _quoteTimeShort = (end ?? start)?.ToString("h:mm tt") ?? DateTime.Now.ToString("h:mm tt");
            QuoteTime = (end ?? start)?.ToString("MMM d, yyyy, h:mm tt") ?? DateTime.Now.ToString("h:mm tt");

            RebuildMetrics();
            // Runs after the metrics so the drawer matches the columns just shown.
            SyncColumnSelection();
            ClassificationPrimary.Clear();
            ClassificationExtra.Clear();
            // Empty classification values add no line.
            AddFact(ClassificationPrimary, "Sector", sector);
            AddFact(ClassificationPrimary, "Industry", industry);
            AddFact(ClassificationExtra, "Subsector", subSector);
            AddFact(ClassificationExtra, "Industry group", industryGroup);
            AddFact(ClassificationExtra, "Subindustry", subIndustry);

            // Profile summary and country flag from the shared profile
            // manager.
            _profileMgr?.RequestNow(_symbol);

            // News: the symbol-specific source first; the Google fallback
            // follows when that source has nothing for this symbol.
            _newsCompany = company; _newsExchRaw = exch; _newsFallbackPending = true;
            try { _newsMgr?.RequestNews(_symbol, company, true); } catch { }

            // Related: competitors re-request only when the sub-industry
            // changes; price action re-requests whenever the snapshot's
            // daily fields vary.
            bool newSubIndustry = subIndustry != _lastSubIndustry || _peerRaw.Count == 0;
            _lastSubIndustry = subIndustry;
            // Candidates go from most to least specific; StartPeerRequest uses the first with a
            // matching list.
            _lastPeerCandidates = new[] { subIndustry, industry, industryGroup, subSector, sector };
            // Missing fields read -1, meaning unknown.
            double ry = row.GetAsDouble("c_RY", -1), r10d = row.GetAsDouble("c_R10D", -1), r3mo = row.GetAsDouble("c_R3MO", -1), r6mo = row.GetAsDouble("c_R6MO", -1);
            // Any change in the daily fields, NaN equal to NaN for the day's change, counts as new
            // price action.
            bool paChanged = _paRY != ry || _paRV != rvol || !NullableDoubleEquals(_paFCP, fastPct) || _paR10D != r10d || _paR3MO != r3mo || _paR6MO != r6mo;
            _paRY = ry; _paRV = rvol; _paFCP = fastPct; _paR10D = r10d; _paR3MO = r3mo; _paR6MO = r6mo;
            // Only the mode showing is requested.
            if (_related == SingleStockRelatedMode.PriceAction) { if (paChanged) StartPeerRequestPriceAction(); }
            else if (newSubIndustry) StartPeerRequest(_lastPeerCandidates);
        }

        /// <summary>
        /// Treats two NaNs as equal, unlike ==.
        /// </summary>
        private static bool NullableDoubleEquals(double a, double b) => (double.IsNaN(a) && double.IsNaN(b)) || a == b;

        private void RebuildMetrics()
        {
            Metrics.Clear();
            // Cleared first, so without a reply the list is empty.
            if (_lastMeta == null || _lastRow == null) return;
            // In the config's column order: every selected metric except
            // the symbol itself.
            foreach (var c in _lastMeta.Columns)
            {
                if (c.WireName == "c_D_Symbol" || c.InternalCode == "D_Symbol") continue;
                string v = FormatColumn(_lastRow, c, _lastDecimals);
                string shortLabel = AlertV2.AlertWindowV2View.HeaderRules.Shorten(c.Description);
                // The short label is kept only when it differs from the full description; an empty
                // value shows a dash.
                var m = new SsMetric { Label = c.Description, ShortLabel = string.Equals(shortLabel, c.Description, StringComparison.Ordinal) ? "" : shortLabel, Value = string.IsNullOrEmpty(v) ? "—" : v };
                // The sign is read from the formatted text's first character, a plus or either
                // minus form.
                if (m.Value.StartsWith("+")) m.Sign = 1;
                else if (m.Value.StartsWith("−") || m.Value.StartsWith("-")) m.Sign = -1;
                Metrics.Add(m);
            }
        }

        // A label's fit guard and its pending retry, keyed weakly by text
        // block, so an unloaded row's pending retry dies with it.
        private static readonly System.Runtime.CompilerServices.ConditionalWeakTable<TextBlock, AlertV2.HeaderFitGuard> _labelGuards = new System.Runtime.CompilerServices.ConditionalWeakTable<TextBlock, AlertV2.HeaderFitGuard>();
        private static readonly System.Runtime.CompilerServices.ConditionalWeakTable<TextBlock, System.Windows.Threading.DispatcherTimer> _labelRetries = new System.Runtime.CompilerServices.ConditionalWeakTable<TextBlock, System.Windows.Threading.DispatcherTimer>();
        /// <summary>
        /// Below this width the quote time shows only the time.
        /// </summary>
        public const double NarrowWidth = 420;

        /// <summary>
        /// The minimum metric column width ColumnsForWidth divides by.
        /// </summary>
        public const double MinColumnWidth = 240;
        private const double ColumnsSideMargins = 36; // the content area's own side margins
        /// <summary>
        /// The docked Details pane, when showing; auto columns follow its width.
        /// </summary>
        private System.Windows.FrameworkElement _detailsPanelHost;
        /// <summary>The width a previously reduced label gives up on its
        /// second choice.</summary>
        public const double ScrollbarAllowance = 20;
        /// <summary>
        /// Blocks re-entry while a fit changes the label's size.
        /// </summary>
        private bool _fittingLabel;

        /// <summary>Re-fits one metric's label: the full text where it fits,
        /// the shortened form otherwise - the same rules the alert column
        /// headers use.</summary>
        private void MetricLabel_SizeChanged(object sender, RoutedEventArgs e)
        {
            // A fit already running is not re-entered.
            if (!(sender is TextBlock tb) || _fittingLabel) return;
            // Height-only size changes skip the fit; other routed events always fit.
            if (e is SizeChangedEventArgs sc && !sc.WidthChanged) return;
            FitMetricLabel(tb);
        }

        /// <summary>What would change a label's fit: its face, weight and
        /// the parent's font size.</summary>
        private static string FitFontKey(TextBlock tb)
        {
            // Includes the parent's font size, so a pane size change lets the guard allow a new
            // fit.
            var nested = System.Windows.Media.VisualTreeHelper.GetParent(tb);
            double paneSize = nested != null ? (double)nested.GetValue(TextBlock.FontSizeProperty) : 0d;
            return tb.FontFamily?.Source + "|" + tb.FontWeight + "|" + paneSize.ToString("0.##", System.Globalization.CultureInfo.InvariantCulture);
        }

        /// <summary>Re-fits a label once after the guard's cool-down, at
        /// most one pending timer per label.</summary>
        private void RetryLabelFit(TextBlock tb, double inMs)
        {
            // At most one pending retry per label.
            if (_labelRetries.TryGetValue(tb, out _)) return; // already pending for this label
            var timer = new System.Windows.Threading.DispatcherTimer(System.Windows.Threading.DispatcherPriority.Background)
                { Interval = TimeSpan.FromMilliseconds(inMs + ScrollbarAllowance) };
            // Fires once; a label unloaded meanwhile is not fitted.
            timer.Tick += (s, a) => { timer.Stop(); _labelRetries.Remove(tb); if (tb.IsLoaded) FitMetricLabel(tb); };
            _labelRetries.Add(tb, timer);
            timer.Start();
        }

        /// <summary>The room a label chooses by: less the allowance when it
        /// was reduced before.</summary>
        public static double RoomToChooseBy(double room, bool wasReduced) => wasReduced ? Math.Max(0, room - ScrollbarAllowance) : room;

        public static AlertHeaderFit.Choice ChooseLabel(string full, string abbreviated, double room, double style, bool wasReduced, System.Func<string, double, double> width)
        {
            // The first choice is made with the full room.
            var choice = AlertHeaderFit.Choose(full, abbreviated, room, style, width);
            // A previously reduced label returns to its full text only when
            // that also fits in the reduced room.
            bool deepReduced = !choice.IsFull || choice.Size < style - 0.01;
            // A label reduced before, whose new choice is full text at full size, chooses again
            // with 20 pixels less room, so it only returns to full text with spare space.
            return !wasReduced || deepReduced ? choice : AlertHeaderFit.Choose(full, abbreviated, RoomToChooseBy(room, true), style, width);
        }

        private void FitMetricLabel(TextBlock tb)
        {
            // Only metric rows with a label are fitted.
            if (!(tb.DataContext is SsMetric m) || string.IsNullOrEmpty(m.Label) || _fittingLabel) return;
            double paneWidth = tb.ActualWidth;
            // Labels not yet measured are skipped.
            if (paneWidth <= 0) return;
            var guard = _labelGuards.GetValue(tb, _ => new AlertV2.HeaderFitGuard());
            double now = System.Diagnostics.Stopwatch.GetTimestamp() * 1000.0 / System.Diagnostics.Stopwatch.Frequency;
            // The guard may refuse a fit for the same width, texts and font; when capped, one
            // retry is scheduled.
            if (!guard.Allow(paneWidth, m.Label, m.ShortLabel, FitFontKey(tb), now))
            {
                if (guard.Capped) RetryLabelFit(tb, guard.RetryAfterMs(now)); // re-fit once when the guard allows it
                return;
            }
            _fittingLabel = true;
            try
            {
                // A shortened label or a local font size counts as reduced.
                bool wasReduced = m.UseShortLabel || tb.ReadLocalValue(TextBlock.FontSizeProperty) != DependencyProperty.UnsetValue;
                // The local size is cleared so the style's size is the starting point.
                tb.ClearValue(TextBlock.FontSizeProperty);
                double style = tb.FontSize;
                var typeface = new System.Windows.Media.Typeface(tb.FontFamily, tb.FontStyle, tb.FontWeight, tb.FontStretch);
                double scale = System.Windows.Media.VisualTreeHelper.GetDpi(tb).PixelsPerDip;
                // Text widths are measured with the label's own typeface and DPI.
                var choice = ChooseLabel(m.Label, m.ShortLabel, paneWidth, style, wasReduced, (text, px) => new System.Windows.Media.FormattedText(text, System.Globalization.CultureInfo.CurrentUICulture, System.Windows.FlowDirection.LeftToRight, typeface, px, System.Windows.Media.Brushes.Black, scale).Width);
                m.UseShortLabel = !choice.IsFull;
                // The size shrinks only when the choice needs it; otherwise the cleared style size
                // stays.
                if (choice.Size < style - 0.01) tb.FontSize = choice.Size; // shrinks only when the chosen text needs it
            }
            finally { _fittingLabel = false; }
        }

        private static void AddFact(System.Collections.ObjectModel.ObservableCollection<SsFact> into, string label, string value)
        {
            // Blank values add nothing.
            if (!string.IsNullOrWhiteSpace(value)) into.Add(new SsFact { Label = label, Value = value });
        }
        // ---------------- related stocks: competitors and daily price
        //                 action ---------------

        /// <summary>The symbol's own snapshot row: the request's columns
        /// extended with the name, classification and quote fields the
        /// header and related lists read.</summary>
        private static readonly string[] EXTRA_FIELDS = { "D_Name", "D_SubSector", "D_SubIndustry", "D_Exch",
            "D_Sector", "D_Industry", "D_IndGrp", "Price", "FCP", "FCD", "FOP", "RV", "TV", "RY",
            "R10D", "R3MO", "R6MO", "SmartStopD", "EarningD" };

        /// <summary>
        /// The last snapshot's classifications, most specific first, reused by mode switches and
        /// resumes.
        /// </summary>
        private string[] _lastPeerCandidates = Array.Empty<string>();
        private string _currentPeerConfig;

        /// <summary>Restores the competitor list once the symbol lists
        /// finish loading, when the first scan found none yet.</summary>
        private bool _peerNeedsRetryAfterListsLoad;

        /// <summary>Starts the similar-symbols request with the first
        /// candidate classification that names a known symbol list (the
        /// sub-industry first, then the wider levels), superseding the
        /// running request.</summary>
        private void StartPeerRequest(IEnumerable<string> candidates)
        {
            // A new request replaces any running one.
            try { _peerToken?.Cancel(); } catch { }
            _peerToken = null;
            // Symbol lists still loading? Remember to re-run once they
            // exist.
            _peerNeedsRetryAfterListsLoad = _symbolLists.Count == 0;
            // The first candidate with a matching symbol list decides the config; when none
            // matches the generic config is used.
            string config = candidates.Select(BuildPeerConfig).FirstOrDefault(c => c != null)
                ?? "form=1&sort=MaxPV&count=25&MinPrice=1&MinVol5D=25000&X_NYSE=on&X_ARCA=on&X_AMEX=on&XN=on&X_OTC=on&X_PINK=on&WN=Single+Stock+Similars&show0=D_Symbol&show1=Price&show2=FCP&show3=FOP&show4=RV&show5=TV&show6=D_Name&col_ver=1";
            _currentPeerConfig = config;
            var request = new TopListRequest();
            request.Collaborate = config;
            request.OutsideMarketHours = _omh;
            request.SaveToMru = false;
            request.Streaming = true;
            request.SkipMetaData = false;
            request.AddStandardRowDataColumns();
            request.AddExtraColumn("D_Name");
            request.AddExtraColumn("D_SubIndustry");
            request.AddExtraColumn("RY");
            request.AddExtraColumn("EPS");
            request.AddExtraColumn("FOP");
            // Asks for 35 rows so 25 remain after the symbol itself is dropped.
            request.ResultCount = 35;
            _peerToken = request.Send(_cm.SendManager, _peerListener, null);
        }

        /// <summary>Starts the price-action request: symbols whose daily
        /// and longer-range action resembles this one's.</summary>
        private void StartPeerRequestPriceAction()
        {
            try { _peerToken?.Cancel(); } catch { }
            _peerToken = null;
            // Until all six daily fields are known the generic config is used.
            string config = BuildPriceActionConfig(_paRY, _paRV, _paFCP, _paR10D, _paR3MO, _paR6MO)
                ?? "form=1&sort=MaxPV&count=25&MinPrice=1&MinVol5D=25000&X_NYSE=on&X_ARCA=on&X_AMEX=on&XN=on&X_OTC=on&X_PINK=on&WN=Single+Stock+Price+Action&show0=D_Symbol&show1=Price&show2=FCP&show3=RV&show4=TV&show5=RY&show6=FOP&col_ver=1";
            _currentPeerConfig = config;
            var request = new TopListRequest();
            request.Collaborate = config;
            request.OutsideMarketHours = _omh;
            request.SaveToMru = false;
            request.Streaming = true;
            request.SkipMetaData = false;
            request.AddStandardRowDataColumns();
            request.AddExtraColumn("D_Name");
            request.AddExtraColumn("D_SubIndustry");
            request.AddExtraColumn("RY");
            request.AddExtraColumn("EPS");
            request.AddExtraColumn("FOP");
            request.ResultCount = 35;
            _peerToken = request.Send(_cm.SendManager, _peerListener, null);
        }

        /// <summary>The price-action config: 10-day, 3- and 6-month ranges
        /// within 20 points, the year within 5, and the day's change and
        /// relative volume bucketed; null until every field is known.</summary>
        private static string BuildPriceActionConfig(double ry, double rv, double fcp, double r10D, double r3mo, double r6mo)
        {
            // Any field still unknown gives null.
            if (ry == -1 || rv == -1 || double.IsNaN(fcp) || r10D == -1 || r3mo == -1 || r6mo == -1) return null;
            string Num(double v) => v.ToString(System.Globalization.CultureInfo.InvariantCulture);
            // For a 10-day range of 60, the config asks 40 to 80; the 3- and 6-month ranges also
            // get 20 on each side.
            double minR10D = Math.Round(r10D - 20, 2), maxR10D = Math.Round(r10D + 20, 2);
            double minR3MO = Math.Round(r3mo - 20, 2), maxR3MO = Math.Round(r3mo + 20, 2);
            double minR6MO = Math.Round(r6mo - 20, 2), maxR6MO = Math.Round(r6mo + 20, 2);
            // The year range gets 5 on each side: 50 asks 45 to 55.
            double minRY = Math.Round(ry - 5, 2), maxRY = Math.Round(ry + 5, 2);
            string change = "";
            // The day's change is bucketed: a fall between 0 and 2 percent asks -2 to 0, a fall of
            // more than 2 asks at most -2.01.
            if (fcp < 0 && fcp > -2) change = "&MinFCP=-2&MaxFCP=0";
            else if (fcp < -2) change = "&MaxFCP=-2.01";
            // Rises are bucketed the same way; exactly 0, 2 or -2 adds no change filter.
            if (fcp > 0 && fcp < 2) change = "&MinFCP=0&MaxFCP=2";
            else if (fcp > 2) change = "&MinFCP=2.01";
            string relVol = "";
            // Relative volume is bucketed below 1, between 1 and 5, and above 5; exactly 1 or 5
            // adds no filter.
            if (rv < 1) relVol = "&MaxRV=1";
            else if (rv > 1 && rv < 5) relVol = "&MinRV=1&MaxRV=5";
            else if (rv > 5) relVol = "&MinRV=5";
            return "form=1&sort=MaxPV&count=35&MinPrice=1&MinVol5D=25000&MinR10D=" + Num(minR10D) + "&MaxR10D=" + Num(maxR10D) + "&MinR3MO=" + Num(minR3MO) + "&MaxR3MO=" + Num(maxR3MO)
                + "&MinRY=" + Num(minRY) + "&MaxRY=" + Num(maxRY) + "&MinR6MO=" + Num(minR6MO) + "&MaxR6MO=" + Num(maxR6MO) + change + relVol
                + "&X_NYSE=on&X_ARCA=on&X_AMEX=on&XN=on&X_OTC=on&X_PINK=on&WN=Single+Stock+Price+Action&show0=D_Symbol&show1=Price&show2=FCP&show3=RV&show4=TV&show5=RY&show6=FOP&show7=&omh=0&col_ver=1";
        }

        /// <summary>The competitors config for a classification name, or
        /// null when no symbol list carries that name.</summary>
        private string BuildPeerConfig(string subIndustryName)
        {
            // Blank classification names match nothing.
            if (string.IsNullOrWhiteSpace(subIndustryName)) return null;
            // The classification name is matched case-insensitively against list names.
            string listCode = _symbolLists.FirstOrDefault(sl => string.Equals(sl.ListName, subIndustryName, StringComparison.OrdinalIgnoreCase))?.InternalCode;
            if (listCode == null) return null;
            // The name is URL-encoded for the window name.
            string windowName = System.Net.WebUtility.UrlEncode(subIndustryName);
            return "form=1&sort=MaxPV&count=35&MinPrice=1&MinVol5D=25000&X_NYSE=on&X_ARCA=on&X_AMEX=on&XN=on&X_OTC=on&WN=" + windowName + "&" + listCode + "=on&X_PINK=on&show0=D_Symbol&show1=Price&show2=FCP&show3=RV&show4=EPS&show5=TV&show6=FOP&show7=&omh=0&col_ver=1";
        }

        /// <summary>Up to 25 related rows, the symbol itself left out.</summary>
        private void HandlePeerRows(List<RowData> rows)
        {
            // Rows replace the previous list completely; null rows empty it.
            _peerRaw.Clear();
            if (rows != null)
            {
                foreach (var row in rows)
                {
                    string symbol = row.GetAsString("c_D_Symbol", "");
                    // The current symbol is left out.
                    if (string.IsNullOrEmpty(symbol) || string.Equals(symbol, _symbol, StringComparison.OrdinalIgnoreCase)) continue;
                    double price = row.GetAsDouble("c_Price", double.NaN);
                    double chgClose = row.GetAsDouble("c_FCP", double.NaN);
                    double chgOpen = row.GetAsDouble("c_FOP", double.NaN);
                    double relVol = row.GetAsDouble("c_RV", double.NaN);
                    double volume = row.GetAsDouble("c_TV", double.NaN);
                    _peerRaw.Add(new SsPeer
                    {
                        Symbol = symbol,
                        Price = double.IsNaN(price) ? "—" : price.ToString("#,0.00", System.Globalization.CultureInfo.InvariantCulture),
                        ChgClose = Pct(chgClose),
                        ChgCloseSign = SignOf(chgClose),
                        ChgOpen = Pct(chgOpen),
                        ChgOpenSign = SignOf(chgOpen),
                        ChgOpenValue = double.IsNaN(chgOpen) ? double.NegativeInfinity : chgOpen,
                        RelVol = double.IsNaN(relVol) ? "—" : relVol.ToString("0.00", System.Globalization.CultureInfo.InvariantCulture),
                        Volume = double.IsNaN(volume) ? "—" : Abbrev(volume)
                    });
                    // At most 25 related rows are kept.
                    if (_peerRaw.Count >= 25) break;
                }
            }
            RebuildPeers();
        }

        /// <summary>Competitors are sorted by change from the open; price
        /// action keeps the server's order.</summary>
        private void RebuildPeers()
        {
            // Competitors are sorted by change from the open, highest first; price action keeps
            // server order.
            IEnumerable<SsPeer> ordered = _related != SingleStockRelatedMode.Competitors ? (IEnumerable<SsPeer>)_peerRaw : _peerRaw.OrderByDescending(p => p.ChgOpenValue);
            Peers.Clear();
            foreach (var p in ordered) Peers.Add(p);
        }

        // ---------------- change notification ---------------

        public event System.ComponentModel.PropertyChangedEventHandler PropertyChanged;

        private bool Set<T>(ref T field, T value, [System.Runtime.CompilerServices.CallerMemberName] string name = null)
        {
            // Equal values raise nothing and return false, which callers use to skip dependent
            // work.
            if (Equals(field, value)) return false;
            field = value;
            PropertyChanged?.Invoke(this, new System.ComponentModel.PropertyChangedEventArgs(name));
            return true;
        }

        private void Raise([System.Runtime.CompilerServices.CallerMemberName] string name = null)
        {
            // Raised even without a change, for derived properties.
            PropertyChanged?.Invoke(this, new System.ComponentModel.PropertyChangedEventArgs(name));
        }

        /// <summary>
        /// Per overlay state, kept in its Tag.
        /// </summary>
        private sealed class DropZoneState
        {
            public SsDockTabGroup Group;
            public Border Highlight;
            public string CurrentZone;
        }

        /// <summary>Receives the related-stocks request's replies; only the
        /// current token's rows are used.</summary>
        private sealed class PeerListener : TopListRequest.Listener
        {
            private readonly SingleStockV2View _owner;
            public PeerListener(SingleStockV2View owner) { _owner = owner; }

            public void OnMetaData(TopListRequest.Token token) { }

            /// <summary>
            /// Resends the same request when the current peer request disconnects.
            /// </summary>
            public void OnDisconnect(TopListRequest.Token token)
            {
                _owner.Dispatcher.BeginInvoke((Action)(() =>
                {
                    if (_owner._peerToken == token)
                        _owner._peerToken = token.GetRequest().Send(_owner._cm.SendManager, this, null);
                }));
            }

            public void OnRowData(List<RowData> rows, DateTime? start, DateTime? end, TopListRequest.Token token)
            {
                _owner.Dispatcher.BeginInvoke((Action)(() =>
                {
                    // Only the current peer request's rows are used.
                    if (_owner._peerToken == token) _owner.HandlePeerRows(rows);
                }));
            }
        }
    }
}
