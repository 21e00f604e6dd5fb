using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Shapes;
using System.Windows.Threading;
using CyleNia.TIProGUI.ModernTheme;
using Rectangle = System.Drawing.Rectangle;

namespace CyleNia.TIProGUI.ToolbarV2 {
    /// <summary>
    /// The new toolbar. It draws the same menus as the classic one, but from
    /// the shared <see cref="ToolbarModel"/>, and follows the modern theme.
    /// </summary>
    public partial class ToolbarV2View : UserControl {
        private readonly ToolbarModel _model;
        private readonly DispatcherTimer _timer;
        private readonly ToolbarEntry _overflow = ToolbarEntry.OverflowMenu();
        private readonly Dictionary<BrokerageStart, ToolbarEntry> _brokerageRows =
            new Dictionary<BrokerageStart, ToolbarEntry>();
        private bool _fitPending;
        private bool _fitDeferred;
        private string _fitSignature = "";
        /// <summary>
        /// Keeps a fit that never settles from being asked for again and again
        /// in a short time.
        /// </summary>
        private readonly FitGuard _fitGuard = new FitGuard();
        private bool _fitLoopLogged;
        private bool _barFitFailureLogged;
        private bool _indicesHiddenByFit;
        private bool _anchorFailureLogged;
        private bool _syncFailureLogged;
        private MenuItem _pressedOn;

        /// <summary>The clock the menus' timing is read from.</summary>
        public Func<DateTime> UtcNow { get; set; } = () => DateTime.UtcNow;
        public DateTime LastMenuOpenedUtc { get; private set; } = DateTime.MinValue;
        /// <summary>
        /// The screen's work area at a point, in device pixels.
        /// </summary>
        public Func<System.Drawing.Point, System.Drawing.Rectangle> WorkAreaAt { get; set; } =
            point => System.Windows.Forms.Screen.FromPoint(point).WorkingArea;
        ModernPalette _lastDark = ModernPalette.Dark;
        DateTime _accountClosedUtc = DateTime.MinValue;

        /// <summary>
        /// The handler that plays each ring's pulse, kept so Unloaded can take
        /// off exactly the one that was put on.
        /// </summary>
        private readonly Dictionary<Ellipse, EventHandler> _pulseHandlers =
            new Dictionary<Ellipse, EventHandler>();

        public const double OverflowButtonWidth = 40;
        private bool _locateFailureLogged;
        private bool _placementFailureLogged;
        private MenuItem _watchedAccountMenu;
        public const double LeastDropDownHeight = 190;
        public const double DropDownEdge = 8;
        private bool _fitFailureLogged;
        private DispatcherTimer _arrowTimer;
        private RepeatButton _arrowUnderPointer;
        public const string AccountMenuName = "accountMenuItem";
        private bool _accountOpenedFromIcon;
        private bool _threeDFailureLogged;
        private bool _pulseFailureLogged;
        public static readonly TimeSpan PulseLength = TimeSpan.FromMilliseconds(700);
        public static readonly TimeSpan AccountReopenGuard = TimeSpan.FromMilliseconds(250);

        public ToolbarV2View(ToolbarModel model) {
            _model = model ?? throw new ArgumentNullException(nameof(model));
            InitializeComponent();
            DataContext = _model;
            // Added with handledEventsToo, so the key and release guards also see events an
            // element inside has already marked handled.
            AddHandler(PreviewKeyDownEvent, new KeyEventHandler(OnPreviewKeyDown), true);
            AddHandler(PreviewMouseDownEvent, new MouseButtonEventHandler(OnPreviewMouseDown), true);
            AddHandler(PreviewMouseUpEvent, new MouseButtonEventHandler(OnPreviewMouseUp), true);

            // Two views of the model's one list: the menus, and the buttons.
            BarMenu.ItemsSource = new ListCollectionView(_model.Entries) {
                Filter = o => ((ToolbarEntry)o).IsMenu
            };
            BarButtons.ItemsSource = new ListCollectionView(_model.Entries) {
                Filter = o => !((ToolbarEntry)o).IsMenu,
                CustomSort = new ToolbarButtonOrder(_model.Entries)
            };
            IndexList.ItemsSource = _model.Indices;
            ConnectionList.ItemsSource = _model.Connection;
            BrokerageList.ItemsSource = _model.Brokerage;
            OverflowBar.ItemsSource = new[] { _overflow };
            // Only the width decides what fits; a change of height alone does not ask for a fit.
            Bar.SizeChanged += (s, e) => { if (e.WidthChanged) RequestFit(); };
            _model.Entries.CollectionChanged += (s, e) => RequestFit();
            _model.Brokerage.CollectionChanged += (s, e) => RequestFit();
            _model.Indices.CollectionChanged += (s, e) => RequestFit();
            // Checking the button opens the card again through the IsOpen binding, after the
            // card's own colour dialog closes.
            UpDownCardView.OwnColorDialogClosed += () => Dispatcher.BeginInvoke(
                DispatcherPriority.Background, new Action(() => UpDownButton.IsChecked = true));
            ApplyFont();
            _model.FontChanged += (s, e) => {
                ApplyFont();
                // A wider or narrower font is a different width for every
                // entry and chip in it - the check should not have to wait for
                // some other change to run, or for the next click.
                RequestFit();
            };
            ModernThemeService.Register(Resources);
            BarMenu.AddHandler(AccountIconButton.OpenChangeRequestedEvent,
                new EventHandler<OpenChangeRequestedEventArgs>(OnAccountIconRequest));
            BarMenu.AddHandler(MenuItem.SubmenuOpenedEvent,
                new RoutedEventHandler(OnBarSubmenuOpened), true);
            // Background priority, so reading the classic toolbar does not get
            // in the way of painting.
            _timer = new DispatcherTimer(DispatcherPriority.Background) {
                Interval = TimeSpan.FromMilliseconds(400)
            };
            _timer.Tick += (s, e) => { SafeSync(); UpdateAccountIcon();
                ShowThreeD(); CheckFit(); };
            Loaded += (s, e) => {
                // Back on every load: Unloaded takes it off, and this same
                // view can be put away and brought back.
                ModernThemeService.Unregister(Resources);
                ModernThemeService.Register(Resources);
                // Taken off first, so a second Loaded without an Unloaded between them does not
                // subscribe twice.
                ModernThemeService.Changed -= OnThemeChanged;
                ModernThemeService.Changed += OnThemeChanged;
                ShowMode();
                ApplyHostScale();
                SafeSync();
                _timer.Start();
                RequestFit();
            };
            Unloaded += (s, e) => {
                _timer.Stop();
                ModernThemeService.Unregister(Resources);
                ModernThemeService.Changed -= OnThemeChanged;
            };
            ShowMode();
        }

