/*
 * Builds the result area of the classic odds-maker view by rebuilding one tab at a time from the
 * current equity result and putting it in the result scroller. The summary tab combines charts, a
 * calendar and a description of what was tested. Clicking a chart point or a calendar day sets a
 * day filter and switches to the trades tab, which lists trades filtered by day and symbol. The
 * fields _resultTab, _dayFilter, _symbolFilter and _breakdown are read again on every rebuild, so
 * a filter changes by setting a field and rebuilding. The file also copies a text summary to the
 * clipboard, reads heat-map midpoints from the XML config and turns a heat strength into a
 * translucent brush.
 */
using System;
using CyleNia.TIProGUI.OddsMakerV2;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Media;
using Microsoft.Win32;

namespace CyleNia.TIProGUI.OddsMakerClassic
{
  public partial class OddsMakerClassicView : UserControl, IDisposable
  {
    /// <summary>
    /// Replaces the whole result body on every call, so tabs keep no controls between rebuilds and
    /// any filter change must go through here.
    /// </summary>
    void BuildResultBody()
    {
      // Nothing can be shown before the scroller exists or an equity result is computed, so the
      // previous content stays as it is.
      if (_resultScroll == null || _equity == null)
        return;
      // The offset is taken before the content is replaced and restored at the end, so a filter
      // change leaves the reader at the same place.
      double offset = _resultScroll.VerticalOffset;
      UIElement tab;
      switch (_resultTab)
      {
        case "breakdown": tab = BuildBreakdownTab(); break;
        case "trades": tab = BuildTradesTab(); break;
        case "verdict": tab = BuildVerdictTab(); break;
        case "windows": tab = BuildWindowsTab(); break;
        case "curve": tab = BuildCurveTab(); break;
        case "when": tab = BuildWhenTab(); break;
        // Any unknown tab name, including null, falls back to the summary.
        default: tab = BuildSummaryTab(); break;
      }
      var body = new StackPanel { Margin = new Thickness(20, 14, 20, 24) };
      body.Children.Add(tab);
      _resultScroll.Content = body;
      // Font scaling runs after the tab is attached so it reaches every newly built element.
      ScaleFonts(body);
      // _buildingBody is raised only while RefreshColors runs, and the finally block lowers it
      // even if RefreshColors throws.
      _buildingBody = true;
      try { RefreshColors(); }
      finally { _buildingBody = false; }
      _resultScroll.ScrollToVerticalOffset(offset);
    }

    UIElement BuildSummaryTab()
    {
      var panel = new StackPanel();
      var eq = _equity;
      // Costs count as present when either commission or slippage is positive. In that case the
      // gross line is dimmed, thinner and unfilled, and the after-costs line takes the accent and
      // fill.
      bool costs = _s.Sizing.CommissionPerTrade > 0 || _s.Sizing.SlippagePerShare > 0;

      var series = new List<OmSeries>
      {
        new OmSeries { Name = "Before costs", Values = eq.Curve.Select(p => p.Gross).ToArray(),
          BrushKey = costs ? "TextDimBrush" : "AccentBrush",
          Thickness = costs ? 1.2 : 1.8, Fill = !costs }
      };
      if (costs)
      {
        // The after-commission line appears only when there is a commission, so with slippage
        // alone the chart shows just the gross line and the after-costs line.
        if (_s.Sizing.CommissionPerTrade > 0)
          series.Add(new OmSeries { Name = "After commission", Values = eq.Curve.Select(p => p.AfterCommission).ToArray(), BrushKey = "TextMutedBrush", Thickness = 1.2 });
        series.Add(new OmSeries { Name = "After commission and slippage", Values = eq.Curve.Select(p => p.AfterCosts).ToArray(), BrushKey = "AccentBrush", Thickness = 1.8, Fill = true });
      }
      // The index passed to Describe is checked against the curve length, and the method returns
      // null for any category past the end.
      var curve = new OmChart
      {
        Kind = OmChartKind.Lines, Series = series,
        Baseline = _s.Sizing.StartingEquity,
        Title = "Account, trade by trade", Height = 240,
        Labels = eq.Curve.Select(p => p.Trade.ExitDay.ToString("MM/dd", CultureInfo.CurrentCulture)).ToList(),
        Describe = i => i < eq.Curve.Count ? DescribeCurvePoint(eq.Curve[i]) : null
      };
      // A clicked point selects the trade's exit day or entry day according to UseExitDay, the
      // same rule the trades tab uses to filter by day.
      curve.CategoryClicked += i =>
      {
        if (i < eq.Curve.Count)
          SelectDay(_s.Sizing.UseExitDay ? eq.Curve[i].Trade.ExitDay : eq.Curve[i].Trade.EntryDay);
      };
      panel.Children.Add(ChartCard(curve));

      var row = new Grid();
      row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
      row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });

