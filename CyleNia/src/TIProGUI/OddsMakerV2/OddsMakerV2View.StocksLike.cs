/*
 * Drives the "Stocks like..." flow of the Odds Maker view. A 5-minute chart loads bars for a
 * symbol, and a click drops a marker on a candle. The chosen moment goes to the
 * StocksLikeThisRequested callback, and the profile it returns opens the Way screen, where the
 * user picks a side and an entry alert. StartStockSearch then builds an OmSlSearch, RunStockStep
 * runs each step as a real test, and TakeStockRun decides after each test whether to widen and
 * retry or to finish. The request counters _stockBarsAsk and _stockAsk let late callbacks drop
 * themselves. The rest watches a market clock on a 30-second timer and builds the market status
 * pill and the account pick for the money machine card.
 */
#pragma warning disable
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media.Effects;
using System.Windows.Threading;
using CyleNia.TIProGUI.ChartV2;
using CyleNia.TIProSpeechManager;

namespace CyleNia.TIProGUI.OddsMakerV2
{
    public partial class OddsMakerV2View
    {
        /// <summary>
        /// "Stocks like..." in the Odds Maker: pick a chart moment, choose Buy it or Short it
        /// (never both), keep or switch the alert, hit "Let's go". The step searcher then widens
        /// the "like" until there are enough trades.
        /// </summary>
        private enum StockScreen
        {
            /// <summary>
            /// None is set once a search starts. Chart and Way are the two handshake screens, and
            /// several callbacks repaint only while Chart is current.
            /// </summary>
            None,
            Chart,
            Way,
        }

        /// <summary>
        /// Created lazily from ChartSourceFactory on the first chart load and kept for later
        /// symbols until DisposeStockChart clears it.
        /// </summary>
        private IChartDataSource _stockSource;

        /// <summary>
        /// Loads 5-minute regular-session bars for _stockSymbol. It does nothing when that symbol's
        /// bars were already asked for or when there is no canvas.
        /// </summary>
        private void ShowStockBars()
        {
            // _stockBarsFor is set before the request goes out, so this method does not ask again
            // for the same symbol even if the load failed.
            if (_stockBarsFor == _stockSymbol || _stockCanvas == null) return;
            _stockBarsFor = _stockSymbol;
            // Each call bumps _stockBarsAsk and the callback compares its captured copy, so only
            // the newest request may touch the chart. DisposeStockChart also bumps the counter,
            // which shuts out answers that arrive after disposal.
            int ask = ++_stockBarsAsk;
            string symbol = _stockSymbol;
            // The canvas is emptied at once so the old symbol's candles do not linger while the
            // request is out; the callback later refills this same list.
            _stockBars.Clear();
            _stockCanvas.SetAxis(_stockAxis, "5m");
            _stockCanvas.SetSymbol(symbol, "5m");
            _stockCanvas.SetBars(_stockBars);
            // With no bars loaded, PlaceDotShape hides the marker.
            PlaceDotShape();
            // If the factory throws, an error message is kept and no request is made; the source
            // stays null, so a call for another symbol tries the factory again.
            try { if (_stockSource == null) _stockSource = ChartSourceFactory(); }
            catch (Exception ex) { _stockError = "The chart could not start: " + ex.Message; return; }
            if (_stockSource == null) return;
            _stockSource.RequestBars(new BarsRequest
            {
                Symbol = symbol,
                Minutes = 5,
                Extended = false,
                RowCount = StockBarRows,
                Tag = "oddsmaker"
            }, result =>
            {
                if (_disposed || ask != _stockBarsAsk) return;
                // A null result, a failed result and an empty bar list are all reported the same
                // way, as a bad symbol.
                if (result == null || result.Failed || result.Bars.Count == 0)
                {
                    _stockError = "No chart for " + symbol + ". Check the symbol.";
                    // The message is only repainted while the chart screen is up; otherwise it
                    // waits in _stockError for the next build.
                    if (_stockScreen == StockScreen.Chart && HandshakeShowing) BuildHandshake();
                    return;
                }
                _stockBars.Clear();
                _stockBars.AddRange(result.Bars);
                _stockCanvas.SetBars(_stockBars);
                // Scrolls so that at most the last 156 bars are in view. With 400 bars the first
                // one shown is index 244; with 100 bars it is index 0. Floor snaps the start to a
                // whole slot.
                int firstShown = Math.Max(0, _stockBars.Count - 156);
                _stockCanvas.ShowFrom(Math.Floor(_stockAxis.SlotOf(_stockBars[firstShown].TimeT)));
                PlaceDotShape();
            });
        }

