/*
 * Builds three result tabs for the view (the day-by-day curve, entries by New York time of day,
 * and the coach verdict) and runs the automatic improvement loop. The curve and time tabs read the
 * longest window in `_quant` when there is one; the coach tab reads `_coach`, which `AnalyzeCoach`
 * sets from the loaded trades. Auto work starts in `StartAutoWork`, which may wait for the
 * strategy's filters, and `BeginAutoWork` may first ask for one run with all columns. Each
 * candidate from `OmAutoWork.Next` is sent out through `FilterRunRequested` or `RunRequested`. The
 * result comes back through `TakeAutoWorkRun`, which schedules the next step until the work is
 * done, reaches a shippable result or is ended by `EndAutoWork`.
 */
#nullable disable
using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Shapes;
using System.Windows.Threading;
using Microsoft.Win32;
using System.Windows.Interop;
using CyleNia.ZenbeLio;
using Color = System.Windows.Media.Color;
using WinFormsKeys = System.Windows.Forms.Keys;
using WpfKeyboard = System.Windows.Input.Keyboard;
using WinFormsKeyEventArgs = System.Windows.Forms.KeyEventArgs;

namespace CyleNia.TIProGUI.OddsMakerV2
{
    public partial class OddsMakerV2View : UserControl, IDisposable
    {
        /// <summary>
        /// Returns only a short message when there is no quant result or no longest window;
        /// otherwise it stacks the cumulative curve, a text summary of its shape, a bar per day and
        /// a calendar.
        /// </summary>
        private UIElement BuildCurveTab()
        {
            var stack = new StackPanel();
            if (_quant == null || _quant.Longest == null)
            {
                stack.Children.Add(Muted("There is nothing to draw: the run returned no trades.", 13));
                return stack;
            }

            var window = _quant.Longest;
            var shape = window.Shape;

            var bands = new List<OmBand>();
            var marks = new List<OmMark>();
            if (_quant.Split.Available)
            {
                // FindIndex gives the first day on or after the split day, or -1 if none. Only an
                // index above 0 draws the band, so a split on the first day or past the end shows
                // nothing. Example: days Mon, Tue, Wed, Thu with the split on Wed give index 2 and
                // a band from 2 to 3.
                int split = shape.Days.FindIndex(d => d >= _quant.Split.SplitDay);
                if (split > 0)
                {
                    bands.Add(new OmBand { From = split, To = shape.Days.Count - 1, Label = "out of sample" });
                    marks.Add(new OmMark { Index = split, Label = "split " + _quant.Split.SplitDay.ToString("MMM d", CultureInfo.CurrentCulture) });
                }
            }
            // The peak is marked only when it is not the last point and more than 5% of it was
            // given back. Example: a peak at index 3 of 10 days with a giveback of 0.2 is marked.
            if (shape.PeakIndex >= 0 && shape.PeakIndex < shape.Days.Count - 1 && shape.GivebackShare > 0.05)
                marks.Add(new OmMark { Index = shape.PeakIndex, Label = "peak " + Money(shape.Peak, 0), BrushKey = "GainBrush" });

            // `Cumulative` and `Days` share indices, so point i is labelled and described by day
            // i; `Describe` returns null for an index past the days.
            var curve = new OmChart
            {
                Kind = OmChartKind.Lines,
                Height = 250,
                Baseline = 0,
                Title = "Result so far, day by day (" + window.Days + " days)",
                Bands = bands,
                Marks = marks,
                Series = new List<OmSeries>
                {
                    new OmSeries { Name = "Result", Values = shape.Cumulative.ToArray(), BrushKey = "AccentBrush", Thickness = 1.9, Fill = true },
                },
                Labels = shape.Days.Select(d => d.ToString("MM/dd", CultureInfo.CurrentCulture)).ToList(),
                Describe = i => i < shape.Days.Count
                    ? shape.Days[i].ToString("ddd MMM d", CultureInfo.CurrentCulture) + "\nResult so far " + Money(shape.Cumulative[i], 0, true)
                    : null,
            };
            stack.Children.Add(ChartCard(curve));

            var shapeText = new StackPanel();
            shapeText.Children.Add(Label("THE SHAPE"));
            var bits = new List<string>();
            // A NaN share means the thirds could not be measured, so the sentence is left out
            // rather than printing NaN.
            if (!double.IsNaN(shape.FirstThirdShare))
                bits.Add("The first third of the days made " + OmQuant.Pct(shape.FirstThirdShare) + " of the result, and the last third " + OmQuant.Pct(shape.LastThirdShare) + "." + (shape.FrontLoaded ? " That is front-loaded: the curve rose and then went flat." : ""));
            // The date is added only for a valid peak index. A giveback above 0.5% is reported as
            // a share, otherwise the text says it ended at its peak. A 2% giveback is named here
            // but gets no chart mark, since the mark needs more than 5%.
            if (shape.Peak > 0)
                bits.Add("The peak was " + Money(shape.Peak, 0, true) + (shape.PeakIndex >= 0 && shape.PeakIndex < shape.Days.Count ? " on " + shape.Days[shape.PeakIndex].ToString("MMM d", CultureInfo.CurrentCulture) : "") + (shape.GivebackShare > 0.005 ? "; " + OmQuant.Pct(shape.GivebackShare) + " of it was given back by the end." : "; it ended at its peak."));
            if (shape.MaxDrawdown > 0)
                bits.Add("The deepest fall from a high was " + Money(shape.MaxDrawdown, 0) + ".");
            // This sentence is always added, so the shape card is never empty even when every
            // other sentence is skipped.
            bits.Add("It entered on " + window.EntryDays + " of " + window.TradingDays + " days (" + window.TradesPerDay.ToString("0.#", CultureInfo.CurrentCulture) + " trades a day on average), and the number of trades a day varies by " + OmQuant.Pct(window.DailyCountCv) + " of its mean.");
            if (!double.IsNaN(window.TopTwoDayShare))
                bits.Add("The two best days made " + OmQuant.Pct(window.TopTwoDayShare) + " of what the winning days made.");
            foreach (var b in bits)
                shapeText.Children.Add(new TextBlock { Text = b, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 0, 0, 6) });
            stack.Children.Add(Card(shapeText));

