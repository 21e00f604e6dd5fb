/*
 * Runs a background search over the current run's trades for filter value groups that behave
 * differently, and builds the all-filters breakdown tab from its result. BuildAllFiltersTab calls
 * EnsureScan; while the result is missing it shows a status line that the search's progress
 * callback keeps refreshing. When the search finishes, the dispatcher stores the result and calls
 * BuildResultBody if the breakdown's "all" report is showing, so the tab is built again, now with
 * tables. The search state (_scan, _scanRun, _scanEquity, _scanKey, _scanRunning, _scanCancel,
 * _scanProgress, _scanStatusText) is shared between the UI thread and the search task. Read-back
 * results for single findings are stored by ReplicationKey and shown on the next rebuild.
 */
using System;
using CyleNia.TIProGUI.OddsMakerV2;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using LumenWorks.Framework.IO.Csv;
using Microsoft.Win32;

namespace CyleNia.TIProGUI.OddsMakerClassic
{
    public partial class OddsMakerClassicView : UserControl, IDisposable
    {
        // The look-for-groups result is kept while the run, the holdout and the scan key are the
        // ones it was made for and it is either ready or still running. Otherwise the running
        // search is cancelled and a new one starts in the background.
        private void EnsureScan()
        {
            string key = ScanKeyNow();
            if (ReferenceEquals(_scanRun, _run) && ReferenceEquals(_scanEquity, _equity) && _scanKey == key)
            {
                if (_scan != null || _scanRunning)
                    return;
            }
            // Cancelling the old token makes that search's progress and completion callbacks drop
            // their work, since each checks its own token.
            if (_scanCancel != null)
                _scanCancel.Cancel();
            _scan = null;
            _scanRun = _run;
            _scanEquity = _equity;
            _scanKey = key;
            _scanRunning = true;
            _scanProgress = 0;

            // The trades and the outcome and dollar arrays are built here on the UI thread and
            // handed to the task. outcome[i] and dollars[i] belong to trades[i].
            List<OmTrade> trades = _run.Loaded.Trades.ToList();
            double[] outcome = trades.Select(delegate(OmTrade t) { return t.MovePercent; }).ToArray();
            double[] dollars = trades.Select(delegate(OmTrade t) { return t.Gross; }).ToArray();
            List<OmAddedColumn> columns = _run.Loaded.AddedColumns.ToList();
            OmScanSettings settings = ScanSettings();
            // Each search has its own token source. The closures test the local cancel, so they
            // still see their own search after _scanCancel points to a newer one.
            CancellationTokenSource cancel = new CancellationTokenSource();
            _scanCancel = cancel;
            // Run and holdout are captured so the completion can compare them by reference with
            // the ones current when it lands.
            object run = _run;
            object equity = _equity;
            Task.Run(delegate
            {
                OmScanResult result;
                try
                {
                    result = OmFilterScan.Scan(trades, outcome, dollars, columns, settings, cancel.Token,
                        delegate(double p)
                        {
                            // The progress callback runs on the search thread. It writes the
                            // fraction directly and posts the text change to the dispatcher, which
                            // updates the status line only if this search is still wanted and a
                            // status line is on screen.
                            _scanProgress = p;
                            Dispatcher.BeginInvoke(new Action(delegate
                            {
                                if (!cancel.IsCancellationRequested && _scanStatusText != null)
                                    _scanStatusText.Text = ScanStatusLine();
                            }));
                        });
                }
                catch (OperationCanceledException)
                {
                    // A cancelled search leaves every field alone, because a newer search already
                    // owns them.
                    return;
                }
                catch (Exception ex)
                {
                    // Any other failure becomes a result carrying only a Message. It is cached
                    // like a real result, so the tab shows the message and the search is not
                    // retried until the run, holdout or key changes.
                    result = new OmScanResult { Message = "The search could not be made: " + ex.Message };
                }
                Dispatcher.BeginInvoke(new Action(delegate
                {
                    // Runs on the UI thread. The result is dropped if this search was cancelled,
                    // the view was disposed, or the run or holdout has changed since it started.
                    if (cancel.IsCancellationRequested || _disposed || !ReferenceEquals(run, _run) || !ReferenceEquals(equity, _equity))
                    {
                        // A superseded search that is still the latest one clears its running
                        // mark, so returning to its run starts the search again.
                        if (!cancel.IsCancellationRequested && ReferenceEquals(_scanCancel, cancel))
                            _scanRunning = false;
                        return;
                    }
                    // The result is stored even when another tab is showing. The tab is only
                    // rebuilt when the breakdown's "all" report is visible, and otherwise the
                    // result is picked up on the next build.
                    _scan = result;
                    _scanRunning = false;
                    if (_resultTab == "breakdown" && _breakdown != null && _breakdown.Report == "all")
                        BuildResultBody();
                }));
            });
        }

