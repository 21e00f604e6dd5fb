using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Shapes;
using System.Windows.Threading;
using Forms = System.Windows.Forms;
using CyleNia.ZenbeLio;
using CyleNia.TIProGUI;
using CyleNia.TIProGUI.AlertV2;
using CyleNia.TIProGUI.SymbolPlus;
using CyleNia.TIProGUI.WatchlistV2;

namespace CyleNia.TIProGUI.AlertV2
{
    public partial class AlertWindowV2View
    {
        /// <summary>
        /// Widen the columns whose values no longer fit, and never take width away.
        /// </summary>
        private void GrowForValues(IList<AlertRowV2> rows)
        {
            if (_valueColumns.Count == 0 || rows == null)
            {
                return;
            }
            var grew = false;
            foreach (var watched in _valueColumns)
            {
                var needed = watched.Plus
                    ? NeededBySymbolPlus(watched, rows)
                    : NeededByValues(watched, rows);
                // The MinWidth is only raised and never lowered, so a column never shrinks when
                // wide values leave.
                if (needed <= watched.Column.MinWidth)
                {
                    continue;
                }
                watched.Column.MinWidth = needed;
                grew = true;
            }
            // The fitter runs only when some column actually grew, which avoids a layout pass on
            // every batch of rows.
            if (grew)
            {
                _fitter.Fit();
            }
        }

        /// <summary>
        /// The width the Symbol+ column wants, from its own pieces.
        /// </summary>
        private double NeededBySymbolPlus(ValueColumn watched, IList<AlertRowV2> rows)
        {
            var grew = false;
            var faceOfText = new Typeface(grid.FontFamily, grid.FontStyle, grid.FontWeight, grid.FontStretch);
            var faceOfName = new Typeface(
                grid.FontFamily, grid.FontStyle, FontWeights.SemiBold, grid.FontStretch);
            foreach (var row in rows)
            {
                var your = row?.Plus;
                if (your == null)
                {
                    continue;
                }
                // The symbol is measured exactly because it is drawn semi-bold. The price and the
                // change go through a cheaper proxy and are measured only when the proxy grows.
                grew |= WidenExact(watched, ref watched.SymbolWidth, your.Symbol, faceOfName, grid.FontSize);
                grew |= Widen(ref watched.PriceProxy, ref watched.PriceWidth, your.Price, faceOfText, grid.FontSize);
                // The change is shown in smaller text; measure it at that size.
                grew |= Widen(ref watched.ChangeProxy, ref watched.ChangeWidth, your.Change, faceOfText, 11d);
            }
            // When no piece grew, 0 is returned, and GrowForValues skips the column because 0
            // never beats its MinWidth.
            if (!grew)
            {
                return 0;
            }
            var logo = SymbolPlusLayouts.LogoPixels(_plus.Layout);
            // 10 is the gap between the symbol and the price. For example, a 40 wide symbol and a
            // 50 wide price need 100.
            var textNeeds = watched.SymbolWidth + 10d + watched.PriceWidth;
            double width;
            switch (_plus.Layout)
            {
                case SymbolPlusLayout.Normal:
                    // The change sits under the symbol and price, so the text block is as wide as
                    // the wider of the two lines, and the logo with its 10 gap comes before it.
                    width = logo + 10d + Math.Max(textNeeds, watched.ChangeWidth);
                    break;
                case SymbolPlusLayout.NoLogo:
                    width = Math.Max(textNeeds, watched.ChangeWidth);
                    break;
                case SymbolPlusLayout.LogoOnly:
                    width = logo;
                    break;
                // Any layout not named above is treated as Centered, where the symbol sits beside
                // the logo with a gap that depends on the side.
                default: // Centered
                    width = logo
                          + (_plus.Side == LogoSide.Left ? 12 : 16)
                          + watched.SymbolWidth;
                    break;
            }
            // The 2 is slack before the cap and the 10 is padding after it, so a capped column
            // still gets its padding. For example, 300 becomes min(302, cap) + 10.
            return Math.Min(width + 2d, MostAPlusColumnGrows)
                 + 10d;
        }

        /// <summary>
        /// Measure a text not seen before in this column. Returns whether it is
        /// wider than the widest so far.
        /// </summary>
        private bool WidenExact(ValueColumn watched, ref double widestWidth, string text, Typeface face, double size)
        {
            // Seen keeps every text already measured, so a symbol is measured once for the life of
            // the column. A text that is null or empty is never measured and never counts as
            // growth.
            if (string.IsNullOrEmpty(text) || !watched.Seen.Add(text))
            {
                return false;
            }
            var width = MeasureText(text, face, size);
            if (width <= widestWidth)
            {
                return false;
            }
            widestWidth = width;
            return true;
        }