            // Daily results come from `_equity`, limited to the window's inclusive From..To range.
            // Bar indices follow `dayList`, not `shape.Days`, so every lookup below goes through
            // `dayList`.
            var dayList = _equity.Series.Where(d => d.Day >= window.From && d.Day <= window.To).ToList();
            // Outlier marks are placed by matching the outlier's day in `dayList`. An outlier
            // missing from the list gets index -1 and is dropped by the Where filter.
            var bars = new OmChart
            {
                Kind = OmChartKind.Bars,
                Height = 190,
                Baseline = 0,
                Title = "Result of each day",
                Series = new List<OmSeries> { new OmSeries { Name = "Day", Values = dayList.Select(d => d.Profit).ToArray() } },
                Labels = dayList.Select(d => d.Day.ToString("MM/dd", CultureInfo.CurrentCulture)).ToList(),
                Marks = window.OutlierDays.Select(o => new OmMark
                {
                    Index = dayList.FindIndex(d => d.Day == o.Day),
                    Label = "outlier",
                    BrushKey = "WorkingBrush",
                }).Where(m => m.Index >= 0).ToList(),
                Describe = i => i < dayList.Count
                    ? dayList[i].Day.ToString("ddd MMM d", CultureInfo.CurrentCulture) + "\n" + Money(dayList[i].Profit, 0, true) + " · " + dayList[i].Trades + " trades"
                    : null,
            };
            // A click opens a day's trades only for a bar inside the list whose day has at least
            // one trade.
            bars.CategoryClicked += i =>
            {
                if (i < dayList.Count && dayList[i].Trades > 0)
                    SelectDay(dayList[i].Day);
            };
            stack.Children.Add(ChartCard(bars));

