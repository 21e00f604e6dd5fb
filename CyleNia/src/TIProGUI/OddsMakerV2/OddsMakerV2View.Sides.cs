/*
 * Builds the handshake that asks for a trading side and for test-only versus optimize, then starts
 * the matching run. Picking both sides drives an OmDirectionSelection: each side is tested,
 * optionally quick-tuned, handed to the selection, and the winner is shown under a side banner,
 * with a full optimization after a pause if asked. The fields _handshakeSide, _handshakeOptimize,
 * _pick, _pickTuning, _pickRaw and _run carry that flow between the finished-run callbacks. The
 * rest keeps the state of the money machine offer card, which the outside world feeds through
 * public events and the account and send-result methods.
 */
using System;
using System.Globalization;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Threading;

namespace CyleNia.TIProGUI.OddsMakerV2
{
    //The Sides handshake: the direction cards, then whether to only test or to optimize as well.
    //One click picks a card, a double click on a side card starts the run right away.
    public partial class OddsMakerV2View
    {
        /// <summary>
        /// Builds one direction card for column 0, 1 or 2 of a three-column host. The outer edges
        /// get no margin and inner edges 6, so column 0 gets 0 left and 6 right, column 1 gets 6
        /// and 6, and column 2 gets 6 left and 0 right.
        /// </summary>
        private void AddSide(Grid host, int column, OmSidePick side, string glyph, string title, string line, string brush)
        {
            bool on = _handshakeSide == side;
            var stack = new StackPanel { HorizontalAlignment = HorizontalAlignment.Center };
            var glyphText = new TextBlock { Text = glyph, FontSize = 34, FontWeight = FontWeights.Bold, HorizontalAlignment = HorizontalAlignment.Center };
            glyphText.SetResourceReference(TextBlock.ForegroundProperty, brush);
            stack.Children.Add(glyphText);
            stack.Children.Add(new TextBlock { Text = title, FontSize = 15, FontWeight = FontWeights.SemiBold, HorizontalAlignment = HorizontalAlignment.Center, Margin = new Thickness(0, 4, 0, 2) });
            TextBlock lineText = Muted(line, 12);
            lineText.TextAlignment = TextAlignment.Center;
            stack.Children.Add(lineText);
            if (side == OmSidePick.Both)
            {
                var recommended = new TextBlock { Text = "RECOMMENDED", FontSize = 9, FontWeight = FontWeights.SemiBold, HorizontalAlignment = HorizontalAlignment.Center, Margin = new Thickness(0, 8, 0, 0) };
                recommended.SetResourceReference(TextBlock.ForegroundProperty, "AccentBrush");
                stack.Children.Add(recommended);
            }
            Border card = HandshakeChoice(stack, on, brush, new Thickness(column == 0 ? 0 : 6, 0, column == 2 ? 0 : 6, 22), new Thickness(12, 18, 12, 16));
            AutomationProperties.SetAutomationId(card, "HandshakeSide_" + side);
            if (side == OmSidePick.Both)
                card.ToolTip = "The TI Quant Direction Selection: A random side first, a quick tune of 2 tests on each side, then the full optimization on the better side only (which keeps the load on the server small).";
            // A single click only stores the side and rebuilds the whole handshake, so the
            // highlight comes from the new cards rather than from changing this one.
            card.MouseLeftButtonUp += (s, e) =>
            {
                _handshakeSide = side;
                BuildHandshake();
            };
            // A double click starts the run at once with whatever test-or-optimize choice is
            // currently set.
            card.MouseLeftButtonDown += (s, e) =>
            {
                if (e.ClickCount == 2)
                {
                    _handshakeSide = side;
                    StartFromHandshake();
                }
            };
            Grid.SetColumn(card, column);
            host.Children.Add(card);
        }

        /// <summary>
        /// Same idea as AddSide but for two columns, so column 1 is the outer right edge. These
        /// cards have no double-click start.
        /// </summary>
        private void AddThen(Grid host, int column, bool optimize, string title, string line)
        {
            bool on = _handshakeOptimize == optimize;
            var stack = new StackPanel();
            stack.Children.Add(new TextBlock { Text = (optimize ? "✦  " : "▶  ") + title, FontSize = 14, FontWeight = FontWeights.SemiBold });
            TextBlock lineText = Muted(line, 12);
            lineText.Margin = new Thickness(0, 3, 0, 0);
            stack.Children.Add(lineText);
            Border card = HandshakeChoice(stack, on, "AccentBrush", new Thickness(column == 0 ? 0 : 6, 0, column == 1 ? 0 : 6, 0), new Thickness(16, 12, 16, 12));
            AutomationProperties.SetAutomationId(card, optimize ? "HandshakeOptimize" : "HandshakeTestOnly");
            card.MouseLeftButtonUp += (s, e) =>
            {
                _handshakeOptimize = optimize;
                BuildHandshake();
            };
            Grid.SetColumn(card, column);
            host.Children.Add(card);
        }

