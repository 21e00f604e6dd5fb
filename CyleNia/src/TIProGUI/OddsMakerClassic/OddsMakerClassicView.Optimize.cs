using System;
using CyleNia.TIProGUI.OddsMakerV2;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Media;
using CyleNia.ZenbeLio;

namespace CyleNia.TIProGUI.OddsMakerClassic
{
    public partial class OddsMakerClassicView
    {
        // The Optimize tab's analysis: the report shapes live in OmBreakdown and OmOptimize,
        // and this file is the screen that asks them questions. Everything comes from _run.Loaded.

        // What the tab is showing: a report, plus its knobs. Kept across rebuilds so
        // choosing a filter or typing an interval does not undo the other.
        sealed class BreakdownState
        {
            public string Report = "price";   // "price", "time", "symbol", "column" or "all"
            public string Column;             // the filter the column report is over
            public double? Interval;          // null: pick a sensible width for the data
            public int HavingAtLeast = 30; // smallest group worth showing, in trades
            public PerformanceMetric Metric = PerformanceMetric.PF;
            public int Top = 30;              // symbol report only
            public double? SelectFrom;        // the last report's range, selected once on return
        }

        UIElement BuildBreakdownTab()
        {
            // The state outlives each rebuild, so it is created only on the first visit and every
            // later call reuses the same knobs.
            if (_breakdown == null) _breakdown = new BreakdownState();
            var st = _breakdown;
            var trades = _run.Loaded.Trades;
            // Sorted here, once, so the filter picker and the column report agree.
            var added = _run.Loaded.AddedColumns.OrderBy(c => c.Header, StringComparer.CurrentCultureIgnoreCase)
                                                .ThenBy(c => c.Description, StringComparer.Ordinal)
                                                .ToList();

            // A column report whose filter is not among this test's columns falls back to the
            // first filter in sorted order, or to an empty header when the test recorded none. The
            // empty case returns early below with the explanation card.
            if (st.Report == "column" && !added.Any(c => c.Header == st.Column))
                st.Column = added.Count > 0 ? added[0].Header : "";

            var percentRun = _run.Setup != null && _run.Setup.Percent;
            var panel = new StackPanel();

            var pill = S("Mc.Pill");
            var reports = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 0, 0, 10) };
            Action<string, string> addReport = (key, label) =>
            {
                var b = new RadioButton
                {
                    Style = pill,
                    Content = label,
                    GroupName = "OmReport",
                    Focusable = false,
                    IsChecked = st.Report == key
                };
                b.Checked += (s, e) =>
                {
                    // Choosing the pill that is already on rebuilds nothing, so the tab is only
                    // redrawn when the report actually changes.
                    if (st.Report == key) return;
                    st.Report = key;
                    st.Interval = null;       // each report has its own kind of width
                    BuildResultBody();
                };
                reports.Children.Add(b);
            };
            addReport("price", "Price");
            addReport("time", "Time of Day");
            addReport("symbol", "Symbol");
            addReport("column", "Other Filters");
            addReport("all", "All Filters");
            panel.Children.Add(reports);

            // The All Filters report: every filter the test recorded, laid out against one another.
            if (st.Report == "all") return BuildAllFiltersTab(panel, st, added);

            // Without filter columns in the results there is nothing to bucket: a card
            // explains why instead of a chart whose values are blank.
            if (st.Report == "column" && added.Count == 0)
            {
                panel.Children.Add(NoFilterColumnsCard());
                return panel;
            }