            stack.Children.Add(new TextBlock
            {
                Text = "Calendar (outlier days are ringed; click a day for its trades)",
                FontSize = 15,
                FontWeight = FontWeights.SemiBold,
                Margin = new Thickness(0, 12, 0, 8),
                TextWrapping = TextWrapping.Wrap,
            });
            // The same outlier days are passed as a set, so the calendar can ring them.
            stack.Children.Add(BuildCalendar(new HashSet<DateTime>(window.OutlierDays.Select(o => o.Day))));
            return stack;
        }

        /// <summary>
        /// Uses the longest window's trades when the quant result has one, otherwise every loaded
        /// trade.
        /// </summary>
        private UIElement BuildWhenTab()
        {
            var stack = new StackPanel();
            // `ExchangeClock` returns a converter; each entry time is converted before its minutes
            // since midnight are taken, so bins follow the exchange's clock, not the machine's.
            var exchange = OmCsv.ExchangeClock();
            var trades = _quant != null && _quant.Longest != null ? _quant.Longest.Trades : _run.Loaded.Trades;

            // Bins are 30 minutes wide and keyed by minute of the day, with names formatted as
            // "h:mm".
            var bins = OmBreakdown.ByTimeOfDay(trades, 30, 1, t => exchange(t.EntryTime).TimeOfDay.TotalMinutes, "h:mm");
            if (bins.Count == 0)
            {
                stack.Children.Add(Muted("There are no trades to bin.", 13));
                return stack;
            }
            stack.Children.Add(Muted("Entry time in New York, in half hours from the open. A run that opened the whole session (the default in Quant mode) shows every part of the day honestly; an entry window cuts the bins off at its ends.", 11));

            // The baseline sits at a profit factor of 1.0, where gross gains equal gross losses,
            // so bars read as above or below break-even.
            var chart = new OmChart
            {
                Kind = OmChartKind.Bars,
                Height = 220,
                Baseline = 1.0,
                ValueFormat = "N2",
                Title = "Profit factor of the trades entered in each half hour",
                Series = new List<OmSeries> { new OmSeries { Name = "Profit factor", Values = bins.Select(b => OmBreakdown.MetricValue(b, PerformanceMetric.PF, false)).ToArray() } },
                Labels = bins.Select(b => b.Main.Split('-')[0].Trim()).ToList(),
                Describe = i => i < bins.Count
                    ? bins[i].Main + " (New York)" + "\n" + bins[i].NumTrades + " trades · " + bins[i].WinRate.ToString("0.#", CultureInfo.CurrentCulture) + "% winners" + "\nProfit factor " + PfText(bins[i])
                    : null,
            };
            // Short labels keep only the text before the first '-' of a bin's name, so a range
            // shows only its start, while `Describe` shows the full name.
            stack.Children.Add(new Border { Style = S("Om.Card"), Padding = new Thickness(6), Margin = new Thickness(0, 10, 0, 12), Child = chart });

            // One grid row per bin, in the same order as the bars. The columns bind by property
            // name, so the strings given to `TextColumn` below must match `OmReportRow` property
            // names.
            var rows = bins.Select(b => new OmReportRow
            {
                Group = b.Main,
                Trades = b.NumTrades,
                WinRate = b.WinRate,
                ProfitFactor = PfText(b),
                AverageGain = b.AvgGainPercent,
                TotalGain = b.TotalDollars,
                Share = b.PercentOfTotal,
            }).ToList();
            var grid = NewGrid(rows);
            grid.MaxHeight = 420;
            grid.Columns.Add(TextColumn("Half hour (New York)", "Group", 200));
            grid.Columns.Add(TextColumn("Trades", "Trades", 70, "N0", right: true));
            grid.Columns.Add(TextColumn("Winners %", "WinRate", 84, "0.#", right: true));
            grid.Columns.Add(TextColumn("Profit factor", "ProfitFactor", 96, right: true));
            grid.Columns.Add(TextColumn("Average move %", "AverageGain", 110, "+0.###;-0.###;0", right: true, sign: true));
            grid.Columns.Add(TextColumn("Total $", "TotalGain", 100, "+#,##0;-#,##0;0", right: true, sign: true));
            grid.Columns.Add(TextColumn("% of trades", "Share", 88, "0.#", right: true));
            stack.Children.Add(new Border { Style = S("Om.Card"), Padding = new Thickness(0), Child = grid, ClipToBounds = true });
            return stack;
        }