        /// <summary>
        /// Filled by each fit that gets past its checks; empty while nothing is overflowed.
        /// </summary>
        public IList<ToolbarEntry> OverflowedEntries => _overflow.Children;
        public bool IsOverflowShown => OverflowBar.Visibility == Visibility.Visible;
        public bool AreIndicesHidden => IndexList.Visibility != Visibility.Visible;
        /// <summary>
        /// Counts every call, including those that return without fitting.
        /// </summary>
        public int FitsMade { get; private set; }

        private void RequestFit() {
            if (_fitPending) return;
            // A fit that keeps asking for itself is a runaway: it waits until
            // the guard lets it through again.
            if (!_fitGuard.Allow(DateTime.UtcNow)) {
                if (!_fitLoopLogged) {
                    _fitLoopLogged = true;
                    ToolbarLog.Info("the fit of the bar to its window is not settling (30 fits in 2 s); " +
                        "it will not be asked for again for 5 s, and the bar keeps what it shows");
                }
                return;
            }
            _fitPending = true;
            // At Loaded priority, so the fit runs after pending layout. Any number of requests
            // before it runs collapse into this one call.
            Dispatcher.BeginInvoke(DispatcherPriority.Loaded, new Action(FitBar));
        }

        /// <summary>
        /// On every tick: a fit is asked for only when what the bar shows has
        /// changed, or when the last fit had to wait for an open drop-down.
        /// </summary>
        private void CheckFit() {
            // For example "&File+|&Help-#Bb#3#Tahoma13#1024". Width is rounded to whole pixels, so
            // sub-pixel changes in width do not ask for a fit.
            string signature =
                string.Join("|", _model.Entries.Select(e => e.AccessText + (e.IsAvailable ? "+" : "-"))) +
                "#" + string.Join("", _model.Brokerage.Select(b => b.IsAvailable ? "B" : "b")) +
                "#" + _model.Indices.Count(i => i.IsShown) +
                "#" + _model.FontFamilyName + _model.FontPixels +
                "#" + Math.Round(Bar.ActualWidth);
            if (signature != _fitSignature || _fitDeferred) RequestFit();
        }

        private bool AnyMenuOpen() {
            foreach (ItemsControl list in new ItemsControl[] { BarMenu, OverflowBar })
                for (int i = 0; i < list.Items.Count; ++i) {
                    MenuItem mi = list.ItemContainerGenerator.ContainerFromIndex(i) as MenuItem;
                    if (mi != null && mi.IsSubmenuOpen) return true;
                }
            return false;
        }

        /// <summary>
        /// What an element holds of the bar's width: what it draws plus its own
        /// margin.
        /// </summary>
        private static double Occupied(FrameworkElement element) =>
            element == null || element.Visibility == Visibility.Collapsed
                ? 0 : element.ActualWidth + element.Margin.Left + element.Margin.Right;

        public void FitBar() {
            // Cleared first, so a request made while this fit runs (the entries' flags change
            // here) queues a new fit instead of being dropped.
            _fitPending = false;
            ++FitsMade;
            try {
                // Before the first layout the width is 0 and there is nothing to measure. The
                // signature is left as it was, so a later tick asks again.
                if (!IsLoaded || Bar.ActualWidth <= 0) return;
                // Rearranging the bar under an open drop-down would close it;
                // the fit waits until none is open.
                if (AnyMenuOpen()) { _fitDeferred = true; return; }
                // Cleared only once no drop-down is open, so CheckFit keeps asking on every tick
                // until then.
                _fitDeferred = false;
                // Everything is put back on the bar first: only what is shown
                // has a container, and so a width.
                foreach (ToolbarEntry entry in _model.Entries) entry.IsOverflowed = false;
                foreach (BrokerageStart start in _model.Brokerage) start.IsOverflowed = false;
                IndexList.Visibility = Visibility.Visible;
                OverflowBar.Visibility = Visibility.Collapsed;
                // The Account icon is collapsed in the template until made visible; it is shown
                // before measuring so its width counts in the menu's width.
                UpdateAccountIcon();
                Bar.UpdateLayout();
                List<FitItem> items = new List<FitItem>();
                foreach (ToolbarEntry entry in BarMenu.Items.OfType<ToolbarEntry>())
                    AddFitItem(items, new FitItem { Entry = entry },
                        BarMenu.ItemContainerGenerator.ContainerFromItem(entry) as FrameworkElement);
                foreach (BrokerageStart start in _model.Brokerage)
                    AddFitItem(items, new FitItem { Brokerage = start },
                        BrokerageList.ItemContainerGenerator.ContainerFromItem(start) as FrameworkElement);
                foreach (ToolbarEntry entry in BarButtons.Items.OfType<ToolbarEntry>())
                    AddFitItem(items, new FitItem { Entry = entry },
                        BarButtons.ItemContainerGenerator.ContainerFromItem(entry) as FrameworkElement);
                // The 12 is the Bar's padding of 6 on each side. The 4 is BrokerageList's left
                // margin: only its items' widths are counted, so the list's own margin is added
                // whenever at least one Brokerage Plus button is shown.
                double required = 12
                    + Occupied(ConnectionList) + Occupied(LightButton) + Occupied(SoftButton)
                    + Occupied(DarkButton) + Occupied(AccentButton) + Occupied(UpDownButton)
                    + Occupied(ThreeDButton)
                    + Occupied(IndexList)
                    + (items.Any(i => i.Brokerage != null) ? 4 : 0)
                    + items.Sum(i => i.Width);
                double available = Bar.ActualWidth;
                bool hideIndices = false;
                double firstPass = required;
                // The indices go before any entry does. With 800 available, 900 wanted and 150 of
                // it indices, hiding them alone gives 750, and nothing is overflowed.
                if (required > available) { hideIndices = true; required -= Occupied(IndexList); }
                HashSet<FitItem> overflow = new HashSet<FitItem>();
                if (required > available) {
                    // The overflow button only appears once something is moved into it, so its 40
                    // pixels are counted only here. With 800 available and 850 wanted, the target
                    // becomes 890, and items come off until the total is 800 or less.
                    required += OverflowButtonWidth;
                    // Items are taken off from the end: buttons first, then Brokerage Plus, then
                    // menus from the right. Index 0 is never moved, so the first menu stays on the
                    // bar even when the rest still does not fit.
                    for (int i = items.Count - 1; i > 0 && required > available; --i) {
                        overflow.Add(items[i]);
                        required -= items[i].Width;
                    }
                }
                IndexList.Visibility = hideIndices ? Visibility.Collapsed : Visibility.Visible;
                // Logged only when the indices change state, not on every fit.
                if (hideIndices != _indicesHiddenByFit) {
                    _indicesHiddenByFit = hideIndices;
                    ToolbarLog.Info("the bar " + (hideIndices ? "took the indices off" : "put the indices back") +
                        ": its entries want " + Math.Round(firstPass) + " of " + Math.Round(available) + " pixels with them");
                }
                _overflow.Children.Clear();
                // The overflow menu lists items in their bar order, not in the order they were
                // taken off.
                foreach (FitItem item in items.Where(overflow.Contains)) {
                    if (item.Entry != null) {
                        item.Entry.IsOverflowed = true;
                        _overflow.Children.Add(item.Entry);
                    } else {
                        item.Brokerage.IsOverflowed = true;
                        _overflow.Children.Add(BrokerageRow(item.Brokerage));
                    }
                }
                OverflowBar.Visibility = overflow.Count > 0 ? Visibility.Visible : Visibility.Collapsed;
                // This must be built exactly like the signature in CheckFit. If the two differ,
                // every tick sees a change and asks for a fit. It is only set after a fit that got
                // this far, so a fit that returned early is tried again.
                _fitSignature =
                    string.Join("|", _model.Entries.Select(e => e.AccessText + (e.IsAvailable ? "+" : "-"))) +
                    "#" + string.Join("", _model.Brokerage.Select(b => b.IsAvailable ? "B" : "b")) +
                    "#" + _model.Indices.Count(i => i.IsShown) +
                    "#" + _model.FontFamilyName + _model.FontPixels +
                    "#" + Math.Round(Bar.ActualWidth);
            } catch (Exception exc) {
                // A fit that fails keeps the bar as it was; logged once, since
                // it would fail the same way on every tick.
                if (_barFitFailureLogged) return;
                _barFitFailureLogged = true;
                ToolbarLog.Error("fitting the bar to its window failed (it keeps what it shows; not logged again)", exc);
            }
        }

