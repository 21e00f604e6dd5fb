/*
 * Builds parts of the classic odds maker's results page: the detail card for one scan finding, the
 * rows that compare date-cut windows with real shorter runs, and the JSON lab result. The finding
 * card turns an OmScanFinding and the view's _scan totals into plain sentences. It adds any
 * replication outcome cached in _replications and buttons that raise RangeRequested or
 * ReplicationRequested, or re-point _breakdown and rebuild. Slice checks go through a start then
 * finish sequence: SliceCheckStarted marks a window length as running, then ShowSliceCheck or
 * ShowSliceCheckFailed clears that mark and stores the outcome. BuildLabResult and Verdict give
 * null until both _run and _quant are set.
 */
using System;
using CyleNia.TIProGUI.OddsMakerV2;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using Newtonsoft.Json.Linq;

namespace CyleNia.TIProGUI.OddsMakerClassic
{
    public partial class OddsMakerClassicView
    {
        /// <summary>
        /// The detail card of one finding of the scan: what the group did, how
        /// likely luck alone makes it look, what happened on another run, and
        /// buttons to put the range on the strategy.
        /// </summary>
        private UIElement FindingDetail(OmScanFinding f)
        {
            CultureInfo culture = CultureInfo.CurrentCulture;
            StackPanel panel = new StackPanel();
            // Profit factors are formatted by OmQuant.Pf, and any "no losses" wording in its text
            // is swapped for the infinity sign so the many inline figures stay short.
            Func<double, string> pf = v => OmQuant.Pf(v).Replace("no losses", "∞");
            // Day-level findings count their units in days and all other families count trades;
            // the suffix is used only in the chance sentence.
            string unit = f.Family == OmScanFamily.DayLevel ? " days" : " trades";
            panel.Children.Add(new TextBlock
            {
                Text = f.Column.Description + ", " + f.RangeText,
                FontWeight = FontWeights.SemiBold,
                FontSize = 14,
                Margin = new Thickness(0, 0, 0, 6)
            });

            // Shaded warning box. The background is bound by resource reference, so it follows a
            // theme change without the card being rebuilt.
            Func<string, Border> notice = text =>
            {
                Border border = new Border
                {
                    CornerRadius = new CornerRadius(6),
                    Padding = new Thickness(10, 6, 10, 6),
                    Margin = new Thickness(0, 0, 0, 8)
                };
                border.SetResourceReference(Border.BackgroundProperty, "AccentBrushSoft");
                border.Child = new TextBlock { TextWrapping = TextWrapping.Wrap, Text = text };
                return border;
            };
            // Warnings go in before any detail text so they are read first. The direction word
            // comes from the sign of T: for example t = -2.3 gives "worse" and t = 0 gives
            // "better".
            if (f.ReadingsDisagree)
                panel.Children.Add(notice("THE DOLLAR AND PERCENT READINGS DISAGREE: UNRELIABLE. The capped, day-adjusted t says the group did "
                    + (f.T < 0 ? "worse" : "better")
                    + " than the rest, but the profit factor or the average move of the plain results says the opposite. A few huge moves decide the plain numbers."));
            if (f.Fidelity == OmFidelity.MayDiffer)
                panel.Children.Add(notice("MAY NOT MATCH THE LIVE FILTER. This kind of column is anchored to a daily figure, and the value in the file is not always what the filter tested when the alert fired. In September a range chosen this way had a profit factor of 1.5 in the file and 0.57 when it was run."));

            Action<string> say = text => panel.Children.Add(new TextBlock
            {
                Text = text,
                TextWrapping = TextWrapping.Wrap,
                Margin = new Thickness(0, 0, 0, 4)
            });

            // LowestObserved is tested first, so a group flagged as both lowest and highest is
            // described as "the lowest values".
            string position = f.LowestObserved ? "the lowest values" : f.HighestObserved ? "the highest values" : "a middle group";
            // KeptShare is a fraction and is multiplied by 100 before formatting with no decimals,
            // so 0.234 shows as "23%".
            say("Group " + f.GroupNumber + " of " + f.GroupCount + " groups of this filter, by value (" + position + "). In the group: "
                + f.Trades.ToString("N0", culture) + " trades on " + f.Days + " days in " + f.Symbols + " names ("
                + (f.KeptShare * 100).ToString("0", culture) + "% of the run). With every trade the same size: profit factor "
                + pf(f.PfIn) + " against " + pf(f.PfOut) + " for the rest, and an average move of " + Signed(f.AvgIn, "0.00")
                + "% a trade against " + Signed(f.AvgOut, "0.00") + "%. In dollars at your sizing: " + Money(f.TotalIn, 0, true)
                + " in the group and " + Money(f.TotalOut, 0, true) + " outside it.");
            // The leave-out count is the run total minus the group. For example, 5,000 run trades
            // with 1,200 in the group gives 3,800.
            say("Keeping only the group would keep " + f.Trades.ToString("N0", culture) + " of the run's " + _scan.Trades.ToString("N0", culture)
                + " trades; leaving it out would keep " + (_scan.Trades - f.Trades).ToString("N0", culture)
                + " (profit factor " + pf(f.PfOut) + " with every trade the same size).");
            say("In " + Percent(f.Chance) + " of the shuffles some filter of this kind looked at least this different from the rest (t = "
                + f.T.ToString("0.0", culture) + " here, on " + f.Units.ToString("N0", culture) + unit + "). "
                + (f.Family == OmScanFamily.WithinDay ? "Each result is relative to the same day's other trades." : "Each day is one observation."));
            // The whole time-of-entry paragraph is skipped when TimeCorr is NaN.
            if (!double.IsNaN(f.TimeCorr))
            {
                // The 0.05 cut matches the "5% of the shuffles" in the text. A cell chance of 0.04
                // holds, while exactly 0.05 does not.
                bool holds = f.ChanceCell < 0.05;
                // The custom format always shows a sign: 0.314 gives "+0.31", -0.2 gives "-0.20",
                // and zero gives "0.00".
                say("The time of the entry: this filter's values rank " + f.TimeCorr.ToString("+0.00;-0.00;0.00", culture) + " with the time of the entry"
                    + (f.TimeProxy ? ", so it is mostly a time-of-day stand-in (change from the open, today's range and the like grow with the clock). " : ". ")
                    + "Read again against the other trades of the same day and the same " + _scan.TimeBucketMinutes + " minutes, the same group has t = "
                    + f.TCell.ToString("0.0", culture) + " and a chance of " + Percent(f.ChanceCell) + ": "
                    + (holds
                        ? "it holds up (luck alone reaches " + _scan.BarWithinDayCell.ToString("0.0", culture) + " in 5% of the shuffles)."
                        : "it does not hold up, so treat it as the clock."));
            }
            // Price shares go through OmQuant.Pct, while prices go through Money with two decimals
            // and no sign. The "without the cheapest tenth" figures reuse the finding's
            // precomputed PfInDropped and PfOutDropped.
            say("Entry prices in the group: median " + Money(f.MedianPrice, 2, false) + ", " + OmQuant.Pct(f.ShareUnder1) + " under $1 and "
                + OmQuant.Pct(f.ShareUnder2) + " under $2 (the whole run: median " + Money(_scan.RunMedianPrice, 2, false) + ", "
                + OmQuant.Pct(_scan.RunShareUnder1) + " under $1). Without the run's cheapest tenth (under " + Money(f.PriceTenth, 2, false)
                + "): profit factor " + pf(f.PfInDropped) + " against " + pf(f.PfOutDropped) + " on " + f.TradesInDropped.ToString("N0", culture)
                + " and " + f.TradesOutDropped.ToString("N0", culture)
                + " trades. The spread is not in the file, and a percent move of a stock under a dollar is mostly spread and tick size.");
            // When TopDayShare is NaN the sentence just ends after the capped profit factor and
            // leaves out the best-day clause.
            say("Without its single best trade the group's profit factor is " + pf(f.PfInWithoutBest) + "; with every result capped, " + pf(f.PfInCapped)
                + (double.IsNaN(f.TopDayShare) ? "." : ". Its best day made " + OmQuant.Pct(f.TopDayShare) + " of what its winning days made."));
            // Each half is handled on its own: a NaN profit factor prints "too few trades" for
            // that half only. SplitDay is shown as month and day in the current culture.
            say("In the first half of the run (before " + _scan.SplitDay.ToString("MMM d", culture) + "): "
                + (double.IsNaN(f.PfFirstHalf) ? "too few trades" : "profit factor " + pf(f.PfFirstHalf) + " on " + f.TradesFirstHalf + " trades")
                + ". In the second half: "
                + (double.IsNaN(f.PfSecondHalf) ? "too few trades" : "profit factor " + pf(f.PfSecondHalf) + " on " + f.TradesSecondHalf + " trades")
                + ". That is a description: the split was not part of the search, and a filter with nothing in it passes a test like this a good part of the time.");
            // MatchesLive and Unchecked each add one sentence here. MayDiffer was already warned
            // about at the top of the card, so it adds nothing.
            if (f.Fidelity == OmFidelity.MatchesLive)
                say("This column reproduced the live filter when it was checked against real runs.");
            else if (f.Fidelity == OmFidelity.Unchecked)
                say("This column has not been checked against the live filter.");

            Func<string, TextBlock> bold = text => new TextBlock
            {
                Text = text,
                TextWrapping = TextWrapping.Wrap,
                Margin = new Thickness(0, 0, 0, 4),
                FontWeight = FontWeights.SemiBold
            };
            // One key ties together the cached outcome, the file name it came from and the running
            // set that the "check on another file" button reads and writes.
            string key = ReplicationKey(f);
            OmReplication replication;
            TextBlock replicationText;
            if (_replications.TryGetValue(key, out replication))
            {
                // If an outcome has no stored file name, the verdict sentence names an empty file.
                string file = _replicationFiles.ContainsKey(key) ? _replicationFiles[key] : "";
                // An outcome counts as not replicated when the column was missing or either side
                // has fewer than two trades. In that case only its message is shown.
                if (!replication.ColumnFound || replication.TradesIn < 2 || replication.TradesOut < 2)
                {
                    replicationText = bold("Not replicated on another run. " + replication.Message);
                }
                else
                {
                    // The flags are tested in order: Holds wins over Conflicting, which wins over
                    // SameDirection. Anything else reads "Did not hold".
                    string verdict = replication.Holds ? "Seen again in "
                        : replication.Conflicting ? "Not replicated (the readings disagree) in "
                        : replication.SameDirection ? "Pointed the same way, but not clearly, in "
                        : "Did not hold in ";
                    replicationText = bold(verdict + file + ": " + replication.TradesIn.ToString("N0", culture)
                        + " trades in the range, profit factor " + pf(replication.PfIn) + " against " + pf(replication.PfOut)
                        + " for the rest, average " + Signed(replication.AvgIn, "0.00") + "% against " + Signed(replication.AvgOut, "0.00")
                        + "%, t = " + replication.T.ToString("0.0", culture) + ". "
                        + (replication.Conflicting ? replication.Message + " " : "") + "A second observation, not a proof.");
                }
            }
            else
            {
                replicationText = bold("Not replicated on another run.");
            }
            panel.Children.Add(replicationText);

            // Buttons are made non-focusable, so clicking them does not take keyboard focus.
            Func<string, Button> button = content => new Button
            {
                Content = content,
                Style = S("Mc.Button"),
                Padding = new Thickness(14, 7, 14, 7),
                Margin = new Thickness(0, 0, 8, 6),
                Focusable = false
            };
            WrapPanel buttons = new WrapPanel { Margin = new Thickness(0, 6, 0, 0) };
            // KeepGroup and LeaveOutGroup may return null, and the matching button is then left
            // out. Leave-out is built from PrevMax and NextMin, the edges of the neighbouring
            // groups, rather than from this group's own bounds.
            OmRangeChoice keep = OmOptimize.KeepGroup(f.Column.InternalCode, f.Column.Description, f.GroupMin, f.GroupMax, f.LowestObserved, f.HighestObserved);
            OmRangeChoice leave = OmOptimize.LeaveOutGroup(f.Column.InternalCode, f.Column.Description, f.PrevMax, f.NextMin, f.LowestObserved, f.HighestObserved);
            if (keep != null)
            {
                Button testRange = button("Test this range…");
                testRange.ToolTip = "Puts only this group on the strategy, so a real test can be run with it. It does not run anything.";
                AutomationProperties.SetAutomationId(testRange, "TestRange");
                // The click only hands the prebuilt range choice to RangeRequested subscribers;
                // nothing is tested here.
                testRange.Click += (sender, e) => RangeRequested?.Invoke(keep);
                buttons.Children.Add(testRange);
            }
            if (leave != null)
            {
                Button testWithout = button("Test without this range…");
                // The two-range note appears only when the leave-out choice has both a Min and a
                // Max. In that case the kept values are "at least Min or at most Max".
                string twoRanges = !leave.Min.HasValue || !leave.Max.HasValue
                    ? ""
                    : " It is two ranges (at least " + OmOptimize.Format(leave.Min.Value) + " or at most " + OmOptimize.Format(leave.Max.Value) + ").";
                testWithout.ToolTip = "Puts everything except this group on the strategy, so a real test can be run with it." + twoRanges;
                AutomationProperties.SetAutomationId(testWithout, "TestWithout");
                testWithout.Click += (sender, e) => RangeRequested?.Invoke(leave);
                buttons.Children.Add(testWithout);
            }
            Button checkAnother = button("Check on another results file…");
            // IsEnabled is read once, when the card is built. Clicking adds the key to
            // _replicationRunning before raising the event, so a card built after that shows the
            // button disabled.
            checkAnother.IsEnabled = !_replicationRunning.Contains(key);
            checkAnother.ToolTip = "Reads a results file of another run (another strategy or another period, made with the same filter) and shows what this range did there.";
            AutomationProperties.SetAutomationId(checkAnother, "CheckAnotherFile");
            checkAnother.Click += (sender, e) =>
            {
                _replicationRunning.Add(key);
                ReplicationRequested?.Invoke(f);
            };
            buttons.Children.Add(checkAnother);
            Button lookAt = button("Look at this filter");
            lookAt.ToolTip = "Opens the filter in Other Filters (whose groups are of equal width, not equal size), on the group its values fall in.";
            AutomationProperties.SetAutomationId(lookAt, "LookAtFilter");
            // Switches the breakdown to the column report for this header and clears Interval so
            // its own equal-width grouping applies. It then selects by GroupMin so the group
            // holding that value opens, and rebuilds the page.
            lookAt.Click += (sender, e) =>
            {
                _breakdown.Report = "column";
                _breakdown.Column = f.Column.Header;
                _breakdown.Interval = null;
                _breakdown.SelectFrom = f.GroupMin;
                BuildResultBody();
            };
            buttons.Children.Add(lookAt);
            panel.Children.Add(buttons);
            return Card(panel, new Thickness(0));
        }