        public OmCoachResult CoachResult => _coach;

        /// <summary>
        /// Sets `_coach` to null when there is no run or no trades, so the coach tab shows its
        /// empty message. Otherwise it grades the loaded trades with the current sizing, using the
        /// run's setup and falling back to the settings' setup.
        /// </summary>
        private void AnalyzeCoach()
        {
            if (_run == null || _run.Loaded == null || _run.Loaded.Trades.Count == 0)
            {
                _coach = null;
                return;
            }
            _coach = OmCoach.Analyze(_run.Loaded.Trades, _s.Sizing, _run.Setup ?? _s.Setup, MarketOpen, SessionMinutes, null);
        }

        /// <summary>
        /// Builds the coach tab: a header card with the grade badge, verdict and optional work
        /// button, then any banners and offer cards, then one card per fix.
        /// </summary>
        private UIElement BuildCoachTab()
        {
            var stack = new StackPanel();
            if (_coach == null || _coach.Trades == 0)
            {
                stack.Children.Add(Muted("There is nothing to coach: the run returned no trades.", 13));
                return stack;
            }

            // Good maps to the gain brush, Bad to the loss brush and any other grade to the
            // working brush. Badge border and text use the same key through resource references,
            // so a theme change recolours both.
            var gradeKey = _coach.Grade == OmCoachGrade.Good ? "GainBrush" : _coach.Grade == OmCoachGrade.Bad ? "LossBrush" : "WorkingBrush";
            var header = new Grid();
            header.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            header.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            var badge = new Border
            {
                CornerRadius = new CornerRadius(8),
                Padding = new Thickness(18, 8, 18, 8),
                Margin = new Thickness(0, 0, 16, 0),
                VerticalAlignment = VerticalAlignment.Top,
                BorderThickness = new Thickness(2),
            };
            badge.SetResourceReference(Border.BorderBrushProperty, gradeKey);
            var badgeText = new TextBlock { Text = _coach.Word, FontSize = 22, FontWeight = FontWeights.Bold, HorizontalAlignment = HorizontalAlignment.Center };
            badgeText.SetResourceReference(TextBlock.ForegroundProperty, gradeKey);
            AutomationProperties.SetAutomationId(badgeText, "CoachGrade");
            badge.Child = badgeText;
            header.Children.Add(badge);

            // Only non-warning fixes are counted for the verdict line; warnings still get their
            // own cards further down.
            int fixesFound = 0;
            foreach (var f in _coach.Fixes)
                if (!f.IsWarning) fixesFound++;
            var verdict = new StackPanel { VerticalAlignment = VerticalAlignment.Center };
            var verdictRow = new StackPanel { Orientation = Orientation.Horizontal };
            string verdictText = _coach.Grade == OmCoachGrade.Good ? "Works as tested."
                : _coach.Grade == OmCoachGrade.Bad ? "Losing after costs."
                : "Close. Needs work.";
            verdictRow.Children.Add(new TextBlock
            {
                Text = verdictText,
                FontSize = 20,
                FontWeight = FontWeights.SemiBold,
                VerticalAlignment = VerticalAlignment.Center,
            });
            // A small BETA badge appears only when the coach's thresholds are flagged as
            // placeholders.
            if (_coach.Thresholds != null && _coach.Thresholds.IsPlaceholder)
            {
                var beta = new Border
                {
                    CornerRadius = new CornerRadius(4),
                    Padding = new Thickness(6, 1, 6, 1),
                    Margin = new Thickness(10, 0, 0, 0),
                    VerticalAlignment = VerticalAlignment.Center,
                    BorderThickness = new Thickness(1),
                    ToolTip = "Placeholder rules: the lines between Bad, Needs work and Good, and when a change is suggested, are a starting point, not yet signed by Jordan Blake.",
                };
                beta.SetResourceReference(Border.BorderBrushProperty, "LineHoverBrush");
                var betaText = new TextBlock { Text = "BETA", FontSize = 9, FontWeight = FontWeights.SemiBold };
                betaText.SetResourceReference(TextBlock.ForegroundProperty, "TextMutedBrush");
                beta.Child = betaText;
                verdictRow.Children.Add(beta);
            }
            verdict.Children.Add(verdictRow);
            // Example: Good with 2 fixes reads "Ready to SIM trade. 2 ways it may get better.";
            // Bad or Needs work with 0 fixes reads "No single fix stands out."
            string verdictTail = _coach.Grade == OmCoachGrade.Good
                ? (fixesFound == 0
                    ? "Ready to SIM trade, or let the work try to make it better."
                    : "Ready to SIM trade. " + fixesFound + (fixesFound == 1 ? " way" : " ways") + " it may get better.")
                : fixesFound == 1 ? "1 fix found." : fixesFound == 0 ? "No single fix stands out." : fixesFound + " fixes found.";
            var verdictLine = Muted(verdictTail, 13);
            verdictLine.Margin = new Thickness(0, 2, 0, 0);
            verdictLine.ToolTip = _coach.Headline + " Judged after commission and " + Cents(_s.Sizing.SlippagePerShare) + " a share slippage.";
            verdict.Children.Add(verdictLine);
            // The filter count line is shown only when the loaded run added columns.
            if (_run != null && _run.Loaded != null && _run.Loaded.AddedColumns.Count > 0)
                verdict.Children.Add(DataLine("CyleNia checked " + _run.Loaded.AddedColumns.Count + " filters on every one of " + _coach.Trades.ToString("N0", CultureInfo.CurrentCulture) + " trades"));
            Grid.SetColumn(verdict, 1);
            header.Children.Add(verdict);

            // The work button needs a live run (not loaded from a file) with a setup and a chosen
            // strategy. It adds a third, auto-sized header column for itself.
            if (_run != null && !_run.FromFile && _run.Setup != null && !string.IsNullOrWhiteSpace(_config))
            {
                header.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
                var work = new Button
                {
                    Content = _coach.Grade == OmCoachGrade.Good ? "Improve it" : "Do the work for me",
                    Style = S("Mc.PrimaryButton"),
                    Padding = new Thickness(22, 9, 22, 9),
                    Focusable = false,
                    VerticalAlignment = VerticalAlignment.Center,
                    ToolTip = EstimateText(false) + " Every step by itself: up to 3 passes of up to 30 test runs, keeping only what is better on the last third of the days too" + (CanApplyToAlertWindow ? "; then puts it on your alert window (one click puts the old one back) and runs the test again." : "."),
                };
                AutomationProperties.SetAutomationId(work, "CoachDoTheWork");
                work.Click += (s, e) => StartFullAuto();
                var actions = new StackPanel { Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center };
                actions.Children.Add(TargetChip());
                actions.Children.Add(work);
                Grid.SetColumn(actions, 2);
                header.Children.Add(actions);
            }
            stack.Children.Add(Card(header));

            // Order of the inserts matters. Starting from [header], a work-done card goes to 0 and
            // then the banner goes to 0, giving [banner, work-done, header]. The SIM offer at
            // index 1 then lands after the banner. With no banner the result is [work-done, offer,
            // header]; with neither it is [header, offer].
            if (_workDone != null && _workDone.BestTag == _run)
                stack.Children.Insert(0, WorkDoneCard(_workDone));

            if (_appliedBanner)
                stack.Children.Insert(0, AppliedBanner());

            // SIM needs the same live run and setup as the work button, and also an alert
            // configuration on the run.
            bool canSim = CanStartSim && _run != null && !_run.FromFile && _run.Setup != null && !string.IsNullOrWhiteSpace(_run.AlertConfig);
            if (canSim && _coach.Grade == OmCoachGrade.Good && !_simOfferHidden)
                stack.Children.Insert(1, SimOfferCard());

            foreach (var fix in _coach.Fixes)
                stack.Children.Add(FixCard(fix));

            // When the offer was not put at the top (grade not Good, or hidden), it is shown here
            // either as the open card or as a button. The button sets `_simOfferOpen` and rebuilds
            // the result body so that card appears.
            if (canSim)
            {
                if (_coach.Grade != OmCoachGrade.Good || _simOfferHidden)
                {
                    if (_simOfferOpen)
                    {
                        stack.Children.Add(SimOfferCard());
                    }
                    else
                    {
                        var sim = new Button
                        {
                            Content = _coach.Grade == OmCoachGrade.Good ? "Start SIM trading in Brokerage Plus…" : "Start SIM trading anyway…",
                            Style = S("Mc.Button"),
                            Padding = new Thickness(14, 6, 14, 6),
                            HorizontalAlignment = HorizontalAlignment.Left,
                            Margin = new Thickness(0, 4, 0, 0),
                            Focusable = false,
                        };
                        AutomationProperties.SetAutomationId(sim, "CoachSimMore");
                        sim.Click += (s, e) => { _simOfferOpen = true; BuildResultBody(); };
                        stack.Children.Add(sim);
                    }
                }
            }

            return stack;
        }