        private static void AddFitItem(List<FitItem> items, FitItem item, FrameworkElement container) {
            item.Width = Occupied(container);
            // An item with no width (collapsed, or with no container yet) is left out, and so is
            // never moved into the overflow menu.
            if (item.Width > 0) items.Add(item);
        }

        private ToolbarEntry BrokerageRow(BrokerageStart start) {
            // One row for each Brokerage Plus start, kept across fits, so the overflow menu gets
            // the same row each time.
            if (!_brokerageRows.TryGetValue(start, out ToolbarEntry row)) {
                row = ToolbarEntry.ForAction("Brokerage Plus", () => {
                    // Measured now, before anything on the bar changes: where
                    // the overflow menu is right now is where the drop-down goes.
                    System.Drawing.Point? menuAt = ScreenPointUnder(OverflowBar);
                    Dispatcher.BeginInvoke(DispatcherPriority.Background, new Action(() =>
                        Run("the click on Brokerage Plus", () => start.Open(menuAt))));
                });
                _brokerageRows[start] = row;
            }
            return row;
        }

        /// <summary>The height this toolbar draws a bar of its font at.</summary>
        public double BarHeight => Math.Ceiling(_model.FontPixels * 1.35) + 14;

        public Func<double> HostScale { get; set; }

        /// <summary>
        /// Scales the bar from the monitor's scale to the host's scale.
        /// </summary>
        public void ApplyHostScale() {
            double host = HostScale == null ? 0 : HostScale();
            double dpi = VisualTreeHelper.GetDpi(this).DpiScaleX;
            // Both scales are factors of 96 dpi. A host at 1.25 on a monitor at 1.5 draws the bar
            // at 0.833. No host scale, or a zero one, leaves the bar at 1.
            double scale = host > 0 && dpi > 0 ? host / dpi : 1;
            // 100% is not worth a second check for every element of the bar.
            Bar.LayoutTransform = Math.Abs(scale - 1) < 0.01 ? Transform.Identity : new ScaleTransform(scale, scale);
        }

        protected override void OnDpiChanged(DpiScale oldDpiScaleInfo, DpiScale newDpiScaleInfo) {
            base.OnDpiChanged(oldDpiScaleInfo, newDpiScaleInfo);
            ApplyHostScale();
        }

        public ToolbarModel Model => _model;

        /// <summary>
        /// What this bar lets go of, so the model's handlers do not outlive
        /// the view.
        /// </summary>
        public void Detach() {
            _timer.Stop();
            // The Account menu's open state is watched per menu; this bar
            // takes off only the handler it put on.
            if (_watchedAccountMenu != null)
                SubmenuOpenProperty.RemoveValueChanged(_watchedAccountMenu, OnAccountSubmenuOpenChanged);
            _watchedAccountMenu = null;
            ModernThemeService.Unregister(Resources);
            ModernThemeService.Changed -= OnThemeChanged;
        }

        void ApplyFont() {
            FontFamily = new FontFamily(_model.FontFamilyName);
            FontSize = _model.FontPixels;
        }

        void OnItemClick(object sender, RoutedEventArgs e) {
            MenuItem item = sender as MenuItem;
            // Click bubbles from a drop-down's row up through every MenuItem above it, each with
            // this handler. Only the item that was clicked acts.
            if (item == null || e.OriginalSource != sender) return;
            ToolbarEntry entry = item.DataContext as ToolbarEntry;
            if (entry == null || entry.IsMenu || entry.IsSeparator) return;
            e.Handled = true;
            // Queued at Background priority, so the menu's own handling of the click is done
            // before the entry's action runs.
            Dispatcher.BeginInvoke(DispatcherPriority.Background,
                new Action(() => Click(entry)));
        }

        void Click(ToolbarEntry entry) {
            Run("the click on '" + entry.Text + "'", entry.Invoke);
        }

        static void Run(string what, Action action) {
            try {
                action();
            } catch (Exception exc) {
                // A click that fails is logged and handed to the application's
                // own error handling; the bar keeps running.
                ToolbarLog.Error(what + " threw", exc);
                System.Windows.Forms.Application.OnThreadException(exc);
            }
        }

        /// <summary>
        /// The screen, device pixels, under a point the model measures in the
        /// host window's own units. <c>null</c> until the view is inside a
        /// window.
        /// </summary>
        public Func<System.Drawing.Point, System.Drawing.Point> HostPointToScreen { get; set; }
        void OnBrokerageClick(object sender, RoutedEventArgs e) {
            FrameworkElement element = (FrameworkElement)sender;
            BrokerageStart start = element.DataContext as BrokerageStart;
            if (start == null) return;
            ToolbarLog.Info("the Brokerage Plus button was clicked on the WPF toolbar");
            // Measured here, now, before the click is run.
            System.Drawing.Point? menuAt = ScreenPointUnder(element);
            Dispatcher.BeginInvoke(DispatcherPriority.Background,
                new Action(() => Run("the click on Brokerage Plus", () => start.Open(menuAt))));
        }

        /// <summary>
        /// Where to put a card dropped down under an element, in screen device
        /// pixels: the bottom-left corner of it.
        /// </summary>
        System.Drawing.Point? ScreenPointUnder(FrameworkElement element) {
            try {
                if (HostPointToScreen == null) return null;
                // Two units under the element's bottom-left corner, relative to this view.
                Point point = element.TransformToAncestor(this).Transform(
                    new Point(0, element.ActualHeight + 2));
                double dpi = VisualTreeHelper.GetDpi(this).DpiScaleX;
                if (dpi <= 0) dpi = 1;
                // Device-independent units times the X scale: 100 at 1.5 is 150. The X scale is
                // used for both axes.
                return HostPointToScreen(new System.Drawing.Point(
                    (int)Math.Round(point.X * dpi), (int)Math.Round(point.Y * dpi)));
            } catch (Exception exc) {
                if (_anchorFailureLogged) return null;
                _anchorFailureLogged = true;
                ToolbarLog.Error("working out where the Brokerage Plus menu goes failed (it opens where the extension puts it; not logged again)", exc);
                return null;
            }
        }