        /// <summary>
        /// This returns true only when the proxy of the text beats the widest proxy so far. The
        /// real width is then measured for that text alone, and it becomes the stored width even
        /// when it turns out narrower than before.
        /// </summary>
        private bool Widen(ref double widestProxy, ref double widestWidth, string text, Typeface face, double size)
        {
            if (string.IsNullOrEmpty(text))
            {
                return false;
            }
            // The proxy stands in for a measurement. A text whose proxy does not grow is never
            // measured, so its real width can go unnoticed.
            var proxy = Proxy(text);
            if (proxy <= widestProxy)
            {
                return false;
            }
            widestProxy = proxy;
            widestWidth = MeasureText(text, face, size);
            return true;
        }

        /// <summary>
        /// How a normal column asks for its width: the widest of its values,
        /// capped at what one column may take, with the padding added back.
        /// </summary>
        private double NeededByValues(ValueColumn watched, IList<AlertRowV2> rows)
        {
            var widest = 0d;
            Typeface typeface = null;
            foreach (var row in rows)
            {
                var cells = row?.Cells;
                // A row with fewer cells than this column's index is skipped rather than indexed
                // past its end.
                if (cells == null || watched.CellIndex >= cells.Length)
                {
                    continue;
                }
                var text = cells[watched.CellIndex];
                if (string.IsNullOrEmpty(text))
                {
                    continue;
                }
                // The typeface is built lazily, once per call, so a batch with no text in this
                // column builds none.
                if (typeface == null)
                {
                    // A bold column is measured in semi-bold and exactly; the
                    // others are measured only when their proxy grows.
                    typeface = new Typeface(
                        grid.FontFamily,
                        grid.FontStyle,
                        watched.Bold ? FontWeights.SemiBold : grid.FontWeight,
                        grid.FontStretch);
                }
                if (watched.Bold)
                {
                    // A bold column only grows through texts it has not seen before. Repeated
                    // values cost a set lookup, not a measurement.
                    if (WidenExact(watched, ref watched.WidestWidth, text, typeface, grid.FontSize))
                    {
                        widest = Math.Max(widest,
                            Math.Min(watched.WidestWidth + 2d,
                                MostAColumnGrows)
                            + 10d);
                    }
                    continue;
                }
                var grewProxy = Proxy(text);
                if (grewProxy <= watched.Widest)
                {
                    continue;
                }
                // The proxy mark is stored before measuring. A later text with the same proxy is
                // skipped even if it is really wider.
                watched.Widest = grewProxy;
                widest = Math.Max(widest,
                    Math.Min(MeasureText(text, typeface, grid.FontSize) + 2d,
                        MostAColumnGrows)
                    + 10d);
            }
            // The result stays 0 when nothing grew, and the caller treats 0 as no change.
            return widest;
        }

        // ---------------- Watchlist cards -----------------------------

        /// <summary>The tooltip of the price line drawn on each card.</summary>
        internal static string CardLineTip()
        {
            // The minutes value is fixed, so this always produces "the last hour".
            var minutes = 60;
            var span = minutes == 60 ? "the last hour" : "the last " + minutes.ToString() + " minutes";
            return "Price line: " + span + ", one point every " + 15.ToString() + " seconds";
        }

        public bool CardsShowing
        {
            get
            {
                return _watchlist && (_watchlistView == TopListView.Cards || _watchlistView == TopListView.Charts);
            }
        }

        public void ShowWatchlistView(TopListView view)
        {
            if (!_watchlist)
            {
                return;
            }
            // Any view other than Cards or Charts falls back to Grid.
            _watchlistView = view == TopListView.Cards || view == TopListView.Charts ? view : TopListView.Grid;
            ApplyWatchlistView();
        }

        private void ApplyWatchlistView()
        {
            var cards = CardsShowing;
            var charts = _watchlistView == TopListView.Charts;
            this.Resources["Aw.CardWidth"] = charts ? ChartsWidth : CardsWidth;
            this.Resources["Aw.CardHeight"] = charts ? ChartsHeight : CardsHeight;
            this.Resources["Aw.CardLineHeight"] = charts ? ChartsLine : CardsLine;
            this.Resources["Aw.CardLineTip"] = CardLineTip();
            // The grid is Hidden rather than Collapsed, so it keeps its layout, and its
            // SelectedItem still follows the card that was pressed.
            grid.Visibility = cards ? Visibility.Hidden : Visibility.Visible;
            cardsHost.Visibility = cards ? Visibility.Visible : Visibility.Collapsed;
            if (cards)
            {
                // Each row gets its Plus data before its card is drawn.
                foreach (var row in _rows)
                {
                    EnsurePlus(row);
                }
                // Setting the count to zero forces RefreshCardRows to rebuild, even when the count
                // across and the rows match what was last shown.
                _cardsAcross = 0;
            }
            RefreshViewRailItem();
            RefreshCardRows();
        }