        /// <summary>
        /// Turns a click in plot coordinates into a moment and a price, then hands them to
        /// PlaceStockDot. Clicks outside the plot area, or clicks before any bars have loaded, are
        /// ignored.
        /// </summary>
        private void DropDotAt(Point p)
        {
            if (_stockCanvas == null || _stockBars.Count == 0) return;
            var vp = _stockCanvas.View;
            if (p.X < 0 || p.Y < 0 || p.X > vp.PlotWidth || p.Y > vp.PlotHeight) return;
            // Snaps x to the centre of its slot, so a click at slot 12.3 becomes 12.5.
            // PlaceDotShape draws at the same centre.
            double slot = Math.Floor(vp.XToSlot(p.X)) + 0.5;
            double t = _stockAxis.TimeOf(slot);
            // The price is rounded to cents, so 101.237 becomes 101.24.
            double price = Math.Round(vp.YToPrice(p.Y), 2);
            // On the candle — not just near it.
            var key = _stockAxis.BarStartOf(t);
            // When a loaded bar starts at that time, the price is clamped into its low–high range
            // and the time becomes the bar's start. For example, a bar with low 100 and high 102
            // turns a click at 103.5 into 102. A click on an empty slot keeps the slot-centre time
            // and the raw price.
            foreach (var bar in _stockBars)
            {
                if (bar.TimeT == key)
                {
                    price = Math.Max(bar.Low, Math.Min(bar.High, price));
                    t = bar.TimeT;
                    break;
                }
            }
            PlaceStockDot(_stockSymbol, t, price);
        }

        /// <summary>Move the marker with the chart: a slot centre and a price, drawn where they land.</summary>
        private void PlaceDotShape()
        {
            if (_dotShape == null) return;
            // A NaN time counts as no marker, and so does a chart without bars.
            if (double.IsNaN(_dotTimeT) || _stockCanvas == null || _stockBars.Count == 0)
            {
                _dotShape.Visibility = Visibility.Collapsed;
                return;
            }
            var vp = _stockCanvas.View;
            // Uses the same floor-plus-half slot centre as DropDotAt, so the marker sits in the
            // middle of its candle.
            double x = vp.SlotToX(Math.Floor(_stockAxis.SlotOf(_dotTimeT)) + 0.5);
            double y = vp.PriceToY(_dotPrice);
            // A point that falls outside the plot area hides the marker instead of drawing it over
            // the axes.
            bool inside = x >= 0 && x <= vp.PlotWidth && y >= 0 && y <= vp.PlotHeight;
            _dotShape.Visibility = inside ? Visibility.Visible : Visibility.Collapsed;
            // Offsets by half the shape's size so that its centre, not its corner, lands on the
            // point.
            Canvas.SetLeft(_dotShape, x - _dotShape.Width / 2);
            Canvas.SetTop(_dotShape, y - _dotShape.Height / 2);
        }

