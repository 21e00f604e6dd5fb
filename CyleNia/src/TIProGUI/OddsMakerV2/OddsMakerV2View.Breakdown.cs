/*
 * Builds the breakdown tab, which splits the loaded run's trades into groups by entry price, time
 * of day, symbol or one added filter column. It then shows each group's performance as a
 * heat-tinted table beside or above a bar chart. Every control writes its choice into the shared
 * BreakdownState held in _breakdown and then calls BuildResultBody, so each build reads that state
 * afresh. Selecting a row with a range lets the user hand it to ApplyRangeChoice through the
 * button, the More popup, a right-click or a double-click. Two small helpers at the end turn the
 * scanner state into settings and into a key.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using CyleNia.ZenbeLio;

namespace CyleNia.TIProGUI.OddsMakerV2
{
    public partial class OddsMakerV2View
    {
        #region Breakdown

        /// <summary>
        /// Returns the whole tab. The "all" report is handed to BuildAllFiltersTab, and an empty
        /// "column" report gets an explanation card. Every other report falls through to the
        /// controls, table and chart.
        /// </summary>
        private UIElement BuildBreakdownTab()
        {
            // The state is reused across builds so the chosen report, interval, metric and
            // thresholds survive each rebuild. It is created and stored only on the first call.
            var st = _breakdown ?? new BreakdownState();
            _breakdown = st;
            var added = _run.Loaded.Trades;
            // The sort is by description, ignoring case, with the header breaking ties. This gives
            // the picker a stable order, and the ‹ and › buttons step through this same list by
            // index.
            var addedColumns = _run.Loaded.AddedColumns
                .OrderBy(c => c.Description, StringComparer.CurrentCultureIgnoreCase)
                .ThenBy(c => c.Header, StringComparer.Ordinal)
                .ToList();
            // A chosen column that is no longer among this run's columns falls back to the first
            // one. With no columns it falls back to "", and that case is caught further down,
            // where the no-columns card is shown.
            if (st.Report == "column" && !addedColumns.Any(c => c.Header == st.Column))
                st.Column = addedColumns.Count > 0 ? addedColumns[0].Header : "";
            // A missing setup counts as a dollar run, so gains are shown in dollars.
            bool percentRun = _run.Setup != null && _run.Setup.Percent;
            /* The report, the controls and the result. The report menu, the interval and the
             * top N and having-at-least boxes and the metric buttons, then the table and a chart
             * of the reported numbers. The report is rebuilt when it changes. */
            var panel = new StackPanel();
            var pill = S("Mc.Pill");
            var reports = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 0, 0, 10) };
            // Adds one report pill. Because all the pills share a group name, checking one
            // unchecks the rest.
            Action<string, string> tip = (key, text) =>
            {
                var reportButton = new RadioButton
                {
                    Style = pill,
                    Content = text,
                    GroupName = "OmReport",
                    Focusable = false,
                    IsChecked = st.Report == key,
                    Margin = new Thickness(0, 0, 4, 0),
                };
                // Clearing Interval makes the new report pick its own automatic width. Otherwise a
                // dollar width from the price report would be reused as minutes in the time
                // report.
                reportButton.Checked += (s, e) => { st.Report = key; st.Interval = null; BuildResultBody(); };
                reports.Children.Add(reportButton);
            };
            tip("price", "Price");
            tip("time", "Time of Day");
            tip("symbol", "Symbol");
            tip("column", "Other Filters");
            tip("all", "All Filters");
            panel.Children.Add(reports);
            // The pills are already in the panel, so the all-filters view keeps the same report
            // menu on top.
            if (st.Report == "all")
                return BuildAllFiltersTab(panel, st, addedColumns);
            if (st.Report == "column" && addedColumns.Count == 0)
            {
                panel.Children.Add(NoFilterColumnsCard());
                return panel;
            }
            // Stays 0 for the symbol report, which shows a top-N box instead of an interval.
            double interval = 0;
            string groupColumn = "Group", groupName = null;
            List<PerformanceResult> rows;
            if (st.Report == "price")
            {
                // A null Interval means automatic: AutoInterval picks a width from PriceIntervals
                // to suit the entry prices. A typed value overrides it.
                double span = st.Interval ?? OmBreakdown.AutoInterval(added.Select(t => t.EntryPrice).ToList(), OmBreakdown.PriceIntervals);
                interval = span;
                rows = OmBreakdown.ByPrice(added, span, st.HavingAtLeast, "$");
                groupColumn = "Price";
                groupName = "Price";
            }
            else if (st.Report == "time")
            {
                // Times are measured in minutes, which is why the interval label reads "Interval
                // (minutes)" for this report.
                double span = st.Interval ?? OmBreakdown.AutoInterval(added.Select(t => t.EntryMinutes).ToList(), OmBreakdown.MinuteIntervals);
                interval = span;
                rows = OmBreakdown.ByTimeOfDay(added, span, st.HavingAtLeast, null, "h:mm");
                groupColumn = "Entry time";
            }
            else if (st.Report == "column")
            {
                // Trades with no value in this column are left out when choosing the automatic
                // width, but ByColumn still receives every trade.
                var columnValues = added.Select(t => t.Value(st.Column)).Where(v => v.HasValue).Select(v => v.Value).ToList();
                double span = st.Interval ?? OmBreakdown.AutoInterval(columnValues, OmBreakdown.PriceIntervals);
                rows = OmBreakdown.ByColumn(added, st.Column, span, st.HavingAtLeast);
                interval = span;
                var column = addedColumns.FirstOrDefault(c => c.Header == st.Column);
                groupName = column == null ? st.Column : column.Description;
                // Any trailing unit in parentheses is cut from the table header. For example,
                // "Volume (shares)" becomes "Volume". Requiring unitAt > 0 keeps the whole text
                // when it starts with " (". groupName keeps the full description for RangeOf.
                int unitAt = groupName.IndexOf(" (", StringComparison.Ordinal);
                groupColumn = unitAt > 0 ? groupName.Substring(0, unitAt) : groupName;
            }
            else
            {
                // Top caps how many symbols are listed, and HavingAtLeast drops symbols with fewer
                // trades.
                rows = OmBreakdown.BySymbol(added, st.Top, st.HavingAtLeast, percentRun);
                groupColumn = "Symbol";
            }
            var chooser = new WrapPanel { Margin = new Thickness(0, 0, 0, 10) };
            if (st.Report == "column")
            {
                // Choosing a filter in the picker stores its header and rebuilds the tab.
                var pickerControl = new OmFilterPicker(this)
                {
                    MinWidth = 300,
                    Margin = new Thickness(0, 0, 4, 6),
                    VerticalAlignment = VerticalAlignment.Center,
                };
                AutomationProperties.SetAutomationId(pickerControl, "OptimizeFilter");
                pickerControl.SetFilters(addedColumns.Select(c => c.ToFilterChoice()).ToList());
                pickerControl.SetSelected(st.Column);
                pickerControl.Chosen += text => { st.Column = text; BuildResultBody(); };
                chooser.Children.Add(pickerControl);
                // The line above guarantees st.Column is in the list here, so at is its position.
                // Previous is enabled only when at > 0 and next only before the last entry. The
                // lambdas capture this build's at, which stays correct because every step rebuilds
                // the tab.
                int at = addedColumns.FindIndex(c => c.Header == st.Column);
                chooser.Children.Add(StepButton("‹", "The filter before this one", at > 0, "OptimizePrevious", () => { st.Column = addedColumns[at - 1].Header; BuildResultBody(); }));
                chooser.Children.Add(StepButton("›", "The filter after this one", at >= 0 && at < addedColumns.Count - 1, "OptimizeNext", () => { st.Column = addedColumns[at + 1].Header; BuildResultBody(); }));
                // The position is one-based: the third of twelve filters reads "3 of 12".
                var count = SizingLabel((at + 1).ToString("N0", CultureInfo.CurrentCulture) + " of " + addedColumns.Count.ToString("N0", CultureInfo.CurrentCulture));
                count.Margin = new Thickness(6, 0, 16, 6);
                chooser.Children.Add(count);
            }
            if (st.Report != "symbol")
            {
                chooser.Children.Add(Spaced(SizingLabel(st.Report == "time" ? "Interval (minutes)" : "Interval")));
                // The box commits only on Enter or on leaving it with a changed value; see
                // KnobBox.
                chooser.Children.Add(KnobBox(interval, v => st.Interval = v));
            }
            else
            {
                chooser.Children.Add(Spaced(SizingLabel("Show the top")));
                // The typed value is rounded to a whole count. Math.Round rounds halves to even,
                // so 7.6 gives 8 and 2.5 gives 2.
                chooser.Children.Add(KnobBox(st.Top, v => st.Top = (int)Math.Round(v)));
            }
            chooser.Children.Add(Spaced(SizingLabel("Having at least")));
            chooser.Children.Add(KnobBox(st.HavingAtLeast, v => st.HavingAtLeast = (int)Math.Round(v)));
            chooser.Children.Add(Spaced(SizingLabel("trades")));
            // metrics and metricNames are parallel arrays: index i of one names index i of the
            // other. The chart title looks up st.Metric's name by its position in metrics.
            var metrics = new[] { PerformanceMetric.PF, PerformanceMetric.WinPercent, PerformanceMetric.AvgGain, PerformanceMetric.TotalGain, PerformanceMetric.NumTrades };
            var metricNames = new[] { "Profit factor", "Winners %", "Average gain", "Total gain", "Trades" };
            var chartLabel = SizingLabel("Chart");
            chartLabel.Margin = new Thickness(16, 0, 6, 6);
            chooser.Children.Add(chartLabel);
            for (int i = 0; i < metrics.Length; i++)
            {
                var metric = metrics[i];
                var button = new RadioButton
                {
                    Style = S("Mc.PillSmall"),
                    Content = metricNames[i],
                    GroupName = "OmMetric",
                    Focusable = false,
                    IsChecked = st.Metric == metric,
                    Margin = new Thickness(0, 0, 4, 6),
                    VerticalAlignment = VerticalAlignment.Center,
                };
                // Changing the metric rebuilds the tab so the chart shows the new values.
                button.Checked += (s, e) => { st.Metric = metric; BuildResultBody(); };
                chooser.Children.Add(button);
            }
            panel.Children.Add(chooser);
            // Returning here also keeps the Min and Max calls below from running on empty arrays.
            if (rows.Count == 0)
            {
                panel.Children.Add(Muted("Nothing to show with those choices: no group has that many trades.", 13));
                return panel;
            }
            var middles = HeatMiddles();
            // A missing profit factor counts as 0 for shading, while the table still shows it as
            // "—".
            var pfs = rows.Select(r => r.ProfitFactor.GetValueOrDefault()).ToArray();
            var wins = rows.Select(r => r.WinRate).ToArray();
            // MetricValue with percentRun gives percent or dollar gains, matching the "Avg %" or
            // "Avg $" header chosen below.
            var gains = rows.Select(r => OmBreakdown.MetricValue(r, PerformanceMetric.AvgGain, percentRun)).ToArray();
            var totals = rows.Select(r => OmBreakdown.MetricValue(r, PerformanceMetric.TotalGain, percentRun)).ToArray();
            var trades = rows.Select(r => (double)r.NumTrades).ToArray();
            var shares = rows.Select(r => r.PercentOfTotal).ToArray();
            /* Each column's heat is judged against its own range, so a dollar gain and a
             * number of trades do not have to share a scale. */
            Func<double[], double[]> extent = v => new[] { v.Min(), v.Max() };
            // Each extent is a two-element array holding the column's minimum and maximum.
            var pfExtent = extent(pfs); var winExtent = extent(wins); var gainExtent = extent(gains);
            var totalExtent = extent(totals); var tradeExtent = extent(trades); var shareExtent = extent(shares);
            var list = new List<OmReportRow>();
            for (int i = 0; i < rows.Count; i++)
            {
                var r = rows[i];
                // Trades and Share are shaded from 0 up to the column maximum rather than from its
                // minimum. With 10 and 40 trades, the 10 is shaded as a quarter of the top, not as
                // the bottom. groupName is null for the time and symbol reports when RangeOf is
                // called.
                list.Add(new OmReportRow
                {
                    Number = r.GroupNumber, Group = r.Main, Trades = r.NumTrades,
                    WinRate = r.WinRate, ProfitFactor = TablePf(r), AverageGain = gains[i], TotalGain = totals[i],
                    Share = r.PercentOfTotal,
                    PfHeat = HeatBrush(OmOptimize.Heat(PerformanceMetric.PF, pfs[i], pfExtent[0], pfExtent[1], middles)),
                    WinHeat = HeatBrush(OmOptimize.Heat(PerformanceMetric.WinPercent, wins[i], winExtent[0], winExtent[1], middles)),
                    AverageHeat = HeatBrush(OmOptimize.Heat(PerformanceMetric.AvgGain, gains[i], gainExtent[0], gainExtent[1], middles)),
                    TotalHeat = HeatBrush(OmOptimize.Heat(PerformanceMetric.TotalGain, totals[i], totalExtent[0], totalExtent[1], middles)),
                    TradesHeat = HeatBrush(OmOptimize.Heat(PerformanceMetric.NumTrades, trades[i], 0, tradeExtent[1], middles)),
                    ShareHeat = HeatBrush(OmOptimize.Heat(PerformanceMetric.PercentOfTotal, shares[i], 0, shareExtent[1], middles)),
                    Range = OmOptimize.RangeOf(r, groupName),
                });
            }
            // When no row has a range, the button bar is left out and the table offers nothing to
            // apply.
            bool canRange = list.Any(r => r.Range != null);
            var selectedText = Muted("", 12);
            selectedText.Margin = new Thickness(12, 0, 0, 0);
            // Both buttons start disabled and are enabled by the selection handler once a row with
            // a range is picked.
            var useRange = new Button
            {
                Content = "Use this range…", Style = S("Mc.PrimaryButton"),
                Padding = new Thickness(14, 6, 14, 6), Focusable = false, IsEnabled = false,
            };
            AutomationProperties.SetAutomationId(useRange, "OptimizeUseRange");
            var more = new Button
            {
                Content = "More ▾", Style = S("Mc.Button"),
                Padding = new Thickness(10, 6, 10, 6), Margin = new Thickness(6, 0, 0, 0), Focusable = false, IsEnabled = false,
            };
            AutomationProperties.SetAutomationId(more, "OptimizeMore");
            // StaysOpen false closes the popup when the user clicks elsewhere. It is added to the
            // panel so it lives in the tab's tree.
            var menu = new Popup { StaysOpen = false, AllowsTransparency = true, Placement = PlacementMode.Bottom };
            panel.Children.Add(menu);
            // 440 is the stacked-layout cap. arrange replaces it when the layout goes side by
            // side.
            var grid = NewGrid(list);
            grid.MaxHeight = 440;
            AutomationProperties.SetAutomationId(grid, "OptimizeTable");
            grid.Columns.Add(TextColumn("No.", "Number", 36, "N0", center: true));
            // The star width lets the group column take whatever width the fixed columns leave,
            // but never less than 100.
            var nameColumn = TextColumn(groupColumn, "Group", 140); nameColumn.Width = new DataGridLength(1, DataGridLengthUnitType.Star); nameColumn.MinWidth = 100;
            grid.Columns.Add(nameColumn);
            grid.Columns.Add(HeatColumn("PF", "ProfitFactor", "PfHeat", 54, null));
            grid.Columns.Add(HeatColumn("Win %", "WinRate", "WinHeat", 58, "0.#"));
            // The format always shows a sign: 1234.5 shows as +1,234.50, -12 as -12.00 and 0 as
            // 0.00.
            grid.Columns.Add(HeatColumn(percentRun ? "Avg %" : "Avg $", "AverageGain", "AverageHeat", 74, "+#,##0.00;-#,##0.00;0.00"));
            grid.Columns.Add(HeatColumn(percentRun ? "Total %" : "Total $", "TotalGain", "TotalHeat", 84, "+#,##0.00;-#,##0.00;0.00"));
            grid.Columns.Add(HeatColumn("Trades", "Trades", "TradesHeat", 58, "N0"));
            grid.Columns.Add(HeatColumn("% Total", "Share", "ShareHeat", 62, "0.#"));
            var tableCard = new Border { Style = S("Om.Card"), Padding = new Thickness(0), Child = grid, ClipToBounds = true, VerticalAlignment = VerticalAlignment.Top };
            // For profit factor the bars start from 1, the break-even point, drawn with the loss
            // brush. Every other metric starts from 0.
            bool isPf = st.Metric == PerformanceMetric.PF;
            var values = rows.Select(r => OmBreakdown.MetricValue(r, st.Metric, percentRun)).ToArray();
            // Adds "%" to the hover text only for gain metrics in a percent run. Win rate, trades
            // and profit factor carry no unit here.
            string unitText = percentRun && (st.Metric == PerformanceMetric.AvgGain || st.Metric == PerformanceMetric.TotalGain) ? "%" : "";
            var metricName = metricNames[Array.IndexOf(metrics, st.Metric)];
            string valueFormat = st.Metric == PerformanceMetric.NumTrades ? "N0" : "N2";
            // Describe builds the hover text. For example, a group AAPL with a value of 1.45 and
            // 32 trades reads "AAPL   1.45   32 trades".
            var chart = new OmChart
            {
                Kind = OmChartKind.Bars, Height = 380, Baseline = isPf ? 1d : 0d,
                BaselineBrushKey = isPf ? "LossBrush" : null,
                ValueFormat = valueFormat,
                Title = metricName + " by " + groupColumn.ToLowerInvariant(),
                Series = new List<OmSeries> { new OmSeries { Name = metricName, Values = values } },
                Labels = rows.Select(r => r.Main).ToList(),
                Describe = i => rows[i].Main + "   " + values[i].ToString(valueFormat, CultureInfo.CurrentCulture) + unitText
                    + "   " + rows[i].NumTrades.ToString("N0", CultureInfo.CurrentCulture) + " trades",
            };
            var chartCard = ChartCard(chart);
            chartCard.Margin = new Thickness(0);
            chartCard.VerticalAlignment = VerticalAlignment.Top;
            // Reads the selection when called, not when this line runs, so the handlers below
            // always see the current row.
            Func<OmReportRow> current = () => grid.SelectedItem as OmReportRow;
            // Toggles the popup: a call while it is open only closes it. Otherwise the menu is
            // rebuilt for the selected row, with one line for each OmRangeUse value, or a single
            // notice when the row has no range.
            Action<UIElement, PlacementMode> openMenu = (target, placement) =>
            {
                if (menu.IsOpen) { menu.IsOpen = false; return; }
                var row = current();
                var menuPanel = new StackPanel();
                if (!canRange || row?.Range == null)
                    menuPanel.Children.Add(MenuLine("No range is available here.", null));
                else
                {
                    menuPanel.Children.Add(new TextBlock
                    {
                        Text = "Use " + row.Group + "?", FontSize = 12, FontWeight = FontWeights.SemiBold,
                        Margin = new Thickness(6, 0, 6, 4),
                    });
                    foreach (OmRangeUse choice in Enum.GetValues(typeof(OmRangeUse)))
                    {
                        var c = choice;
                        menuPanel.Children.Add(MenuLine("  " + OmOptimize.Phrase(c), () =>
                        {
                            // The popup is closed before the choice is applied, so it is not left
                            // open over whatever ApplyRangeChoice does next.
                            menu.IsOpen = false;
                            ApplyRangeChoice(row, c);
                        }));
                    }
                }
                menu.Child = Card(menuPanel, new Thickness(6));
                menu.PlacementTarget = target;
                menu.Placement = placement;
                menu.IsOpen = true;
            };
            // Quietly ignores a missing selection or a row without a range.
            Action<OmRangeUse> request = c =>
            {
                var row = current();
                if (row?.Range == null) return;
                ApplyRangeChoice(row, c);
            };
            grid.SelectionChanged += (s, e) =>
            {
                var picked = grid.SelectedItem as OmReportRow;
                // Both buttons depend on the same test: a selected row that carries a range.
                useRange.IsEnabled = more.IsEnabled = picked?.Range != null;
                selectedText.Text = picked?.Range == null ? "" : "Row " + picked.Number + ":  " + picked.Group;
                selectedText.Foreground = (Brush)FindResource("MidText");
            };
            // Chart categories and table rows both come from rows in the same order, so a bar's
            // index is also its row's index. The bounds check ignores any index outside the list.
            chart.CategoryClicked += i => { if (i >= 0 && i < list.Count) { grid.SelectedItem = list[i]; grid.ScrollIntoView(list[i]); } };
            useRange.Click += (s, e) => request(OmRangeUse.Between);
            more.Click += (s, e) => openMenu(more, PlacementMode.Bottom);
            // The first right-click selects the row under the pointer; a right-click on empty
            // space sets the selection to null. A right-click on a row that is already selected
            // and has a range applies Between directly. Marking the event handled there stops the
            // grid from processing that click any further.
            grid.PreviewMouseRightButtonDown += (s, e) =>
            {
                var row = Ancestor<DataGridRow>(e.OriginalSource as DependencyObject);
                var item = row?.Item as OmReportRow;
                if (row != null && item?.Range != null && row.IsSelected)
                {
                    grid.Focus();
                    e.Handled = true;
                    request(OmRangeUse.Between);
                }
                else
                    grid.SelectedItem = item;
            };
            grid.MouseDoubleClick += (s, e) =>
            {
                var row = Ancestor<DataGridRow>(e.OriginalSource as DependencyObject);
                // request does the range check, so double-clicking a row without one does nothing.
                if (row?.Item is OmReportRow) request(OmRangeUse.Between);
            };
            // Until a row is picked, the space beside the buttons holds this hint.
            selectedText.Text = canRange ? "Click a row to use its range in the strategy." : "";
            /* "Filter by this" in a filter's own report highlights the answer it chose. */
            if (st.SelectFrom.HasValue)
            {
                // The value is cleared once it is read, so later rebuilds of the same report do
                // not select it again. A row matches when its range minimum is within 1e-5 of the
                // value. Selection waits for Loaded so the grid can scroll to the row once it is
                // laid out.
                double from = st.SelectFrom.Value;
                st.SelectFrom = null;
                int at = list.FindIndex(r => r.Range != null && Math.Abs(r.Range.Min.GetValueOrDefault() - from) < 1e-5);
                if (at >= 0)
                    grid.Loaded += (s, e) =>
                    {
                        grid.SelectedItem = list[at];
                        grid.ScrollIntoView(list[at]);
                    };
            }
            if (canRange)
            {
                var bar = new DockPanel { Margin = new Thickness(0, 0, 0, 10), LastChildFill = true };
                var buttons = new StackPanel { Orientation = Orientation.Horizontal };
                buttons.Children.Add(useRange);
                buttons.Children.Add(more);
                DockPanel.SetDock(buttons, Dock.Left);
                bar.Children.Add(buttons);
                bar.Children.Add(selectedText);
                panel.Children.Add(bar);
            }
            else if (st.Report == "time")
            {
                // Shown only for the time report when no row has a range, to point the user to
                // where the time of day can be set.
                panel.Children.Add(Muted("A time of day is not one of the strategy's filters. To trade only part of the day, set the entry time on the Entry tab of the setup.", 11));
                ((FrameworkElement)panel.Children[panel.Children.Count - 1]).Margin = new Thickness(0, 0, 0, 10);
            }
            // The table and chart share one grid, which arrange lays out as two columns or two
            // rows.
            var body = new Grid();
            body.Children.Add(tableCard);
            body.Children.Add(chartCard);
            // Null forces the first arrange call to lay things out. After that, a call only does
            // work when the layout flips.
            bool? sideBySide = null;
            Action<double> arrange = width =>
            {
                // Above 980 the cards sit side by side in a 1.2 to 1 ratio. The chart is at least
                // 360 tall and grows 24 per row plus 40, so 20 rows give 520. The table is capped
                // at the same height so the two line up.
                bool wide = width > 980;
                if (wide != sideBySide)
                {
                    sideBySide = wide;
                    tableCard.VerticalAlignment = VerticalAlignment.Stretch;
                    chartCard.VerticalAlignment = VerticalAlignment.Stretch;
                    body.ColumnDefinitions.Clear();
                    body.RowDefinitions.Clear();
                    if (wide)
                    {
                        tableCard.SetValue(Grid.ColumnProperty, 0);
                        tableCard.SetValue(Grid.RowProperty, 0);
                        chartCard.SetValue(Grid.ColumnProperty, 1);
                        chartCard.SetValue(Grid.RowProperty, 0);
                        chartCard.Margin = new Thickness(16, 0, 0, 0);
                        body.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1.2, GridUnitType.Star) });
                        body.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
                        chart.Height = Math.Max(360, grid.Items.Count * 24 + 40);
                        grid.MaxHeight = chart.Height;
                    }
                    else
                    {
                        tableCard.SetValue(Grid.ColumnProperty, 0);
                        tableCard.SetValue(Grid.RowProperty, 0);
                        chartCard.SetValue(Grid.ColumnProperty, 0);
                        chartCard.SetValue(Grid.RowProperty, 1);
                        chartCard.Margin = new Thickness(0, 16, 0, 0);
                        body.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });
                        body.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
                        // Stacked, the chart follows the width less 32, kept between 320 and 520.
                        // A width of 900 gives 520, 400 gives 368 and 300 gives 320.
                        double chartHeight = Math.Max(320, Math.Min(520, width - 32));
                        chart.Height = chartHeight;
                        grid.MaxHeight = 440;
                    }
                }
            };
            // Starts stacked, since 900 is under the threshold, until the first size change
            // reports the real width.
            arrange(900);
            body.SizeChanged += (s, e) =>
            {
                // Only width changes can flip the layout or the stacked chart's height.
                if (e.WidthChanged)
                    arrange(e.NewSize.Width);
            };
            panel.Children.Add(body);
            panel.Children.Add(Muted("Tinted cells stand out among their column: green and red either side of the middle (profit factor 1, win rate 50, gain 0), blue for the most trades. Right-click a row, or double-click it, to use its range.", 11));
            ((FrameworkElement)panel.Children[panel.Children.Count - 1]).Margin = new Thickness(0, 12, 0, 0);
            return panel;
        }
        /// <summary>
        /// Explains that the loaded results carry no filter columns. It offers a button that
        /// switches the setup to all columns for the next test.
        /// </summary>
        private UIElement NoFilterColumnsCard()
        {
            var panel = new StackPanel();
            panel.Children.Add(new TextBlock
            {
                Text = "These results do not carry the filters' values",
                FontSize = 14, FontWeight = FontWeights.SemiBold,
                Margin = new Thickness(0, 0, 0, 6),
            });
            panel.Children.Add(Muted("A test returns one column for each filter the strategy uses. To look at how every filter affects the results, run the test with all of the columns (Advanced tab, “Columns in the results file”). It takes a little longer and the file is larger.", 12));
            var all = new Button
            {
                Content = "Use all of the columns for the next test", Style = S("Mc.Button"),
                Padding = new Thickness(14, 7, 14, 7), Margin = new Thickness(0, 12, 0, 0),
                HorizontalAlignment = HorizontalAlignment.Left, Focusable = false,
            };
            AutomationProperties.SetAutomationId(all, "OptimizeAllColumns");
            // Only the setup is changed: the loaded results stay as they are until a new test is
            // run.
            all.Click += (s, e) => { _s.Setup.Columns = OddsMakerColumnConfiguration.All; SetupChanged(); ShowToast("The next test will carry all of the columns."); };
            panel.Children.Add(all);
            return Card(panel, null);
        }

        /// <summary>
        /// Walks up from the given element, including the element itself, and returns the first one
        /// of type T, or null if none is found. Visual and 3D parents come from the visual tree;
        /// anything else, such as text content inside a cell, uses the logical tree.
        /// </summary>
        private static T Ancestor<T>(DependencyObject from) where T : DependencyObject
        {
            while (from != null)
            {
                T match = from as T;
                if (match != null) return match;
                from = from is Visual || from is System.Windows.Media.Media3D.Visual3D
                    ? VisualTreeHelper.GetParent(from) : LogicalTreeHelper.GetParent(from);
            }
            return null;
        }

        /// <summary>
        /// Sets the label's spacing and returns that same label, so the call can be nested inside
        /// Children.Add.
        /// </summary>
        private UIElement Spaced(TextBlock label) { label.Margin = new Thickness(0, 0, 6, 6); return label; }

        /// <summary>
        /// Builds a small step button with a tooltip and an automation id. It starts enabled or
        /// disabled according to the value passed in.
        /// </summary>
        private Button StepButton(string glyph, string tip, bool enabled, string id, Action click)
        {
            var button = new Button
            {
                Content = glyph, Style = S("Mc.Button"),
                Padding = new Thickness(10, 4, 10, 4), Margin = new Thickness(0, 0, 4, 6),
                Focusable = false, IsEnabled = enabled, ToolTip = tip, VerticalAlignment = VerticalAlignment.Center,
            };
            AutomationProperties.SetAutomationId(button, id);
            button.Click += (s, e) => click();
            return button;
        }

        /// <summary>
        /// The cell style is based on Om.HeatCell. Its background is bound to the row property
        /// named by heatPath, so each cell takes its own row's tint.
        /// </summary>
        private DataGridTextColumn HeatColumn(string header, string path, string heatPath, double width, string format)
        {
            var col = TextColumn(header, path, width, format, center: true);
            var cell = new Style(typeof(DataGridCell), S("Om.HeatCell"));
            cell.Setters.Add(new Setter(Control.BackgroundProperty, new System.Windows.Data.Binding(heatPath)));
            col.CellStyle = cell;
            return col;
        }

        /// <summary>
        /// A missing profit factor shows as "—" and an infinite one as "∞". Any other value has two
        /// decimals, so 1.456 shows as 1.46.
        /// </summary>
        private static string PfText(PerformanceResult r)
        {
            return !r.ProfitFactor.HasValue ? "—"
                : double.IsPositiveInfinity(r.ProfitFactor.Value) ? "∞"
                : r.ProfitFactor.Value.ToString("0.00", CultureInfo.CurrentCulture);
        }

        /// <summary>
        /// The table shows "Max" instead of "∞" for an infinite profit factor; everything else is
        /// the same as PfText.
        /// </summary>
        private static string TablePf(PerformanceResult r)
        {
            return r.ProfitFactor.HasValue && double.IsPositiveInfinity(r.ProfitFactor.Value) ? "Max" : PfText(r);
        }

        /// <summary>
        /// The box shows the value with up to four decimals, so 0.123456 reads "0.1235". Enter
        /// always commits a parseable number. Leaving the box commits only if the number differs
        /// from the shown value by more than 1e-9, so tabbing through does not rebuild. Text that
        /// does not parse is ignored.
        /// </summary>
        private TextBox KnobBox(double value, Action<double> set)
        {
            var box = new TextBox
            {
                Style = S("Mc.SmallInput"), Width = 70, FontSize = 12, Margin = new Thickness(0, 0, 12, 6),
                Text = value.ToString("0.####", CultureInfo.CurrentCulture), VerticalAlignment = VerticalAlignment.Center,
            };
            Action commit = () => { double typed; if (TryNumber(box.Text, out typed)) { set(typed); BuildResultBody(); } };
            box.KeyDown += (s, e) => { if (e.Key == Key.Return) commit(); };
            box.LostFocus += (s, e) => { double typed; if (TryNumber(box.Text, out typed) && Math.Abs(typed - value) > 1e-9) commit(); };
            return box;
        }
        #endregion

        #region Scanner

        /// <summary>
        /// Raises each threshold to its floor. MinTrades is at least 10, and MinDays and MinSymbols
        /// at least 2. MinSharePercent is turned into a fraction, so 5 becomes 0.05, and a negative
        /// value becomes 0.
        /// </summary>
        private OmScanSettings ScanSettings() => new OmScanSettings
        {
            MinTrades = Math.Max(10, _scanState.MinTrades),
            MinShare = Math.Max(0, _scanState.MinSharePercent) / 100.0,
            MinDays = Math.Max(2, _scanState.MinDays),
            MinSymbols = Math.Max(2, _scanState.MinSymbols),
        };

        /// <summary>
        /// Joins the raw, unclamped values with "|", for example "20|5|3|2". So 5 and 8 trades give
        /// different keys even though both become 10 in ScanSettings.
        /// </summary>
        private string ScanKeyNow() => _scanState.MinTrades + "|" + _scanState.MinSharePercent + "|" + _scanState.MinDays + "|" + _scanState.MinSymbols;

        #endregion
    }
}