        /// <summary>
        /// True while a work loop exists or a baseline run with all columns is pending;
        /// `StartAutoWork` refuses to start while this holds.
        /// </summary>
        public bool AutoWorking => _work != null || _workBaseline != null;

        public event Action<OmSetup, OmMode, string, List<OmRangeChoice>, List<OmFilterRemoval>> FilterRunRequested;
        public event Action<string> StrategyChangedByWork;
        public event Action<string, Action<List<OmStrategyFilter>>> StrategyFiltersRequested;
        public event Action<string, OmSetup, bool> ApplyToAlertWindowRequested;
        public event Action FullAutoStarted;
        public event Action UndoApplyRequested;
        public bool CanUndoApply { get; set; }
        /// <summary>
        /// Shows the reason. For a Good grade it also switches to the overview tab.
        /// </summary>
        public void ApplyHeldBack(string why)
        {
            ShowToast(why);
            if (_coach != null && _coach.Grade == OmCoachGrade.Good)
                SelectResultTab("overview");
        }

        public bool CanApplyToAlertWindow { get; set; }

        /// <summary>
        /// Does nothing without a loaded run with a setup, or while work is already going. It needs
        /// a chosen strategy and picks where the filters come from before starting.
        /// </summary>
        public void StartAutoWork()
        {
            if (_run == null || _run.Loaded == null || _run.Setup == null || AutoWorking)
                return;
            if (string.IsNullOrWhiteSpace(_config))
            {
                ShowToast("Choose a strategy first.");
                return;
            }
            // The base configuration prefers the run's own alert config over the one chosen now,
            // so the work improves the strategy that was actually tested.
            _workBaseConfig = string.IsNullOrWhiteSpace(_run.AlertConfig) ? _config : _run.AlertConfig;
            var from = _run;
            // With no listener for filter requests, work starts with no strategy filters.
            if (StrategyFiltersRequested == null)
            {
                BeginAutoWork(from, null);
                return;
            }
            // Cached filters are reused only when they were read for this same configuration.
            if (_filtersRead != null && _filtersReadFor == _workBaseConfig)
            {
                BeginAutoWork(from, _filtersRead);
                return;
            }
            ShowToast("Reading the strategy's filters…");
            var config = _workBaseConfig;
            // The callback may arrive later. The cache is stored either way, but work starts only
            // if the view is not disposed, no work began meanwhile, and `_run` is still the same
            // object.
            StrategyFiltersRequested.Invoke(config, filters =>
            {
                _filtersRead = filters;
                _filtersReadFor = config;
                if (!_disposed && _work == null && ReferenceEquals(_run, from))
                    BeginAutoWork(from, filters);
            });
        }