        /// <summary>
        /// Checks the symbol and the moment, stores the marker, then asks StocksLikeThisRequested
        /// for the profile of that moment. The show callback moves to the Way screen on success; on
        /// failure it leaves an error for the Chart screen.
        /// </summary>
        public void PlaceStockDot(string symbol, double timeT, double price)
        {
            // CheckSymbol returns an error text or null and gives the cleaned symbol through out.
            // Only the cleaned form is stored and sent.
            string error = OmStocksLikeThis.CheckSymbol(symbol, out string clean);
            if (error != null)
            {
                _stockError = error;
                if (HandshakeShowing) BuildHandshake();
                return;
            }
            _stockSymbol = clean;
            var ny = OmStocksLikeThis.NewYorkOf(timeT);
            // Minutes since New York midnight: 9:30 is 570 and 16:00 is 960, so 15:59 (959) passes
            // and 16:00 is refused.
            int nyMin = ny.Hour * 60 + ny.Minute;
            // 9:30 to 16:00 in New York.
            if (nyMin < 570 || nyMin >= 960
                || ny.DayOfWeek == DayOfWeek.Saturday || ny.DayOfWeek == DayOfWeek.Sunday)
            {
                _stockError = "Pick a moment while the market is open.";
                if (HandshakeShowing) BuildHandshake();
                return;
            }
            // A moment in the future is refused; the bar time is converted to UTC before it is
            // compared with the current clock.
            if (ChartBar.ToUtc(timeT) > DateTime.UtcNow)
            {
                _stockError = "Pick a moment that has happened.";
                if (HandshakeShowing) BuildHandshake();
                return;
            }
            // The marker is stored only after every check passes, so a refused click leaves the
            // earlier marker where it was.
            _dotTimeT = timeT;
            _dotPrice = price;
            PlaceDotShape();
            _stockError = "";
            // Works like _stockBarsAsk: a newer pick makes any answer for an older one return
            // early.
            int ask = ++_stockAsk;
            Action<OmSlProfile, string> show = (profile, error2) =>
            {
                if (_disposed || ask != _stockAsk) return;
                _stockAsking = false;
                // A missing profile, or one without filters, counts as no answer. When the page's
                // own error text is given, it is folded into the message with a trailing period
                // trimmed.
                if (profile == null || profile.Filters.Count == 0)
                {
                    _stockError = !string.IsNullOrWhiteSpace(error2)
                        ? "CyleNia would not say what " + clean + " looked like (" + error2.Trim().TrimEnd('.') + "). Try another moment."
                        : "CyleNia had nothing on " + clean + " at that moment. Try another moment.";
                    if (_stockScreen == StockScreen.Chart && HandshakeShowing) BuildHandshake();
                    return;
                }
                if (string.IsNullOrWhiteSpace(profile.Symbol)) profile.Symbol = clean;
                _stockProfile = profile;
                // Side and alert are reset, so each new profile opens the Way screen with nothing
                // chosen and Let's go disabled.
                _stockLong = null;
                _stockAlert = null;
                _stockScreen = StockScreen.Way;
                // Rebuilding here is what paints the Way screen at once.
                if (HandshakeShowing)
                {
                    // _handshakeIntro is raised only around this one build and lowered straight
                    // after it.
                    _handshakeIntro = true;
                    BuildHandshake();
                    _handshakeIntro = false;
                }
            };
            // Without a listener, the same callback reports the failure at once, so all error
            // handling goes through show.
            if (StocksLikeThisRequested == null)
            {
                show(null, "this window cannot reach the page");
                return;
            }
            // The waiting flag and the lookup clock are set, and the view is rebuilt, before the
            // request goes out, so the handshake can show the wait.
            _stockAsking = true;
            StartLookupClock(clean);
            if (HandshakeShowing) BuildHandshake();
            StocksLikeThisRequested(clean, timeT, show);
        }

