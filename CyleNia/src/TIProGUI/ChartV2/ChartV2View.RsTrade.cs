#nullable disable
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Effects;
using CyleNia.TIProGUI.ChartV2.Host;

namespace CyleNia.TIProGUI.ChartV2
{
    /// <summary>
    /// The RS planning card, the entry chips, and the RS hint that introduces them. The card's
    /// orders are placed, repriced and cancelled through Brokerage Plus ver2.
    /// </summary>
    public partial class ChartV2View
    {
        /// <summary>
        /// Hands the support and resistance prices to the TradeRsWithCalrarel handler, with the chart's
        /// window as the owner.
        /// </summary>
        private void HandRsToCalrarel()
        {
            var handoff = CalrarelChart.TradeRsWithCalrarel;
            if (_disposed || handoff == null || string.IsNullOrEmpty(_symbol)) return;
            var levels = _studies.Rs ? _canvas.LevelsShown : (SupportResistanceResult?)null;
            if (levels == null)
            {
                // The request is remembered and RS is turned on; OnLevelsChangedForRs makes the
                // handoff when levels arrive.
                _rsToCalrarelWhenLevels = true;      // wanted, not here yet: chart opened first
                ShowRs = true;
                return;
            }
            _rsToCalrarelWhenLevels = false;

            // Owned by the chart's window: the owner travels as its native handle.
            var source = PresentationSource.FromVisual(this) as HwndSource;
            // A zero handle, when the view has no window yet, is passed on as no owner at all.
            IntPtr owner = source == null ? IntPtr.Zero : GetAncestor(source.Handle, 3);
            handoff(_symbol, levels.Value.Support.Price, levels.Value.Resistance.Price,
                owner == IntPtr.Zero ? null : new WindowOwner { Handle = owner });
        }

        /// <summary>
        /// Hands only the symbol and the owner window to the TradeThis handler; no levels are
        /// needed.
        /// </summary>
        private void AutoTradeThis()
        {
            var handoff = CalrarelChart.TradeThis;
            if (_disposed || handoff == null || string.IsNullOrEmpty(_symbol)) return;
            var source = PresentationSource.FromVisual(this) as HwndSource;
            IntPtr owner = source == null ? IntPtr.Zero : GetAncestor(source.Handle, 3);
            handoff(_symbol, owner == IntPtr.Zero ? null : new WindowOwner { Handle = owner });
        }

        // The chart's side of the chips: the entry mode is kept between runs.
        private static string RsModePath => System.IO.Path.Combine(ChartV2Environment.Folder, "rs-trade-mode.txt");

        private static RsEntryMode LoadRsMode()
        {
            try
            {
                RsEntryMode mode;
                if (System.IO.File.Exists(RsModePath)
                    && Enum.TryParse(System.IO.File.ReadAllText(RsModePath).Trim(), out mode))
                    return mode;
            }
            catch (Exception) { }
            // A missing, unreadable or unparsable file falls back to Green, so the chips always
            // start on a valid mode.
            return RsEntryMode.Green;
        }

        private FrameworkElement BuildRsModeRow()
        {
            var stack = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(-9, 4, 0, 2) };
            foreach (var chip in RsEntryModes.Table)
            {
                var sign = new TextBlock { Text = chip.Sign + " ", FontWeight = FontWeights.Bold,
                                           VerticalAlignment = VerticalAlignment.Center };
                if (chip.Mode == RsEntryMode.Green) sign.Foreground = ChartTheme.Frozen(Color.FromRgb(34, 160, 107));
                else if (chip.Mode == RsEntryMode.Blue) sign.Foreground = ChartTheme.Frozen(Color.FromRgb(30, 111, 217));
                else sign.SetResourceReference(TextBlock.ForegroundProperty, "TextBrush");

                var content = new StackPanel { Orientation = Orientation.Horizontal };
                content.Children.Add(sign);
                content.Children.Add(new TextBlock { Text = chip.Name, VerticalAlignment = VerticalAlignment.Center });

                var button = new RadioButton
                {
                    Content = content,
                    Style = (Style)FindResource("Cv.Tab"),
                    GroupName = "RsMode" + GetHashCode(),
                    IsChecked = chip.Mode == _rsMode,
                    ToolTip = chip.Name + ": " + chip.Promise + ". Click to shift; orders already resting move to it.",
                };
                AutomationProperties.SetAutomationId(button, "RsMode" + chip.Name);
                var mode = chip.Mode;
                // The syncing flag stops SetRsMode from running again when SyncRsModeChips sets
                // IsChecked to roll a chip back.
                button.Checked += (s, _) => { if (!_rsModeSyncing) SetRsMode(mode); };
                _rsModeChips[mode] = button;
                stack.Children.Add(button);
            }
            return stack;
        }