        /// <summary>
        /// Reads filters ahead for the current strategy so a later `StartAutoWork` can use the
        /// cache. It is skipped when they are already read for that config, and a result is kept
        /// only if `_config` is unchanged when it arrives.
        /// </summary>
        private void ReadFiltersAhead()
        {
            string config = _config;
            if (StrategyFiltersRequested == null || string.IsNullOrWhiteSpace(config) || _filtersReadFor == config)
                return;
            StrategyFiltersRequested.Invoke(config, filters =>
            {
                if (config == _config)
                {
                    _filtersRead = filters;
                    _filtersReadFor = config;
                }
            });
        }

        /// <summary>
        /// When the setup lacks all columns and a filter run can be requested, this first reruns
        /// the baseline with all columns and returns. `TakeAutoWorkRun` then builds the work from
        /// that run, because `_workBaseline` is set and `_work` is null.
        /// </summary>
        private void BeginAutoWork(OmRunResult from, List<OmStrategyFilter> filters)
        {
            if (from.Setup.Columns != OddsMakerColumnConfiguration.AllPossibleColumns && FilterRunRequested != null)
            {
                _workBaseline = from;
                _workBaselineFilters = filters;
                ShowToast("Running the test once more with all of the columns, so every filter can be checked…");
                FilterRunRequested(WithAllColumns(from.Setup), _s.Mode, _workBaseConfig, new List<OmRangeChoice>(), new List<OmFilterRemoval>());
                return;
            }
            // Otherwise the work is built directly from this run; `_workDone` is cleared so an old
            // summary card is not shown against new work.
            _work = new OmAutoWork(from.Setup, from.Loaded.Trades, from, _s.Sizing, MarketOpen, SessionMinutes,
                WorkMaxRuns, null, WorkColumns(from.Loaded.AddedColumns), WorkFilters(filters), _s.TargetTrades, _autoTurnedDown, _autoFiltersChanged, _autoLadder);
            _workDone = null;
            RunNextAutoStep();
        }