        /// <summary>
        /// Builds the Way screen into p, top to bottom: the title, the strategy name chip, the
        /// copied moment, the Buy and Short cards, the alert chips once a side is chosen, the Then
        /// options, and the Let's go button. It reads _stockProfile, so a profile must be set
        /// first.
        /// </summary>
        private void BuildStockWay(StackPanel p)
        {
            string symbol = _stockProfile.Symbol;
            var title = new TextBlock
            {
                Text = "Let's find stocks like " + symbol + ".",
                FontSize = 30,
                FontWeight = FontWeights.SemiBold,
                TextWrapping = TextWrapping.Wrap,
                TextAlignment = TextAlignment.Center,
                Margin = new Thickness(0, 10, 0, 0)
            };
            AutomationProperties.SetAutomationId(title, "HandshakeTitle");
            p.Children.Add(title);

            // What these trades are called, under the title.
            var nameChip = new Border
            {
                CornerRadius = new CornerRadius(14),
                Padding = new Thickness(14, 4, 14, 4),
                BorderThickness = new Thickness(1),
                HorizontalAlignment = HorizontalAlignment.Center,
                Margin = new Thickness(0, 14, 0, 0)
            };
            nameChip.SetResourceReference(Border.BorderBrushProperty, "LineHoverBrush");
            nameChip.SetResourceReference(Border.BackgroundProperty, "SurfaceBrush");
            nameChip.Child = new TextBlock
            {
                Text = OmStocksLikeThis.StrategyName(symbol),
                FontSize = 13,
                FontWeight = FontWeights.SemiBold
            };
            AutomationProperties.SetAutomationId(nameChip, "StockStrategyName");
            p.Children.Add(nameChip);

            // DotWords describes the marked symbol, time and price. The number of days promised
            // here is MaxTestDays, the same value RunStockStep writes into the setup.
            var intro = Muted("Copied from " + OmStocksLikeThis.DotWords(symbol, _dotTimeT, _dotPrice, null)
                + ". I'll replay the last " + MaxTestDays.ToString(CultureInfo.CurrentCulture)
                + " days of every stock that looked like it then.", 14);
            intro.TextAlignment = TextAlignment.Center;
            intro.HorizontalAlignment = HorizontalAlignment.Center;
            intro.MaxWidth = 600;
            intro.Margin = new Thickness(0, 14, 0, 26);
            p.Children.Add(intro);

            p.Children.Add(HandshakeLabel("WHICH WAY DO YOU TRADE IT?"));
            var split = new Grid();
            split.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            split.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            AddStockSide(split, 0, isLong: true);
            AddStockSide(split, 1, isLong: false);
            p.Children.Add(split);

            // The alert row appears only after a side is chosen, because AlertChoices depends on
            // the side.
            if (_stockLong != null)
            {
                p.Children.Add(HandshakeLabel("ENTER ON"));
                var alerts = OmStocksLikeThis.AlertChoices(_stockLong.Value, _stockProfile);
                // An unset alert, or one not offered for this side, falls back to the default
                // choice; First needs the list to hold a choice marked IsDefault.
                if (_stockAlert == null || !alerts.Any(c => c.Code == _stockAlert))
                    _stockAlert = alerts.First(c => c.IsDefault).Code;
                var alertRow = new WrapPanel { HorizontalAlignment = HorizontalAlignment.Center, Margin = new Thickness(0, 0, 0, 22) };
                foreach (var choice in alerts)
                {
                    var picked = choice;
                    var text = new StackPanel();
                    text.Children.Add(new TextBlock { Text = choice.Label, FontSize = 13, FontWeight = FontWeights.SemiBold, HorizontalAlignment = HorizontalAlignment.Center });
                    if (choice.Fired != null)
                    {
                        var firedNote = Muted(OmStocksLikeThis.FiredWords(choice.Fired.Value), 11);
                        firedNote.HorizontalAlignment = HorizontalAlignment.Center;
                        text.Children.Add(firedNote);
                    }
                    // Chips use the green or red brush of the chosen side, and the current alert
                    // shows as selected.
                    var chip = HandshakeChoice(text, choice.Code == _stockAlert, _stockLong.Value ? "GainBrush" : "LossBrush",
                        new Thickness(4), new Thickness(14, 8, 14, 8));
                    chip.CornerRadius = new CornerRadius(18);
                    AutomationProperties.SetAutomationId(chip, "StockAlert_" + choice.Code);
                    // A click sets the alert and rebuilds the whole screen, which redraws the
                    // selection.
                    chip.MouseLeftButtonUp += (s, e) => { _stockAlert = picked.Code; BuildHandshake(); };
                    alertRow.Children.Add(chip);
                }
                p.Children.Add(alertRow);
            }

            p.Children.Add(HandshakeLabel("THEN"));
            var then = new Grid();
            then.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            then.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            AddThen(then, 0, false, "Show me the results",
                "Up to " + OmStocksLikeThis.Steps.Count.ToString(CultureInfo.CurrentCulture) + " tests, widening \"like\" until there are enough trades");
            AddThen(then, 1, true, "Make it better for me", "Then tunes the hold and the exits, and the filters when there are enough trades");
            p.Children.Add(then);

            var go = new Button
            {
                Content = "Let's go",
                Style = S("Mc.PrimaryButton"),
                FontSize = 15,
                Padding = new Thickness(44, 10, 44, 10),
                HorizontalAlignment = HorizontalAlignment.Center,
                Margin = new Thickness(0, 26, 0, 0),
                Focusable = false,
                IsEnabled = _stockLong != null
            };
            // Let's go stays disabled until a side is picked, and the tooltip is set to show even
            // on the disabled button so it can say why.
            if (_stockLong == null)
            {
                go.ToolTip = "Choose Buy it or Short it first";
                ToolTipService.SetShowOnDisabled(go, true);
            }
            AutomationProperties.SetAutomationId(go, "HandshakeGo");
            go.Click += (s, e) => StartStockSearch();
            p.Children.Add(go);

            var another = new TextBlock
            {
                Text = "Pick another moment",
                FontSize = 12,
                Cursor = System.Windows.Input.Cursors.Hand,
                HorizontalAlignment = HorizontalAlignment.Center,
                Margin = new Thickness(0, 14, 0, 0)
            };
            another.SetResourceReference(TextBlock.ForegroundProperty, "TextMutedBrush");
            AutomationProperties.SetAutomationId(another, "StockAnotherMoment");
            // Going back shows the chart screen with the error cleared. The profile and side stay
            // in their fields until the next successful pick replaces them.
            another.MouseLeftButtonUp += (s, e) =>
            {
                _stockScreen = StockScreen.Chart;
                _stockError = "";
                BuildHandshake();
            };
            p.Children.Add(another);
        }