        /// <summary>
        /// Lay the rows out as lines of cards, as many across as the host's width
        /// holds. Nothing is rebuilt while the count across and the rows are the same.
        /// </summary>
        internal void RefreshCardRows()
        {
            if (!CardsShowing)
            {
                if (cardsHost.ItemsSource != null)
                {
                    cardsHost.ItemsSource = null;
                    // The order is reset to an empty array, not null, because SameCards reads its
                    // Length.
                    _cardsOrder = new AlertRowV2[0];
                    _cardRows = null;
                }
                return;
            }
            // The width of a card here must match the Aw.CardWidth that ApplyWatchlistView sets,
            // 320 for charts and 168 for cards, with a gap of 8.
            var across = WatchlistCardRows.Across(
                cardsHost.ActualWidth - cardsHost.Padding.Left - cardsHost.Padding.Right,
                _watchlistView == TopListView.Charts ? ChartsWidth : CardsWidth,
                CardGap);
            var order = _rows.ToArray();
            // Rows are compared by reference and in order. A row whose values change in place does
            // not cause a rebuild.
            if (across == _cardsAcross && SameCards(order, _cardsOrder))
            {
                return;
            }
            _cardsAcross = across;
            _cardsOrder = order;
            _cardRows = WatchlistCardRows.Chunk<AlertRowV2>(order, across);
            cardsHost.ItemsSource = _cardRows;
        }

        private static bool SameCards(AlertRowV2[] fresh, AlertRowV2[] shown)
        {
            if (fresh.Length != shown.Length)
            {
                return false;
            }
            for (var i = 0; i < fresh.Length; i++)
            {
                if (!ReferenceEquals(fresh[i], shown[i]))
                {
                    return false;
                }
            }
            return true;
        }

        /// <summary>The symbols of the cards that are currently on screen.</summary>
        public IReadOnlyList<string> VisibleCardSymbols()
        {
            var symbols = new List<string>();
            if (CardsShowing)
            {
                CollectCardSymbols(cardsHost, symbols);
            }
            return symbols;
        }

        private static void CollectCardSymbols(DependencyObject parent, List<string> into)
        {
            var count = VisualTreeHelper.GetChildrenCount(parent);
            for (var i = 0; i < count; i++)
            {
                var child = VisualTreeHelper.GetChild(parent, i);
                var element = child as FrameworkElement;
                // The search stops at a cardBox and does not descend into it. Only the cards the
                // host has realised are found.
                if (element != null && element.Name == "cardBox")
                {
                    var row = element.DataContext as AlertRowV2;
                    if (!string.IsNullOrEmpty(row?.Symbol))
                    {
                        into.Add(row.Symbol);
                    }
                }
                else
                {
                    CollectCardSymbols(child, into);
                }
            }
        }

        private void CardsHost_SizeChanged(object sender, SizeChangedEventArgs e)
        {
            if (e.WidthChanged)
            {
                RefreshCardRows();
            }
        }

        private void Card_Press(object sender, MouseButtonEventArgs e)
        {
            var row = (sender as FrameworkElement)?.DataContext as AlertRowV2;
            if (row == null)
            {
                return;
            }
            // Only one card is picked at a time, so the previous card is unmarked first.
            if (_pickedCard != null && !ReferenceEquals(_pickedCard, row))
            {
                _pickedCard.Picked = false;
            }
            _pickedCard = row;
            row.Picked = true;
            // The grid's selection follows the card, so code that reads the grid's selection sees
            // the same row.
            grid.SelectedItem = row;
            if (e.ClickCount == 2)
            {
                // A double press activates the row as well as picking it.
                RowActivated?.Invoke(row, true);
            }
        }

        // ---------------- Day / NY Time -----------------------------

        /// <summary>
        /// Register the time column. It starts in the full form and is measured
        /// again on the next fit.
        /// </summary>
        private void WatchTime(DataGridColumn column)
        {
            _timeColumn = column;
            _timeConverter.Mode = AlertTimeMode.Full;
            // The empty key can never equal a built key, so the next MeasureTime always measures
            // again.
            _timeMeasuredFor = "";
        }