            double interval = 0;
            string groupHeader = "Group", choiceHeader = null;
            List<PerformanceResult> rows;
            if (st.Report == "price")
            {
                // With no typed interval, a width is picked from the price list. The chosen value
                // is also what the interval box shows, so the user edits from it rather than from
                // blank.
                var chosen = st.Interval ?? OmBreakdown.AutoInterval(trades.Select(t => t.EntryPrice).ToList(), OmBreakdown.PriceIntervals);
                interval = chosen;
                rows = OmBreakdown.ByPrice(trades, chosen, st.HavingAtLeast, "$");
                groupHeader = "Price"; choiceHeader = "Price";
            }
            else if (st.Report == "time")
            {
                var chosen = st.Interval ?? OmBreakdown.AutoInterval(trades.Select(t => t.EntryMinutes).ToList(), OmBreakdown.MinuteIntervals);
                interval = chosen;
                rows = OmBreakdown.ByTimeOfDay(trades, chosen, st.HavingAtLeast, null, "h:mm");
                groupHeader = "Entry time";
            }
            else if (st.Report == "column")
            {
                // Trades without a value for this filter are left out when picking the width, so
                // they cannot pull the automatic interval towards zero.
                var columnValues = trades.Select(t => ColumnValue(t, st.Column)).Where(v => v.HasValue).Select(v => v.Value).ToList();
                var chosen = st.Interval ?? OmBreakdown.AutoInterval(columnValues, OmBreakdown.PriceIntervals);
                interval = chosen;
                rows = OmBreakdown.ByColumn(trades, st.Column, chosen, st.HavingAtLeast);
                var choice = added.FirstOrDefault(c => c.Header == st.Column);
                choiceHeader = choice == null ? st.Column : choice.Description;
                // A description such as "Volume (shares)" gives the group column the header
                // "Volume". Requiring paren > 0 keeps a description that starts with " (" from
                // being cut to nothing.
                var paren = choiceHeader.IndexOf(" (", StringComparison.Ordinal);
                groupHeader = paren > 0 ? choiceHeader.Substring(0, paren) : choiceHeader;
            }
            else // symbol
            {
                // The symbol report has no interval. Its width knob is the top count instead, and
                // percentRun decides how the gains are added up.
                rows = OmBreakdown.BySymbol(trades, st.Top, st.HavingAtLeast, percentRun);
                groupHeader = "Symbol";
            }

            var toolbar = new WrapPanel { Margin = new Thickness(0, 0, 0, 10) };
            if (st.Report == "column")
            {
                var popup = new OmFilterPicker(this)
                {
                    MinWidth = 300,
                    Margin = new Thickness(0, 0, 4, 6),
                    VerticalAlignment = VerticalAlignment.Center
                };
                AutomationProperties.SetAutomationId(popup, "OptimizeFilter");
                popup.SetFilters(added.Select(c => c.ToFilterChoice()).ToList());
                popup.SetSelected(st.Column);
                popup.Chosen += header =>
                {
                    st.Column = header;
                    st.Interval = null;       // the next filter has its own range
                    BuildResultBody();
                };
                toolbar.Children.Add(popup);

                // The arrows step through the filters one at a time.
                int at = added.FindIndex(c => c.Header == st.Column);
                toolbar.Children.Add(StepButton("‹", "The filter before this one", at > 0, "OptimizePrevious",
                    () => { st.Column = added[at - 1].Header; st.Interval = null; BuildResultBody(); }));
                toolbar.Children.Add(StepButton("›", "The filter after this one", at >= 0 && at < added.Count - 1, "OptimizeNext",
                    () => { st.Column = added[at + 1].Header; st.Interval = null; BuildResultBody(); }));
                // The position is shown one-based: the first filter reads "1 of 12".
                var position = SizingLabel((at + 1).ToString("N0", CultureInfo.CurrentCulture) + " of " + added.Count.ToString("N0", CultureInfo.CurrentCulture));
                position.Margin = new Thickness(6, 0, 16, 6);
                toolbar.Children.Add(position);
            }

            if (st.Report != "symbol")
            {
                toolbar.Children.Add(Spaced(SizingLabel(st.Report == "time" ? "Interval (minutes)" : "Interval")));
                toolbar.Children.Add(KnobBox(interval, v => { st.Interval = v; BuildResultBody(); }));
            }
            else
            {
                toolbar.Children.Add(Spaced(SizingLabel("Show the top")));
                // At least one symbol is always shown. A typed 0 or a negative number becomes 1,
                // and 7.9 becomes 7.
                toolbar.Children.Add(KnobBox(st.Top, v => { st.Top = (int)Math.Max(1, v); BuildResultBody(); }));
            }
            toolbar.Children.Add(Spaced(SizingLabel("Having at least")));
            // A fractional minimum is cut down to a whole count of trades and never goes below
            // zero: 2.7 becomes 2, and -5 becomes 0.
            toolbar.Children.Add(KnobBox(st.HavingAtLeast, v => { st.HavingAtLeast = Math.Max(0, (int)v); BuildResultBody(); }));
            toolbar.Children.Add(Spaced(SizingLabel("trades")));
            var metrics = new[] { PerformanceMetric.PF, PerformanceMetric.WinPercent, PerformanceMetric.AvgGain, PerformanceMetric.TotalGain, PerformanceMetric.NumTrades };
            var metricNames = new[] { "Profit factor", "Winners %", "Average gain", "Total gain", "Trades" };
            var chartLabel = SizingLabel("Chart");
            chartLabel.Margin = new Thickness(16, 0, 6, 6);
            toolbar.Children.Add(chartLabel);
            for (int i = 0; i < metrics.Length; i++)
            {
                var metric = metrics[i];
                var b = new RadioButton
                {
                    Style = S("Mc.PillSmall"),
                    Content = metricNames[i],
                    GroupName = "OmMetric",
                    Focusable = false,
                    IsChecked = st.Metric == metric,
                    Margin = new Thickness(0, 0, 4, 6),
                    VerticalAlignment = VerticalAlignment.Center
                };
                b.Checked += (s, e) =>
                {
                    if (st.Metric == metric) return;
                    st.Metric = metric;
                    BuildResultBody();
                };
                toolbar.Children.Add(b);
            }
            panel.Children.Add(toolbar);

