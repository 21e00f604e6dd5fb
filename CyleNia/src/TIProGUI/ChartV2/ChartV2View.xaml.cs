/*
 * Builds a chart control whose constructor creates the session calendar, then the slot axis over
 * the shared bar list, then the canvas, wires the toolbar and session boxes, and ends with a first
 * Reload. The exit-plan part works in steps: a Set target or Set stop press checks for conflicting
 * orders and arms the canvas, a price click fills the plan after testing it against the last
 * price, and Place re-checks everything and hands a ChartExitOrders to the data source.
 * FollowExitPlan then watches for those orders to come back or time out. _exitPlan and
 * _exitSending are the state these steps share, and ClearExitPlan resets both. The public setters
 * for symbol, timeframe and sessions each reload and raise StateChanged.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Markup;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using CyleNia.ServerConnection;
using CyleNia.TIProGUI.ChartV2.Drawings;
using CyleNia.TIProGUI.ChartV2.Indicators;
using CyleNia.TIProGUI.ModernTheme;

namespace CyleNia.TIProGUI.ChartV2
{
    public partial class ChartV2View : UserControl, IDisposable, IComponentConnector
    {
        /// <summary>
        /// What else is working a position's exit on this
        /// symbol, so a plan is not clicked in beside an order that
        /// cannot die with it. A hard order blocks its own kind (a
        /// second target or a second stop is not what they meant); for
        /// the soft plans the Money Machine draws, it is simply the
        /// Money Machine's to take off (clearing its chip), and a stop
        /// in no OCA group is fixed first, because a target set beside
        /// it would not die with it. Returns the refusal, and when a
        /// joinable stop stood alone it says which group and kind the
        /// new target is to be made of, so the pair goes in as its own
        /// OCA group.
        /// </summary>
        /// <param name="account">Full account name.</param>
        /// <param name="joinGroup">out.</param>
        /// <param name="joinKind">out.</param>
        private string ExitConflict(string account, bool isTarget, out string joinGroup, out string joinKind)
        {
            // Both outs are emptied first, so every refusal leaves them empty; they are filled
            // only on the last path, where a lone order in a group is found.
            joinGroup = joinKind = "";
            // The soft check matches the account through ChartTradingRules.SameAccountName and
            // ignores soft lines that are taken or inactive. For a target only Target lines count;
            // for a stop, a Stop or a TrailingStop counts.
            if (_tradeDisplay.Lines.FirstOrDefault(l =>
                l.Soft && !l.Taken && !l.Inactive && ChartTradingRules.SameAccountName(l.Account, account) &&
                (isTarget ? l.Kind == TradeLineKind.Target : l.Kind == TradeLineKind.Stop || l.Kind == TradeLineKind.TrailingStop)) != null)
            {
                return "The Money Machine is holding a " + (isTarget ? "profit plan" : "stop") +
                       " on this position: take it off with the x on its chip to set your own.";
            }
            // The hard orders on this account are gathered once, with names compared ignoring
            // case; both the same-kind test and the opposite-kind lookup below read this list.
            var hard = _tradeDisplay.Lines.Where(l => !l.Soft && string.Equals(l.Account, account, StringComparison.OrdinalIgnoreCase)).ToList();
            // A hard order of the wanted kind refuses outright, and a trailing stop counts as a
            // stop here.
            if (hard.Any(l => isTarget ? l.Kind == TradeLineKind.Target : l.Kind == TradeLineKind.Stop || l.Kind == TradeLineKind.TrailingStop))
            {
                return "This position already has a " + (isTarget ? "target" : "stop") +
                       " order: cancel it with the x on its chip to set another.";
            }
            // This looks for the opposite kind: for a target, the first hard stop or trailing
            // stop; for a stop, the first hard target. If there is none, nothing blocks and no
            // group is joined, so the method returns null with the outs empty.
            var other = hard.FirstOrDefault(l => isTarget ? (l.Kind == TradeLineKind.Stop || l.Kind == TradeLineKind.TrailingStop) : l.Kind == TradeLineKind.Target);
            if (other == null) return null;
            var otherName = isTarget ? "stop" : "target";
            var wantedName = isTarget ? "target" : "stop";
            // An opposite order outside any OCA group refuses, because the new order could not be
            // linked to it.
            if (string.IsNullOrEmpty(other.OcaGroup))
            {
                return "This position already has a " + otherName +
                       " that is not in an OCA group, so a " + wantedName +
                       " set here would not be linked to it: cancel the " + otherName +
                       " with the x on its chip and set both together.";
            }
            // For example, asking for a target while a hard stop sits in group G gives joinGroup
            // G, joinKind "stop", and no refusal.
            joinGroup = other.OcaGroup;
            joinKind = otherName;
            return null;
        }

        // The Set target / Set stop button under a chart line.
        private void OnExitButtonPressed(TradeLine line, bool isTarget)
        {
            if (_disposed || line == null) return;
            // While a send is waiting for confirmation, no new arming is allowed: the plan on the
            // card is the one being confirmed.
            if (_exitSending)
            {
                Say("The last orders were asked of the engine a moment ago: wait for them to come back.");
                return;
            }
            string joinGroup, joinKind;
            // The conflict check runs before anything is armed, so a refused exit never enters
            // click mode and leaves the plan untouched.
            var refusal = ExitConflict(line.Account, isTarget, out joinGroup, out joinKind);
            if (refusal != null)
            {
                Say(refusal);
                return;
            }
            // One plan is kept across presses on the same entry line, so Set stop after Set target
            // adds to that plan. A press on a different line replaces it. Quantity starts at the
            // whole position, taken as an absolute value because a short carries negative shares,
            // and GTC takes the choice remembered from the last send.
            if (_exitPlan == null || _exitPlan.EntryLineId != line.Id)
            {
                _exitPlan = new ChartExitPlan
                {
                    EntryLineId = line.Id,
                    Symbol = _symbol,
                    Account = line.Account,
                    PositionShares = line.PositionShares,
                    Entry = line.Price,
                    Quantity = Math.Abs(line.PositionShares),
                    Gtc = _exitGtcDefault
                };
            }
            // The join is refreshed on every press, because the account's other orders may have
            // changed since the plan was made.
            _exitPlan.JoinGroup = joinGroup;
            _exitPlan.JoinKind = joinKind;
            // The canvas is handed the plan before it is armed, so any level already set is drawn
            // while the new one is picked.
            _canvas.SetExitPlan(_exitPlan);
            _canvas.ArmExit(isTarget ? ExitArm.Target : ExitArm.Stop);
            ShowExitCard();
            Say("Click the price for the " + (isTarget ? "target" : "stop") + " on the chart (Esc gives it up).");
        }

        /// <summary>
        /// The clicked price goes to the target or the stop according to the canvas's Arm, so Arm
        /// has to be read before DisarmExit clears it.
        /// </summary>
        private void OnExitPriceChosen(double price)
        {
            if (_disposed) return;
            // With no plan there is nothing to fill, so the mode is simply left.
            if (_exitPlan == null)
            {
                _canvas.DisarmExit();
                return;
            }
            var target = _canvas.Arm == ExitArm.Target;
            // The price is rounded before the check, so the refusal judges the exact price that
            // will be stored and later sent.
            price = ChartExitPlan.RoundPrice(price);
            // With no last price the test cannot run; the canvas stays armed, so the user can
            // simply click again.
            if (!LastPriceNow().HasValue)
            {
                Say("There is no price for " + _symbol + " yet: a target or a stop is checked against it. Try again in a moment.");
                return;
            }
            // Refusal decides from the kind, the side (long or short), the price and the last
            // price. On a refusal the canvas also stays armed for another click.
            var refusal = ChartExitPlan.Refusal(target, _exitPlan.IsLong, price, LastPriceNow());
            if (refusal != null)
            {
                Say(refusal);
                return;
            }
            // Only the chosen level is written; the other level already in the plan is kept.
            if (target) _exitPlan.Target = price; else _exitPlan.Stop = price;
            _canvas.DisarmExit();
            _canvas.SetExitPlan(_exitPlan);
            ShowExitCard();
        }

        // Esc, with nothing dragged and no card showing: out of the mode. A
        // half-made plan is put back in its card, the way a ticket comes back
        // when its send is turned down; a plan with nothing in it goes whole.
        private void OnExitArmCancelled()
        {
            // A plan with no level set is dropped whole. Any other plan, or none at all, goes
            // through ShowExitCard, and with no plan that collapses the card.
            if (_exitPlan != null && !_exitPlan.HasOrders) ClearExitPlan();
            else ShowExitCard();
        }

        // The Shares box on the card.
        private void OnExitQuantityEdited()
        {
            // ShowExitCard raises _syncingExit while it writes this box, so its own write is not
            // read back as an edit.
            if (_syncingExit || _exitPlan == null) return;
            double q;
            // Text that is empty, unparsable, zero or negative is ignored, and the plan keeps its
            // quantity.
            if (double.TryParse((_exitQuantity.Text ?? "").Trim(), System.Globalization.NumberStyles.Float,
                System.Globalization.CultureInfo.CurrentCulture, out q) && q > 0)
            {
                // The value is capped at the position: 500 typed on a 300-share position stores
                // 300, while the box still shows 500. PlaceExitPlan reads the box and refuses that
                // 500.
                _exitPlan.Quantity = Math.Min(q, Math.Abs(_exitPlan.PositionShares));
                _canvas.SetExitPlan(_exitPlan);
                _exitSummary.Text = _exitPlan.Summary(_symbol);
            }
        }

        /// <summary>
        /// This is the only place where _exitSending changes the card's text and controls; every
        /// plan change ends by calling it.
        /// </summary>
        private void ShowExitCard()
        {
            // When the card has not been built there is nothing to show or hide.
            if (_exitCard == null) return;
            if (_exitPlan == null)
            {
                _exitCard.Visibility = Visibility.Collapsed;
                return;
            }
            // The flag brackets the writes to the controls below and is dropped before the card is
            // shown.
            _syncingExit = true;
            _exitSummary.Text = _exitSending
                ? "Asked the trading engine to place: " + _exitPlan.Summary(_symbol) +
                  ". Waiting for the orders to show up…"
                : _exitPlan.Summary(_symbol);
            _exitQuantity.Text = ChartTradingRules.Quantity(_exitPlan.Quantity);
            _exitGtc.IsChecked = _exitPlan.Gtc;
            // Place needs at least one level and no send in flight. The Shares and GTC boxes lock
            // during a send, so the plan being confirmed cannot change.
            _exitPlace.IsEnabled = _exitPlan.HasOrders && !_exitSending;
            _exitQuantity.IsEnabled = _exitGtc.IsEnabled = !_exitSending;
            _syncingExit = false;
            _exitCard.Visibility = Visibility.Visible;
        }

        /// <summary>
        /// Nothing going out: no plan, no card, no armed line.
        /// </summary>
        public void ClearExitPlan()
        {
            // Clearing _exitSending here forgets a send in flight, so CheckExitArrived returns at
            // once afterwards.
            _exitPlan = null;
            _exitSending = false;
            // The canvas steps are skipped when no canvas exists; the card is still collapsed
            // below.
            if (_canvas != null)
            {
                _canvas.DisarmExit();
                _canvas.SetExitPlan(null);
            }
            ShowExitCard();
        }

        /// <summary>
        /// Send the card's orders to the engine.
        /// </summary>
        public void PlaceExitPlan()
        {
            // These cases return without a message: no plan, no level set, or a send already in
            // flight.
            if (_disposed || _exitPlan == null || !_exitPlan.HasOrders) return;
            if (_exitSending) return;
            double q;
            // The shares sent are read from the box, not from the plan. They must satisfy 0 < q <=
            // |position|, with 1e-9 of slack for floating-point error.
            if (!double.TryParse((_exitQuantity.Text ?? "").Trim(), System.Globalization.NumberStyles.Float,
                System.Globalization.CultureInfo.CurrentCulture, out q) || q <= 0 || q > Math.Abs(_exitPlan.PositionShares) + 1e-9)
            {
                Say("Shares: a number from 1 to " + ChartTradingRules.Quantity(_exitPlan.PositionShares) + ".");
                return;
            }
            // The whole-share rule applies only when the position is itself whole: a 100-share
            // position refuses 50.5, while a 10.5-share position accepts 5.25.
            if (Math.Abs(Math.Abs(_exitPlan.PositionShares) - Math.Round(Math.Abs(_exitPlan.PositionShares))) < 1e-9 &&
                Math.Abs(q - Math.Round(q)) > 1e-9)
            {
                Say("Shares: whole shares only (this position is " + ChartTradingRules.Quantity(_exitPlan.PositionShares) + ").");
                return;
            }
            // Re-check both prices at the moment of the send: the chart
            // may have moved since the line was set, and an order the
            // engine would refuse is one not to send.
            double? last = LastPriceNow();
            if (!last.HasValue)
            {
                Say("There is no price for " + _symbol + " yet: the orders are checked against it. Try again in a moment.");
                return;
            }
            // Conflicts are checked again at send time, since other orders may have arrived while
            // the card was open; the target's join comes first.
            string joinGroup = "", joinKind = "";
            if (_exitPlan.Target.HasValue)
            {
                var refusal = ExitConflict(_exitPlan.Account, true, out joinGroup, out joinKind);
                if (refusal != null) { Say(refusal); return; }
            }
            if (_exitPlan.Stop.HasValue)
            {
                string hGroup, hKind;
                var refusal = ExitConflict(_exitPlan.Account, false, out hGroup, out hKind);
                if (refusal != null) { Say(refusal); return; }
                // The stop's group is used only when the target check gave none.
                if (joinGroup.Length == 0) { joinGroup = hGroup; joinKind = hKind; }
            }
            // A plan holding both levels goes out as a new pair of its own, with no existing group
            // to join.
            if (_exitPlan.Target.HasValue && _exitPlan.Stop.HasValue) joinGroup = joinKind = "";
            if (_exitPlan.Target.HasValue)
            {
                // The price tests come after the conflict tests and use the same last price that
                // travels with the orders.
                var refusal = ChartExitPlan.Refusal(true, _exitPlan.IsLong, _exitPlan.Target.Value, last);
                if (refusal != null) { Say(refusal); return; }
            }
            if (_exitPlan.Stop.HasValue)
            {
                var refusal = ChartExitPlan.Refusal(false, _exitPlan.IsLong, _exitPlan.Stop.Value, last);
                if (refusal != null) { Say(refusal); return; }
            }
            // The plan takes the quantity and GTC being sent, and GTC becomes the default for the
            // next new plan.
            _exitPlan.Quantity = q;
            _exitPlan.Gtc = _exitGtc.IsChecked == true;
            _exitGtcDefault = _exitPlan.Gtc;
            // ExitIsBuy is the opposite of the position's side: a long exits by selling, a short
            // by buying.
            var orders = new ChartExitOrders
            {
                Symbol = _symbol,
                AccountName = ChartTradingRules.AccountNameOf(_exitPlan.Account),
                ExitIsBuy = !_exitPlan.IsLong,
                Shares = q,
                Target = _exitPlan.Target,
                Stop = _exitPlan.Stop,
                Gtc = _exitPlan.Gtc,
                Last = last.Value,
                JoinGroup = joinGroup
            };
            // The confirmation-and-refresh waits for the orders to come
            // BACK: the group it asks about is the one this send is making.
            _exitPlan.JoinGroup = joinGroup;
            _exitPlan.JoinKind = joinKind;
            // The summary is captured before the send, so the message below describes exactly what
            // was asked.
            var sent = _exitPlan.Summary(_symbol);
            // When the source declines, the plan is not marked as sending and stays on the card,
            // so Place can be pressed again.
            if (!_source.PlaceExitOrders(orders))
            {
                Say("The trading engine did not take it (is the account connected?).");
                return;
            }
            // _exitSentAt starts the clock that CheckExitArrived compares against
            // ExitConfirmSeconds.
            _exitSending = true;
            _exitSentAt = DateTime.UtcNow;
            Say("Asked the trading engine to place: " + sent + ".");
            ShowExitCard();
        }

        /// <summary>
        /// The engine writes the orders in a moment and the controller's
        /// own refresh brings them back: once both plans are among the
        /// lines, the plan is put away with a line to that effect.
        /// </summary>
        private void CheckExitArrived()
        {
            // This only runs while a send is waiting and a plan exists.
            if (!_exitSending || _exitPlan == null) return;
            // A joined pair reads back in whatever order the engine put
            // the prices: membership decides, not which line is the
            // target.
            Func<bool, double, bool> present = (isTarget, price) => _tradeDisplay.Lines.Any(l =>
                !l.Soft && string.Equals(l.Account, _exitPlan.Account, StringComparison.OrdinalIgnoreCase) &&
                (isTarget ? l.Kind == TradeLineKind.Target : l.Kind == TradeLineKind.Stop || l.Kind == TradeLineKind.TrailingStop) &&
                Math.Abs(l.Price - price) < 0.006);
            // A level the plan does not hold counts as arrived. A level matches a hard line of its
            // own kind on the same account within 0.006: 25.40 matches a line read back at 25.404,
            // but not one at 25.41.
            bool targetIn = !_exitPlan.Target.HasValue || present(true, _exitPlan.Target.Value);
            bool stopIn = !_exitPlan.Stop.HasValue || present(false, _exitPlan.Stop.Value);
            // Once every sent level is present, the plan is announced as placed and cleared, which
            // also ends the sending state.
            if (targetIn && stopIn)
            {
                Say("Placed: " + _exitPlan.Summary(_symbol) + ".");
                ClearExitPlan();
                return;
            }
            // On timeout only the sending flag drops. The plan stays, so the card enables Place
            // again for a resend or a clear.
            if ((DateTime.UtcNow - _exitSentAt).TotalSeconds >= ExitConfirmSeconds)
            {
                _exitSending = false;
                Say("No order came back for " + _symbol +
                    ": check the Orders panel before sending again. The plan is still here to send again or clear.");
                ShowExitCard();
            }
        }

        // The trade lines repaint every 10 seconds; this keeps the plan with
        // the position it was set for (the share count follows a partial or a
        // turn), drops it when the position goes away, and watches for the
        // orders it sent to come back.
        private void FollowExitPlan()
        {
            if (_exitPlan == null) return;
            CheckExitArrived();
            // CheckExitArrived may have cleared the plan, so the null check is needed again before
            // reading it.
            if (_exitPlan == null) return;
            var line = _tradeDisplay.Lines.FirstOrDefault(l => l.Id == _exitPlan.EntryLineId);
            // If the entry line is gone, the position has closed and the plan is dropped.
            if (line == null) { ClearExitPlan(); return; }
            // When neither the share count nor the entry price has moved, nothing is redrawn.
            if (Math.Abs(line.PositionShares - _exitPlan.PositionShares) <= 1e-9 &&
                Math.Abs(line.Price - _exitPlan.Entry) <= 1e-9) return;
            _exitPlan.PositionShares = line.PositionShares;
            _exitPlan.Entry = line.Price;
            // The quantity only ever shrinks: a 300-share plan on a position cut to 200 becomes
            // 200, but a position grown to 400 leaves it at 300.
            _exitPlan.Quantity = Math.Min(_exitPlan.Quantity, Math.Abs(line.PositionShares));
            _canvas.SetExitPlan(_exitPlan);
            ShowExitCard();
        }

        /// <summary>
        /// When a session is off its minutes are zero, so BuildCalendar gets no pre- or post-market
        /// span for it.
        /// </summary>
        private bool _extended { get { return _pre || _post; } }
        private int PreMinutes { get { return _pre ? MarketHoursSettingsModel.PRE_MARKET_MINUTES : 0; } }
        private int PostMinutes { get { return _post ? MarketHoursSettingsModel.POST_MARKET_MINUTES : 0; } }

        private readonly List<ChartBar> _bars = new List<ChartBar>();
        private readonly TickBarBuilder _tickBars = new TickBarBuilder();
        private string _symbol = "";
        private int _minutes = 5;
        private int _regularMinutes = 5;
        private bool _pre = true, _post = true;
        private CandleStyle _candleStyle = new CandleStyle();
        /// <summary>
        /// Tick calls RefreshTick; the timer starts on Loaded, unless the control is disposed, and
        /// stops on Unloaded.
        /// </summary>
        private readonly DispatcherTimer _refresh = new DispatcherTimer { Interval = TimeSpan.FromSeconds(10) };
        private readonly Queue<string> _prefetch = new Queue<string>();
        private bool _liveFresh = true;
        private readonly Dictionary<ChartKind, RadioButton> _kindButtons = new Dictionary<ChartKind, RadioButton>();
        private string _markerSignature = "";
        private StockPanelState _stockState = new StockPanelState();
        private string _stockFeedKey = "";
        private readonly Dictionary<string, StockMetricValue> _stockValues = new Dictionary<string, StockMetricValue>(StringComparer.OrdinalIgnoreCase);
        private readonly List<RadioButton> _stockDockButtons = new List<RadioButton>();
        private List<int> _barTimeframes = new List<int>(ChartTimeframes.DefaultBar);
        private List<int> _customTimeframes = new List<int>();
        private readonly Dictionary<DrawingTool, RadioButton> _toolButtons = new Dictionary<DrawingTool, RadioButton>();
        private readonly List<RadioButton> _unitButtons = new List<RadioButton>();
        private readonly Dictionary<int, RadioButton> _timeframeButtons = new Dictionary<int, RadioButton>();
        private int _tiWaveSort = -1;
        private string _tiWaveReportSignature = "";
        private string _tradingSymbol = "";
        private ChartTradingState _tradingState = new ChartTradingState();
        private string _hiddenSignature = "";
        private string _accountPreference = "";
        private List<string> _lastAccounts = new List<string>();
        private string _labelsSignature = "";
        private TradeDisplay _tradeDisplay = new TradeDisplay();
        private readonly TradeMoveTracker _moves = new TradeMoveTracker();
        private string _ghostSignature = "";
        private bool _showGrid = true;
        private bool _showCrosshair = true, _showZoomPad = true, _showEarnings = true, _showChangeLabel = true, _showDrawingTools = true;

        private readonly List<RadioButton> _rsLineButtons = new List<RadioButton>();
        private string _rsGroup = "";
        private string _rsGroupSymbol = "";
        private int _rsStatusVersion = -1;
        private bool _tradeRsOnBar = true;
        private bool _autoTradeOnBar = true;
        private RsEntryMode _rsMode = LoadRsMode();
        private readonly Dictionary<RsEntryMode, RadioButton> _rsModeChips = new Dictionary<RsEntryMode, RadioButton>();
        private DateTime _rsSimCheckedAt = DateTime.MinValue;
        private IndicatorSet _indicators = new IndicatorSet();
        private readonly IndicatorValues _values = new IndicatorValues();
        private readonly HashSet<string> _pendingColumns = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        private readonly HashSet<string> _failedColumns = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        private string _savedIndicators = "";
        private bool _showVolume = true;
        private PipState _pipState = new PipState();
        private AlertStripState _alertState = new AlertStripState();
        private readonly AlertTicker _alertList = new AlertTicker();
        private string _alertSymbol = "";
        private readonly List<RadioButton> _sessionButtons = new List<RadioButton>();
        private readonly List<RadioButton> _alertModeButtons = new List<RadioButton>();
        private readonly List<MoreFold> _moreFolds = new List<MoreFold>();
        private readonly Dictionary<string, bool> _moreFoldsKept = new Dictionary<string, bool>();
        private string _linkSummary = "";
        private readonly List<RadioButton> _themeButtons = new List<RadioButton>();
        private readonly List<RadioButton> _accentButtons = new List<RadioButton>();
        private bool _scopeOwnChoice = true;
        private TradeFlagState _tradeState = new TradeFlagState();
        private List<ChartFill> _fills = new List<ChartFill>();
        private List<AiTrade> _aiTrades = new List<AiTrade>();
        private string _tradesSymbol = "";
        private int _aiStep = -1;
        private bool _aiOnBar = true;
        private string _symbolLookupText = "";
        private readonly Dictionary<UIElement, int> _toolbarIndex = new Dictionary<UIElement, int>();
        private string _headerSymbol = "";
        private readonly Dictionary<string, BitmapImage> _flags = new Dictionary<string, BitmapImage>(StringComparer.OrdinalIgnoreCase);
        private readonly Dictionary<TextBlock, string> _reservedFor = new Dictionary<TextBlock, string>();
        private readonly Dictionary<string, char> _widestDigit = new Dictionary<string, char>();
        private string _surfedFrom = "";
        #region Construction

        /// <summary>
        /// The build order matters: the calendar comes before the axis and the axis before the
        /// canvas, because each takes the one before it. InitializeComponent comes first, so the
        /// named elements exist before they are used.
        /// </summary>
        public ChartV2View(IChartDataSource source, DrawingStore store, ChartV2Defaults start, IIndicatorLibraryProvider indicatorLibrary)
        {
            _source = source;
            _store = store;
            InitializeComponent();
            // Register with the host-shared theme resources, then follow
            // changes of the ramp.
            ModernThemeService.Register(Resources);
            InitFont();
            // On each load the theme and font registrations are dropped and made again, so a
            // control that is unloaded and loaded again is registered once and repainted with the
            // current resources.
            Loaded += (s, e) =>
            {
                ModernThemeService.Unregister(Resources);
                ModernThemeService.Register(Resources);
                ModernFontService.Unregister(Resources);
                ModernFontService.Register(Resources);
                ApplyFontSizes();
                _canvas.RefreshTheme();
                if (_pip != null) _pip.RefreshTheme();
                UpdateAxisMargins();
                if (_refresh != null && !_disposed) _refresh.Start();
                AttachColorLock();
            };
            Unloaded += (s, e) =>
            {
                ModernThemeService.Unregister(Resources);
                ModernFontService.Unregister(Resources);
                _refresh.Stop();
                DetachColorLock();
            };
            ModernThemeService.Changed += OnThemeChanged;

            // A negative start minutes falls back to 5. The chart opens on the start live frame
            // only when it is a seconds frame, and otherwise on the regular timeframe.
            _regularMinutes = start.Minutes < 0 ? 5 : start.Minutes;
            _minutes = LiveFrames.IsSeconds(start.LiveFrame) ? start.LiveFrame : _regularMinutes;
            _pre = start.Pre;
            _post = start.Post;
            // A missing symbol defaults to SPY; every symbol is trimmed and upper-cased, as in
            // SetSymbol.
            _symbol = (start.Symbol ?? "SPY").Trim().ToUpperInvariant();
            _candleStyle = CandleStyle.Load(start.CandleStyle);

            _calendar = BuildCalendar();
            _axis = new SlotAxis(_calendar, _minutes);
            // The axis is bound to the same _bars list that reloads fill, so it sees new bars
            // without being told.
            _axis.BindSequence(_bars);

            _canvas = new ChartCanvas(_axis, _store);
            ChartHost.Children.Add(_canvas);
            _canvas.CandleStyle = _candleStyle;
            _canvas.ViewChanged += OnViewChanged;
            _canvas.AxisWidthChanged += () =>
            {
                UpdateAxisMargins();
                PlacePip();
            };
            _canvas.MarkerMoved += OnMarkerMoved;
            _canvas.ContextMenuRequested += OnContextMenuRequested;
            _canvas.Controller.ToolChanged += OnToolChanged;
            _store.Changed += OnStoreChanged;

            BuildRail();
            _showDrawingTools = start.DrawingTools;
            DrawBox.IsChecked = _showDrawingTools;
            DrawBox.Click += (s, e) => ShowDrawingTools = DrawBox.IsChecked == true;
            _showWatermark = start.Watermark;
            _canvas.ShowWatermark = _showWatermark;
            _showChangeLabel = start.ChangeLabel;
            _canvas.ShowChangeLabel = _showChangeLabel;
            _showCrosshair = start.Crosshair;
            _canvas.ShowCrosshair = _showCrosshair;
            _showZoomPad = start.ZoomPad;
            _symbolLookupOn = start.SymbolLookup;
            _showEarnings = start.Earnings;
            _showVolume = start.Volume;
            _canvas.ShowVolume = _showVolume;
            InitStudies();
            ApplyStudies(start.Studies);
            InitTimeframes(start.Timeframes);
            SymbolBox.KeyDown += OnSymbolKeyDown;
            // Leaving the box puts the current symbol back, dropping any typing that was never
            // entered.
            SymbolBox.LostKeyboardFocus += (s, e) => SymbolBox.Text = _symbol;
            PreBox.IsChecked = _pre;
            PostBox.IsChecked = _post;
            // Each box passes the other session's current value, so toggling pre leaves post as it
            // is.
            RoutedEventHandler onPre = (s, e) => SetSessions(PreBox.IsChecked == true, _post);
            RoutedEventHandler onPost = (s, e) => SetSessions(_pre, PostBox.IsChecked == true);
            PreBox.Checked += onPre; PreBox.Unchecked += onPre;
            PostBox.Checked += onPost; PostBox.Unchecked += onPost;
            CandleButton.Click += (s, e) =>
            {
                SyncCandlePopup();
                CandlePopup.IsOpen = true;
            };
            WireCandlePopup();
            _refresh.Tick += (s, e) => RefreshTick();
            InitIndicators(indicatorLibrary, start.Indicators);
            InitTiWave(start.TiWave);
            InitVolumeHorizontal(start.VolumeHorizontal);
            InitPip(start.Pip);
            PushLevelsToPip();
            InitAlerts(start.Alerts);
            InitTrades(start.Trades);
            InitAiOnly();
            InitStockPanel(start.StockPanel);
            InitTrading();
            InitMore();
            InitTicket();
            InitMoreFolds(start.MoreFolds);
            InitAlertCard();
            InitStatusOverlay();
            InitZoomPad();
            InitHeader();
            InitSymbolLookup();
            InitResponsive();
            InitCompact(start.Compact, start.CompactRows);
            InitLike();
            AskLike();
            // The first load comes last, after every panel has been set up from the start
            // settings.
            Reload();
        }
        #endregion
        #region Public surface for the host

        public string Symbol { get { return _symbol; } }
        public int Minutes { get { return _minutes; } }
        /// <summary>
        /// Any extended hours showing.
        /// </summary>
        public bool Extended { get { return _pre || _post; } }
        /// <summary>
        /// The pre-market session on its own.
        /// </summary>
        public bool Pre { get { return _pre; } }
        /// <summary>
        /// The after-hours session on its own.
        /// </summary>
        public bool Post { get { return _post; } }

        public ChartCanvas Canvas { get { return _canvas; } }
        public CandleStyle CandleStyle
        {
            get { return _candleStyle; }
            set
            {
                // A null style is replaced by a default one, so the canvas and pip always get a
                // style.
                _candleStyle = value ?? new CandleStyle();
                _canvas.CandleStyle = _candleStyle;
                if (_pip != null) _pip.CandleStyle = _candleStyle;
                ShowKindOnButton();
                Show3DOn();
                if (StateChanged != null) StateChanged();
            }
        }
        public bool Chart3D
        {
            get { return _candleStyle.Chart3D; }
            set
            {
                // When the value is unchanged, only the check boxes are synced. Otherwise a clone
                // is changed, so the current style object is left alone, and it is assigned
                // through CandleStyle so the canvas, the pip and StateChanged all follow.
                if (_candleStyle.Chart3D == value)
                {
                    Show3DOn();
                    return;
                }
                var next = _candleStyle.Clone();
                next.Chart3D = value;
                CandleStyle = next;
            }
        }

        private void Show3DOn()
        {
            if (Chart3DBox != null) Chart3DBox.IsChecked = _candleStyle.Chart3D;
            if (Chart3DMoreBox != null) Chart3DMoreBox.IsChecked = _candleStyle.Chart3D;
        }

        public event Action<string> SymbolChanged;
        public event Action StateChanged;

        public void SetSymbol(string symbol)
        {
            // An empty symbol, or the one already shown, only resets the box text: no reload and
            // no events.
            symbol = (symbol ?? "").Trim().ToUpperInvariant();
            if (symbol.Length == 0 || symbol == _symbol)
            {
                SymbolBox.Text = _symbol;
                return;
            }
            _symbol = symbol;
            SymbolBox.Text = _symbol;
            // Everything tied to the old symbol is dropped before Reload, and the events fire only
            // after it.
            ClearSurfedFrom();
            DropLinkedTradeOfOtherSymbol();
            DropLinkedAlertOfOtherSymbol();
            AskLike();
            RsSymbolChanged();
            ResetTiWaveChoice();
            DropVolumeRanges();
            Reload();
            if (SymbolChanged != null) SymbolChanged(_symbol);
            if (StateChanged != null) StateChanged();
        }

        public void SetTimeframe(int minutes)
        {
            // The swap is ended unless one is mid-swap, and the pending fit and the linked return
            // minutes are dropped with the old frame.
            if (minutes == _minutes) return;
            if (_swap != null && !_swapping) EndSwap(false);
            _pendingFitTimeT = null;
            _linkedReturnMinutes = 0;
            _minutes = minutes;
            // A live frame does not overwrite _regularMinutes, so the last regular timeframe is
            // remembered.
            if (!LiveFrames.IsLive(minutes)) _regularMinutes = minutes;
            ResetTiWaveChoice();
            Reload();
            if (StateChanged != null) StateChanged();
        }

        /// <summary>
        /// One flag turns both pre-market and after-hours on or off together.
        /// </summary>
        public void SetExtended(bool extended) { SetSessions(extended, extended); }

        // Pre and post market independently.
        public void SetSessions(bool pre, bool post)
        {
            // The fields are set before the boxes. Setting a box raises its Checked handler, which
            // calls back with the same values and stops at this equality check.
            if (pre == _pre && post == _post) return;
            _pre = pre;
            _post = post;
            PreBox.IsChecked = pre;
            PostBox.IsChecked = post;
            Reload();
            if (_pip != null) _pip.SetSessions(pre, post);
            if (StateChanged != null) StateChanged();
        }

        public MagnetMode Magnet
        {
            get { return _canvas.Controller.Magnet; }
            set
            {
                _canvas.Controller.Magnet = value;
                ShowMagnet();
            }
        }

        public bool KeepDrawing
        {
            get { return _canvas.Controller.StayInDrawingMode; }
            set
            {
                _canvas.Controller.StayInDrawingMode = value;
                if (_keepButton != null) _keepButton.IsChecked = value;
            }
        }

        #endregion
        #region Loading

        private SessionCalendar BuildCalendar()
        {
            // PreMinutes and PostMinutes are zero for a session that is off, so the calendar
            // covers only the sessions chosen.
            return SessionCalendar.UsEquities(_extended, MarketHoursSettingsModel.MINUTES_UNTIL_MARKET_OPEN,
                MarketHoursSettingsModel.MARKET_OPEN_MINUTES_FULL_DAY, PreMinutes, PostMinutes);
        }
        #endregion
        #region Timeframe buttons and names

        private static string LabelOf(int minutes)
        {
            // LabelOf differs from ButtonText only in these three values, which get fixed labels
            // here instead of ChartTimeframes.ShortName.
            if (minutes == 43200) return "1M";
            if (minutes == 10080) return "1W";
            if (minutes == 0) return "1D";
            return ChartTimeframes.ShortName(minutes);
        }

        private static string ButtonText(int minutes)
        {
            return ChartTimeframes.ShortName(minutes);
        }

        private static string ButtonTip(int minutes)
        {
            if (LiveFrames.IsLive(minutes)) return "Bars of " + ChartTimeframes.LongName(minutes) + ", built from the live trades (empty until they come)";
            // A live frame is tested first. After it, whole hours that are not bar periods read in
            // hours: 120 gives "2 hour bars".
            if (minutes >= 60 && minutes % 60 == 0 && !BarPeriods.IsPeriod(minutes)) return (minutes / 60).ToString() + (minutes == 60 ? " hour bars" : " hour bars");
            if (minutes == 43200) return "Monthly bars";
            if (minutes == 10080) return "Weekly bars";
            if (minutes == 0) return "Daily bars";
            return minutes.ToString() + " minute bars";
        }
        #endregion
    }
}
