/*
 * A WPF control's code-behind that turns the race display's buttons, clicks and settings into
 * events for a host, and shows the host's view model back on screen. Each DataContext change moves
 * its subscriptions from the old RaceViewModel's Settings and Draft to the new ones: Settings
 * drives the 2D/3D switch and Draft drives the colour swatches. The action rail is laid out by
 * ApplyRail, which works out the rail's size, the race layer's margin, visibility, slide and pin
 * labels from AlertRailState, the edge, the narrow-window flag and the auto-hider. Pointer events,
 * the grip drag and the property setters all end in that one call. A theme is changed by swapping
 * one merged resource dictionary.
 */
using System;
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Media3D;
using System.Windows.Shapes;
using System.Collections.Generic;
using System.Linq;
using CyleNia.TIProGUI.AlertV2;
using CyleNia.TIProGUI.ModernTheme;

namespace CyleNia.TIProGUI.RealTimeStockRace.NextGen
{
    /// The race with the next-gen face on it: the track and its 3D view, the podium, the drawer
    /// that opens when Settings is pressed, and the rail of actions beside them.
    ///
    /// Everything each of those is drawn with comes from resources, so flipping the theme needs
    /// no call here.
    public partial class NextGenRaceView : UserControl
    {
        /// <summary>
        /// Font sizes the view scales itself; each gets its own resource key, which ScaleChrome
        /// rewrites whenever the scale changes.
        /// </summary>
        private static readonly double[] ChromeSizes = { 10, 10.5, 11, 11.5, 12, 12.5, 13, 14, 22 };

        public static string ChromeFontKey(double size)
        {
            // Invariant culture keeps the separator a dot before Replace, so 10.5 gives
            // "RaceFont10_5" and 22 gives "RaceFont22"; a comma-decimal culture would otherwise
            // give "RaceFont10,5", which Replace leaves unchanged.
            return "RaceFont" + size.ToString(System.Globalization.CultureInfo.InvariantCulture)
                .Replace(".", "_");
        }

        public static IEnumerable<string> ChromeFontKeys()
        {
            // Yields the same keys ScaleChrome writes, in ChromeSizes order.
            foreach (double size in ChromeSizes) yield return ChromeFontKey(size);
        }
        /// <summary>
        /// The podium model currently subscribed to; Follow swaps it and moves the PropertyChanged
        /// handler with it.
        /// </summary>
        private RacePodiumModel _podiumModel;
        /// <summary>
        /// Kept apart from the model so that a model arriving later through Follow is told the same
        /// side.
        /// </summary>
        private bool _podiumAtLeft;

        /// Raised with the symbol clicked on the podium.
        public event EventHandler<string> PodiumSymbolChosen;

        /// The expand/fold buttons, the board toggle and the board choice.
        private void InitPodium()
        {
            // Every podium handler checks for a model because the podium's DataContext may not be
            // a RacePodiumModel yet.
            podiumExpand.Click += (s, e) => { if (_podiumModel != null) _podiumModel.Open = true; };
            podiumCollapse.Click += (s, e) => { if (_podiumModel != null) _podiumModel.Open = false; };
            podiumBoardFold.Click += (s, e) => { if (_podiumModel != null) _podiumModel.BoardOpen = !_podiumModel.BoardOpen; };

            // The two-way board choice.
            podiumRecent.Checked += (s, e) => { if (_podiumModel != null) _podiumModel.MostWins = false; };
            // The model's PropertyChanged comes back through ShowBoardChoice, which writes only
            // buttons whose state differs, so this does not loop.
            podiumMostWins.Checked += (s, e) => { if (_podiumModel != null) _podiumModel.MostWins = true; };

            // The podium's model follows its DataContext.
            podium.DataContextChanged += (s, e) => Follow(e.NewValue as RacePodiumModel);
            // Covers a DataContext that was already set before the handler above was attached.
            Follow(podium.DataContext as RacePodiumModel);

            // The surroundings follow how much room the podium takes.
            podium.SizeChanged += (s, e) => TrackWidthChanged?.Invoke(this, EventArgs.Empty);
            // Visibility counts as well as size, because PodiumRoom drops to zero when the podium
            // is not visible.
            podium.IsVisibleChanged += (s, e) => TrackWidthChanged?.Invoke(this, EventArgs.Empty);
        }

        /// <summary>
        /// Unsubscribes from the old model first, so a model that has been replaced can no longer
        /// drive the radio buttons. ShowBoardChoice also runs for a null model, which puts the
        /// buttons back on Recent.
        /// </summary>
        private void Follow(RacePodiumModel model)
        {
            if (_podiumModel != null)
                _podiumModel.PropertyChanged -= PodiumModel_PropertyChanged;
            _podiumModel = model;
            if (_podiumModel != null)
            {
                _podiumModel.AtLeft = _podiumAtLeft;
                _podiumModel.PropertyChanged += PodiumModel_PropertyChanged;
            }
            ShowBoardChoice();
        }

        /// <summary>
        /// Any property change re-syncs the board choice; the writes are skipped when nothing
        /// differs, so this stays cheap.
        /// </summary>
        private void PodiumModel_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            ShowBoardChoice();
        }

        /// Shows the model's board choice on the radio buttons, touching only those that differ.
        private void ShowBoardChoice()
        {
            // With no model this is false, which checks Recent and unchecks Most wins.
            bool mostWins = _podiumModel?.MostWins ?? false;
            if (podiumMostWins.IsChecked != mostWins) podiumMostWins.IsChecked = mostWins;
            if (podiumRecent.IsChecked != !mostWins) podiumRecent.IsChecked = !mostWins;
        }

        public void PodiumAtLeft(bool atLeft)
        {
            _podiumAtLeft = atLeft;
            // Moves the podium to grid column 0 or 2 and tells any current model the side. The
            // field keeps the side for a model that arrives later.
            Grid.SetColumn(podium, atLeft ? 0 : 2);
            if (_podiumModel != null) _podiumModel.AtLeft = atLeft;
        }

        /// How much width the podium takes right now, going by what is drawn. Zero when it is not
        /// showing.
        public double PodiumRoom => (podium.Visibility == Visibility.Visible) ? podium.ActualWidth : 0;