        void OnIndexMouseDown(object sender, MouseButtonEventArgs e) {
            IndexChip chip = ((FrameworkElement)sender).DataContext as IndexChip;
            // Exactly a double click; a third click does nothing.
            if (chip != null && e.ClickCount == 2)
                Dispatcher.BeginInvoke(DispatcherPriority.Background,
                    new Action(() => Run("the double click on " + chip.Symbol, chip.DoubleClick)));
        }

        /// <summary>
        /// Every release is a click: the two releases of a double click run Click twice, besides
        /// DoubleClick.
        /// </summary>
        void OnIndexMouseUp(object sender, MouseButtonEventArgs e) {
            IndexChip chip = ((FrameworkElement)sender).DataContext as IndexChip;
            if (chip != null)
                Dispatcher.BeginInvoke(DispatcherPriority.Background,
                    new Action(() => Run("the click on " + chip.Symbol, chip.Click)));
        }

        void SafeSync() {
            try { _model.Sync(); }
            catch (Exception exc) {
                // Logged once: it would fail again every 400 milliseconds.
                if (_syncFailureLogged) return;
                _syncFailureLogged = true;
                ToolbarLog.Error("reading the classic toolbar failed (the bar keeps what it has; not logged again)", exc);
            }
        }

        static MenuItem MenuItemOf(object source) {
            // Text content such as a Run is not a Visual, and VisualTreeHelper cannot take it, so
            // the logical parent is used for it.
            for (DependencyObject visual = source as DependencyObject; visual != null;
                visual = visual is Visual
                    ? VisualTreeHelper.GetParent(visual)
                    : LogicalTreeHelper.GetParent(visual)) {
                if (visual is MenuItem menu) return menu;
            }
            return null;
        }

        DateTime _lastIgnoredLogUtc = DateTime.MinValue;

        /// <summary>
        /// Logs a menu choice that was ignored, at most once a second.
        /// </summary>
        void LogIgnored(string what) {
            DateTime now = UtcNow();
            if (now - _lastIgnoredLogUtc < TimeSpan.FromSeconds(1)) return;
            _lastIgnoredLogUtc = now;
            ToolbarLog.Info("a menu choice was ignored, it was not a click: " + what);
        }

        void OnPreviewKeyDown(object sender, KeyEventArgs e) {
            MenuItem menu = MenuItemOf(e.OriginalSource);
            if (menu == null || !(menu.DataContext is ToolbarEntry)) return;
            if (!ToolbarActivation.IgnoreKey(e.Key, e.IsRepeat, menu.Role,
                    UtcNow() - LastMenuOpenedUtc)) return;
            e.Handled = true;
            LogIgnored((e.IsRepeat ? "a repeated " : "an ") + e.Key + " " +
                (UtcNow() - LastMenuOpenedUtc).TotalMilliseconds.ToString("0") +
                " ms after a menu opened, on '" + ((ToolbarEntry)menu.DataContext).Text + "'");
        }

        void OnPreviewMouseDown(object sender, MouseButtonEventArgs e) {
            if (e.ChangedButton != MouseButton.Left) return;
            _pressedOn = MenuItemOf(e.OriginalSource);
        }

        void OnPreviewMouseUp(object sender, MouseButtonEventArgs e) {
            if (e.ChangedButton != MouseButton.Left) return;
            MenuItem menu = MenuItemOf(e.OriginalSource);
            MenuItem pressedOn = _pressedOn;
            // Cleared on every left release, so a press on one menu never counts for a release
            // that comes later.
            _pressedOn = null;
            if (menu == null || !(menu.DataContext is ToolbarEntry)) return;
            if (!ToolbarActivation.IgnoreRelease(menu.Role, pressedOn == menu)) return;
            // Handling the release keeps the menu from acting on it.
            e.Handled = true;
            LogIgnored("a mouse button pressed elsewhere was let go on '" +
                ((ToolbarEntry)menu.DataContext).Text + "'");
        }

        /// <summary>
        /// A drop-down opened: the time is noted for the key guard, the entry
        /// is told, and the drop-down is placed.
        /// </summary>
        void OnSubmenuOpened(object sender, RoutedEventArgs e) {
            MenuItem item = sender as MenuItem;
            // SubmenuOpened bubbles from nested submenus to their parents as well; each item
            // places only its own drop-down.
            if (item == null || e.OriginalSource != sender) return;
            LastMenuOpenedUtc = UtcNow();
            ToolbarEntry entry = item.DataContext as ToolbarEntry;
            if (entry != null) entry.Open();
            PlacePopup(item);
        }

        /// <summary>
        /// Where the drop-down goes, in device pixels: under the item for a
        /// top-level menu, beside it for a submenu, and capped by the screen
        /// when the whole drop-down does not fit
        /// (<see cref="FitToScreen"/>).
        /// </summary>
        void PlacePopup(MenuItem item) {
            Popup popup = item.Template?.FindName("PART_Popup", item) as Popup;
            if (popup == null) return;
            bool onTheBar = item.Role == MenuItemRole.TopLevelHeader;
            // A top-level menu with an icon drops down from past the icon.
            FrameworkElement icon = onTheBar
                ? item.Template?.FindName("accountIcon", item) as FrameworkElement : null;
            // Occupied adds the icon's right margin of 4; a collapsed icon gives 0.
            double offset = icon == null ? 0 : Occupied(icon);
            // Under a top-level menu, 3 pixels up. Beside a submenu's item, 6 pixels left and 5
            // up.
            Point? topLeft = onTheBar
                ? PlaceAt(item, popup, new Point(offset, item.ActualHeight), 0, -3)
                : PlaceAt(item, popup, new Point(item.ActualWidth, 0), -6, -5);
            ContentControl surface = item.Template?.FindName("Surface", item) as ContentControl;
            if (topLeft.HasValue && surface != null)
                FitToScreen(item, popup, surface, topLeft.Value, onTheBar);
        }