        //A card that grows a little under the mouse; the chosen one has the thicker, colored border.
        private Border HandshakeChoice(UIElement child, bool on, string brush, Thickness margin, Thickness padding)
        {
            var card = new Border
            {
                Child = child,
                CornerRadius = new CornerRadius(10),
                Padding = padding,
                Margin = margin,
                Cursor = Cursors.Hand,
                BorderThickness = new Thickness(on ? 2 : 1)
            };
            // The on flag is fixed when the card is built, so a card only changes its selected
            // look after a rebuild.
            card.SetResourceReference(Border.BackgroundProperty, on ? "AccentBrushSoft" : "SurfaceBrush");
            card.SetResourceReference(Border.BorderBrushProperty, on ? brush : "LineBrush");
            // Scaling around the center makes the card grow evenly on all sides, up to 1.03. Since
            // the animations set no From, each new one starts from the current scale, so a quick
            // enter and leave does not jump.
            var grow = new ScaleTransform(1, 1);
            card.RenderTransform = grow;
            card.RenderTransformOrigin = new Point(0.5, 0.5);
            card.MouseEnter += (s, e) =>
            {
                // Only unchosen cards swap to the hover border; the chosen card keeps its colored
                // one.
                if (!on)
                    card.SetResourceReference(Border.BorderBrushProperty, "LineHoverBrush");
                grow.BeginAnimation(ScaleTransform.ScaleXProperty, new DoubleAnimation(1.03, TimeSpan.FromMilliseconds(140)));
                grow.BeginAnimation(ScaleTransform.ScaleYProperty, new DoubleAnimation(1.03, TimeSpan.FromMilliseconds(140)));
            };
            card.MouseLeave += (s, e) =>
            {
                if (!on)
                    card.SetResourceReference(Border.BorderBrushProperty, "LineBrush");
                grow.BeginAnimation(ScaleTransform.ScaleXProperty, new DoubleAnimation(1, TimeSpan.FromMilliseconds(140)));
                grow.BeginAnimation(ScaleTransform.ScaleYProperty, new DoubleAnimation(1, TimeSpan.FromMilliseconds(140)));
            };
            return card;
        }

        //Where the direction selection gets its first side from; the view's own coin when not set.
        public Func<double> DirectionRandom { get; set; }

        private void StartFromHandshake()
        {
            // The handshake is hidden before the strategy check, so without a strategy it still
            // closes and only the toast remains.
            HideHandshake();
            if (string.IsNullOrWhiteSpace(_config))
            {
                ShowToast("Choose a strategy first.");
                return;
            }
            if (_handshakeSide == OmSidePick.Both)
            {
                // A DirectionRandom set from outside takes precedence over the view's own _coin.
                Func<double> random = DirectionRandom ?? new Func<double>(_coin.NextDouble);
                _pick = OmDirectionSelection.Begin(_handshakeOptimize, random);
                // Clears any tuning state from an earlier selection before the first side's test
                // begins.
                _pickTuning = false;
                _pickRaw = null;
                ShowToast(OmDirectionSelection.DirectionStartWords(_pick.FirstLong));
                StartPickTest(_pick.FirstLong);
                return;
            }
            // A single side is written into the setup before either path, so StartFullAuto and
            // StartTest both see it.
            _s.Setup.Long = _handshakeSide == OmSidePick.Long;
            RefreshSentence();
            if (_handshakeOptimize)
            {
                StartFullAuto();
                return;
            }
            StartTest(_s.Setup.Long, false);
        }

        /// <summary>
        /// PickRunning is true only in the First and Second stages. PickBusy is true in any stage
        /// other than the enum's default value.
        /// </summary>
        private bool PickRunning => _pick != null && (_pick.At == OmDirectionSelection.Stage.First || _pick.At == OmDirectionSelection.Stage.Second);

        private bool PickBusy => _pick != null && _pick.At != default(OmDirectionSelection.Stage);

        private void StartPickTest(bool isLong)
        {
            // The selection's ThenOptimize flag is passed on as StartTest's second argument.
            StartTest(isLong, _pick != null && _pick.ThenOptimize);
        }