        private void SyncRsModeChips()
        {
            _rsModeSyncing = true;
            foreach (var pair in _rsModeChips) pair.Value.IsChecked = pair.Key == _rsMode;
            _rsModeSyncing = false;
        }

        /// <summary>
        /// Changes the entry mode for later orders, and for orders already sent, which are moved at
        /// the broker.
        /// </summary>
        private void SetRsMode(RsEntryMode mode)
        {
            var was = _rsMode;
            _rsMode = mode;
            try
            {
                // The folder is created first, because WriteAllText fails when it is missing.
                System.IO.Directory.CreateDirectory(ChartV2Environment.Folder);
                System.IO.File.WriteAllText(RsModePath, mode.ToString());
            }
            catch (Exception) { }   // the chip still governs this chart's next order

            if (_rsPlan == null) return;
            // An empty group name means nothing is at the broker, so the card is simply replanned
            // from the levels on screen, or from the plan's own levels when RS shows none.
            if (_rsGroup.Length == 0)
            {
                // Nothing has been sent: the card on screen is just being read, so re-answer it.
                var levels = _canvas.LevelsShown;
                PlanRs(levels != null ? levels.Value : _rsPlan.Levels);
                return;
            }

            // The orders are at the broker: resend them at the new prints, through Brokerage
            // Plus ver2. A move can refuse, and then nothing has changed.
            var planned = RsTradePlan.For(_rsPlan.Symbol, _rsPlan.Levels, LastPriceNow() ?? _rsPlan.Last,
                               _rsPlan.Defaults, mode);
            // A side that was switched off, or could not be sent, stays out of the repriced plan,
            // so the reprice never adds an order the broker does not hold.
            planned.Buy.Off = _rsPlan.Buy.Off || !_rsPlan.Buy.Sendable;
            planned.Short.Off = _rsPlan.Short.Off || !_rsPlan.Short.Sendable;
            var refusal = ChartV2Environment.RsReprice == null
                ? "Brokerage Plus ver2 is not watching these orders any more."
                : ChartV2Environment.RsReprice(_rsGroup, planned);
            if (refusal != null)
            {
                // Restoring the old mode before syncing keeps the chips on the mode the resting
                // orders still use, and the saved file keeps the newer choice, so the next card
                // plans with it.
                _rsMode = was;        // nothing changed, so the chip shows what is still true
                SyncRsModeChips();
                SetRsFooter("Not moved: " + refusal, true);
                return;
            }
            _rsPlan = planned;
            _canvas.PlannedTicks = PlannedTicksOf(planned);
            SetRsFooter("Moved to " + RsEntryModes.RowFor(mode).Name + ": " +
                        string.Join(", ", new[] { planned.Buy, planned.Short }.Where(l => l.Sendable)
                                         .Select(l => (l.IsBuy ? "buy " : "short ") + RsTradePlan.Price(l.Price))) + ".", false);
            // Minus one matches no status version, so the next refresh redraws the card in full
            // instead of only checking drift.
            _rsStatusVersion = -1;
            RefreshRsStatus();
        }

        // -- RS planning card (the plan is worked out here, the orders by Brokerage Plus ver2)

        public Border RsTradePop => _rsPop;