        /// <summary>
        /// Builds one Buy or Short card in a column of host. The outer edges get no margin and the
        /// inner edges 6 each, so the gap between the two cards is 12.
        /// </summary>
        private void AddStockSide(Grid host, int column, bool isLong)
        {
            // _stockLong is a nullable bool, so neither card is selected while nothing has been
            // picked.
            bool selected = _stockLong == isLong;
            string brush = isLong ? "GainBrush" : "LossBrush";
            var inner = new StackPanel { HorizontalAlignment = HorizontalAlignment.Center };
            var arrow = new TextBlock
            {
                Text = isLong ? "↑" : "↓",
                FontSize = 34,
                FontWeight = FontWeights.Bold,
                HorizontalAlignment = HorizontalAlignment.Center
            };
            arrow.SetResourceReference(TextBlock.ForegroundProperty, brush);
            inner.Children.Add(arrow);
            inner.Children.Add(new TextBlock
            {
                Text = isLong ? "Buy it" : "Short it",
                FontSize = 15,
                FontWeight = FontWeights.SemiBold,
                HorizontalAlignment = HorizontalAlignment.Center,
                Margin = new Thickness(0, 4, 0, 2)
            });
            var desc = Muted(isLong ? "On a new high" : "On a new low", 12);
            desc.TextAlignment = TextAlignment.Center;
            inner.Children.Add(desc);
            var card = HandshakeChoice(inner, selected, brush,
                new Thickness(column == 0 ? 0 : 6, 0, column == 1 ? 0 : 6, 22), new Thickness(12, 18, 12, 16));
            AutomationProperties.SetAutomationId(card, "StockSide_" + (isLong ? "Long" : "Short"));
            card.MouseLeftButtonUp += (s, e) => ChooseStockSide(isLong);
            Grid.SetColumn(card, column);
            host.Children.Add(card);
        }

        public void ChooseStockSide(bool isLong)
        {
            // Switching side drops the alert, because alert choices differ by side; picking the
            // same side again keeps the alert.
            if (_stockLong != isLong) _stockAlert = null;
            _stockLong = isLong;
            if (HandshakeShowing) BuildHandshake();
        }

        public void ChooseStockAlert(string code)
        {
            // The code is stored unchecked; BuildStockWay replaces one that is not offered for the
            // current side with the default.
            _stockAlert = code;
            if (HandshakeShowing) BuildHandshake();
        }

