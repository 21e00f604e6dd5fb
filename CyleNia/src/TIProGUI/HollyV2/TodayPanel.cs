/*
 * Hosts the day's trade list as a sortable grid, with a chart snapshot grid that can replace it,
 * plus header chips, a size editor, an advisory strip and an empty-state banner. The host pushes
 * state in through the Set* methods, and the panel reports user actions back through its events.
 * The _syncing flag keeps those programmatic pushes from being echoed back as user edits. Row
 * updates, flash highlights and scroll requests are matched to rows by Id, so a flash requested
 * before its row arrives is held and applied by a later SetRows. Column visibility and widths are
 * recomputed from the available viewport width.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using CyleNia.TIProGUI.AssistantV2.Holly;

namespace CyleNia.TIProGUI.HollyV2
{
    public partial class TodayPanel : UserControl
    {
        /// <summary>
        /// Column specs in display order; each key must also be registered in _columns and handled
        /// by KeyOf and ColumnOfKey. ShownColumns, StyleHeaders and FitColumns all walk this list.
        /// </summary>
        private readonly List<ListColumnSpec> _specs;
        private readonly ObservableCollection<TodayRowVm> _rows = new ObservableCollection<TodayRowVm>();
        private readonly Dictionary<string, DataGridColumn> _columns = new Dictionary<string, DataGridColumn>();
        private System.Windows.Controls.ScrollViewer _scroller;

        private TodayColumn _sort = TodayColumn.EntryTime;
        private bool _descending = true;

        /// <summary>
        /// Set while the panel writes to its own toggles and size box, so their Checked and
        /// LostFocus handlers don't treat the change as a user edit.
        /// </summary>
        private bool _syncing;
        /// <summary>
        /// Set on mouse-down when the press lands on a button inside a row; OnSelectionChanged then
        /// restores _selectedBefore so clicking a row button doesn't move the selection.
        /// </summary>
        private bool _buttonDown;
        private TodayRowVm _selectedBefore;
        /// <summary>
        /// Last applied header layout; ArrangeHead only reflows the header when the compact state
        /// actually changes.
        /// </summary>
        private bool _compactHead;
        private HollyListView _view;
        private readonly SnapshotGrid _snapshots = new SnapshotGrid();

        public TodayPanel()
        {
            InitializeComponent();
            _specs = new List<ListColumnSpec>
            {
                new ListColumnSpec("symbol", "SYMBOL / SIDE", 250, 3.5, 100, false),
                new ListColumnSpec("entry", "ENTRY $", 62, 1, 40, true),
                new ListColumnSpec("last", "LAST $", 62, 1, 55, true),
                new ListColumnSpec("time", "ENTRY TIME", 70, 1, 20, true),
                new ListColumnSpec("minutes", "MIN IN TRADE", 78, 1, 30, true),
                new ListColumnSpec("stop", "STOP", 70, 1, 90, true),
                new ListColumnSpec("change", "$ CHG", 68, 1, 80, true),
                new ListColumnSpec("percent", "% CHG", 66, 1, 70, true),
                new ListColumnSpec("pnl", "P&L $", 72, 1, 85, true),
                new ListColumnSpec("exit", "EXIT / RE", 72, 1.2, 50, true),
                new ListColumnSpec("status", "STATUS", 170, 2, 95, false)
            };
            // Binds each spec key to its XAML column; StyleHeaders, FitColumns and ShownColumns
            // index this dictionary directly and throw for an unregistered key.
            _columns["symbol"] = ColSymbol;
            _columns["entry"] = ColEntry;
            _columns["last"] = ColLast;
            _columns["time"] = ColEntryTime;
            _columns["minutes"] = ColMinutes;
            _columns["stop"] = ColStop;
            _columns["change"] = ColChange;
            _columns["percent"] = ColPercent;
            _columns["pnl"] = ColPnl;
            _columns["exit"] = ColExit;
            _columns["status"] = ColStatus;
            StyleHeaders();

            // The snapshot grid is placed in the same row of the parent layout as the list grid,
            // starting collapsed; SetView swaps the two. This happens only when the grid's parent
            // is a Panel.
            var host = Grid.Parent as Panel;
            if (host != null)
            {
                System.Windows.Controls.Grid.SetRow(_snapshots, System.Windows.Controls.Grid.GetRow(Grid));
                _snapshots.Visibility = Visibility.Collapsed;
                host.Children.Add(_snapshots);
            }
            // A snapshot click first selects the matching list row, so the selection stays the
            // same across both views, and is then forwarded to listeners.
            _snapshots.SignalClicked += (id, doubleClick) =>
            {
                SelectedId = id;
                var clicked = SnapshotClicked;
                if (clicked != null) clicked(id, doubleClick);
            };

            ViewList.Checked += (s, e) => { if (!_syncing) ChooseView(HollyListView.List); };
            ViewCharts.Checked += (s, e) => { if (!_syncing) ChooseView(HollyListView.Charts); };

            Grid.ItemsSource = _rows;
            Grid.Sorting += OnSorting;
            Grid.SelectionChanged += OnSelectionChanged;
            Grid.PreviewMouseLeftButtonDown += OnGridMouseDown;
            Grid.PreviewMouseLeftButtonUp += (s, e) => _buttonDown = false;
            // Clicks from the per-row stay/exit buttons bubble up to the grid and are handled in
            // one place.
            Grid.AddHandler(ButtonBase.ClickEvent, new RoutedEventHandler(OnRowButton));
            Grid.Loaded += (s, e) =>
            {
                HookScroller();
                FitColumns();
            };
            // Refitting on both grid size changes and scroll viewport width changes covers a
            // vertical scrollbar appearing or disappearing without the grid itself resizing.
            Grid.SizeChanged += (s, e) => FitColumns();
            SizeChanged += (s, e) => ArrangeHead();

            SizeShares.Checked += (s, e) => { if (!_syncing) EditSize(); };
            SizeDollars.Checked += (s, e) => { if (!_syncing) EditSize(); };
            SizeBox.LostFocus += (s, e) => { if (!_syncing) EditSize(); };
            // Enter commits the size edit immediately, without waiting for focus to leave the box.
            SizeBox.KeyDown += (s, e) =>
            {
                if (e.Key == Key.Return)
                {
                    EditSize();
                    Keyboard.ClearFocus();
                }
            };

            StayAll.Click += (s, e) =>
            {
                var all = EodAllRequested;
                if (all != null) all(EodDecision.StayIn);
            };
            ExitAll.Click += (s, e) =>
            {
                var all = EodAllRequested;
                if (all != null) all(EodDecision.ExitAtClose);
            };
            ArmChip.Click += (s, e) =>
            {
                var toggled = ArmToggled;
                if (toggled != null) toggled(ArmChip.IsChecked == true);
            };

            // Starts from a default size and pushes the initial sort so the header arrow matches
            // _sort and _descending before any data arrives.
            SetSize(new HollySize());
            SetSort(_sort, _descending);
        }

        public event Action<TodayColumn, bool> SortChanged;
        public event Action<string> SignalSelected;
        public event Action<string, EodDecision> EodDecisionRequested;
        public event Action<EodDecision> EodAllRequested;
        public event Action<HollySize> SizeEdited;
        public event Action<bool> ArmToggled;
        public event Action<HollyListView> ViewChanged;
        public event Action<string, bool> SnapshotClicked;

        public HollyListView View { get { return _view; } }

        public SnapshotGrid Snapshots { get { return _snapshots; } }

        /// <summary>
        /// Applies a view without raising ViewChanged. The previous _syncing value is saved and
        /// restored so this also works when called while another sync is in progress.
        /// </summary>
        public void SetView(HollyListView view)
        {
            _view = view;
            bool charts = view == HollyListView.Charts;
            Grid.Visibility = charts ? Visibility.Collapsed : Visibility.Visible;
            _snapshots.Visibility = charts ? Visibility.Visible : Visibility.Collapsed;

            bool syncing = _syncing;
            _syncing = true;
            ViewList.IsChecked = !charts;
            ViewCharts.IsChecked = charts;
            _syncing = syncing;
        }

        /// <summary>
        /// User-driven path: ignores a re-check of the current view and only then notifies
        /// listeners.
        /// </summary>
        private void ChooseView(HollyListView view)
        {
            if (_view == view) return;
            SetView(view);
            var view_change = ViewChanged;
            if (view_change != null) view_change(view);
        }

        /// <summary>
        /// Items are dropped while the list view is shown, so the caller must supply them again
        /// after switching to charts.
        /// </summary>
        public void SetSnapshots(IReadOnlyList<SnapshotItem> items)
        {
            if (_view == HollyListView.Charts) _snapshots.SetItems(items);
        }

        public IReadOnlyList<TodayRowVm> Rows { get { return _rows; } }

        public DataGrid ListControl { get { return Grid; } }

        public string SelectedId
        {
            get
            {
                var row = Grid.SelectedItem as TodayRowVm;
                return row != null ? row.Id : null;
            }
            // An unknown or null id resolves to no row and clears the selection. The compare
            // avoids re-assigning the current item and raising a redundant selection change.
            set
            {
                var row = _rows.FirstOrDefault(r => r.Id == value);
                if (Grid.SelectedItem != row) Grid.SelectedItem = row;
                if (row != null) Grid.ScrollIntoView(row);
            }
        }

        public TodayColumn SortColumn { get { return _sort; } }

        public bool SortDescending { get { return _descending; } }

        public IReadOnlyList<string> ShownColumns
        {
            get
            {
                // Reports keys in spec order, limited to the columns FitColumns left visible at
                // the current width.
                return _specs.Where(c => _columns[c.Key].Visibility == Visibility.Visible)
                              .Select(c => c.Key).ToList();
            }
        }

        /// <summary>
        /// The current selection id is read before syncing, because the sync may remove that row.
        /// Flashes waiting for rows that this sync adds are applied at the end.
        /// </summary>
        public void SetRows(IList<TodayRowText> texts)
        {
            var selected = SelectedId;
            // Rows are matched to texts by Id. New ones come from the factory and existing ones
            // are refreshed through Update, so row objects, and any flash state tied to them,
            // survive updates.
            RowSync.Sync(_rows, texts, t => t.Id, r => r.Id,
                         () => new TodayRowVm(), (r, t) => r.Update(t));
            if (selected != null && _rows.All(r => r.Id != selected))
            {
                Grid.SelectedItem = null;
            }
            UpdateEmpty();
            ApplyPendingFlash();
        }

        /// <summary>
        /// A flash request recorded by id, with its start time taken from FlashClock and its kind.
        /// </summary>
        private sealed class PendingFlash
        {
            public DateTime At;
            public HollyFlashKind Kind;
        }

        private readonly Dictionary<string, PendingFlash> _pendingFlash =
            new Dictionary<string, PendingFlash>(StringComparer.Ordinal);

        /// <summary>
        /// Rows currently animating, keyed by row object, with each row's flash start time.
        /// AdvanceFlash derives the level from elapsed time.
        /// </summary>
        private readonly Dictionary<TodayRowVm, DateTime> _flashing = new Dictionary<TodayRowVm, DateTime>();

        public int FlashingCount { get { return _flashing.Count; } }

        /// <summary>
        /// Null or empty ids are skipped. The last valid id becomes the scroll target. Re-flashing
        /// an id replaces its pending start time.
        /// </summary>
        public void FlashRows(IEnumerable<string> ids, HollyFlashKind kind = HollyFlashKind.New)
        {
            if (ids == null) return;
            var now = FlashClock();
            string last = null;
            foreach (var id in ids)
            {
                if (string.IsNullOrEmpty(id)) continue;
                _pendingFlash[id] = new PendingFlash { At = now, Kind = kind };
                last = id;
            }
            if (last != null) _scrollToId = last;
            ApplyPendingFlash();
        }

        /// <summary>
        /// Replaceable time source; every flash timestamp and level calculation reads it, so
        /// substituting it shifts all flash timing together.
        /// </summary>
        public Func<DateTime> FlashClock = () => DateTime.UtcNow;

        /// <summary>
        /// Binds pending flashes to rows once they exist. For example, FlashRows(A, B) when only A
        /// is present flashes A at once and keeps B pending. A later SetRows that adds B within 10
        /// seconds flashes B and scrolls to it, because B was the last id. Otherwise B is
        /// discarded.
        /// </summary>
        private void ApplyPendingFlash()
        {
            if (_pendingFlash.Count == 0) return;
            var now = FlashClock();
            foreach (var id in _pendingFlash.Keys.ToList())
            {
                var pending = _pendingFlash[id];
                var row = _rows.FirstOrDefault(r => r.Id == id);
                if (row != null)
                {
                    _flashing[row] = pending.At;
                    row.FlashKind = pending.Kind;
                    // The starting level uses the request time rather than now, so a flash applied
                    // late begins already partly faded.
                    row.Flash = HollyFlash.Level(now - pending.At);
                    _pendingFlash.Remove(id);
                    if (id == _scrollToId)
                    {
                        _scrollToId = null;
                        var target = row;
                        // The scroll is queued at Background priority so it runs after
                        // higher-priority dispatcher work such as layout. The Contains check skips
                        // the scroll if the row was removed in the meantime.
                        Dispatcher.BeginInvoke(new Action(() =>
                        {
                            if (_rows.Contains(target)) Grid.ScrollIntoView(target);
                        }), System.Windows.Threading.DispatcherPriority.Background);
                    }
                }
                else if (now - pending.At > TimeSpan.FromSeconds(10))
                {
                    _pendingFlash.Remove(id);
                    if (id == _scrollToId) _scrollToId = null;
                }
            }
            if (_flashing.Count > 0) EnsureFlashTimer();
        }

        /// <summary>
        /// Creates the 50 ms tick timer lazily on first use and restarts it when it has been
        /// stopped.
        /// </summary>
        private void EnsureFlashTimer()
        {
            if (_flashTimer == null)
            {
                _flashTimer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(50) };
                _flashTimer.Tick += (s, e) => AdvanceFlash();
            }
            if (!_flashTimer.IsEnabled) _flashTimer.Start();
        }

        /// <summary>
        /// Public so the fade can also be stepped by hand. A row is dropped once its level reaches
        /// zero or it has left _rows, and its Flash is reset to 0. The timer stops when nothing is
        /// flashing or pending.
        /// </summary>
        public void AdvanceFlash()
        {
            var now = FlashClock();
            // Iterates a copy because entries are removed inside the loop.
            foreach (var pair in _flashing.ToList())
            {
                var level = HollyFlash.Level(now - pair.Value);
                pair.Key.Flash = level;
                if (level <= 0 || !_rows.Contains(pair.Key))
                {
                    pair.Key.Flash = 0;
                    _flashing.Remove(pair.Key);
                }
            }
            if (_flashing.Count == 0 && _pendingFlash.Count == 0 && _flashTimer != null)
                _flashTimer.Stop();
        }

        private DispatcherTimer _flashTimer;
        private string _scrollToId;
        private bool _bannerOn;
        private HollyHero _bannerHero;

        /// <summary>
        /// The banner's video hero is created once, on the first request to show it. The Loaded and
        /// Unloaded handlers registered here are therefore added a single time, and they restart or
        /// stop playback when the control is reattached or detached.
        /// </summary>
        public void SetBanner(bool show, bool exploreHistory)
        {
            _bannerOn = show;
            BannerExplore.Visibility = exploreHistory ? Visibility.Visible : Visibility.Collapsed;
            if (show && _bannerHero == null)
            {
                _bannerHero = new HollyHero(HollyHeroKind.Video);
                BannerPortrait.Children.Add(_bannerHero);
                Unloaded += (s, e) => { if (_bannerHero != null) _bannerHero.Stop(); };
                Loaded += (s, e) => { if (Banner.Visibility == Visibility.Visible) _bannerHero.Start(); };
            }
            UpdateEmpty();
        }

        /// <summary>
        /// Returns 0 while the banner is hidden. Otherwise it measures the whole control at the
        /// given width with unbounded height, clamping the width to at least 1, and returns the
        /// desired height.
        /// </summary>
        public double BannerBandHeight(double width)
        {
            if (Banner.Visibility != Visibility.Visible) return 0;
            Measure(new Size(Math.Max(1, width), double.PositiveInfinity));
            return DesiredSize.Height;
        }

        /// <summary>
        /// With no rows, exactly one of the banner or the plain empty text is shown, depending on
        /// _bannerOn. With rows, both are hidden. Video playback follows banner visibility.
        /// </summary>
        private void UpdateEmpty()
        {
            bool empty = _rows.Count == 0;
            Banner.Visibility = empty && _bannerOn ? Visibility.Visible : Visibility.Collapsed;
            EmptyText.Visibility = empty && !_bannerOn ? Visibility.Visible : Visibility.Collapsed;
            if (_bannerHero != null)
            {
                if (Banner.Visibility == Visibility.Visible) _bannerHero.Start();
                else _bannerHero.Stop();
            }
        }

        public void SetEmptyText(string text)
        {
            EmptyText.Text = text ?? "";
        }

        /// <summary>
        /// Counts are formatted with the invariant culture, so the chips don't change with locale.
        /// </summary>
        public void SetSummary(TodaySummary summary)
        {
            OpenChip.Text = "Open " + summary.Open.ToString(CultureInfo.InvariantCulture);
            StoppedChip.Text = "Stopped " + summary.Stopped.ToString(CultureInfo.InvariantCulture);
            WinningChip.Text = "Winning " + summary.Winning.ToString(CultureInfo.InvariantCulture);
        }

        public void SetStatus(string text)
        {
            StatusText.Text = text ?? "";
        }

        /// <summary>
        /// Close text takes precedence over pulse text, and only close text shows the fork buttons.
        /// Amber styling applies when there is close text or the bias is negative; otherwise gain
        /// colours are used. For example, empty close text with pulse text and a negative bias
        /// gives an amber line without buttons. When both texts are empty the strip is hidden.
        /// </summary>
        public void SetAdvisory(string closeText, string pulseText, PulseBias bias)
        {
            bool hasCard = !string.IsNullOrEmpty(closeText);
            string line = hasCard ? closeText : pulseText;
            if (string.IsNullOrEmpty(line))
            {
                Advisory.Visibility = Visibility.Collapsed;
                return;
            }
            Advisory.Visibility = Visibility.Visible;
            AdvisoryText.Text = line;
            AdvisoryButtons.Visibility = hasCard ? Visibility.Visible : Visibility.Collapsed;
            bool warn = hasCard || bias == PulseBias.Negative;
            Advisory.SetResourceReference(Border.BackgroundProperty, warn ? "HollyAmberSoftBrush" : "GainSoftBrush");
            Advisory.SetResourceReference(Border.BorderBrushProperty, warn ? "HollyAmberLineBrush" : "GainBrush");
            AdvisoryText.SetResourceReference(TextBlock.ForegroundProperty, warn ? "HollyAmberBrush" : "GainBrush");
        }

        /// <summary>
        /// Reads back what is actually displayed, giving an empty string when the strip is hidden.
        /// </summary>
        public string AdvisoryLine
        {
            get { return Advisory.Visibility == Visibility.Visible ? AdvisoryText.Text : ""; }
        }

        public bool AdvisoryHasForkButtons
        {
            get { return Advisory.Visibility == Visibility.Visible && AdvisoryButtons.Visibility == Visibility.Visible; }
        }

        public void SetFoot(string left, string right)
        {
            FootLeft.Text = left ?? "";
            FootRight.Text = right ?? "";
        }

        /// <summary>
        /// The getter reflects only the box, while the setter keeps the frame, box and label in
        /// step.
        /// </summary>
        public bool ShowsSize
        {
            get { return SizeBox.Visibility == Visibility.Visible; }
            set
            {
                var v = value ? Visibility.Visible : Visibility.Collapsed;
                SizeFrame.Visibility = SizeBox.Visibility = SizeLabel.Visibility = v;
            }
        }

        /// <summary>
        /// The text is left alone while the box has keyboard focus, so an update arriving
        /// mid-typing doesn't overwrite the user's input. Toggles are set under _syncing so they
        /// don't trigger EditSize.
        /// </summary>
        public void SetSize(HollySize size)
        {
            _syncing = true;
            SizeShares.IsChecked = size.Mode == SizeMode.Shares;
            SizeDollars.IsChecked = size.Mode == SizeMode.Dollars;
            if (!SizeBox.IsKeyboardFocused) SizeBox.Text = size.Amount.ToString("N0", CultureInfo.InvariantCulture);
            _syncing = false;
        }

        /// <summary>
        /// ArmChip reacts to Click, which is not raised by setting IsChecked here, so syncing the
        /// chip doesn't fire ArmToggled.
        /// </summary>
        public void SetArmStrip(UIElement strip, bool shown)
        {
            ArmSlot.Content = strip;
            ArmSlot.Visibility = shown ? Visibility.Visible : Visibility.Collapsed;
            _syncing = true;
            ArmChip.IsChecked = shown;
            _syncing = false;
        }

        /// <summary>
        /// Clears every header's sort arrow, then marks only the target column. Because KeyOf maps
        /// unknown values to "status", target is always a registered column.
        /// </summary>
        public void SetSort(TodayColumn column, bool descending)
        {
            _sort = column;
            _descending = descending;
            foreach (var pair in _columns) pair.Value.SortDirection = null;
            var target = ColumnFor(column);
            if (target != null) target.SortDirection = descending ? ListSortDirection.Descending : ListSortDirection.Ascending;
        }

        /// <summary>
        /// Inverse of ColumnOfKey. Both fall back to the status column for anything unmatched, so a
        /// new column needs a case in each.
        /// </summary>
        private static string KeyOf(TodayColumn column)
        {
            switch (column)
            {
                case TodayColumn.Symbol: return "symbol";
                case TodayColumn.Entry: return "entry";
                case TodayColumn.Last: return "last";
                case TodayColumn.EntryTime: return "time";
                case TodayColumn.MinutesOn: return "minutes";
                case TodayColumn.Stop: return "stop";
                case TodayColumn.Change: return "change";
                case TodayColumn.ChangePercent: return "percent";
                case TodayColumn.Pnl: return "pnl";
                case TodayColumn.ExitOrReentry: return "exit";
                default: return "status";
            }
        }

        private static TodayColumn ColumnOfKey(string key)
        {
            switch (key)
            {
                case "symbol": return TodayColumn.Symbol;
                case "entry": return TodayColumn.Entry;
                case "last": return TodayColumn.Last;
                case "time": return TodayColumn.EntryTime;
                case "minutes": return TodayColumn.MinutesOn;
                case "stop": return TodayColumn.Stop;
                case "change": return TodayColumn.Change;
                case "percent": return TodayColumn.ChangePercent;
                case "pnl": return TodayColumn.Pnl;
                case "exit": return TodayColumn.ExitOrReentry;
                default: return TodayColumn.Status;
            }
        }

        private DataGridColumn ColumnFor(TodayColumn column)
        {
            DataGridColumn value;
            return _columns.TryGetValue(KeyOf(column), out value) ? value : null;
        }

        /// <summary>
        /// Numeric columns get a right-aligned header with extra right padding. The symbol column
        /// gets its own left padding, and the rest use the base header style unchanged.
        /// </summary>
        private void StyleHeaders()
        {
            var baseStyle = (Style)FindResource("Hy.Header");
            var right = new Style(typeof(DataGridColumnHeader), baseStyle);
            right.Setters.Add(new Setter(Control.HorizontalContentAlignmentProperty, HorizontalAlignment.Right));
            right.Setters.Add(new Setter(Control.PaddingProperty, new Thickness(4, 5, 10, 5)));
            var symbol = new Style(typeof(DataGridColumnHeader), baseStyle);
            symbol.Setters.Add(new Setter(Control.PaddingProperty, new Thickness(10, 5, 8, 5)));

            foreach (var spec in _specs)
            {
                var column = _columns[spec.Key];
                column.HeaderStyle = spec.AlignRight ? right : spec.Key == "symbol" ? symbol : baseStyle;
                column.Header = spec.Header;
            }
        }

        /// <summary>
        /// Marking the event handled suppresses the grid's built-in sort; ordering is left to
        /// SortChanged listeners. Re-clicking the active column flips direction, while a new column
        /// takes its default from TodayBook. For example, if entry time is descending, clicking
        /// ENTRY TIME gives ascending.
        /// </summary>
        private void OnSorting(object sender, DataGridSortingEventArgs e)
        {
            e.Handled = true;
            string key = _columns.FirstOrDefault(p => p.Value == e.Column).Key;
            if (key == null) return;
            var column = ColumnOfKey(key);
            bool desc = column == _sort ? !_descending : TodayBook.StartsDescending(column);
            SetSort(column, desc);
            var handler = SortChanged;
            if (handler != null) handler(column, desc);
        }

        private void OnGridMouseDown(object sender, MouseButtonEventArgs e)
        {
            _buttonDown = IsInsideButton(e.OriginalSource as DependencyObject);
            _selectedBefore = _buttonDown ? Grid.SelectedItem as TodayRowVm : null;
        }

        /// <summary>
        /// Walks up from the hit element, stopping with false at the row boundary. Visual parents
        /// are used for visual elements, and logical parents for others, such as text content
        /// elements that have no visual parent.
        /// </summary>
        private static bool IsInsideButton(DependencyObject source)
        {
            while (source != null)
            {
                if (source is ButtonBase) return true;
                if (source is DataGridRow) return false;
                source = source is System.Windows.Media.Visual || source is System.Windows.Media.Media3D.Visual3D
                    ? VisualTreeHelper.GetParent(source) : LogicalTreeHelper.GetParent(source);
            }
            return false;
        }

        /// <summary>
        /// Restoring the previous item raises SelectionChanged again; that second pass finds
        /// _buttonDown cleared and takes the normal path.
        /// </summary>
        private void OnSelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (_buttonDown)
            {
                _buttonDown = false;
                Grid.SelectedItem = _selectedBefore;
                return;
            }
            _snapshots.SelectedId = SelectedId;
            var handler = SignalSelected;
            if (handler != null) handler(SelectedId);
        }

        /// <summary>
        /// The button's Tag picks the decision: "stay" means stay in, and any other string means
        /// exit at close. Buttons without a row DataContext or a string Tag are ignored and left
        /// unhandled.
        /// </summary>
        private void OnRowButton(object sender, RoutedEventArgs e)
        {
            var button = e.OriginalSource as Button;
            if (button == null) return;
            var row = button.DataContext as TodayRowVm;
            var tag = button.Tag as string;
            if (row == null || tag == null) return;
            e.Handled = true;
            var handler = EodDecisionRequested;
            if (handler != null) handler(row.Id, tag == "stay" ? EodDecision.StayIn : EodDecision.ExitAtClose);
        }

        /// <summary>
        /// Runs once, after the grid has loaded its template, and only refits when the viewport
        /// width changed, not on vertical scrolling.
        /// </summary>
        private void HookScroller()
        {
            if (_scroller != null) return;
            _scroller = FindScroller(Grid);
            if (_scroller != null)
            {
                _scroller.ScrollChanged += (s, e) =>
                {
                    if (e.ViewportWidthChange != 0) FitColumns();
                };
            }
        }

        /// <summary>
        /// Depth-first search that returns the first ScrollViewer found in the visual tree, or
        /// null.
        /// </summary>
        private static System.Windows.Controls.ScrollViewer FindScroller(DependencyObject root)
        {
            for (int i = 0; i < VisualTreeHelper.GetChildrenCount(root); i++)
            {
                var child = VisualTreeHelper.GetChild(root, i);
                var scroller = child as System.Windows.Controls.ScrollViewer;
                if (scroller != null) return scroller;
                var found = FindScroller(child);
                if (found != null) return found;
            }
            return null;
        }

        /// <summary>
        /// Prefers the scroller's viewport width, which excludes the scrollbar, and falls back to
        /// the grid width. Widths of 40 or less are skipped, which covers an unloaded or collapsed
        /// grid. The widths list is indexed in parallel with the shown list, and specs left out of
        /// it are collapsed.
        /// </summary>
        public void FitColumns()
        {
            double viewport = _scroller != null && _scroller.ViewportWidth > 0
                ? _scroller.ViewportWidth : Grid.ActualWidth;
            if (viewport <= 40) return;
            var shown = ListColumns.Shown(_specs, viewport);
            double dpi = VisualTreeHelper.GetDpi(this).DpiScaleX;
            var widths = ListColumns.Widths(shown, viewport, dpi);

            foreach (var spec in _specs)
            {
                int index = shown.IndexOf(spec);
                var column = _columns[spec.Key];
                if (index < 0) { column.Visibility = Visibility.Collapsed; continue; }
                column.Visibility = Visibility.Visible;
                column.Width = new DataGridLength(widths[index]);
            }
        }

        /// <summary>
        /// Below 880 pixels the counts move to a second header row spanning three columns, and the
        /// tools widen to span two. A zero ActualWidth, as before layout, counts as wide.
        /// </summary>
        private void ArrangeHead()
        {
            bool compact = ActualWidth > 0 && ActualWidth < 880;
            if (compact == _compactHead) return;
            _compactHead = compact;
            if (compact)
            {
                System.Windows.Controls.Grid.SetColumn(Tools, 1);
                System.Windows.Controls.Grid.SetColumnSpan(Tools, 2);
                System.Windows.Controls.Grid.SetColumn(Counts, 0);
                System.Windows.Controls.Grid.SetRow(Counts, 1);
                System.Windows.Controls.Grid.SetColumnSpan(Counts, 3);
                Counts.Margin = new Thickness(0, 5, 0, 0);
            }
            else
            {
                System.Windows.Controls.Grid.SetColumn(Tools, 2);
                System.Windows.Controls.Grid.SetColumnSpan(Tools, 1);
                System.Windows.Controls.Grid.SetColumn(Counts, 1);
                System.Windows.Controls.Grid.SetRow(Counts, 0);
                System.Windows.Controls.Grid.SetColumnSpan(Counts, 1);
                Counts.Margin = new Thickness(8, 0, 12, 0);
            }
        }

        /// <summary>
        /// Commas and dollar signs are stripped before an invariant parse, so "$1,500" becomes
        /// 1500. Unparsable text yields NaN rather than keeping the old amount. The result is
        /// pushed back through SetSize so the toggles and text match what is reported.
        /// </summary>
        private void EditSize()
        {
            var mode = SizeShares.IsChecked == true ? SizeMode.Shares : SizeMode.Dollars;
            double amount;
            if (!double.TryParse((SizeBox.Text ?? "").Replace(",", "").Replace("$", "").Trim(),
                NumberStyles.Float, CultureInfo.InvariantCulture, out amount)) amount = double.NaN;
            var result = new HollySize(mode, amount);
            SetSize(result);
            var handler = SizeEdited;
            if (handler != null) handler(result);
        }
    }
}