        //A finished run that belongs to the direction selection goes here instead of straight to the screen.
        private bool TakePickRun(OmRunResult run)
        {
            // Returning false lets the caller handle the run normally; that happens when no
            // selection is in a side stage or when a quick tune is already running.
            if (!PickRunning || _pickTuning)
                return false;
            // A tune is only worth it when optimizing and the raw run has trades; a null, unloaded
            // or empty run is judged as it is.
            if (_pick.ThenOptimize && run != null && run.Loaded != null && run.Loaded.Trades.Count > 0)
            {
                StartQuickTune(run);
                return true;
            }
            TakePickSide(run);
            return true;
        }

        private void StartQuickTune(OmRunResult raw)
        {
            // The raw run is kept so FinishQuickTune can fall back to it. _run is set to it so the
            // auto work starts from this run, and the three auto collections are cleared so
            // nothing from an earlier tune leaks in.
            _pickRaw = raw;
            _pickTuning = true;
            _pickTuneStopped = false;
            _run = raw;
            _autoTurnedDown.Clear();
            _autoFiltersChanged.Clear();
            _autoLadder.Clear();
            StartAutoWork();
        }

        private void FinishQuickTune(OmAutoWork work, string interrupted)
        {
            // The tuning flags are cleared before branching, so every exit leaves them reset.
            _pickTuning = false;
            bool stopped = _pickTuneStopped;
            _pickTuneStopped = false;
            OmRunResult raw = _pickRaw;
            _pickRaw = null;
            // A stopped tune, or a selection that is gone, ends the selection and shows the
            // untuned run as a normal result.
            if (stopped || _pick == null)
            {
                _pick?.End();
                if (raw != null)
                    ShowRunCore(raw);
                return;
            }
            // Uses the best result the tune tagged, falling back to the raw run when there is none
            // or it has nothing loaded.
            OmRunResult best = work != null ? work.BestTag as OmRunResult : null;
            if (best == null || best.Loaded == null)
                best = raw;
            TakePickSide(best);
        }

        private void TakePickSide(OmRunResult run)
        {
            // The selection decides from this side's summary: OtherSide means test the other
            // direction next, Winner means it is finished; any other kind does nothing here.
            OmPickEffect effect = _pick.TakeSide(OmPickSide.Of(run, run != null && run.Loaded != null ? run.Loaded.Trades : null, _s.Sizing, null));
            if (effect.Kind == OmPickEffectKind.OtherSide)
            {
                ShowToast(effect.Toast);
                bool other = effect.Long;
                // The next side's test is deferred until the current finished-run handling has
                // returned. By then the view may be disposed or the selection stopped, so both are
                // checked again.
                Dispatcher.BeginInvoke(new Action(() =>
                {
                    if (!_disposed && PickRunning)
                        StartPickTest(other);
                }));
                return;
            }
            if (effect.Kind == OmPickEffectKind.Winner)
                ShowPickWinner(effect.WinnerRun as OmRunResult ?? run, effect);
        }

        private void ShowPickWinner(OmRunResult winner, OmPickEffect fx)
        {
            if (winner == null)
            {
                // Without a winner the selection is ended and nothing is shown.
                _pick?.End();
                return;
            }
            if (winner.Setup != null)
                _s.Setup = winner.Setup.Normalized(MaxTestDays, SessionMinutes);
            _s.Setup.Long = fx.Long;
            // The tuned strategy is only adopted when optimizing and it differs from the current
            // one.
            if (_pick.ThenOptimize && !string.IsNullOrWhiteSpace(winner.AlertConfig) && !OmAlertWindowLink.Same(winner.AlertConfig, _config))
                SetStrategyFromWork(winner.AlertConfig);
            SyncSetupFromModel();
            RefreshSentence();
            RaiseSettingsChanged();
            // The winner is shown whether or not an optimization follows; only the optimize path
            // continues.
            ShowRunCore(winner);
            if (!fx.Optimize)
                return;
            ShowToast(fx.Toast);
            // The pause lets the verdict be read before optimizing. On tick, the full optimization
            // only starts if nothing moved on: not disposed, no auto work running, the winner
            // still shown and the same selection. Otherwise the captured selection is ended.
            OmDirectionSelection pick = _pick;
            var beat = new DispatcherTimer { Interval = OmDirectionSelection.PauseBeforeOptimizing };
            beat.Tick += (s, e) =>
            {
                beat.Stop();
                if (!_disposed && !AutoWorking && ReferenceEquals(_run, winner) && ReferenceEquals(_pick, pick))
                {
                    StartFullAuto();
                    return;
                }
                pick.EndFull();
            };
            beat.Start();
        }

        private string PickTitle()
        {
            // No title outside the side stages or while a quick tune runs.
            if (!PickRunning || _pickTuning)
                return null;
            return _pick.Title();
        }