        /// <summary>
        /// The filter count is the run's added columns, and it is empty without a run. The percent
        /// appears only once progress is above zero: for example, 0.437 gives "44%".
        /// </summary>
        private string ScanStatusLine()
        {
            return "Searching " + (_run == null ? "" : _run.Loaded.AddedColumns.Count.ToString("N0", CultureInfo.CurrentCulture)) +
                   " filters and shuffling the results" + (_scanProgress > 0
                       ? " (" + (_scanProgress * 100).ToString("0", CultureInfo.CurrentCulture) + "%)" : "") + "…";
        }

        /// <summary>
        /// Fills and returns the given panel. With no added filter columns it shows only the
        /// no-filters card and starts no search.
        /// </summary>
        private UIElement BuildAllFiltersTab(StackPanel panel, BreakdownState st, List<OmAddedColumn> added)
        {
            if (added.Count == 0)
            {
                panel.Children.Add(NoFilterColumnsCard());
                return panel;
            }

            Border warn = new Border { CornerRadius = new CornerRadius(6), Padding = new Thickness(14, 10, 14, 10), Margin = new Thickness(0, 0, 0, 12) };
            warn.SetResourceReference(Border.BackgroundProperty, "AccentBrushSoft");
            StackPanel warnBody = new StackPanel();
            warnBody.Children.Add(new TextBlock { Text = "EXPLORATORY: ranges to test, not findings", FontWeight = FontWeights.SemiBold, Margin = new Thickness(0, 0, 0, 4) });
            warnBody.Children.Add(new TextBlock
            {
                TextWrapping = TextWrapping.Wrap, FontSize = 12,
                Text = "Every filter's values are cut into ten groups of about the same size, and each filter shows the one group whose trades did most differently from the rest of the run. With this many filters and groups the most different one looks that way by luck alone, so each row says how often luck does that. None of it was tested on data the search did not see, and many rows are the same effect seen through different filters. To check one, put its range on the strategy and run a real test."
            });
            warn.Child = warnBody;
            panel.Children.Add(warn);

            WrapPanel settings = new WrapPanel { Margin = new Thickness(0, 0, 0, 12) };
            settings.Children.Add(Spaced(SizingLabel("Smallest group:")));
            // Each box clamps what is typed before storing it. Trades are at least 10, the share
            // is 0 to 50, and days and names are at least 2, so typing 5 trades stores 10.
            settings.Children.Add(KnobBox(_scanState.MinTrades, delegate(double v) { _scanState.MinTrades = (int)Math.Max(10, v); }));
            settings.Children.Add(Spaced(SizingLabel("trades, and")));
            settings.Children.Add(KnobBox(_scanState.MinSharePercent, delegate(double v) { _scanState.MinSharePercent = (int)Math.Max(0, Math.Min(50, v)); }));
            settings.Children.Add(Spaced(SizingLabel("% of the run, from at least")));
            settings.Children.Add(KnobBox(_scanState.MinDays, delegate(double v) { _scanState.MinDays = (int)Math.Max(2, v); }));
            settings.Children.Add(Spaced(SizingLabel("days and")));
            settings.Children.Add(KnobBox(_scanState.MinSymbols, delegate(double v) { _scanState.MinSymbols = (int)Math.Max(2, v); }));
            settings.Children.Add(Spaced(SizingLabel("names (placeholders)")));
            panel.Children.Add(settings);

            // EnsureScan runs before _scan is read, so the first build starts the search and shows
            // the waiting line.
            EnsureScan();
            if (_scan == null)
            {
                // The status line is kept in a field so the progress callback can rewrite its text
                // without rebuilding the tab.
                _scanStatusText = Muted(ScanStatusLine(), 13);
                panel.Children.Add(_scanStatusText);
                return panel;
            }
            // Cleared once a result exists, so late progress callbacks have no line to write into.
            _scanStatusText = null;
            OmScanResult scan = _scan;
            // A result with a Message, such as the failure text from EnsureScan, is shown alone
            // with no sections.
            if (!string.IsNullOrEmpty(scan.Message))
            {
                panel.Children.Add(Muted(scan.Message, 13));
                return panel;
            }

            StackPanel overall = new StackPanel { Margin = new Thickness(0, 0, 0, 14) };
            // OmQuant.Pf's "no losses" wording is swapped for the infinity sign here and in the
            // table.
            overall.Children.Add(Muted("The whole run: " + scan.Trades.ToString("N0", CultureInfo.CurrentCulture) + " trades on " + scan.Days + " days in " +
                scan.Symbols.ToString("N0", CultureInfo.CurrentCulture) + " names; profit factor " + OmQuant.Pf(scan.WholePf).Replace("no losses", "∞") +
                ", " + Money(scan.WholeAvg, 2, true) + " a trade.", 12));
            // The total is the run's added-column count, while FiltersScanned counts only those
            // that met the group limits reported next to it.
            overall.Children.Add(Muted(scan.FiltersScanned + " of " + _run.Loaded.AddedColumns.Count +
                " filters have a group of at least " + scan.MinTradesUsed + " trades from at least " + scan.MinDaysUsed +
                " days and " + scan.MinSymbolsUsed + " names (the others are left out). The results were shuffled " +
                scan.Shuffles.ToString("N0", CultureInfo.CurrentCulture) + " times, with the same shuffles every time for this run.", 12));
            panel.Children.Add(overall);

            // Adds one section: a title, a caption with the luck bar appended unless the bar is
            // NaN, and then either a nothing-here line or the findings table.
            Action<string, string, string, List<OmScanFinding>, double, string> addSection = delegate(string id, string title, string caption, List<OmScanFinding> list, double bar, string unit)
            {
                panel.Children.Add(new TextBlock { Text = title, FontSize = 15, FontWeight = FontWeights.SemiBold, Margin = new Thickness(0, 6, 0, 2) });
                TextBlock note = Muted(caption + (double.IsNaN(bar) ? "" :
                    " By luck alone the most different filter reaches a t of " + bar.ToString("0.0", CultureInfo.CurrentCulture) +
                    " or more in 5% of the shuffles; a row under that is what luck makes."), 11);
                note.Margin = new Thickness(0, 0, 0, 8);
                panel.Children.Add(note);
                if (list.Count == 0)
                {
                    panel.Children.Add(Muted("Nothing here: no filter of this kind has a group that big.", 12));
                    return;
                }
                panel.Children.Add(FindingTable(id, list, unit));
            };

            addSection("WithinDay", "Filters that differ between trades of one day",
                "Every result here is relative to the same day's other trades (not a standalone profit factor): each trade is taken against its own day's average, and the results are shuffled within each day, so a day's own luck stays with the day and a filter that only marks a good day cannot win. Results are percent moves, capped at " +
                scan.CapLow.ToString("0.#", CultureInfo.CurrentCulture) + "% and +" + scan.CapHigh.ToString("0.#", CultureInfo.CurrentCulture) +
                "% (the 1st and 99th percentile of the run)." +
                (scan.SingleTradeDayTrades > 0 ? " " + scan.SingleTradeDayTrades + " trades that were alone on their day are left out." : "") +
                " Clock is the filter's rank correlation with the time of the entry; * marks one that is mostly the clock. Same time is the chance of the same group when each trade is taken against the trades of its own day and " +
                scan.TimeBucketMinutes + " minutes.", scan.WithinDay, scan.BarWithinDay, "trades");
            // The day-level section is added only when the search found filters with one value a
            // day.
            if (scan.DayLevelFilters > 0)
                addSection("DayLevel", "Filters with one value a day",
                    "One observation a day (the day's average result), so the count is days (" + scan.Days +
                    "), not trades. The days are shuffled. These are never ranked with the filters above.", scan.DayLevel, scan.BarDayLevel, "days");
            // A row with SameAs of zero or more repeats a higher row. For example, 12 rows with 5
            // repeats are reported as 7 different sets of trades.
            int repeats = scan.WithinDay.Count(delegate(OmScanFinding f) { return f.SameAs >= 0; }) + scan.DayLevel.Count(delegate(OmScanFinding f) { return f.SameAs >= 0; });
            int rows = scan.WithinDay.Count + scan.DayLevel.Count;
            panel.Children.Add(Muted("The " + rows + " rows are " + (rows - repeats) + " different sets of trades: rows that share most of their trades with a higher row are shown dimmed. Filters are strongly correlated, so five rows are not five findings.", 11));
            ((FrameworkElement)panel.Children[panel.Children.Count - 1]).Margin = new Thickness(0, 12, 0, 0);
            return panel;
        }