            // A minimum larger than every group leaves no rows. The knobs stay on screen so the
            // user can lower it again.
            if (rows.Count == 0)
            {
                panel.Children.Add(Muted("Nothing to show with those choices: no group has that many trades.", 13));
                return panel;
            }

            // The performance heats centre on their own middles, while the trade count and
            // the share of the total run from zero up to the largest group.
            var middles = HeatMiddles();

            var pfs = rows.Select(r => OmBreakdown.MetricValue(r, PerformanceMetric.PF, percentRun)).ToArray();
            var winRates = rows.Select(r => r.WinRate).ToArray();
            var averages = rows.Select(r => OmBreakdown.MetricValue(r, PerformanceMetric.AvgGain, percentRun)).ToArray();
            var totals = rows.Select(r => OmBreakdown.MetricValue(r, PerformanceMetric.TotalGain, percentRun)).ToArray();
            // Trade counts and shares are heated from zero up to their largest value, not from
            // their smallest. A group with the fewest trades is then pale only if it is small in
            // absolute terms.
            var tradeCounts = rows.Select(r => (double)r.NumTrades).ToArray();
            var shares = rows.Select(r => OmBreakdown.MetricValue(r, PerformanceMetric.PercentOfTotal, percentRun)).ToArray();
            // The empty case returns (0, 0), so a heat range never asks Min or Max of nothing. A
            // missing profit factor (NaN) is left out of its range, or Min would be NaN for all.
            Func<double[], double[]> range = a => a.Length == 0 ? new double[] { 0, 0 } : new[] { a.Min(), a.Max() };
            var rPf = range(pfs.Where(v => !double.IsNaN(v)).ToArray()); var rWr = range(winRates); var rAv = range(averages);
            var rTo = range(totals); var rTr = range(tradeCounts); var rSh = range(shares);

            var list = new List<OmReportRow>();
            for (int i = 0; i < rows.Count; i++)
            {
                var r = rows[i];
                list.Add(new OmReportRow
                {
                    Number = r.GroupNumber,
                    Group = r.Main,
                    Trades = r.NumTrades,
                    WinRate = r.WinRate,
                    ProfitFactor = TablePf(r),
                    AverageGain = averages[i],
                    TotalGain = totals[i],
                    Share = r.PercentOfTotal,
                    PfHeat = HeatBrush(OmOptimize.Heat(PerformanceMetric.PF, pfs[i], rPf[0], rPf[1], middles)),
                    WinHeat = HeatBrush(OmOptimize.Heat(PerformanceMetric.WinPercent, winRates[i], rWr[0], rWr[1], middles)),
                    AverageHeat = HeatBrush(OmOptimize.Heat(PerformanceMetric.AvgGain, averages[i], rAv[0], rAv[1], middles)),
                    TotalHeat = HeatBrush(OmOptimize.Heat(PerformanceMetric.TotalGain, totals[i], rTo[0], rTo[1], middles)),
                    TradesHeat = HeatBrush(OmOptimize.Heat(PerformanceMetric.NumTrades, tradeCounts[i], 0, rTr[1], middles)),
                    ShareHeat = HeatBrush(OmOptimize.Heat(PerformanceMetric.PercentOfTotal, shares[i], 0, rSh[1], middles)),
                    Range = OmOptimize.RangeOf(r, choiceHeader)
                });
            }
            // The range buttons, the right-click menu and the double-click act only when at least
            // one row yields a range the strategy can use.
            var canRange = list.Any(r => r.Range.CanUse);