        /// <summary>
        /// Puts the popup at an absolute position on the screen, relative to a
        /// point of the target, and returns that position in device pixels.
        /// <c>null</c> when the target is not on a screen - the popup keeps
        /// its own placement then.
        /// </summary>
        Point? PlaceAt(FrameworkElement target, Popup popup, Point pointOfTarget, double dx, double dy) {
            try {
                // PointToScreen throws for an element that is not in a window, so that case is
                // answered with null here.
                if (PresentationSource.FromVisual(target) == null) return null;
                double dpi = VisualTreeHelper.GetDpi(target).DpiScaleX;
                if (dpi <= 0) dpi = 1;
                Point atScreen = target.PointToScreen(pointOfTarget);
                popup.Placement = PlacementMode.Absolute;
                // PointToScreen answers in device pixels, while an Absolute popup's offsets are in
                // device-independent units. At scale 1.5, a point at 1500 pixels becomes an offset
                // of 1000.
                popup.HorizontalOffset = (atScreen.X + dx) / dpi;
                popup.VerticalOffset = (atScreen.Y + dy) / dpi;
                // Device pixels, as FitToScreen compares them with the work area.
                return new Point(atScreen.X + dx, atScreen.Y + dy);
            } catch (Exception exc) {
                if (_placementFailureLogged) return null;
                _placementFailureLogged = true;
                ToolbarLog.Error("placing a drop-down failed (it keeps WPF's own placement; not logged again)", exc);
                return null;
            }
        }

        /// <summary>
        /// Measures what the drop-down wants and, only when that does not fit
        /// between the anchor and the bottom of the work area, caps its height
        /// so it scrolls. A drop-down from the bar gets the room below it; a
        /// submenu may also move up to use the whole work area.
        /// </summary>
        void FitToScreen(FrameworkElement target, Popup popup, ContentControl surface, Point topLeftPixels, bool onTheBar) {
            try {
                System.Drawing.Rectangle workArea = WorkAreaAt(new System.Drawing.Point(
                    (int)Math.Round(topLeftPixels.X), (int)Math.Round(topLeftPixels.Y)));
                double cardScale = HostScale == null ? 1 : HostScale();
                if (cardScale <= 0) cardScale = 1;
                double dpi = VisualTreeHelper.GetDpi(target).DpiScaleX;
                if (dpi <= 0) dpi = 1;
                // Measure uncapped: otherwise a drop-down the screen is too
                // short for only ever reports the room it is being given.
                surface.MaxHeight = double.PositiveInfinity;
                // Back to the top, so a drop-down opened again does not measure or show from where
                // it was last scrolled.
                if (surface.Content is ScrollViewer scroll) scroll.ScrollToTop();
                surface.Measure(new Size(double.PositiveInfinity, double.PositiveInfinity));
                // DesiredSize is in device-independent units; the host scale turns it into pixels.
                // A 600-unit menu at scale 1.5 wants 900 pixels.
                double wanted = surface.DesiredSize.Height * cardScale;
                // Kept a little off the bottom edge of the work area.
                double roomBelow = workArea.Bottom - DropDownEdge - topLeftPixels.Y;
                // A drop-down that fits keeps the uncapped height set above, so a cap from an
                // earlier, longer opening does not stay.
                if (wanted <= roomBelow) return;
                double roomThere;
                if (onTheBar) {
                    roomThere = roomBelow;
                } else {
                    roomThere = workArea.Height - 2 * DropDownEdge;
                    // For example, a work area from 0 to 1040 gives 1024 of room. A 900-pixel menu
                    // anchored at 200 is moved up to max(8, min(200, 1040 - 8 - 900)) = 132.
                    double space = Math.Min(wanted, roomThere);
                    // Up by what it does not fit, but not above the work area.
                    double top = Math.Max(workArea.Top + DropDownEdge,
                        Math.Min(topLeftPixels.Y, workArea.Bottom - DropDownEdge - space));
                    popup.VerticalOffset = top / dpi;
                }
                // Never below 190 units, even where the room is smaller, so the drop-down may then
                // pass the screen's edge. With 832 pixels of room at host scale 1.5, the cap is
                // 832 / 1.5 = 554.7.
                surface.MaxHeight = Math.Max(LeastDropDownHeight, roomThere / cardScale);
            } catch (Exception exc) {
                if (_fitFailureLogged) return;
                _fitFailureLogged = true;
                ToolbarLog.Error("fitting a drop-down to the screen failed (it keeps its own height; not logged again)", exc);
            }
        }

        /// <summary>
        /// Enables each of the drop-down's two scroll arrows only while there
        /// is something to scroll to in its direction.
        /// </summary>
        void OnMenuScrollChanged(object sender, ScrollChangedEventArgs e) {
            ScrollViewer scroll = sender as ScrollViewer;
            if (scroll == null || scroll.Template == null) return;
            RepeatButton up = scroll.Template.FindName("up", scroll) as RepeatButton;
            RepeatButton down = scroll.Template.FindName("down", scroll) as RepeatButton;
            // Half a pixel of slack, since the offset may stop just short of an end.
            if (up != null) up.IsEnabled = scroll.VerticalOffset > 0.5;
            if (down != null) down.IsEnabled = scroll.VerticalOffset < scroll.ScrollableHeight - 0.5;
        }

        /// <summary>
        /// Scrolls a drop-down while the pointer rests on one of its arrows.
        /// </summary>
        void OnScrollArrowEnter(object sender, MouseEventArgs e) {
            _arrowUnderPointer = sender as RepeatButton;
            // One timer for all arrows, made on first use. It scrolls a line every 40 ms while the
            // pointer rests on an arrow.
            if (_arrowTimer == null) {
                _arrowTimer = new DispatcherTimer(DispatcherPriority.Input) {
                    Interval = TimeSpan.FromMilliseconds(40)
                };
                _arrowTimer.Tick += (s, args) => ScrollUnderPointer();
            }
            _arrowTimer.Start();
        }

        void OnScrollArrowLeave(object sender, MouseEventArgs e) {
            StopArrowTimer();
        }

        void StopArrowTimer() {
            if (_arrowTimer != null) _arrowTimer.Stop();
            _arrowUnderPointer = null;
        }

        void ScrollUnderPointer() {
            try {
                RepeatButton arrow = _arrowUnderPointer;
                ScrollViewer scroll = arrow != null && arrow.IsVisible
                    ? arrow.TemplatedParent as ScrollViewer : null;
                // An arrow that is no longer shown (its drop-down has closed) stops the timer
                // here.
                if (scroll == null) { StopArrowTimer(); return; }
                // Any arrow other than the up arrow scrolls down.
                if (arrow.Command == ScrollBar.LineUpCommand) scroll.LineUp(); else scroll.LineDown();
            } catch (Exception exc) {
                StopArrowTimer();
                ToolbarLog.Error("scrolling a drop-down failed", exc);
            }
        }

        /// <summary>The theme the moon returns this bar to, once the bar has shown the other two.</summary>
        public ModernPalette LastDarkTheme => _lastDark;

        public void SetMode(Mode mode) {
            ModernPalette target = mode == Mode.Light ? ModernPalette.Light
                : mode == Mode.SoftLight ? ModernPalette.SoftLight : _lastDark;
            if (ModernThemeService.Current != target) {
                ToolbarLog.Info("the " + (mode == Mode.SoftLight ? "dimmed sun" : mode == Mode.Light ? "sun" : "moon")
                    + " on the WPF toolbar switched the theme to " + target.Name);
                ModernThemeService.Set(target);
            }
            // Run even when the theme did not change: the click has already toggled the button,
            // and only this sets all three back to the current theme.
            ShowMode();
        }

