/*
 * Runs an exploratory search over every added filter column of the loaded run on a background task
 * and shows what it finds as the all-filters breakdown tab. EnsureScan copies the trades and
 * settings, starts OmFilterScan.Scan off the UI thread, and posts progress and the final result
 * back through the Dispatcher. BuildAllFiltersTab calls EnsureScan on every build and shows either
 * a live status line or the result sections, each drawn by FindingTable as a grid with a detail
 * area. Replication results are stored under a key built from the finding's column header and
 * group minimum. ReplicationCancelled and ShowReplication rebuild the body only while the
 * all-filters report is on screen.
 */
using System;
using System.ComponentModel;
using System.Globalization;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Media.Effects;
using DataGrid = System.Windows.Controls.DataGrid;
using Binding = System.Windows.Data.Binding;
using Clipboard = System.Windows.Clipboard;
using KeyEventArgs = System.Windows.Input.KeyEventArgs;

namespace CyleNia.TIProGUI.OddsMakerV2
{
    public partial class OddsMakerV2View : UserControl, IDisposable
    {
        /// <summary>Runs the filter search for this exact selection, off
        /// the UI thread, reporting progress. Re-run only when the run, the equity
        /// or the search key change; otherwise the result is reused.</summary>
        private void EnsureScan()
        {
            // The key stands for the current search settings, so a change to them starts a new
            // search even when the run and equity are unchanged.
            string key = ScanKeyNow();
            // Returns early when the same run, equity and key already have a result or a search in
            // progress, so rebuilding the tab while a search runs does not restart it.
            if (_scanRun == _run && _scanEquity == _equity && _scanKey == key && (_scan != null || _scanRunning)) return;
            // Cancels any earlier search before its state is replaced; that search's progress and
            // completion callbacks check their own token and then do nothing.
            _scanCancel?.Cancel();
            _scan = null;
            _scanRun = _run;
            _scanEquity = _equity;
            _scanKey = key;
            _scanRunning = true;
            _scanProgress = 0;
            // Trades, outcomes, dollar results, columns and settings are all read here on the UI
            // thread, so the background task works only from these lists and arrays.
            var trades = _run.Loaded.Trades.ToList();
            var outcome = trades.Select(t => t.MovePercent).ToArray();
            var dollars = trades.Select(t => t.Gross).ToArray();
            var columns = _run.Loaded.AddedColumns.ToList();
            var settings = ScanSettings();
            // Each search gets its own token source, and run and equity are captured locally so
            // the completion step can tell whether this search is still the current one.
            var cancel = new System.Threading.CancellationTokenSource();
            _scanCancel = cancel;
            var run = _run;
            var equity = _equity;
            System.Threading.Tasks.Task.Run(() =>
            {
                OmScanResult result;
                try
                {
                    // The progress callback runs on the worker thread. It stores the fraction,
                    // then posts a UI update that rewrites the status text only if this search is
                    // not cancelled and a status line is on screen.
                    result = OmFilterScan.Scan(trades, outcome, dollars, columns, settings, cancel.Token,
                        p => { _scanProgress = p; Dispatcher.BeginInvoke(new Action(() => { if (!cancel.IsCancellationRequested && _scanStatusText != null) _scanStatusText.Text = ScanStatusLine(); })); });
                }
                catch (OperationCanceledException) { return; }
                catch (Exception ex) { result = new OmScanResult { Message = "The search could not be made: " + ex.Message }; }
                // A failed search still yields a result, with only a Message set, which the tab
                // shows instead of tables. A cancelled search returns without posting anything.
                Dispatcher.BeginInvoke(new Action(() =>
                {
                    // Drops the result if the search was cancelled, the view was disposed, or the
                    // run or equity changed meanwhile, so a stale result never replaces current
                    // state.
                    if (cancel.IsCancellationRequested || _disposed || run != _run || equity != _equity) return;
                    _scan = result;
                    _scanRunning = false;
                    // Rebuilds only when the all-filters breakdown is showing; otherwise the
                    // stored result is picked up the next time that tab is built.
                    if (_resultTab == "breakdown" && _breakdown != null && _breakdown.Report == "all") BuildResultBody();
                }));
            });
        }

        private string ScanStatusLine()
        {
            // The percent appears only once some progress has been reported. For example, 1200
            // added columns and progress 0.374 give "Searching 1,200 filters and shuffling the
            // results (37%)…", with the separator set by the current culture.
            return "Searching " + (_run != null ? _run.Loaded.AddedColumns.Count.ToString("N0", CultureInfo.CurrentCulture) : "") +
                   " filters and shuffling the results" + (_scanProgress > 0 ? " (" + (_scanProgress * 100).ToString("0", CultureInfo.CurrentCulture) + "%)" : "") + "…";
        }