            var selectedText = Muted("", 12);
            selectedText.Margin = new Thickness(12, 0, 0, 0);
            var useRange = new Button
            {
                Content = "Use this range…",
                Style = S("Mc.PrimaryButton"),
                Padding = new Thickness(14, 6, 14, 6),
                Focusable = false,
                IsEnabled = false
            };
            AutomationProperties.SetAutomationId(useRange, "OptimizeUseRange");
            // The rarer things tuck away so the row leads with the one everyone needs.
            var more = new Button
            {
                Content = "More ▾",
                Style = S("Mc.Button"),
                Padding = new Thickness(10, 6, 10, 6),
                Margin = new Thickness(6, 0, 0, 0),
                Focusable = false,
                IsEnabled = false
            };
            AutomationProperties.SetAutomationId(more, "OptimizeMore");
            var menu = new Popup { StaysOpen = false, AllowsTransparency = true, Placement = PlacementMode.Bottom };
            panel.Children.Add(menu);

            var grid = NewGrid(list);
            grid.MaxHeight = 440;
            AutomationProperties.SetAutomationId(grid, "OptimizeTable");
            grid.Columns.Add(TextColumn("No.", "Number", 36, "N0", true));
            var groupColumn = TextColumn(groupHeader, "Group", 140);
            groupColumn.Width = new DataGridLength(1, DataGridLengthUnitType.Star);
            groupColumn.MinWidth = 100;
            grid.Columns.Add(groupColumn);
            // The ratio is the first performance number a person reads off a breakdown.
            grid.Columns.Add(HeatColumn("PF", "ProfitFactor", "PfHeat", 54, null));
            grid.Columns.Add(HeatColumn("Win %", "WinRate", "WinHeat", 58, "0.#"));
            grid.Columns.Add(HeatColumn(percentRun ? "Avg %" : "Avg $", "AverageGain", "AverageHeat", 74, "+#,##0.00;-#,##0.00;0.00"));
            grid.Columns.Add(HeatColumn(percentRun ? "Total %" : "Total $", "TotalGain", "TotalHeat", 84, "+#,##0.00;-#,##0.00;0.00"));
            grid.Columns.Add(HeatColumn("Trades", "Trades", "TradesHeat", 58, "N0"));
            grid.Columns.Add(HeatColumn("% Total", "Share", "ShareHeat", 62, "0.#"));
            var tableCard = new Border
            {
                Style = S("Om.Card"),
                Padding = new Thickness(0),
                Child = grid,
                ClipToBounds = true,
                VerticalAlignment = VerticalAlignment.Top
            };

            // Only the profit factor is drawn against 1. Every other metric is drawn against 0.
            var profitable = st.Metric == PerformanceMetric.PF;
            var values = rows.Select(r => OmBreakdown.MetricValue(r, st.Metric, percentRun)).ToArray();
            var unitText = percentRun && (st.Metric == PerformanceMetric.AvgGain || st.Metric == PerformanceMetric.TotalGain) ? "%" : "";
            // st.Metric is only ever set from the metrics array, and its default is PF, which is
            // in it. The name lookup therefore always finds an index.
            var metricName = metricNames[Array.IndexOf(metrics, st.Metric)];
            var chart = new OmChart
            {
                // A bar per group is the shape a breakdown is made of: a bucket has no place
                // between its ends the way a date does on a line.
                Kind = OmChartKind.Bars,
                Height = 380,
                // Profit factor reads against one rather than against zero the way the
                // others do: below it is losing, above it winning.
                Baseline = profitable ? 1 : 0,
                BaselineBrushKey = profitable ? "LossBrush" : null,
                ValueFormat = st.Metric == PerformanceMetric.NumTrades ? "N0" : "N2",
                Title = metricName + " by " + groupHeader.ToLowerInvariant(),
                Series = new List<OmSeries> { new OmSeries { Name = metricName, Values = values } },
                Labels = rows.Select(r => r.Main).ToList(),
                Describe = i => list[i].Group
            };
            var chartCard = ChartCard(chart);
            chartCard.Margin = new Thickness(0);
            chartCard.VerticalAlignment = VerticalAlignment.Top;