        private double PickNet(OmRunResult run)
        {
            // NaN marks a run without trades; SideAmount shows NaN in the muted color.
            if (run == null || run.Loaded == null || run.Loaded.Trades.Count == 0)
                return double.NaN;
            // The net comes from OmCoach's analysis with current sizing, using the run's own setup
            // when it has one.
            return OmCoach.Analyze(run.Loaded.Trades, _s.Sizing, run.Setup ?? _s.Setup, MarketOpen, SessionMinutes, null).Net;
        }

        private void EndPick()
        {
            // Only a selection in a side stage is ended. ForgetPick below drops the selection
            // without calling End.
            if (PickRunning)
                _pick.End();
        }

        private void ForgetPick()
        {
            _pick = null;
            _pickTuning = false;
            _pickRaw = null;
        }

        public bool HasPickVerdict => _pick != null && _pick.Done;

        public OmDirectionSelection DirectionSelection => _pick;

        /// <summary>
        /// The banner needs a finished selection. It shows for either side's own run and for any
        /// later run on the winning side, such as the optimized result.
        /// </summary>
        private bool SideBannerShows
        {
            get
            {
                if (_run == null || _pick == null || !_pick.Done)
                    return false;
                if (ReferenceEquals(_run, _pick.LongRun) || ReferenceEquals(_run, _pick.ShortRun))
                    return true;
                return _run.Setup != null && _run.Setup.Long == _pick.WinnerLong;
            }
        }

        //The verdict above the results: both sides' amounts, and a link to the side that is not shown.
        private Border SideBanner()
        {
            // _pick is dereferenced without a check, so this relies on SideBannerShows having been
            // true.
            bool sideRun = ReferenceEquals(_run, _pick.LongRun) || ReferenceEquals(_run, _pick.ShortRun);
            // A side run is matched by identity; any other run is treated as the winning side.
            bool showingLong = sideRun ? ReferenceEquals(_run, _pick.LongRun) : _pick.WinnerLong;
            var grid = new Grid();
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            var stack = new StackPanel();
            var head = new TextBlock { FontSize = 15, FontWeight = FontWeights.SemiBold, TextWrapping = TextWrapping.Wrap, Text = _pick.BannerHead(sideRun) };
            AutomationProperties.SetAutomationId(head, "SideBanner");
            stack.Children.Add(head);
            TextBlock method = Muted("The TI Quant Direction Selection", 11);
            method.ToolTip = _pick.MethodTooltip;
            AutomationProperties.SetAutomationId(method, "SideBannerMethod");
            stack.Children.Add(method);
            var amounts = new WrapPanel { Margin = new Thickness(0, 3, 0, 0), ToolTip = _pick.BasisTooltip };
            amounts.Children.Add(SideAmount("↑ Long ", _pick.LongNet));
            amounts.Children.Add(Muted("   ·   ", 12));
            amounts.Children.Add(SideAmount("↓ Short ", _pick.ShortNet));
            amounts.Children.Add(Muted("   " + _pick.BasisWords, 12));
            stack.Children.Add(amounts);
            grid.Children.Add(stack);
            OmRunResult other = (showingLong ? _pick.ShortRun : _pick.LongRun) as OmRunResult;
            // The swap link only appears when the other side's run has trades.
            if (other != null && other.Loaded != null && other.Loaded.Trades.Count > 0)
            {
                var swap = new TextBlock { Text = "See the " + (showingLong ? "short" : "long") + " test", FontSize = 12, Cursor = Cursors.Hand, VerticalAlignment = VerticalAlignment.Center };
                swap.SetResourceReference(TextBlock.ForegroundProperty, "AccentBrush");
                AutomationProperties.SetAutomationId(swap, "SideBannerSwap");
                swap.MouseLeftButtonUp += (s, e) =>
                {
                    // The swap is ignored during auto work. Otherwise it flips the setup's side to
                    // match the run it then shows.
                    if (AutoWorking)
                        return;
                    _s.Setup.Long = !showingLong;
                    RefreshSentence();
                    ShowRunCore(other);
                };
                Grid.SetColumn(swap, 1);
                grid.Children.Add(swap);
            }
            Border banner = Card(grid, null);
            banner.SetResourceReference(Border.BorderBrushProperty, "AccentBrushBorder");
            return banner;
        }