        /// <summary>
        /// Show the full time when it fits the column's width, and a shorter form
        /// when it does not.
        /// </summary>
        private void FitTimeColumn()
        {
            if (_timeColumn == null)
            {
                return;
            }
            MeasureTime();
            // With a star or auto width the rendered width is used, since Value is not in pixels
            // then.
            var width = _timeColumn.Width.IsAbsolute
                ? _timeColumn.Width.Value
                : _timeColumn.ActualWidth;
            var want = AlertTimeText.ModeFor(
                width - 10, // The horizontal padding the column's cells give the text
                WrapsText ? _timeFullWrapped : _timeFull,
                _timeAndPeriod);
            // When the mode is unchanged the rows are left alone, so a resize that keeps the mode
            // costs nothing.
            if (want == _timeConverter.Mode)
            {
                return;
            }
            _timeConverter.Mode = want;
            // Changing the converter does not ask the cells for their text again.
            foreach (var row in _rows)
            {
                row.RefreshCells();
            }
        }

        /// <summary>
        /// Measure the widths the time can take in the column's font. Done again
        /// only when the font, the date format or the DPI changes.
        /// </summary>
        private void MeasureTime()
        {
            var typeface = new Typeface(grid.FontFamily, grid.FontStyle, grid.FontWeight, grid.FontStretch);
            var format = GuiEnvironment.AlertDateTimeFormat;
            // The key holds everything the measured widths depend on. Using "R" keeps the doubles
            // exact, so two sizes that differ only slightly do not share a key.
            var font = string.Join("|",
                grid.FontFamily.Source,
                grid.FontSize.ToString("R", CultureInfo.InvariantCulture),
                grid.FontWeight,
                format,
                VisualTreeHelper.GetDpi(this).PixelsPerDip.ToString("R", CultureInfo.InvariantCulture));
            if (font == _timeMeasuredFor)
            {
                return;
            }
            _timeMeasuredFor = font;

            // A sample with a wide date and an evening time.
            var widest = AlertTimeText.Sample(new DateTime(DateTime.Today.Year, 12, 28, 20, 0, 0), format);
            var parts = AlertTimeText.Split(widest);
            var timeAndPeriod = parts.Period.Length == 0 ? parts.Time : parts.Time + " " + parts.Period;

            // TimeSlack is added to each measured width, so the thresholds already include it.
            _timeFull = MeasureText(widest, typeface, grid.FontSize) + TimeSlack;
            _timeAndPeriod = MeasureText(timeAndPeriod, typeface, grid.FontSize) + TimeSlack;
            // A wrapped cell needs the wider of its two lines: the date on one line, and the time
            // with its period on the other.
            _timeFullWrapped = Math.Max(_timeAndPeriod,
                MeasureText(parts.Date.Length == 0 ? timeAndPeriod : parts.Date, typeface, grid.FontSize) + TimeSlack);
        }

        // ---------------- Position Range -----------------------------

        /// <summary>
        /// Is this a 'Position in range' column drawn as a range? Not when the
        /// numbers only style is chosen.
        /// </summary>
        private bool IsRange(CyleNia.ZenbeLio.ColumnInfo column)
        {
            return _colors.PositionStyle != PositionRangeStyle.NumbersOnly
                && PositionInRange.Is(column);
        }

        /// <summary>
        /// Show the 'Position in range' style choice only when the window has
        /// such a column, and select the style the draft holds.
        /// </summary>
        private void ShowPositionRangeChoice()
        {
            var has = _columns != null && _columns.Any(PositionInRange.Is);
            pirSection.Visibility = has ? Visibility.Visible : Visibility.Collapsed;
            // With no draft, Classic is the style selected.
            var current = _draft?.PositionStyle ?? PositionRangeStyle.Classic;
            switch (current)
            {
                case PositionRangeStyle.NumbersOnly: pirNumbers.IsChecked = true; break;
                case PositionRangeStyle.Classic: pirClassic.IsChecked = true; break;
                default: pirModern.IsChecked = true; break;
            }
        }

        private void Pir_Checked(object sender, RoutedEventArgs e)
        {
            // The flag stops the handler while the radio buttons are set in code.
            if (_draft == null || _buildingColors)
            {
                return;
            }
            if (Enum.TryParse<PositionRangeStyle>((string)((RadioButton)sender).Tag, out var style))
            {
                _draft.PositionStyle = style;
            }
            // The rows are rebuilt even when the tag does not parse.
            BuildColumnRows();
        }

        // ---------------- Rail: where it docks, and how it opens -----------------

        /// <summary>
        /// Which edge the rail is docked to.
        /// </summary>
        public AlertRailEdge RailEdge
        {
            get { return _railEdge; }
            set
            {
                if (value == _railEdge)
                {
                    return;
                }
                _railEdge = value;
                ApplyRailEdge();
                // ApplyRailEdge has cleared the size, so the open or closed size is set again at
                // once, without easing.
                ApplyRail(/* animate */ false);
            }
        }