        private void Podium_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            bool single = GuiEnvironment.IntegrationSupportSingleClick;
            // In single-click mode only the first press of a sequence counts, and in double-click
            // mode only the second. A double click in single-click mode therefore fires once, on
            // ClickCount 1.
            if ((single && (1 != e.ClickCount)) || ((!single) && (2 != e.ClickCount))) return;
            // OriginalSource can be a content element that is not a visual, which is why
            // PodiumSymbolAt climbs with ParentOf.
            string symbol = PodiumSymbolAt(e.OriginalSource as DependencyObject);
            if (string.IsNullOrEmpty(symbol)) return;
            PodiumSymbolChosen?.Invoke(this, symbol);
        }

        /// Which symbol a left mouse down on the podium belongs to: the nearest element, walking up
        /// towards the podium, that carries a symbol in its `Tag`. Null for anywhere off a symbol.
        private string PodiumSymbolAt(DependencyObject hit)
        {
            // Stops at the podium itself, so a Tag on the podium or on anything above it is never
            // read. Empty string tags are passed over.
            for (DependencyObject at = hit; (at != null) && (at != podium); at = ParentOf(at))
                if (at is FrameworkElement element && (element.Tag is string symbol) && (symbol.Length > 0))
                    return symbol;
            return null;
        }

        /// The visual parent for visuals and 3D visuals, the logical parent for anything else.
        private static DependencyObject ParentOf(DependencyObject at)
        {
            // VisualTreeHelper.GetParent throws for anything that is neither Visual nor Visual3D,
            // such as text content elements, so those climb the logical tree instead.
            return (at is Visual || at is Visual3D)
                ? VisualTreeHelper.GetParent(at)
                : LogicalTreeHelper.GetParent(at);
        }

        /// <summary>
        /// A column rail is 44 wide when collapsed and 236 when wide. A row rail is 45 high. The
        /// grip's 14 is taken off the rail's length before the item density is chosen, and the
        /// grip's dots are pushed in by 3.
        /// </summary>
        private const double RailCollapsedWidth = 44;
        private const double RailExpandedWidth = 236;
        private const double RailGripSize = 14;
        private const double RailGripInset = 3;
        private const double RailCollapsedRow = 45;

        /// <summary>
        /// The two descriptions ShowMoneyMachine switches btnRailMm between.
        /// </summary>
        public const string MoneyMachineOffered = "Arm this window, or start trading from it";
        public const string MoneyMachineShowing = "Showing at the bottom. Click to hide it";

        /// <summary>
        /// ApplyRailCore shows PinnedGlyph while the pin is Open or Collapsed, and UnpinnedGlyph
        /// otherwise.
        /// </summary>
        private static readonly string PinnedGlyph = "\uE77A";
        private static readonly string UnpinnedGlyph = "\uE718";

        /// <summary>
        /// Holds the pin and wide state. Its PointerOver, PointerLeft and PinClicked change that
        /// state, and the view reapplies the rail from it.
        /// </summary>
        private readonly AlertRailState _railState = AlertRailState.WithDefaultPin();
        private bool _railShown = true;
        /// <summary>
        /// The rail's RenderTransform; AlertRailSlide moves it to slide an auto-hiding rail out of
        /// sight.
        /// </summary>
        private readonly TranslateTransform _railSlide = new TranslateTransform();
        private bool _footerKeepsSettings = true;
        private AlertRailEdge _railEdge;
        /// <summary>
        /// The arrangement, width and height last written to resources. UpdateRailMetrics skips
        /// writing when the new key matches.
        /// </summary>
        private string _railMetricsKey;
        /// <summary>
        /// Re-entrancy guard for ApplyRail.
        /// </summary>
        private bool _applyingRail;
        private AlertRailDisplay _railDisplay;
        private AlertRailAutoHider _autoHide;
        /// <summary>
        /// Whether a Shown rail is stepping aside into auto-hide because the window is narrow.
        /// </summary>
        private bool _railNarrow;
        /// <summary>
        /// Set when the viewer chose Shown in a narrow window; it keeps the rail shown until the
        /// window reaches 440 wide.
        /// </summary>
        private bool _railAskedFor;
        /// <summary>
        /// Counts HoldRail calls, so ReleaseRail never releases the auto-hider more times than it
        /// was held.
        /// </summary>
        private int _railMenuHolds;
        private bool _railPress;
        /// <summary>
        /// _railPress is a left press on the grip that may still turn into a drag. _railDragging is
        /// set once the pointer has moved past the system drag distance. _railTarget is the edge
        /// the drag currently points at, if any.
        /// </summary>
        private bool _railDragging;
        private Point _railPressAt;
        private AlertRailEdge? _railTarget;


        public NextGenRaceView()
        {
            // Must run first, because every handler below is attached to elements it creates.
            InitializeComponent();

            // The playback buttons.
            play.Click += (s, e) => Play?.Invoke(this, EventArgs.Empty);
            pause.Click += (s, e) => Pause?.Invoke(this, EventArgs.Empty);
            restart.Click += (s, e) => Restart?.Invoke(this, EventArgs.Empty);
            replay.Click += (s, e) => Replay?.Invoke(this, EventArgs.Empty);

            // The footer's two buttons answer the same asks the rail's buttons do.
            footSettings.Click += (s, e) => RailAction("settings");
            // Routed through RailAction so these footer buttons behave exactly like the rail's own
            // Settings and 3D buttons.
            footView3d.Click += (s, e) => RailAction("3d");

            // The drawer's two buttons.
            cancelSettings.Click += (s, e) => CloseSettings();
            // SaveSettings is raised before the drawer collapses, so its handlers still see
            // SettingsShowing as true.
            saveSettings.Click += (s, e) => { SaveSettings?.Invoke(this, EventArgs.Empty); CloseSettings(); };

            /* A symbol chosen on the track: a single click where GuiEnvironment reports this host
               supports one, a double click where it does not. */
            track.MouseLeftButtonUp += (s, e) =>
            {
                // For any one setting only one of these two handlers acts, so a double click in
                // single-click mode chooses once per button release and not again on the double
                // click.
                if (GuiEnvironment.IntegrationSupportSingleClick) Chose(e.OriginalSource);
            };
            track.MouseDoubleClick += (s, e) =>
            {
                if (!GuiEnvironment.IntegrationSupportSingleClick) Chose(e.OriginalSource);
            };

            // The menu belongs to the whole view, wherever the right button is released in it.
            this.MouseRightButtonUp += (s, e) => MenuWanted?.Invoke(this, EventArgs.Empty);

            // The race layer's width feeds RaceWidth.
            raceLayer.SizeChanged += (s, e) => TrackWidthChanged?.Invoke(this, EventArgs.Empty);

            // The theme dictionary is merged before the swatches are built, so FindResource in
            // BuildRow can already see the resources it holds; FindResource throws for a key found
            // nowhere.
            Theme(false);
            BuildDirectionSwatches();
            BuildView3D();
            InitRail();
            InitPodium();

            // The handler is paired with the one in Unloaded, so a view that is taken out of the
            // tree and put back subscribes once each time. ScaleChrome runs on load to catch any
            // scale change made while the view was unloaded.
            this.Loaded += (s, e) =>
            {
                // Font scaling follows the service while the view is loaded.
                ModernFontService.Register(Resources);
                ScaleChrome();
                ModernFontService.Changed += FontChanged;
            };
            this.Unloaded += (s, e) =>
            {
                ModernFontService.Changed -= FontChanged;
                ModernFontService.Unregister(Resources);
            };
        }

        /// The view's own font sizes, in step with the scale.
        private void ScaleChrome()
        {
            // For example, with a scale of 1.25 the key RaceFont10_5 becomes 13.125 and RaceFont22
            // becomes 27.5.
            double scale = ModernFontService.Scale;
            foreach (double size in ChromeSizes)
                Resources[ChromeFontKey(size)] = size * scale;
        }

        private void FontChanged(object sender, EventArgs e)
        {
            // Changed may be raised off this view's thread. Resources belong to the dispatcher's
            // thread, so a call from elsewhere is queued onto it.
            if (Dispatcher.CheckAccess())
            {
                ScaleChrome();
                return;
            }

            Dispatcher.BeginInvoke(new Action(ScaleChrome));
        }

        public void Theme(ModernPalette palette)
            => Theme(palette, RaceAccent.Default);

        public void Theme(ModernPalette palette, RaceAccent accent)
            => Theme(palette, accent, null, null);

        public void Theme(ModernPalette palette, RaceAccent accent, Color? up, Color? down)
        {
            // Every colour and style belongs to the theme dictionary, so switching themes is this and
            // nothing else: the old dictionary out, the new one in.
            if (_raceTheme != null) Resources.MergedDictionaries.Remove(_raceTheme);
            // Only the dictionary this view added is removed, so other merged dictionaries stay
            // and exactly one race theme is merged at any time.
            _raceTheme = RaceTheme.Make(palette, accent, up, down);
            Resources.MergedDictionaries.Add(_raceTheme);

            // Repaint lets the 3D scene pick up colours from the dictionary just merged.
            race3d?.Repaint();   // a colour change while 3D is showing catches up now
        }

        /// <summary>
        /// The dictionary currently merged, kept so the next Theme call can remove exactly that
        /// one.
        /// </summary>
        private ResourceDictionary _raceTheme;

        /// Wires the 3D view: the symbols chosen in it, its fade over the 2D track, and the switch
        /// between the two views following the settings.
        private void BuildView3D()
        {
            // A runner chosen in 3D goes out through the same SymbolChosen event as a click on the
            // 2D track.
            race3d.Chosen += (s, runner) => SymbolChosen?.Invoke(this, runner);
            // shown is the 2D track's opacity during the fade. Above 0.5 the track takes clicks;
            // at 0.4 it no longer does.
            race3d.Faded += (shown) =>
            {
                trackScroll.Opacity = shown;
                scale.Opacity = shown;
                trackScroll.IsHitTestVisible = shown > 0.5;
            };

            /* The view switch follows the settings' own notification, so a change from anywhere swaps
               the same way. */
            DataContextChanged += (s, e) =>
            {
                // Unsubscribing from the old settings first stops a replaced model from switching
                // this view.
                if (_settings != null) _settings.PropertyChanged -= SettingsChanged;
                var model = DataContext as RaceViewModel;
                _settings = model?.Settings;
                if (_settings != null) _settings.PropertyChanged += SettingsChanged;
                race3d.Attach(model);
                // atOnce makes the view land in the model's own mode without an animated swap.
                ShowView(atOnce: true);                   // land with the model's own view: no swap on open
            };
        }

        private RaceSettings _settings;

        public const string View3DOffered = "Show the race in 3D, in the same colors";
        public const string View3DShowing = "Show the race flat again";

        private void SettingsChanged(object sender, PropertyChangedEventArgs e)
        {
            // Only View3D changes switch the view; every other settings property is ignored here.
            if (nameof(RaceSettings.View3D) == e.PropertyName) ShowView(atOnce: false);
        }

        private void ShowView(bool atOnce)
        {
            bool wanted = _settings?.View3D ?? false;
            // The swap is immediate when asked for, or when the view is not loaded and there is
            // nothing on screen to animate.
            race3d.Show(wanted, atOnce || !this.IsLoaded);
            // One button whichever view is showing, and it says what a press would bring.
            view3d.Content      = footView3d.Content = wanted ? "2D" : "3D";
            string description = wanted ? View3DShowing : View3DOffered;
            AwRail.SetDescription(view3d, description);
            footView3d.ToolTip = description;
            // Raised on every call, including DataContext changes where the mode did not change.
            View3DShown?.Invoke(wanted);
        }

        /// Raised whenever the view is switched, with whether 3D is showing.
        public event Action<bool> View3DShown;

        /// Whether the race is showing in 3D.
        public bool Showing3D => race3d.Wanted;

        public void Theme(bool light) => Theme(light ? ModernPalette.Light : ModernPalette.Dark);

        public event EventHandler MenuWanted;

        public event EventHandler<RaceRunner> SymbolChosen;

        /// Whatever was under a click on the track, followed up the visual tree to the runner it
        /// belongs to.
        private void Chose(object hit)
        {
            // Climbs visual parents until it finds a FrameworkElement whose DataContext is a
            // RaceRunner. Nothing is raised when the climb reaches the root without one.
            for (var at = hit as DependencyObject; at != null; at = VisualTreeHelper.GetParent(at))
                if ((at as FrameworkElement)?.DataContext is RaceRunner runner)
                {
                    SymbolChosen?.Invoke(this, runner);
                    return;
                }
        }

        public event EventHandler Play;
        public event EventHandler Pause;
        public event EventHandler Restart;
        public event EventHandler Replay;
        public event EventHandler SaveSettings;

        /// Raised when the room for the track may have changed.
        public event EventHandler TrackWidthChanged;

        /// Width left for the race: the race layer's, less what the podium takes.
        public double RaceWidth
        {
            get
            {
                // Before layout ActualWidth is zero, so the control's own width less the layer's
                // margins stands in. For example, 800 wide with a 44 rail reserve on the right and
                // a 200-wide podium leaves 800 − 44 − 200 = 556. The result never goes below zero.
                double layer = (raceLayer.ActualWidth > 0) ? raceLayer.ActualWidth
                    : (ActualWidth - raceLayer.Margin.Left - raceLayer.Margin.Right);
                return Math.Max(0, layer - PodiumRoom);
            }
        }

        /// Room the surroundings give the track, read off the scroll viewer itself —
        /// ViewportHeight first, ActualHeight where a viewport has not been measured yet.
        public double TrackHeight => Math.Max(40, (trackScroll.ViewportHeight > 40) ? trackScroll.ViewportHeight : trackScroll.ActualHeight);
        /// <summary>
        /// For example, 1000 wide gives 1000 − 176 − 40 = 784. Anything under 336 wide clamps to
        /// 120.
        /// </summary>
        public double TrackWidth  => Math.Max(120, ActualWidth - 176 - 40);

        private void OpenSettings()
        {
            // Returning early keeps EditSettings from being raised twice for a drawer that is
            // already open. When it opens, EditSettings is raised before the drawer becomes
            // visible.
            if (SettingsShowing) return;
            EditSettings?.Invoke(this, EventArgs.Empty);
            if (DataContext is RaceViewModel model) model.SettingsOpen = Visibility.Visible;
        }

        private void CloseSettings()
        {
            // Only hides the drawer; saving happens solely through the saveSettings handler.
            if (DataContext is RaceViewModel model) model.SettingsOpen = Visibility.Collapsed;
        }

        /// Raised when the settings drawer is about to open.
        public event EventHandler EditSettings;

        private DirectionRow _upRow;
        private DirectionRow _downRow;
        private RaceSettings _draft;
        /// <summary>
        /// Set while SyncDirections writes IsChecked, so the Checked handlers do not write those
        /// values back into the draft.
        /// </summary>
        private bool _syncingDirections;

        /// One direction's row of colour swatches: the theme's default, the presets, and a custom one.
        private sealed class DirectionRow
        {
            public Panel Swatches;
            public RadioButton Default;
            public RadioButton Custom;
            /// <summary>
            /// Get and Set point at either UpColor or DownColor, so one code path serves both rows.
            /// </summary>
            public Func<RaceSettings, Color?> Get;
            public Action<RaceSettings, Color?> Set;
        }

        private void BuildDirectionSwatches()
        {
            // Different group names keep the up and down rows as separate radio groups.
            _upRow = BuildRow(upSwatches, "up", "SwatchUpDefault", "Default: the theme's green",
                s => s.UpColor, (s, c) => s.UpColor = c);
            _downRow = BuildRow(downSwatches, "down", "SwatchDownDefault", "Default: the theme's red",
                s => s.DownColor, (s, c) => s.DownColor = c);
            upCustom.Click += (s, e) => PickCustom(_upRow);
            downCustom.Click += (s, e) => PickCustom(_downRow);

            // The swatches edit the draft settings, and show them back whenever they change.
            DataContextChanged += (s, e) =>
            {
                // Unsubscribing from the previous draft keeps a replaced draft from moving the
                // swatches.
                if (_draft != null) _draft.PropertyChanged -= DraftChanged;
                _draft = (DataContext as RaceViewModel)?.Draft;
                if (_draft != null) _draft.PropertyChanged += DraftChanged;
                // Runs for a null draft as well, leaving each row on its Default swatch.
                SyncDirections();
            };
        }

        /// <summary>
        /// Fills the panel with Default first, then the presets in RaceDirectionColors.Swatches
        /// order, then Custom last. SyncDirections recognises presets by the Swatch object held in
        /// each button's Tag.
        /// </summary>
        private DirectionRow BuildRow(Panel swatches, string group, string defaultToken, string defaultTip,
            Func<RaceSettings, Color?> get, Action<RaceSettings, Color?> set)
        {
            var style = (Style)FindResource("Swatch");
            var row = new DirectionRow { Swatches = swatches, Get = get, Set = set };

            // The theme's own colour, followed through the resource so a theme change reaches it.
            row.Default = new RadioButton { GroupName = group, Style = style, ToolTip = defaultTip };
            // A resource reference, not a fixed brush, so the Default swatch repaints when the
            // theme dictionary is swapped.
            row.Default.SetResourceReference(Control.BackgroundProperty, defaultToken);
            // Null in the draft means the row has no override of its own.
            row.Default.Checked += (s, e) => Choose(row, null);
            swatches.Children.Add(row.Default);

            foreach (RaceDirectionColors.Swatch swatch in RaceDirectionColors.Swatches)
            {
                // The colour is read once, at build time, and each preset's handler keeps its own
                // copy.
                Color color = swatch.Color;
                var button = new RadioButton
                {
                    GroupName = group, Style = style, ToolTip = swatch.Name, Tag = swatch, Background = Frozen(color)
                };
                button.Checked += (s, e) => Choose(row, color);
                swatches.Children.Add(button);
            }

            // Shown only while the colour is one the presets do not have.
            row.Custom = new RadioButton { GroupName = group, Style = style, ToolTip = "Custom", Visibility = Visibility.Collapsed };
            row.Custom.Checked += (s, e) =>
            {
                // The custom swatch's colour lives only in its Background, which SyncDirections
                // sets.
                if (row.Custom.Background is SolidColorBrush brush) Choose(row, brush.Color);
            };
            swatches.Children.Add(row.Custom);
            return row;
        }

        private void Choose(DirectionRow row, Color? color)
        {
            // Ignores checks made by SyncDirections itself, and any click while there is no draft.
            if (_syncingDirections || (_draft == null)) return;
            row.Set(_draft, color);
        }

        private void PickCustom(DirectionRow row)
        {
            if (_draft == null) return;
            // Starts from the row's current colour, or white when it has none. The dialog works in
            // RGB only, and FromRgb makes the result fully opaque.
            Color start = row.Get(_draft) ?? Colors.White;
            using (var dialog = new System.Windows.Forms.ColorDialog
            {
                FullOpen = true,
                AnyColor = true,
                Color = System.Drawing.Color.FromArgb(start.R, start.G, start.B)
            })
            {
                // Cancelling leaves the draft untouched.
                if (System.Windows.Forms.DialogResult.OK != dialog.ShowDialog()) return;
                // Setting the draft raises DraftChanged, which runs SyncDirections; a colour no
                // preset has then shows on the Custom swatch.
                row.Set(_draft, Color.FromRgb(dialog.Color.R, dialog.Color.G, dialog.Color.B));
            }
        }

        private void DraftChanged(object sender, PropertyChangedEventArgs e)
        {
            // Only the two colour properties re-sync the swatches.
            if ((nameof(RaceSettings.UpColor) == e.PropertyName) || (nameof(RaceSettings.DownColor) == e.PropertyName))
                SyncDirections();
        }

        /// Checks the swatch matching each direction's draft colour; a colour no preset has shows on
        /// the custom swatch.
        private void SyncDirections()
        {
            // Resetting the flag in finally keeps the swatches working after an exception part-way
            // through.
            _syncingDirections = true;
            try
            {
                foreach (DirectionRow row in new[] { _upRow, _downRow })
                {
                    // With no draft the colour is null, which checks Default.
                    Color? color = (_draft != null) ? row.Get(_draft) : null;
                    RaceDirectionColors.Swatch swatch = RaceDirectionColors.Find(color);
                    // Custom is used only when there is a colour and RaceDirectionColors.Find
                    // matched no preset. A preset colour checks that preset and hides Custom; null
                    // checks Default.
                    bool custom = color.HasValue && (swatch == null);
                    row.Custom.Visibility = custom ? Visibility.Visible : Visibility.Collapsed;
                    if (custom) row.Custom.Background = Frozen(color.Value);
                    // Every button in the row gets an explicit IsChecked, so exactly the matching
                    // one is on.
                    foreach (RadioButton button in row.Swatches.Children)
                        button.IsChecked = (button == row.Default) ? !color.HasValue
                            : (button == row.Custom) ? custom
                            : ReferenceEquals(button.Tag, swatch);
                }
            }
            finally
            {
                _syncingDirections = false;
            }
        }

        private static SolidColorBrush Frozen(Color color)
        {
            var brush = new SolidColorBrush(color);
            // A frozen brush cannot be changed afterwards and can be shared freely.
            brush.Freeze();
            return brush;
        }

        /// Asks the host for a rail action this view does not handle itself.
        public event Action<string> RailWanted;

        /// The resource keys the rail's metrics are written to.
        public static IEnumerable<string> RailKeys()
        {
            // The same four keys UpdateRailMetrics writes into this view's resources.
            yield return "RaceRailItemHeight";
            yield return "RaceRailItemMargin";
            yield return "RaceRailSubMaxHeight";
            yield return "RaceRailIconWidth";
        }

        /// <summary>
        /// A new list on every call. btnRailPin is not in it; the code adds the pin wherever it
        /// counts it.
        /// </summary>
        public IReadOnlyList<Button> RailButtons => railItems.Children.OfType<Button>().ToList();

        /// <summary>
        /// Null when no rail button carries that tag.
        /// </summary>
        public Button RailButton(string tag) => RailButtons.FirstOrDefault(b => tag == b.Tag as string);

        public bool RailShown
        {
            get => _railShown;
            // Reapplies even when the value is unchanged.
            set { _railShown = value; ApplyRail(false); }
        }

        public AlertRailPin RailPin
        {
            get => _railState.Pin;
            // Restore sets the pin state; the rail is then laid out again from it.
            set { _railState.Restore(value); ApplyRail(false); }
        }

        /// <summary>
        /// A row rail is never wide, whatever the state says.
        /// </summary>
        public bool RailWide => _railState.Wide && !RailIsRow;

        public AlertRailEdge RailEdge
        {
            get => _railEdge;
            set
            {
                // The same edge returns at once, which avoids ApplyRailEdge clearing the rail's
                // size for nothing.
                if (value == _railEdge) return;
                _railEdge = value;
                ApplyRailEdge();
                ApplyRail(false);
            }
        }

        private bool RailIsRow => AlertRailEdges.IsRow(_railEdge);

        private void InitRail()
        {
            AwRail.SetIcon(btnRailView, ModernIcons.Get("Mc.Icon.Grid"));
            AwRail.SetIcon(btnRailMm, ModernIcons.Get("Mc.Icon.MoneyMachine"));

            // The metrics depend on the rail's length along its own axis and on which buttons show.
            rail.SizeChanged += (s, e) => { if (RailIsRow ? e.WidthChanged : e.HeightChanged) UpdateRailMetrics(); };
            // A change in how many buttons are visible changes the count UpdateRailMetrics sizes
            // for.
            foreach (Button button in RailButtons)
                button.IsVisibleChanged += (s, e) => UpdateRailMetrics();

            // A row scrolls sideways with the wheel.
            railScroll.PreviewMouseWheel += (s, e) =>
            {
                if (railItems.Arrangement != RailArrangement.Row) return;
                // Delta is positive when the wheel rolls away from the user, so 120 moves the row
                // 120 to the left.
                railScroll.ScrollToHorizontalOffset(railScroll.HorizontalOffset - e.Delta);
                e.Handled = true;
            };
            // Before layout the rail's size is zero, so the metrics are taken again once the view
            // is loaded.
            this.Loaded += (s, e) => UpdateRailMetrics();

            // InitRailDisplay creates the auto-hider before ApplyRail reads it. ApplyRailEdge sets
            // the arrangement before the first ApplyRail.
            InitRailDisplay();
            ApplyRailEdge();
            ApplyRail(false);
        }

        /// Sizes the rail's items for the room it has, writing the results only when they change.
        private void UpdateRailMetrics()
        {
            RailArrangement arrangement = railItems.Arrangement;
            bool column = arrangement == RailArrangement.Column;
            // The pin button counts when visible; ApplyRailEdge collapses it on a row.
            int shown = RailButtons.Count(b => b.Visibility == Visibility.Visible)
                + ((btnRailPin.Visibility == Visibility.Visible) ? 1 : 0);
            double width, height, padding, subMax;
            if (column)
            {
                width = AlertRailDensity.Widths[0];
                // In a column, the item height comes from the visible count and the rail's height
                // less the grip. Before layout the limit is infinite. The height also decides
                // whether descriptions get any room.
                height = AlertRailDensity.Choose(shown,
                    (rail.ActualHeight > 0) ? Math.Max(0, rail.ActualHeight - RailGripSize) : double.PositiveInfinity);
                padding = AlertRailDensity.Padding(height);
                subMax = AlertRailDensity.ShowsDescription(height) ? double.PositiveInfinity : 0;
            }
            else
            {
                // In a row the item width is chosen the same way from the rail's width, while the
                // height is fixed at 44 and descriptions are off.
                width = AlertRailDensity.ChooseWidth(shown,
                    (rail.ActualWidth > 0) ? Math.Max(0, rail.ActualWidth - RailGripSize) : double.PositiveInfinity);
                height = RailCollapsedWidth;
                padding = AlertRailDensity.NamePadding(height);
                subMax = 0;
            }

            // Padding and subMax follow from arrangement and height, so this key covers every
            // value written below. Its form is, for example, "Column|" followed by the width and
            // height.
            string key = arrangement + "|" + width + "|" + height;
            if (key == _railMetricsKey) return;
            _railMetricsKey = key;

            Resources["RaceRailIconWidth"] = new GridLength(width);
            Resources["RaceRailItemHeight"] = height;
            Resources["RaceRailItemMargin"] = new Thickness(0, padding, 10, padding);
            Resources["RaceRailSubMaxHeight"] = subMax;
            railItems.CellWidth = width;
            // A column scrolls vertically and a row horizontally, in both cases without a visible
            // bar.
            railScroll.VerticalScrollBarVisibility = column ? ScrollBarVisibility.Hidden : ScrollBarVisibility.Disabled;
            railScroll.HorizontalScrollBarVisibility = column ? ScrollBarVisibility.Disabled : ScrollBarVisibility.Hidden;
        }

        /// Puts the rail against its edge: alignment, border, grip, tooltips and item arrangement.
        private void ApplyRailEdge()
        {
            bool row = RailIsRow;
            switch (_railEdge)
            {
                case AlertRailEdge.Left:
                    rail.HorizontalAlignment = HorizontalAlignment.Left;
                    rail.VerticalAlignment = VerticalAlignment.Stretch;
                    rail.BorderThickness = new Thickness(0, 0, 1, 0);
                    break;
                case AlertRailEdge.Top:
                    rail.HorizontalAlignment = HorizontalAlignment.Stretch;
                    rail.VerticalAlignment = VerticalAlignment.Top;
                    rail.BorderThickness = new Thickness(0, 0, 0, 1);
                    break;
                case AlertRailEdge.Bottom:
                    rail.HorizontalAlignment = HorizontalAlignment.Stretch;
                    rail.VerticalAlignment = VerticalAlignment.Bottom;
                    rail.BorderThickness = new Thickness(0, 1, 0, 0);
                    break;
                // The default branch covers Right and any other value.
                default:
                    rail.HorizontalAlignment = HorizontalAlignment.Right;
                    rail.VerticalAlignment = VerticalAlignment.Stretch;
                    rail.BorderThickness = new Thickness(1, 0, 0, 0);
                    break;
            }

            // The size along the old axis no longer applies.
            rail.BeginAnimation(FrameworkElement.WidthProperty, null);
            rail.BeginAnimation(FrameworkElement.HeightProperty, null);
            rail.ClearValue(FrameworkElement.WidthProperty);
            rail.ClearValue(FrameworkElement.HeightProperty);

            // The grip sits at the start of the rail: on top in a column, on the left in a row.
            DockPanel.SetDock(railGrip, row ? Dock.Left : Dock.Top);
            railGrip.Width = row ? RailGripSize : double.NaN;
            railGrip.Height = row ? double.NaN : RailGripSize;
            // A column's grip is a strip across the top, so it gets three dots across and two
            // down.
            railGripDots.Data = GripDots(!row);
            railGripDots.RenderTransform = new TranslateTransform(row ? RailGripInset : 0, row ? 0 : RailGripInset);
            // A row has no pin button, in line with RailWide never being true for a row.
            btnRailPin.Visibility = row ? Visibility.Collapsed : Visibility.Visible;

            // Tooltips open away from the edge.
            PlacementMode placement;
            switch (_railEdge)
            {
                case AlertRailEdge.Left: placement = PlacementMode.Right; break;
                case AlertRailEdge.Top: placement = PlacementMode.Bottom; break;
                case AlertRailEdge.Bottom: placement = PlacementMode.Top; break;
                default: placement = PlacementMode.Left; break;
            }
            // For example, a rail on the Right opens its tooltips to the Left.
            foreach (FrameworkElement element in RailButtons.Concat<FrameworkElement>(new FrameworkElement[] { btnRailPin, railGrip }))
                ToolTipService.SetPlacement(element, placement);

            railItems.Arrangement = row ? RailArrangement.Row : RailArrangement.Column;
            // Clearing the cached key makes UpdateRailMetrics write everything again for the new
            // arrangement.
            _railMetricsKey = null;
            UpdateRailMetrics();
        }

        /// The grip's dots: three across and two down on a wide strip, the other way round otherwise.
        private static Geometry GripDots(bool wideStrip)
        {
            var dots = new GeometryGroup();
            int across = wideStrip ? 3 : 2;
            int down = wideStrip ? 2 : 3;
            for (int y = 0; y < down; y++)
                for (int x = 0; x < across; x++)
                    dots.Children.Add(new EllipseGeometry(new Point(1.3 + x * 5, 1.3 + y * 5), 1.3, 1.3));
            dots.Freeze();
            return dots;
        }

        /// The margin that keeps the race clear of a rail of the given size on its edge.
        private Thickness RailReserve(double size)
        {
            // For example, a 44 rail on the Left gives a margin of 44 on the left only. Right and
            // any other edge reserve on the right.
            switch (_railEdge)
            {
                case AlertRailEdge.Left: return new Thickness(size, 0, 0, 0);
                case AlertRailEdge.Top: return new Thickness(0, size, 0, 0);
                case AlertRailEdge.Bottom: return new Thickness(0, 0, 0, size);
                default: return new Thickness(0, 0, size, 0);
            }
        }

        private void SetRailSize(double size, bool animate)
        {
            // The rail's thickness runs along height for a row and along width for a column.
            DependencyProperty property = RailIsRow ? FrameworkElement.HeightProperty : FrameworkElement.WidthProperty;
            if (!animate)
            {
                // The animation is removed first, because an active animation would hide the local
                // value.
                rail.BeginAnimation(property, null);
                rail.SetValue(property, size);
                return;
            }
            // A 120 ms ease-out. The animation holds its final value after it finishes.
            rail.BeginAnimation(property, new DoubleAnimation(size, TimeSpan.FromMilliseconds(120))
            {
                EasingFunction = new QuadraticEase { EasingMode = EasingMode.EaseOut }
            });
        }

        private void Rail_MouseEnter(object sender, MouseEventArgs e)
        {
            // The auto-hider hears about the entry first, then the hover logic runs.
            AutoHidePointerEntered();
            RailPointerMoved(e);
        }

        private void Rail_MouseMove(object sender, MouseEventArgs e)
        {
            RailPointerMoved(e);
        }

        /// Lets the rail state open the rail on hover, keeping the pin button's band out of it.
        private void RailPointerMoved(MouseEventArgs e)
        {
            // Hover never opens a rail that is being dragged, is a row, is slid out of sight, or
            // whose state refuses to open.
            if (!_railState.CanOpen || _railDragging || RailIsRow || RailHiddenNow) return;
            Rect pin = Rect.Empty;
            // The pin button's bounds in rail coordinates give the band passed to PointerOver;
            // with no pin the band is 0 to 0.
            if (btnRailPin.IsVisible && (btnRailPin.ActualHeight > 0))
                pin = btnRailPin.TransformToAncestor(rail)
                    .TransformBounds(new Rect(0, 0, btnRailPin.ActualWidth, btnRailPin.ActualHeight));
            // When PointerOver returns true, the rail is laid out again with animation.
            if (_railState.PointerOver(e.GetPosition(rail).Y, pin.IsEmpty ? 0 : pin.Top, pin.IsEmpty ? 0 : pin.Bottom))
                ApplyRail(true);
        }

        private void Rail_MouseLeave(object sender, MouseEventArgs e)
        {
            AutoHidePointerLeft();
            // Leaving during a drag changes nothing; DropRailDrag replays the leave afterwards.
            if (_railDragging) return;
            if (_railState.PointerLeft()) ApplyRail(true);
        }

        private void ApplyRail(bool animate)
        {
            // A nested call while a layout is under way returns at once; the outer pass finishes
            // with the current state.
            if (_applyingRail) return;
            _applyingRail = true;
            try
            {
                ApplyRailCore(animate);
            }
            finally
            {
                _applyingRail = false;
            }
        }

        private void ApplyRailCore(bool animate)
        {
            bool row = RailIsRow;
            bool wide = _railState.Wide && !row;
            UpdateRailMetrics();
            double collapsed = row ? RailCollapsedRow : RailCollapsedWidth;
            double size = wide ? RailExpandedWidth : collapsed;
            // Sizes the rail itself. The margin set next is separate: a Shown rail on the right
            // reserves 44, or 236 when the pin is Open, and a row reserves 45. A hidden or
            // auto-hiding rail reserves nothing.
            SetRailSize(size, animate);

            // The race keeps clear of a showing rail; an open pin reserves the whole width.
            raceLayer.Margin = (_railShown && (EffectiveRailDisplay == AlertRailDisplay.Shown))
                ? RailReserve(((_railState.Pin == AlertRailPin.Open) && !row) ? RailExpandedWidth : collapsed)
                : new Thickness(0);
            // ApplyRailDisplay gets the thickness just chosen, so the auto-hide slide moves the
            // rail by its current size.
            ApplyRailDisplay(size, animate);

            string label, description, glyph;
            // Each label says what the next click on the pin would do.
            if (_railState.Pin == AlertRailPin.Open)
            {
                label = "Let it collapse";
                description = "Let the panel collapse itself again when the pointer leaves";
                glyph = PinnedGlyph;
            }
            else if (_railState.Pin == AlertRailPin.Collapsed)
            {
                label = "Open on hover";
                description = "Let the panel open when the pointer arrives";
                glyph = PinnedGlyph;
            }
            else if (wide)
            {
                label = "Keep open";
                description = "Stop the panel hiding itself";
                glyph = UnpinnedGlyph;
            }
            else
            {
                label = "Keep collapsed";
                description = "Stop the panel opening itself";
                glyph = UnpinnedGlyph;
            }
            btnRailPin.Content = label;
            AwRail.SetGlyph(btnRailPin, glyph);
            AwRail.SetDescription(btnRailPin, description);

            // A wide rail shows its own descriptions, so the tooltips stand down.
            foreach (Button button in RailButtons.Concat(new[] { btnRailPin }))
                ToolTipService.SetIsEnabled(button, !wide);
        }

        private void Rail_Click(object sender, RoutedEventArgs e)
        {
            // The pin is handled here, and every other tag goes through RailAction.
            string tag = (string)((FrameworkElement)sender).Tag;
            if ("pin" == tag)
            {
                // PinClicked moves the pin to its next state, and the rail is laid out without
                // animation.
                _railState.PinClicked();
                ApplyRail(false);
                return;
            }
            RailAction(tag);
        }

        public void RailAction(string tag)
        {
            // Settings, colours and 3D are handled inside this view; any other tag is passed to
            // the host through RailWanted.
            switch (tag)
            {
                case "settings":
                    OpenSettings();
                    return;
                case "colors":
                    OpenColors();
                    return;
                case "3d":
                    // The toggle goes through the settings object; SettingsChanged then swaps the
                    // view.
                    if (_settings != null) _settings.View3D = !_settings.View3D;
                    return;
                default:
                    RailWanted?.Invoke(tag);
                    return;
            }
        }

        public void ShowMoneyMachine(bool showing)
        {
            AwRail.SetDescription(btnRailMm, showing ? MoneyMachineShowing : MoneyMachineOffered);
            if (showing)
            {
                // A resource reference keeps the highlight in step with theme swaps. ClearValue
                // puts back whatever the style gives.
                btnRailMm.SetResourceReference(Control.ForegroundProperty, "Accent");
                return;
            }
            btnRailMm.ClearValue(Control.ForegroundProperty);
        }

        private void OpenColors()
        {
            // The tab is switched even when the drawer is already open, though OpenSettings then
            // does nothing.
            tabAppearance.IsChecked = true;
            OpenSettings();
        }

        public bool SettingsShowing
            => (DataContext is RaceViewModel model) && (model.SettingsOpen == Visibility.Visible);

        /// <summary>
        /// Reports the first checked tab in this order, or an empty string when none is checked.
        /// </summary>
        public string SettingsTab
            => (tabAppearance.IsChecked == true) ? "Appearance"
            : (tabSetup.IsChecked == true) ? "Setup"
            : (tabRanking.IsChecked == true) ? "Ranking"
            : (tabPlayback.IsChecked == true) ? "Playback"
            : "";

        public bool View3D => _settings?.View3D ?? false;

        public void SetView3D(bool on)
        {
            // Writes only on a real change, so no notification is raised for a value that stays
            // the same.
            if ((_settings != null) && (_settings.View3D != on)) _settings.View3D = on;
        }

        public AlertRailDisplay RailDisplay
        {
            get => _railDisplay;
            set
            {
                // The same value returns early. Otherwise the asked-for exception is cleared, the
                // narrow flag is recomputed for the current width, and the auto-hider starts over.
                if (value == _railDisplay) return;
                _railDisplay = value;
                _railAskedFor = false;
                _railNarrow = AlertRailNarrow.Next(_railDisplay == AlertRailDisplay.Shown, _railNarrow, ActualWidth);
                _autoHide?.Reset();
                ApplyRail(false);
            }
        }

        /// The viewer's own choice; asking for the rail in a narrow window keeps it shown until the
        /// window is wide again.
        public void ChooseRailDisplay(AlertRailDisplay display)
        {
            // The setter clears _railAskedFor, so the flag is set after it.
            RailDisplay = display;
            _railAskedFor = AlertRailNarrow.IsAskingInANarrowWindow(display, ActualWidth);
            UpdateRailNarrow();
        }

        /// A shown rail steps aside into auto-hide while the window is narrow.
        private AlertRailDisplay EffectiveRailDisplay
            => ((_railDisplay == AlertRailDisplay.Shown) && _railNarrow) ? AlertRailDisplay.AutoHide : _railDisplay;

        public bool RailSteppedAside => (_railDisplay == AlertRailDisplay.Shown) && _railNarrow;

        /// <summary>
        /// False while the auto-hider has not been created.
        /// </summary>
        public bool RailRevealed => (_autoHide != null) && _autoHide.Revealed;

        private bool RailHiddenNow
            => (EffectiveRailDisplay == AlertRailDisplay.AutoHide) && !_autoHide.Revealed;

        private void InitRailDisplay()
        {
            // The auto-hider calls back into ApplyRail with animation whenever it reveals or hides
            // the rail.
            _autoHide = new AlertRailAutoHider(() => ApplyRail(true));
            rail.RenderTransform = _railSlide;
            // Only width changes matter to the narrow-window flag.
            this.SizeChanged += (s, e) => { if (e.WidthChanged) UpdateRailNarrow(); };
        }

        private void UpdateRailNarrow()
        {
            double width = ActualWidth;
            // Once the window reaches 440 wide the viewer's ask lapses. Asked for at 400 and
            // widened to 450, the flag clears, and narrowing back to 400 steps the rail aside
            // again.
            if (_railAskedFor && (width >= 440)) _railAskedFor = false;
            // While the ask holds, Next is told the rail is not Shown, so it does not step aside.
            bool narrow = AlertRailNarrow.Next((_railDisplay == AlertRailDisplay.Shown) && !_railAskedFor, _railNarrow, width);
            // An unchanged flag leaves the rail alone.
            if (narrow == _railNarrow) return;
            _railNarrow = narrow;
            _autoHide?.Reset();
            ApplyRail(false);
        }

        public bool FooterKeepsSettings
        {
            get => _footerKeepsSettings;
            set { _footerKeepsSettings = value; ApplyRail(false); }
        }

        private void ApplyRailDisplay(double thickness, bool animate)
        {
            AlertRailDisplay display = EffectiveRailDisplay;
            // Menu display collapses the rail, and so does RailShown being false.
            rail.Visibility = (_railShown && (display != AlertRailDisplay.Menu)) ? Visibility.Visible : Visibility.Collapsed;

            // With the rail off, the footer keeps Settings and the view switch within reach.
            Visibility footer = (_railShown || !_footerKeepsSettings) ? Visibility.Collapsed : Visibility.Visible;
            // The footer buttons show only while the rail is switched off and FooterKeepsSettings
            // is true.
            footSettings.Visibility = footer;
            footView3d.Visibility = footer;

            // The rail slides out by HiddenOffset for its edge and thickness until the auto-hider
            // reveals it. The move is animated only in auto-hide mode.
            bool hidden = (display == AlertRailDisplay.AutoHide) && ((_autoHide == null) || !_autoHide.Revealed);
            AlertRailSlide.Apply(_railSlide,
                hidden ? AlertRailSlide.HiddenOffset(_railEdge, thickness) : new Vector(0, 0),
                animate && (display == AlertRailDisplay.AutoHide));
        }

        private void AutoHidePointerEntered()
        {
            // Pointer notices reach the auto-hider only in auto-hide mode.
            if (EffectiveRailDisplay == AlertRailDisplay.AutoHide) _autoHide.PointerEntered();
        }

        private void AutoHidePointerLeft()
        {
            if (EffectiveRailDisplay == AlertRailDisplay.AutoHide) _autoHide.PointerLeft();
        }

        /// Keeps an auto-hiding rail out while a menu opened from it is showing.
        public void HoldRail()
        {
            // Every hold is counted so that ReleaseRail can match it one for one.
            _railMenuHolds++;
            _autoHide.Hold();
        }

        public void ReleaseRail()
        {
            // Extra releases are ignored once the count reaches zero.
            if (_railMenuHolds == 0) return;
            _railMenuHolds--;
            _autoHide.Release();
        }

        private void RailGrip_MouseEnter(object sender, MouseEventArgs e)
        {
            // The fill follows theme keys, so a theme swap repaints the dots.
            railGripDots.SetResourceReference(Shape.FillProperty, "Muted");
        }

        private void RailGrip_MouseLeave(object sender, MouseEventArgs e)
        {
            railGripDots.SetResourceReference(Shape.FillProperty, "Dim");
        }

        private void RailGrip_MouseDown(object sender, MouseButtonEventArgs e)
        {
            // Only the left button starts a press.
            if (e.ChangedButton != MouseButton.Left) return;
            _railPress = true;
            _railDragging = false;
            // Recorded relative to the whole view, the same coordinates MoveRailDrag passes to
            // EdgeAt.
            _railPressAt = e.GetPosition(this);
            // Capture keeps moves and the release arriving even when the pointer leaves the grip.
            railGrip.CaptureMouse();
            e.Handled = true;
        }

        private void RailGrip_MouseMove(object sender, MouseEventArgs e)
        {
            if (!_railPress || (e.LeftButton != MouseButtonState.Pressed)) return;
            Point at = e.GetPosition(this);
            if (!_railDragging)
            {
                // A drag begins only once the pointer passes the system's minimum drag distance on
                // either axis.
                if ((Math.Abs(at.X - _railPressAt.X) < SystemParameters.MinimumHorizontalDragDistance)
                    && (Math.Abs(at.Y - _railPressAt.Y) < SystemParameters.MinimumVerticalDragDistance))
                    return;
                BeginRailDrag();
            }
            MoveRailDrag(at);
            e.Handled = true;
        }

        /// A drag moves the rail; a plain click on the grip asks the host to place it.
        private void RailGrip_MouseUp(object sender, MouseButtonEventArgs e)
        {
            if (!_railPress) return;
            bool dragged = _railDragging;
            _railPress = false;
            // A release after a real drag commits it.
            if (dragged) DropRailDrag(true);
            railGrip.ReleaseMouseCapture();
            e.Handled = true;
            // A press that never moved asks the host to place the rail.
            if (!dragged) RailWanted?.Invoke("place");
        }

        private void RailGrip_LostCapture(object sender, MouseEventArgs e)
        {
            _railPress = false;
            // Losing capture abandons an unfinished drag without moving the rail. After a normal
            // release the drag flag is already clear, so nothing is dropped twice.
            if (_railDragging) DropRailDrag(false);
        }

        /// <summary>
        /// Holds the auto-hider so the rail stays put, collapses a hover-opened rail, and overrides
        /// the cursor for the whole application until the drop.
        /// </summary>
        public void BeginRailDrag()
        {
            if (_railDragging) return;
            _railDragging = true;
            _railTarget = null;
            _autoHide.Hold();
            if (_railState.PointerLeft()) ApplyRail(false);
            Mouse.OverrideCursor = Cursors.SizeAll;
        }

        public void MoveRailDrag(Point at)
        {
            if (!_railDragging) return;
            // No edge near the pointer hides the guide, and a drop there leaves the rail where it
            // is.
            _railTarget = AlertRailEdges.EdgeAt(ActualWidth, ActualHeight, at.X, at.Y);
            if (_railTarget.HasValue)
            {
                ShowRailGuide(_railTarget.Value);
                return;
            }
            railGuide.Visibility = Visibility.Collapsed;
        }

        public void DropRailDrag(bool commit)
        {
            if (!_railDragging) return;
            _railDragging = false;
            _autoHide.Release();
            // The target is kept before the fields are cleared, so the commit below still sees it.
            AlertRailEdge? target = _railTarget;
            _railTarget = null;
            railGuide.Visibility = Visibility.Collapsed;
            Mouse.OverrideCursor = null;
            // Setting RailEdge reapplies the edge and the rail layout.
            if (commit && target.HasValue) RailEdge = target.Value;
            // The pointer leave that was ignored during the drag is replayed now.
            if (_railState.PointerLeft()) ApplyRail(false);
        }

        /// <summary>
        /// Null whenever no drag is under way.
        /// </summary>
        public AlertRailEdge? RailDragTarget => _railDragging ? _railTarget : null;

        /// Shows where the rail would land, as a collapsed rail's outline on that edge.
        private void ShowRailGuide(AlertRailEdge edge)
        {
            // The guide is a collapsed rail's outline on the target edge: 44 wide on a side, 45
            // high on top or bottom, with a 2-pixel border on its inner side.
            bool row = AlertRailEdges.IsRow(edge);
            double size = row ? RailCollapsedRow : RailCollapsedWidth;
            railGuide.HorizontalAlignment = (edge == AlertRailEdge.Left) ? HorizontalAlignment.Left
                : (edge == AlertRailEdge.Right) ? HorizontalAlignment.Right
                : HorizontalAlignment.Stretch;
            railGuide.VerticalAlignment = (edge == AlertRailEdge.Bottom) ? VerticalAlignment.Bottom
                : (edge == AlertRailEdge.Top) ? VerticalAlignment.Top
                : VerticalAlignment.Stretch;
            railGuide.Width = row ? double.NaN : size;
            railGuide.Height = row ? size : double.NaN;
            switch (edge)
            {
                case AlertRailEdge.Left: railGuide.BorderThickness = new Thickness(0, 0, 2, 0); break;
                case AlertRailEdge.Top: railGuide.BorderThickness = new Thickness(0, 0, 0, 2); break;
                case AlertRailEdge.Bottom: railGuide.BorderThickness = new Thickness(0, 2, 0, 0); break;
                default: railGuide.BorderThickness = new Thickness(2, 0, 0, 0); break;
            }
            railGuide.Visibility = Visibility.Visible;
        }
    }
}
