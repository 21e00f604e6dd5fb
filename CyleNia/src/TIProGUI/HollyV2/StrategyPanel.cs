/*
 * Shows strategy rows in a DataGrid and turns user actions into events: header clicks, the five
 * filter buttons, the segment dropdown, order size edits and the ARM chip. The Set methods push
 * state in from outside. A _syncing flag is raised around most programmatic control changes so
 * their handlers don't echo the caller's own changes back as events. Column visibility and widths
 * are recomputed from the grid's viewport width whenever the grid or its scroll viewer changes
 * width. HollyStrategySettings writes the page's settings to one XML node and reads them back
 * under the same property names, keeping current values for missing entries.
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
using System.Windows.Markup;
using System.Windows.Media;
using System.Xml;
using CyleNia.XML;

namespace CyleNia.TIProGUI.HollyV2
{
    /// <summary>
    /// The Strategies page: a grid of strategies with a filter, a segment choice, an order size
    /// and the arm strip below it.
    /// </summary>
    public partial class StrategyPanel : UserControl
    {
        /// <summary>The dropdown's first entry: no segment chosen.</summary>
        public const string AllSegments = "All segments";

        /// <summary>Every column, in display order.</summary>
        private readonly List<ListColumnSpec> _specs;

        /// <summary>
        /// The grid's ItemsSource; SetRows updates it in place through RowSync, so the grid stays
        /// bound to this same collection.
        /// </summary>
        private readonly ObservableCollection<StrategyRowVm> _rows = new ObservableCollection<StrategyRowVm>();
        /// <summary>
        /// Maps each spec key to its XAML column; StyleHeaders, FitColumns, ShownColumns and
        /// SetSort index it by key, and OnSorting looks it up in reverse, so its keys must match
        /// those in _specs.
        /// </summary>
        private readonly Dictionary<string, DataGridColumn> _columns = new Dictionary<string, DataGridColumn>();
        /// <summary>
        /// Built in code and added to SegmentHost by the constructor; it stays collapsed until
        /// SetSegments receives more than one segment.
        /// </summary>
        private readonly DropdownButton _segment = new DropdownButton
        {
            Caption = "Segment",
            Margin = new Thickness(0, 0, 8, 0),
        };

        /// <summary>
        /// The grid's inner ScrollViewer, found once the grid has loaded; while it is null,
        /// FitColumns falls back to Grid.ActualWidth.
        /// </summary>
        private ScrollViewer _scroller;
        /// <summary>
        /// True while code is setting controls, so the Checked, SelectionChanged and ChoiceMade
        /// handlers don't raise events for changes the owner made itself.
        /// </summary>
        private bool _syncing;
        /// <summary>
        /// The last head layout applied, so ArrangeHead only moves elements when the narrow/wide
        /// state flips.
        /// </summary>
        private bool _compactHead;
        /// <summary>
        /// These defaults match HollyStrategySettings' defaults: ProfitToday, descending.
        /// </summary>
        private StrategyColumn _sort = StrategyColumn.ProfitToday;
        private bool _descending = true;

        public StrategyPanel()
        {
            InitializeComponent();

            // The list order is the display order handed to ListColumns. The last argument is read
            // as AlignRight by StyleHeaders, so only the name column is left-aligned.
            _specs = new List<ListColumnSpec>
            {
                new ListColumnSpec("name",    "STRATEGY",      268, 3.5, 100, false),
                new ListColumnSpec("profit",  "PROFIT TODAY",  100, 1.2,  95, true),
                new ListColumnSpec("trades",  "TRADES TODAY",   86, 1.0,  80, true),
                new ListColumnSpec("wintoday","WIN % TODAY",    80, 1.0,  70, true),
                new ListColumnSpec("last",    "LAST SIGNAL",   104, 1.1,  60, true),
                new ListColumnSpec("win",     "WIN %",          72, 1.0,  50, true),
                new ListColumnSpec("factor",  "PROFIT FACTOR",  94, 1.0,  40, true),
                new ListColumnSpec("average", "AVG / TRADE",    90, 1.0,  30, true),
                new ListColumnSpec("rules",   "EXIT RULES",    150, 1.4,  20, true),
            };

            // These keys must be the same as those in _specs, or the dictionary lookups elsewhere
            // throw KeyNotFoundException.
            _columns["name"] = ColName;
            _columns["profit"] = ColProfit;
            _columns["trades"] = ColTrades;
            _columns["wintoday"] = ColWinToday;
            _columns["last"] = ColLast;
            _columns["win"] = ColWin;
            _columns["factor"] = ColFactor;
            _columns["average"] = ColAverage;
            _columns["rules"] = ColRules;

            // Runs after _specs and _columns are filled, because it reads both.
            StyleHeaders();
            Grid.ItemsSource = _rows;
            Grid.Sorting += OnSorting;
            // SetRows can also change the selection; _syncing keeps those changes from raising
            // SignalSelected.
            Grid.SelectionChanged += (s, e) =>
            {
                if (!_syncing) SignalSelected?.Invoke(SelectedKey);
            };
            // Skipped when the click came from an input inside the row. A double-click raises
            // SymbolClicked with true first, then OpenTradesRequested.
            Grid.MouseDoubleClick += (s, e) =>
            {
                var key = SelectedKey;
                if (key == null || AiTradesView.IsInsideInput(e.OriginalSource as DependencyObject)) return;
                SymbolClicked?.Invoke(key, true);
                OpenTradesRequested?.Invoke(key);
            };
            // Runs on button release, by which time the press has already selected the row, so
            // SelectedKey names the clicked strategy.
            Grid.PreviewMouseLeftButtonUp += (s, e) =>
            {
                var key = SelectedKey;
                if (key == null || AiTradesView.IsInsideInput(e.OriginalSource as DependencyObject)) return;
                SymbolClicked?.Invoke(key, false);
            };
            // The ScrollViewer exists only once the grid's template is in place, so it is hooked
            // here rather than in the constructor.
            Grid.Loaded += (s, e) =>
            {
                HookScroller();
                FitColumns();
            };
            Grid.SizeChanged += (s, e) => FitColumns();
            // The panel's own width drives the head layout, apart from the grid's column fitting.
            SizeChanged += (s, e) => ArrangeHead();

            foreach (var pair in new[]
            {
                new KeyValuePair<RadioButton, StrategyFilter>(FilterAll, StrategyFilter.All),
                new KeyValuePair<RadioButton, StrategyFilter>(FilterActive, StrategyFilter.Active),
                new KeyValuePair<RadioButton, StrategyFilter>(FilterInactive, StrategyFilter.Inactive),
                new KeyValuePair<RadioButton, StrategyFilter>(FilterLong, StrategyFilter.Long),
                new KeyValuePair<RadioButton, StrategyFilter>(FilterShort, StrategyFilter.Short),
            })
            {
                var filter = pair.Value;
                // Only Checked is handled: within a radio group, choosing a button raises Checked
                // just for the newly chosen one.
                pair.Key.Checked += (s, e) => { if (!_syncing) FilterChanged?.Invoke(filter); };
            }

            SegmentHost.Children.Add(_segment);
            _segment.Visibility = Visibility.Collapsed;
            _segment.ChoiceMade += choice =>
            {
                // Listeners get null, not the AllSegments caption, when no segment is chosen.
                if (!_syncing) SegmentChosen?.Invoke(choice == AllSegments ? null : choice);
            };

            // The size is committed on a mode switch, on focus loss, or on Return.
            SizeShares.Checked += (s, e) => { if (!_syncing) EditSize(); };
            SizeDollars.Checked += (s, e) => { if (!_syncing) EditSize(); };
            SizeBox.LostFocus += (s, e) => { if (!_syncing) EditSize(); };
            SizeBox.KeyDown += (s, e) =>
            {
                if (e.Key != Key.Return) return;
                EditSize();
                // EditSize ran while the box still had focus, so SetSize left the text alone.
                // Clearing focus raises LostFocus, which edits again and now rewrites the box in
                // N0 form.
                Keyboard.ClearFocus();
            };

            // Uses Click rather than Checked, so the IsChecked set by SetArmStrip never raises
            // ArmToggled; the handler reads the state after the toggle.
            ArmChip.Click += (s, e) => ArmToggled?.Invoke(ArmChip.IsChecked == true);

            // Initial state goes through the same setters the owner uses, which also puts the sort
            // arrow on the profit header.
            SetSize(new HollySize());
            SetFilter(StrategyFilter.All);
            SetSort(_sort, _descending);
        }

        /// <summary>The header was clicked.</summary>
        public event Action<StrategyColumn, bool> SortChanged;

        /// <summary>One of the five buttons was chosen.</summary>
        public event Action<StrategyFilter> FilterChanged;

        /// <summary>The dropdown was chosen. Null is <see cref="AllSegments"/>.</summary>
        public event Action<string> SegmentChosen;

        /// <summary>A row was chosen, or the choice was cleared (null).</summary>
        public event Action<string> SignalSelected;

        /// <summary>A strategy was double-clicked.</summary>
        public event Action<string> OpenTradesRequested;

        /// <summary>A row was clicked; true when it was a double-click.</summary>
        public event Action<string, bool> SymbolClicked;

        /// <summary>The size was edited.</summary>
        public event Action<HollySize> SizeEdited;

        /// <summary>ARM was clicked. True shows the working arm's strip; false hides it.</summary>
        public event Action<bool> ArmToggled;

        /// <summary>The grid itself.</summary>
        public DataGrid ListControl => Grid;

        /// <summary>The rows, in the order the grid draws them.</summary>
        public IReadOnlyList<StrategyRowVm> Rows => _rows;

        /// <summary>The column the grid is sorted on.</summary>
        public StrategyColumn SortColumn => _sort;

        /// <summary>True when the sort comes down.</summary>
        public bool SortDescending => _descending;

        /// <summary>The columns that are shown, in display order.</summary>
        public IReadOnlyList<string> ShownColumns =>
            _specs.Where(c => _columns[c.Key].Visibility == Visibility.Visible).Select(c => c.Key).ToList();

        /// <summary>The strategy that is selected, or null. Setting it selects the row with that id, or nothing.</summary>
        public string SelectedKey
        {
            // Null when nothing is selected or when the selected item is not a StrategyRowVm.
            get => Grid.SelectedItem is StrategyRowVm vm ? vm.Id : null;
            set
            {
                // An id with no matching row, including null, gives a null target, which clears
                // the selection.
                var target = _rows.FirstOrDefault(r => r.Id == value);
                // Assigns only on a change, to avoid a redundant SelectionChanged. This setter
                // doesn't raise _syncing, so a change here does raise SignalSelected.
                if (!ReferenceEquals(Grid.SelectedItem, target)) Grid.SelectedItem = target;
                if (target != null) Grid.ScrollIntoView(target);
            }
        }

        /// <summary>
        /// Merges the texts into _rows by matching each text's Key to a row's Id, creating rows
        /// with the factory and filling them through vm.Update.
        /// </summary>
        public void SetRows(IList<StrategyRowText> texts)
        {
            // Read before the sync, since the sync may remove the selected row.
            var selected = SelectedKey;
            _syncing = true;
            try
            {
                RowSync.Sync(_rows, texts,
                    t => t.Key, vm => vm.Id, () => new StrategyRowVm(), (vm, t) => vm.Update(t));
                // If the selected strategy is gone, the selection is cleared here, inside
                // _syncing, so no SignalSelected is raised.
                if (selected != null && _rows.All(r => r.Id != selected)) Grid.SelectedItem = null;
            }
            finally { _syncing = false; }
            // The empty line shows only when no rows remain after the sync.
            EmptyText.Visibility = _rows.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
        }

        /// <summary>The line shown when there are no rows.</summary>
        public void SetEmptyText(string text) => EmptyText.Text = text ?? "";

        /// <summary>
        /// Counts are formatted with the invariant culture. The profit's text comes from HollyMath
        /// and its colour plate from StrategyRowText.ToneOf, both from the same value.
        /// </summary>
        public void SetSummary(StrategySummary t)
        {
            StrategiesChip.Text = "Strategies " + t.Strategies.ToString(CultureInfo.InvariantCulture);
            ActiveChip.Text = "Active " + t.Active.ToString(CultureInfo.InvariantCulture);
            ProfitChip.Text = "Today " + HollyMath.SignedWholeDollars(t.ProfitToday);
            ProfitBox.SetValue(ToneBehavior.PlateProperty, StrategyRowText.ToneOf(t.ProfitToday));
        }

        public void SetStatus(string text) => StatusText.Text = text ?? "";
        public void SetFoot(string left, string right) { FootLeft.Text = left ?? ""; FootRight.Text = right ?? ""; }

        /// <summary>
        /// Sets all five buttons so at most one is checked, with _syncing keeping their Checked
        /// handlers from raising FilterChanged.
        /// </summary>
        public void SetFilter(StrategyFilter filter)
        {
            _syncing = true;
            FilterAll.IsChecked = filter == StrategyFilter.All;
            FilterActive.IsChecked = filter == StrategyFilter.Active;
            FilterInactive.IsChecked = filter == StrategyFilter.Inactive;
            FilterLong.IsChecked = filter == StrategyFilter.Long;
            FilterShort.IsChecked = filter == StrategyFilter.Short;
            _syncing = false;
        }

        /// <summary>
        /// AllSegments is always the first choice, and a null or empty chosen selects it. The
        /// dropdown shows only with two or more segments; with zero or one there is nothing to
        /// pick.
        /// </summary>
        public void SetSegments(IList<string> segments, string chosen)
        {
            _syncing = true;
            var choices = new List<string> { AllSegments };
            choices.AddRange(segments);
            _segment.SetChoices(choices);
            _segment.Chosen = string.IsNullOrEmpty(chosen) ? AllSegments : chosen;
            _segment.Visibility = segments.Count > 1 ? Visibility.Visible : Visibility.Collapsed;
            _syncing = false;
        }

        public void SetSize(HollySize size)
        {
            _syncing = true;
            SizeShares.IsChecked = size.Mode == SizeMode.Shares;
            SizeDollars.IsChecked = size.Mode == SizeMode.Dollars;
            // Leaves the text alone while the user is typing. N0 with the invariant culture writes
            // 12500 as "12,500".
            if (!SizeBox.IsKeyboardFocused) SizeBox.Text = size.Amount.ToString("N0", CultureInfo.InvariantCulture);
            _syncing = false;
        }

        /// <summary>
        /// The slot's visibility and the chip's checked state are set from the same flag, so they
        /// agree after every call.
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
        /// Only moves the header arrows and stores the choice; rows are not reordered here.
        /// </summary>
        public void SetSort(StrategyColumn column, bool descending)
        {
            _sort = column;
            _descending = descending;
            // Clears every arrow first, so at most one column shows one.
            foreach (var c in _columns.Values) c.SortDirection = null;
            if (_columns.TryGetValue(KeyOf(column), out var owner))
                owner.SortDirection = descending ? ListSortDirection.Descending : ListSortDirection.Ascending;
        }

        /// <summary>
        /// Values not listed, ProfitToday among them, fall to "profit". ColumnOfKey is the inverse,
        /// sending unknown keys to ProfitToday.
        /// </summary>
        private static string KeyOf(StrategyColumn column)
        {
            switch (column)
            {
                case StrategyColumn.Name: return "name";
                case StrategyColumn.WinRate: return "win";
                case StrategyColumn.ProfitFactor: return "factor";
                case StrategyColumn.TradesToday: return "trades";
                case StrategyColumn.WinRateToday: return "wintoday";
                case StrategyColumn.AveragePerTrade: return "average";
                case StrategyColumn.LastSignal: return "last";
                case StrategyColumn.ExitRules: return "rules";
                default: return "profit";
            }
        }

        private static StrategyColumn ColumnOfKey(string key)
        {
            switch (key)
            {
                case "name": return StrategyColumn.Name;
                case "win": return StrategyColumn.WinRate;
                case "factor": return StrategyColumn.ProfitFactor;
                case "trades": return StrategyColumn.TradesToday;
                case "wintoday": return StrategyColumn.WinRateToday;
                case "average": return StrategyColumn.AveragePerTrade;
                case "last": return StrategyColumn.LastSignal;
                case "rules": return StrategyColumn.ExitRules;
                default: return StrategyColumn.ProfitToday;
            }
        }

        /// <summary>The columns' own copy of the header style, aligned and padded per column.</summary>
        private void StyleHeaders()
        {
            // FindResource throws if "Hy.Header" can't be found, so this needs the control's
            // resources to be in place.
            var baseStyle = (Style)FindResource("Hy.Header");
            // Two styles derive from the shared one: right-aligned headers get extra right padding
            // (10), and left-aligned ones get it on the left.
            var right = new Style(typeof(DataGridColumnHeader), baseStyle);
            right.Setters.Add(new Setter(Control.HorizontalContentAlignmentProperty, HorizontalAlignment.Right));
            right.Setters.Add(new Setter(Control.PaddingProperty, new Thickness(4, 5, 10, 5)));
            var left = new Style(typeof(DataGridColumnHeader), baseStyle);
            left.Setters.Add(new Setter(Control.PaddingProperty, new Thickness(10, 5, 8, 5)));
            foreach (var spec in _specs)
            {
                var column = _columns[spec.Key];
                column.HeaderStyle = spec.AlignRight ? right : left;
                column.Header = spec.Header;
            }
        }

        private void OnSorting(object sender, DataGridSortingEventArgs e)
        {
            // Marking the event handled stops the DataGrid's own sort; the order comes from the
            // owner via SortChanged and SetRows.
            e.Handled = true;
            // A column missing from the map yields a default pair with a null key, which the next
            // line ignores.
            var key = _columns.FirstOrDefault(p => p.Value == e.Column).Key;
            if (key == null) return;
            var column = ColumnOfKey(key);
            // Clicking the sorted column flips its direction; another column starts in
            // StrategyBook's direction for it. For example, when sorted on ProfitToday descending,
            // a click on PROFIT TODAY gives ascending.
            bool descending = column == _sort ? !_descending : StrategyBook.StartsDescending(column);
            SetSort(column, descending);
            SortChanged?.Invoke(column, descending);
        }

        private void HookScroller()
        {
            // Hooks only once. If no scroller is found, the field stays null and the next Loaded
            // tries again.
            if (_scroller != null) return;
            _scroller = FindScroller(Grid);
            // Only viewport width changes refit, such as a vertical scrollbar appearing; ordinary
            // scrolling is ignored.
            if (_scroller != null) _scroller.ScrollChanged += (s, e) => { if (e.ViewportWidthChange != 0) FitColumns(); };
        }

        /// <summary>
        /// Depth-first search that returns the first ScrollViewer met under root, or null.
        /// </summary>
        private static ScrollViewer FindScroller(DependencyObject root)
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

        /// <summary>Shows the columns that fit the width and sizes them.</summary>
        public void FitColumns()
        {
            // The viewport width excludes a vertical scrollbar, so it is preferred once it is
            // known.
            double width = _scroller != null && _scroller.ViewportWidth > 0
                ? _scroller.ViewportWidth : Grid.ActualWidth;
            // Widths of 40 or less, such as 0 before layout, leave the columns as they were.
            if (width <= 40) return;
            var shown = ListColumns.Shown(_specs, width);
            double dpi = VisualTreeHelper.GetDpi(this).DpiScaleX;
            // The DPI scale is passed so ListColumns can work out widths for the actual display.
            var widths = ListColumns.Widths(shown, width, dpi);
            foreach (var spec in _specs)
            {
                // widths lines up with shown, so a spec's index in shown picks its width; -1 means
                // it doesn't fit.
                int at = shown.IndexOf(spec);
                var column = _columns[spec.Key];
                if (at < 0)
                {
                    column.Visibility = Visibility.Collapsed;
                    continue;
                }
                column.Visibility = Visibility.Visible;
                column.Width = new DataGridLength(widths[at]);
            }
        }

        /// <summary>The tools drop below the counts when the window is narrow.</summary>
        private void ArrangeHead()
        {
            // A width of 0, before the first measure, counts as wide; below 1000 the tools drop
            // below the counts.
            bool compact = ActualWidth > 0 && ActualWidth < 1000;
            if (compact == _compactHead) return;
            _compactHead = compact;
            if (compact)
            {
                // Tools moves to row 1 and spans all three columns under the counts.
                System.Windows.Controls.Grid.SetColumn(Tools, 0); System.Windows.Controls.Grid.SetRow(Tools, 1); System.Windows.Controls.Grid.SetColumnSpan(Tools, 3);
                Tools.Margin = new Thickness(0, 6, 0, 0);
                System.Windows.Controls.Grid.SetColumn(Counts, 1); System.Windows.Controls.Grid.SetColumnSpan(Counts, 2);
            }
            else
            {
                // Tools goes back to row 0, column 2, beside the counts.
                System.Windows.Controls.Grid.SetColumn(Tools, 2); System.Windows.Controls.Grid.SetRow(Tools, 0); System.Windows.Controls.Grid.SetColumnSpan(Tools, 1);
                Tools.Margin = new Thickness(0);
                System.Windows.Controls.Grid.SetColumn(Counts, 1); System.Windows.Controls.Grid.SetColumnSpan(Counts, 1);
            }
        }

        private void EditSize()
        {
            // Shares when that button is checked; anything else means Dollars.
            var mode = SizeShares.IsChecked == true ? SizeMode.Shares : SizeMode.Dollars;
            // Strips separators and the dollar sign, so "$12,500 " becomes "12500" and parses to
            // 12500. Text that doesn't parse becomes NaN and is passed on as is.
            string text = (SizeBox.Text ?? "").Replace(",", "").Replace("$", "").Trim();
            if (!double.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out double amount))
                amount = double.NaN;
            var size = new HollySize(mode, amount);
            // Writes the parsed size back to the controls before telling listeners.
            SetSize(size);
            SizeEdited?.Invoke(size);
        }
    }

    /// <summary>
    /// Everything about the Strategies page that has to come back when the app opens.
    /// </summary>
    public sealed class HollyStrategySettings
    {
        /// <summary>
        /// These field values are the fallbacks Load uses when an entry is missing.
        /// </summary>
        public double PulseHeight = 140;
        public HollySize Size = new HollySize();
        public SideFilter Side;
        public StrategyFilter Filter;
        public string Segment;

        /// <summary>The arm strip's state.</summary>
        public ArmStripModel Arm = new ArmStripModel { Title = "Holly · Strategies", Visible = false };

        public StrategyColumn Sort = StrategyColumn.ProfitToday;
        public bool SortDescending = true;

        private const string NodeName = "HOLLY_STRATEGIES";

        public void Save(XmlNode destination)
        {
            // Save and Load must use the same node name and property names, or saved values are
            // not found on load.
            var node = XmlHelper.NewNode(destination, NodeName);
            XmlHelper.SetProperty(node, "PULSE_HEIGHT", PulseHeight);
            XmlHelper.SetProperty(node, "SIZE_MODE", Size.Mode.ToString());
            XmlHelper.SetProperty(node, "SIZE_AMOUNT", Size.Amount);
            XmlHelper.SetProperty(node, "SIDE", Side.ToString());
            XmlHelper.SetProperty(node, "FILTER", Filter.ToString());
            // Written only when a segment is set; Load turns a missing or empty SEGMENT into null.
            if (!string.IsNullOrEmpty(Segment)) XmlHelper.SetProperty(node, "SEGMENT", Segment);
            XmlHelper.SetProperty(node, "SORT", Sort.ToString());
            XmlHelper.SetProperty(node, "SORT_DESC", SortDescending ? "1" : "0");
            Arm.Save(node, "ARM");
        }

        public void Load(XmlNode source)
        {
            var node = XmlHelper.Node(source, NodeName);
            // The height is clamped through PulseStrip.ClampHeight, so an out-of-range saved value
            // is not used as is.
            PulseHeight = PulseStrip.ClampHeight(XmlHelper.Property(node, "PULSE_HEIGHT", PulseHeight));
            // Each fallback is the current value, so a missing or unreadable entry keeps what the
            // field already held.
            Size = new HollySize(
                HollySize.ParseMode(XmlHelper.Property(node, "SIZE_MODE", Size.Mode.ToString()), Size.Mode),
                XmlHelper.Property(node, "SIZE_AMOUNT", Size.Amount));
            Side = HollyTradesSettings.Parse(XmlHelper.Property(node, "SIDE", Side.ToString()), Side);
            Filter = HollyTradesSettings.Parse(XmlHelper.Property(node, "FILTER", Filter.ToString()), Filter);
            string segment = XmlHelper.Property(node, "SEGMENT", "");
            Segment = segment.Length == 0 ? null : segment;
            Sort = HollyTradesSettings.Parse(XmlHelper.Property(node, "SORT", Sort.ToString()), Sort);
            // Any stored text other than "0" reads as descending.
            SortDescending = XmlHelper.Property(node, "SORT_DESC", SortDescending ? "1" : "0") != "0";
            // The arm strip is read from the same "ARM" entry that Save writes.
            Arm.Load(node, "ARM");
        }
    }
}