        // ---------------- Rail icon size / density -------------------------

        private bool RailIsRow
        {
            get { return AlertRailEdges.IsRow(_railEdge); }
        }

        /// <summary>
        /// Fit the rail again when its space changes or a badge appears or goes.
        /// </summary>
        private void InitRailDensity()
        {
            rail.SizeChanged += delegate(object s, SizeChangedEventArgs e)
            {
                // Only a change along the rail's length can change how the badges fit.
                if (RailIsRow ? e.WidthChanged : e.HeightChanged)
                {
                    FitRail();
                }
            };
            foreach (var b in railItems.Children.OfType<Button>())
            {
                b.IsVisibleChanged += delegate { FitRail(); };
            }
            btnPin.IsVisibleChanged += delegate { FitRail(); };
            // In a row the wheel scrolls the rail sideways.
            railScroll.PreviewMouseWheel += delegate(object s, MouseWheelEventArgs e)
            {
                if (railItems.Arrangement != RailArrangement.Row)
                {
                    return;
                }
                // The wheel delta is applied to the horizontal offset, so the wheel moves the row
                // sideways.
                railScroll.ScrollToHorizontalOffset(railScroll.HorizontalOffset - e.Delta);
                e.Handled = true;
            };
            this.Loaded += delegate { FitRail(); };
        }

        private void FitRail()
        {
            UpdateRailMetrics();
        }

        /// <summary>
        /// Write the rail's sizes for the badges, from the space the rail has and
        /// how many badges are visible.
        /// </summary>
        private void UpdateRailMetrics()
        {
            var arrangement = railItems.Arrangement;
            // The pin counts as a badge whenever it is visible. It is hidden on a top or bottom
            // rail.
            var shown = railItems.Children.OfType<Button>().Count(b => b.Visibility == Visibility.Visible)
                + (btnPin.Visibility == Visibility.Visible ? 1 : 0);
            double iconWidth, height, space, descriptionSpace, cell;
            if (arrangement == RailArrangement.Column)
            {
                cell = AlertRailDensity.Widths[0];
                iconWidth = cell;
                height = AlertRailDensity.Choose(
                    shown, Math.Max(0, rail.ActualHeight - 14d));
                space = AlertRailDensity.Padding(height);
                descriptionSpace = AlertRailDensity.ShowsDescription(height) ? double.PositiveInfinity : 0d;
            }
            else
            {
                cell = AlertRailDensity.ChooseWidth(
                    shown, Math.Max(0, rail.ActualWidth - 14d));
                iconWidth = cell;
                height = RailCollapsedWidth;
                space = AlertRailDensity.NamePadding(height);
                descriptionSpace = 0d;
            }
            // The key skips rewriting the resources when nothing has changed, because each write
            // can cause a layout pass that raises SizeChanged again.
            var metrics = arrangement + "|" + cell + "|" + height;
            if (metrics == _railMetricsKey)
            {
                return;
            }
            _railMetricsKey = metrics;
            this.Resources["Aw.RailIconWidth"] = new GridLength(iconWidth);
            this.Resources["Aw.RailItemHeight"] = height;
            this.Resources["Aw.RailItemMargin"] = new Thickness(0, space, 10, space);
            this.Resources["Aw.RailSubMaxHeight"] = descriptionSpace;
            railItems.CellWidth = cell;
            railScroll.VerticalScrollBarVisibility = arrangement == RailArrangement.Column
                ? ScrollBarVisibility.Hidden : ScrollBarVisibility.Disabled;
            railScroll.HorizontalScrollBarVisibility = arrangement == RailArrangement.Column
                ? ScrollBarVisibility.Disabled : ScrollBarVisibility.Hidden;
        }