        public void StartStockSearch()
        {
            // A profile and a side are required. An unset alert resolves to the side's default,
            // and if step 0 yields no strategy, nothing happens and the Way screen stays up.
            if (_stockProfile == null || _stockLong == null) return;
            string alert = _stockAlert ?? OmStocksLikeThis.AlertChoices(_stockLong.Value, _stockProfile).First(c => c.IsDefault).Code;
            if (OmStocksLikeThis.StrategyAt(_stockProfile, 0, _stockLong.Value, alert, SessionMinutes) == null) return;
            _stockScreen = StockScreen.None;
            HideHandshake();
            ForgetPick();
            // Clears the filter lock left by an earlier search until this one finishes.
            _stockNoFiltersFor = null;
            _stockSearch = new OmSlSearch(_stockProfile, _stockLong.Value, alert, _handshakeOptimize, SessionMinutes);
            RunStockStep();
        }

        /// <summary>The one place a look-alike strategy becomes the window's strategy.</summary>
        private void ChooseStockStrategy(string config, string name)
        {
            if (StockStrategyChosen != null) StockStrategyChosen(config, name);
            else SetStrategy(config, name);
        }

        /// <summary>Run the search's current strategy as a real test.</summary>
        private void RunStockStep()
        {
            // Makes the search's current step the window's strategy and setup, then starts a test.
            // TakeStockRun receives the result and may schedule this method again for the next
            // step.
            var search = _stockSearch;
            if (search == null || !search.Running) return;
            var step = search.Current;
            ChooseStockStrategy(step.Config, step.Name);
            _s.Setup.TestDays = MaxTestDays;
            // A step without an entry window writes 0 to both entry minutes.
            _s.Setup.EntryStartMinutes = step.HasEntryWindow ? step.EntryStartMinutes : 0;
            _s.Setup.EntryEndMinutes = step.HasEntryWindow ? step.EntryEndMinutes : 0;
            _s.Setup.Long = step.Long;
            // Normalized is applied with MaxTestDays and SessionMinutes after the step's values
            // are written, and its result replaces the setup.
            _s.Setup = _s.Setup.Normalized(MaxTestDays, SessionMinutes);
            SyncSetupFromModel();
            RefreshSentence();
            StartTest(step.Long, search.ThenOptimize);
        }

        private string StockTitle()
        {
            // Null when no search is running, so callers can fall back to their own title.
            return _stockSearch != null && _stockSearch.Running ? _stockSearch.Title() : null;
        }

        /// <summary>
        /// Returns false when no search is running, so the caller handles the run as usual. True
        /// means the search took the run, either to schedule the next step or to finish.
        /// </summary>
        private bool TakeStockRun(OmRunResult run)
        {
            var search = _stockSearch;
            if (search == null || !search.Running) return false;
            // A missing run, or a run without loaded data, counts as zero trades and zero run
            // days.
            int trades = run != null && run.Loaded != null ? run.Loaded.Trades.Count : 0;
            // Take returns true when the search wants another, wider step.
            if (search.Take(trades, run != null ? run.RunDays : 0, run))
            {
                // 1 gives "1 trade" and 7 gives "7 trades".
                ShowToast((trades == 1 ? "1 trade" : trades.ToString(CultureInfo.CurrentCulture) + " trades")
                    + ". Widening \"like\" a little…");
                // One beat so the card can change behind it; never recursion inside this
                // test's own completion handling.
                Dispatcher.BeginInvoke(new Action(() =>
                    { if (!_disposed && _stockSearch == search && search.Running) RunStockStep(); }));
                return true;
            }
            FinishStockSearch(search);
            return true;
        }