        /// <summary>
        /// Carries a window length in days; each verify button raises it with its own row's length.
        /// </summary>
        public event Action<int> VerifyWindowRequested;

        /// <summary>
        /// Clearing the old note and check means that, once the run finishes, only the new outcome
        /// can show. This rebuilds whenever the windows tab is current, without the page check the
        /// two finishing methods make.
        /// </summary>
        public void SliceCheckStarted(int days)
        {
            _sliceRunning.Add(days);
            _sliceNotes.Remove(days);
            _sliceChecks.Remove(days);
            if (_resultTab == "windows")
                BuildResultBody();
        }

        public void ShowSliceCheck(OmSliceCheck check)
        {
            _sliceRunning.Remove(check.Days);
            // Replaces any earlier check for the same length.
            _sliceChecks[check.Days] = check;
            if (_resultTab == "windows" && _page == OmPage.Results)
                BuildResultBody();
        }

        public void ShowSliceCheckFailed(int days, string message)
        {
            _sliceRunning.Remove(days);
            // The failure message is shown only while no check is stored for that length, because
            // the row prefers running, then a check, then a note.
            _sliceNotes[days] = message;
            if (_resultTab == "windows" && _page == OmPage.Results)
                BuildResultBody();
        }

        /// <summary>
        /// One row per shorter window, with a button that runs the real test of
        /// that length and the outcome of the comparison.
        /// </summary>
        private UIElement BuildSliceChecks(List<OmWindow> windows, OmWindow longest)
        {
            StackPanel panel = new StackPanel();
            panel.Children.Add(Label("ARE THESE WINDOWS WHAT A RUN OF THAT LENGTH WOULD HAVE MADE?"));
            panel.Children.Add(Muted("Each window is cut out of the one run by date. That is right if the engine makes each day's trades from that day alone, which its source says it does. This runs the real shorter test once and compares it with the window, trade for trade.", 11));
            // A real shorter test can be sent only for a live run not loaded from a file, with a
            // Setup and a non-blank alert configuration.
            bool canVerify = _run != null && !_run.FromFile && _run.Setup != null && !string.IsNullOrWhiteSpace(_run.AlertConfig);
            // Windows that are unavailable, or not shorter than the longest, get no row.
            foreach (OmWindow window in windows.Where(x => x.Available && x.Days < longest.Days))
            {
                // A per-iteration local, so each button's click handler raises its own length.
                int days = window.Days;
                Grid row = new Grid { Margin = new Thickness(0, 10, 0, 0) };
                row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
                row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
                Button verify = new Button
                {
                    Content = "Run a real " + days + "-day test",
                    Style = S("Mc.Button"),
                    Padding = new Thickness(12, 5, 12, 5),
                    Margin = new Thickness(0, 0, 14, 0),
                    Focusable = false,
                    IsEnabled = canVerify && !_sliceRunning.Contains(days)
                };
                AutomationProperties.SetAutomationId(verify, "Verify" + days);
                verify.ToolTip = canVerify
                    ? "Sends a " + days + "-day test of the same setup and compares what it finds with this window."
                    : "Only a test run from this window can be checked: a file does not say what it was made with.";
                verify.Click += (sender, e) => VerifyWindowRequested?.Invoke(days);
                TextBlock status = new TextBlock { TextWrapping = TextWrapping.Wrap, VerticalAlignment = VerticalAlignment.Center };
                Grid.SetColumn(status, 1);
                OmSliceCheck check;
                string note;
                // The row shows, in priority order: running, then a stored check, then a failure
                // note, then "Not checked yet."
                if (_sliceRunning.Contains(days))
                {
                    status.Text = "Running…";
                }
                else if (_sliceChecks.TryGetValue(days, out check))
                {
                    // At most four examples are listed from each side. The count clauses appear
                    // only when their counts are above zero.
                    status.Text = check.Identical
                        ? "Identical: the real " + days + "-day run made the same " + check.RealCount + " trades, at the same prices."
                        : "NOT identical: the real run made " + check.RealCount + " trades and the window has " + check.SliceCount
                          + " (" + check.Common + " in common). "
                          + (check.OnlyInRealCount > 0 ? check.OnlyInRealCount + " only in the real run, e.g. " + string.Join(", ", check.OnlyInReal.Take(4)) + ". " : "")
                          + (check.OnlyInSliceCount > 0 ? check.OnlyInSliceCount + " only in the window, e.g. " + string.Join(", ", check.OnlyInSlice.Take(4)) + ". " : "")
                          + (check.ExitPriceDiffers > 0 ? check.ExitPriceDiffers + " closed at a different price. " : "");
                    // Green or red comes by resource reference, so the colour follows the theme.
                    status.SetResourceReference(TextBlock.ForegroundProperty, check.Identical ? "GainBrush" : "LossBrush");
                }
                else if (_sliceNotes.TryGetValue(days, out note))
                {
                    status.Text = note;
                }
                else
                {
                    status.Text = "Not checked yet.";
                }
                row.Children.Add(verify);
                row.Children.Add(status);
                panel.Children.Add(row);
            }
            return Card(panel, null);
        }

        public JObject BuildLabResult(bool keeper)
        {
            // Returns null rather than a partial result when there is no run or no computed
            // figures yet.
            if (_run == null || _quant == null)
                return null;
            // The run's own Setup is used when present; otherwise the view's current setup goes
            // into the result.
            OmSetup setup = _run.Setup ?? _s.Setup;
            JObject result = OmLabResult.ToJson(_run.Name, _run.AlertConfig, setup, _s.Sizing, _quant, DateTime.Now);
            // "reconciledToEngine" is written only when a reconciliation was actually compared, so
            // its absence means no comparison was made, not a failed one.
            result["keeper"] = keeper;
            if (_run.Reconciliation != null && _run.Reconciliation.Compared)
                result["reconciledToEngine"] = _run.Reconciliation.Reconciled;
            return result;
        }

        /// <summary>
        /// Null until quant figures exist; otherwise it passes on their verdict.
        /// </summary>
        public OmVerdict Verdict
        {
            get { return _quant != null ? _quant.Verdict : null; }
        }
    }
}