        /// <summary>The whole run, every filter: for each, the group of trades that did
        /// most differently from the rest, and how often luck alone does that.</summary>
        private UIElement BuildAllFiltersTab(StackPanel panel, BreakdownState st, List<OmAddedColumn> added)
        {
            // Without added filter columns there is nothing to search, so only an explanatory card
            // is shown and no search starts.
            if (added.Count == 0) { panel.Children.Add(NoFilterColumnsCard()); return panel; }
            var warn = new Border { CornerRadius = new CornerRadius(6), Padding = new Thickness(14, 10, 14, 10), Margin = new Thickness(0, 0, 0, 12) };
            warn.SetResourceReference(Border.BackgroundProperty, "AccentBrushSoft");
            var warnStack = new StackPanel();
            warnStack.Children.Add(new TextBlock { Text = "EXPLORATORY: ranges to test, not findings", FontWeight = FontWeights.SemiBold, Margin = new Thickness(0, 0, 0, 4) });
            warnStack.Children.Add(new TextBlock { TextWrapping = TextWrapping.Wrap, FontSize = 12, Text =
                "Every filter's values are cut into ten groups of about the same size, and each filter shows the one group whose trades did most differently from the rest of the run. With this many filters and groups the most different one looks that way by luck alone, so each row says how often luck does that. None of it was tested on data the search did not see, and many rows are the same effect seen through different filters. To check one, put its range on the strategy and run a real test." });
            warn.Child = warnStack;
            panel.Children.Add(warn);
            var opts = new WrapPanel { Margin = new Thickness(0, 0, 0, 12) };
            opts.Children.Add(Spaced(SizingLabel("Smallest group:")));
            // Each knob clamps what is typed before storing it: at least 10 trades, a share from 0
            // to 50 percent, and at least 2 days and 2 names. For example, typing 5 for trades
            // stores 10, and typing 80 for the share stores 50.
            opts.Children.Add(KnobBox(_scanState.MinTrades, v => _scanState.MinTrades = (int)Math.Max(10, v)));
            opts.Children.Add(Spaced(SizingLabel("trades, and")));
            opts.Children.Add(KnobBox(_scanState.MinSharePercent, v => _scanState.MinSharePercent = (int)Math.Max(0, Math.Min(50, v))));
            opts.Children.Add(Spaced(SizingLabel("% of the run, from at least")));
            opts.Children.Add(KnobBox(_scanState.MinDays, v => _scanState.MinDays = (int)Math.Max(2, v)));
            opts.Children.Add(Spaced(SizingLabel("days and")));
            opts.Children.Add(KnobBox(_scanState.MinSymbols, v => _scanState.MinSymbols = (int)Math.Max(2, v)));
            opts.Children.Add(Spaced(SizingLabel("names (placeholders)")));
            panel.Children.Add(opts);
            // EnsureScan must run before _scan is read. On the first build it starts the search
            // and leaves _scan null, so the status line below is shown.
            EnsureScan();
            if (_scan == null)
            {
                // The status block is kept in a field so the progress callback can update its text
                // in place without rebuilding the panel.
                _scanStatusText = Muted(ScanStatusLine(), 13);
                panel.Children.Add(_scanStatusText);
                return panel;
            }
            // Clears the reference so later progress posts do not write to a block that is no
            // longer shown.
            _scanStatusText = null;
            var r = _scan;
            if (!string.IsNullOrEmpty(r.Message)) { panel.Children.Add(Muted(r.Message, 13)); return panel; }
            var stats = new StackPanel { Margin = new Thickness(0, 0, 0, 14) };
            // A profit factor with no losing trades is shown as ∞ in place of the text "no
            // losses".
            stats.Children.Add(Muted("The whole run: " + r.Trades.ToString("N0", CultureInfo.CurrentCulture) + " trades on " + r.Days + " days in " + r.Symbols.ToString("N0", CultureInfo.CurrentCulture) + " names; profit factor " + OmQuant.Pf(r.WholePf).Replace("no losses", "∞") + ", " + Money(r.WholeAvg, 2, true) + " a trade.", 12));
            stats.Children.Add(Muted(r.FiltersScanned + " of " + _run.Loaded.AddedColumns.Count + " filters have a group of at least " + r.MinTradesUsed + " trades from at least " + r.MinDaysUsed +
                " days and " + r.MinSymbolsUsed + " names (the others are left out). The results were shuffled " + r.Shuffles.ToString("N0", CultureInfo.CurrentCulture) + " times, with the same shuffles every time for this run.", 12));
            panel.Children.Add(stats);
            // Draws one titled section. When bar is NaN the sentence about the luck threshold is
            // left out; an empty list gets a short note in place of a table.
            Action<string, string, string, List<OmScanFinding>, double, string> section = (id, title, caption, list, bar, unit) =>
            {
                panel.Children.Add(new TextBlock { Text = title, FontSize = 15, FontWeight = FontWeights.SemiBold, Margin = new Thickness(0, 6, 0, 2) });
                var line = Muted(caption + (double.IsNaN(bar) ? "" : " By luck alone the most different filter reaches a t of " + bar.ToString("0.0", CultureInfo.CurrentCulture) + " or more in 5% of the shuffles; a row under that is what luck makes."), 11);
                line.Margin = new Thickness(0, 0, 0, 8);
                panel.Children.Add(line);
                if (list.Count == 0) { panel.Children.Add(Muted("Nothing here: no filter of this kind has a group that big.", 12)); return; }
                panel.Children.Add(FindingTable(id, list, unit));
            };
            section("WithinDay", "Filters that differ between trades of one day",
                "Every result here is relative to the same day's other trades (not a standalone profit factor): each trade is taken against its own day's average, and the results are shuffled within each day, so a day's own luck stays with the day and a filter that only marks a good day cannot win. Results are percent moves, capped at " + r.CapLow.ToString("0.#", CultureInfo.CurrentCulture) + "% and +" + r.CapHigh.ToString("0.#", CultureInfo.CurrentCulture) + "% (the 1st and 99th percentile of the run)." + (r.SingleTradeDayTrades > 0 ? " " + r.SingleTradeDayTrades + " trades that were alone on their day are left out." : "") +
                " Clock is the filter's rank correlation with the time of the entry; * marks one that is mostly the clock. Same time is the chance of the same group when each trade is taken against the trades of its own day and " + r.TimeBucketMinutes + " minutes.",
                r.WithinDay, r.BarWithinDay, "trades");
            // The day-level section appears only when the search found filters with one value per
            // day.
            if (r.DayLevelFilters > 0)
                section("DayLevel", "Filters with one value a day", "One observation a day (the day's average result), so the count is days (" + r.Days + "), not trades. The days are shuffled. These are never ranked with the filters above.", r.DayLevel, r.BarDayLevel, "days");
            // A negative SameAs marks a row that repeats no higher row, so reps counts the
            // distinct sets of trades. For example, 12 rows of which 4 have SameAs ≥ 0 read "The
            // 12 rows are 8 different sets".
            var reps = r.WithinDay.Count(f => f.SameAs < 0) + r.DayLevel.Count(f => f.SameAs < 0);
            var all = r.WithinDay.Count + r.DayLevel.Count;
            panel.Children.Add(Muted("The " + all + " rows are " + reps + " different sets of trades: rows that share most of their trades with a higher row are shown dimmed. Filters are strongly correlated, so five rows are not five findings.", 11));
            ((FrameworkElement)panel.Children[panel.Children.Count - 1]).Margin = new Thickness(0, 12, 0, 0);
            return panel;
        }