        private void FinishStockSearch(OmSlSearch search)
        {
            // BestTag holds the OmRunResult of the best step. Without it, or without a best step,
            // the user is sent back to Setup with a toast.
            var back = search.BestTag as OmRunResult;
            var best = search.Best;
            if (back == null || best == null)
            {
                ShowPage(OmPage.Setup);
                ShowToast("A test of stocks like " + search.Profile.Symbol + " did not come back.");
                return;
            }
            // The best strategy is selected again only when the window's config differs from it,
            // so nothing switches when the last step was the best.
            if (!OmAlertWindowLink.Same(_config, best.Config)) ChooseStockStrategy(best.Config, best.Name);
            // The setup comes from the best run, but the side is forced back to the search's own.
            if (back.Setup != null) _s.Setup = back.Setup.Normalized(MaxTestDays, SessionMinutes);
            _s.Setup.Long = search.Long;
            // When the search forbids filter tuning, the best config is remembered here;
            // WorkMayTuneFilters compares the window's config against it.
            _stockNoFiltersFor = search.MayTuneFilters ? null : best.Config;
            SyncSetupFromModel();
            RefreshSentence();
            RaiseSettingsChanged();
            ShowRunCore(back);
            ShowToast(search.VerdictWords());
            if (!search.MayOptimize) return;
            // And straight on to making it better, after a beat the user can read the result through.
            var beat = new DispatcherTimer { Interval = OmDirectionSelection.PauseBeforeOptimizing };
            // The timer fires once: it stops itself, then starts the optimizer only if the view is
            // alive, no auto work is running, the shown run is still this search's best, and no
            // newer search has replaced it.
            beat.Tick += (s, e) =>
            {
                beat.Stop();
                if (!_disposed && !AutoWorking && ReferenceEquals(_run, back) && _stockSearch == search)
                    StartFullAuto();
            };
            beat.Start();
        }

        private void EndStockSearch()
        {
            // Stops a running search, so a later test result falls through TakeStockRun to normal
            // handling.
            if (_stockSearch != null && _stockSearch.Running) _stockSearch.Stop();
        }

        /// <summary>
        /// While the finished strategy is the one searched from "Stocks like...", the optimizer
        /// may tune everything but the strategy's filters.
        /// </summary>
        private bool WorkMayTuneFilters
        {
            // Filters may be tuned when no lock is set, or when the window's config is no longer
            // the locked one; changing strategy therefore lifts the lock.
            get { return _stockNoFiltersFor == null || !OmAlertWindowLink.Same(_config, _stockNoFiltersFor); }
        }

        private IReadOnlyList<OmAddedColumn> WorkColumns(IReadOnlyList<OmAddedColumn> columns)
        {
            // While locked, the optimizer gets an empty list instead of the added columns;
            // WorkFilters does the same for filters.
            if (!WorkMayTuneFilters) return new List<OmAddedColumn>();
            return columns;
        }

        private IEnumerable<OmStrategyFilter> WorkFilters(IEnumerable<OmStrategyFilter> filters)
        {
            if (!WorkMayTuneFilters) return Enumerable.Empty<OmStrategyFilter>();
            return filters;
        }

        private void DisposeStockChart()
        {
            // Bumping _stockBarsAsk makes any bars request still out drop its answer. Errors from
            // Dispose are swallowed, and the field is cleared so a later ShowStockBars makes a new
            // source.
            _stockBarsAsk++;
            try { _stockSource?.Dispose(); }
            catch { }
            _stockSource = null;
        }

        public Func<OmMarketClock> MarketClock
        {
            get { return _marketClock; }
            // A non-null clock starts the 30-second watch, once only. A null clock leaves the
            // timer running, and MarketNow then returns null.
            set
            {
                _marketClock = value;
                if (value != null) WatchMarket();
            }
        }

        private OmMarketStatus MarketNow()
        {
            // Any exception from the clock or from OmMarketStatus.Of yields null, which callers
            // treat as unknown.
            try { return MarketClock == null ? null : OmMarketStatus.Of(MarketClock()); }
            catch { return null; }
        }