        /// <summary>
        /// The hint's state (rs-trade-nudge.txt in the chart's folder): shared by every chart
        /// and every run, because the nudge is about RS, not about this symbol.
        /// </summary>
        private static string RsNudgePath =>
            System.IO.Path.Combine(ChartV2Environment.Folder, "rs-trade-nudge.txt");

        private static RsNudgeState LoadRsNudge()
        {
            try
            {
                // A missing or unreadable file gives a fresh state, so the hint may show again.
                return System.IO.File.Exists(RsNudgePath)
                    ? RsNudgeState.Load(System.IO.File.ReadAllText(RsNudgePath)) : new RsNudgeState();
            }
            catch (Exception) { return new RsNudgeState(); }
        }

        private static void SaveRsNudge(RsNudgeState state)
        {
            try
            {
                System.IO.Directory.CreateDirectory(ChartV2Environment.Folder);
                System.IO.File.WriteAllText(RsNudgePath, state.Save());
            }
            catch (Exception) { }   // a hint that cannot record "later" may come up again: no harm
        }

        /// <summary>
        /// Builds the hint card once: the ask buttons show first and the steps with their buttons
        /// replace them after "Show me how".
        /// </summary>
        private void BuildRsPop()
        {
            var mark = new Border
            {
                Width = 34, Height = 34, CornerRadius = new CornerRadius(17),
                Margin = new Thickness(0, 0, 10, 0), VerticalAlignment = VerticalAlignment.Top,
                Child = new TextBlock { Text = "RS", Foreground = Brushes.White, FontWeight = FontWeights.Bold,
                                        FontSize = 13, HorizontalAlignment = HorizontalAlignment.Center,
                                        VerticalAlignment = VerticalAlignment.Center },
            };
            mark.SetResourceReference(Border.BackgroundProperty, "AccentBrush");

            // The chart's own vocabulary, because this hint must not look different from what
            // it is about: Cv.TextButton for the side options, the card's AccentBrush button
            // for the offer.
            _rsPopText = Text("", "TextBrush", "Cv.Font13", wrap: true);
            _rsPopText.MaxWidth = 330;
            _rsPopText.Margin = new Thickness(0);
            var how = CardButton("Show me how", "RsPopHow", "See what it does on this chart first. Nothing is set up yet", ShowRsHow, true);
            var later = CardButton("Maybe later", "RsPopLater", "Ask again tomorrow", () => AnswerRsPop(1), false);
            var tryIt = CardButton("Set it up in SIM", "RsPopTry",
                                   "Turn RS on and fill in the card with the two orders. Nothing is sent until you press Place", () => AnswerRsPop(0), true);
            var notNow = CardButton("Not now", "RsPopNotNow", "Ask again tomorrow", () => AnswerRsPop(1), false);

            _rsPopSteps = new StackPanel { Visibility = Visibility.Collapsed, Margin = new Thickness(0, 6, 0, 0) };
            _rsPopHowButtons = new StackPanel { Orientation = Orientation.Horizontal,
                                                Margin = new Thickness(0, 9, 0, 0), Visibility = Visibility.Collapsed };
            _rsPopHowButtons.Children.Add(tryIt);
            _rsPopHowButtons.Children.Add(notNow);
            var never = new Button { Content = "Don't show again", Style = (Style)FindResource("Cv.TextButton"),
                                     Focusable = false, VerticalAlignment = VerticalAlignment.Center,
                                     ToolTip = "Trade RS stays on the toolbar beside RS" };
            never.SetResourceReference(Control.ForegroundProperty, "TextMutedBrush");
            never.SetResourceReference(Control.FontSizeProperty, "Cv.Font11");
            AutomationProperties.SetAutomationId(never, "RsPopNever");
            never.Click += (s, e) => AnswerRsPop(2);

            _rsPopAskButtons = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 9, 0, 0) };
            _rsPopAskButtons.Children.Add(how);
            _rsPopAskButtons.Children.Add(later);
            _rsPopAskButtons.Children.Add(never);

            var text = new StackPanel();
            text.Children.Add(_rsPopText);
            text.Children.Add(_rsPopSteps);
            text.Children.Add(_rsPopAskButtons);
            text.Children.Add(_rsPopHowButtons);
            var inner = new DockPanel();
            DockPanel.SetDock(mark, Dock.Left);
            inner.Children.Add(mark);
            inner.Children.Add(text);
            _rsPop = Card(inner, "RsTradePop");

            // A notification is a floating card, in the same place the indicators strip appears from.
            _rsPop.Padding = new Thickness(PadBottomGap, 10, PadBottomGap, 10);
            _rsPop.HorizontalAlignment = HorizontalAlignment.Right;
            _rsPop.VerticalAlignment = VerticalAlignment.Bottom;
            _rsPop.Margin = new Thickness(0, 0, 76, 34);
            _rsPop.Effect = new DropShadowEffect { BlurRadius = 18, ShadowDepth = 3, Opacity = 0.28 };
            _rsPop.RenderTransform = new TranslateTransform();
            Panel.SetZIndex(_rsPop, 50);
            ChartHost.Children.Add(_rsPop);
        }

        /// <summary>
        /// The nudge: at most once per chart, when the chart has levels to trade and the
        /// saved hint state allows it. Seconds with levels are counted once per call.
        /// </summary>
        private void ConsiderRsPop()
        {
            // The hint never covers an open card or an order group, and shows at most once in this
            // view while it exists.
            if (_rsPop == null || _rsPop.Visibility == Visibility.Visible || _rsPopShownHere || _rsCard.Visibility == Visibility.Visible
                || _rsGroup.Length > 0) return;

            // With RS on, the hint waits for the levels the chart is printing; with RS off it
            // measures them without drawing the study.
            var levels = _studies.Rs ? _canvas.LevelsShown : _canvas.MeasureLevels();
            // The count of calls with levels starts again at zero whenever levels vanish, so
            // ShouldShow sees an unbroken run.
            _rsSecondsWithLevels = levels != null ? _rsSecondsWithLevels + 1 : 0;
            if (levels == null) return;

            // The readiness call runs at most once every 10 seconds; between checks the last
            // answer is used.
            if ((DateTime.UtcNow - _rsSimCheckedAt).TotalSeconds >= 10)
            {
                _rsSimCheckedAt = DateTime.UtcNow;
                var readiness = ChartV2Environment.RsDefaultsSource == null ? null
                              : ChartV2Environment.RsDefaultsSource(_symbol);
                // An empty account name counts as not ready, the same test ShowRsPlan uses.
                _rsSimReady = readiness != null && readiness.AccountName.Length > 0;
            }

            // The state is read from disk on every call, so an answer given on another chart is
            // seen at once.
            var state = LoadRsNudge();
            var text = RsNudge.ShouldShow(state, DateTime.Now, _rsSimReady,
                                          _symbol, levels,
                                          LastPriceNow() ?? 0, _rsSecondsWithLevels);
            if (text == null) return;
            // Recording the showing before the hint appears means a crash or a second chart does
            // not show it again.
            RsNudge.Shown(state);
            SaveRsNudge(state);
            _rsPopShownHere = true;
            _rsPopText.Text = text;
            _rsPopSteps.Visibility = _rsPopHowButtons.Visibility = Visibility.Collapsed;
            _rsPopAskButtons.Visibility = Visibility.Visible;
            ShowRsPop();
        }

        private void ShowRsPop()
        {
            _rsPop.Visibility = Visibility.Visible;
            // When client area animation is off the card appears at once, at full opacity and in
            // place.
            if (!SystemParameters.ClientAreaAnimation) return;
            var ease = new CubicEase { EasingMode = EasingMode.EaseOut };
            var time = TimeSpan.FromMilliseconds(260);
            _rsPop.BeginAnimation(OpacityProperty, new DoubleAnimation(0, 1, time) { EasingFunction = ease });
            ((TranslateTransform)_rsPop.RenderTransform).BeginAnimation(TranslateTransform.YProperty,
                new DoubleAnimation(18, 0, time) { EasingFunction = ease });
        }

        /// <summary>"Show me how": RS is turned on, and the hint becomes its legend (what a
        /// level on screen is, and where it would be traded) with one button: set it up in SIM.</summary>
        private void ShowRsHow()
        {
            var levels = _studies.Rs ? _canvas.LevelsShown : _canvas.MeasureLevels();
            if (levels == null)
            {
                // Without levels the hint is answered as "later", so it can come back once candles
                // are on screen.
                AnswerRsPop(1);
                Say("There are not enough candles on screen to find the levels: try again in a moment.");
                return;
            }
            var defaults = ChartV2Environment.RsDefaultsSource == null ? null
                         : ChartV2Environment.RsDefaultsSource(_symbol);
            _rsPopText.Text = "Here is how it works on " + _symbol + ":";
            _rsPopSteps.Children.Clear();
            var steps = RsNudge.HowSteps(levels.Value, defaults);
            for (var i = 0; i < steps.Length; i++)
            {
                // Each step is numbered with a character counted up from the first, one per step.
                var number = Text(((char)(0x2460 + i)).ToString(), "AccentBrush", "Cv.Font13", wrap: true);
                number.Margin = new Thickness(0, 3, 7, 0);
                var line = Text(steps[i], "TextBrush", "Cv.Font12", false);
                line.MaxWidth = 310;
                line.Margin = new Thickness(0, 4, 0, 0);
                var row = new StackPanel { Orientation = Orientation.Horizontal };
                row.Children.Add(number);
                row.Children.Add(line);
                _rsPopSteps.Children.Add(row);
            }
            _rsPopSteps.Visibility = _rsPopHowButtons.Visibility = Visibility.Visible;
            _rsPopAskButtons.Visibility = Visibility.Collapsed;
            // The flag records that the hint turned RS on, so AnswerRsPop can turn it off again if
            // the offer is not taken.
            if (!_studies.Rs) { _rsPopTurnedRsOn = ShowRs = true; }
        }

        private void AnswerRsPop(int answer)
        {
            _rsPop.Visibility = Visibility.Collapsed;
            var state = LoadRsNudge();
            // Answer 1 puts the hint off until later; 0 (set it up) and 2 (never) both mark it
            // done.
            if (answer == 1) RsNudge.Later(state, DateTime.Now); else RsNudge.Done(state);
            SaveRsNudge(state);
            // Setting up keeps RS on; any other answer undoes only an RS that this hint switched
            // on.
            if (answer == 0) TryRsFromHint();
            else if (_rsPopTurnedRsOn) ShowRs = false;   // "show me how" is taken back if not taken up
            _rsPopTurnedRsOn = false;
        }

        private void TryRsFromHint()
        {
            // Without levels on screen the card opens from OnLevelsChangedForRs once RS prints
            // them.
            if (_studies.Rs && _canvas.LevelsShown != null) OpenRsCard();
            else { _rsOpenWhenLevels = true; ShowRs = true; }
            SyncTradeRsBox();   // the hint can be answered while RS is already on
        }

        // -- RS planning card (send / modify / cancel) ----------

        // Runs for every new snapshot, including an RS that just turned off, so a card
        // that is trading those levels is closed or followed rather than left alone.
        private void OnLevelsChangedForRs(SupportResistanceResult? levels)
        {
            if (_disposed) return;
            // Levels are checked first, so a handoff or card waiting on them runs on the first
            // snapshot that has them.
            if (_rsToCalrarelWhenLevels && levels != null) HandRsToCalrarel();
            if (_rsOpenWhenLevels && levels != null) { _rsOpenWhenLevels = false; OpenRsCard(); }
            else if (_rsCard.Visibility == Visibility.Visible)
            {
                // An unsent card follows the new levels, and closes when RS goes off; a sent card
                // only reports drift and is never replanned.
                if (_rsGroup.Length == 0) { if (levels != null) PlanRs(levels.Value); else CloseRsCard(); }
                else ShowRsDrift();
            }
            SyncTradeRsBox();   // the toolbar always states the truth
        }

        private void OpenRsCard()
        {
            // A group still in flight stays: Replace is what retires it. A different ticker
            // would mean acting on (or cancelling) the other symbol's orders.
            if (_rsGroup.Length > 0 && string.Equals(_rsGroupSymbol, _symbol, StringComparison.OrdinalIgnoreCase))
            {
                _rsCard.Visibility = Visibility.Visible;
                _rsStatusVersion = -1;
                RefreshRsStatus();
                _rsTimer.Start();
                SyncTradeRsBox();
                return;
            }
            // Any group left from another symbol is forgotten here, so this card never acts on it.
            _rsGroup = "";
            if (ChartV2Environment.RsDefaultsSource == null)
            {
                Say("Trade RS sends its orders through Brokerage Plus ver2: open Brokerage Plus ver2 and connect SIM.");
                SyncTradeRsBox();
                return;
            }
            var levels = _canvas.LevelsShown;
            if (levels == null) { Say("RS has no levels on screen to trade."); SyncTradeRsBox(); return; }

            // Both sides are ticked only on a new card; PlanRs below starts clean because the plan
            // was cleared.
            _rsBuyBox.IsChecked = _rsShortBox.IsChecked = true;   // a new card invites both
            _rsPlan = null;
            PlanRs(levels.Value);
            _rsCard.Visibility = Visibility.Visible;
            SyncTradeRsBox();
        }

        /// <summary>
        /// Works the plan out again from the given levels, keeping the sides the trader switched
        /// off.
        /// </summary>
        private void PlanRs(SupportResistanceResult levels)
        {
            var defaults = ChartV2Environment.RsDefaultsSource == null ? null
                         : ChartV2Environment.RsDefaultsSource(_symbol);
            // A card moved by RS printing keeps the side the trader had switched off.
            var buyOff = _rsPlan != null && _rsPlan.Buy.Off;
            var shortOff = _rsPlan != null && _rsPlan.Short.Off;
            // A missing last price plans from zero and missing defaults from empty ones, so the
            // card still shows a plan that ShowRsPlan will not allow to be placed.
            _rsPlan = RsTradePlan.For(_symbol, levels, LastPriceNow() ?? 0, defaults ?? new RsTradeDefaults(), _rsMode);
            _rsPlan.Buy.Off = buyOff;
            _rsPlan.Short.Off = shortOff;
            ShowRsPlan();
        }

        private void ShowRsPlan()
        {
            var p = _rsPlan;
            if (p == null) return;
            // An empty account name means SIM is not connected; Place stays disabled until it is.
            var ready = p.Defaults.AccountName.Length > 0;
            _rsTitle.Text = "SIM" + (ready ? " (" + p.Defaults.AccountLabel + ")" : "")
                          + "  ·  " + p.Symbol + (p.IsPair ? "  ·  one cancels the other" : "");
            _rsBuyBox.Visibility = _rsShortBox.Visibility = Visibility.Visible;
            _rsBuyBox.IsEnabled = p.Buy.Refusal == null;
            _rsShortBox.IsEnabled = p.Short.Refusal == null;
            _rsBuyText.Text = p.LegText(p.Buy);
            _rsShortText.Text = p.LegText(p.Short);
            _rsBuyText.Opacity = p.Buy.Sendable ? 1 : 0.55;
            _rsShortText.Opacity = p.Short.Sendable ? 1 : 0.55;
            _rsDefaultsText.Text = p.DefaultsText();
            if (!ready)
                SetRsFooter("SIM is not connected: connect it in Brokerage Plus ver2 to place these.", true);
            else
                SetRsFooter("", false);
            _rsPlace.Visibility = Visibility.Visible;
            _rsPlace.IsEnabled = ready && p.AnySendable;
            _rsCancel.Visibility = _rsReplace.Visibility = Visibility.Collapsed;
            _canvas.PlannedTicks = PlannedTicksOf(p);
        }

        /// <summary>Where the card's orders would sit: the stop and first target of each side
        /// that can be sent, so a side the trader switches off is taken off the chart.</summary>
        private static List<PlannedTick> PlannedTicksOf(RsTradePlan plan)
        {
            var list = new List<PlannedTick>();
            foreach (var leg in new[] { plan.Buy, plan.Short })
            {
                // Sides that cannot be sent are left off, so unticking a side also takes its stop
                // and target off the chart.
                if (leg == null || !leg.Sendable) continue;
                var side = leg.IsBuy ? "buy" : "short";
                if (leg.Stop.HasValue)
                    list.Add(new PlannedTick { Price = leg.Stop.Value, IsStop = true, Text = side + " stop " + RsTradePlan.Price(leg.Stop.Value) });
                // Only the first target is drawn, even when a side has several.
                if (leg.Targets.Count > 0)
                    list.Add(new PlannedTick { Price = leg.Targets[0], IsStop = false, Text = side + " target " + RsTradePlan.Price(leg.Targets[0]) });
            }
            return list;
        }

        private void SetRsFooter(string text, bool warn)
        {
            _rsFooter.Text = text;
            _rsFooter.Visibility = string.IsNullOrEmpty(text) ? Visibility.Collapsed : Visibility.Visible;
            _rsFooter.SetResourceReference(TextBlock.ForegroundProperty, warn ? "LossBrush" : "TextBrush");
        }

        /// <summary>
        /// Sends the plan as one named group and switches the card to following that group.
        /// </summary>
        private void PlaceRsTrade()
        {
            var plan = _rsPlan;
            if (_disposed || plan == null || !plan.AnySendable) return;
            if (ChartV2Environment.RsPlace == null)
            {
                SetRsFooter("Brokerage Plus ver2 is not running, so nothing was sent.", true);
                return;
            }
            // The group name combines the symbol with the current Unix second.
            var group = RsTradePlan.GroupName(plan.Symbol, DateTimeOffset.UtcNow.ToUnixTimeSeconds());
            var refusal = ChartV2Environment.RsPlace(plan, group);
            // On refusal nothing is recorded, so the card stays an unsent plan that can be placed
            // again.
            if (refusal != null)
            {
                SetRsFooter(refusal, true);
                return;
            }
            // The symbol is kept with the group so a later chart symbol change cannot be mistaken
            // for the group's own.
            _rsGroup = group;
            _rsGroupSymbol = plan.Symbol;
            _rsStatusVersion = -1;
            _rsBuyBox.Visibility = _rsShortBox.Visibility = _rsPlace.Visibility = Visibility.Collapsed;
            SetRsFooter("Sent to SIM. The side that fills first wins; the other is cancelled.", false);
            RefreshRsStatus();
            _rsTimer.Start();
            SyncTradeRsBox();
        }

        /// <summary>
        /// Polls the group's status; the timer stops when there is no group, nobody is watching it,
        /// or it is done.
        /// </summary>
        private void RefreshRsStatus()
        {
            if (_disposed || _rsGroup.Length == 0) { _rsTimer.Stop(); return; }
            var status = ChartV2Environment.RsStatus == null ? null : ChartV2Environment.RsStatus(_rsGroup);
            if (status == null)
            {
                SetRsFooter("Brokerage Plus ver2 is not watching these orders any more; they are at the broker, as lines on the chart.", true);
                _rsCancel.Visibility = _rsReplace.Visibility = Visibility.Collapsed;
                _rsTimer.Stop();
                return;
            }
            // An unchanged version skips the redraw, but drift is still checked because the levels
            // may have moved.
            if (status.Version == _rsStatusVersion)
            {
                ShowRsDrift();
                return;
            }
            _rsStatusVersion = status.Version;
            _rsTitle.Text = "SIM  ·  " + status.Symbol + "  ·  " + (status.Done ? "done" : "one cancels the other");
            _rsBuyText.Text = status.BuyText;
            _rsShortText.Text = status.ShortText;
            _rsBuyText.Opacity = _rsShortText.Opacity = 1;
            // An empty footer from the status leaves the current footer text as it is.
            if (status.Footer.Length > 0) SetRsFooter(status.Footer, false);
            _rsCancel.Visibility = status.Done ? Visibility.Collapsed : Visibility.Visible;
            // A finished group has no orders, so no planned ticks.
            if (status.Done || status.Footer.Length > 0) _canvas.PlannedTicks = null;
            if (status.Done)
            {
                _rsTimer.Stop();
                _rsReplace.Visibility = Visibility.Collapsed;
                // Clearing the group stops refreshes, and a later Open starts a new card instead
                // of following this one.
                _rsGroup = "";   // nothing left to re-price or show as moving
                return;
            }
            ShowRsDrift();
        }

        /// <summary>Tells the trader the RS levels have moved since the orders were placed; Replace
        /// cancels and re-plans from the new levels.</summary>
        private void ShowRsDrift()
        {
            var plan = _rsPlan;
            var levels = _canvas.LevelsShown;
            // Drift is shown only for the group's own symbol with levels on screen; otherwise
            // Replace is hidden.
            if (plan == null || _rsGroup.Length == 0 || levels == null || !string.Equals(_rsGroupSymbol, _symbol, StringComparison.OrdinalIgnoreCase))
            {
                _rsReplace.Visibility = Visibility.Collapsed;
                return;
            }
            var drift = new List<string>();
            // Levels are rounded to the tick before comparing, and a cent or more of difference
            // counts as a move.
            var support = RsTradePlan.TickRound(levels.Value.Support.Price);
            var resistance = RsTradePlan.TickRound(levels.Value.Resistance.Price);
            if (plan.Buy.Sendable && Math.Abs(support - plan.Buy.Level) >= 0.01)
                drift.Add("Support is " + RsTradePlan.Price(support) + " now (your buy was placed from " + RsTradePlan.Price(plan.Buy.Level) + ")");
            if (plan.Short.Sendable && Math.Abs(resistance - plan.Short.Level) >= 0.01)
                drift.Add("Resistance is " + RsTradePlan.Price(resistance) + " now (your short was placed from " + RsTradePlan.Price(plan.Short.Level) + ")");
            _rsDefaultsText.Text = drift.Count > 0 ? "RS moved: " + string.Join("; ", drift) + "." : plan.DefaultsText();
            _rsReplace.Visibility = drift.Count > 0 ? Visibility.Visible : Visibility.Collapsed;
        }

        private void CancelRsTrade()
        {
            // Without a group or a cancel handler this does nothing, and no status is refreshed.
            if (_rsGroup.Length == 0 || ChartV2Environment.RsCancel == null) return;
            ChartV2Environment.RsCancel(_rsGroup);
            _rsStatusVersion = -1;
            RefreshRsStatus();
        }

        /// <summary>
        /// Cancels the group and opens a fresh card from the levels on screen.
        /// </summary>
        private void ReplaceRsTrade()
        {
            // The group is cleared after the cancel call whatever the broker answers, so the card
            // opens as new from the current levels.
            CancelRsTrade();
            _rsGroup = "";
            _rsTimer.Stop();
            _rsPlan = null;
            _canvas.PlannedTicks = null;
            OpenRsCard();
        }

        private void CloseRsCard()
        {
            _rsCard.Visibility = Visibility.Collapsed;
            _rsTimer.Stop();
            // A card holding a live group keeps its plan and planned ticks, so reopening can show
            // its drift.
            if (_rsGroup.Length == 0)
            {
                _rsPlan = null;
                _canvas.PlannedTicks = null;
            }
            SyncTradeRsBox();
        }

        /// <summary>
        /// RS is per symbol (the card trades one symbol's prints). Switching symbols closes the
        /// card and takes its planned ticks off the chart; an in-flight group is kept.
        /// </summary>
        private void RsSymbolChanged()
        {
            if (_rsCard == null) return;
            if (_rsCard.Visibility == Visibility.Visible) CloseRsCard();
            // Planned ticks come off even for a live group, because they belong to the previous
            // symbol's prices.
            _canvas.PlannedTicks = null;
            // The hint needs a fresh run of seconds with levels on the new symbol.
            _rsSecondsWithLevels = 0;   // the hint counts its seconds on this symbol
            SyncTradeRsBox();
        }
    }
}