        private UIElement FindingTable(string id, List<OmScanFinding> list, string unit)
        {
            var rows = new List<OmFindingRow>();
            // Number is 1-based, and SameAs, a 0-based index into the same list, is shown 1-based
            // to match it: SameAs 2 shows as "#3".
            for (int i = 0; i < list.Count; i++)
            {
                var f = list[i];
                rows.Add(new OmFindingRow
                {
                    Number = i + 1,
                    Filter = f.Column.Description,
                    SameAs = f.SameAs >= 0 ? "#" + (f.SameAs + 1) : "",
                    Range = f.RangeText,
                    TradesKept = f.Trades.ToString("N0", CultureInfo.CurrentCulture) + " · " + (f.KeptShare * 100).ToString("0", CultureInfo.CurrentCulture) + "%",
                    DaysNames = f.Days + " / " + f.Symbols,
                    TText = f.T.ToString("+0.0;-0.0;0.0", CultureInfo.CurrentCulture) + (f.ReadingsDisagree ? " !" : ""),
                    TimeCorr = double.IsNaN(f.TimeCorr) ? "" : f.TimeCorr.ToString("+0.00;-0.00;0.00", CultureInfo.CurrentCulture) + (f.TimeProxy ? " *" : ""),
                    ChanceCell = double.IsNaN(f.ChanceCell) ? "" : Percent(f.ChanceCell),
                    PfIn = OmQuant.Pf(f.PfIn).Replace("no losses", "∞"), PfOut = OmQuant.Pf(f.PfOut).Replace("no losses", "∞"),
                    AvgIn = f.AvgIn, AvgOut = f.AvgOut, Chance = Percent(f.Chance),
                    Live = f.Fidelity == OmFidelity.MatchesLive ? "yes" : f.Fidelity == OmFidelity.MayDiffer ? "differs" : "",
                    IsRepeat = f.SameAs >= 0,
                    Finding = f
                });
            }
            // The height cap makes long lists scroll inside the grid instead of stretching the
            // page.
            var grid = NewGrid(rows);
            grid.MaxHeight = 360;
            AutomationProperties.SetAutomationId(grid, "Findings" + id);
            // Rows that share most of their trades with a row above are repeats of that
            // finding, not new evidence: they are dimmed.
            var rowStyle = new Style(typeof(DataGridRow), S("Om.GridRow"));
            var repeatTrigger = new DataTrigger { Binding = new Binding("IsRepeat"), Value = true };
            repeatTrigger.Setters.Add(new Setter(OpacityProperty, 0.55));
            rowStyle.Triggers.Add(repeatTrigger);
            grid.RowStyle = rowStyle;
            // Columns bind to OmFindingRow properties by name. Most values are already formatted
            // strings; Number and AvgIn are formatted by the column.
            grid.Columns.Add(TextColumn("#", "Number", 32, "N0", right: true));
            var filterCol = TextColumn("Filter", "Filter", 200);
            filterCol.Width = new DataGridLength(1, DataGridLengthUnitType.Star); filterCol.MinWidth = 170;
            grid.Columns.Add(filterCol);
            grid.Columns.Add(TextColumn("Same", "SameAs", 46, right: true));
            grid.Columns.Add(TextColumn("Range", "Range", 124, right: true));
            grid.Columns.Add(TextColumn("Trades · kept", "TradesKept", 84, right: true));
            grid.Columns.Add(TextColumn("Days/names", "DaysNames", 78, right: true));
            grid.Columns.Add(TextColumn("t", "TText", 46, right: true));
            grid.Columns.Add(TextColumn("PF in", "PfIn", 48, right: true));
            grid.Columns.Add(TextColumn("Avg % in", "AvgIn", 66, "+0.00;-0.00;0.00", right: true));
            grid.Columns.Add(TextColumn("Clock", "TimeCorr", 62, right: true));
            grid.Columns.Add(TextColumn("Chance", "Chance", 62, right: true));
            grid.Columns.Add(TextColumn("Same time", "ChanceCell", 76, right: true));
            grid.Columns.Add(TextColumn("Live?", "Live", 50, right: true));
            var holder = new StackPanel { Children = { new Border { Style = S("Om.Card"), Padding = new Thickness(0), Child = grid, ClipToBounds = true, Margin = new Thickness(0, 0, 0, 10) } } };
            var detail = new ContentControl { Margin = new Thickness(0, 0, 0, 16) };
            holder.Children.Add(detail);
            detail.Content = Muted("Click a row for what the group did, and to put its range on the strategy.", 12);
            // Selecting a row replaces the detail area with that finding's detail; clearing the
            // selection restores the hint. Fonts are rescaled because the new content is built
            // fresh.
            grid.SelectionChanged += (s, e) =>
            {
                var row = grid.SelectedItem as OmFindingRow;
                detail.Content = row == null ? (object)Muted("Click a row for what the group did, and to put its range on the strategy.", 12) : FindingDetail(row.Finding);
                ScaleFonts(detail);
            };
            return holder;
        }