      var perDay = new OmChart
      {
        Kind = OmChartKind.Bars, Title = "Result of each day", Height = 190,
        Series = new List<OmSeries> { new OmSeries { Name = "Day", Values = eq.Series.Select(d => d.Profit).ToArray() } },
        Labels = eq.Series.Select(d => d.Day.ToString("MM/dd", CultureInfo.CurrentCulture)).ToList(),
        Baseline = 0,
        Describe = i => i < eq.Series.Count ? (eq.Series[i].Day.ToString("ddd MMM d", CultureInfo.CurrentCulture) + "\n" + Money(eq.Series[i].Profit, 0, true) + " · " + eq.Series[i].Trades + " trades") : null
      };
      // Only days that had trades open the trades tab, so a click on an empty day does nothing
      // instead of showing an empty list.
      perDay.CategoryClicked += i => { if (i < eq.Series.Count && eq.Series[i].Trades > 0) SelectDay(eq.Series[i].Day); };
      var dayCard = ChartCard(perDay);
      // Each half-width card gets a margin of 6 on its inner side, which leaves a 12-unit gap
      // between the two cards.
      dayCard.Margin = new Thickness(0, 0, 6, 12);
      row.Children.Add(dayCard);

      var draw = new OmChart
      {
        Kind = OmChartKind.Lines, Title = "How far under its high the account was (%)", Height = 190,
        ValueFormat = "N1", Baseline = 0,
        Series = new List<OmSeries> { new OmSeries { Name = "Drawdown", Values = eq.Curve.Select(p => p.DrawdownPercent).ToArray(), BrushKey = "LossBrush", Fill = true } },
        Labels = eq.Curve.Select(p => p.Trade.ExitDay.ToString("MM/dd", CultureInfo.CurrentCulture)).ToList()
      };
      var drawCard = ChartCard(draw);
      drawCard.Margin = new Thickness(6, 0, 0, 12);
      Grid.SetColumn(drawCard, 1);
      row.Children.Add(drawCard);
      panel.Children.Add(row);

      // The baseline is four times the starting equity; for example, a starting equity of 25,000
      // puts the line at 100,000. The labels use entry days because buying power is needed when a
      // trade is entered.
      var need = new OmChart
      {
        Kind = OmChartKind.Lines, Title = "Money needed to enter each trade", Height = 170,
        Baseline = _s.Sizing.StartingEquity * 4,
        Series = new List<OmSeries> { new OmSeries { Name = "Buying power", Values = eq.Curve.Select(p => p.BuyingPower).ToArray(), BrushKey = "AccentBrush", Fill = true } },
        Labels = eq.Curve.Select(p => p.Trade.EntryDay.ToString("MM/dd", CultureInfo.CurrentCulture)).ToList()
      };
      panel.Children.Add(ChartCard(need));
      panel.Children.Add(Muted("The dashed line is four times the starting equity: what a margin account offers a day trader. A curve above it needs a bigger account or smaller trades.", 11));

      panel.Children.Add(new TextBlock { Text = "Calendar", FontSize = 15, FontWeight = FontWeights.SemiBold, Margin = new Thickness(0, 18, 0, 8) });
      // The calendar is passed no outliers here, so no day is marked as one.
      panel.Children.Add(BuildCalendar(null));

      panel.Children.Add(new TextBlock { Text = "What was tested", FontSize = 15, FontWeight = FontWeights.SemiBold, Margin = new Thickness(0, 18, 0, 8) });
      panel.Children.Add(Card(TestedPanel()));