            // The variable is declared before request so the lambda can capture it. It is assigned
            // just below, before any button can call request.
            Func<OmReportRow> current = null;
            Action<OmRangePick> request = state =>
            {
                // Here uses the selected row. The other choices combine every row the user has
                // ticked into a single range.
                var picked = state == OmRangePick.Here ? current() : OmOptimize.Combined(list.Where(r => r.Checked).ToList());
                if (picked != null && OmOptimize.Ask(picked, AddWindow) == OmUseResult.Rejected)
                    ShowToast("Those values could not be prepared for a strategy.");
            };
            // With no row selected, the middle row stands in. With 7 rows that is index 3, and
            // with 8 rows it is index 4.
            current = () => list[grid.SelectedIndex >= 0 ? grid.SelectedIndex : rows.Count / 2];

            // https://learn.microsoft.com/en-us/dotnet/desktop/wpf/controls/datagrid.selectionchanged?view=netframeworkdesktop-4.8
            grid.SelectionChanged += (s, e) =>
            {
                // When the selection is emptied, the chart is cleared only if it still shows a
                // highlight, which avoids redrawing it for nothing.
                if (e.AddedItems.Count > 0) DrawSelection((OmReportRow)grid.SelectedItem);
                else if (!ReferenceEquals(chart.SelectionBackground, Brushes.Transparent)) SelectChart(null);
            };

            // The bars and the table are one control each: a click on a bar picks that row in
            // the table, which carries the selection through to the button below.
            chart.CategoryClicked += i => grid.SelectedIndex = i;
            useRange.Click += (s, e) => request(OmRangePick.Here);
            // The menu's content is built fresh each time it opens, and each item closes the popup
            // before acting on its choice.
            Action<UIElement, PlacementMode> openMenu = (over, placement) =>
            {
                menu.Child = OmOptimize.Menu(
                    () => { menu.IsOpen = false; request(OmRangePick.Best); },
                    () => { menu.IsOpen = false; request(OmRangePick.Here); },
                    () => { menu.IsOpen = false; request(OmRangePick.Tightest); });
                menu.PlacementTarget = over;
                menu.Placement = placement;
                menu.IsOpen = true;
            };
            more.Click += (s, e) => openMenu(more, PlacementMode.Bottom);

            // Right-click opens the menu on the row under the pointer as well as selecting
            // it: it is the closest thing to "use this range" that the mouse has.
            grid.PreviewMouseRightButtonDown += (s, e) =>
            {
                // The original source can be a run of text inside a cell, which is not a visual.
                // Ancestor walks through the logical tree to reach the row that holds it.
                var dep = (DependencyObject)e.OriginalSource;
                var row = Ancestor<DataGridRow>(dep);
                // A click outside any row, or in a table with no usable range, falls through to
                // the grid's normal handling.
                if (row == null || !canRange) return;
                grid.SelectedItem = row.Item;
                openMenu(row, PlacementMode.MousePoint);
                // The event is marked handled so the grid's own right-click handling does not run
                // after the menu opens.
                e.Handled = true;
            };
            grid.MouseDoubleClick += (s, e) =>
            {
                if (canRange) request(OmRangePick.Here);
            };

            selectedText.Text = canRange ? "Click a row to use its range in the strategy." : "";
            // A range carried over from the last report is selected once, when the table
            // has loaded.
            if (st.SelectFrom is double from)
            {
                // The carried range is cleared before it is used, so later rebuilds of the same
                // report do not select it again.
                st.SelectFrom = null;
                // Both ends of a range count as inside it. A value on a boundary shared by two
                // rows selects the earlier row.
                var at = list.FindIndex(r => from >= r.Range.From && from <= r.Range.To);
                if (at >= 0)
                    grid.Loaded += (s, e) => grid.SelectedIndex = at;
            }
            // The range buttons, with the hint beside them.
            if (canRange)
            {
                var actions = new DockPanel { Margin = new Thickness(0, 0, 0, 10), LastChildFill = true };
                var split = new StackPanel { Orientation = Orientation.Horizontal };
                split.Children.Add(useRange);
                split.Children.Add(more);
                DockPanel.SetDock(split, Dock.Left);
                actions.Children.Add(split);
                actions.Children.Add(selectedText);
                panel.Children.Add(actions);
            }
            else if (st.Report == "time")
            {
                panel.Children.Add(Muted("A time of day is not one of the strategy's filters. To trade only part of the day, set the entry time on the Entry tab of the setup.", 11));
                // The hint is the last child added, and the gap is set on it in the same way as on
                // the footnote.
                panel.Children[panel.Children.Count - 1].SetValue(MarginProperty, new Thickness(0, 0, 0, 10));
            }