        private static string Percent(double chance)
        {
            // Values under 0.001 show as "< 0.1%", since the "0.#" format would round them to
            // "0%". For example, 0.0234 shows as "2.3%".
            return chance < 0.001 ? "< 0.1%" : (chance * 100).ToString("0.#", CultureInfo.CurrentCulture) + "%";
        }

        public event Action<OmScanFinding> ReplicationRequested;

        /// <summary>
        /// The "R" format with the invariant culture writes the group minimum the same way in any
        /// culture, so the same finding always maps to the same key. Two findings with the same
        /// column header and the same minimum share one key.
        /// </summary>
        private static string ReplicationKey(OmScanFinding f) { return f.Column.Header + "|" + f.GroupMin.ToString("R", CultureInfo.InvariantCulture); }

        public void ReplicationCancelled(OmScanFinding finding)
        {
            // Clears the running mark so the finding's detail can offer replication again, then
            // rebuilds if the all-filters report is showing.
            _replicationRunning.Remove(ReplicationKey(finding));
            if (_resultTab == "breakdown" && _breakdown != null && _breakdown.Report == "all") BuildResultBody();
        }

        public void ShowReplication(OmScanFinding finding, OmReplication replication, string fileName)
        {
            var key = ReplicationKey(finding);
            // Clears the running mark and stores the replication and its file name under the
            // finding's key, replacing any earlier entry; a null file name is stored as an empty
            // string.
            _replicationRunning.Remove(key);
            _replications[key] = replication;
            _replicationFiles[key] = fileName ?? "";
            if (_resultTab == "breakdown" && _breakdown != null && _breakdown.Report == "all") BuildResultBody();
        }
    }
}