        void OnLightClick(object sender, RoutedEventArgs e) {
            Run("the click on the sun", () => SetMode(Mode.Light));
        }

        void OnSoftClick(object sender, RoutedEventArgs e) {
            Run("the click on the dimmed sun", () => SetMode(Mode.SoftLight));
        }

        void OnDarkClick(object sender, RoutedEventArgs e) {
            Run("the click on the moon", () => SetMode(Mode.Dark));
        }

        void OnThemeChanged(object sender, EventArgs e) {
            // The theme service may raise Changed from another thread.
            if (!Dispatcher.CheckAccess()) {
                Dispatcher.BeginInvoke(DispatcherPriority.Background, new Action(ShowMode));
                return;
            }
            ShowMode();
        }

        void ShowMode() {
            ModernPalette palette = ModernThemeService.Current;
            // Only a palette that is not light is remembered, so the moon always goes back to the
            // last dark one shown. A null palette shows the moon checked.
            if (palette != null && !palette.IsLight) _lastDark = palette;
            bool soft = palette == ModernPalette.SoftLight;
            bool light = palette != null && palette.IsLight && !soft;
            LightButton.IsChecked = light;
            SoftButton.IsChecked = soft;
            DarkButton.IsChecked = !light && !soft;
        }

        /// <summary>
        /// Puts an icon's card under it, its right edge lined up with the
        /// icon's.
        /// </summary>
        void PlaceCardUnder(FrameworkElement button, Popup popup) {
            FrameworkElement card = popup.Child as FrameworkElement;
            // The same host scale as the drop-downs.
            double scale = HostScale == null ? 1 : HostScale();
            if (scale <= 0) scale = 1;
            double extraWidth = 0;
            if (card != null) {
                card.Measure(new Size(double.PositiveInfinity, double.PositiveInfinity));
                // For example, a card 210 wide at scale 1.25 moves 250 pixels left of the button's
                // bottom-right corner.
                extraWidth = Math.Max(0, card.DesiredSize.Width - 10) * scale;
            }
            PlaceAt(button, popup, new Point(button.ActualWidth, button.ActualHeight), -extraWidth, -3);
        }

        /// <summary>The Account menu's entry.</summary>
        public ToolbarEntry AccountEntry => _model.Entries.FirstOrDefault(
            e => e.IsMenu && e.Source.Name == AccountMenuName);

        /// <summary>The menu item holding the Account icon.</summary>
        MenuItem AccountMenuItem() {
            ToolbarEntry entry = AccountEntry;
            return entry == null
                ? null : BarMenu.ItemContainerGenerator.ContainerFromItem(entry) as MenuItem;
        }

        /// <summary>The icon of the Account menu's item, once the row has been drawn.</summary>
        public AccountIconButton AccountIcon {
            get {
                MenuItem item = AccountMenuItem();
                return item?.Template?.FindName("accountIcon", item) as AccountIconButton;
            }
        }

        /// <summary>
        /// Whether the Account icon is on the bar and visible.
        /// </summary>
        public bool IsAccountIconShown {
            get {
                AccountIconButton icon = AccountIcon;
                return icon != null && icon.IsVisible;
            }
        }

        /// <summary>
        /// Keeps the Account icon shown.
        /// </summary>
        void UpdateAccountIcon() {
            AccountIconButton icon = AccountIcon;
            if (icon != null && icon.Visibility != Visibility.Visible)
                icon.Visibility = Visibility.Visible;
        }

        /// <summary>
        /// The icon wants its menu shown or hidden; where the menu goes is
        /// worked out with <see cref="PlacePopup"/>.
        /// </summary>
        void OnAccountIconRequest(object sender, OpenChangeRequestedEventArgs e) {
            e.Handled = true;
            bool open = e.Open;
            // An open asked for within 250 ms of the Account menu closing is dropped, so the click
            // that closed it does not open it again.
            if (open && UtcNow() - _accountClosedUtc < AccountReopenGuard) return;
            Run("the click on the Account icon", () => {
                if (open) OpenAccountMenu(); else CloseAccountMenu();
            });
        }

        /// <summary>
        /// Opens the Account menu, as a click on its icon does.
        /// </summary>
        public bool OpenAccountMenu() {
            MenuItem item = AccountMenuItem();
            if (item == null || !item.IsEnabled) return false;
            ToolbarLog.Info("the Account icon was clicked on the WPF toolbar");
            // Read when the menu closes: only then does focus go back to the icon.
            _accountOpenedFromIcon = true;
            // Focused first, so the keyboard works in the drop-down that opens.
            item.Focus();
            item.IsSubmenuOpen = true;
            return true;
        }

        public void CloseAccountMenu() {
            MenuItem item = AccountMenuItem();
            if (item != null) item.IsSubmenuOpen = false;
        }

        /// <summary>
        /// The MenuItem holding the top-level menu with this name, while it is
        /// on the bar.
        /// </summary>
        MenuItem MenuHeader(string menuName) {
            ToolbarEntry entry = _model.Entries.FirstOrDefault(e => e.IsMenu && !e.IsOverflowed
                && e.Source != null && e.Source.Name == menuName);
            return entry == null ? null : BarMenu.ItemContainerGenerator.ContainerFromItem(entry) as MenuItem;
        }

        /// <summary>
        /// An element's whole rectangle, in device pixels on the screen, or
        /// empty when it is not shown.
        /// </summary>
        static Rectangle ScreenBounds(FrameworkElement element) {
            if (element == null || !element.IsVisible
                || element.ActualWidth <= 0 || element.ActualHeight <= 0)
                return Rectangle.Empty;
            // An element that is not in a window has no screen to be on.
            if (PresentationSource.FromVisual(element) == null) return Rectangle.Empty;
            Point a = element.PointToScreen(new Point(0, 0));
            Point b = element.PointToScreen(new Point(element.ActualWidth, element.ActualHeight));
            // Min and max of the two corners, so a transform that flips the element still gives a
            // rectangle with its left above and before its right.
            return Rectangle.FromLTRB(
                (int)Math.Round(Math.Min(a.X, b.X)), (int)Math.Round(Math.Min(a.Y, b.Y)),
                (int)Math.Round(Math.Max(a.X, b.X)), (int)Math.Round(Math.Max(a.Y, b.Y)));
        }

        /// <summary>
        /// Runs a lookup of a rectangle; a failure is answered as not shown and
        /// logged once.
        /// </summary>
        Rectangle Locate(string what, Func<Rectangle> look) {
            try {
                return look();
            } catch (Exception exc) {
                // One flag for every lookup, so only the first failure of any of them is logged.
                if (_locateFailureLogged) return Rectangle.Empty;
                _locateFailureLogged = true;
                ToolbarLog.Error("finding " + what + " on the screen failed (answered as not shown; not logged again)", exc);
                return Rectangle.Empty;
            }
        }