        /// <summary>
        /// Dock the rail to its edge, and place its grip, pin and tooltips to match.
        /// </summary>
        private void ApplyRailEdge()
        {
            var row = RailIsRow;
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
                default:
                    rail.HorizontalAlignment = HorizontalAlignment.Right;
                    rail.VerticalAlignment = VerticalAlignment.Stretch;
                    rail.BorderThickness = new Thickness(1, 0, 0, 0);
                    break;
            }
            // Stop any running open or close and clear the size it set.
            rail.BeginAnimation(FrameworkElement.WidthProperty, null);
            rail.BeginAnimation(FrameworkElement.HeightProperty, null);
            rail.ClearValue(FrameworkElement.WidthProperty);
            rail.ClearValue(FrameworkElement.HeightProperty);
            DockPanel.SetDock(railGrip, row ? Dock.Left : Dock.Top);
            railGrip.Width = row ? RailGripSize : double.NaN;
            railGrip.Height = row ? double.NaN : RailGripSize;
            railGripDots.Data = GripDots(!row);
            railGripDots.RenderTransform = new TranslateTransform(row ? 3 : 0, row ? 0 : 3);
            btnPin.Visibility = row ? Visibility.Collapsed : Visibility.Visible;
            // Tooltips open away from the edge the rail lies on.
            PlacementMode side;
            switch (_railEdge)
            {
                case AlertRailEdge.Left: side = PlacementMode.Right; break;
                case AlertRailEdge.Top: side = PlacementMode.Bottom; break;
                case AlertRailEdge.Bottom: side = PlacementMode.Top; break;
                default: side = PlacementMode.Left; break;
            }
            foreach (FrameworkElement b in railItems.Children.OfType<Button>().Concat(new FrameworkElement[] { btnPin, railGrip }))
            {
                ToolTipService.SetPlacement(b, side);
            }
            railItems.Arrangement = row
                ? RailArrangement.Row : RailArrangement.Column;
            // Force the next fit.
            _railMetricsKey = null;
            UpdateRailMetrics();
        }

        /// <summary>
        /// The dots drawn on the rail's grip.
        /// </summary>
        private static Geometry GripDots(bool wideStrip)
        {
            var dots = new GeometryGroup();
            var lineWidth = wideStrip ? 3 : 2;
            var lines = wideStrip ? 2 : 3;
            for (var i = 0; i < lines; i++)
            {
                for (var j = 0; j < lineWidth; j++)
                {
                    dots.Children.Add(new EllipseGeometry(
                        new Point(1.3 + j * 5d, 1.3 + i * 5d),
                        1.3, 1.3));
                }
            }
            // The geometry is frozen because it is never changed after it is built.
            dots.Freeze();
            return dots;
        }

        private void RailGrip_MouseEnter(object sender, MouseEventArgs e)
        {
            railGripDots.SetResourceReference(Shape.FillProperty, "TextMutedBrush");
        }

        private void RailGrip_MouseLeave(object sender, MouseEventArgs e)
        {
            railGripDots.SetResourceReference(Shape.FillProperty, "TextDimBrush");
        }

        /// <summary>
        /// How much of the window the rail takes away from the grid, on the edge
        /// the rail is docked to.
        /// </summary>
        private Thickness RailReserve(double size)
        {
            switch (_railEdge)
            {
                case AlertRailEdge.Left: return new Thickness(size, 0, 0, 0);
                case AlertRailEdge.Top: return new Thickness(0, size, 0, 0);
                case AlertRailEdge.Bottom: return new Thickness(0, 0, 0, size);
                default: return new Thickness(0, 0, size, 0);
            }
        }

        /// <summary>
        /// Set the rail's size across its edge: a width on a left or right rail and a
        /// height on a top or bottom one, eased when animated.
        /// </summary>
        private void SetRailSize(double size, bool animate)
        {
            var along = RailIsRow
                ? FrameworkElement.HeightProperty : FrameworkElement.WidthProperty;
            if (!animate)
            {
                rail.BeginAnimation(along, null);
                rail.SetValue(along, size);
                return;
            }
            rail.BeginAnimation(along, new DoubleAnimation(size, TimeSpan.FromMilliseconds(120))
            {
                EasingFunction = new QuadraticEase { EasingMode = EasingMode.EaseOut }
            });
        }

        // ---- Dragging the grip onto another edge ------------------------------

        /// <summary>
        /// True while the rail is being carried to another edge.
        /// </summary>
        internal bool RailDragging
        {
            get { return _railDragging; }
        }

        /// <summary>
        /// Pressing the grip arms the drag; it starts once the pointer has moved.
        /// A press that is let go without moving opens the edge chooser instead.
        /// </summary>
        private void RailGrip_MouseDown(object sender, MouseButtonEventArgs e)
        {
            if (e.ChangedButton != MouseButton.Left)
            {
                return;
            }
            _railPress = true;
            _railDragging = false;
            _railPressAt = e.GetPosition(this);
            // Capturing the mouse keeps the move and up events coming to the grip when the pointer
            // leaves it. Losing the capture ends the drag without committing it.
            railGrip.CaptureMouse();
            e.Handled = true;
        }

