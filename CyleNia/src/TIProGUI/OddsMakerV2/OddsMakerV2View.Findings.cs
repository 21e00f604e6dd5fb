/*
 * Builds the WPF content for the results page: a detail card for one scan finding, a list of
 * checks comparing date-cut windows with real shorter runs, and a JSON lab entry for the current
 * result. The finding card reads one finding plus run-wide figures from the scan. Its buttons
 * either raise RangeRequested or ReplicationRequested, or change the breakdown state and rebuild
 * the body. Slice-check state lives in three collections keyed by window length in days:
 * SliceCheckStarted marks a length as running and clears its old outcome, then ShowSliceCheck or
 * ShowSliceCheckFailed clears the running mark and stores the result. Every button's enabled state
 * is read from these collections at build time, so it changes only when the body is rebuilt.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Runtime.CompilerServices;
using System.Windows.Automation;
using System.Windows.Documents;
using System.Windows.Ink;
using System.Windows.Media.Animation;
using System.ComponentModel;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using CyleNia.MiscSupport;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace CyleNia.TIProGUI.OddsMakerV2
{
    public partial class OddsMakerV2View : UserControl, IDisposable
    {
        /// <summary>
        /// Stacks the finding's paragraphs in reading order (title, warnings, plain figures,
        /// inference, robustness, replication, actions) and wraps them in a card; each Children.Add
        /// decides where a paragraph appears, so reordering these calls reorders the page.
        /// </summary>
        private UIElement FindingDetail(OmScanFinding f)
        {
            StackPanel p = new StackPanel();
            p.Children.Add(new TextBlock
            {
                Text = f.Column.Description + ", " + f.RangeText,
                FontWeight = FontWeights.SemiBold, FontSize = 14,
                Margin = new Thickness(0, 0, 0, 6)
            });

            // The disagreement warning comes straight after the title, so it is read before any of
            // the figures it calls unreliable; the wording flips between "worse" and "better" on
            // the sign of T.
            if (f.ReadingsDisagree)
            {
                Border w = new Border
                {
                    CornerRadius = new CornerRadius(6), Padding = new Thickness(10, 6, 10, 6),
                    Margin = new Thickness(0, 0, 0, 8)
                };
                // A resource reference rather than a fixed brush, so the background follows
                // whatever AccentBrushSoft resolves to, including after a theme change.
                w.SetResourceReference(Border.BackgroundProperty, "AccentBrushSoft");
                w.Child = new TextBlock
                {
                    TextWrapping = TextWrapping.Wrap,
                    Text = "THE DOLLAR AND PERCENT READINGS DISAGREE: UNRELIABLE. The capped, day-adjusted t " +
                           "says the group did " + (f.T < 0 ? "worse" : "better") +
                           " than the rest, but the profit factor or the average move of the plain results " +
                           "says the opposite. A few huge moves decide the plain numbers."
                };
                p.Children.Add(w);
            }
            // Only MayDiffer gets a boxed warning here; the other fidelity states get a plain line
            // near the end of the card.
            if (f.Fidelity == OmFidelity.MayDiffer)
            {
                Border w = new Border
                {
                    CornerRadius = new CornerRadius(6), Padding = new Thickness(10, 6, 10, 6),
                    Margin = new Thickness(0, 0, 0, 8)
                };
                w.SetResourceReference(Border.BackgroundProperty, "AccentBrushSoft");
                w.Child = new TextBlock
                {
                    TextWrapping = TextWrapping.Wrap,
                    Text = "MAY NOT MATCH THE LIVE FILTER. This kind of column is anchored to a daily " +
                           "figure, and the value in the file is not always what the filter tested when " +
                           "the alert fired. In September a range chosen this way had a profit factor of " +
                           "1.5 in the file and 0.57 when it was run."
                };
                p.Children.Add(w);
            }

            // Plain words first: what the group is, and what it earned against what the rest did, each
            // trade being kept whole. The inference about luck is further down the page.
            Action<string> line = delegate (string text)
            {
                // Each call appends one wrapped paragraph, so the sequence of line(...) calls
                // below is the order the reader sees.
                p.Children.Add(new TextBlock
                {
                    Text = text, TextWrapping = TextWrapping.Wrap,
                    Margin = new Thickness(0, 0, 0, 4)
                });
            };
            // Profit-target stops cap each trade at a fixed gain, so a plain profit factor next to them would
            // say "infinity" and look broken; the contrast and the capped figure say what it was always
            // meant to say.
            Func<double, string> pfText = delegate (double v) { return OmQuant.Pf(v).Replace("no losses", "∞"); };
            // Only the shuffle sentence uses this: a DayLevel finding counts its units as days,
            // any other family as trades.
            string unitName = f.Family == OmScanFamily.DayLevel ? " days" : " trades";
            // Lowest is tested before highest, so a group flagged as both reads "the lowest
            // values". KeptShare is a fraction shown as a whole percent, e.g. 0.237 becomes "24%".
            line("Group " + f.GroupNumber + " of " + f.GroupCount + " groups of this filter, by value (" +
                 (f.LowestObserved ? "the lowest values" : f.HighestObserved ? "the highest values" : "a middle group") +
                 "). In the group: " + f.Trades.ToString("N0", CultureInfo.CurrentCulture) + " trades on " + f.Days +
                 " days in " + f.Symbols + " names (" + (f.KeptShare * 100).ToString("0", CultureInfo.CurrentCulture) +
                 "% of the run). With every trade the same size: profit factor " + pfText(f.PfIn) + " against " +
                 pfText(f.PfOut) + " for the rest, and an average move of " + Signed(f.AvgIn, "0.00") +
                 "% a trade against " + Signed(f.AvgOut, "0.00") + "%. In dollars at your sizing: " +
                 Money(f.TotalIn, 0, true) + " in the group and " + Money(f.TotalOut, 0, true) + " outside it.");
            // The left-out count is the run's trades minus the group's, e.g. 12,000 minus 1,500
            // gives 10,500. Its profit factor is PfOut, because "the rest" and "leaving the group
            // out" are the same trades.
            line("Keeping only the group would keep " + f.Trades.ToString("N0", CultureInfo.CurrentCulture) +
                 " of the run's " + _scan.Trades.ToString("N0", CultureInfo.CurrentCulture) + " trades; leaving it " +
                 "out would keep " + (_scan.Trades - f.Trades).ToString("N0", CultureInfo.CurrentCulture) +
                 " (profit factor " + pfText(f.PfOut) + " with every trade the same size).");
            // Chance is the share of shuffles in which any filter of this family reached this
            // difference, so it accounts for the search across all groups rather than for this
            // group alone. T is shown to one decimal.
            line("In " + Percent(f.Chance) + " of the shuffles some filter of this kind looked at least " +
                 "this different from the rest (t = " + f.T.ToString("0.0", CultureInfo.CurrentCulture) + " here, on " +
                 f.Units.ToString("N0", CultureInfo.CurrentCulture) + unitName + "). " +
                 (f.Family == OmScanFamily.TradeLevel ? "Each result is relative to the same day's other trades."
                                                      : "Each day is one observation."));
            // A NaN TimeCorr means no time comparison was made, and the whole time paragraph is
            // left out.
            if (!double.IsNaN(f.TimeCorr))
            {
                // The test is strict: a ChanceCell of exactly 0.05 reads as "does not hold up".
                // The format gives a sign on nonzero values, e.g. 0.314 shows as "+0.31" and -0.2
                // as "-0.20".
                bool holds = f.ChanceCell < 0.05;
                line("The time of the entry: this filter's values rank " +
                     f.TimeCorr.ToString("+0.00;-0.00;0.00", CultureInfo.CurrentCulture) +
                     " with the time of the entry" + (f.TimeProxy ? ", so it is mostly a time-of-day stand-in " +
                     "(change from the open, today's range and the like grow with the clock). " : ". ") +
                     "Read again against the other trades of the same day and the same " +
                     _scan.TimeBucketMinutes + " minutes, the same group has t = " +
                     f.TCell.ToString("0.0", CultureInfo.CurrentCulture) + " and a chance of " +
                     Percent(f.ChanceCell) + ": " + (holds
                         ? "it holds up (luck alone reaches " + _scan.BarWithinDayCell.ToString("0.0", CultureInfo.CurrentCulture) +
                           " in 5% of the shuffles)."
                         : "it does not hold up, so treat it as the clock."));
            }
            // Compares the group's entry prices with the whole run, then repeats both profit
            // factors without trades under PriceTenth, the run's cheapest-tenth cutoff, so a
            // result that rests on sub-dollar stocks shows up.
            line("Entry prices in the group: median " + Money(f.MedianPrice, 2, false) + ", " +
                 OmQuant.Pct(f.ShareUnder1) + " under $1 and " + OmQuant.Pct(f.ShareUnder2) + " under $2 (the whole " +
                 "run: median " + Money(_scan.RunMedianPrice, 2, false) + ", " + OmQuant.Pct(_scan.RunShareUnder1) +
                 " under $1). Without the run's cheapest tenth (under " + Money(f.PriceTenth, 2, false) +
                 "): profit factor " + pfText(f.PfInDropped) + " against " + pfText(f.PfOutDropped) + " on " +
                 f.TradesInDropped.ToString("N0", CultureInfo.CurrentCulture) + " and " +
                 f.TradesOutDropped.ToString("N0", CultureInfo.CurrentCulture) + " trades. The spread is not in the " +
                 "file, and a percent move of a stock under a dollar is mostly spread and tick size.");
            // When TopDayShare is NaN the best-day sentence is dropped and the paragraph ends
            // after the capped figure.
            line("Without its single best trade the group's profit factor is " + pfText(f.PfInWithoutBest) +
                 "; with every result capped, " + pfText(f.PfInCapped) + (double.IsNaN(f.TopDayShare)
                     ? "." : ". Its best day made " + OmQuant.Pct(f.TopDayShare) + " of what its winning days made."));
            // Each half whose profit factor is NaN reads "too few trades" instead of a figure.
            // SplitDay is formatted as month and day in the user's culture.
            line("In the first half of the run (before " + _scan.SplitDay.ToString("MMM d", CultureInfo.CurrentCulture) + "): " +
                 (double.IsNaN(f.PfFirstHalf) ? "too few trades" : "profit factor " + pfText(f.PfFirstHalf) +
                 " on " + f.TradesFirstHalf + " trades") + ". In the second half: " +
                 (double.IsNaN(f.PfSecondHalf) ? "too few trades" : "profit factor " + pfText(f.PfSecondHalf) +
                 " on " + f.TradesSecondHalf + " trades") + ". That is a description: the split was not part " +
                 "of the search, and a filter with nothing in it passes a test like this a good part of the time.");
            // MayDiffer already has its warning box above; any other fidelity value adds no line
            // here.
            if (f.Fidelity == OmFidelity.MatchesLive)
                line("This column reproduced the live filter when it was checked against real runs.");
            else if (f.Fidelity == OmFidelity.WasNotChecked)
                line("This column has not been checked against the live filter.");

            // Whether the same observation holds on a results file from another run, or that it has
            // not been seen on one. One observation is not an edge; the same one on a second file is.
            string key = ReplicationKey(f);
            OmReplication check;
            TextBlock held = new TextBlock
            {
                TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 0, 0, 4),
                FontWeight = FontWeights.SemiBold
            };
            // Without a stored replication result the card says only that it has not been
            // replicated; the file name falls back to an empty string when no file is stored under
            // the key.
            if (_replications.TryGetValue(key, out check))
            {
                string file = _replicationFiles.ContainsKey(key) ? _replicationFiles[key] : "";
                // A missing column or fewer than two trades on either side cannot be compared, so
                // it counts as not replicated and shows the check's own message.
                if (!check.ColumnFound || check.TradesIn < 2 || check.TradesOut < 2)
                {
                    held.Text = "Not replicated on another run. " + check.Message;
                }
                else
                {
                    // The outcomes are tested in order Holds, Conflicting, SameDirection, so a
                    // check that both holds and conflicts reads "Seen again". The conflict message
                    // is appended only for conflicting checks.
                    held.Text = (check.Holds ? "Seen again in " :
                                 check.Conflicting ? "Not replicated (the readings disagree) in " :
                                 check.SameDirection ? "Pointed the same way, but not clearly, in " :
                                 "Did not hold in ") + file + ": " +
                        check.TradesIn.ToString("N0", CultureInfo.CurrentCulture) + " trades in the range, profit " +
                        "factor " + pfText(check.PfIn) + " against " + pfText(check.PfOut) + " for the rest, " +
                        "average " + Signed(check.AvgIn, "0.00") + "% against " + Signed(check.AvgOut, "0.00") +
                        "%, t = " + check.T.ToString("0.0", CultureInfo.CurrentCulture) + ". " +
                        (check.Conflicting ? check.Message + " " : "") + "A second observation, not a proof.";
                }
            }
            else
            {
                held.Text = "Not replicated on another run.";
            }
            p.Children.Add(held);

            // Both range choices below are built before any button, and a button is added only
            // when its choice is not null.
            WrapPanel actions = new WrapPanel { Margin = new Thickness(0, 6, 0, 0) };
            // The two sides of the filter, each dropping one group and keeping the rest: "Test" this
            // range is the fit's finding, "test without it" is the robustness question, and nothing
            // in between needs a different control.
            OmRangeChoice keep = OmOptimize.KeepGroup(f.Column.InternalCode, f.Column.Description,
                f.GroupMin, f.GroupMax, f.LowestObserved, f.HighestObserved);
            // Leaving the group out is bounded by the neighbouring groups, PrevMax below and
            // NextMin above. When both bounds are set the choice is two ranges, which the tooltip
            // spells out as "at least" Min "or at most" Max.
            OmRangeChoice leave = OmOptimize.LeaveOutGroup(f.Column.InternalCode, f.Column.Description,
                f.PrevMax, f.NextMin, f.LowestObserved, f.HighestObserved);
            if (keep != null)
            {
                Button use = new Button
                {
                    Content = "Test this range…", Style = S("Mc.Button"),
                    Padding = new Thickness(14, 7, 14, 7), Margin = new Thickness(0, 0, 8, 6), Focusable = false,
                    ToolTip = "Puts only this group on the strategy, so a real test can be run with it. " +
                              "It does not run anything."
                };
                AutomationProperties.SetAutomationId(use, "TestRange");
                // The delegate captures the choice built for this render, so a click sends exactly
                // the range that the card describes.
                use.Click += delegate { RangeRequested?.Invoke(keep); };
                actions.Children.Add(use);
            }
            if (leave != null)
            {
                Button rest = new Button
                {
                    Content = "Test without this range…", Style = S("Mc.Button"),
                    Padding = new Thickness(14, 7, 14, 7), Margin = new Thickness(0, 0, 8, 6), Focusable = false,
                    ToolTip = "Puts everything except this group on the strategy, so a real test can be " +
                              "run with it." + (leave.Min.HasValue && leave.Max.HasValue
                                  ? " It is two ranges (at least " + OmOptimize.Format(leave.Min.Value) +
                                    " or at most " + OmOptimize.Format(leave.Max.Value) + ")." : "")
                };
                AutomationProperties.SetAutomationId(rest, "TestWithout");
                rest.Click += delegate { RangeRequested?.Invoke(leave); };
                actions.Children.Add(rest);
            }
            // IsEnabled is read from the running set when the card is built, so the button stays
            // as it is until the next rebuild.
            Button other = new Button
            {
                Content = "Check on another results file…", Style = S("Mc.Button"),
                Padding = new Thickness(14, 7, 14, 7), Margin = new Thickness(0, 0, 8, 6), Focusable = false,
                IsEnabled = !_replicationRunning.Contains(key),
                ToolTip = "Reads a results file of another run (another strategy or another period, made " +
                          "with the same filter) and shows what this range did there."
            };
            AutomationProperties.SetAutomationId(other, "CheckAnotherFile");
            other.Click += delegate
            {
                // The key is marked as running before the event is raised, so any rebuild during
                // or after the request draws this button disabled and the same check is not sent
                // twice.
                _replicationRunning.Add(key);
                ReplicationRequested?.Invoke(f);
            };
            actions.Children.Add(other);
            Button look = new Button
            {
                Content = "Look at this filter", Style = S("Mc.Button"),
                Padding = new Thickness(14, 7, 14, 7), Margin = new Thickness(0, 0, 8, 6), Focusable = false,
                ToolTip = "Opens the filter in Other Filters (whose groups are of equal width, not equal " +
                          "size), on the group its values fall in."
            };
            AutomationProperties.SetAutomationId(look, "LookAtFilter");
            look.Click += delegate
            {
                // All of the breakdown fields are set before BuildResultBody, which reads them.
                // Clearing Interval and selecting from GroupMin opens the equal-width view on the
                // group that holds this finding's lowest value.
                _breakdown.Report = "column";
                _breakdown.Column = f.Column.Header;
                _breakdown.Interval = null;
                _breakdown.SelectFrom = f.GroupMin;
                BuildResultBody();
            };
            actions.Children.Add(look);
            p.Children.Add(actions);

            // The card gets a zero thickness, unlike the slice-check card, which passes null.
            return Card(p, new Thickness(0));
        }

        /// <summary>
        /// Carries the window length in days. Each "Run a real test" button raises it with its own
        /// length.
        /// </summary>
        public event Action<int> VerifyWindowRequested;

        /// <summary>
        /// Clears both the stored check and the failure note for this length, so while it runs no
        /// stale verdict can come before "Running…". Unlike the two result methods, the rebuild
        /// here tests only the tab, not the page.
        /// </summary>
        public void SliceCheckStarted(int days)
        {
            _sliceRunning.Add(days);
            _sliceNotes.Remove(days);
            _sliceChecks.Remove(days);
            if (_resultTab == "windows")
                BuildResultBody();
        }

        /// <summary>
        /// Storing by Days replaces any earlier check of the same length; the running mark is
        /// removed so the verdict shows instead of "Running…".
        /// </summary>
        public void ShowSliceCheck(OmSliceCheck check)
        {
            _sliceRunning.Remove(check.Days);
            _sliceChecks[check.Days] = check;
            if (_resultTab == "windows" && _page == OmPage.Results)
                BuildResultBody();
        }

        /// <summary>
        /// The message is shown as the verdict text until a later check of this length starts and
        /// clears it.
        /// </summary>
        public void ShowSliceCheckFailed(int days, string message)
        {
            _sliceRunning.Remove(days);
            _sliceNotes[days] = message;
            if (_resultTab == "windows" && _page == OmPage.Results)
                BuildResultBody();
        }

        /// <summary>
        /// Lists one row per available window shorter than the longest one; the longest window and
        /// any as long as it get no row.
        /// </summary>
        private System.Windows.UIElement BuildSliceChecks(
            List<OmWindow> windows, OmWindow longest)
        {
            StackPanel p = new StackPanel();
            p.Children.Add(Label("ARE THESE WINDOWS WHAT A RUN OF THAT LENGTH WOULD HAVE MADE?"));
            p.Children.Add(Muted("Each window is cut out of the one run by date. That is right if the engine " +
                "makes each day's trades from that day alone, which its source says it does. This runs the " +
                "real shorter test once and compares it with the window, trade for trade.", 11));

            // The shorter test belongs to the whole selection, so only a test actually run from this window
            // can be checked against it. A file of trades does not say what it was made with.
            bool onTheWindow = _run != null && !_run.FromFile && _run.Setup != null
                               && !string.IsNullOrWhiteSpace(_run.AlertConfig);

            // Windows with Available false are skipped entirely, with no row and no button.
            foreach (OmWindow w in windows.Where(x => x.Available && x.Days < longest.Days))
            {
                // A local copy of the length, which the click delegate and the automation id use
                // for this row.
                int days = w.Days;

                // Full width now that it sits on its own row under the numbers: a little air above
                // it, and the buttons and the result line kept together.
                Grid row = new Grid { Margin = new Thickness(0, 10, 0, 0) };
                // The auto column sizes to the button and the star column takes the remaining
                // width, so a long verdict wraps beside the button rather than under it.
                row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
                row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });

                // Enabled only for a run started from this window's setup and when no check of
                // this length is already running; the tooltip says why when it is disabled.
                Button go = new Button
                {
                    Content = "Run a real " + days + "-day test", Style = S("Mc.Button"),
                    Padding = new Thickness(12, 5, 12, 5), Margin = new Thickness(0, 0, 14, 0),
                    Focusable = false, IsEnabled = onTheWindow && !_sliceRunning.Contains(days),
                    ToolTip = onTheWindow
                        ? "Sends a " + days + "-day test of the same setup and compares what it finds " +
                          "with this window."
                        : "Only a test run from this window can be checked: a file does not say what it was " +
                          "made with."
                };
                AutomationProperties.SetAutomationId(go, "Verify" + days);
                go.Click += delegate { VerifyWindowRequested?.Invoke(days); };

                TextBlock verdict = new TextBlock
                {
                    TextWrapping = TextWrapping.Wrap, VerticalAlignment = VerticalAlignment.Center
                };
                Grid.SetColumn(verdict, 1);
                // The verdict is chosen in this order: running, stored check, failure note, then
                // not checked. SliceCheckStarted clears the other two, so "Running…" is never
                // hidden by an old result.
                if (_sliceRunning.Contains(days))
                {
                    verdict.Text = "Running…";
                }
                else if (_sliceChecks.TryGetValue(days, out OmSliceCheck check))
                {
                    // Counts of zero are left out, and each side lists at most four examples. For
                    // example, a real run of 40 trades and a window of 38 with 36 in common and 4
                    // only in the real run reads "…40 trades and the window has 38 (36 in common).
                    // 4 only in the real run, e.g. a, b, c, d."
                    verdict.Text = check.Identical
                        ? "Identical: the real " + days + "-day run made the same " + check.RealCount +
                          " trades, at the same prices."
                        : "NOT identical: the real run made " + check.RealCount + " trades and the window has " +
                          check.SliceCount + " (" + check.Common + " in common). " +
                          (check.OnlyInRealCount > 0 ? check.OnlyInRealCount + " only in the real run, e.g. " +
                           string.Join(", ", check.OnlyInReal.Take(4)) + ". " : "") +
                          (check.OnlyInSliceCount > 0 ? check.OnlyInSliceCount + " only in the window, e.g. " +
                           string.Join(", ", check.OnlyInSlice.Take(4)) + ". " : "") +
                          (check.ExitPriceDiffers > 0 ? check.ExitPriceDiffers + " closed at a different price. "
                           : "");
                    // The colour comes from a resource: GainBrush when the trades match, LossBrush
                    // when they do not.
                    verdict.SetResourceReference(TextBlock.ForegroundProperty,
                        check.Identical ? "GainBrush" : "LossBrush");
                }
                else if (_sliceNotes.TryGetValue(days, out string note))
                {
                    verdict.Text = note;
                }
                else
                {
                    verdict.Text = "Not checked yet.";
                }
                row.Children.Add(go);
                row.Children.Add(verdict);
                p.Children.Add(row);
            }
            return Card(p, null);
        }

        /// <summary>
        /// A lab entry for this result, or null when there is nothing to file.
        ///
        /// <paramref name="keeper"/> is whether it should count as evidence later: false for a
        /// diagnostic run (no strategy, or a deliberately varied fit), so the lab can keep the row
        /// visible without the verdict weighing it in.
        /// </summary>
        public JObject BuildLabResult(bool keeper)
        {
            // Without a run or its computed statistics there is nothing to file, and the caller
            // gets null.
            if (_run == null || _quant == null) return null;
            // A file has no setup of its own, so the settings' setup stands in for it.
            OmSetup setup = _run.Setup ?? _s.Setup;
            // The entry is stamped with local time from DateTime.Now, not UTC.
            JObject r = OmLabResult.ToJson(_run.Name, _run.AlertConfig, setup, _s.Sizing,
                _quant, DateTime.Now);
            // The keeper flag is stored on every entry, whether true or false, so the lab can tell
            // diagnostic rows from evidence.
            r["keeper"] = keeper;
            // The engine's own statistics, when this run was compared with them: each tool counts
            // work differently, so the labs say which of the two numbers they filed.
            if (_run.Reconciliation != null && _run.Reconciliation.Compared)
                r["reconciledToEngine"] = _run.Reconciliation.Reconciled;
            // reconciledToEngine is present only when a comparison with the engine was made; its
            // absence means no comparison, not a failed one.
            return r;
        }

        /// <summary>The grade to file, or null when the run has no trades to grade.</summary>
        public OmVerdict Verdict => _quant == null ? null : _quant.Verdict;
    }
}
