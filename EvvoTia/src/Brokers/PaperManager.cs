/*
 * Runs a simulated broker whose orders live in one in-memory list and are settled by CheckOrders,
 * which runs after every price update, placement and modification, and on a one-second timer while
 * connected. CheckOrders asks FillPrice about each open order against the symbol's Last price.
 * Fill then updates the position and the account, raises the order, execution, position and
 * account events, cancels the rest of the OCA group and places the exits held back for that order.
 * One lock guards the order list, the pending exits and the quotes, and events are raised outside
 * it. Nothing is placed or filled before Connect.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using CyleNia.MiscSupport;
using CyleNia.TIProGUI;
using DalneVia.Clients.MarketData;

namespace EvvoTia
{
    /// <summary>
    /// Simulated trading ("PAP"): a broker inside the Robot that fills orders against the prices
    /// the Robot knows for a symbol (Robot.InstrumentFor), in one paper account. Market orders
    /// fill at the next known last price; limit and stop orders fill when the last price reaches
    /// them. Orders of one OCA group cancel each other when one fills, and the exits that
    /// SubmitOrders places wait until their entry filled. The Money Machine connects it.
    /// Its market feed is the program's market-data client (MARKET_DATA), when there is one:
    /// each trade of a symbol it was asked for, or has orders in, ticks the Robot's last price.
    /// </summary>
    public class PaperManager : BrokerManager, IBroker, IBrokerInit
    {
        /// <summary>
        /// Used as the market-data subscription key and as the prefix of every order id ("PAP-1")
        /// and execution id ("PAP-E1").
        /// </summary>
        public const string INTERNAL_CODE = "PAP";
        /// <summary>
        /// The name of the single paper account that Connect creates.
        /// </summary>
        public const string ACCOUNT_NAME = "SIMULATED";
        /// <summary>What the paper account starts with.</summary>
        public const decimal STARTING_VALUE = 100000m;

        /// <summary>
        /// Guards _orders, _pendingExits and _quotes; CheckOrders copies the open orders under it
        /// and iterates the copy.
        /// </summary>
        private readonly object _lock = new object();
        /// <summary>
        /// Every order placed while the program runs, open or finished; nothing is ever removed,
        /// and IsOpen picks the live ones.
        /// </summary>
        private readonly List<TradeOrder> _orders = new List<TradeOrder>();
        // Exit orders waiting for their entry order to fill, by the entry order.
        private readonly Dictionary<TradeOrder, List<TradeOrder>> _pendingExits = new Dictionary<TradeOrder, List<TradeOrder>>();
        /// <summary>
        /// Keyed by symbol alone, not by account; filled on first use by GetPosition.
        /// </summary>
        private readonly Dictionary<string, Position> _positions = new Dictionary<string, Position>();
        // The instruments handed in by InstrumentUpdate, by symbol.
        private readonly Dictionary<string, Instrument> _quotes = new Dictionary<string, Instrument>();
        /// <summary>
        /// Created on the first Connect and kept across reconnects, so realized profit and account
        /// value carry over.
        /// </summary>
        private Account _account;
        private bool _connected;
        /// <summary>
        /// The order and execution counters are never reset, so ids stay distinct for the life of
        /// the manager.
        /// </summary>
        private int _nextOrderId = 1;
        private int _nextExecId = 1;
        /// <summary>
        /// Created on the first Connect and ticks once a second, so expiry, GoodAfterTime and
        /// waiting orders are checked even when no new price arrives.
        /// </summary>
        private System.Windows.Forms.Timer _fillTimer;

        /// <summary>
        /// The IBroker events that BrokerManager does not declare; the rest are inherited from it.
        /// </summary>
        public event ConnectedEventHandler Connected;
        public event DisconnectedEventHandler Disconnected;
        public event MessageSentHandler MessageSent;
        public event OrderSentHandler OrderCreated;
        public event OrderUpdatedHandler OrderUpdated;
        public event ExecutionReportedHandler ExecutionReported;
        public event AccountReceivedHandler AccountReceived;
        public event AccountsCompleteHandler AccountsComplete;
        public event PositionUpdatedHandler PositionUpdated;
        public event PositionsEndHandler PositionsEnd;
        public event ExecutionsEndHandler ExecutionsEnd;
        public event AccountUpdatedHandler AccountUpdated;
        /// <summary>
        /// Declared new, hiding the inherited event; this is the one OnTradeQuote raises and the
        /// one IBroker maps to.
        /// </summary>
        public new event PriceTickHandler PriceTick;

        /// <summary>
        /// The plug-in entry point returns one new PaperManager; the robot program argument is not
        /// read.
        /// </summary>
        public static IList<object> GetBrokerExtensions(object robotProgram)
        {
            return new List<object> { new PaperManager() };
        }

        /// <summary>
        /// Nothing to prepare here: the account and the timer are created by Connect.
        /// </summary>
        public void BrokerInit() { }
        public void BrokerLoaded() { }

        public Image Image() { return Properties.Resources.paper; }
        public Image ImageOn() { return Properties.Resources.connected; }
        public Image ImageOff() { return Properties.Resources.disconnected; }
        public Image ImageSettings() { return Properties.Resources.settings; }
        /// <summary>
        /// Reporting reuses the settings icon.
        /// </summary>
        public Image ImageReporting() { return Properties.Resources.settings; }
        /// <summary>
        /// No settings or reporting window, so the Show methods do nothing.
        /// </summary>
        public bool HasSettings() { return false; }
        public void ShowSettings() { }
        public bool HasReporting() { return false; }
        public void ShowReporting() { }
        public bool HasPaperTrading() { return true; }
        public bool ProvidesPositionPL() { return false; }
        public bool ProvidesPreviousDayUnrealizedProfit() { return false; }
        public bool SupportsAllocationProfiles() { return false; }
        public string InternalCode() { return INTERNAL_CODE; }
        public string Name() { return "Simulated Trading"; }
        public bool IsConnected() { return _connected; }
        /// <summary>
        /// Connection reset, user, debug and authentication calls have nothing to act on in a
        /// simulation and do nothing.
        /// </summary>
        public void ResetConnection() { }
        public void UnregisterUser() { }
        public void ChangeDebugStatus(bool enabled) { }
        public void SetAuthenticationTokenResponse(bool success) { }
        public void AuthenticationToken(string token) { }
        /// <summary>
        /// Account management does nothing: the only account is the one Connect creates.
        /// </summary>
        public void SetDefaultAccount(Account account) { }
        public void AddAccount(string name, int value) { }
        public void DeleteAccount(int accountId) { }
        /// <summary>
        /// New prices for a symbol: the instrument is the one to fill against from now on, and
        /// the open orders are checked against it.
        /// </summary>
        public void InstrumentUpdate(Instrument instrument)
        {
            if (instrument == null)
                return;
            lock (_lock)
            {
                // A later instrument for the symbol replaces the earlier one, and GetInstrument
                // prefers these over the Robot's.
                _quotes[instrument.Symbol] = instrument;
            }
            // Checked at once, so a limit or stop that the new price reaches fills on this update
            // rather than at the next timer tick.
            CheckOrders();
        }
        public void StartMarketFeed(Instrument instrument)
        {
            // The trades reach OnTradeQuote only after Connect added it as a handler; with no
            // market-data client, prices come only from InstrumentUpdate or the Robot.
            if (MarketDataClient.Created)
                MarketDataClient.Instance.SubscribeTradeQuote(INTERNAL_CODE, instrument.Symbol);
        }

        public void StopMarketFeed(Instrument instrument)
        {
            if (MarketDataClient.Created)
                MarketDataClient.Instance.UnSubscribeTradeQuote(INTERNAL_CODE, new List<string> { instrument.Symbol });
        }

        /// <summary>
        /// Forwards each positive trade price to the Robot as a Last tick; zero and negative prices
        /// are dropped. It touches no order, so fills still wait for CheckOrders.
        /// </summary>
        private void OnTradeQuote(TradeQuote quote)
        {
            if (quote.TradePrice > 0)
                PriceTick?.Invoke((decimal)quote.TradePrice, Robot.PriceType.Last, quote.Symbol, "STK");
        }

        /// <summary>
        /// Hides the base version, which always answers false: true while any paper order is open.
        /// Through IBroker or a PaperManager reference this version answers; through a
        /// BrokerManager reference the base does.
        /// </summary>
        public new bool HasLocalOrders()
        {
            lock (_lock)
            {
                return _orders.Any(o => o.IsOpen);
            }
        }

        /// <summary>
        /// Opens the paper account. Its orders and positions last while the program runs.
        /// </summary>
        public bool Connect()
        {
            // A second Connect while connected returns at once, so the trade handler is not added
            // twice and the events are not raised again.
            if (_connected)
                return true;
            _connected = true;
            // The trade handler is added only when the client exists at this point.
            if (MarketDataClient.Created)
                MarketDataClient.Instance.OnTradeQuoteAdd(OnTradeQuote);
            if (_account == null)
            {
                _account = new Account
                {
                    Broker = this,
                    Name = ACCOUNT_NAME,
                    AccountValue = STARTING_VALUE,
                    BuyingPower = STARTING_VALUE,
                    AvailableFunds = STARTING_VALUE,
                    RealizedProfit = 0,
                    UnrealizedProfit = 0,
                    FractionalTrading = new FractionalTrading { Enabled = false }
                };
            }
            // Raises the connection, then the account, accounts complete, each held position, and
            // the end of positions and of executions, so positions from before a Disconnect
            // reappear on reconnect.
            Connected?.Invoke(this);
            AccountReceived?.Invoke(this, _account);
            AccountsComplete?.Invoke(this);
            // ToList copies the positions, so a handler that adds a position cannot change the
            // collection being enumerated.
            foreach (Position position in _positions.Values.ToList())
                PositionUpdated?.Invoke(this, position);
            PositionsEnd?.Invoke(this);
            ExecutionsEnd?.Invoke(this);
            // Created once and afterwards only started and stopped, so reconnecting adds no second
            // Tick handler.
            if (_fillTimer == null)
            {
                _fillTimer = new System.Windows.Forms.Timer { Interval = 1000 };
                _fillTimer.Tick += delegate { CheckOrders(); };
            }
            _fillTimer.Start();
            return true;
        }

        public bool Disconnect()
        {
            if (!_connected)
                return true;
            // Orders stay in the list, but CheckOrders returns at once while disconnected, so
            // nothing fills or expires until the next Connect.
            _connected = false;
            if (_fillTimer != null)
                _fillTimer.Stop();
            if (MarketDataClient.Created)
                MarketDataClient.Instance.OnTradeQuoteRemove(OnTradeQuote);
            Disconnected?.Invoke(this);
            return true;
        }

        /// <summary>
        /// Only stops the timer; it raises no Disconnected and leaves the trade handler registered.
        /// </summary>
        public void RobotClosing()
        {
            if (_fillTimer != null)
                _fillTimer.Stop();
        }

        /// <summary>
        /// Looks the Robot form up on every use; it can be null, and the callers then fall back to
        /// a bare Instrument or Position.
        /// </summary>
        private static Robot Robot
        {
            get { return RobotUtils.FindExistingRobotForm(); }
        }

        /// <summary>
        /// A quote from InstrumentUpdate wins; otherwise the Robot's STK instrument for the symbol,
        /// or a new STK instrument when there is no Robot.
        /// </summary>
        private Instrument GetInstrument(string symbol)
        {
            lock (_lock)
            {
                Instrument quoted;
                if (_quotes.TryGetValue(symbol, out quoted))
                    return quoted;
            }
            Robot robot = Robot;
            return robot == null ? new Instrument(symbol, "STK") : robot.InstrumentFor(symbol, "STK");
        }

        private void SendMessage(string message)
        {
            MessageSent?.Invoke(this, message, "Simulated Trading", false);
        }

        /// <summary>
        /// Builds an order without placing it. A null account falls back to the paper account, and
        /// one counter value serves as order, broker and local id, so the third order made is
        /// "PAP-3" in all three. Every order starts as Submitted.
        /// </summary>
        private TradeOrder NewOrder(Account account, string symbol, bool buy, TradeType tradeType, decimal shares, decimal? limitPrice, decimal? stopPrice,
            TradingStrategy strategy, OcaGroup ocaGroup, DateTime? goodAfterTime, DateTime? goodUntilTime, TradeOrderSource source, string timeInForce, bool isEntryOrder)
        {
            string id = INTERNAL_CODE + "-" + (_nextOrderId++);
            // The order keeps the instrument found now, but CheckOrders looks the price up again
            // by symbol at every check.
            return new TradeOrder
            {
                Broker = this,
                Account = account ?? _account,
                Symbol = symbol,
                Instrument = GetInstrument(symbol),
                OrderId = id,
                BrokerOrderId = id,
                LocalOrderId = id,
                Buy = buy,
                TradeType = tradeType,
                Shares = shares,
                LimitPrice = limitPrice,
                StopPrice = stopPrice,
                TradingStrategy = strategy,
                OcaGroup = ocaGroup,
                GoodAfterTime = goodAfterTime,
                GoodUntilTime = goodUntilTime,
                Source = source,
                EntryMethod = IsMoneyMachineSource(source) ? "Money Machine" : source.ToString(),
                TimeInForce = timeInForce,
                IsEntryOrder = isEntryOrder,
                Status = TradeOrderStatus.Submitted,
                Created = ServerFormats.Now,
                Updated = ServerFormats.Now
            };
        }

        /// <summary>
        /// Orders the Money Machine sends are marked "Money Machine" (EntryMethod), which is how
        /// its sessions recognise their own open orders.
        /// </summary>
        private static bool IsMoneyMachineSource(TradeOrderSource source)
        {
            // TradeSignalAutoTrade also counts as a Money Machine source; any other source gets
            // its enum name as EntryMethod.
            return source == TradeOrderSource.MoneyMachine || source == TradeOrderSource.MoneyMachineAutoTrade ||
                source == TradeOrderSource.MoneyMachineReversal || source == TradeOrderSource.TradeSignalAutoTrade;
        }

        /// <summary>
        /// Stores the order first so CheckOrders sees it, attaches it to the Robot's position when
        /// there is a Robot, subscribes its symbol, raises created and updated, and checks at once,
        /// so a market order with a known price fills before Place returns.
        /// </summary>
        private void Place(TradeOrder order)
        {
            lock (_lock)
            {
                _orders.Add(order);
            }
            Robot robot = Robot;
            if (robot != null)
            {
                // The position is looked up as STK whatever the order's security type.
                order.Position = robot.GetPosition(order.Symbol, this, order.Account, "STK");
                RobotUtils.AttachOrderToPosition(order.Position, order);
            }
            StartMarketFeed(order.Instrument);
            OrderCreated?.Invoke(this, order);
            OrderUpdated?.Invoke(this, order);
            // Checks every open order, not only this one; if this one fills, Fill calls Place for
            // its exits, which nests another check.
            CheckOrders();
        }

        public void SubmitOrder(Account account, string symbol, bool buy, TradeType tradeType, decimal shares, decimal? limitPrice = null, decimal? stopPrice = null, TradingStrategy strategy = null, DateTime? goodAfterTime = null, int? localOrderId = null, OcaGroup ocaGroup = null, DateTime? goodUntilTime = null, List<TradeOrder> exitOrders = null, TradeOrderSource source = TradeOrderSource.Unknown, string secType = "STK", string timeInForce = "GTC")
        {
            if (!_connected)
            {
                SendMessage("You must be connected before placing an order.");
                return;
            }
            // A zero or negative size sends a message and places nothing.
            if (shares <= 0)
            {
                SendMessage("Order for " + symbol + " not placed: no shares.");
                return;
            }
            TradeOrder order = NewOrder(account, symbol, buy, tradeType, shares, limitPrice, stopPrice, strategy, ocaGroup, goodAfterTime, goodUntilTime, source, timeInForce, false);
            if (exitOrders != null && exitOrders.Count > 0)
            {
                lock (_lock)
                {
                    // Copies the caller's list, so later changes to that list do not alter which
                    // exits are placed when this order fills.
                    _pendingExits[order] = exitOrders.ToList();
                }
            }
            Place(order);
        }

        /// <summary>
        /// The entry the row and strategy describe, with its exits (stop, trailing stop, target,
        /// time stop) in one OCA group that goes live once the entry fills.
        /// </summary>
        public void SubmitOrders(Account account, Instrument instrument, RowData rowData, TradingStrategy strategy)
        {
            if (!_connected)
            {
                SendMessage("You must be connected before placing an order.");
                return;
            }
            // Without a MinMove prices are rounded to cents: a limit of 20.123 becomes 20.12.
            double minMove = instrument.MinMove ?? 0.01;
            bool buy = IsLong(rowData, strategy);
            decimal shares = GetShares(rowData, strategy, minMove);
            if (shares == 0)
            {
                SendMessage("[SubmitOrders] Order size is zero for " + instrument.Symbol + " so skipping.  RowData was: " + rowData);
                return;
            }
            // An empty TRADE_SOURCE keeps Strategy; otherwise Enum.TryParse sets the source, to
            // the enum's default value when the name does not parse.
            TradeOrderSource source = TradeOrderSource.Strategy;
            string sourceString = rowData.GetAsString("TRADE_SOURCE", "");
            if (sourceString != "")
                Enum.TryParse(sourceString, out source);

            // A non-empty ENTRY_ORDER_TYPE (LMT, STP, STPLMT) wins over the strategy's entry type;
            // any other non-empty value, such as "MKT", gives a market entry.
            TradeType entryType = TradeType.Market;
            decimal? limitPrice = null, stopPrice = null;
            string entryOrderType = rowData.GetAsString("ENTRY_ORDER_TYPE", "");
            if ((entryOrderType == "" && strategy.TradeEntryType == TradeEntryType.Limit) || entryOrderType == "LMT")
            {
                entryType = TradeType.Limit;
                // The limit is null when neither EntryLimitPrice nor an alert price is known, and
                // FillPrice never fills a limit without a price.
                limitPrice = GetLimitPrice(rowData, strategy, minMove);
            }
            else if ((entryOrderType == "" && strategy.TradeEntryType == TradeEntryType.Stop) || entryOrderType == "STP")
            {
                entryType = TradeType.Stop;
                stopPrice = GetEntryStopPrice(rowData, strategy, minMove);
            }
            else if ((entryOrderType == "" && strategy.TradeEntryType == TradeEntryType.StopLimit) || entryOrderType == "STPLMT")
            {
                entryType = TradeType.StopLimit;
                stopPrice = GetEntryStopPrice(rowData, strategy, minMove);
                // Without row prices both come from the alert's price: an alert at 10.00 gives a
                // stop of 10.00 and a limit of 10.00.
                limitPrice = GetLimitPrice(rowData, strategy, minMove);
            }
            DateTime? goodUntil = null;
            // The expiry counts from now: with GoodForSeconds 30 an order submitted at time t
            // expires at the first check after t plus 30 seconds.
            int? goodForSeconds = GetGoodForSeconds(rowData, strategy);
            if (goodForSeconds != null)
                goodUntil = ServerFormats.Now.AddSeconds(goodForSeconds.Value);

            // The entry has no OCA group, so its fill cancels nothing; it uses the strategy's
            // TimeInForce while every exit is GTC.
            TradeOrder entry = NewOrder(account, instrument.Symbol, buy, entryType, shares, limitPrice, stopPrice, strategy, null, null, goodUntil, source, strategy.TimeInForce, true);
            entry.RowData = rowData;

            // One group for all exits of this call, named from the symbol and the current time in
            // seconds.
            OcaGroup ocaGroup = new OcaGroup(instrument.Symbol + "-OCA-" + ServerFormats.ToTimeT(ServerFormats.Now));
            List<TradeOrder> exits = new List<TradeOrder>();
            // Each exit is on the other side of the entry and covers its full size.
            decimal? stopLoss = GetStopPrice(rowData, strategy, minMove);
            if (stopLoss != null)
                exits.Add(NewOrder(account, instrument.Symbol, !buy, TradeType.Stop, shares, null, stopLoss, strategy, ocaGroup, null, null, TradeOrderSource.AutoExitStop, "GTC", false));
            // The trailing stop gets only a distance; FillPrice sets its StopPrice from the first
            // price it sees.
            decimal? trailingAmount = GetTrailingStopPrice(rowData, strategy, minMove);
            if (trailingAmount != null)
            {
                TradeOrder trailing = NewOrder(account, instrument.Symbol, !buy, TradeType.TrailingStop, shares, null, null, strategy, ocaGroup, null, null, TradeOrderSource.AutoExitTrailingStop, "GTC", false);
                trailing.TrailingStopDistance = trailingAmount;
                exits.Add(trailing);
            }
            decimal? target = GetTargetPrice(rowData, strategy, minMove);
            if (target != null)
                exits.Add(NewOrder(account, instrument.Symbol, !buy, TradeType.Limit, shares, target, null, strategy, ocaGroup, null, null, TradeOrderSource.AutoExitTarget, "GTC", false));
            // A time stop is a market order with the stop time as GoodAfterTime, so FillPrice
            // holds it until then; a time already past adds no order. It is tagged AutoExitTarget,
            // like the target.
            DateTime? timeStop = GetTimeStopDate(rowData, strategy);
            if (timeStop != null && timeStop >= ServerFormats.Now)
                exits.Add(NewOrder(account, instrument.Symbol, !buy, TradeType.Market, shares, null, null, strategy, ocaGroup, timeStop, null, TradeOrderSource.AutoExitTarget, "GTC", false));
            // The exits wait here, keyed by the entry, until Fill places them.
            if (exits.Count > 0)
            {
                lock (_lock)
                {
                    _pendingExits[entry] = exits;
                }
            }

            // The exits appear in AllOrders before they are placed.
            strategy.EntryOrders.Add(entry);
            strategy.AllOrders.Add(entry);
            strategy.AllOrders.AddRange(exits);
            // The entry may fill inside Place, in which case its exits are placed before Place
            // returns.
            Place(entry);

            // Counted once the entry is placed, whether or not it fills; the instrument's count of
            // sent orders starts at 1.
            strategy.TradesSoFarToday++;
            if (!strategy.SentOrders.ContainsKey(instrument))
                strategy.SentOrders.Add(instrument, 1);
            else
                strategy.SentOrders[instrument]++;
            // Clears the mark ShouldTakeTrade set, letting the next alert for this instrument
            // through.
            strategy.OrdersBeingSent.Remove(instrument);
        }

        /// <summary>
        /// The caller has already changed the order's fields; this stamps the time, reports the
        /// order and checks it, so a new limit that the current price already reaches fills here.
        /// Closed orders are ignored.
        /// </summary>
        public void ModifyOrder(TradeOrder tradeOrder)
        {
            if (tradeOrder == null || !tradeOrder.IsOpen)
                return;
            tradeOrder.Updated = ServerFormats.Now;
            OrderUpdated?.Invoke(this, tradeOrder);
            CheckOrders();
        }

        /// <summary>
        /// Dropping the pending exits means a cancelled entry never places its exits; cancelling an
        /// exit leaves the rest of its OCA group open.
        /// </summary>
        public void CancelOrder(TradeOrder tradeOrder, TradeOrderSource tradeOrderSource)
        {
            if (tradeOrder == null || !tradeOrder.IsOpen)
                return;
            Cancel(tradeOrder);
            lock (_lock)
            {
                _pendingExits.Remove(tradeOrder);
            }
        }

        /// <summary>
        /// Marks the order cancelled and reports it; pending exits are left to the callers.
        /// </summary>
        private void Cancel(TradeOrder order)
        {
            order.Status = TradeOrderStatus.Cancelled;
            order.CancelTime = ServerFormats.Now;
            order.Updated = ServerFormats.Now;
            OrderUpdated?.Invoke(this, order);
        }

        /// <summary>
        /// Adds a position by hand (the positions grid's "add position" for paper accounts).
        /// </summary>
        public void AddPosition(Account account, string symbol, double avgPrice, DateTime entryTime, short isLong, int shares)
        {
            // Replaces the size and cost rather than adding to them: isLong 0 with 100 shares
            // gives -100. No execution is reported and the account's profit is untouched.
            Position position = GetPosition(account ?? _account, symbol);
            position.Shares = isLong != 0 ? shares : -shares;
            position.AverageCost = (decimal)avgPrice;
            position.Created = entryTime;
            PositionUpdated?.Invoke(this, position);
        }

        /// <summary>
        /// The account matters only when the symbol's position is first created; later calls return
        /// that position whatever account they pass.
        /// </summary>
        private Position GetPosition(Account account, string symbol)
        {
            Position position;
            if (!_positions.TryGetValue(symbol, out position))
            {
                Robot robot = Robot;
                // The Robot's position is used when a Robot exists; otherwise a bare one for this
                // broker.
                position = robot != null ? robot.GetPosition(symbol, this, account, "STK") : new Position { Broker = this, Account = account, Instrument = GetInstrument(symbol) };
                _positions[symbol] = position;
            }
            return position;
        }

        /// <summary>
        /// The price an open order fills at now, or null while it waits. A buy limit fills at or
        /// below its price, a buy stop at or above; sells the other way round. A trailing stop
        /// follows the best price since it was placed by its distance.
        /// </summary>
        public static decimal? FillPrice(TradeOrder order, decimal last, DateTime now)
        {
            // No fill without a positive price, and none before GoodAfterTime, which is how a time
            // stop waits.
            if (last <= 0)
                return null;
            if (order.GoodAfterTime.HasValue && now < order.GoodAfterTime.Value)
                return null;
            switch (order.TradeType)
            {
                case TradeType.Market:
                    // Fills are at the last price, not the order's price: a buy limit at 10.00
                    // with last 9.95 fills at 9.95.
                    return last;
                case TradeType.Limit:
                    if (order.LimitPrice == null) return null;
                    if (order.Buy ? last <= order.LimitPrice.Value : last >= order.LimitPrice.Value) return last;
                    return null;
                case TradeType.Stop:
                    if (order.StopPrice == null) return null;
                    if (order.Buy ? last >= order.StopPrice.Value : last <= order.StopPrice.Value) return last;
                    return null;
                case TradeType.StopLimit:
                    if (order.StopPrice == null || order.LimitPrice == null) return null;
                    // The same price must pass the stop and lie within the limit; the trigger is
                    // not remembered, so a price that jumps past the limit waits for a later one.
                    bool triggered = order.Buy ? last >= order.StopPrice.Value : last <= order.StopPrice.Value;
                    if (!triggered) return null;
                    if (order.Buy ? last <= order.LimitPrice.Value : last >= order.LimitPrice.Value) return last;
                    return null;
                case TradeType.TrailingStop:
                    if (order.TrailingStopDistance == null) return null;
                    // StopPrice holds the trailing state: the best price is recovered from it by
                    // the distance, or is the last price on the first check. A sell trailing 0.50
                    // first seen at 20.00 gets a stop of 19.50; last 21.00 moves it to 20.50; last
                    // 20.40 then fills at 20.40.
                    decimal best = order.StopPrice.HasValue ? (order.Buy ? order.StopPrice.Value - order.TrailingStopDistance.Value : order.StopPrice.Value + order.TrailingStopDistance.Value) : last;
                    best = order.Buy ? Math.Min(best, last) : Math.Max(best, last);
                    // Written even when the order does not fill, so every check can move the stop.
                    order.StopPrice = order.Buy ? best + order.TrailingStopDistance.Value : best - order.TrailingStopDistance.Value;
                    if (order.Buy ? last >= order.StopPrice.Value : last <= order.StopPrice.Value) return last;
                    return null;
            }
            // Any other trade type never fills.
            return null;
        }

        /// <summary>
        /// Expires, fills and cancels what the current prices decide.
        /// </summary>
        private void CheckOrders()
        {
            if (!_connected)
                return;
            List<TradeOrder> open;
            lock (_lock)
            {
                // Working on a copy lets fills add exit orders to _orders during the loop.
                open = _orders.Where(o => o.IsOpen).ToList();
            }
            DateTime now = ServerFormats.Now;
            foreach (TradeOrder order in open)
            {
                // An earlier fill in this loop may have cancelled this order through its OCA
                // group.
                if (!order.IsOpen)
                    continue;
                // Expiry is checked before the price, so an order past GoodUntilTime never fills,
                // even at a reachable price.
                if (order.GoodUntilTime.HasValue && now > order.GoodUntilTime.Value)
                {
                    order.Status = TradeOrderStatus.Expired;
                    order.Updated = now;
                    OrderUpdated?.Invoke(this, order);
                    continue;
                }
                // The price is looked up per order, so one quote from InstrumentUpdate serves
                // every order in that symbol.
                decimal? price = FillPrice(order, GetInstrument(order.Symbol).Last, now);
                if (price.HasValue)
                    Fill(order, price.Value);
            }
        }

        /// <summary>
        /// The whole size fills at once, at one price.
        /// </summary>
        private void Fill(TradeOrder order, decimal price)
        {
            order.Status = TradeOrderStatus.Filled;
            order.FilledShares = order.Shares;
            order.FilledPrice = price;
            order.Updated = ServerFormats.Now;

            Position position = GetPosition(order.Account, order.Symbol);
            decimal signed = order.Buy ? order.Shares : -order.Shares;
            decimal realized = 0;
            // Profit is realized only on the part that reduces the position: long 100 at 10.00 and
            // a sell of 150 at 11.00 close 100 and realize 100.00, leaving short 50 at a cost of
            // 11.00.
            if (position.Shares != 0 && Math.Sign(position.Shares) != Math.Sign(signed))
            {
                decimal closing = Math.Min(Math.Abs(position.Shares), Math.Abs(signed));
                realized = (price - position.AverageCost) * closing * Math.Sign(position.Shares);
            }
            decimal newShares = position.Shares + signed;
            // Going flat resets the cost to 0, opening or flipping takes the fill price, adding
            // averages by size (100 at 10 plus 100 at 12 gives 11), and reducing keeps the cost.
            if (newShares == 0)
                position.AverageCost = 0;
            else if (position.Shares == 0 || Math.Sign(newShares) != Math.Sign(position.Shares))
                position.AverageCost = price;
            else if (Math.Sign(signed) == Math.Sign(position.Shares))
                position.AverageCost = (position.AverageCost * position.Shares + price * signed) / newShares;
            // Created is set only when the position was flat before this fill.
            if (position.Shares == 0)
                position.Created = ServerFormats.Now;
            position.Shares = newShares;
            position.RealizedProfit += realized;
            if (order.Buy)
                position.SharesBought += order.Shares;
            else
                position.SharesSold += order.Shares;
            if (order.TradingStrategy != null)
                position.Strategy = order.TradingStrategy;

            TradeExecution execution = new TradeExecution
            {
                Broker = this,
                Account = order.Account,
                Symbol = order.Symbol,
                Instrument = order.Instrument,
                ExecId = INTERNAL_CODE + "-E" + (_nextExecId++),
                OrderId = order.OrderId,
                IsBuy = order.Buy,
                Shares = order.Shares,
                Price = (double)price,
                RealizedPnl = (double)realized,
                FillTime = ServerFormats.Now,
                Strategy = order.TradingStrategy
            };
            // Reported in the order order, execution, position, then account.
            OrderUpdated?.Invoke(this, order);
            ExecutionReported?.Invoke(this, execution, order);
            PositionUpdated?.Invoke(this, position);

            // Realized profit adds up over all fills in the paper account, and the value is the
            // start plus that sum: 100000 plus 250 gives 100250. Unrealized profit is not counted.
            _account.RealizedProfit = (_account.RealizedProfit ?? 0) + realized;
            _account.AccountValue = STARTING_VALUE + _account.RealizedProfit;
            AccountUpdated?.Invoke(this, order.Account, AccountUpdateType.RealizedPNL, _account.RealizedProfit);
            AccountUpdated?.Invoke(this, order.Account, AccountUpdateType.AccountValue, _account.AccountValue);

            // The rest of the OCA group is cancelled, and exits that waited for this entry go live.
            if (order.OcaGroup != null)
            {
                List<TradeOrder> others;
                lock (_lock)
                {
                    // Orders of the group still waiting for their own entry are dropped too, so
                    // they are never placed.
                    others = _orders.Where(o => o != order && o.OcaGroup == order.OcaGroup && o.IsOpen).ToList();
                    foreach (List<TradeOrder> waiting in _pendingExits.Values)
                        waiting.RemoveAll(o => o.OcaGroup == order.OcaGroup);
                }
                foreach (TradeOrder other in others)
                    Cancel(other);
            }
            // Exits go live only after the entry filled; each Place runs a check, so an exit whose
            // price is already reached fills at once.
            List<TradeOrder> exits = null;
            lock (_lock)
            {
                // Taken out of the map before they are placed.
                if (_pendingExits.TryGetValue(order, out exits))
                    _pendingExits.Remove(order);
            }
            if (exits != null)
            {
                foreach (TradeOrder exit in exits)
                    Place(exit);
            }
        }
    }
}
