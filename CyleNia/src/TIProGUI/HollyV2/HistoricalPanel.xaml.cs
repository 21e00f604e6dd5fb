/*
 * A WPF panel for past trading signals. It shows them as rows in a DataGrid or as snapshots in a
 * SnapshotGrid laid over the same cell, and turns user actions into events for an owner. User
 * input goes through the Choose* methods and the control handlers, which compare against the
 * current state, update the controls through the matching Set* method and then raise an event. The
 * public Set* methods only push state into the controls. They set _syncing while they do it, so
 * that the Checked and TextChanged handlers do not echo their changes back as user choices.
 * Sorting, filtering and row data come from the owner, and column widths are recomputed from
 * _specs whenever the grid resizes.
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
using CyleNia.ZenbeLio;

namespace CyleNia.TIProGUI.HollyV2
{
    public partial class HistoricalPanel
    {
        /// <summary>
        /// Column order and metadata. StyleHeaders, ShownColumns and FitColumns all look up
        /// _columns[spec.Key], so every key here must also be a key of _columns or those calls
        /// throw.
        /// </summary>
        private readonly List<ListColumnSpec> _specs;
        /// <summary>
        /// The single collection bound as ItemsSource. SetRows reconciles it through RowSync.Sync
        /// with create and update callbacks rather than replacing it.
        /// </summary>
        private readonly ObservableCollection<HistRowVm> _rows = new ObservableCollection<HistRowVm>();
        /// <summary>
        /// Maps each spec key to its XAML column. OnSorting also searches it in reverse to find
        /// which key a clicked header belongs to.
        /// </summary>
        private readonly Dictionary<string, DataGridColumn> _columns = new Dictionary<string, DataGridColumn>();
        /// <summary>
        /// Debounce for search typing. Each keystroke restarts it, so SearchChanged fires once, 200
        /// ms after the last edit.
        /// </summary>
        private readonly DispatcherTimer _searchTimer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(200) };
        private ScrollViewer _scroller;
        /// <summary>
        /// True while code sets control state, so the Checked and TextChanged handlers skip raising
        /// events for changes the user did not make.
        /// </summary>
        private bool _syncing;
        /// <summary>
        /// Set by the preview mouse press when it lands on a button or text box inside a row.
        /// OnSelectionChanged then undoes the selection that press causes.
        /// </summary>
        private bool _buttonDown;
        /// <summary>
        /// The last layout ArrangeHead applied, so it moves the header parts only when the
        /// 700-pixel threshold is crossed.
        /// </summary>
        private bool _compactHead;
        private HistRowVm _selectedBefore;
        /// <summary>
        /// Kept so ApplySourceLook can show the arm strip again when the source switches away from
        /// History.
        /// </summary>
        private bool _armShown;
        /// <summary>
        /// The initial sort, DirPercent descending, is pushed to the header arrows at the end of
        /// the constructor.
        /// </summary>
        private HistColumn _sort = HistColumn.DirPercent;
        private bool _descending = true;
        private HollyListView _view;
        private readonly SnapshotGrid _snapshots = new SnapshotGrid();
        private HistSource _source = HistSource.History;
        private HistoryRange _range = new HistoryRange();
        private HistResultBasis _result;

        public HistoricalPanel()
        {
            InitializeComponent();
            _specs = new List<ListColumnSpec>
            {
                new ListColumnSpec("symbol", "SYMBOL / SIDE", 280, 6, 100, false),
                new ListColumnSpec("time", "ENTRY TIME", 70, 1, 20, true),
                new ListColumnSpec("days", "TIME IN TRADE", 88, 1, 40, true),
                new ListColumnSpec("entry", "ENTRY $", 82, 1, 50, true),
                new ListColumnSpec("last", "LAST $", 96, 1, 60, true),
                new ListColumnSpec("hero", "RESULT %", 96, 1.2, 90, true),
                new ListColumnSpec("pnl", "P&L $", 84, 1, 85, true)
            };
            // These keys are the same strings KeyOf and ColumnOfKey convert to and from
            // HistColumn.
            _columns["symbol"] = ColSymbol;
            _columns["time"] = ColEntryTime;
            _columns["days"] = ColTime;
            _columns["entry"] = ColEntry;
            _columns["last"] = ColLast;
            _columns["hero"] = ColHero;
            _columns["pnl"] = ColPnl;
            // Must run after both _specs and _columns are filled, because it indexes _columns by
            // every spec key.
            StyleHeaders();

            // The snapshot grid is laid in over the same cell as the list.
            if (Grid.Parent is Panel container)
            {
                // The snapshot grid starts collapsed, and SetView swaps its visibility with the
                // list's. If the list's parent is not a Panel, the snapshot grid is never added to
                // the tree.
                System.Windows.Controls.Grid.SetRow(_snapshots, System.Windows.Controls.Grid.GetRow(Grid));
                _snapshots.Visibility = Visibility.Collapsed;
                container.Children.Add(_snapshots);
            }
            // Setting SelectedId finds the row, selects it and scrolls to it. That selection runs
            // OnSelectionChanged, which also reports SignalSelected. An id absent from the rows
            // clears the list selection.
            _snapshots.SignalClicked += (id, doubleClick) =>
            {
                SelectedId = id;
                SnapshotClicked?.Invoke(id, doubleClick);
            };
            ViewList.Checked += (s, e) => { if (!_syncing) ChooseView(HollyListView.List); };
            ViewCharts.Checked += (s, e) => { if (!_syncing) ChooseView(HollyListView.Charts); };

            Grid.ItemsSource = _rows;
            Grid.Sorting += OnSorting;
            Grid.SelectionChanged += OnSelectionChanged;
            Grid.PreviewMouseLeftButtonDown += OnGridMouseDown;
            // Registered with handledEventsToo, so it runs at the end of every press's bubble even
            // after a cell or button handled it. _buttonDown therefore survives only the selection
            // change this press causes and cannot swallow a later, unrelated one.
            Grid.AddHandler(UIElement.MouseLeftButtonDownEvent, new MouseButtonEventHandler((s, e) => _buttonDown = false), true);
            // All the row buttons live inside templates; one handler on the grid catches them
            // instead of wiring every cell's click by hand.
            Grid.AddHandler(ButtonBase.ClickEvent, new RoutedEventHandler(OnRowButton));
            // The ScrollViewer exists only once the template is applied, so hooking waits for
            // Loaded. Columns are refitted then and on every resize.
            Grid.Loaded += (s, e) => { HookScroller(); FitColumns(); };
            Grid.SizeChanged += (s, e) => FitColumns();
            // The header layout depends on the whole panel's width, not the grid's.
            SizeChanged += (s, e) => ArrangeHead();

            foreach (var mode in new[]
            {
                new KeyValuePair<RadioButton, HistMode>(ModeAll, HistMode.All),
                new KeyValuePair<RadioButton, HistMode>(ModeWinners, HistMode.Winners),
                new KeyValuePair<RadioButton, HistMode>(ModeLosers, HistMode.Losers),
                new KeyValuePair<RadioButton, HistMode>(ModeNear, HistMode.Near)
            })
            {
                var radio = mode.Key;
                var value = mode.Value;
                // Unchecking fires no event here. Only the newly checked radio reports its mode.
                radio.Checked += (s, e) => { if (!_syncing) ModeChanged?.Invoke(value); };
            }

            _searchTimer.Tick += (s, e) =>
            {
                // Stopping inside Tick makes the timer fire once per burst of typing.
                _searchTimer.Stop();
                SearchChanged?.Invoke(SearchBox.Text ?? "");
            };
            SearchBox.TextChanged += (s, e) =>
            {
                if (_syncing) return;
                // Stop then Start resets the 200 ms wait from this keystroke.
                _searchTimer.Stop();
                _searchTimer.Start();
            };
            SearchBox.KeyDown += (s, e) =>
            {
                // Return reports the text at once and cancels any pending tick.
                if (e.Key == Key.Return)
                {
                    _searchTimer.Stop();
                    SearchChanged?.Invoke(SearchBox.Text ?? "");
                }
                else if (e.Key == Key.Escape)
                {
                    // Clearing the text raises TextChanged, which restarts the timer because
                    // _syncing is false. The Stop that follows cancels that restart, so only one
                    // empty search is reported.
                    SearchBox.Text = "";
                    _searchTimer.Stop();
                    SearchChanged?.Invoke("");
                }
            };

            // Click comes only from the user. Setting IsChecked in SetArmStrip does not raise it,
            // so no _syncing check is needed here.
            ArmChip.Click += (s, e) => ArmToggled?.Invoke(ArmChip.IsChecked == true);

            SourceCurated.Checked += (s, e) => { if (!_syncing) ChooseSource(HistSource.Curated); };
            SourceHistory.Checked += (s, e) => { if (!_syncing) ChooseSource(HistSource.History); };
            foreach (var p in new[]
            {
                new KeyValuePair<RadioButton, HistoryPreset>(RangeLast, HistoryPreset.LastDay),
                new KeyValuePair<RadioButton, HistoryPreset>(RangePrev, HistoryPreset.PreviousDay),
                new KeyValuePair<RadioButton, HistoryPreset>(Range7, HistoryPreset.Days7),
                new KeyValuePair<RadioButton, HistoryPreset>(Range30, HistoryPreset.Days30),
                new KeyValuePair<RadioButton, HistoryPreset>(Range60, HistoryPreset.Days60),
                new KeyValuePair<RadioButton, HistoryPreset>(RangeCustom, HistoryPreset.Custom)
            })
            {
                var radio = p.Key;
                var preset = p.Value;
                // Each handler captures its own preset from the loop's locals.
                radio.Checked += (s, e) => { if (!_syncing) ChooseRange(preset); };
            }
            ResultTraded.Checked += (s, e) => { if (!_syncing) ChooseResult(HistResultBasis.AsTraded); };
            ResultLast.Checked += (s, e) => { if (!_syncing) ChooseResult(HistResultBasis.AtLast); };
            // The Go button and Return in either date box all apply the typed custom range.
            RangeGo.Click += (s, e) => ApplyCustom();
            FromBox.KeyDown += (s, e) => { if (e.Key == Key.Return) ApplyCustom(); };
            ToBox.KeyDown += (s, e) => { if (e.Key == Key.Return) ApplyCustom(); };

            // Both calls only set control state: SetMode does it under _syncing, so no ModeChanged
            // fires while the panel is being built.
            SetMode(HistMode.All);
            SetSort(_sort, _descending);
        }

        public event Action<HistColumn, bool> SortChanged;
        public event Action<HistMode> ModeChanged;
        public event Action<string> SearchChanged;
        public event Action<string> SignalSelected;
        public event Action<string, string, string> GapActionRequested;
        public event Action<bool> ArmToggled;
        public event Action<HistSource> SourceChanged;
        public HistSource Source => _source;
        public HistoryRange Range => _range;
        public event Action<HistoryRange> RangeChanged;
        public HistResultBasis Result => _result;
        public event Action<HistResultBasis> ResultChanged;

        /// <summary>
        /// Updates the field and radios without raising ResultChanged. _syncing is saved and
        /// restored, so a call nested in another synced update leaves the outer value in place.
        /// </summary>
        public void SetResult(HistResultBasis basis)
        {
            _result = basis;
            bool was = _syncing; _syncing = true;
            ResultTraded.IsChecked = basis == HistResultBasis.AsTraded;
            ResultLast.IsChecked = basis == HistResultBasis.AtLast;
            _syncing = was;
        }

        /// <summary>
        /// The user path. Re-choosing the current basis does nothing, otherwise it syncs the radios
        /// and then reports the change.
        /// </summary>
        void ChooseResult(HistResultBasis basis)
        {
            if (_result == basis) return;
            SetResult(basis);
            ResultChanged?.Invoke(basis);
        }

        /// <summary>
        /// Raises no event. ApplySourceLook brings the bar, chips and radios in line with the new
        /// source.
        /// </summary>
        public void SetSource(HistSource source)
        {
            _source = source;
            ApplySourceLook();
        }

        /// <summary>
        /// Stores a copy, so the in-place edits ChooseRange and ApplyCustom make to _range never
        /// reach the caller's object. Null becomes a default range. A date equal to
        /// default(DateTime) shows as an empty box, and any earlier date error is hidden.
        /// </summary>
        public void SetRange(HistoryRange range)
        {
            _range = range == null ? new HistoryRange() : range.Clone();
            bool was = _syncing; _syncing = true;
            RangeLast.IsChecked = _range.Preset == HistoryPreset.LastDay;
            RangePrev.IsChecked = _range.Preset == HistoryPreset.PreviousDay;
            Range7.IsChecked = _range.Preset == HistoryPreset.Days7;
            Range30.IsChecked = _range.Preset == HistoryPreset.Days30;
            Range60.IsChecked = _range.Preset == HistoryPreset.Days60;
            RangeCustom.IsChecked = _range.Preset == HistoryPreset.Custom;
            FromBox.Text = _range.From == default(DateTime) ? "" : _range.From.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
            ToBox.Text = _range.To == default(DateTime) ? "" : _range.To.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
            CustomRange.Visibility = _range.Preset == HistoryPreset.Custom ? Visibility.Visible : Visibility.Collapsed;
            RangeProblem.Visibility = Visibility.Collapsed;
            _syncing = was;
        }

        /// <summary>
        /// Ignored when the source is unchanged, so SourceChanged fires only on a real switch.
        /// </summary>
        void ChooseSource(HistSource source)
        {
            if (_source == source) return;
            SetSource(source);
            SourceChanged?.Invoke(source);
        }

        /// <summary>
        /// Mutates _range in place. Fixed presets report a clone at once. Custom shows the date
        /// boxes and, only when both are blank, fills them with today minus seven days through
        /// today before applying. A custom choice with one box filled goes straight to ApplyCustom
        /// and may show the date error.
        /// </summary>
        void ChooseRange(HistoryPreset preset)
        {
            _range.Preset = preset;
            bool custom = preset == HistoryPreset.Custom;
            CustomRange.Visibility = custom ? Visibility.Visible : Visibility.Collapsed;
            if (!custom)
            {
                RangeProblem.Visibility = Visibility.Collapsed;
                RangeChanged?.Invoke(_range.Clone());
                return;
            }
            // The two boxes start blank; a custom range needs dates before it can run.
            if (string.IsNullOrWhiteSpace(FromBox.Text) && string.IsNullOrWhiteSpace(ToBox.Text))
            {
                FromBox.Text = DateTime.Today.AddDays(-7).ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
                ToBox.Text = DateTime.Today.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
            }
            ApplyCustom();
        }

        /// <summary>
        /// Both boxes must parse through HistoryRanges.TryParseDate. On failure the message is
        /// shown and _range and the event stay untouched. On success the preset is forced to
        /// Custom, because Go or Return can apply it from any preset.
        /// </summary>
        void ApplyCustom()
        {
            if (!HistoryRanges.TryParseDate(FromBox.Text, out DateTime from)
                || !HistoryRanges.TryParseDate(ToBox.Text, out DateTime to))
            {
                RangeProblem.Text = "Write the dates as 2026-09-30.";
                RangeProblem.Visibility = Visibility.Visible;
                return;
            }
            RangeProblem.Visibility = Visibility.Collapsed;
            _range.Preset = HistoryPreset.Custom;
            _range.From = from;
            _range.To = to;
            // Listeners get a clone, so they cannot alter the panel's own range.
            RangeChanged?.Invoke(_range.Clone());
        }

        public event Action<HollyListView> ViewChanged;
        public event Action<string, bool> SnapshotClicked;
        public HollyListView View => _view;
        public SnapshotGrid Snapshots => _snapshots;

        /// <summary>
        /// Swaps which of the list and the snapshot grid is visible. The radios are synced under
        /// _syncing, so ViewChanged is not raised.
        /// </summary>
        public void SetView(HollyListView view)
        {
            _view = view;
            bool charts = view == HollyListView.Charts;
            Grid.Visibility = charts ? Visibility.Collapsed : Visibility.Visible;
            _snapshots.Visibility = charts ? Visibility.Visible : Visibility.Collapsed;
            bool was = _syncing;
            _syncing = true;
            ViewList.IsChecked = !charts;
            ViewCharts.IsChecked = charts;
            _syncing = was;
        }

        void ChooseView(HollyListView view)
        {
            if (_view == view) return;
            SetView(view);
            ViewChanged?.Invoke(view);
        }

        /// <summary>
        /// Items are dropped while the list view is showing. SetView does not reload the grid, so
        /// snapshots sent during list view never reach it.
        /// </summary>
        public void SetSnapshots(IReadOnlyList<SnapshotItem> items)
        {
            if (_view == HollyListView.Charts) _snapshots.SetItems(items);
        }

        public IReadOnlyList<HistRowVm> Rows => _rows;
        public DataGrid ListControl => Grid;
        public TextBox Search => SearchBox;

        /// <summary>
        /// Null when no row is selected. Setting an id not in the rows, or null, clears the
        /// selection. The same row is not reassigned, and only a found row is scrolled into view.
        /// </summary>
        public string SelectedId
        {
            get => (Grid.SelectedItem as HistRowVm)?.Id;
            set
            {
                var target = _rows.FirstOrDefault(r => r.Id == value);
                if (!ReferenceEquals(Grid.SelectedItem, target)) Grid.SelectedItem = target;
                if (target != null) Grid.ScrollIntoView(target);
            }
        }

        public HistColumn SortColumn => _sort;
        public bool SortDescending => _descending;

        /// <summary>
        /// Keys in spec order of the columns FitColumns left visible.
        /// </summary>
        public IReadOnlyList<string> ShownColumns =>
            _specs.Where(c => _columns[c.Key].Visibility == Visibility.Visible).Select(c => c.Key).ToList();

        public void SetRows(IList<HistRowText> texts)
        {
            // The id is read before syncing, so a selection whose row disappears can be cleared
            // afterwards.
            var selected = SelectedId;
            // A large change detaches the grid during the sync instead of letting it react to each
            // add and remove. For example, 200 incoming rows against 50 current is big, with a
            // difference of 150. 200 against 120 is not, since the difference is 80.
            bool big = texts.Count > 150 && Math.Abs(texts.Count - _rows.Count) > 100;
            if (big) Grid.ItemsSource = null;
            RowSync.Sync(_rows, texts, t => t.Id, r => r.Id, () => new HistRowVm(), (r, t) => r.Update(t));
            if (big) Grid.ItemsSource = _rows;
            // Drops the selection when its row is no longer present.
            if (selected != null && _rows.All(r => r.Id != selected)) Grid.SelectedItem = null;
            // The empty message is shown exactly when there are no rows.
            EmptyText.Visibility = _rows.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
        }

        public void SetEmptyText(string text) => EmptyText.Text = text ?? "";

        public void SetSummary(HistSummary t)
        {
            SignalsChip.Text = "Signals " + t.Signals.ToString(CultureInfo.InvariantCulture);
            WlChip.Text = "W / L  " + t.Winners.ToString(CultureInfo.InvariantCulture) + " / " + t.Losers.ToString(CultureInfo.InvariantCulture);
            // The average is shown only when there is at least one signal and HasTop is set;
            // otherwise a dash is shown.
            AvgChip.Text = t.Signals > 0 && t.HasTop ? "Avg dir  " + HollyMath.SignedPercent(t.AveragePercent) : "Avg dir  —";
            TopChip.Text = t.HasTop ? "Top  " + t.TopSymbol + " " + HollyMath.SignedPercent(t.TopPercent) : "Top  —";
        }

        public void SetStatus(string text) => StatusText.Text = text ?? "";

        public void SetFoot(string left, string right)
        {
            FootLeft.Text = left ?? "";
            FootRight.Text = right ?? "";
        }

        /// <summary>
        /// Syncs the mode radios under _syncing, so ModeChanged is not raised.
        /// </summary>
        public void SetMode(HistMode mode)
        {
            _syncing = true;
            ModeAll.IsChecked = mode == HistMode.All;
            ModeWinners.IsChecked = mode == HistMode.Winners;
            ModeLosers.IsChecked = mode == HistMode.Losers;
            ModeNear.IsChecked = mode == HistMode.Near;
            _syncing = false;
        }

        /// <summary>
        /// The text changes under _syncing, so the debounce timer never starts and SearchChanged is
        /// not raised.
        /// </summary>
        public void SetSearchText(string text)
        {
            _syncing = true;
            SearchBox.Text = text ?? "";
            _syncing = false;
        }

        public void SetArmStrip(UIElement strip, bool shown)
        {
            ArmSlot.Content = strip;
            _armShown = shown;
            // The strip appears only when it is requested and the source is not History. _armShown
            // keeps the request for ApplySourceLook.
            ArmSlot.Visibility = shown && _source != HistSource.History ? Visibility.Visible : Visibility.Collapsed;
            _syncing = true;
            ArmChip.IsChecked = shown;
            _syncing = false;
        }

        // A history range has nothing to arm; the chip and strip go away together.
        void ApplySourceLook()
        {
            bool history = _source == HistSource.History;
            HistoryBar.Visibility = history ? Visibility.Visible : Visibility.Collapsed;
            // The Near mode is available only outside History.
            ModeNear.IsEnabled = !history;
            ArmChip.Visibility = history ? Visibility.Collapsed : Visibility.Visible;
            // Restores the arm strip from _armShown when leaving History.
            ArmSlot.Visibility = !history && _armShown ? Visibility.Visible : Visibility.Collapsed;
            SubText.Text = history
                ? "Every signal of the database in the range, closed and open, with how it ended"
                : "Winners, losers, and pullbacks to signal for round-2 entries";
            // The source radios are synced under _syncing, so ChooseSource does not run again.
            bool was = _syncing;
            _syncing = true;
            SourceCurated.IsChecked = !history;
            SourceHistory.IsChecked = history;
            _syncing = was;
        }

        /// <summary>
        /// Stores the sort and redraws the arrows without raising SortChanged. All arrows are
        /// cleared first, so at most one column shows a direction.
        /// </summary>
        public void SetSort(HistColumn column, bool descending)
        {
            _sort = column;
            _descending = descending;
            foreach (var pair in _columns) pair.Value.SortDirection = null;
            var target = ColumnFor(column);
            if (target != null) target.SortDirection = descending ? ListSortDirection.Descending : ListSortDirection.Ascending;
        }

        /// <summary>
        /// An unknown id is ignored.
        /// </summary>
        public void SetProblem(string id, string problem)
        {
            var row = _rows.FirstOrDefault(r => r.Id == id);
            if (row != null) row.Problem = problem;
        }

        /// <summary>
        /// Any column not listed, DirPercent included, maps to "hero".
        /// </summary>
        static string KeyOf(HistColumn column)
        {
            switch (column)
            {
                case HistColumn.Symbol: return "symbol";
                case HistColumn.EntryTime: return "time";
                case HistColumn.TimeInTrade: return "days";
                case HistColumn.Entry: return "entry";
                case HistColumn.Last: return "last";
                case HistColumn.Pnl: return "pnl";
                default: return "hero";
            }
        }

        /// <summary>
        /// Inverse of KeyOf: "hero" and any unknown key give DirPercent, so the two round-trip for
        /// every key in _specs.
        /// </summary>
        static HistColumn ColumnOfKey(string key)
        {
            switch (key)
            {
                case "symbol": return HistColumn.Symbol;
                case "time": return HistColumn.EntryTime;
                case "days": return HistColumn.TimeInTrade;
                case "entry": return HistColumn.Entry;
                case "last": return HistColumn.Last;
                case "pnl": return HistColumn.Pnl;
                default: return HistColumn.DirPercent;
            }
        }

        DataGridColumn ColumnFor(HistColumn column) => _columns.TryGetValue(KeyOf(column), out DataGridColumn c) ? c : null;

        /// <summary>
        /// Right-aligned columns get a right-aligned header; the others keep their left padding.
        /// One style per side rather than per header, based on the shared header style.
        /// </summary>
        void StyleHeaders()
        {
            // FindResource throws if the shared header style is missing.
            var baseStyle = (Style)FindResource("Hy.Header");
            var right = new Style(typeof(DataGridColumnHeader), baseStyle);
            right.Setters.Add(new Setter(HorizontalContentAlignmentProperty, System.Windows.HorizontalAlignment.Right));
            right.Setters.Add(new Setter(PaddingProperty, new Thickness(4, 5, 10, 5)));
            var left = new Style(typeof(DataGridColumnHeader), baseStyle);
            left.Setters.Add(new Setter(PaddingProperty, new Thickness(10, 5, 8, 5)));
            foreach (var spec in _specs)
            {
                var column = _columns[spec.Key];
                // Header text comes from the spec, not the XAML.
                column.HeaderStyle = spec.AlignRight ? right : left;
                column.Header = spec.Header;
            }
        }

        void OnSorting(object sender, DataGridSortingEventArgs e)
        {
            // Marking the event handled stops the DataGrid sorting rows itself; the owner
            // re-orders them after SortChanged.
            e.Handled = true;
            // A column not in _columns gives a null key, and the click is then ignored.
            var key = _columns.FirstOrDefault(p => ReferenceEquals(p.Value, e.Column)).Key;
            if (key == null) return;
            var column = ColumnOfKey(key);
            // Clicking the current column flips the direction, so P&L descending becomes
            // ascending. A different column starts in the direction
            // HistoricalBook.StartsDescending gives it.
            bool descending = column == _sort ? !_descending : HistoricalBook.StartsDescending(column);
            SetSort(column, descending);
            SortChanged?.Invoke(column, descending);
        }

        /// <summary>
        /// A press on a button or text box inside a row selects nothing: the selection the grid
        /// makes as the press passes through is put back.
        /// </summary>
        void OnGridMouseDown(object sender, MouseButtonEventArgs e)
        {
            // The preview press arrives before the grid changes the selection, so the selection to
            // restore can be captured here.
            _buttonDown = IsInsideInput(e.OriginalSource as DependencyObject);
            _selectedBefore = _buttonDown ? Grid.SelectedItem as HistRowVm : null;
        }

        static bool IsInsideInput(DependencyObject source)
        {
            // Content elements such as a Run are not Visuals, so the walk switches to the logical
            // parent for them.
            for (var at = source; at != null; at = at is Visual ? VisualTreeHelper.GetParent(at) : LogicalTreeHelper.GetParent(at))
            {
                if (at is ButtonBase || at is TextBox) return true;
                // Reaching the row first means the press landed on plain row content, which may
                // select.
                if (at is DataGridRow) return false;
            }
            return false;
        }

        void OnSelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // The flag is cleared before the old row is put back. That assignment re-enters this
            // method, which then passes on, syncs the snapshots and reports the old id.
            if (_buttonDown)
            {
                _buttonDown = false;
                Grid.SelectedItem = _selectedBefore;
                return;
            }
            _snapshots.SelectedId = SelectedId;
            SignalSelected?.Invoke(SelectedId);
        }

        void OnRowButton(object sender, RoutedEventArgs e)
        {
            // Only a Button whose DataContext is a row and whose Tag is a string counts; other
            // clicks pass on unhandled.
            if (!(e.OriginalSource is Button button) || !(button.DataContext is HistRowVm row)
                || !(button.Tag is string kind)) return;
            e.Handled = true;
            if (kind == "manual")
            {
                // The manual toggle changes only the row's own state and clears its problem text,
                // raising no event.
                row.ManualOpen = !row.ManualOpen;
                row.Problem = "";
                return;
            }
            string stopText = null;
            // Only "apply" carries stop text: "" when no stop box is found and null for every
            // other kind.
            if (kind == "apply")
            {
                var box = FindStopBox(button);
                stopText = box == null ? "" : box.Text;
            }
            GapActionRequested?.Invoke(row.Id, kind, stopText);
        }

        /// <summary>
        /// Walks up to the enclosing Border named "fork", then searches down for the TextBox named
        /// "stopBox". Null if there is no such ancestor.
        /// </summary>
        static TextBox FindStopBox(DependencyObject from)
        {
            DependencyObject fork = from;
            while (fork != null && !(fork is Border b && b.Name == "fork")) fork = VisualTreeHelper.GetParent(fork);
            return fork == null ? null : FindNamed<TextBox>(fork, "stopBox");
        }

        /// <summary>
        /// Depth-first search in child order that returns the first match.
        /// </summary>
        static T FindNamed<T>(DependencyObject root, string name) where T : FrameworkElement
        {
            for (int i = 0; i < VisualTreeHelper.GetChildrenCount(root); i++)
            {
                var child = VisualTreeHelper.GetChild(root, i);
                if (child is T t && t.Name == name) return t;
                var found = FindNamed<T>(child, name);
                if (found != null) return found;
            }
            return null;
        }

        void HookScroller()
        {
            // Hooks once, so repeated Loaded events do not stack handlers.
            if (_scroller != null) return;
            _scroller = FindScroller(Grid);
            // Refits only when the viewport width changes, for example when a vertical scrollbar
            // appears and narrows it.
            if (_scroller != null) _scroller.ScrollChanged += (s, e) => { if (e.ViewportWidthChange != 0) FitColumns(); };
        }

        /// <summary>
        /// Returns the first ScrollViewer found depth-first, which for a DataGrid is its template's
        /// own.
        /// </summary>
        static ScrollViewer FindScroller(DependencyObject root)
        {
            for (int i = 0; i < VisualTreeHelper.GetChildrenCount(root); i++)
            {
                var child = VisualTreeHelper.GetChild(root, i);
                if (child is ScrollViewer sv) return sv;
                var found = FindScroller(child);
                if (found != null) return found;
            }
            return null;
        }

        public void FitColumns()
        {
            // The viewport width leaves out a vertical scrollbar. Before layout gives it a size,
            // the grid's width is used instead, and widths of 40 or less skip fitting.
            double width = _scroller != null && _scroller.ViewportWidth > 0 ? _scroller.ViewportWidth : Grid.ActualWidth;
            if (width <= 40) return;
            // ListColumns picks the specs that fit. widths lines up with that shown list, so each
            // column's width is read by its index in it.
            var shown = ListColumns.Shown(_specs, width);
            double dpi = VisualTreeHelper.GetDpi(this).DpiScaleX;
            var widths = ListColumns.Widths(shown, width, dpi);
            foreach (var spec in _specs)
            {
                int slot = shown.IndexOf(spec);
                var column = _columns[spec.Key];
                if (slot < 0)
                {
                    // Columns that do not fit are collapsed, which also removes them from
                    // ShownColumns.
                    column.Visibility = Visibility.Collapsed;
                    continue;
                }
                column.Visibility = Visibility.Visible;
                column.Width = new DataGridLength(widths[slot]);
            }
        }

        void ArrangeHead()
        {
            // Under 700 pixels the tools drop below the title and the counts move down a row. A
            // width of 0, before measuring, counts as wide.
            bool tight = ActualWidth > 0 && ActualWidth < 700;
            if (tight == _compactHead) return;
            _compactHead = tight;
            if (tight)
            {
                System.Windows.Controls.Grid.SetColumn(Tools, 0);
                System.Windows.Controls.Grid.SetRow(Tools, 1);
                System.Windows.Controls.Grid.SetColumnSpan(Tools, 2);
                Tools.Margin = new Thickness(0, 6, 0, 0);
                System.Windows.Controls.Grid.SetRow(Counts, 2);
            }
            else
            {
                System.Windows.Controls.Grid.SetColumn(Tools, 1);
                System.Windows.Controls.Grid.SetRow(Tools, 0);
                System.Windows.Controls.Grid.SetColumnSpan(Tools, 1);
                Tools.Margin = new Thickness(8, 0, 0, 0);
                System.Windows.Controls.Grid.SetRow(Counts, 1);
            }
        }
    }
}