        private static OmSetup WithAllColumns(OmSetup setup)
        {
            // Works on a clone, so the caller's setup keeps its own column choice.
            var clone = setup.Clone();
            clone.Columns = OddsMakerColumnConfiguration.AllPossibleColumns;
            return clone;
        }

        private void RunNextAutoStep()
        {
            // A null candidate means the work has nothing left to try, so it is finished with no
            // reason.
            var candidate = _work.Next();
            if (candidate == null)
            {
                FinishAutoWork(null);
                return;
            }
            string left = Minutes(WholeSecondsLeft());
            _autoLeft = left;
            if (_pickTuning)
            {
                string settle = OmDirectionSelection.TuneTitle(_pick.SideNow);
                // The counter counts the run about to start. Example: 4 runs done and 10 left give
                // "test 5 of 15".
                ShowToast(settle + " · test " + (_work.Runs + 1) + " of " + (_work.Runs + _work.RunsLeft + 1) + ": " + candidate.Title);
                _progressNote = settle;
            }
            else
            {
                // The very first test of the first pass shows the plan text instead of a progress
                // line.
                if (_work.Runs == 0 && _autoPass == 1)
                    ShowToast(PlanText());
                else
                    ShowToast("Optimizing · about " + left + " left · test " + (_work.Runs + 1) + " of " + (_work.Runs + _work.RunsLeft + 1) + (_autoPass > 1 ? " (pass " + _autoPass + ")" : "") + ": " + candidate.Title);
                _progressNote = "Optimizing · about " + left + " left";
            }
            // A filter run carries the candidate's range choices and filter removals. The fallback
            // `RunRequested` passes only the setup and mode.
            if (FilterRunRequested != null)
                FilterRunRequested(WithAllColumns(candidate.Setup), _s.Mode, _workBaseConfig,
                    candidate.Ranges.ToList(), candidate.Removals.ToList());
            else
                RunRequested?.Invoke(WithAllColumns(candidate.Setup), _s.Mode);
        }

