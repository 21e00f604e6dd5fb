/*
 * Runs one test from start to finish on this view and then shows its results. BuildProgress builds
 * the progress page and a timer whose tick shows the wait until the server answers and redraws the
 * money line. ShowRunning resets the shared run state (_progressCurve, _progressEquity,
 * _progressDirty, _serverAnswered) and shows the run either inside the setup page or on the
 * progress page. ShowRunProgress and AddProgressTrade feed the run as it goes; AddProgressTrade
 * only marks the data dirty, and the next timer tick does the drawing. ShowRunFailed,
 * ShowRunStopped and ShowRun end the run, and ShowRun passes the result to the stock, pick and
 * auto-work handlers before ShowRunCore keeps it, recomputes the analysis and rebuilds the results
 * page.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using System.Windows.Threading;

namespace CyleNia.TIProGUI.OddsMakerV2
{
    /// <summary>
    /// The new Oddsmaker's screen: the one window does everything — setup, run, and results.
    /// </summary>
    public partial class OddsMakerV2View : UserControl, IDisposable
    {
        // The progress page: the title, the percent, a bar of winners and losers, the stats so far,
        // the money they make, and the equity curve.
        private void BuildProgress()
        {
            // The page is rebuilt from nothing, and the fields below are pointed at the new
            // controls.
            ProgressHost.Children.Clear();
            _progressTitle = new TextBlock { FontSize = 16, FontWeight = FontWeights.SemiBold, TextTrimming = TextTrimming.CharacterEllipsis };
            ProgressHost.Children.Add(_progressTitle);
            _progressPercent = new TextBlock { Margin = new Thickness(0, 6, 0, 10) };
            _progressPercent.SetResourceReference(TextBlock.ForegroundProperty, "TextMutedBrush");
            ProgressHost.Children.Add(_progressPercent);

            Grid bar = new Grid { Height = 10, Margin = new Thickness(0, 0, 0, 10) };
            Border track = new Border { CornerRadius = new CornerRadius(5) };
            track.SetResourceReference(Border.BackgroundProperty, "LineBrush");
            bar.Children.Add(track);
            Grid fill = new Grid();
            // Columns are in percent units, as SetBar sets them, so the three stars add up to 100;
            // a star width of zero is avoided, so the empty parts get 0.0001.
            _winnersColumn = new ColumnDefinition { Width = new GridLength(0.0001, GridUnitType.Star) };
            _losersColumn = new ColumnDefinition { Width = new GridLength(0.0001, GridUnitType.Star) };
            _restColumn = new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) };
            fill.ColumnDefinitions.Add(_winnersColumn);
            fill.ColumnDefinitions.Add(_losersColumn);
            fill.ColumnDefinitions.Add(_restColumn);
            // The gains border is given no column, so it sits in column 0; the rest column has no
            // border, so the track shows through it.
            Border gains = new Border { CornerRadius = new CornerRadius(5, 0, 0, 5) };
            gains.SetResourceReference(Border.BackgroundProperty, "GainBrush");
            Border lossesFill = new Border();
            lossesFill.SetResourceReference(Border.BackgroundProperty, "LossBrush");
            Grid.SetColumn(lossesFill, 1);
            fill.Children.Add(gains);
            fill.Children.Add(lossesFill);
            bar.Children.Add(fill);
            ProgressHost.Children.Add(bar);

            _progressStats = new TextBlock { FontSize = 13, Margin = new Thickness(0, 0, 0, 12) };
            _progressStats.SetResourceReference(TextBlock.ForegroundProperty, "TextMutedBrush");
            ProgressHost.Children.Add(_progressStats);

            // Empty until the first trade arrives and a timer tick writes the profit or loss.
            _progressMoney = new TextBlock { FontSize = 34, FontWeight = FontWeights.SemiBold, Margin = new Thickness(0, 0, 0, 6), Text = "" };
            ProgressHost.Children.Add(_progressMoney);

            Border chartCard = new Border { Style = S("Om.Card"), Height = StockChartHeight, Padding = new Thickness(6), Margin = new Thickness(0, 0, 0, 14), };
            // A height of NaN lets the curve fill the card's fixed height.
            _progressChart = new OmEquityCurve { Live = true, Height = double.NaN, EmptyText = "The curve starts with the first trade." };
            chartCard.Child = _progressChart;
            ProgressHost.Children.Add(chartCard);

            _cancelButton = new Button
            {
                Content = "Stop",
                Style = S("Mc.Button"),
                Padding = new Thickness(18, 6, 18, 6),
                HorizontalAlignment = HorizontalAlignment.Left,
                Focusable = false,
            };
            // Stop only raises CancelRequested; the screen changes when ShowRunStopped or
            // ShowRunFailed is called.
            _cancelButton.Click += (s, e) =>
            {
                CancelRequested?.Invoke();
            };
            _retryButton = new Button
            {
                Content = "Try again",
                Style = S("Mc.PrimaryButton"),
                Padding = new Thickness(18, 6, 18, 6),
                Margin = new Thickness(8, 0, 0, 0),
                Focusable = false,
                Visibility = Visibility.Collapsed,
            };
            AutomationProperties.SetAutomationId(_retryButton, "ProgressTryAgain");
            _retryButton.Click += (s, e) =>
            {
                CancelRequested?.Invoke();
                // The direction is read now, before the cancel has any effect, so the new run uses
                // the same side.
                bool again = _s.Setup.Long;
                // The new run is queued on the dispatcher so it starts after this click is done;
                // disposal and auto work are checked again at that later moment.
                this.Dispatcher.BeginInvoke(new Action(() => { if (!_disposed && !AutoWorking) StartTest(again, false); }));
            };
            StackPanel buttons = new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Left };
            buttons.Children.Add(_cancelButton);
            buttons.Children.Add(_retryButton);
            ProgressHost.Children.Add(buttons);
            ScaleFonts(ProgressHost);

            // Each tick does two jobs: it updates the wait text until the server answers, and it
            // redraws only when trades arrived since the last tick, so many trades between ticks
            // cost one redraw.
            _progressTimer.Tick += (s, e) =>
            {
                // Until the server answers, the wait is shown in seconds, and after a long one the
                // way to try again is offered.
                if (_serverAnswered && _retryButton != null) _retryButton.Visibility = Visibility.Collapsed;
                // While _runStartedAt still holds DateTime.MinValue no elapsed time is counted.
                if (!_serverAnswered && _runStartedAt != DateTime.MinValue)
                {
                    // Seconds are cut to whole numbers, so 9.8 seconds counts as 9.
                    int waited = (int)((DateTime.Now - _runStartedAt).TotalSeconds);
                    string line = OmWait.TestWaiting(waited);
                    // Try again shows only when OmWait.TestStuck says the wait is long and no auto
                    // work is going on.
                    if (_retryButton != null) _retryButton.Visibility = OmWait.TestStuck(waited)
                        && !AutoWorking ? Visibility.Visible : Visibility.Collapsed;
                    _progressPercent.Text = line;
                    // The wait line's first letter is lowered so it reads on after " · "; this
                    // reads line[0], so it needs OmWait.TestWaiting to return at least one
                    // character.
                    if (_inlineRunning)
                        _inlineStatus.Text = (_s.Setup.Long ? "Simulating long" : "Simulating short") + " · "
                            + char.ToLower(line[0], CultureInfo.CurrentCulture) + line.Substring(1);
                }

                if (!_progressDirty) return;
                // The flag is cleared before drawing, so a trade added during the redraw sets it
                // again for the next tick.
                _progressDirty = false;
                _progressChart.Baseline = _s.Sizing.StartingEquity;
                // ToArray hands the chart a copy, so trades added later do not change what it is
                // drawing.
                _progressChart.Values = _progressCurve.ToArray();
                // Profit or loss against the starting equity: starting at 10000 with equity at
                // 9750 gives -250, shown as "-$250" in LossBrush.
                double equity = _progressEquity - _s.Sizing.StartingEquity;
                // The dollar sign is fixed and the number uses the current culture's grouping,
                // e.g. 1234.6 gives "1,235" in en-US.
                _progressMoney.Text = (equity >= 0 ? "+$" : "-$") + Math.Abs(equity).ToString("N0", CultureInfo.CurrentCulture);
                _progressMoney.SetResourceReference(TextBlock.ForegroundProperty, equity >= 0 ? "GainBrush" : "LossBrush");
                if (_inlineRunning)
                {
                    _inlineCurve.Baseline = _s.Sizing.StartingEquity;
                    _inlineCurve.Values = _progressCurve.ToArray();
                    _inlineMoney.Text = _progressMoney.Text;
                    _inlineMoney.SetResourceReference(TextBlock.ForegroundProperty, equity >= 0 ? "GainBrush" : "LossBrush");
                }
            };
        }

        // A run starts: on the setup page it is shown in place, otherwise on the progress page.
        public void ShowRunning(string title)
        {
            // Resets the state the timer reads, so no trade or answer from the last run carries
            // over.
            RunStarted();
            _serverAnswered = false;
            _progressCurve.Clear();
            _progressEquity = _s.Sizing.StartingEquity;
            // Not dirty until the first trade comes in, so the first tick does not redraw an empty
            // curve.
            _progressDirty = false;
            _progressChart.Values = new double[0];
            // The last run's curve, shown behind the new one.
            double[] ghost = NewLayouts && _equity != null && _equity.Curve.Count > 1
                ? _equity.Curve.Select(c => c.AfterCosts).ToArray()
                : null;
            // The ghost is the last run's after-cost curve, set only with NewLayouts and when that
            // curve has more than one point, and put on both charts so they match.
            _progressChart.Ghost = ghost;
            if (_inlineCurve != null) _inlineCurve.Ghost = ghost;
            _progressMoney.Text = "";
            string heading;
            // The first match wins: a quick tune's title, then the optimizing time left, then
            // PickTitle, then StockTitle, and last the title that was passed in.
            if (_pickTuning && _pick != null)
                heading = OmDirectionSelection.TuneTitle(_pick.SideNow);
            else if (AutoWorking && _autoLeft.Length > 0)
                heading = "Optimizing · about " + _autoLeft + " left";
            else
                heading = PickTitle() ?? StockTitle() ?? title;
            _progressTitle.Text = heading;
            // Same text the timer shows at zero seconds, so nothing jumps on the first tick.
            _progressPercent.Text = OmWait.TestWaiting(0);
            if (_retryButton != null) _retryButton.Visibility = Visibility.Collapsed;
            _progressStats.Text = "";
            // Puts all of the bar back into the rest column.
            SetBar(0, 0, 0);
            // Kept so ShowRunProgress and this method can copy it into StatusText.
            _progressNote = AutoWorking && _autoLeft.Length > 0 ? "Optimizing · about " + _autoLeft + " left" : "Running…";
            _cancelButton.IsEnabled = true;
            _progressTimer.Start();
            // The run is shown inline only on the setup page, with no auto work running, and once
            // the inline panel exists.
            _inlineRunning = _page == OmPage.Setup && !AutoWorking && _inlineRun != null;
            // The inline path returns without ShowPage, so the setup page stays up; the picture
            // card is hidden and the page scrolled to the top so the run panel can be seen.
            if (_inlineRunning)
            {
                _inlineRun.Visibility = Visibility.Visible;
                if (_pictureCard != null) _pictureCard.Visibility = Visibility.Collapsed;
                SetupPage.ScrollToTop();
                _inlineCurve.Baseline = _s.Sizing.StartingEquity;
                _inlineCurve.Values = new double[0];
                _inlineMoney.Text = "";
                _inlineStatus.Text = (_s.Setup.Long ? "Simulating long" : "Simulating short") + " · waiting for the server…";
                SetInlineBar(0, 0, 0);
                // Set here because ShowPage, which is not called on this path, is skipped.
                StatusText.Text = _progressNote;
                RefreshActionBar();
                return;
            }
            // Any other case moves to the full progress page.
            ShowPage(OmPage.Progress);
        }

        /// <summary>
        /// Called on every way a run ends, inline or not; each step checks for null, so it also
        /// works when no inline panel was built.
        /// </summary>
        private void HideInlineRun()
        {
            _inlineRunning = false;
            if (_inlineRun != null) _inlineRun.Visibility = Visibility.Collapsed;
            if (_pictureCard != null) _pictureCard.Visibility = Visibility.Visible;
            RefreshActionBar();
        }

        // A negative percent means the server has not said how far along it is.
        public void ShowRunProgress(double percent, int winners, int total, string stats)
        {
            // Any progress report counts as the server answering, which hides the retry button on
            // the next tick and stops the wait text.
            _serverAnswered = true;
            // Losers are never negative, even if winners is more than total.
            int losers = Math.Max(0, total - winners);
            // The percent is kept between 0 and 100: 123 becomes 100, and a negative value puts
            // the bar at 0 while the text reads "Working…".
            double done = percent < 0 ? 0 : Math.Min(100, percent);
            // For example, 42.37 shows as "42.4% complete".
            _progressPercent.Text = percent < 0 ? "Working…" : done.ToString("0.#", CultureInfo.CurrentCulture) + "% complete";
            _progressStats.Text = stats ?? "";
            SetBar(done, winners, losers);
            _progressNote = AutoWorking && _autoLeft.Length > 0
                ? "Optimizing · about " + _autoLeft + " left"
                : percent < 0 ? "Running…" : "Running · " + done.ToString("0", CultureInfo.CurrentCulture) + "%";
            // StatusText changes only while the run can be seen, so the status of another page is
            // left alone.
            if (_page == OmPage.Progress || _inlineRunning) StatusText.Text = _progressNote;
            if (_inlineRunning)
            {
                SetInlineBar(done, winners, losers);
                // In en-US this reads like "Simulating long · 1,200 trades · 640 winners so far ·
                // 42%"; the percent is left off when it is unknown.
                _inlineStatus.Text = (_s.Setup.Long ? "Simulating long" : "Simulating short")
                    + " · " + total.ToString("N0", CultureInfo.CurrentCulture) + " trades · "
                    + winners.ToString("N0", CultureInfo.CurrentCulture) + " winners so far"
                    + (percent < 0 ? "" : " · " + done.ToString("0", CultureInfo.CurrentCulture) + "%");
            }
        }

        // The done part of the bar is split between winners and losers; star widths never reach zero.
        private void SetBar(double percentDone, int winners, int losers)
        {
            // With 40 percent done, 30 winners and 10 losers the parts are 30, 10 and 60; with no
            // trades both done parts are 0 and the rest is 100.
            int trades = winners + losers;
            double winnersPart = trades == 0 ? 0 : percentDone * winners / trades;
            double losersPart = trades == 0 ? 0 : percentDone * losers / trades;
            // The floor of 0.0001 keeps every star width above zero.
            _winnersColumn.Width = new GridLength(Math.Max(0.0001, winnersPart), GridUnitType.Star);
            _losersColumn.Width = new GridLength(Math.Max(0.0001, losersPart), GridUnitType.Star);
            _restColumn.Width = new GridLength(Math.Max(0.0001, 100 - winnersPart - losersPart), GridUnitType.Star);
        }

        public void AddProgressTrade(double dollars)
        {
            // Running equity starts at the starting equity set by ShowRunning, and each trade adds
            // one point to the curve.
            _progressEquity += dollars;
            _progressCurve.Add(_progressEquity);
            // Only marks the data; the timer tick draws it.
            _progressDirty = true;
        }

        public void ShowRunFailed(string message)
        {
            // The timer stops first so a late tick cannot write over the failed state.
            _progressTimer.Stop();
            HideInlineRun();
            // During a quick tune the pick is not ended here; that case goes to FinishQuickTune
            // below.
            if (!_pickTuning) EndPick();
            EndStockSearch();
            ClearOptimizeFlags();
            // When EndAutoWork takes the failure it returns true and nothing else is shown; a
            // blank message is swapped for a default text.
            if (EndAutoWork(string.IsNullOrWhiteSpace(message) ? "A test run did not finish." : message)) return;
            if (_pickTuning)
            {
                // The raw message, which may be blank, goes to the tune.
                FinishQuickTune(null, message);
                return;
            }
            ShowPage(OmPage.Setup);
            ShowToast(string.IsNullOrWhiteSpace(message) ? "The test did not finish." : message);
        }

        public void ShowRunStopped()
        {
            _progressTimer.Stop();
            // Read before HideInlineRun clears it.
            bool wasInline = _inlineRunning;
            // The stop is recorded before EndPick runs.
            if (_pickTuning) _pickTuneStopped = true;
            EndPick();
            EndStockSearch();
            HideInlineRun();
            ClearOptimizeFlags();
            // A stop inside the setup page only shows a toast and stays where it is.
            if (wasInline && !AutoWorking)
            {
                ShowToast("The test was stopped.");
                return;
            }
            if (EndAutoWork("The work was stopped.")) return;
            if (_pickTuning)
            {
                FinishQuickTune(null, "The work was stopped.");
                ShowToast("The test was stopped.");
                return;
            }
            // Goes back to the last results if there were any, otherwise to the setup.
            ShowPage(_run != null ? OmPage.Results : OmPage.Setup);
            ShowToast("The test was stopped.");
        }

        private void ClearOptimizeFlags()
        {
            _autoAfterRun = false;
            // The optimize-all flag is kept while auto work is still going, so the work can
            // continue.
            if (!AutoWorking) _autoAll = false;
        }

        /// <summary>
        /// True while either optimize flag is set.
        /// </summary>
        public bool OptimizePending => _autoAll || _autoAfterRun;

        public void ShowRun(OmRunResult run)
        {
            RunEnded();
            // The handlers are asked in order and the first that takes the run stops the chain, so
            // only a plain run reaches ShowRunCore.
            if (TakeStockRun(run)) return;
            if (TakePickRun(run)) return;
            if (TakeAutoWorkRun(run)) return;
            ShowRunCore(run);
        }

        private void ShowRunCore(OmRunResult run)
        {
            _progressTimer.Stop();
            HideInlineRun();
            _run = run;
            // Filters and breakdown belong to the previous run, so they are cleared.
            _dayFilter = null;
            _symbolFilter = "";
            _breakdown = null;
            ResetSimOffer();
            ResetMoneyMachineOffer();
            // The pending banner is used once: it moves to _appliedBanner and is cleared.
            _appliedBanner = _appliedPending;
            _appliedPending = false;
            // Must come before RebuildResults, which reads _equity, _quant and _coach.
            Recompute();
            RefreshVisual();
            _calendarMonth = null;
            // The overview tab is forced in Simple mode or when the coach's grade is not Good;
            // otherwise the last tab picked stays.
            if (_coach != null && _s.Mode == OmMode.Simple)
                _resultTab = "overview";
            else if (_coach != null && _coach.Grade != OmCoachGrade.Good)
                _resultTab = "overview";
            RebuildResults();
            ShowPage(OmPage.Results);
            // Only runs that did not come from a file and have at least one trade are remembered.
            if (!run.FromFile && run.Loaded != null && run.Loaded.Trades.Count > 0) Remember();
            TakeAutoFirstRun();
        }

        private void Recompute()
        {
            // With no run, no loaded data or no trades, all three results are cleared together.
            if (_run == null || _run.Loaded == null || _run.Loaded.Trades.Count == 0)
            {
                _equity = null;
                _quant = null;
                _coach = null;
                return;
            }
            // Equity is computed first, then quant, then the coach.
            _equity = OmEquity.Compute(_run.Loaded.Trades, _s.Sizing, IsClosed);
            AnalyzeQuantCore();
            AnalyzeCoach();
        }

        private void AnalyzeQuantCore()
        {
            if (_run == null || _run.Loaded == null || _run.Loaded.Trades.Count == 0)
            {
                _quant = null;
                return;
            }
            // The day count comes from RunDaysOf, so a server count takes the place of one worked
            // out from the trades.
            _quant = OmQuant.Analyze(_run.Loaded.Trades, _s.Sizing, _s.Thresholds, RunDaysOf(_run), IsClosed, _run.LastEntryDay);
        }

        private void AnalyzeQuant()
        {
            AnalyzeQuantCore();
            // Redraws only when the results page is showing; otherwise the new numbers wait for
            // the next rebuild.
            if (_page == OmPage.Results && _run != null)
            {
                RefreshStats();
                BuildResultBody();
            }
        }

        // The run's own day count, or the trading days from its first entry to its last.
        private int RunDaysOf(OmRunResult run)
        {
            // A positive count from the run is used as it stands.
            if (run.RunDays > 0) return run.RunDays;
            List<OmTrade> trades = run.Loaded.Trades;
            if (trades.Count == 0) return 0;
            DateTime first = trades.Min(x => x.EntryDay);
            DateTime last = trades.Max(x => x.EntryDay);
            // Trading days are asked of OmQuant.TradingDaysBack with the last entry day and 400,
            // and those on or after the first entry are counted; a count of zero becomes 1.
            return Math.Max(1, OmQuant.TradingDaysBack(last, 400, IsClosed).Count(d => d >= first));
        }

        // The results page: the lead line and chips on top, the tab bar, and the scrolling body.
        private void RebuildResults()
        {
            _resultsStale = false;
            if (_resultScroll != null)
            {
                // Old content is let go before the page is cleared and built again.
                _resultScroll.Content = null;
                _resultScroll = null;
            }
            if (_sizingPopup != null)
            {
                // The old popup is closed and its card detached before a new popup and card are
                // made.
                _sizingPopup.IsOpen = false;
                _sizingPopup.Child = null;
            }
            ResultsPage.Children.Clear();
            ResultsPage.RowDefinitions.Clear();
            // With no run the page is left empty.
            if (_run == null) return;
            if (_run.Loaded == null || _run.Loaded.Trades.Count == 0)
            {
                ResultsPage.Children.Add(EmptyResults());
                return;
            }
            // Row 0 is the lead and chips, row 1 the tab bar, and row 2 the scrolling body that
            // takes the rest.
            ResultsPage.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            ResultsPage.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            ResultsPage.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });

            StackPanel top = new StackPanel { Margin = new Thickness(Gutter, 14, Gutter, 0) };
            _statHost = new StackPanel();
            top.Children.Add(_statHost);
            BuildSizingBar();
            _sizingBar.Orientation = Orientation.Horizontal;
            Border sizingCard = new Border
            {
                Padding = new Thickness(16, 12, 16, 8),
                CornerRadius = new CornerRadius(10),
                BorderThickness = new Thickness(1),
                MaxWidth = 900,
                Child = _sizingBar,
            };
            sizingCard.SetResourceReference(Border.BackgroundProperty, "SurfaceBrush");
            sizingCard.SetResourceReference(Border.BorderBrushProperty, "LineHoverBrush");
            // The popup is not placed in the grid; with StaysOpen false, WPF closes it on a click
            // outside.
            _sizingPopup = new Popup
            {
                StaysOpen = false,
                AllowsTransparency = true,
                Placement = PlacementMode.Bottom,
                VerticalOffset = 6,
                Child = sizingCard,
            };
            _chipRow = new WrapPanel { Margin = new Thickness(0, 3, 0, 8) };
            top.Children.Add(_chipRow);
            Grid.SetRow(top, 0);
            ResultsPage.Children.Add(top);

            _resultTabBar = new StackPanel { Orientation = Orientation.Horizontal };
            // NewLayouts puts the tabs in a segment group; otherwise a bottom line sits under
            // them.
            if (NewLayouts)
            {
                Border group = new Border { Style = S("Om.SegmentGroup"), HorizontalAlignment = HorizontalAlignment.Left, Child = _resultTabBar };
                ScrollViewer tabScroll = new ScrollViewer
                {
                    HorizontalScrollBarVisibility = ScrollBarVisibility.Auto,
                    VerticalScrollBarVisibility = ScrollBarVisibility.Disabled,
                    Focusable = false,
                    Margin = new Thickness(Gutter, 2, Gutter, 6),
                    Content = group,
                };
                Grid.SetRow(tabScroll, 1);
                ResultsPage.Children.Add(tabScroll);
            }
            else
            {
                Border underline = new Border { BorderThickness = new Thickness(0, 0, 0, 1), Margin = new Thickness(20, 4, 20, 0) };
                underline.SetResourceReference(Border.BorderBrushProperty, "LineBrush");
                underline.Child = new ScrollViewer
                {
                    Content = _resultTabBar,
                    HorizontalScrollBarVisibility = ScrollBarVisibility.Auto,
                    VerticalScrollBarVisibility = ScrollBarVisibility.Disabled,
                    Focusable = false,
                };
                Grid.SetRow(underline, 1);
                ResultsPage.Children.Add(underline);
            }

            _resultScroll = new ScrollViewer
            {
                VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
                HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled,
                Focusable = false,
            };
            Grid.SetRow(_resultScroll, 2);
            ResultsPage.Children.Add(_resultScroll);
            // Tabs are built before the stats and the body; fonts are scaled after these parts are
            // filled.
            BuildResultTabs();
            RefreshStats();
            BuildResultBody();
            ScaleFonts(top);
            ScaleFonts(_resultTabBar);
        }

        private UIElement EmptyResults()
        {
            StackPanel panel = new StackPanel { HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center, MaxWidth = 520 };
            panel.Children.Add(new TextBlock { Text = "No trades came back", FontSize = 18, FontWeight = FontWeights.SemiBold, HorizontalAlignment = HorizontalAlignment.Center });
            // The reason is picked by whether the loaded file was judged not to be an OddsMaker
            // file; _run is not null here, as RebuildResults checked it.
            TextBlock why = Muted(_run.Loaded != null && _run.Loaded.NotAnOddsMakerFile
                ? "That file is not an OddsMaker results file: it has no entry price, time or symbol column."
                : "The strategy made no entry in the test period with this setup. A wider entry window, more days, or a strategy that alerts more often may.", 13);
            why.Margin = new Thickness(0, 8, 0, 14);
            why.TextAlignment = TextAlignment.Center;
            panel.Children.Add(why);
            Button back = new Button
            {
                Content = "Back to the setup",
                Style = S("Mc.Button"),
                Padding = new Thickness(16, 6, 16, 6),
                HorizontalAlignment = HorizontalAlignment.Center,
                Focusable = false,
            };
            back.Click += (s, e) => ShowPage(OmPage.Setup);
            panel.Children.Add(back);
            ScaleFonts(panel);
            return panel;
        }

        // The lead line over the results: plain counts, or the win rate, profit and PF in PhD mode.
        private void RefreshStats()
        {
            // Needs both the host and computed equity; otherwise the lead is left as it was.
            if (_statHost == null || _equity == null) return;
            _statHost.Children.Clear();
            OmSummary summary = _equity.Summary;
            double profit = summary.ProfitAfterCosts;
            // The coach's profit factor is used when there is a coach.
            double pf = _coach != null ? _coach.Pf : summary.ProfitFactor;
            // A run with no setup falls back to the current settings.
            OmSetup setup = _run.Setup ?? _s.Setup;
            string name = string.IsNullOrWhiteSpace(_run.Name) ? "the strategy" : _run.Name;
            TextBlock lead = new TextBlock
            {
                FontSize = 20,
                FontWeight = FontWeights.SemiBold,
                TextWrapping = TextWrapping.Wrap,
                FontFamily = new FontFamily("Cascadia Mono, Consolas, Segoe UI"),
            };
            if (!PhD)
            {
                // For example "Buying the strategy · 1 trade in 5 days", with a singular "trade"
                // for one.
                lead.Text = (setup.Long ? "Buying " : "Shorting ") + name + " · "
                    + summary.Trades.ToString("N0", CultureInfo.CurrentCulture) + (summary.Trades == 1 ? " trade" : " trades")
                    + " in " + RunDaysOf(_run).ToString() + " days";
                AutomationProperties.SetAutomationId(lead, "ResultsLead");
                _statHost.Children.Add(lead);
                ScaleFonts(_statHost);
                RefreshChipRow();
                return;
            }
            // PhD mode builds the line from colored runs: a win rate of 50% or more in GainBrush,
            // below that in LossBrush, and the profit colored by its sign.
            lead.Inlines.Add((setup.Long ? "Buying " : "Shorting ") + name + " won ");
            lead.Inlines.Add(Colored(summary.WinRatePercent.ToString("0", CultureInfo.CurrentCulture) + "%", summary.WinRatePercent >= 50 ? "GainBrush" : "LossBrush"));
            lead.Inlines.Add(" of " + summary.Trades.ToString("N0", CultureInfo.CurrentCulture) + " trades: ");
            lead.Inlines.Add(Colored(Money(profit, 0, true), profit >= 0 ? "GainBrush" : "LossBrush"));
            lead.Inlines.Add(" in " + RunDaysOf(_run).ToString() + " days ");
            lead.Inlines.Add(Colored("(PF " + OmCoach.Pf(pf) + ")", "TextMutedBrush"));
            AutomationProperties.SetAutomationId(lead, "ResultsLead");
            _statHost.Children.Add(lead);
            ScaleFonts(_statHost);
            RefreshChipRow();
        }
    }
}