        /// <summary>The bar's own rectangle.</summary>
        public Rectangle BarBounds() =>
            Locate("the bar", () => ScreenBounds(Bar));

        /// <summary>One of the top-level menus, by its name.</summary>
        public Rectangle MenuBounds(string menuName) =>
            Locate("the " + menuName + " menu", () => ScreenBounds(MenuHeader(menuName)));

        /// <summary>The on-the-bar item of the button with this name.</summary>
        MenuItem ButtonItem(string buttonName) {
            ToolbarEntry entry = BarButtons.Items.OfType<ToolbarEntry>()
                .FirstOrDefault(e => !e.IsOverflowed && e.Source != null
                    && e.Source.Name == buttonName);
            return entry == null ? null
                : BarButtons.ItemContainerGenerator.ContainerFromItem(entry) as MenuItem;
        }

        /// <summary>One of the bar's buttons, by its name.</summary>
        public Rectangle ButtonBounds(string buttonName) =>
            Locate("the " + buttonName + " button", () => ScreenBounds(ButtonItem(buttonName)));

        /// <summary>
        /// Whether this top-level menu's drop-down is showing.
        /// </summary>
        public bool IsMenuOpen(string menuName) {
            try {
                MenuItem item = MenuHeader(menuName);
                return item != null && item.IsSubmenuOpen;
            } catch (Exception) { return false; }
        }

        /// <summary>Opens a top-level menu's drop-down, and leaves it open.</summary>
        public bool OpenMenu(string menuName) {
            try {
                MenuItem item = MenuHeader(menuName);
                if (item == null || !item.IsEnabled) return false;
                item.Focus();
                item.IsSubmenuOpen = true;
                return true;
            } catch (Exception exc) {
                ToolbarLog.Error("opening the " + menuName + " menu for the coach failed", exc);
                return false;
            }
        }

        /// <summary>Closes a top-level menu's drop-down, whichever way it got open.</summary>
        public void CloseMenu(string menuName) {
            try { MenuHeader(menuName)?.SetValue(MenuItem.IsSubmenuOpenProperty, false); } catch (Exception exc) {
                ToolbarLog.Error("closing the " + menuName + " menu for the coach failed", exc);
            }
        }

        /// <summary>
        /// Where a row of a top-level menu is, in screen pixels - but only while
        /// its drop-down is open and the row lies inside the drop-down's
        /// visible part.
        /// </summary>
        public Rectangle RowBounds(string menuName, System.Windows.Forms.ToolStripItem source, bool bringIntoView) =>
            Locate("a row of the " + menuName + " menu", () => {
                MenuItem header = MenuHeader(menuName);
                ToolbarEntry menu = header == null ? null : header.DataContext as ToolbarEntry;
                if (menu == null || source == null || !header.IsSubmenuOpen) return Rectangle.Empty;
                ToolbarEntry entry = menu.Children.FirstOrDefault(c => ReferenceEquals(c.Source, source));
                MenuItem item = entry == null ? null
                    : header.ItemContainerGenerator.ContainerFromItem(entry) as MenuItem;
                if (item == null || !item.IsVisible) return Rectangle.Empty;
                if (bringIntoView) {
                    // A row scrolled out of sight still has a rectangle; it is
                    // scrolled to first.
                    item.BringIntoView();
                    item.UpdateLayout();
                }
                Rectangle bounds = ScreenBounds(item);
                // Only a row inside the part of the drop-down that is shown counts.
                Rectangle clip = ScreenBounds(RowsShownBy(header));
                // One pixel of slack, as both rectangles are rounded to whole pixels on their own.
                return !bounds.IsEmpty && !clip.IsEmpty && Rectangle.Inflate(clip, 1, 1).Contains(bounds)
                    ? bounds : Rectangle.Empty;
            });

        /// <summary>
        /// What clips a top-level menu's drop-down rows: the scroll's content
        /// presenter, or the surface when there is no scroll.
        /// </summary>
        static FrameworkElement RowsShownBy(MenuItem header) {
            if (!(header.Template?.FindName("Surface", header) is ContentControl surface)) return null;
            if (!(surface.Content is ScrollViewer scroll)) return surface;
            // Without this the template part may not exist yet for a drop-down that has not been
            // laid out.
            scroll.ApplyTemplate();
            return scroll.Template?.FindName("PART_ScrollContentPresenter", scroll) as FrameworkElement ?? scroll;
        }

        /// <summary>
        /// The Account menu opened: its icon shows it, and the menu's closing
        /// is watched from now on.
        /// </summary>
        void OnBarSubmenuOpened(object sender, RoutedEventArgs e) {
            MenuItem account = AccountMenuItem();
            if (account == null || e.OriginalSource != account) return;
            AccountIconButton icon = AccountIcon;
            if (icon != null) icon.IsChecked = true;
            // Only one Account menu is watched at a time. When its container is made anew, the
            // watch moves to the new one and comes off the old.
            if (_watchedAccountMenu == account) return;
            if (_watchedAccountMenu != null)
                SubmenuOpenProperty.RemoveValueChanged(_watchedAccountMenu,
                    OnAccountSubmenuOpenChanged);
            _watchedAccountMenu = account;
            // This watch holds on to the handler until it is removed here or in Detach.
            SubmenuOpenProperty.AddValueChanged(account, OnAccountSubmenuOpenChanged);
        }

        void OnAccountSubmenuOpenChanged(object sender, EventArgs e) {
            if (!(sender is MenuItem account) || account.IsSubmenuOpen) return;
            AccountIconButton icon = AccountIcon;
            if (icon != null) icon.IsChecked = false;
            _accountClosedUtc = UtcNow();
            // From a click on the icon only: a drop-down the user opened out of
            // the menus themselves should get where they left, not be called
            // back to an icon they had moved on from.
            if (!_accountOpenedFromIcon) return;
            _accountOpenedFromIcon = false;
            // At Input priority, after the closing has been handled; by then another menu may have
            // opened, or focus may have left the bar.
            Dispatcher.BeginInvoke(DispatcherPriority.Input, new Action(() => {
                AccountIconButton current = AccountIcon;
                if (!IsKeyboardFocusWithin || current == null || !current.IsVisible
                    || !current.IsEnabled || AnyMenuOpen()) return;
                // A mouse capture left behind in this bar by the closed
                // drop-down is released before the focus goes back.
                Visual captured = Mouse.Captured as Visual;
                if (captured != null && IsAncestorOf(captured)) Mouse.Capture(null);
                current.Focus();
            }));
        }

        static readonly DependencyPropertyDescriptor SubmenuOpenProperty =
            DependencyPropertyDescriptor.FromProperty(MenuItem.IsSubmenuOpenProperty, typeof(MenuItem));

        // ===== The connection card ==================================