        private void RailGrip_MouseMove(object sender, MouseEventArgs e)
        {
            if (!_railPress || e.LeftButton != MouseButtonState.Pressed)
            {
                return;
            }
            var at = e.GetPosition(this);
            if (!_railDragging)
            {
                // The drag starts only past the system's minimum drag distance in either
                // direction, so a plain click opens the chooser.
                if (Math.Abs(at.X - _railPressAt.X) < SystemParameters.MinimumHorizontalDragDistance
                 && Math.Abs(at.Y - _railPressAt.Y) < SystemParameters.MinimumVerticalDragDistance)
                {
                    return;
                }
                BeginRailDrag();
            }
            MoveRailDrag(at);
            e.Handled = true;
        }

        private void RailGrip_MouseUp(object sender, MouseButtonEventArgs e)
        {
            if (!_railPress)
            {
                return;
            }
            // The flag is read before DropRailDrag clears it, so the click-or-drag decision uses
            // its state at release.
            var dragged = _railDragging;
            _railPress = false;
            if (dragged)
            {
                DropRailDrag(/* commit */ true);
            }
            // Releasing capture raises LostMouseCapture. _railPress and _railDragging are cleared
            // first, so that handler does nothing.
            railGrip.ReleaseMouseCapture();
            e.Handled = true;
            if (!dragged)
            {
                ShowRailPicker();
            }
        }

        private void RailGrip_LostCapture(object sender, MouseEventArgs e)
        {
            _railPress = false;
            if (_railDragging)
            {
                DropRailDrag(/* commit */ false);
            }
        }

        /// <summary>
        /// Start following the pointer. The rail is held open while it is carried.
        /// </summary>
        internal void BeginRailDrag()
        {
            if (_railDragging)
            {
                return;
            }
            _railDragging = true;
            _railTarget = null;
            // Every Hold here is matched by the Release in DropRailDrag, and the guard at the top
            // keeps them paired.
            _autoHide.Hold();
            if (_railState.PointerLeft())
            {
                ApplyRail(/* animate */ false);
            }
            Mouse.OverrideCursor = Cursors.SizeAll;
        }

        /// <summary>
        /// The pointer has moved. The edge under it is marked; away from every
        /// edge there is no target.
        /// </summary>
        internal void MoveRailDrag(Point at)
        {
            if (!_railDragging)
            {
                return;
            }
            _railTarget = AlertRailEdges.EdgeAt(this.ActualWidth, this.ActualHeight, at.X, at.Y);
            if (_railTarget.HasValue)
            {
                ShowRailGuide(_railTarget.Value);
            }
            else
            {
                railGuide.Visibility = Visibility.Collapsed;
            }
        }

        /// <summary>
        /// End the drag. With a target and a commit the rail moves there;
        /// otherwise it stays where it was.
        /// </summary>
        internal void DropRailDrag(bool commit)
        {
            if (!_railDragging)
            {
                return;
            }
            _railDragging = false;
            _autoHide.Release();
            var target = _railTarget;
            _railTarget = null;
            railGuide.Visibility = Visibility.Collapsed;
            Mouse.OverrideCursor = null;
            if (commit && target.HasValue)
            {
                // Setting RailEdge applies the new edge at once. An unchanged edge is ignored by
                // its setter.
                RailEdge = target.Value;
            }
            if (_railState.PointerLeft())
            {
                ApplyRail(/* animate */ false);
            }
        }

        /// <summary>
        /// Where a drop made now would put the rail, or null for nowhere.
        /// </summary>
        internal AlertRailEdge? RailDragTarget
        {
            get { return _railDragging ? _railTarget : null; }
        }

        /// <summary>
        /// Mark the edge the rail would be dropped on, as deep as the collapsed rail.
        /// </summary>
        private void ShowRailGuide(AlertRailEdge edge)
        {
            var row = AlertRailEdges.IsRow(edge);
            var depth = row ? RailCollapsedRow : RailCollapsedWidth;
            railGuide.HorizontalAlignment = edge == AlertRailEdge.Left
                ? HorizontalAlignment.Left
                : edge == AlertRailEdge.Right ? HorizontalAlignment.Right : HorizontalAlignment.Stretch;
            railGuide.VerticalAlignment = edge == AlertRailEdge.Top
                ? VerticalAlignment.Top
                : edge == AlertRailEdge.Bottom ? VerticalAlignment.Bottom : VerticalAlignment.Stretch;
            railGuide.Width = row ? double.NaN : depth;
            railGuide.Height = row ? depth : double.NaN;
            switch (edge)
            {
                case AlertRailEdge.Left: railGuide.BorderThickness = new Thickness(0, 0, 2, 0); break;
                case AlertRailEdge.Top: railGuide.BorderThickness = new Thickness(0, 0, 0, 2); break;
                case AlertRailEdge.Bottom: railGuide.BorderThickness = new Thickness(0, 2, 0, 0); break;
                default: railGuide.BorderThickness = new Thickness(2, 0, 0, 0); break;
            }
            railGuide.Visibility = Visibility.Visible;
        }

