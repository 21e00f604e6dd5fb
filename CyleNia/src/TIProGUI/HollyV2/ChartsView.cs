/*
 * Shows signals as a scrolling grid of chart cards. SetItems keeps one SnapshotTile per item Id,
 * reuses tiles across calls and rebuilds the panel only when the order changes. LayoutTiles sizes
 * every tile from the viewport width through Measure. Resizing, scrolling and new items all go
 * through ScheduleAsk, which merges them into one background AskVisible pass that asks the bars
 * source for the rows near the view. RefreshPaths is handed to SnapshotBars as its callback and
 * re-shows tiles with their bars. Clicks travel from the tile to TileClicked, which sets the
 * selection and raises SignalClicked.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Threading;

namespace CyleNia.TIProGUI.HollyV2
{
    /// <summary>
    /// One card: a header with logo, symbol, side plate, chips and hero text; the chart in the
    /// middle; a footer with the left text, P&amp;L and a sub line.
    /// </summary>
    public sealed class SnapshotTile : Border
    {
        readonly SnapshotGrid _owner;
        readonly SnapshotChart _chart = new SnapshotChart();
        readonly ContentControl _logo = new ContentControl();
        readonly TextBlock _symbol = new TextBlock(), _sideText = new TextBlock(), _hero = new TextBlock();
        readonly TextBlock _footLeft = new TextBlock(), _pnl = new TextBlock(), _sub = new TextBlock();
        readonly Border _side = new Border();
        readonly WrapPanel _names = new WrapPanel { Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center };
        /// <summary>
        /// _shownBars and _shownKey record what Show last drew, so a repeated call with the same
        /// picture can return early.
        /// </summary>
        IReadOnlyList<CyleNia.TIProGUI.ChartV2.ChartBar> _shownBars;
        string _shownKey = "";

        public SnapshotItem Item { get; private set; }
        public SnapshotChart Chart { get { return _chart; } }

        /// <summary>
        /// Builds a three-row grid. Rows 0 and 2 size to their content and row 1 takes the rest, so
        /// only the chart grows with the tile height.
        /// </summary>
        public SnapshotTile(SnapshotGrid owner)
        {
            _owner = owner;
            CornerRadius = new CornerRadius(8);
            BorderThickness = new Thickness(1);
            Padding = new Thickness(10, 8, 10, 6);
            Margin = new Thickness(0, 0, 8, 8);
            SetResourceReference(BackgroundProperty, "SurfaceBrush");
            SetResourceReference(BorderBrushProperty, "LineBrush");
            Cursor = Cursors.Hand;

            var grid = new Grid();
            for (var i = 0; i < 3; i++)
            {
                grid.RowDefinitions.Add(new RowDefinition { Height = i == 1 ? new GridLength(1, GridUnitType.Star) : GridLength.Auto });
            }
            Child = grid;

            var head = new DockPanel { LastChildFill = true, Margin = new Thickness(0, 0, 0, 4) };
            _hero.VerticalAlignment = VerticalAlignment.Center;
            _hero.FontWeight = FontWeights.Bold;
            HollyTheme.Size(_hero, TextBlock.FontSizeProperty, "Title");
            // DockPanel docks its children in the order they are added and lets the last one fill.
            // The hero text is docked right and the logo left, and the names panel, added last,
            // gets the middle.
            DockPanel.SetDock(_hero, Dock.Right);
            head.Children.Add(_hero);
            _logo.Width = 24; _logo.Height = 24;
            _logo.Focusable = false; _logo.IsTabStop = false;
            _logo.VerticalAlignment = VerticalAlignment.Center;
            _logo.Margin = new Thickness(0, 0, 8, 0);
            _logo.IsHitTestVisible = false;
            _logo.SetResourceReference(ContentControl.ContentTemplateProperty, "Hy.LogoTile");
            DockPanel.SetDock(_logo, Dock.Left);
            head.Children.Add(_logo);
            var names = _names;
            _symbol.FontWeight = FontWeights.ExtraBold;
            _symbol.VerticalAlignment = VerticalAlignment.Center;
            HollyTheme.Size(_symbol, TextBlock.FontSizeProperty, "Title");
            _symbol.SetResourceReference(TextBlock.ForegroundProperty, "TextBrush");
            // _names keeps the symbol at index 0 and the side plate at index 1. Show treats every
            // child from index 2 onward as a chip.
            names.Children.Add(_symbol);
            _side.CornerRadius = new CornerRadius(4);
            _side.Padding = new Thickness(5, 0, 5, 0);
            _side.Margin = new Thickness(7, 0, 0, 0);
            _side.Height = 18;
            _side.VerticalAlignment = VerticalAlignment.Center;
            _sideText.FontWeight = FontWeights.Bold;
            _sideText.VerticalAlignment = VerticalAlignment.Center;
            HollyTheme.Size(_sideText, TextBlock.FontSizeProperty, "Micro");
            _side.Child = _sideText;
            names.Children.Add(_side);
            head.Children.Add(names);
            Grid.SetRow(head, 0);
            grid.Children.Add(head);

            _chart.MinHeight = 80;
            Grid.SetRow(_chart, 1);
            grid.Children.Add(_chart);

            var foot = new Grid { Margin = new Thickness(0, 4, 0, 0) };
            foot.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            foot.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            foot.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            foot.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            _footLeft.TextTrimming = TextTrimming.CharacterEllipsis;
            _footLeft.VerticalAlignment = VerticalAlignment.Center;
            HollyTheme.Size(_footLeft, TextBlock.FontSizeProperty, "Small");
            _footLeft.SetResourceReference(TextBlock.ForegroundProperty, "TextMutedBrush");
            _pnl.FontWeight = FontWeights.Bold;
            _pnl.VerticalAlignment = VerticalAlignment.Center;
            _pnl.Margin = new Thickness(8, 0, 0, 0);
            HollyTheme.Size(_pnl, TextBlock.FontSizeProperty, "Body");
            Grid.SetColumn(_pnl, 1);
            _sub.TextTrimming = TextTrimming.CharacterEllipsis;
            HollyTheme.Size(_sub, TextBlock.FontSizeProperty, "Micro");
            _sub.SetResourceReference(TextBlock.ForegroundProperty, "TextDimBrush");
            Grid.SetRow(_sub, 1);
            Grid.SetColumnSpan(_sub, 2);
            foot.Children.Add(_footLeft);
            foot.Children.Add(_pnl);
            foot.Children.Add(_sub);
            Grid.SetRow(foot, 2);
            grid.Children.Add(foot);

            // WPF raises this for each click with a growing ClickCount. A double click therefore
            // reaches TileClicked twice: first as a single click, then with doubleClick true.
            MouseLeftButtonDown += (s, e) => _owner.TileClicked(this, e.ClickCount >= 2);
        }

        public bool Selected
        {
            // The padding shrinks by the extra border pixel on every side, so the content stays
            // put: when selected the border is 2 and the padding goes from 10, 8, 10, 6 to 9, 7,
            // 9, 5.
            set
            {
                if (value) { SetResourceReference(BorderBrushProperty, "AccentBrush"); }
                else { SetResourceReference(BorderBrushProperty, "LineBrush"); }
                BorderThickness = new Thickness(value ? 2 : 1);
                Padding = new Thickness(value ? 9 : 10, value ? 7 : 8, value ? 9 : 10, value ? 5 : 6);
            }
        }

        /// <summary>
        /// The early return needs the same Key, the same bars object and an EndTime in the same
        /// minute. For example, 9:31:10 and 9:31:50 count as equal. It still replaces Item, so
        /// readers see the newest object.
        /// </summary>
        public void Show(SnapshotItem item, IReadOnlyList<CyleNia.TIProGUI.ChartV2.ChartBar> bars, TimeZoneInfo zone)
        {
            // Resizing re-asks; a repeat of the same picture is not worth redrawing text for.
            if (Item != null && _shownKey == item.Key &&
                Item.EndTime.Ticks / TimeSpan.TicksPerMinute == item.EndTime.Ticks / TimeSpan.TicksPerMinute &&
                ReferenceEquals(bars, _shownBars))
            {
                Item = item;
                return;
            }
            // The logo is looked up only on the first show or when the symbol changes.
            var first = Item == null || Item.Symbol != item.Symbol;
            Item = item;
            _shownKey = item.Key;
            _shownBars = bars;
            _symbol.Text = item.Symbol;
            _sideText.Text = item.SideText;
            ToneBehavior.SetPlate(_side, item.IsLong ? Tone.Long : Tone.Short);
            _hero.Text = item.Hero;
            _hero.SetResourceReference(TextBlock.ForegroundProperty, ToneBehavior.InkKey(item.HeroTone));
            _pnl.Text = item.Pnl;
            _pnl.SetResourceReference(TextBlock.ForegroundProperty, ToneBehavior.InkKey(item.PnlTone));
            _footLeft.Text = item.FootLeft;
            _sub.Text = item.SubLine;
            // The sub line comes first, and the extra tooltip follows on a new line only if the
            // sub line is not empty. An empty SubLine with ToolTip "x" gives just "x".
            ToolTip = string.IsNullOrEmpty(item.ToolTip) ? item.SubLine : item.SubLine + (item.SubLine.Length > 0 ? "\n" : "") + item.ToolTip;
            if (first)
            {
                _logo.Content = HollyLogos.Get(item.Symbol);
            }
            // Removes the previous chips before adding the current ones.
            while (_names.Children.Count > 2) { _names.Children.RemoveAt(2); }
            foreach (var chip in item.Chips)
            {
                var plate = new Border { Margin = new Thickness(6, 0, 0, 2), Padding = new Thickness(6, 0, 6, 0),
                                         CornerRadius = new CornerRadius(4), BorderThickness = new Thickness(1), Height = 18, VerticalAlignment = VerticalAlignment.Center };
                if (chip.Solid) { ToneBehavior.SetSolid(plate, chip.Tone); } else { ToneBehavior.SetPlate(plate, chip.Tone); }
                // For an outlined Flat chip, the background and border set by SetPlate are
                // replaced with the Soft and Line brushes for that tone.
                if (!chip.Solid && chip.Tone == Tone.Flat) { plate.SetResourceReference(BackgroundProperty, ToneBehavior.SoftKey(chip.Tone)); plate.SetResourceReference(BorderBrushProperty, ToneBehavior.LineKey(chip.Tone)); }
                var text = new TextBlock { Text = chip.Text, FontWeight = FontWeights.SemiBold, VerticalAlignment = VerticalAlignment.Center };
                HollyTheme.Size(text, TextBlock.FontSizeProperty, "Micro");
                // Only outlined chips get their text colour set here. Solid chips keep whatever
                // SetSolid gives them.
                if (!chip.Solid) { text.SetResourceReference(TextBlock.ForegroundProperty, ToneBehavior.InkKey(chip.Tone)); }
                plate.Child = text;
                if (!string.IsNullOrEmpty(chip.ToolTip)) { plate.ToolTip = chip.ToolTip; }
                _names.Children.Add(plate);
            }

            // The chart path is rebuilt from the bars passed in, between the entry and end times,
            // in the grid's zone.
            _chart.Path = SnapshotRules.Path(bars, item.EntryTime, item.EndTime, item.Minutes, zone);
            _chart.Item = item;
        }
    }

    /// <summary>
    /// Owns the tiles, their size and column count, the selection, and when bars are asked for.
    /// </summary>
    public sealed class SnapshotGrid : ScrollViewer
    {
        // The grid always fits whole columns. The width trades columns for room per chart;
        // a chart that cannot show the move or the levels is not worth opening a tile for.
        public const double MinTileWidth = 230;
        public const double MaxTileWidth = 360;
        public const double TileHeight = 190;
        public const double Gap = 8;
        /// <summary>
        /// SetItems keeps only the first 300 items. The _more text then tells how many were left
        /// out.
        /// </summary>
        public const int MaxTiles = 300;

        readonly WrapPanel _panel = new WrapPanel();
        /// <summary>
        /// Tiles are keyed by SnapshotItem.Id with ordinal comparison. An Id that appears twice
        /// shares one tile.
        /// </summary>
        readonly Dictionary<string, SnapshotTile> _tiles = new Dictionary<string, SnapshotTile>(StringComparer.Ordinal);
        readonly TimeZoneInfo _zone;
        readonly TextBlock _more = new TextBlock { TextWrapping = TextWrapping.Wrap, Margin = new Thickness(2, 4, 0, 10) };
        SnapshotBars _bars;
        List<SnapshotItem> _items = new List<SnapshotItem>();
        /// <summary>
        /// Set by LayoutTiles. AskVisible uses it to turn an item index into a row.
        /// </summary>
        int _columns = 1;
        /// <summary>
        /// The item count before the MaxTiles cap.
        /// </summary>
        int _total;
        string _selectedId;
        /// <summary>
        /// True while an AskVisible call is queued but has not run yet.
        /// </summary>
        bool _askScheduled;

        public SnapshotGrid()
        {
            Resources.MergedDictionaries.Add(new CyleNia.TIProGUI.ModernTheme.ModernControlStyles());
            Resources.MergedDictionaries.Add(new HollyStyles());
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto;
            // Horizontal scrolling is off, so tiles are always fitted to the viewport width.
            HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled;
            Focusable = false;
            Content = _panel;
            _panel.Margin = new Thickness(10, 10, 2, 2);
            _zone = EasternZone();
            HollyTheme.Size(_more, TextBlock.FontSizeProperty, "Small");
            _more.SetResourceReference(TextBlock.ForegroundProperty, "TextMutedBrush");
            SizeChanged += (s, e) => { LayoutTiles(); ScheduleAsk(); };
            // A width change, such as the vertical scrollbar appearing, needs a new layout. Any
            // scroll can bring different rows into view, so an ask is always scheduled.
            ScrollChanged += (s, e) => { if (e.ViewportWidthChange != 0) { LayoutTiles(); } ScheduleAsk(); };
        }

        public event Action<string, bool> SignalClicked;

        public IReadOnlyList<SnapshotItem> Items { get { return _items; } }
        public IReadOnlyList<SnapshotTile> Tiles { get { return _panel.Children.OfType<SnapshotTile>().ToList(); } }
        public int Columns { get { return _columns; } }
        public int Total { get { return _total; } }

        /// <summary>
        /// The tiles are shown with null bars because bars from the old source no longer apply.
        /// This also resets each tile's _shownBars, so the next RefreshPaths redraws them.
        /// </summary>
        public void SetBarsSource(IFocusBars source)
        {
            _bars = new SnapshotBars(source, RefreshPaths);
            foreach (var tile in _tiles.Values) { tile.Show(tile.Item, null, _zone); }
            ScheduleAsk();
        }

        public int BarsRequests { get { return _bars == null ? 0 : _bars.Requests; } }

        public string SelectedId
        {
            get { return _selectedId; }
            set
            {
                // Setting the same Id again does nothing. Otherwise the border of every tile is
                // updated, including setting it to null, which clears them all.
                if (_selectedId == value) { return; }
                _selectedId = value;
                foreach (var pair in _tiles) { pair.Value.Selected = pair.Key == value; }
            }
        }

        internal void TileClicked(SnapshotTile tile, bool doubleClick)
        {
            SelectedId = tile.Item == null ? null : tile.Item.Id;
            if (tile.Item != null) { SignalClicked?.Invoke(tile.Item.Id, doubleClick); }
        }

        /// <summary>
        /// A null list is treated as empty, with a total of 0.
        /// </summary>
        public void SetItems(IReadOnlyList<SnapshotItem> items)
        {
            _total = items == null ? 0 : items.Count;
            _items = items == null ? new List<SnapshotItem>() : items.Take(MaxTiles).ToList();
            // Sorting and filtering move a signal without changing it. Its chart, the canvas behind it
            // and the bars the grid asked for are all still right: rebuilding would forget the bars and
            // fetch every one of them again.
            var wanted = new HashSet<string>(_items.Select(i => i.Id), StringComparer.Ordinal);
            // Drops tiles whose Id is no longer in the capped list.
            foreach (var key in _tiles.Keys.Where(k => !wanted.Contains(k)).ToList()) { _tiles.Remove(key); }
            var ordered = new List<SnapshotTile>();
            foreach (var item in _items)
            {
                SnapshotTile tile;
                if (!_tiles.TryGetValue(item.Id, out tile))
                {
                    // A new tile starts out selected if its Id is the current selection.
                    tile = new SnapshotTile(this) { Selected = item.Id == _selectedId };
                    _tiles[item.Id] = tile;
                }
                tile.Show(item, _bars == null ? null : _bars.Get(item), _zone);
                ordered.Add(tile);
            }
            var current = _panel.Children.OfType<SnapshotTile>().ToList();
            // The panel is rebuilt only if the number of tiles or any position differs. Clearing
            // it also removes _more, which is added back below if still needed.
            var reorder = current.Count != ordered.Count;
            for (var i = 0; !reorder && i < ordered.Count; i++) { reorder = !ReferenceEquals(current[i], ordered[i]); }
            if (reorder)
            {
                _panel.Children.Clear();
                foreach (var tile in ordered) { _panel.Children.Add(tile); }
            }
            if (_total > _items.Count)
            {
                // For example, 1,250 signals gives "Showing the first 300 of 1,250 signals."
                _more.Text = "Showing the first " + _items.Count.ToString("N0", CultureInfo.InvariantCulture) +
                    " of " + _total.ToString("N0", CultureInfo.InvariantCulture) + " signals. The list has all of them.";
                if (!_panel.Children.Contains(_more)) { _panel.Children.Add(_more); }
            }
            else if (_panel.Children.Contains(_more)) { _panel.Children.Remove(_more); }
            LayoutTiles();
            ScheduleAsk();
        }

        /// <summary>
        /// Runs when SnapshotBars calls back. Show skips any tile whose bars object has not
        /// changed.
        /// </summary>
        void RefreshPaths()
        {
            if (_bars == null) { return; }
            foreach (var item in _items)
            {
                SnapshotTile tile;
                if (_tiles.TryGetValue(item.Id, out tile)) { tile.Show(item, _bars.Get(item), _zone); }
            }
        }

        /// <summary>
        /// With available 1000 and scale 1: min is 230, columns is floor(1000 / 238) = 4, and width
        /// is min(360, 250 − 8) = 242. With available 100 there is 1 column of width 92, which is
        /// under 120, so the width becomes max(120, 92) = 120.
        /// </summary>
        public static void Measure(double available, double scale, out int columns, out double tileWidth)
        {
            var min = MinTileWidth * scale;
            var max = MaxTileWidth * scale;
            columns = Math.Max(1, (int)Math.Floor(available / (min + Gap)));
            tileWidth = Math.Min(max, available / columns - Gap);
            if (tileWidth < 120)
            {
                tileWidth = Math.Max(120, available - Gap);   // the pane is too narrow: one per row
            }
        }

        void LayoutTiles()
        {
            var scale = HollyTheme.Scale(this);
            // Uses the viewport width once it is known and the control's own width before that.
            // Both panel margins and one more pixel are taken off.
            var available = (ViewportWidth > 0 ? ViewportWidth : ActualWidth) - _panel.Margin.Left - _panel.Margin.Right - 1;
            if (available <= 0) { return; }
            int columns;
            double width;
            Measure(available, scale, out columns, out width);
            _columns = columns;
            // Flooring keeps columns × (width + the tile's right margin of 8, equal to Gap) within
            // the available width, so the last column is not pushed onto a new row.
            var tileWidth = Math.Floor(width);
            var tileHeight = TileHeight * scale;
            _more.Width = Math.Max(100, available);
            foreach (var tile in _panel.Children.OfType<SnapshotTile>())
            {
                // A size is set only when it is unset (NaN) or off by more than half a pixel. This
                // avoids needless layout passes.
                if (Math.Abs(tile.Width - tileWidth) > 0.5 || double.IsNaN(tile.Width)) { tile.Width = tileWidth; }
                if (Math.Abs(tile.Height - tileHeight) > 0.5 || double.IsNaN(tile.Height)) { tile.Height = tileHeight; }
            }
        }

        /// <summary>
        /// Any number of calls before the dispatcher reaches Background priority produce a single
        /// AskVisible.
        /// </summary>
        void ScheduleAsk()
        {
            if (_askScheduled) { return; }
            _askScheduled = true;
            Dispatcher.BeginInvoke(new Action(() =>
            {
                _askScheduled = false;
                AskVisible();
            }), DispatcherPriority.Background);
        }

        /// <summary>
        /// Asks for rows that overlap a window from half a view above the top to one and a half
        /// views below it. With scale 1 the row step is 198. With a view of 600 and a top of 990,
        /// the window runs from 690 to 1890. With 4 columns, item 12 (row 3, spanning 594 to 792)
        /// is asked for, and item 8 (row 2, ending at 594) is skipped.
        /// </summary>
        void AskVisible()
        {
            if (_bars == null || _items.Count == 0) { return; }
            // The rows in view, a little beyond each edge: scrolling should not catch up on bars it
            // already had room to ask for.
            var scale = HollyTheme.Scale(this);
            var rowStep = TileHeight * scale + Gap;
            var view = Math.Max(ViewportHeight, ActualHeight);
            var top = VerticalOffset - _panel.Margin.Top;
            var columns = Math.Max(1, _columns);
            for (var i = 0; i < _items.Count; i++)
            {
                var rowTop = (i / columns) * rowStep;
                if (rowTop + rowStep < top - view * 0.5 || rowTop > top + view * 1.5) { continue; }
                _bars.Ask(_items[i]);
            }
        }

        /// <summary>
        /// Only schedules a new ask. The tiles and their layout are left alone.
        /// </summary>
        public void Refresh() { ScheduleAsk(); }

        /// <summary>
        /// Uses the Windows Eastern zone id and falls back to the local zone when lookup throws.
        /// </summary>
        static TimeZoneInfo EasternZone()
        {
            try { return TimeZoneInfo.FindSystemTimeZoneById("Eastern Standard Time"); }
            catch (Exception) { return TimeZoneInfo.Local; }
        }
    }

    // List or charts, with the same filters, sort and History behind both.
    public static class HollyListViews
    {
        public static string Format(HollyListView view) { return view == HollyListView.Charts ? "charts" : "list"; }
        /// <summary>
        /// Trims the text, treats null as empty and matches case-insensitively. Anything else
        /// returns fallback.
        /// </summary>
        public static HollyListView Parse(string text, HollyListView fallback)
        {
            if (string.Equals((text ?? "").Trim(), "charts", StringComparison.OrdinalIgnoreCase)) { return HollyListView.Charts; }
            if (string.Equals((text ?? "").Trim(), "list", StringComparison.OrdinalIgnoreCase)) { return HollyListView.List; }
            return fallback;
        }
    }
}
