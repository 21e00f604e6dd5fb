/*
 * Builds the trade-related parts of the OddsMaker results view. It draws a month-by-month calendar
 * of daily profit, and clicking a day sets a day filter and opens the trades tab. The trades tab
 * narrows the loaded trades by that day and by a symbol substring, prices each trade net of costs,
 * and shows the rows in a compact list or a read-only grid. Filter state lives in _dayFilter and
 * _symbolFilter, and each change ends in BuildResultBody or SelectResultTab. The file also copies
 * a text summary to the clipboard, presets the breakdown tab, and turns heat-map strengths into
 * translucent theme brushes.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Xml;
using CyleNia.MiscSupport;
using CyleNia.XML;

namespace CyleNia.TIProGUI.OddsMakerV2
{
    public partial class OddsMakerV2View : UserControl, IDisposable
    {
        /// <summary>
        /// &amp;&amp; binds tighter than ||, so this is true under new layouts in the classic
        /// layout, or when the measured width is above 0 and below 720; an unmeasured control
        /// (width 0) does not count as narrow by width.
        /// </summary>
        bool NarrowBody => NewLayouts && Layout == OmLayout.Classic ||
                           ActualWidth > 0 && ActualWidth < 720;

        /// <summary>
        /// Outliers may be null, in which case no day is flagged.
        /// </summary>
        UIElement BuildCalendar(ICollection<DateTime> outliers)
        {
            bool narrow = NarrowBody;
            Panel panel = narrow ? (Panel)new StackPanel() : new WrapPanel();
            // With no equity data the empty panel is returned, so callers always get an element.
            if (_equity == null || _equity.Days.Count == 0)
                return panel;
            // Day values must be unique, since ToDictionary throws on a repeated key.
            Dictionary<DateTime, OmDayCell> byDay =
                _equity.Days.ToDictionary(d => d.Day, d => new OmDayCell
                {
                    Day = d.Day, Profit = d.Profit, Trades = d.Count,
                    Outlier = outliers != null && outliers.Contains(d.Day)
                });
            // All months share one colour scale. Days of +40 and -250 give 250, and the floor of 1
            // keeps the scale positive when every day is flat.
            double max = Math.Max(1, _equity.Days.Max(d => Math.Abs(d.Profit)));
            // The range comes from the first and last entries of Days, so it spans every day only
            // when Days is in date order.
            DateTime first = OmCalendarMonth.MonthOf(_equity.Days[0].Day);
            DateTime last = OmCalendarMonth.MonthOf(_equity.Days[_equity.Days.Count - 1].Day);
            // One calendar per month inclusive of both ends, including months with no trades
            // between them.
            for (DateTime m = first; m <= last; m = m.AddMonths(1))
            {
                OmCalendarMonth month = new OmCalendarMonth
                {
                    Month = m, Cells = byDay, MaxAbsProfit = max,
                    Selected = _dayFilter,
                    IsClosed = IsClosed,
                    Margin = new Thickness(0, 0, narrow ? 0 : 18, 16)
                };
                month.DaySelected += SelectDay;
                // In narrow mode each month sits in a DownOnly Viewbox, which shrinks it to fit
                // the width but never enlarges it.
                if (narrow)
                    panel.Children.Add(new Viewbox
                    {
                        Child = month, StretchDirection = StretchDirection.DownOnly,
                        HorizontalAlignment = HorizontalAlignment.Left
                    });
                else
                    panel.Children.Add(month);
            }
            return panel;
        }

        void SelectDay(DateTime day)
        {
            // Dropping the time part lets the filter compare directly with the trades' entry or
            // exit day, and clearing the symbol filter keeps the chosen day's trades from being
            // hidden.
            _dayFilter = day.Date;
            _symbolFilter = "";
            SelectResultTab("trades");
        }

        UIElement BuildTradesTab()
        {
            StackPanel stack = new StackPanel();

            StackPanel filter = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                Margin = new Thickness(0, 0, 0, 10)
            };
            TextBox symbol = new TextBox
            {
                Style = S("Mc.Input"), Width = 150, Padding = new Thickness(8, 5, 8, 5),
                Text = _symbolFilter, Margin = new Thickness(0, 0, 10, 0)
            };
            ModernTheme.McHint.SetText(symbol, "Symbol");
            filter.Children.Add(symbol);
            // The clear-day button exists only while a day filter is set; clicking it removes the
            // filter and rebuilds the result body.
            if (_dayFilter.HasValue)
            {
                Button clearDay = new Button
                {
                    Style = S("Mc.Button"), Padding = new Thickness(10, 4, 10, 4), Focusable = false,
                    Content = "Day " + _dayFilter.Value.ToString("ddd MMM d", CultureInfo.CurrentCulture) + "   ✕"
                };
                clearDay.Click += (s, e) => { _dayFilter = null; BuildResultBody(); };
                filter.Children.Add(clearDay);
            }
            stack.Children.Add(filter);

            IEnumerable<OmTrade> shown = _run.Loaded.Trades;
            if (_dayFilter.HasValue)
            {
                DateTime day = _dayFilter.Value;
                // The filter day is matched against the exit day or the entry day, depending on
                // the sizing setting UseExitDay.
                shown = shown.Where(t => (_s.Sizing.UseExitDay ? t.ExitDay : t.EntryDay) == day);
            }
            if (_symbolFilter.Length > 0)
                shown = shown.Where(t => t.Symbol.IndexOf(_symbolFilter, StringComparison.OrdinalIgnoreCase) >= 0);

            // Net = gross minus the cost model.
            double fee = _s.Sizing.RoundTripCommission;
            double slip = _s.Sizing.SlippagePerShare;
            // ToList runs the filters once, in entry-time order, and each row carries its profit
            // net of the round-trip commission and per-share slippage.
            List<OmTradeRow> rows = shown.OrderBy(t => t.EntryTime)
                .Select(t => new OmTradeRow { Trade = t, Profit = t.Net(fee, slip) }).ToList();

            // For example, 1 row gives "1 trade, " plus its net result, and 3 rows give "3 trades,
            // " plus the summed result; with no rows only "0 trades" is shown.
            TextBlock count = Muted(rows.Count.ToString("N0", CultureInfo.CurrentCulture) +
                                    (rows.Count == 1 ? " trade" : " trades") +
                                    (rows.Count > 0 ? ", " + Money(rows.Sum(r => r.Profit), 0, true) : ""), 12);
            count.Margin = new Thickness(0, 0, 0, 6);
            stack.Children.Add(count);

            // The bottom-bar mode shows a row list instead of the grid and returns early, so it
            // wires its own symbol handlers.
            if (UseBottomBar)
            {
                stack.Children.Add(TradeRowsList(rows));
                Action compactApply = () => { _symbolFilter = symbol.Text.Trim(); BuildResultBody(); };
                symbol.KeyDown += (s, e) => { if (e.Key == System.Windows.Input.Key.Return) compactApply(); };
                symbol.LostFocus += (s, e) =>
                {
                    // Losing focus reapplies only when the trimmed text differs from the current
                    // filter, which avoids a rebuild when nothing changed.
                    if (symbol.Text.Trim() != _symbolFilter)
                        compactApply();
                };
                return stack;
            }

            DataGrid grid = NewGrid(rows);
            grid.MaxHeight = PickWaysOneRowWidth;
            grid.Columns.Add(TextColumn("Symbol", "Symbol", 84, null));
            grid.Columns.Add(TextColumn("Entered", "EntryTime", 150, "MMM d  h:mm:ss tt"));
            grid.Columns.Add(TextColumn("Price in", "EntryPrice", 78, "0.00#", right: true));
            grid.Columns.Add(TextColumn("Closed", "ExitTime", 150, "MMM d  h:mm:ss tt"));
            grid.Columns.Add(TextColumn("Price out", "ExitPrice", 78, "0.00#", right: true));
            grid.Columns.Add(TextColumn("Why", "Reason", 100, null));
            grid.Columns.Add(TextColumn("Shares", "Shares", 70, "N0", right: true));
            // The three-part formats are positive;negative;zero. For example, 0.5 shows "+0.50",
            // -1.234 shows "-1.234", and 0 shows "0.00".
            grid.Columns.Add(TextColumn("Move / share", "MovePerShare", 92, "+0.00#;-0.00#;0.00", right: true, result: true));
            grid.Columns.Add(TextColumn("Move %", "MovePercent", 74, "+0.00;-0.00;0.00", right: true, result: true));
            grid.Columns.Add(TextColumn("Result", "Profit", 92, "+#,##0.00;-#,##0.00;0.00", right: true, result: true));

            if (NewLayouts)
                RankTradeColumns(grid);

            // Zero padding and clipping keep the grid flush inside the card's rounded bounds.
            Border panel = new Border { Style = S("Om.Card"), Padding = new Thickness(0), Child = grid, ClipToBounds = true };
            stack.Children.Add(panel);

            // Enter or a changed text on focus loss stores the trimmed symbol and rebuilds, which
            // recreates this tab with the new filter.
            Action apply = () => { _symbolFilter = symbol.Text.Trim(); BuildResultBody(); };
            symbol.KeyDown += (s, e) => { if (e.Key == System.Windows.Input.Key.Return) apply(); };
            symbol.LostFocus += (s, e) =>
            {
                if (symbol.Text.Trim() != _symbolFilter)
                    apply();
            };
            return stack;
        }

        DataGrid NewGrid(IEnumerable rows)
        {
            // The grid is display-only: no editing, adding, deleting, resizing rows or reordering
            // columns, and single selection. Virtualization and a fixed row height of 24 keep long
            // trade lists cheap.
            DataGrid g = new DataGrid
            {
                AutoGenerateColumns = false, IsReadOnly = true, CanUserAddRows = false,
                CanUserDeleteRows = false, CanUserResizeRows = false, CanUserReorderColumns = false,
                HeadersVisibility = DataGridHeadersVisibility.Column,
                GridLinesVisibility = DataGridGridLinesVisibility.None, RowHeaderWidth = 0,
                SelectionMode = DataGridSelectionMode.Single, BorderThickness = new Thickness(0),
                ItemsSource = rows, ColumnHeaderStyle = S("Om.GridHeader"), CellStyle = S("Om.GridCell"),
                RowStyle = S("Om.GridRow"), HorizontalScrollBarVisibility = ScrollBarVisibility.Auto,
                EnableRowVirtualization = true, RowHeight = 24, Background = null
            };
            // A resource reference rather than a fixed brush lets the text colour follow later
            // changes to the "TextBrush" resource.
            g.SetResourceReference(Control.ForegroundProperty, "TextBrush");
            return g;
        }

        DataGridTextColumn TextColumn(string header, string path, double width, string format = null, bool right = false, bool result = false, bool sign = false, bool center = false)
        {
            // OneWay binding matches the read-only column. StringFormat is set only when a format
            // is given, so unformatted columns show the value's default text.
            System.Windows.Data.Binding b = new System.Windows.Data.Binding(path) { Mode = System.Windows.Data.BindingMode.OneWay };
            if (format != null) b.StringFormat = format;
            DataGridTextColumn c = new DataGridTextColumn
            {
                Header = header, Binding = b, Width = new DataGridLength(width), IsReadOnly = true
            };
            // Styles are picked in priority order: result or sign first, then right, then center,
            // then none. A null base gives a plain TextBlock style.
            Style st = new Style(typeof(TextBlock), result || sign ? S("Om.CellResult") : right ? S("Om.CellRight") : center ? S("Om.CellCenter") : null);
            c.ElementStyle = st;
            // Only right-aligned columns get a right-aligned header; other headers keep the grid
            // default.
            if (right) c.HeaderStyle = S("Om.HeaderRight");
            return c;
        }

        void CopySummary()
        {
            // Nothing is copied until both a run and its equity data exist.
            if (_run == null || _equity == null) return;
            OmSummary s = _equity.Summary;
            StringBuilder b = new StringBuilder();
            // A run counts as Long unless it has a setup whose Long flag is false, so a missing
            // setup reads "(Long)".
            b.AppendLine("OddsMaker: " + _run.Name + (_run.Setup != null && !_run.Setup.Long ? " (Short)" : " (Long)"));
            b.AppendLine();
            if (_run.Setup != null) b.AppendLine(_run.Setup.Sentence(_run.Name, MarketOpen, MarketClose));
            b.AppendLine();
            b.AppendLine("Trades: " + s.Trades + " (" + s.WinRatePercent.ToString("0.#", CultureInfo.CurrentCulture) + "% winners)");
            b.AppendLine("Profit factor: " + OmQuant.Pf(s.ProfitFactor));
            b.AppendLine("Average win / loss: " + Money(s.AverageWinner, 2) + " / " + Money(s.AverageLoser, 2));
            b.AppendLine("Result after costs: " + Money(s.ProfitAfterCosts, 0, true) +
                         (double.IsNaN(s.ReturnPercent) ? "" : " (" + Signed(s.ReturnPercent, "0.#") + "%)"));
            b.AppendLine("Best / worst trade: " + Money(_equity.Best, 0, true) + " / " + Money(_equity.Worst, 0, true));
            b.AppendLine("Most buying power needed: " + Money(s.MaxBuyingPower, 0));
            b.AppendLine();
            // Share sizing prints the share count; any other type prints the value as dollars.
            // Commission is reported per side.
            b.AppendLine("Sizing: " + (_s.Sizing.Type == PositionSizingType.Shares ? _s.Sizing.Value + " shares" :
                         "$" + _s.Sizing.Value.ToString("N0", CultureInfo.CurrentCulture)) + " a trade, starting equity " +
                         Money(_s.Sizing.StartingEquity, 0) + ", commission " + Money(_s.Sizing.CommissionPerTrade, 2) +
                         " a side, slippage " + Money(_s.Sizing.SlippagePerShare, 3) + " a share.");
            // The verdict section appears only in Quant mode once quant results exist, and it
            // notes when the thresholds are placeholders.
            if (_s.Mode == OmMode.Quant && _quant != null)
            {
                b.AppendLine();
                b.AppendLine("Quant verdict: " + _quant.Verdict.Word + (_s.Thresholds.IsPlaceholder ? " (placeholder thresholds)" : ""));
                foreach (OmReason r in _quant.Verdict.Reasons) b.AppendLine(" - " + r.Text);
            }
            // Clipboard access can throw; the error message goes to a toast instead of
            // propagating.
            try { System.Windows.Clipboard.SetText(b.ToString()); ShowToast("Summary copied"); }
            catch (Exception e) { ShowToast("Could not copy: " + e.Message); }
        }

        public event Action<OmRangeChoice> RangeRequested;

        /// <summary>
        /// An empty report falls back to "price" and any chosen interval is reset. The column is
        /// matched by header first, then by internal code ignoring case. If nothing matches, the
        /// previous column choice stays.
        /// </summary>
        public void ShowOptimization(string report, string column = null)
        {
            if (_breakdown == null) _breakdown = new BreakdownState();
            _breakdown.Report = string.IsNullOrEmpty(report) ? "price" : report;
            _breakdown.Interval = null;
            if (!string.IsNullOrEmpty(column) && _run != null && _run.Loaded != null)
            {
                OmAddedColumn hit = _run.Loaded.AddedColumns.FirstOrDefault(a =>
                    a.Header == column) ?? _run.Loaded.AddedColumns.FirstOrDefault(a =>
                    string.Equals(a.InternalCode, column, StringComparison.OrdinalIgnoreCase));
                if (hit != null)
                    _breakdown.Column = hit.Header;
            }
            SelectResultTab("breakdown");
        }

        // The neutral middles for the heat-map numbers, read from ODDSMAKER/PHRASES; the
        // defaults stay when the nodes are missing.
        static OmHeatMiddles HeatMiddles()
        {
            // Each field starts at its default, and each lookup passes the current value as the
            // fallback.
            OmHeatMiddles m = new OmHeatMiddles();
            try
            {
                List<XmlNode> phrases = XmlHelper.Node(XmlHelper.Node(GuiEnvironment.XmlConfig, "ODDSMAKER"), "PHRASES");
                m.ProfitFactor = XmlHelper.Property(XmlHelper.Node(phrases, "METRIC_PROFITFACTOR_MIDDLE"), "VALUE", m.ProfitFactor);
                m.WinRate = XmlHelper.Property(XmlHelper.Node(phrases, "METRIC_WINRATE_MIDDLE"), "VALUE", m.WinRate);
                m.Gain = XmlHelper.Property(XmlHelper.Node(phrases, "METRIC_GAIN_MIDDLE"), "VALUE", m.Gain);
            }
            catch { }
            return m;
        }

        Brush HeatBrush(OmHeat heat)
        {
            // No brush is returned for no heat or a negligible strength, so the cell keeps its
            // normal background.
            if (heat.Kind == OmHeatKind.None || heat.Strength <= 0.001) return null;
            string token = heat.Kind == OmHeatKind.Good ? "GainBrush" :
                           heat.Kind == OmHeatKind.Bad ? "LossBrush" : "AccentBrush";
            // Good maps to the gain colour and Bad to the loss colour, and any other kind uses the
            // accent colour. A missing or non-solid resource yields no brush.
            object res = TryFindResource(token);
            SolidColorBrush basis = res as SolidColorBrush;
            if (basis == null) return null;
            // Opacity grows with strength from a 12% base. Strength 0.5 gives round(255 × 0.37) =
            // 94, and strength 1 gives 158.
            SolidColorBrush b = new SolidColorBrush(System.Windows.Media.Color.FromArgb(
                (byte)Math.Round(255 * (0.12 + 0.50 * heat.Strength)),
                basis.Color.R, basis.Color.G, basis.Color.B));
            // Freezing makes the brush immutable, so WPF can share it without tracking changes.
            b.Freeze();
            return b;
        }
    }
}