        /// <summary>
        /// Show the edge chooser with the current edge selected, and hold the rail
        /// open while it is up.
        /// </summary>
        private void ShowRailPicker()
        {
            _railPickerBuilding = true;
            try
            {
                railEdgeRight.IsChecked = _railEdge == AlertRailEdge.Right;
                railEdgeLeft.IsChecked = _railEdge == AlertRailEdge.Left;
                railEdgeTop.IsChecked = _railEdge == AlertRailEdge.Top;
                railEdgeBottom.IsChecked = _railEdge == AlertRailEdge.Bottom;
            }
            finally
            {
                _railPickerBuilding = false;
            }
            SyncRailDisplayChoice();
            railOverlay.Visibility = Visibility.Visible;
            // The flag keeps one Hold per open chooser, however often it is shown, so
            // CloseRailPicker releases exactly once.
            if (!_railCardHolds)
            {
                _railCardHolds = true;
                _autoHide.Hold();
            }
        }

        private void CloseRailPicker()
        {
            railOverlay.Visibility = Visibility.Collapsed;
            if (_railCardHolds)
            {
                _railCardHolds = false;
                _autoHide.Release();
            }
        }

        private void RailEdge_Checked(object sender, RoutedEventArgs e)
        {
            // Setting IsChecked in ShowRailPicker raises Checked, and the flag keeps that from
            // moving the rail.
            if (_railPickerBuilding || !this.IsLoaded)
            {
                return;
            }
            AlertRailEdge edge;
            if (Enum.TryParse<AlertRailEdge>(((RadioButton)sender).Tag as string, out edge))
            {
                RailEdge = edge;
            }
        }

        private void RailClose_Click(object sender, RoutedEventArgs e)
        {
            CloseRailPicker();
        }

        private void RailScrim_MouseDown(object sender, MouseButtonEventArgs e)
        {
            CloseRailPicker();
        }

        /// <summary>
        /// Whether the rail is always shown or hidden until the pointer comes near.
        /// </summary>
        public AlertRailDisplay RailDisplay
        {
            get { return _railDisplay; }
            set
            {
                if (value == _railDisplay)
                {
                    return;
                }
                _railDisplay = value;
                // A new choice clears the earlier request, so the narrow state is decided again
                // from the width alone.
                _railAskedFor = false;
                _railNarrow = AlertRailNarrow.Next(
                    _railDisplay == AlertRailDisplay.Shown, _railNarrow, ActualWidth);
                _autoHide?.Reset();
                ApplyRail(/* animate */ false);
                SyncRailDisplayChoice();
            }
        }

        // Shown falls back to AutoHide while the window is too narrow.
        private AlertRailDisplay EffectiveRailDisplay
        {
            get
            {
                if (_railDisplay != AlertRailDisplay.Shown || !_railNarrow)
                {
                    return _railDisplay;
                }
                return AlertRailDisplay.AutoHide;
            }
        }

        // Shown is chosen, but the rail auto-hides for this window's size.
        public bool RailSteppedAside
        {
            get { return _railDisplay == AlertRailDisplay.Shown && _railNarrow; }
        }

        /// <summary>
        /// Decide again whether the window is too narrow for a shown rail. A
        /// choice of Shown made in a narrow window holds until the window is
        /// widened past the narrow width.
        /// </summary>
        private void UpdateRailNarrow()
        {
            var width = ActualWidth;
            // A request for Shown made in a narrow window is dropped once the window reaches 440
            // wide, and the normal rule applies again after that.
            if (_railAskedFor && width >= 440d)
            {
                _railAskedFor = false;
            }
            var decided = AlertRailNarrow.Next(
                _railDisplay == AlertRailDisplay.Shown && !_railAskedFor,
                _railNarrow,
                width);
            if (decided == _railNarrow)
            {
                return;
            }
            _railNarrow = decided;
            _autoHide?.Reset();
            ApplyRail(/* animate */ false);
            SyncRailDisplayChoice();
        }

        private void ChooseRailDisplay(AlertRailDisplay display)
        {
            RailDisplay = display;
            // This is set after the setter, because the setter clears it.
            _railAskedFor = AlertRailNarrow.IsAskingInANarrowWindow(display, ActualWidth);
            UpdateRailNarrow();
        }

        /// <summary>
        /// True while the auto-hidden rail is showing.
        /// </summary>
        public bool RailRevealed
        {
            get { return _autoHide != null && _autoHide.Revealed; }
        }
    }
}