        /// <summary>
        /// Turns findings into display rows for a grid, with a detail area under it that follows
        /// the selected row.
        /// </summary>
        private UIElement FindingTable(string id, List<OmScanFinding> list, string unit)
        {
            List<OmFindingRow> shown = new List<OmFindingRow>();
            for (int b = 0; b < list.Count; b++)
            {
                OmScanFinding f = list[b];
                shown.Add(new OmFindingRow
                {
                    Number = b + 1, Filter = f.Column.Description, SameAs = f.SameAs >= 0 ? "#" + (f.SameAs + 1) : "",
                    Range = f.RangeText,
                    TradesKept = f.Trades.ToString("N0", CultureInfo.CurrentCulture) + " · " + (f.KeptShare * 100).ToString("0", CultureInfo.CurrentCulture) + "%",
                    DaysNames = f.Days + " / " + f.Symbols,
                    TText = f.T.ToString("+0.0;-0.0;0.0", CultureInfo.CurrentCulture) + (f.ReadingsDisagree ? " !" : ""),
                    TimeCorr = double.IsNaN(f.TimeCorr) ? "" : f.TimeCorr.ToString("+0.00;-0.00;0.00", CultureInfo.CurrentCulture) + (f.TimeProxy ? " *" : ""),
                    ChanceCell = double.IsNaN(f.ChanceCell) ? "" : Percent(f.ChanceCell),
                    PfIn = OmQuant.Pf(f.PfIn).Replace("no losses", "∞"), PfOut = OmQuant.Pf(f.PfOut).Replace("no losses", "∞"),
                    AvgIn = f.AvgIn, AvgOut = f.AvgOut,
                    Chance = Percent(f.Chance),
                    Live = f.Fidelity == OmFidelity.MatchesLive ? "yes" : f.Fidelity == OmFidelity.MayDiffer ? "differs" : "",
                    IsRepeat = f.SameAs >= 0, Finding = f
                });
            }
            DataGrid grid = NewGrid(shown);
            grid.MaxHeight = 360;
            AutomationProperties.SetAutomationId(grid, "Findings" + id);
            // The row style extends Om.GridRow with a trigger that dims repeated rows to 55%
            // opacity.
            Style repeatStyle = new Style(typeof(DataGridRow), S("Om.GridRow"));
            DataTrigger repeatWhen = new DataTrigger { Binding = new System.Windows.Data.Binding("IsRepeat"), Value = true };
            repeatWhen.Setters.Add(new Setter(OpacityProperty, 0.55));
            repeatStyle.Triggers.Add(repeatWhen);
            grid.RowStyle = repeatStyle;
            grid.Columns.Add(TextColumn("#", "Number", 32, "N0", true, false));
            DataGridTextColumn filter = TextColumn("Filter", "Filter", 200, null, false, false);
            filter.Width = new DataGridLength(1, DataGridLengthUnitType.Star); filter.MinWidth = 170;
            grid.Columns.Add(filter);
            grid.Columns.Add(TextColumn("Same", "SameAs", 46, null, true, false));
            grid.Columns.Add(TextColumn("Range", "Range", 124, null, true, false));
            grid.Columns.Add(TextColumn("Trades · kept", "TradesKept", 84, null, true, false));
            grid.Columns.Add(TextColumn("Days/names", "DaysNames", 78, null, true, false));
            grid.Columns.Add(TextColumn("t", "TText", 46, null, true, false));
            grid.Columns.Add(TextColumn("PF in", "PfIn", 48, null, true, false));
            grid.Columns.Add(TextColumn("Avg % in", "AvgIn", 66, "+0.00;-0.00;0.00", true, false));
            grid.Columns.Add(TextColumn("Clock", "TimeCorr", 62, null, true, false));
            grid.Columns.Add(TextColumn("Chance", "Chance", 62, null, true, false));
            grid.Columns.Add(TextColumn("Same time", "ChanceCell", 76, null, true, false));
            grid.Columns.Add(TextColumn("Live?", "Live", 50, null, true, false));
            StackPanel findings = new StackPanel { Children = { new Border { Style = S("Om.Card"), Padding = new Thickness(0), Child = grid, ClipToBounds = true, Margin = new Thickness(0, 0, 0, 10) } } };
            ContentControl detail = new ContentControl { Margin = new Thickness(0, 0, 0, 16) };
            findings.Children.Add(detail);
            detail.Content = Muted("Click a row for what the group did, and to put its range on the strategy.", 12);
            // Deselecting brings the hint back. New detail content goes through ScaleFonts so it
            // matches the current font scale.
            grid.SelectionChanged += delegate
            {
                OmFindingRow row = grid.SelectedItem as OmFindingRow;
                detail.Content = row == null
                    ? (object)Muted("Click a row for what the group did, and to put its range on the strategy.", 12)
                    : FindingDetail(row.Finding);
                ScaleFonts(detail);
            };
            return findings;
        }