        void OnConnectionChecked(object sender, RoutedEventArgs e) {
            ToggleButton button = sender as ToggleButton;
            Popup popup = button?.Tag as Popup;
            if (popup == null) return;
            // Read first, so the card shows the connection as it is now.
            SafeSync();
            PlaceCardUnder(button, popup);
        }

        /// <summary>Puts the card's values in step with the live toolbar each time it opens.</summary>
        void OnUpDownChecked(object sender, RoutedEventArgs e) {
            ToggleButton button = sender as ToggleButton;
            Popup popup = button?.Tag as Popup;
            if (popup == null) return;
            UpDownCardView.Sync();
            PlaceAt(button, popup, new Point(0, button.ActualHeight), 0, -3);
        }

        // ===== The 3D button =========================================

        /// <summary>Draws the 3D button from what the open windows say - on the 400 ms timer, and after a press.</summary>
        public void ShowThreeD() {
            ThreeDOverview overview;
            try {
                overview = ThreeDWindows.Read();
            } catch (Exception exc) {
                if (_threeDFailureLogged) return;
                _threeDFailureLogged = true;
                ToolbarLog.Error("reading the open windows for the 3D button failed (the button keeps what it says; not logged again)", exc);
                return;
            }
            ThreeDButton.IsEnabled = overview.Any;
            ThreeDButton.IsChecked = overview.AllSolid;
            ThreeDText.Text = overview.Word;
            ThreeDButton.ToolTip = overview.Tip;
            // The button has no heading of its own, so the name has to come
            // from its current word.
            AutomationProperties.SetName(ThreeDButton, overview.Word);
        }

        void OnThreeDClick(object sender, RoutedEventArgs e) {
            Run("the click on 3D", () => ThreeDWindows.Press());
            // Run even when the press threw, since Run catches it, so the button shows the windows
            // as they are.
            ShowThreeD();
        }

        // ===== The accent card =======================================

        /// <summary>Puts the card's values in step with the live toolbar each time it opens.</summary>
        void OnAccentChecked(object sender, RoutedEventArgs e) {
            ToggleButton button = sender as ToggleButton;
            Popup popup = button?.Tag as Popup;
            if (popup == null) return;
            AccentCardView.Sync();
            PlaceAt(button, popup, new Point(0, button.ActualHeight), 0, -3);
        }

        void OnReconnectClick(object sender, RoutedEventArgs e) {
            ConnectionChip chip = ((FrameworkElement)sender).DataContext as ConnectionChip;
            if (chip == null) return;
            // The card closes before the reconnect runs.
            DependencyObject wave = sender as DependencyObject;
            // The card's content is the Popup's child, so walking its logical parents reaches the
            // Popup. Closing it also unchecks the connection button through the TwoWay binding.
            for (; wave != null && !(wave is Popup);
                    wave = LogicalTreeHelper.GetParent(wave)) { }
            if (wave is Popup drop) drop.IsOpen = false;
            ToolbarLog.Info("the Reconnect button of the connection card was clicked on the WPF toolbar");
            Dispatcher.BeginInvoke(DispatcherPriority.Background, (Action)delegate() {
                Run("the Reconnect button of the connection card", delegate() {
                    ToolbarLog.Info(chip.Reconnect()
                        ? "reconnect: the connection is being restarted"
                        : "reconnect: nothing was done, the connection did not need restarting");
                });
            });
        }

        // ===== The connection pulse ==================================

        /// <summary>Hooks the ring up to its chip's Pulse, once.</summary>
        void OnRingLoaded(object sender, RoutedEventArgs e) {
            Ellipse ring = sender as Ellipse;
            ConnectionChip chip = ring == null ? null : ring.DataContext as ConnectionChip;
            // Loaded can be raised more than once for the same ring; the dictionary keeps it to
            // one handler.
            if (chip == null || _pulseHandlers.ContainsKey(ring)) return;
            // A transform of its own for each ring, for the pulse to animate.
            ring.RenderTransform = new ScaleTransform(1, 1);
            EventHandler handler = (s, args) => PlayPulse(ring);
            _pulseHandlers[ring] = handler;
            chip.Pulse += handler;
        }

        void OnRingUnloaded(object sender, RoutedEventArgs e) {
            Ellipse ring = sender as Ellipse;
            // The handler comes off the chip the ring has as its DataContext at unload.
            if (ring == null || !_pulseHandlers.TryGetValue(ring, out EventHandler handler)) return;
            _pulseHandlers.Remove(ring);
            ConnectionChip chip = ring.DataContext as ConnectionChip;
            if (chip != null) chip.Pulse -= handler;
        }

        /// <summary>
        /// The ring's pulse: it grows and fades out, on the ring's own thread.
        /// </summary>
        void PlayPulse(Ellipse ring) {
            try {
                Dispatcher dispatcher = ring.Dispatcher;
                if (!dispatcher.CheckAccess()) {
                    // Nothing is queued once the ring's dispatcher is shutting down.
                    if (!dispatcher.HasShutdownStarted)
                        dispatcher.BeginInvoke(DispatcherPriority.Background,
                            new Action(() => PlayPulse(ring)));
                    return;
                }
                ScaleTransform scale = ring.RenderTransform as ScaleTransform;
                if (scale == null) return;
                // FillBehavior.Stop puts the scale back to 1 at the end. The opacity returns to
                // the ring's 0 from the template, so the ring is not seen between pulses.
                DoubleAnimation growth = new DoubleAnimation(1, 2.4, PulseLength) {
                    FillBehavior = FillBehavior.Stop,
                    EasingFunction = new QuadraticEase { EasingMode = EasingMode.EaseOut }
                };
                DoubleAnimation fade = new DoubleAnimation(0.8, 0, PulseLength) {
                    FillBehavior = FillBehavior.Stop
                };
                // 30 frames a second is enough for a 700 ms pulse.
                Timeline.SetDesiredFrameRate(growth, 30);
                Timeline.SetDesiredFrameRate(fade, 30);
                scale.BeginAnimation(ScaleTransform.ScaleXProperty, growth);
                scale.BeginAnimation(ScaleTransform.ScaleYProperty, growth);
                ring.BeginAnimation(OpacityProperty, fade);
            } catch (Exception exc) {
                if (_pulseFailureLogged) return;
                _pulseFailureLogged = true;
                ToolbarLog.Error("playing the connection pulse failed (the dot still shows the state; not logged again)", exc);
            }
        }

        /// <summary>A forced pulse on every connection chip, whatever its state.</summary>
        public void PulseNow() {
            // Raised on the chips, so each ring plays it through its own handler.
            foreach (ConnectionChip chip in _model.Connection) chip.RaisePulse();
        }

        /// <summary>
        /// Exactly one of Entry and Brokerage is set.
        /// </summary>
        private sealed class FitItem {
            public ToolbarEntry Entry;
            public BrokerageStart Brokerage;
            public double Width;
        }

        public enum Mode {
            Light = 0,
            SoftLight = 1,
            Dark = 2,
        }
    }
}