      return panel;
    }

    Border ChartCard(OmChart chart)
    {
      return new Border
      {
        Style = S("Om.Card"), Padding = new Thickness(6), Margin = new Thickness(0, 0, 0, 12),
        Child = chart
      };
    }

    /// <summary>
    /// Builds the tooltip for one curve point from the trade's symbol and exit time, its gross
    /// result with its percent move, and the account value after costs.
    /// </summary>
    string DescribeCurvePoint(OmCurvePoint p)
    {
      var t = p.Trade;
      return t.Symbol + "  " + t.ExitTime.ToString("MMM d  h:mm tt", CultureInfo.CurrentCulture) +
        "\nTrade " + Money(t.Gross, 0, true) + "  (" + Signed(t.MovePercent, "0.##") + "%)" +
        "\nAccount " + Money(p.AfterCosts, 0, false);
    }

    UIElement TestedPanel()
    {
      // The setup stored with the run is preferred; the current settings' setup is used only when
      // the run has none.
      var setup = _run.Setup ?? _s.Setup;
      var panel = new StackPanel();
      var sentence = new TextBlock
      {
        Text = setup.Sentence(_run.Name, MarketOpen, MarketClose),
        TextWrapping = TextWrapping.Wrap, FontSize = 13
      };
      panel.Children.Add(sentence);
      // A run loaded from a file has no run time to show, so a notice takes its place.
      string meta = (_run.FromFile ? "Loaded from a file; the settings it was made with are not in it." : "Run " + _run.RanAt.ToString("MMM d, h:mm tt", CultureInfo.CurrentCulture) + ".");
      // The row count is added only when loaded data is attached.
      if (_run.Loaded != null)
        meta += "  " + _run.Loaded.RowsRead.ToString("N0", CultureInfo.CurrentCulture) + " trades in the file.";
      var m = Muted(meta, 11);
      m.Margin = new Thickness(0, 8, 0, 0);
      panel.Children.Add(m);
      return panel;
    }

    /// <summary>
    /// Adds one month control for each month from the month of the first entry in Days to the month
    /// of the last, inclusive. Every month shares the same cell dictionary. Days must hold each
    /// date only once, because ToDictionary throws on a duplicate key.
    /// </summary>
    UIElement BuildCalendar(ICollection<DateTime> outliers)
    {
      var wrap = new WrapPanel();
      if (_equity == null || _equity.Days.Count == 0) return wrap;
      var cells = _equity.Days.ToDictionary(d => d.Day, d => new OmDayCell { Day = d.Day, Profit = d.Profit, Trades = d.Count, Outlier = outliers != null && outliers.Contains(d.Day) });
      // The scale is floored at 1, so a set of days that all have zero profit still gets a
      // positive maximum.
      var max = Math.Max(1, _equity.Days.Max(d => Math.Abs(d.Profit)));
      var first = OmCalendarMonth.MonthOf(_equity.Days[0].Day);
      var last = OmCalendarMonth.MonthOf(_equity.Days[_equity.Days.Count - 1].Day);
      for (var m = first; m <= last; m = m.AddMonths(1))
      {
        var month = new OmCalendarMonth { Month = m, Cells = cells, MaxAbsProfit = max, Selected = _dayFilter, IsClosed = IsClosed, Margin = new Thickness(0, 0, 18, 16) };
        month.DaySelected += SelectDay;
        wrap.Children.Add(month);
      }
      return wrap;
    }

    /// <summary>
    /// Stores only the date part of the day and clears the symbol filter, so every trade of that
    /// day is listed.
    /// </summary>
    void SelectDay(DateTime day)
    {
      _dayFilter = day.Date;
      _symbolFilter = "";
      SelectResultTab("trades");
    }

    UIElement BuildTradesTab()
    {
      var panel = new StackPanel();
      var bar = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 0, 0, 10) };
      // The box starts with the current filter because the tab is rebuilt after each change.
      var symbol = new TextBox { Style = S("Mc.Input"), Width = 150, Padding = new Thickness(8, 5, 8, 5), Text = _symbolFilter, Margin = new Thickness(0, 0, 10, 0) };
      ModernTheme.McHint.SetText(symbol, "Symbol");
      bar.Children.Add(symbol);
      if (_dayFilter.HasValue)
      {
        var clear = new Button { Style = S("Mc.Button"), Padding = new Thickness(10, 4, 10, 4), Focusable = false, Content = "Day " + _dayFilter.Value.ToString("ddd MMM d", CultureInfo.CurrentCulture) + "   ✕" };
        // Clearing the day filter rebuilds the body in place, so the trades tab stays selected.
        clear.Click += (s, e) =>
        {
          _dayFilter = null;
          BuildResultBody();
        };
        bar.Children.Add(clear);
      }
      panel.Children.Add(bar);

      // Starts from every loaded trade and narrows the list by day, then by symbol.
      IEnumerable<OmTrade> shown = _run.Loaded.Trades;
      if (_dayFilter.HasValue)
      {
        var day = _dayFilter.Value;
        // Each trade's entry day or exit day is compared with the filter day, chosen by
        // UseExitDay, matching the rule used by chart clicks.
        shown = shown.Where(t => (_s.Sizing.UseExitDay ? t.ExitDay : t.EntryDay) == day);
      }
      if (_symbolFilter.Length > 0)
        shown = shown.Where(t => t.Symbol.IndexOf(_symbolFilter, StringComparison.OrdinalIgnoreCase) >= 0);

      double commission = _s.Sizing.RoundTripCommission;
      double slippage = _s.Sizing.SlippagePerShare;
      // Rows are sorted by entry time, and each profit is net of the round-trip commission and the
      // per-share slippage.
      var rows = shown.OrderBy(t => t.EntryTime).Select(t => new OmTradeRow { Trade = t, Profit = t.Net(commission, slippage) }).ToList();
      // The heading uses the singular for one trade and adds the summed profit only when at least
      // one row exists, e.g. "1 trade, " followed by the money amount.
      var count = Muted(rows.Count.ToString("N0", CultureInfo.CurrentCulture) + (rows.Count == 1 ? " trade" : " trades") + (rows.Count > 0 ? ", " + Money(rows.Sum(r => r.Profit), 0, true) : ""), 12);
      count.Margin = new Thickness(0, 0, 0, 6);
      panel.Children.Add(count);

      var grid = NewGrid(rows);
      // The fixed maximum height makes the grid scroll inside itself, and row virtualization keeps
      // long lists cheap.
      grid.MaxHeight = 560;
      grid.Columns.Add(TextColumn("Symbol", "Symbol", 84));
      grid.Columns.Add(TextColumn("Entered", "EntryTime", 150, "MMM d  h:mm:ss tt"));
      grid.Columns.Add(TextColumn("Price in", "EntryPrice", 78, "0.00#", right: true));
      grid.Columns.Add(TextColumn("Closed", "ExitTime", 150, "MMM d  h:mm:ss tt"));
      grid.Columns.Add(TextColumn("Price out", "ExitPrice", 78, "0.00#", right: true));
      grid.Columns.Add(TextColumn("Why", "Reason", 100));
      grid.Columns.Add(TextColumn("Shares", "Shares", 70, "N0", right: true));
      // The three-section formats (positive;negative;zero) show an explicit plus or minus sign and
      // print zero with no sign.
      grid.Columns.Add(TextColumn("Move / share", "MovePerShare", 92, "+0.00#;-0.00#;0.00", right: true, result: true));
      grid.Columns.Add(TextColumn("Move %", "MovePercent", 74, "+0.00;-0.00;0.00", right: true, result: true));
      grid.Columns.Add(TextColumn("Result", "Profit", 92, "+#,##0.00;-#,##0.00;0.00", right: true, result: true));
      panel.Children.Add(new Border { Style = S("Om.Card"), Padding = new Thickness(0), Child = grid, ClipToBounds = true });

      // Trims the typed text and rebuilds, which creates a new box showing the stored filter.
      Action apply = () =>
      {
        _symbolFilter = symbol.Text.Trim();
        BuildResultBody();
      };
      symbol.KeyDown += (s, e) => { if (e.Key == Key.Return) apply(); };
      // Losing focus applies the filter only when the text actually changed, which avoids a
      // rebuild when focus simply leaves the box.
      symbol.LostFocus += (s, e) => { if (symbol.Text.Trim() != _symbolFilter) apply(); };
      return panel;
    }

    DataGrid NewGrid(System.Collections.IEnumerable rows)
    {
      var grid = new DataGrid
      {
        AutoGenerateColumns = false, IsReadOnly = true, CanUserAddRows = false, CanUserDeleteRows = false,
        CanUserResizeRows = false, CanUserReorderColumns = false,
        HeadersVisibility = DataGridHeadersVisibility.Column, GridLinesVisibility = DataGridGridLinesVisibility.None,
        RowHeaderWidth = 0, SelectionMode = DataGridSelectionMode.Single,
        BorderThickness = new Thickness(0), ItemsSource = rows,
        ColumnHeaderStyle = S("Om.GridHeader"), CellStyle = S("Om.GridCell"), RowStyle = S("Om.GridRow"),
        HorizontalScrollBarVisibility = ScrollBarVisibility.Auto,
        EnableRowVirtualization = true, RowHeight = 24,
        Background = null
      };
      // A resource reference is used so the foreground follows later changes to the TextBrush
      // resource.
      grid.SetResourceReference(Control.ForegroundProperty, "TextBrush");
      return grid;
    }

    DataGridTextColumn TextColumn(string header, string path, double width, string format = null, bool right = false, bool result = false)
    {
      var binding = new Binding(path) { Mode = BindingMode.OneWay };
      if (format != null) binding.StringFormat = format;
      var col = new DataGridTextColumn { Header = header, Binding = binding, Width = new DataGridLength(width), IsReadOnly = true };
      // The result style wins when both result and right are set; otherwise right-aligned or
      // unstyled text is used.
      var style = new Style(typeof(TextBlock), result ? S("Om.CellResult") : right ? S("Om.CellRight") : null);
      col.ElementStyle = style;
      if (right)
        col.HeaderStyle = S("Om.HeaderRight");
      return col;
    }

    void CopySummary()
    {
      if (_run == null || _equity == null) return;
      var o = _equity.Summary;
      var b = new StringBuilder();
      // The run is labelled Short only when its setup is known and not long, so a run with no
      // setup is labelled Long.
      b.AppendLine("OddsMaker: " + _run.Name + (_run.Setup != null && !_run.Setup.Long ? " (Short)" : " (Long)"));
      b.AppendLine();
      if (_run.Setup != null)
        b.AppendLine(_run.Setup.Sentence(_run.Name, MarketOpen, MarketClose));
      b.AppendLine();
      b.AppendLine("Trades: " + o.Trades + " (" + o.WinRatePercent.ToString("0.#", CultureInfo.CurrentCulture) + "% winners)");
      b.AppendLine("Profit factor: " + OmQuant.Pf(o.ProfitFactor));
      b.AppendLine("Average win / loss: " + Money(o.AverageWinner, 2, false) + " / " + Money(o.AverageLoser, 2, false));
      // The return percent is left out when it is NaN.
      b.AppendLine("Result after costs: " + Money(o.ProfitAfterCosts, 0, true) + (double.IsNaN(o.ReturnPercent) ? "" : " (" + Signed(o.ReturnPercent, "0.#") + "%)"));
      b.AppendLine("Best / worst trade: " + Money(_equity.Best, 0, true) + " / " + Money(_equity.Worst, 0, true));
      b.AppendLine("Most buying power needed: " + Money(o.MaxBuyingPower, 0, false));
      b.AppendLine();
      // Fixed-share sizing prints a share count, and any other sizing type prints a dollar amount.
      b.AppendLine("Sizing: " + (_s.Sizing.Type == PositionSizingType.Shares ? _s.Sizing.Value + " shares" : "$" + _s.Sizing.Value.ToString("N0", CultureInfo.CurrentCulture)) +
        " a trade, starting equity " + Money(_s.Sizing.StartingEquity, 0, false) + ", commission " + Money(_s.Sizing.CommissionPerTrade, 2, false) +
        " a side, slippage " + Money(_s.Sizing.SlippagePerShare, 3, false) + " a share.");
      // The verdict section is added only in Quant mode and only when a quant result exists.
      if (_s.Mode == OmMode.Quant && _quant != null)
      {
        b.AppendLine();
        b.AppendLine("Quant verdict: " + _quant.Verdict.Word + (_s.Thresholds.IsPlaceholder ? " (placeholder thresholds)" : ""));
        foreach (var r in _quant.Verdict.Reasons)
          b.AppendLine(" - " + r.Text);
      }
      // Any clipboard error is shown in the toast instead of being thrown.
      try
      {
        Clipboard.SetText(b.ToString());
        ShowToast("Summary copied");
      }
      catch (Exception ex)
      {
        ShowToast("Could not copy: " + ex.Message);
      }
    }

    public event Action<OmRangeChoice> RangeRequested;

    /// <summary>
    /// An empty report name defaults to "price", and the interval is cleared. The column is found
    /// first by an exact header match, then by a case-insensitive match on the internal code. If
    /// neither matches, the previous column is kept.
    /// </summary>
    public void ShowOptimization(string report, string column = null)
    {
      if (_breakdown == null) _breakdown = new BreakdownState();
      _breakdown.Report = string.IsNullOrEmpty(report) ? "price" : report;
      _breakdown.Interval = null;
      if (!string.IsNullOrEmpty(column) && _run != null && _run.Loaded != null)
      {
        var added = _run.Loaded.AddedColumns.FirstOrDefault(a => a.Header == column)
          ?? _run.Loaded.AddedColumns.FirstOrDefault(a => string.Equals(a.InternalCode, column, StringComparison.OrdinalIgnoreCase));
        if (added != null) _breakdown.Column = added.Header;
      }
      SelectResultTab("breakdown");
    }

    /// <summary>
    /// Each value starts at the default from OmHeatMiddles and is replaced by the config value when
    /// one is found. If an exception occurs, values read before it keep their config values and the
    /// rest keep their defaults.
    /// </summary>
    static OmHeatMiddles HeatMiddles()
    {
      var m = new OmHeatMiddles();
      try
      {
        var cfg = GuiEnvironment.XmlConfig;
        var placeHolder = CyleNia.XML.XmlHelper.Node(cfg, "ODDSMAKER");
        var phrases = CyleNia.XML.XmlHelper.Node(placeHolder, "PHRASES");
        m.ProfitFactor = CyleNia.XML.XmlHelper.Property(CyleNia.XML.XmlHelper.Node(phrases, "METRIC_PROFITFACTOR_MIDDLE"), "VALUE", m.ProfitFactor);
        m.WinRate = CyleNia.XML.XmlHelper.Property(CyleNia.XML.XmlHelper.Node(phrases, "METRIC_WINRATE_MIDDLE"), "VALUE", m.WinRate);
        m.Gain = CyleNia.XML.XmlHelper.Property(CyleNia.XML.XmlHelper.Node(phrases, "METRIC_GAIN_MIDDLE"), "VALUE", m.Gain);
      }
      catch { }
      return m;
    }

    Brush HeatBrush(OmHeat heat)
    {
      // Returns null, meaning no fill, for no heat or a strength of 0.001 or less. It also returns
      // null when the brush resource is missing.
      if (heat.Kind == OmHeatKind.None || heat.Strength <= 0.001)
        return null;
      // Good heat uses the gain colour and bad heat the loss colour; any other kind uses the
      // accent colour.
      string key = heat.Kind == OmHeatKind.Good ? "GainBrush" : heat.Kind == OmHeatKind.Bad ? "LossBrush" : "AccentBrush";
      var b = TryFindResource(key) as SolidColorBrush;
      if (b == null) return null;
      // Opacity runs from 0.12 upward in proportion to strength: a strength of 1 gives 255 × 0.62
      // = 158.1, which rounds to 158, and 0.5 gives 94.35, which rounds to 94.
      byte alpha = (byte)Math.Round(255 * (0.12 + 0.5 * heat.Strength));
      var fill = new SolidColorBrush(Color.FromArgb(alpha, b.Color.R, b.Color.G, b.Color.B));
      // Freezing makes the brush unmodifiable, so it can be shared and used from any thread.
      fill.Freeze();
      return fill;
    }
  }
}