            // Table and chart side by side while there is room for them; narrow, the chart
            // goes underneath.
            var body = new Grid();
            body.Children.Add(tableCard);
            body.Children.Add(chartCard);
            // The layout only changes when the orientation does.
            bool? sideBySide = null;
            Action<double> arrange = width =>
            {
                // At 900 pixels of width and above, the table and the chart sit side by side.
                // Below that, the chart goes under the table.
                var side = width >= 900;
                // SizeChanged fires on every resize. Rebuilding the rows and columns only on a
                // crossing of the threshold keeps the cards from being re-laid-out for nothing.
                if (side == sideBySide) return;
                sideBySide = side;
                if (side)
                {
                    body.ColumnDefinitions.Clear();
                    body.RowDefinitions.Clear();
                    // The table gets two thirds of the width and the chart one third, with
                    // minimums of 360 and 280 pixels.
                    body.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(2, GridUnitType.Star), MinWidth = 360 });
                    body.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star), MinWidth = 280 });
                    chartCard.Margin = new Thickness(12, 0, 0, 0);
                    Grid.SetRow(chartCard, 0); Grid.SetColumn(chartCard, 1);
                    tableCard.Margin = new Thickness(0);
                    Grid.SetRow(tableCard, 0); Grid.SetColumn(tableCard, 0);
                }
                else
                {
                    body.ColumnDefinitions.Clear();
                    body.RowDefinitions.Clear();
                    body.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
                    body.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
                    chartCard.Margin = new Thickness(0, 12, 0, 0);
                    Grid.SetRow(chartCard, 1); Grid.SetColumn(chartCard, 0);
                    tableCard.Margin = new Thickness(0);
                    Grid.SetRow(tableCard, 0); Grid.SetColumn(tableCard, 0);
                }
            };
            // The body starts in the wide layout before its first measure. The first SizeChanged
            // switches it to stacked if it turns out narrow.
            arrange(900);

            body.SizeChanged += (s, e) => arrange(e.NewSize.Width);
            panel.Children.Add(body);
            panel.Children.Add(Muted("Tinted cells stand out among their column: green and red either side of the middle (profit factor 1, win rate 50, gain 0), blue for the most trades. Right-click a row, or double-click it, to use its range.", 11));
            panel.Children[panel.Children.Count - 1].SetValue(MarginProperty, new Thickness(0, 12, 0, 0));
            return panel;
        }

        // The card for the column report when the results carry none of the columns to
        // break them down by, with the way through in it.
        UIElement NoFilterColumnsCard()
        {
            var body = new StackPanel();
            body.Children.Add(new TextBlock { Text = "These results do not carry the filters' values", FontSize = 14, FontWeight = FontWeights.SemiBold, Margin = new Thickness(0, 0, 0, 6) });
            body.Children.Add(Muted("A test returns one column for each filter the strategy uses. To look at how every filter affects the results, run the test with all of the columns (Advanced tab, “Columns in the results file”). It takes a little longer and the file is larger.", 12));
            var run = new Button
            {
                Content = "Use all of the columns for the next test",
                Style = S("Mc.Button"),
                Padding = new Thickness(14, 7, 14, 7),
                Margin = new Thickness(0, 12, 0, 0),
                HorizontalAlignment = HorizontalAlignment.Left,
                Focusable = false
            };
            AutomationProperties.SetAutomationId(run, "OptimizeAllColumns");
            run.Click += (s, e) =>
            {
                // Only the saved setup changes here, so the current results stay as they are until
                // the next test runs.
                _s.Setup.Columns = OddsMakerColumnConfiguration.Good;
                SetupChanged();
                ShowToast("The next test will carry all of the columns.");
            };
            body.Children.Add(run);
            return Card(body);
        }

        // Walks visual parents where the element is a visual and logical parents otherwise,
        // so content that is not a visual still reaches the element that holds it.
        static T Ancestor<T>(DependencyObject from) where T : DependencyObject
        {
            while (from != null)
            {
                if (from is T found) return found;
                // Visual3D is also walked through the visual tree, because LogicalTreeHelper would
                // not find its parent.
                from = from is Visual || from is System.Windows.Media.Media3D.Visual3D ? VisualTreeHelper.GetParent(from) : LogicalTreeHelper.GetParent(from);
            }
            return null;
        }

        // Knobs and their labels sit in wrapping rows, so every label carries its own gap
        // to the right and below.
        UIElement Spaced(TextBlock label)
        {
            label.Margin = new Thickness(0, 0, 6, 6);
            return label;
        }

        Button StepButton(string glyph, string tip, bool enabled, string id, Action click)
        {
            var button = new Button
            {
                Content = glyph,
                Style = S("Mc.Button"),
                Padding = new Thickness(10, 4, 10, 4),
                Margin = new Thickness(0, 0, 4, 6),
                Focusable = false,
                IsEnabled = enabled,
                ToolTip = tip,
                VerticalAlignment = VerticalAlignment.Center
            };
            AutomationProperties.SetAutomationId(button, id);
            button.Click += (s, e) => click();
            return button;
        }

        DataGridTextColumn HeatColumn(string header, string path, string heatPath, double width, string format)
        {
            var column = TextColumn(header, path, width, format, true);
            var style = new Style(typeof(DataGridCell), S("Om.HeatCell"));
            style.Setters.Add(new Setter(Control.BackgroundProperty, new Binding(heatPath)));
            column.CellStyle = style;
            return column;
        }

        // A profit factor with no losing trades comes back as Infinity and shows as ∞;
        // one with no value at all shows as a dash.
        static string PfText(PerformanceResult r)
        {
            // A missing profit factor shows a dash, an infinite one shows ∞, and anything else
            // shows with two decimals in the user's culture.
            if (!r.ProfitFactor.HasValue) return "—";
            if (double.IsPositiveInfinity(r.ProfitFactor.Value)) return "∞";
            return r.ProfitFactor.Value.ToString("0.00", CultureInfo.CurrentCulture);
        }

        // The table is read across, and "Max" is what ∞ meant beside a column of values
        // rather than on its own.
        static string TablePf(PerformanceResult r)
        {
            // This only reads differently from PfText for infinity. A missing or finite value is
            // shown exactly as PfText shows it.
            if (r.ProfitFactor.HasValue && double.IsPositiveInfinity(r.ProfitFactor.Value)) return "Max";
            return PfText(r);
        }

        // A small knob for a number, committed on Enter or when it loses focus.
        TextBox KnobBox(double value, Action<double> set)
        {
            var box = new TextBox
            {
                Style = S("Mc.SmallInput"),
                Width = 70,
                FontSize = 12,
                Margin = new Thickness(0, 0, 12, 6),
                Text = value.ToString("0.####", CultureInfo.CurrentCulture),
                VerticalAlignment = VerticalAlignment.Center
            };
            Action commit = () =>
            {
                // Text that is not a number commits nothing, and the box keeps what was typed
                // until the next rebuild.
                if (TryNumber(box.Text, out var v)) { set(v); BuildResultBody(); }
            };
            // Enter always commits, even when the number is unchanged.
            box.KeyDown += (s, e) => { if (e.Key == Key.Return) commit(); };
            box.LostFocus += (s, e) =>
            {
                // Leaving the box commits only when the number differs from the value shown, so
                // tabbing through the knobs does not rebuild the tab.
                if (TryNumber(box.Text, out var v) && Math.Abs(v - value) > 1e-9) commit();
            };
            return box;
        }

        // The scan's settings as the library receives them: floors on the minimums even if
        // the saved settings were lower, and the share from the screen's whole per cent.
        OmScanSettings ScanSettings() => new OmScanSettings
        {
            MinTrades = Math.Max(10, _scanState.MinTrades),
            MinShare = Math.Max(0, _scanState.MinSharePercent) / 100.0,
            MinDays = Math.Max(2, _scanState.MinDays),
            MinSymbols = Math.Max(2, _scanState.MinSymbols)
        };

        // A key for the scan's settings, so a change to any of them can be told apart.
        string ScanKeyNow() => _scanState.MinTrades + "|" + _scanState.MinSharePercent + "|" + _scanState.MinDays + "|" + _scanState.MinSymbols;
    }
}