        private FrameworkElement MarketPill(OmMarketStatus market, bool small = false)
        {
            // Green when open, the working brush in pre-market, red for every other state. With
            // small set, a short label replaces the full Words and the sizes shrink.
            string brush = market.State == OmMarketState.Open ? "GainBrush"
                : market.State == OmMarketState.PreMarket ? "WorkingBrush" : "LossBrush";
            var row = new StackPanel { Orientation = Orientation.Horizontal };
            var dot = new TextBlock
            {
                Text = "●  ",
                FontSize = small ? 10 : 12,
                VerticalAlignment = VerticalAlignment.Center
            };
            dot.SetResourceReference(TextBlock.ForegroundProperty, brush);
            row.Children.Add(dot);
            string shortWords = market.State == OmMarketState.Open ? "Market open"
                : market.State == OmMarketState.PreMarket ? "Pre-market" : "Market closed";
            var words = new TextBlock
            {
                Text = small ? shortWords : market.Words,
                FontSize = small ? 11.5 : 13,
                FontWeight = FontWeights.Bold,
                VerticalAlignment = VerticalAlignment.Center
            };
            words.SetResourceReference(TextBlock.ForegroundProperty, brush);
            row.Children.Add(words);
            // Tint and frame share one Grid cell, so a fill at 16% opacity sits behind a border in
            // full colour.
            var pill = new Grid();
            var tint = new Border { CornerRadius = new CornerRadius(small ? 10 : 13), Opacity = 0.16 };
            tint.SetResourceReference(Border.BackgroundProperty, brush);
            pill.Children.Add(tint);
            var frame = new Border
            {
                Child = row,
                CornerRadius = new CornerRadius(small ? 10 : 13),
                BorderThickness = new Thickness(1.5),
                Padding = small ? new Thickness(9, 2, 11, 2) : new Thickness(12, 4, 14, 4)
            };
            frame.SetResourceReference(Border.BorderBrushProperty, brush);
            pill.Children.Add(frame);
            pill.VerticalAlignment = VerticalAlignment.Center;
            AutomationProperties.SetAutomationId(pill, small ? "HeaderMarketStatus" : "MarketStatus");
            pill.ToolTip = market.Words + ". " + (market.State == OmMarketState.Open
                ? "A strategy sent now starts trading right away (or at its own start time)."
                : market.State == OmMarketState.PreMarket
                    ? "A strategy sent now waits for the open."
                    : "A strategy sent now is scheduled: it starts at the next open, while TI Pro is running.");
            return pill;
        }

        private void WatchMarket()
        {
            // A second call does nothing. Each tick compares the market words with the last ones
            // seen and refreshes only when they change; after disposal, the first tick stops the
            // timer.
            if (_marketTimer != null) return;
            _marketTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(30) };
            _marketTimer.Tick += (s, e) =>
            {
                if (_disposed)
                {
                    _marketTimer.Stop();
                    return;
                }
                var market = MarketNow();
                string words = market == null ? null : market.Words;
                if (words == _marketWords) return;
                _marketWords = words;
                // The chip row refreshes only on the Results page with a run shown, and the money
                // machine card is left alone while a send is in progress.
                if (_run != null && _chipRow != null && _page == OmPage.Results) RefreshChipRow();
                if (!_mmSending) RefreshMoneyMachineCard();
            };
            _marketTimer.Start();
        }

        private static string WhenItStarts(OmMarketStatus market)
        {
            // Returns a suffix that starts with a middle dot, or an empty string for an open or
            // unknown market. Pre-market shows the next open as, for example, 9:30 AM; a closed
            // market shows its weekday, for example Mon.
            if (market == null) return "";
            var culture = CultureInfo.CurrentCulture;
            if (market.State == OmMarketState.PreMarket)
                return " · it waits for the open at " + market.NextOpen.ToString("h:mm tt", culture);
            if (market.State == OmMarketState.Closed)
                return " · the market is closed: it starts " + market.NextOpen.ToString("ddd", culture) + " at the open (keep TI Pro running)";
            return "";
        }

        public string PickedAccount
        {
            get { return _mmPick; }
        }

        public string SendButtonText { get; private set; }

        public void OpenMoneyMachine()
        {
            OpenMoneyMachineOffer();
        }

        public void PickAccount(string name)
        {
            // Ignored during a send, when there are no accounts, or for a name Find does not know.
            // A new pick clears the live confirmation and any earlier result, along with the
            // account it was asked for, then redraws the card.
            if (_mmSending || _mmAccounts == null || _mmAccounts.Find(name) == null) return;
            _mmPick = name;
            _mmConfirmLive = null;
            if (_mmResult != null)
            {
                _mmResult = null;
                _mmAskedFor = null;
            }
            RefreshMoneyMachineCard();
        }

    }
}