        /// <summary>
        /// Returns true when the run belonged to auto work, so the caller knows it was handled
        /// here.
        /// </summary>
        private bool TakeAutoWorkRun(OmRunResult run)
        {
            if (_workBaseline != null && _work == null)
            {
                // If the all-columns run came back empty or without a setup, the earlier baseline
                // run is used instead.
                OmRunResult baseline = run != null && run.Loaded != null && run.Loaded.Trades.Count > 0 && run.Setup != null
                    ? run
                    : _workBaseline;
                var baselineFilters = _workBaselineFilters;
                _workBaseline = null;
                _workBaselineFilters = null;
                _work = new OmAutoWork(baseline.Setup, baseline.Loaded.Trades, baseline, _s.Sizing, MarketOpen, SessionMinutes,
                    WorkMaxRuns, null, WorkColumns(baseline.Loaded.AddedColumns), WorkFilters(baselineFilters), _s.TargetTrades, _autoTurnedDown, _autoFiltersChanged, _autoLadder);
                _workDone = null;
                // The next step is queued on the dispatcher, so it starts after this run's
                // handling returns. The guard drops it if the work was ended or the view disposed
                // in between.
                Dispatcher.BeginInvoke(new Action(() =>
                {
                    if (_work != null && !_disposed)
                        RunNextAutoStep();
                }));
                return true;
            }
            // No work, or no candidate in flight, means the run was not started by auto work.
            if (_work == null || _work.Running == null)
                return false;
            _work.Report(run != null && run.Loaded != null ? run.Loaded.Trades : null, run);
            // In all-the-way mode, unless the run was already ready at the start, work stops early
            // once the latest step was kept and the best result is ready to ship.
            if (_autoAll && !_startedReady && _work.Steps.Count > 0
                && _work.Steps[_work.Steps.Count - 1].Kept
                && _work.BestCoach.ReadyToShip)
            {
                _work.Abandon();
                _shipReached = true;
                FinishAutoWork(null);
            }
            else if (_work.Done)
            {
                FinishAutoWork(null);
            }
            else
            {
                Dispatcher.BeginInvoke(new Action(() =>
                {
                    if (_work != null && !_disposed)
                        RunNextAutoStep();
                }));
            }
            return true;
        }

        /// <summary>
        /// Clears the pending flags and returns false when nothing was running. Otherwise it
        /// cancels the work and returns true.
        /// </summary>
        private bool EndAutoWork(string why)
        {
            _autoAfterRun = false;
            _appliedPending = false;
            if (_work == null && _workBaseline == null)
            {
                _autoAll = false;
                return false;
            }
            // Cancelling while the all-columns baseline run is pending also turns off all-the-way
            // mode.
            if (_workBaseline != null)
                _autoAll = false;
            // With only the baseline pending, the earlier run is shown again with the reason,
            // since no work loop exists to abandon.
            if (_workBaseline != null && _work == null)
            {
                var baseline = _workBaseline;
                _workBaseline = null;
                _workBaselineFilters = null;
                ShowRunCore(baseline);
                ShowToast(why);
                return true;
            }
            if (_work == null)
                return false;
            // Abandons the loop, then finishes it with the given reason.
            _work.Abandon();
            FinishAutoWork(why);
            return true;
        }
    }
}