        private TextBlock SideAmount(string label, double net)
        {
            var amount = new TextBlock { Text = label + OmDirectionSelection.Nets(net), FontSize = 12, FontWeight = FontWeights.SemiBold, VerticalAlignment = VerticalAlignment.Center };
            // NaN is muted, above zero is gain, and zero or below uses the loss color; a net of
            // exactly 0 shows as a loss.
            amount.SetResourceReference(TextBlock.ForegroundProperty, double.IsNaN(net) ? "TextMutedBrush" : net > 0 ? "GainBrush" : "LossBrush");
            return amount;
        }

        //One line saying what would be sent: the side, the strategy, and the entry window.
        public static string MoneyMachineWhatLine(OmSetup setup, string name, DateTime open, int sessionMinutes)
        {
            OmMmExits exits = OmMmExits.From(setup, false, sessionMinutes);
            // A session length of zero or less falls back to StockBarRows.
            int sessionLength = sessionMinutes > 0 ? sessionMinutes : StockBarRows;
            string entryEnd = exits.EntryEnd(open).ToString("h:mm tt", CultureInfo.CurrentCulture);
            // An entry end at or past the session length reads as the close. With 390 session
            // minutes and EntryEndMinutes 390, this gives "the close (" plus the end time and ")".
            string until = exits.EntryEndMinutes >= sessionLength ? "the close (" + entryEnd + ")" : entryEnd;
            return (setup.Long ? "Buying " : "Shorting ") + (string.IsNullOrWhiteSpace(name) ? "this strategy" : name)
                + " · entries " + exits.EntryStart(open).ToString("h:mm tt", CultureInfo.CurrentCulture) + " to " + until;
        }

        public bool CanSendMoneyMachine { get; set; }

        public event Action MoneyMachineAccountsRequested;

        public event Action<string, bool> MoneyMachineSendRequested;

        private void ResetMoneyMachineOffer()
        {
            // Flags and results are cleared, but _mmAccounts and _mmPick are kept, so a later
            // offer reuses the loaded accounts and chosen name.
            _mmHidden = _mmOpen = _mmSending = false;
            _mmConfirmLive = null;
            _mmResult = null;
            _mmLoading = false;
            _mmAskedFor = null;
            HideMoneyMachineSheet();
        }

        public void ShowMoneyMachineAccounts(OmMmAccounts accounts)
        {
            _mmLoading = false;
            _mmAccounts = accounts;
            // Keeps the chosen account while the new list still has it, otherwise switches to the
            // list's default. Null accounts leave the choice unchanged.
            if (accounts != null && (_mmPick == null || accounts.Find(_mmPick) == null) && accounts.Default != null)
                _mmPick = accounts.Default.Name;
            RefreshMoneyMachineCard();
        }

        public void MoneyMachineSent(OmMmLaunchResult result)
        {
            // A null result changes nothing, not even the sending flag.
            if (result == null)
                return;
            _mmSending = false;
            _mmConfirmLive = null;
            _mmResult = result;
            ShowToast(result.Message);
            RefreshMoneyMachineCard();
        }

        private void OpenMoneyMachineOffer()
        {
            _mmHidden = false;
            _mmOpen = true;
            _mmResult = null;
            _mmConfirmLive = null;
            _mmAskedFor = null;
            // With the bottom bar the offer opens as a sheet instead of the inline card.
            if (UseBottomBar)
            {
                ShowMoneyMachineSheet();
                return;
            }
            SelectResultTab("overview");
            // The card is built by the tab switch, so scrolling to it waits for Loaded priority
            // and checks that it exists and is loaded.
            Dispatcher.BeginInvoke(new Action(() =>
            {
                if (_mmCard != null && _mmCard.IsLoaded)
                    _mmCard.BringIntoView();
            }), DispatcherPriority.Loaded);
        }

        private bool MoneyMachineCardShows
        {
            get
            {
                // The card needs sending allowed and a run that did not come from a file and has
                // both a setup and an alert config. It is never shown after being hidden or while
                // the bottom bar is in use.
                if (!CanSendMoneyMachine || _run == null || _run.FromFile || _run.Setup == null || string.IsNullOrWhiteSpace(_run.AlertConfig) || _mmHidden)
                    return false;
                if (UseBottomBar)
                    return false;
                // Then it shows when opened, after a send result, or when the coach grades the run
                // Good.
                return _mmOpen || _mmResult != null || (_coach != null && _coach.Grade == OmCoachGrade.Good);
            }
        }

        private void RefreshMoneyMachineCard()
        {
            // An open sheet is refilled in place; otherwise the results are rebuilt only when the
            // overview tab is on screen, since the card lives there.
            if (MoneyMachineSheetOpen)
            {
                FillMoneyMachineSheet();
                return;
            }
            if (_page == OmPage.Results && _resultTab == "overview")
                BuildResultBody();
        }
    }
}