        private static string Percent(double chance)
        {
            // Chances below 0.001 show as "< 0.1%", and others get one optional decimal: 0.0456
            // shows as "4.6%".
            return chance < 0.001 ? "< 0.1%" : (chance * 100).ToString("0.#", CultureInfo.CurrentCulture) + "%";
        }

        public event Action<OmScanFinding> ReplicationRequested;

        // A finding's read-back results are kept by its filter and the low end of its group.
        private static string ReplicationKey(OmScanFinding f)
        {
            // GroupMin is written with the invariant round-trip format, so the key is exact and
            // does not change with the user's culture.
            return f.Column.Header + "|" + f.GroupMin.ToString("R", CultureInfo.InvariantCulture);
        }

        public void ReplicationCancelled(OmScanFinding finding)
        {
            // Dropping the running mark lets the tab show the finding as no longer being read back
            // once it is rebuilt.
            _replicationRunning.Remove(ReplicationKey(finding));
            if (_resultTab == "breakdown" && _breakdown != null && _breakdown.Report == "all")
                BuildResultBody();
        }

        public void ShowReplication(OmScanFinding finding, OmReplication replication, string fileName)
        {
            string op = ReplicationKey(finding);
            _replicationRunning.Remove(op);
            // A newer result for the same key replaces the earlier one, and a null file name is
            // stored as an empty string.
            _replications[op] = replication;
            _replicationFiles[op] = fileName ?? "";
            if (_resultTab == "breakdown" && _breakdown != null && _breakdown.Report == "all")
                BuildResultBody();
        }
    }
}
