/*
 * Connects the chart view to live trading data, linked AI trades, linked alerts, the like button
 * and the price-alert card. InitTrading subscribes to canvas and environment events and starts a
 * one-second timer. FollowTradingFeed keeps a feed for the current symbol, and each update or
 * timer tick ends in RebuildTradeLines. That method turns the trading state into lines, banners,
 * move ghosts and spoken acknowledgements. Many callbacks capture the symbol they were started for
 * and drop their answer once the chart has moved on. Nearly every entry point returns early after
 * disposal.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using CyleNia.MiscSupport;
using CyleNia.TIProGUI.LimitAlerts;
using CyleNia.TIProGUI.ModernCard;
using CyleNia.TIProGUI.ModernTheme;
using CyleNia.TIProSpeechManager;

namespace CyleNia.TIProGUI.ChartV2
{
    public partial class ChartV2View
    {
        /// <summary>
        /// Builds the overlay that holds the position banners and wires the trading events. It must
        /// run after _canvas and ChartHost exist, because both are used straight away.
        /// </summary>
        void InitTrading()
        {
            _bannerPanel = new StackPanel { Orientation = Orientation.Vertical };
            AutomationProperties.SetAutomationId(_bannerPanel, "PositionBanners");
            _tradeOverlay = new StackPanel { Orientation = Orientation.Vertical,
                HorizontalAlignment = HorizontalAlignment.Left, VerticalAlignment = VerticalAlignment.Top,
                Margin = new Thickness(10, 30, 0, 0) };
            _tradeOverlay.Children.Add(_bannerPanel);
            ChartHost.Children.Add(_tradeOverlay);
            // Tells the canvas which area the overlay covers, so it can keep its own drawing out
            // of that corner. An overlay with no size reserves nothing (Rect.Empty).
            _tradeOverlay.SizeChanged += (s, e) => _canvas.OverlayReserve = _tradeOverlay.ActualWidth > 0 && _tradeOverlay.ActualHeight > 0
                ? new Rect(_tradeOverlay.Margin.Left, _tradeOverlay.Margin.Top, _tradeOverlay.ActualWidth, _tradeOverlay.ActualHeight)
                : Rect.Empty;
            _canvas.EarningsRowChanged += () =>
            {
                if (_disposed) return;
                // When earnings sit on a second row, the overlay drops below them, and the larger
                // of two bounds wins. For example, with FontScale 1.5 and EarningsRowBottom 50 the
                // top is max(30 + 39, round(50 + 9)) = 69. Otherwise the top stays at 30.
                _tradeOverlay.Margin = new Thickness(
                    10,
                    _canvas.EarningsOnSecondRow ? Math.Max(30 + Math.Round(26 * FontScale), Math.Round(_canvas.EarningsRowBottom + 6 * FontScale)) : 30,
                    0, 0);
            };
            _canvas.TradeLineCancelRequested += OnTradeLineCancel;
            _canvas.TradeLineMoveRequested += OnTradeLineMoveRequested;
            _canvas.TradeLineFlattenRequested += OnTradeLineFlatten;
            _canvas.TradeAccountChosen += line => ShowAccount(line.Account);
            // Starts from the account the panel has chosen, so a newly opened chart shows the same
            // account as the panel.
            _accountPreference = ChartV2Environment.PanelAccount();
            ChartV2Environment.PanelAccountChanged += OnPanelAccountChanged;
            InitExitPlan();
            InitRsTrade();
            _tradingTimer = new System.Windows.Threading.DispatcherTimer { Interval = TimeSpan.FromSeconds(1) };
            // Polls once a second. A change in hidden accounts rebuilds the flags as well as the
            // lines. Otherwise the lines are rebuilt only while something can change on screen
            // without a feed update: open positions, an exit being sent, moves waiting for the
            // broker, or renamed accounts.
            _tradingTimer.Tick += (s, e) =>
            {
                if (_disposed) return;
                if (ChartV2Environment.HiddenSignature() != _hiddenSignature) { RebuildFlags(); RebuildTradeLines(); }
                else if (_tradingState.Positions.Count > 0 || _exitSending || _moves.Pending.Count > 0
                    || ChartV2Environment.AccountNameSignature() != _labelsSignature) RebuildTradeLines();
            };
            _tradingTimer.Start();
        }

        public void SetShowPositions(bool show)
        {
            // Repeating the current setting does nothing, so neither the feed nor listeners of
            // StateChanged are touched.
            if (show == _tradeState.Positions) return;
            _tradeState.Positions = show;
            FollowTradingFeed();
            StateChanged?.Invoke();
        }

        /// <summary>
        /// Keeps at most one trading subscription, always for the current symbol. Turning positions
        /// off drops the feed and clears the lines with an empty state.
        /// </summary>
        void FollowTradingFeed()
        {
            if (_disposed) return;
            if (!_tradeState.Positions)
            {
                StopTradingFeed();
                _tradingState = new ChartTradingState();
                RebuildTradeLines();
                return;
            }
            // Already following this symbol: the feed is live, keep it.
            if (_tradingFeed != null && _tradingSymbol == _symbol) return;
            // A new or different symbol starts from an empty state and redraws first, so lines
            // from the previous symbol never stay on screen while the new feed starts.
            StopTradingFeed();
            _tradingSymbol = _symbol;
            _tradingState = new ChartTradingState();
            RebuildTradeLines();
            // The symbol is captured so that updates arriving after the chart switched symbols are
            // ignored (compared case-insensitively). A null state from the feed is treated as
            // empty.
            var symbol = _symbol;
            _tradingFeed = _source.SubscribeTrading(symbol, state =>
            {
                if (_disposed || !string.Equals(symbol, _symbol, StringComparison.OrdinalIgnoreCase)) return;
                _tradingState = state ?? new ChartTradingState();
                RebuildTradeLines();
            });
        }

        void StopTradingFeed()
        {
            // Clears the field before disposing, so a second call or a reentrant call finds
            // nothing left to dispose.
            var feed = _tradingFeed;
            _tradingFeed = null;
            if (feed != null) feed.Dispose();
        }

        /// <summary>
        /// Unhooks the static environment event, so the disposed view is no longer called. It then
        /// stops the timer and the feed.
        /// </summary>
        void DisposeTrading()
        {
            ChartV2Environment.PanelAccountChanged -= OnPanelAccountChanged;
            if (_tradingTimer != null) _tradingTimer.Stop();
            StopTradingFeed();
        }

        /// <summary>
        /// The last bar's close stands in for the bid. With no bars the bid is null and
        /// ChartTradingRules.Build receives none.
        /// </summary>
        void RebuildTradeLines()
        {
            if (_disposed) return;
            double? bid = _bars.Count > 0 ? _bars[_bars.Count - 1].Close : (double?)null;
            // The name signature is stored here, so the timer tick only asks for another rebuild
            // once account names change again.
            _labelsSignature = ChartV2Environment.AccountNameSignature();
            var hidden = HiddenAccountsNow();
            var names = ChartV2Environment.AccountNameOverrides();
            var hasFlatten = ChartV2Environment.FlattenRequested != null;
            _tradeDisplay = ChartTradingRules.Build(_tradingState, bid, hidden, names, _accountPreference, hasFlatten);
            // The account choice must survive the daily reset that renumbers every account.
            if (_accountPreference.Length > 0 && _tradeDisplay.AccountCount > 1
                && _lastAccounts.Count == _tradeDisplay.Accounts.Count
                && !_tradeDisplay.Accounts.Any(a => ChartTradingRules.SameAccountName(a, _accountPreference)))
            {
                var previous = _lastAccounts.FindIndex(a => ChartTradingRules.SameAccountName(a, _accountPreference));
                if (previous >= 0)
                {
                    _accountPreference = _tradeDisplay.Accounts[previous];
                    _tradeDisplay = ChartTradingRules.Build(_tradingState, bid, hidden, names, _accountPreference, hasFlatten);
                }
            }
            // Positions are remembered only when there is a choice of accounts, so a
            // single-account display never triggers the remapping above.
            _lastAccounts = _tradeDisplay.AccountCount > 1 ? new List<string>(_tradeDisplay.Accounts) : new List<string>();
            // In AI-only mode no trade lines or banners are shown. The move tracker still resolves
            // against the empty list.
            var displayedLines = _aiOnly ? new List<TradeLine>() : _tradeDisplay.Lines;
            // Resolve matches pending moves against the lines now shown and returns the messages
            // to speak. It runs before the ghosts are redrawn, so settled moves lose their ghost
            // in the same pass.
            var acknowledged = _moves.Resolve(displayedLines, ChartV2Environment.UtcNow());
            _canvas.SetTradeLines(displayedLines);
            ShowMoveGhosts();
            foreach (var text in acknowledged) Say(text);
            ShowBanners(_aiOnly ? new List<PositionBanner>() : _tradeDisplay.Banners);
            FollowExitPlan();
        }

        public string ActiveAccount => _tradeDisplay.ActiveAccount;

        /// <summary>
        /// Empty names are ignored. The choice is applied here first and then announced to the rest
        /// of the application.
        /// </summary>
        public void ShowAccount(string account)
        {
            if (_disposed || string.IsNullOrEmpty(account)) return;
            _accountPreference = account;
            RebuildTradeLines();
            ChartV2Environment.RaiseChartAccountChosen(account);
        }

        // The panel's account buttons drive the picture too.
        void OnPanelAccountChanged()
        {
            if (_disposed) return;
            var panel = ChartV2Environment.PanelAccount();
            // Skips empty names and the account already shown; this also stops the echo when this
            // chart's own choice comes back from the panel.
            if (panel.Length == 0 || ChartTradingRules.SameAccountName(panel, _accountPreference)) return;
            _accountPreference = panel;
            RebuildTradeLines();
        }

        // Closing runs against the exact row being shown, so the broker is asked about the number on screen.
        void OnTradeLineFlatten(TradeLine line)
        {
            // The handler is read once, so the null check and the call use the same delegate.
            var request = ChartV2Environment.FlattenRequested;
            if (_disposed || line == null || request == null) return;
            // Takes the first position in the line's account whose share count is not zero. A
            // tolerance of 1e-9 keeps floating-point remainders from counting as open.
            var position = _tradingState.Positions.FirstOrDefault(p =>
                Math.Abs(p.Shares) > 1e-9 && ChartTradingRules.SameAccountName(p.Account, line.Account));
            if (position == null) return;
            request(new ChartFlattenRequest { Symbol = _symbol, Position = position });
        }

        /// <summary>
        /// Rebuilds every banner from scratch on each call. The color is chosen in this order:
        /// inactive, closed, the sign of the position, and neutral for a sign of zero.
        /// </summary>
        void ShowBanners(IList<PositionBanner> banners)
        {
            _bannerPanel.Children.Clear();
            foreach (var b in banners)
            {
                var color = b.Inactive
                    ? System.Windows.Media.Color.FromRgb(107, 114, 128)
                    : b.Closed
                        ? System.Windows.Media.Color.FromRgb(156, 163, 175)
                        : b.Sign > 0
                            ? System.Windows.Media.Color.FromRgb(34, 197, 94)
                            : b.Sign < 0
                                ? System.Windows.Media.Color.FromRgb(239, 68, 68)
                                : System.Windows.Media.Color.FromRgb(156, 163, 175);
                var panel = new StackPanel { Orientation = Orientation.Horizontal };
                var tb = new TextBlock
                {
                    Text = b.Text,
                    FontWeight = FontWeights.SemiBold,
                    VerticalAlignment = VerticalAlignment.Center,
                    Foreground = new SolidColorBrush(color)
                };
                tb.SetResourceReference(TextBlock.FontSizeProperty, "Cv.Font12");
                panel.Children.Add(tb);
                if (b.Pnl.Length > 0)
                {
                    var pnl = new TextBlock
                    {
                        Text = b.Pnl,
                        FontWeight = FontWeights.SemiBold,
                        Margin = new Thickness(8, 0, 0, 0),
                        VerticalAlignment = VerticalAlignment.Center,
                        Foreground = new SolidColorBrush(color)
                    };
                    pnl.SetResourceReference(TextBlock.FontSizeProperty, "Cv.Font12");
                    panel.Children.Add(pnl);
                }
                // Only told apart when two accounts actually share the symbol.
                if (banners.Count > 1 && b.Account.Length > 0)
                {
                    var accountLabel = new TextBlock
                    {
                        Text = b.Account,
                        Margin = new Thickness(8, 0, 0, 0),
                        VerticalAlignment = VerticalAlignment.Center
                    };
                    accountLabel.SetResourceReference(TextBlock.ForegroundProperty, "TextMutedBrush");
                    accountLabel.SetResourceReference(TextBlock.FontSizeProperty, "Cv.Font11");
                    panel.Children.Add(accountLabel);
                }
                var border = new Border
                {
                    Child = panel,
                    CornerRadius = new CornerRadius(4),
                    BorderThickness = new Thickness(b.Active ? 2.5 : b.Inactive ? 1 : 1.5),
                    BorderBrush = new SolidColorBrush(color),
                    Padding = new Thickness(8, 3, 8, 3),
                    Margin = new Thickness(0, 0, 0, 4),
                    HorizontalAlignment = HorizontalAlignment.Left,
                    ToolTip = b.Tip,
                    Opacity = b.Inactive ? 0.7 : 1
                };
                // Only inactive banners can be clicked. The click switches the chart to that
                // banner's account id, and is marked handled so it does not reach the chart below.
                if (b.Inactive)
                {
                    var chosen = b.AccountId;
                    border.Cursor = Cursors.Hand;
                    border.MouseLeftButtonUp += (s, e) => { e.Handled = true; ShowAccount(chosen); };
                }
                ToolTipService.SetInitialShowDelay(border, 200);
                border.SetResourceReference(Border.BackgroundProperty, "SurfaceBrush");
                _bannerPanel.Children.Add(border);
            }
        }

        /// <summary>
        /// Lines whose id starts with "mmt|" or "soft|" are handed to the application's
        /// money-machine callback; every other line is cancelled through the data source. Lines not
        /// marked cancelable are ignored.
        /// </summary>
        void OnTradeLineCancelRequested(TradeLine line)
        {
            if (_disposed || line == null || !line.Cancelable) return;
            var id = line.Id ?? "";
            if (id.StartsWith("mmt|", StringComparison.Ordinal) || id.StartsWith("soft|", StringComparison.Ordinal))
            {
                // The second field of the id is the symbol handed to the callback. A malformed id
                // with no separator passes an empty symbol.
                var parts = id.Split('|'); // mmt|<symbol>|<key>, soft|<symbol>|<key> or soft|<symbol>|<trade>|<key>
                // For "soft|" the action is always "stop-off". For "mmt|" the label decides: a
                // label ending in "(off)" turns the plan back on, any other label turns it off.
                var action = id.StartsWith("soft|", StringComparison.Ordinal) ? "stop-off"
                    : (line.Label ?? "").EndsWith("(off)", StringComparison.Ordinal) ? "plan-on" : "plan-off";
                string said = null;
                // A missing callback, a null answer or an exception all lead to the fixed fallback
                // message. The lines are rebuilt either way, so the new state of the plan shows at
                // once.
                try { said = GuiEnvironment.MoneyMachineChartAction?.Invoke(_symbol, parts.Length > 1 ? parts[1] : "", action); }
                catch (Exception) { said = null; }
                Say(said ?? "TIGmo isn't holding that trade any more.");
                RebuildTradeLines();
                return;
            }
            // The spoken message states whether the cancel was sent, not whether the broker has
            // confirmed it.
            var ok = _source.CancelTradeOrder(line.Id);
            Say(ok
                ? "Cancel sent for the " + line.Label.ToLowerInvariant() + " at " + line.Price.ToString("0.00###")
                : "That order could not be cancelled from here (it is not in the engine's list any more).");
        }

        void OnTradeLineCancel(TradeLine line) { OnTradeLineCancelRequested(line); }

        public IList<MoveGhost> PendingMoves => _moves.Pending;

        void ShowMoveGhosts()
        {
            var signature = string.Join(";", _moves.Pending.Select(g => g.Id + "@" + g.To.ToString("R", CultureInfo.InvariantCulture)));
            if (signature == _ghostSignature) return;
            _ghostSignature = signature;
            _canvas.SetMoveGhosts(_moves.Pending.ToList());
        }

        /// <summary>
        /// A move is checked in this order: the refusal rules, the confirmation for a stop set past
        /// the last price, the engine call, and then a ghost is recorded. Any step can end the move
        /// with a spoken reason.
        /// </summary>
        void OnTradeLineMoveRequested(TradeLine line, double price)
        {
            if (_disposed || line == null) return;
            var refusal = TradeLineMove.Refusal(line, price);
            if (refusal != null) { Say(refusal); return; }
            double? bid = _bars.Count > 0 ? _bars[_bars.Count - 1].Close : (double?)null;
            var wasSoft = line.Soft;
            var what = line.Label.ToLowerInvariant();
            // Past a touch, the order goes off at the market on arrival: say so before the engine does it.
            if (wasSoft && TradeLineMove.StopPastLast(!line.Buy, price, bid)
                && !ChartV2Environment.Ask(TradeLineMove.StopPastLastQuestion(!line.Buy, price, bid.Value), "Move the stop"))
            {
                Say("Left the " + what + " at " + TradeLineMove.PriceText(line.Price));
                return;
            }
            bool accepted;
            try
            {
                // Soft stops are moved by symbol, account and stop type. Orders are moved by id
                // and receive 0 as the bid when the chart has no bars.
                accepted = wasSoft
                    ? _source.MoveSoftStop(_symbol, line.Account, TradeLineMove.SoftStopType(line), price)
                    : _source.MoveTradeOrder(line.Id, price, bid ?? 0);
            }
            catch (Exception ex) { Say("The engine failed while moving the " + what + " (" + ex.Message + "). Check the " + (wasSoft ? "stop" : "order") + " before trying again."); return; }
            if (!accepted)
            {
                Say(wasSoft ? "That stop could not be moved from here (the Money Machine does not list it any more)."
                    : "That order could not be moved from here (it is not in the engine's list any more).");
                return;
            }
            // The ghost is recorded only after the engine accepts the move. It marks the target
            // price until Resolve in RebuildTradeLines finds the line at its new place.
            _moves.Add(line, price, ChartV2Environment.UtcNow());
            ShowMoveGhosts();
            Say((wasSoft ? "Told the Money Machine to move the " : "Asked the broker to move the ") + what
                + " from " + TradeLineMove.PriceText(line.Price) + " to " + TradeLineMove.PriceText(price));
        }

        public ChartLinkedTrade LinkedTrade => _linkedTrade;

        public void SetLinkedTrade(ChartLinkedTrade trade)
        {
            // A linked trade cannot be seen in AI-only mode, so that mode is switched off first.
            // The flag is cleared beforehand so that leaving the mode does not also switch the AI
            // overlay off.
            if (trade != null && _aiOnly && _tradeState.Ai && !_disposed)
            {
                _aiOnlyTurnedAiOn = false;
                SetAiTradesOnly(false);
            }
            _linkedTrade = trade;
            // Scrolling is deferred through flags, so the trade can still be brought into view
            // after a reload finishes. When PickLinkedTimeframe starts a reload, the scroll is not
            // done now.
            _bringLinkedIntoView = trade != null;
            _frameLinked = false;
            ApplyLinkedTrade();
            if (trade != null && PickLinkedTimeframe(trade)) return;
            BringLinkedIntoView();
        }

        // Switches to a timeframe that shows the entry; true when a reload was started for it.
        bool PickLinkedTimeframe(ChartLinkedTrade trade)
        {
            // Returns true only when it changes _minutes and starts Reload. The key of symbol,
            // side and entry time stops the same trade from reframing the chart twice.
            if (!GuiEnvironment.ChartFollowsAiSignalTimeframe) return false;
            if (_aiOnly || _swap != null || _disposed || trade.EntryTimeT <= 0) return false;
            var key = trade.Symbol + "|" + trade.IsLong.ToString() + "|" + trade.EntryTimeT.ToString("R", CultureInfo.InvariantCulture);
            if (key == _framedKey) return false;
            _framedKey = key;
            var sessionsBack = AiSignalFrame.SessionsBack(MarketDay(trade.EntryTimeT), MarketDay(ChartBar.ToTimeT(ChartV2Environment.UtcNow())));
            // Framing is used only when the entry is on an earlier session than today; otherwise
            // BringLinkedIntoView just scrolls.
            _frameLinked = sessionsBack > 0;
            var minutes = AiSignalFrame.Timeframe(_minutes, sessionsBack, _linkedReturnMinutes, 390 + PreMinutes + PostMinutes);
            if (minutes == _minutes) return false;
            // The timeframe to return to is cleared when the new timeframe is intraday. It is
            // remembered when the chart leaves an intraday timeframe for a longer one, and kept
            // when it moves between longer timeframes.
            _linkedReturnMinutes = AiSignalFrame.IsIntraday(minutes) ? 0
                : AiSignalFrame.IsIntraday(_minutes) ? _minutes : _linkedReturnMinutes;
            // A pending fit would fight the framing after the reload, so it is dropped.
            _pendingFitTimeT = null;
            _minutes = minutes;
            Reload();
            StateChanged?.Invoke();
            return true;
        }

        /// <summary>
        /// Gives the calendar date in that time zone, so trades made in the evening count toward
        /// their own session. If the zone id cannot be found, a fixed offset of five hours is used.
        /// </summary>
        static DateTime MarketDay(double timeT)
        {
            var utc = ChartBar.ToUtc(timeT);
            try
            {
                return TimeZoneInfo.ConvertTimeFromUtc(utc, TimeZoneInfo.FindSystemTimeZoneById("Eastern Standard Time")).Date;
            }
            catch (TimeZoneNotFoundException)
            {
                return utc.AddHours(-5).Date;
            }
        }

        void ApplyLinkedTrade()
        {
            if (_disposed) return;
            // The trade is drawn only while the AI overlay is on and its symbol matches the chart,
            // compared case-insensitively.
            var shown = _linkedTrade != null && _tradeState.Ai
                && string.Equals(_linkedTrade.Symbol, _symbol, StringComparison.OrdinalIgnoreCase) ? _linkedTrade : null;
            _canvas.SetLinkedTrade(shown);
        }

        void BringLinkedIntoView()
        {
            // This runs once per request, and only after bars exist. The flag is cleared first, so
            // later reloads leave the user's scrolling alone.
            if (!_bringLinkedIntoView || _linkedTrade == null || _bars.Count == 0 || _disposed) return;
            _bringLinkedIntoView = false;
            if (_frameLinked)
            {
                _frameLinked = false;
                // Framing shows from the first index chosen for the entry up to now. If no outcome
                // can be computed from the bars, a plain scroll is used instead.
                var outcome = AiSignalMath.Compute(_linkedTrade.IsLong, _linkedTrade.EntryTimeT, _linkedTrade.EntryPrice, _bars);
                if (outcome != null)
                {
                    var first = AiSignalFrame.FirstIndex(outcome.EntryIndex, outcome.NowIndex);
                    // _suppress is set around each programmatic view change, and the finally
                    // clears it even if the canvas throws.
                    _suppress = true;
                    try { _canvas.ShowFrame(Math.Floor(_axis.SlotOf(_bars[first].TimeT)), AiSignalFrame.MustShow(_linkedTrade, outcome)); }
                    finally { _suppress = false; }
                    return;
                }
            }
            var slot = _axis.SlotOf(_linkedTrade.EntryTimeT);
            // An entry that is already visible is left alone. It counts as visible when its slot
            // is at least one past the first visible slot and no later than the last.
            if (slot >= _canvas.View.FirstVisibleSlot + 1 && slot <= _canvas.View.LastVisibleSlot) return;
            _suppress = true;
            // Puts the entry eight slots in from the left edge. For example, slot 120.4 scrolls to
            // 112, leaving room for the bars before the entry.
            try { _canvas.ScrollKeepingZoom(Math.Floor(slot) - 8); }
            finally { _suppress = false; }
        }

        /// <summary>
        /// This runs on a symbol change: auto-scroll ends and framing is allowed again. A linked
        /// trade for another symbol is dropped, while a matching one stays.
        /// </summary>
        void DropLinkedTradeOfOtherSymbol()
        {
            if (!_disposed) _canvas.ReturnFromAutoScroll();
            _framedKey = null;
            if (_linkedTrade != null && !string.Equals(_linkedTrade.Symbol, _symbol, StringComparison.OrdinalIgnoreCase))
            {
                _linkedTrade = null;
                _bringLinkedIntoView = _frameLinked = false;
                if (!_disposed) _canvas.SetLinkedTrade(null);
            }
        }

        public ChartLinkedAlert LinkedAlert => _linkedAlert;

        /// <summary>
        /// The alert is stored even after disposal or when its symbol differs. The canvas receives
        /// it only when the symbol matches.
        /// </summary>
        public void SetLinkedAlert(ChartLinkedAlert alert)
        {
            _linkedAlert = alert;
            _bringAlertIntoView = alert != null;
            if (_disposed) return;
            _canvas.SetLinkedAlert(alert != null && string.Equals(alert.Symbol, _symbol, StringComparison.OrdinalIgnoreCase) ? alert : null);
            BringAlertIntoView();
        }

        void BringAlertIntoView()
        {
            // This also runs once per request. An alert time before the first loaded bar slot is
            // not scrolled to, because no loaded bar covers it.
            if (!_bringAlertIntoView || _linkedAlert == null || _bars.Count == 0 || _canvas.BarSlots.Length == 0 || _disposed) return;
            _bringAlertIntoView = false;
            var slot = _axis.SlotOf(_linkedAlert.TimeT);
            if (slot < _canvas.BarSlots[0]) return;
            if (slot >= _canvas.View.FirstVisibleSlot + 1 && slot <= _canvas.View.LastVisibleSlot) return;
            _suppress = true;
            try { _canvas.CenterOnTime(_linkedAlert.TimeT); }
            finally { _suppress = false; }
        }

        void DropLinkedAlertOfOtherSymbol()
        {
            if (_linkedAlert != null && !string.Equals(_linkedAlert.Symbol, _symbol, StringComparison.OrdinalIgnoreCase))
            {
                _linkedAlert = null;
                _bringAlertIntoView = false;
                if (!_disposed) _canvas.SetLinkedAlert(null);
            }
        }

        public bool IsLiked => _liked;

        public bool HeartShown => LikeButton.Visibility == Visibility.Visible;

        /// <summary>
        /// The heart is shown only when the data source also implements IChartLikeSource; otherwise
        /// the button stays in its current state and no events are hooked.
        /// </summary>
        void InitLike()
        {
            _likeSource = _source as IChartLikeSource;
            if (_likeSource == null) return;
            LikeButton.Visibility = Visibility.Visible;
            LikeButton.Click += (s, e) => ToggleLike();
            ChartLikeHub.Changed += OnLikeAnnounced;
            ShowLike();
        }

        /// <summary>
        /// The heart is cleared before asking, so the previous symbol's heart never shows for the
        /// new symbol. The answer is used only if it matches both the current symbol and the symbol
        /// it was asked for.
        /// </summary>
        void AskLike()
        {
            _liked = false;
            _likedAt = null;
            _likeBusy = false;
            ShowLike();
            if (_likeSource == null || _disposed) return;
            var symbol = _symbol;
            _likeSource.RequestLike(symbol, null, status =>
            {
                if (_disposed || !ChartLikeRules.IsFor(status, _symbol)
                    || !string.Equals(symbol, _symbol, StringComparison.OrdinalIgnoreCase)) return;
                Apply(status);
            });
        }

        /// <summary>
        /// The heart changes at once, before the server answers. _likeBusy blocks further clicks
        /// until the callback runs, and the previous state is kept so it can be restored.
        /// </summary>
        void ToggleLike()
        {
            if (_likeSource == null || _disposed || _likeBusy) return;
            var symbol = _symbol;
            var before = _liked;
            var beforeAt = _likedAt;
            _liked = !before;
            _likedAt = null;
            _likeBusy = true;
            ShowLike();
            _likeSource.RequestLike(symbol, _liked, status =>
            {
                // The busy flag is released first, even when the answer is then ignored, so the
                // button never stays locked.
                _likeBusy = false;
                if (_disposed || !string.Equals(symbol, _symbol, StringComparison.OrdinalIgnoreCase)) return;
                if (ChartLikeRules.IsFor(status, symbol)) { Apply(status); return; }
                // No answer: the heart goes back to what it was.
                _liked = before;
                _likedAt = beforeAt;
                ShowLike();
                SetStatus("Could not " + (before ? "unlike " : "like ") + symbol + ": the server did not answer.");
            });
        }

        void OnLikeAnnounced(ChartLikeStatus status)
        {
            if (_disposed || !ChartLikeRules.IsFor(status, _symbol)) return;
            Apply(status);
        }

        void Apply(ChartLikeStatus status)
        {
            _liked = status.Liked;
            // The liked time is kept only for a liked status with a positive time; otherwise the
            // tooltip has no time.
            _likedAt = status.Liked && status.LikedTimeT > 0 ? ServerFormats.FromTimeT(status.LikedTimeT) : (DateTime?)null;
            ShowLike();
        }

        void ShowLike()
        {
            LikeButton.Tag = _liked ? "liked" : null;
            LikeButton.ToolTip = ChartLikeRules.Tooltip(_symbol, _liked, _likedAt);
        }

        void DisposeLike()
        {
            ChartLikeHub.Changed -= OnLikeAnnounced;
        }

        public PriceAlertCard AlertCard => EnsureAlertCard();

        void InitAlertCard()
        {
            // Registered with handledEventsToo set to true, so clicks that chart elements mark as
            // handled still close the card.
            ChartHost.AddHandler(UIElement.PreviewMouseDownEvent, new MouseButtonEventHandler(OnChartHostMouseDown), true);
            ChartHost.SizeChanged += (s, e) =>
            {
                // The docked card is placed again for the last click point when the chart resizes;
                // a floating card is not moved.
                if (_alertCard != null && _alertCard.IsOpen && !AlertCardFloating) ShowAlertCard(_alertAt);
            };
            _canvas.MarkerActivated += marker =>
            {
                // Only markers that resolve to a saved alert open the editor. The card is placed
                // at the current mouse position.
                var alert = PriceAlertService.Find(marker.Id);
                if (alert != null) EditAlert(alert, Mouse.GetPosition(ChartHost));
            };
        }

        /// <summary>
        /// The card is created on first use and then reused. Z-index 40 keeps it above the chart
        /// content within ChartHost.
        /// </summary>
        PriceAlertCard EnsureAlertCard()
        {
            if (_alertCard != null) return _alertCard;
            _alertCard = new PriceAlertCard(this) { MaxWidth = 400 };
            _alertCard.Saved += draft => PriceAlertService.Save(draft);
            _alertCard.DeleteRequested += id => PriceAlertService.Delete(PriceAlertService.Find(id), true);
            _alertCard.Closed += () =>
            {
                // Closing the card also closes its window if one was created, and gives keyboard
                // focus back to the canvas.
                if (_alertFloating != null) _alertFloating.Close();
                _canvas.Focus();
            };
            ChartHost.Children.Add(_alertCard);
            Panel.SetZIndex(_alertCard, 40);
            return _alertCard;
        }

        // A click anywhere outside the docked card closes it.
        void OnChartHostMouseDown(object sender, MouseButtonEventArgs e)
        {
            if (_alertCard == null || !_alertCard.IsOpen || AlertCardFloating) return;
            // Walks up from the clicked element and stops at the card, so clicks inside the card
            // keep it open.
            for (var node = e.OriginalSource as DependencyObject; node != null; node = ParentOf(node))
                if (node == _alertCard) return;
            _alertCard.Close();
        }

        /// <summary>
        /// Elements that are not Visuals, such as text runs, have no visual parent, so they are
        /// followed through the logical tree instead.
        /// </summary>
        static DependencyObject ParentOf(DependencyObject d)
        {
            return d is Visual ? VisualTreeHelper.GetParent(d) : LogicalTreeHelper.GetParent(d);
        }

        public void NewAlert(double price, double last, Point at)
        {
            if (!PriceAlertService.Available || _disposed) return;
            EnsureAlertCard().Open(PriceAlertService.NewDraft(_symbol, price, last), PriceAlertService.Strategies());
            ShowAlertCard(at);
        }

        public void EditAlert(LimitAlert alert, Point at)
        {
            if (!PriceAlertService.Available || alert == null || _disposed) return;
            EnsureAlertCard().Open(PriceAlertService.DraftOf(alert, LastPrice(0)), PriceAlertService.Strategies());
            ShowAlertCard(at);
        }

        /// <summary>
        /// Created on first use and bound to the existing card, so EnsureAlertCard has to run
        /// before this is read.
        /// </summary>
        FloatingCard AlertFloating => _alertFloating ?? (_alertFloating = new FloatingCard("PriceAlert", this, _alertCard, () => ThemePalette));

        public bool AlertCardFloating => _alertFloating != null && _alertFloating.IsFloating;

        public CardWindow AlertCardWindow => _alertFloating != null ? _alertFloating.Window : null;

        /// <summary>
        /// Assumes the card has already been opened with a draft, as NewAlert and EditAlert do. The
        /// point is stored so a resize can place the card again.
        /// </summary>
        void ShowAlertCard(Point at)
        {
            _alertAt = at;
            var draft = _alertCard.Draft;
            var title = (draft.IsEdit ? "Edit price alert" : "New price alert")
                + (draft.CleanSymbol.Length > 0 ? " - " + draft.CleanSymbol : "");
            var minimum = new Size(WholePx(BottomBandMinHeight), 280);
            if (AlertCardFloating)
            {
                AlertFloating.TryOpen(title, minimum, minimum, OnAlertCardWindowClosed);
                _alertCard.FocusPrice();
                return;
            }
            _alertCard.Width = WholePx(340);
            _alertCard.MaxHeight = double.PositiveInfinity;
            // The card is measured at the host's width with no height limit, which gives the full
            // height it needs.
            _alertCard.Measure(new Size(Math.Max(0, ChartHost.ActualWidth), double.PositiveInfinity));
            var height = _alertCard.DesiredSize.Height;
            // Too tall for the chart: the card opens in its own window instead.
            if (height > ChartHost.ActualHeight - 8
                && AlertFloating.TryOpen(title, new Size(WholePx(340), Math.Ceiling(height)), minimum, OnAlertCardWindowClosed))
            {
                _alertCard.FocusPrice();
                return;
            }
            // If the card fits, or the window could not be opened, the card is docked at the click
            // point.
            PlaceAlertCard(at);
        }

        /// <summary>
        /// Closing the window closes the card as well, which runs the card's Closed handler.
        /// </summary>
        void OnAlertCardWindowClosed(CardCloseReason reason)
        {
            _alertCard.Close();
        }
    }
}
