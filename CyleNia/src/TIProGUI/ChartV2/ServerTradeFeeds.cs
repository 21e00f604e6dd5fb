using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using System.Xml;
using CyleNia;
using CyleNia.MiscSupport;
using CyleNia.ServerConnection;
using CyleNia.ZenbeLio;
using CyleNia.ZenbeLio.Interfaces;
using CyleNia.XML;
using CyleNia.TIProGUI;

namespace CyleNia.TIProGUI.ChartV2
{
    /// <summary>
    /// Reads the executed fills, positions, working orders and money-machine plans that GuiEnvironment holds and hands the
    /// chart snapshots of them; also sends the chart's own order actions back through GuiEnvironment.
    /// </summary>
    internal static class ServerTradeFeeds
    {
        private const int FillPollMilliseconds = 500;
        private const int AiRefreshSeconds = 60;
        private const int TradingPollMilliseconds = 500;

        /// <summary>
        /// Watches <paramref name="symbol"/>'s fills. The handler gets this symbol's fills once now and then every time the
        /// executions list changes; it runs on the form's own thread and the returned token stops it. Polled because
        /// GuiEnvironment raises no event for the current lists.
        /// </summary>
        public static IDisposable WatchFills(string symbol, Action<IList<ChartFill>> onFills)
        {
            // int.MinValue differs from any version likely to be seen, so the first check always
            // reads and delivers the fills.
            int seen = int.MinValue;
            System.Windows.Forms.Timer timer = new System.Windows.Forms.Timer { Interval = FillPollMilliseconds };
            Action check = () =>
            {
                // The handler is handed every fill of the symbol, not only the new ones.
                int version = GuiEnvironment.CurrentExecutionsVersion;
                // An unchanged version means the executions list has not changed since the last
                // delivery, so nothing is read.
                if (version == seen)
                    return;

                seen = version;
                onFills(ReadFills(symbol));
            };

            timer.Tick += delegate { check(); };
            timer.Start();
            // The first check runs at once, so the handler gets the current fills before the first
            // tick.
            check();

            // Release runs its action at most once, so disposing the token twice stops and
            // disposes the timer only once.
            return new Release(delegate
            {
                timer.Stop();
                timer.Dispose();
            });
        }

        /// <summary>
        /// One read of CurrentExecutions for the symbol; rows without a fill time or side are skipped.
        /// </summary>
        private static List<ChartFill> ReadFills(string symbol)
        {
            List<ChartFill> fills = new List<ChartFill>();
            // ToList copies the list before the loop, so a change made while reading does not
            // break the enumeration; a null list reads as empty.
            foreach (RowData row in (GuiEnvironment.CurrentExecutions ?? new List<RowData>()).ToList())
            {
                DateTime? fillTime = row.GetAsDateTime("FillTime");
                bool? isBuy = row.GetAsBool("IsBuy");
                if (fillTime == null || isBuy == null)
                    continue;

                // Matching ignores case, so "aapl" and "AAPL" give the same fills.
                string rowSymbol = CommonAlertFields.GetSymbol(row, "");
                if (!string.Equals(rowSymbol, symbol, StringComparison.OrdinalIgnoreCase))
                    continue;

                fills.Add(new ChartFill
                {
                    Symbol = symbol,
                    IsBuy = isBuy.Value,
                    Price = row.GetAsDouble("Price", 0.0),
                    Shares = row.GetAsDouble("Shares", 0.0),
                    TimeT = ServerFormats.ToTimeT(fillTime),
                    MoneyMachine = string.Equals(row.GetAsString("EntryMethod", ""), "Money Machine", StringComparison.OrdinalIgnoreCase),
                    Account = row.GetAsString("AccountName", row.GetAsString("Account", ""))
                });
            }

            return fills;
        }

        public static IDisposable WatchTrading(string symbol, Action<ChartTradingState> onState)
        {
            // Null never equals a real signature, so the first read is always delivered.
            string seenSignature = null;
            System.Windows.Forms.Timer timer = new System.Windows.Forms.Timer { Interval = TradingPollMilliseconds };
            Action check = () =>
            {
                // The positions, orders, soft stops and targets of the selected symbol, reported only when changed.
                ChartTradingState state;
                try
                {
                    state = ReadTrading(symbol);
                }
                catch (InvalidOperationException)
                {
                    // A list was changed mid-read; try again next tick.
                    return;
                }

                // The signature stands for the whole state; two states with the same signature are
                // treated as unchanged and not delivered again.
                string signature = state.Signature();
                if (signature == seenSignature)
                    return;

                seenSignature = signature;
                onState(state);
            };

            timer.Tick += delegate { check(); };
            timer.Start();
            check();

            return new Release(delegate
            {
                timer.Stop();
                timer.Dispose();
            });
        }

        private static ChartTradingState ReadTrading(string symbol)
        {
            ChartTradingState state = new ChartTradingState();

            // Each list is copied before it is read; a null list reads as empty.
            foreach (RowData position in (GuiEnvironment.CurrentPositions ?? new List<RowData>()).ToList())
            {
                if (!string.Equals(CommonAlertFields.GetSymbol(position, ""), symbol, StringComparison.OrdinalIgnoreCase))
                    continue;

                // Passing null as the default keeps a missing profit as null, so it is not shown
                // as 0.
                double? unrealized = position.GetAsDouble("UnrealizedProfit", null);

                state.Positions.Add(new ChartPositionRow
                {
                    Account = position.GetAsString("Account", ""),
                    Shares = position.GetAsDouble("Shares", 0.0),
                    AverageCost = position.GetAsDouble("AverageCost", 0.0),
                    UnrealizedProfit = unrealized,
                    TodayProfit = position.GetAsDouble("TodayProfit", 0.0),
                    Strategy = position.GetAsString("StrategyName", ""),
                    EntryMethod = position.GetAsString("EntryMethod", ""),
                    TrailActive = position.GetAsBool("TrailActive"),
                    TrailArmed = position.GetAsBool("TrailArmed"),
                    TrailDistance = position.GetAsDouble("TrailDistance", 0.0),
                    TrailText = position.GetAsString("TrailText", ""),
                    TrailStopOrderId = position.GetAsString("TrailStopOrderId", "")
                });
            }

            foreach (RowData order in (GuiEnvironment.CurrentOrders ?? new List<RowData>()).ToList())
            {
                if (!string.Equals(CommonAlertFields.GetSymbol(order, ""), symbol, StringComparison.OrdinalIgnoreCase))
                    continue;

                // The local id first, the broker's order id when there is none.
                string id = order.GetAsString("LocalOrderId", "");
                // An empty local id falls back to the broker id; a row with neither ends up with
                // id "".
                if (id.Length == 0)
                    id = order.GetAsString("OrderId", "");

                state.Orders.Add(new ChartOrderRow
                {
                    Id = id,
                    Account = order.GetAsString("Account", ""),
                    IsBuy = order.GetAsBool("Buy") ?? false,
                    Shares = order.GetAsDouble("Shares", 0.0),
                    TradeType = order.GetAsString("TradeType", ""),
                    LimitPrice = order.GetAsDouble("LimitPrice", 0.0),
                    StopPrice = order.GetAsDouble("StopPrice", 0.0),
                    TrailingStopDistance = order.GetAsDouble("TrailingStopDistance", 0.0),
                    Status = order.GetAsString("Status", ""),
                    IsEntryOrder = order.GetAsBool("IsEntryOrder"),
                    Strategy = order.GetAsString("StrategyName", order.GetAsString("TradingStrategy", "")),
                    EntryMethod = order.GetAsString("EntryMethod", ""),
                    OcaGroup = order.GetAsString("OcaGroup", "")
                });
            }

            // Soft stops, the money machine's own exit plan: stop and min/max per account.
            foreach (MoneyMachineChartPositionData data in (GuiEnvironment.MoneyMachineChartPositionDataList ?? new BindingListWithRemoving<MoneyMachineChartPositionData>()).ToList())
            {
                // Null entries and rows of other symbols are skipped.
                if (data == null || !string.Equals(data.Symbol, symbol, StringComparison.OrdinalIgnoreCase))
                    continue;
                // Only a stop above zero is shown; a missing or non-positive stop means no soft
                // stop for that row.
                if (data.StopPrice == null || data.StopPrice.Value <= 0.0) continue;
                state.SoftStops.Add(new ChartSoftStopRow
                {
                    Account = data.AccountName ?? "",
                    Price = data.StopPrice.Value,
                    Type = data.StopType == null ? "" : data.StopType.Value.ToString(),
                    MinMax = data.MinMaxStopPrice != null && data.MinMaxStopPrice.Value > 0 ? data.MinMaxStopPrice.Value : 0.0,
                    Trailing = data.StopType == MoneyMachineChartPositionStopType.Trailing,
                    CanMoveLower = CanMoveStopLower(data.StopType)
                });
            }

            ReadMmTargets(symbol, state);

            return state;
        }

        /// <summary>
        /// Whether the browser chart settings let a stop of this type be moved lower (TradeWave and trailing stops only).
        /// </summary>
        private static bool CanMoveStopLower(MoneyMachineChartPositionStopType? type)
        {
            // No chart settings means no stop may be moved lower.
            BrowserChartGlobalSetting browser = ChartGlobalSettings.Charts == null ? null : ChartGlobalSettings.Charts.BrowserCharts;
            if (browser == null)
                return false;
            if (type == MoneyMachineChartPositionStopType.TradeWave)
                return browser.MONEY_MACHINE_TRADEWAVE_STOP_LOSS_CAN_MOVE_LOWER;
            if (type == MoneyMachineChartPositionStopType.Trailing)
                return browser.MONEY_MACHINE_TRAILINGSTOP_STOP_LOSS_CAN_MOVE_LOWER;
            return false;
        }

        // Looked up by name and resolved once: GuiEnvironment.MoneyMachineChartTargets may be missing, and its items' type is
        // not referenced here.
        private static FieldInfo _mmTargetsField;
        /// <summary>
        /// The flag records that the lookup was made, so a field that is missing is not looked up
        /// again on every tick.
        /// </summary>
        private static bool _mmTargetsLooked;
        private static PropertyInfo _mmSymbol, _mmAccount, _mmPrice, _mmShares, _mmTaken, _mmIndex, _mmSource, _mmOff;
        private static Type _mmItemType;

        /// <summary>
        /// The money machine's target plan for the symbol, read from GuiEnvironment.MoneyMachineChartTargets when it exists.
        /// </summary>
        private static void ReadMmTargets(string symbol, ChartTradingState state)
        {
            if (!_mmTargetsLooked)
            {
                // A missing field leaves _mmTargetsField null, and from then on no targets are
                // read.
                _mmTargetsField = typeof(GuiEnvironment).GetField("MoneyMachineChartTargets", BindingFlags.Static | BindingFlags.Public);
                _mmTargetsLooked = true;
            }

            IEnumerable targets = _mmTargetsField == null ? null : _mmTargetsField.GetValue(null) as IEnumerable;
            if (targets == null)
                return;

            // Copied first, so the targets are read from a snapshot.
            List<object> items = new List<object>();
            // The enumeration is done in one pass, so a change to the targets list later in the
            // read does not reach the loop below.
            foreach (object item in targets)
                if (item != null)
                    items.Add(item);

            foreach (object item in items)
            {
                Type type = item.GetType();
                // The property lookups are cached per item type and only redone when the type
                // changes.
                if (_mmItemType != type)
                {
                    _mmSymbol = type.GetProperty("Symbol");
                    _mmAccount = type.GetProperty("AccountName");
                    _mmPrice = type.GetProperty("Price");
                    _mmShares = type.GetProperty("Shares");
                    _mmTaken = type.GetProperty("Taken");
                    _mmIndex = type.GetProperty("Index");
                    _mmSource = type.GetProperty("Source");
                    _mmOff = type.GetProperty("Off");
                    _mmItemType = type;
                }
                // Without Symbol, Price or Shares no row can be built, so the read stops for all
                // the remaining items.
                if (_mmSymbol == null || _mmPrice == null || _mmShares == null)
                    return;

                if (!string.Equals(_mmSymbol.GetValue(item, null) as string ?? "", symbol, StringComparison.OrdinalIgnoreCase))
                    continue;

                double price = Convert.ToDouble(_mmPrice.GetValue(item, null), CultureInfo.InvariantCulture);
                double shares = Convert.ToDouble(_mmShares.GetValue(item, null), CultureInfo.InvariantCulture);
                object taken = _mmTaken == null ? null : _mmTaken.GetValue(item, null);
                object index = _mmIndex == null ? null : _mmIndex.GetValue(item, null);
                object source = _mmSource == null ? null : _mmSource.GetValue(item, null);
                object off = _mmOff == null ? null : _mmOff.GetValue(item, null);
                state.MmTargets.Add(new ChartMmTargetRow
                {
                    Account = _mmAccount == null ? "" : _mmAccount.GetValue(item, null) as string ?? "",
                    Price = price,
                    Shares = shares,
                    Taken = taken is bool && (bool)taken,
                    Index = index is int ? (int)index : 0,
                    Source = source == null ? "" : source.ToString(),
                    Off = off is bool && (bool)off
                });
            }
        }

        /// <summary>
        /// GuiEnvironment.ChartHiddenAccounts, looked up by name.
        /// </summary>
        private static FieldInfo _hiddenAccountsField;
        private static bool _hiddenAccountsLooked;

        /// <summary>GuiEnvironment.ChartHiddenAccounts, or an empty list when it is missing.</summary>
        internal static IList<string> HiddenAccountNames()
        {
            if (!_hiddenAccountsLooked)
            {
                // Looked up once, as for the targets; a missing field gives an empty list on every
                // call.
                _hiddenAccountsField = typeof(GuiEnvironment).GetField("ChartHiddenAccounts", BindingFlags.Static | BindingFlags.Public);
                _hiddenAccountsLooked = true;
            }
            IEnumerable names = _hiddenAccountsField == null ? null : _hiddenAccountsField.GetValue(null) as IEnumerable;
            List<string> list = new List<string>();
            if (names != null)
                foreach (object name in names)
                {
                    string text = name as string;
                    // Non-string entries and empty names are dropped.
                    if (!string.IsNullOrEmpty(text)) list.Add(text);
                }
            return list;
        }

        /// <summary>
        /// GuiEnvironment.AccountNameOverrides, looked up by name.
        /// </summary>
        private static FieldInfo _nameOverridesField;
        private static bool _nameOverridesLooked;

        /// <summary>GuiEnvironment.AccountNameOverrides, or null when it is missing.</summary>
        internal static IDictionary<string, string> AccountNameOverrides()
        {
            if (!_nameOverridesLooked)
            {
                _nameOverridesField = typeof(GuiEnvironment).GetField("AccountNameOverrides", BindingFlags.Static | BindingFlags.Public);
                _nameOverridesLooked = true;
            }
            // Null stands for no overrides; callers have to check for it.
            return _nameOverridesField == null ? null : _nameOverridesField.GetValue(null) as IDictionary<string, string>;
        }

        /// <summary>
        /// Sends the exit-order plan: one GuiEnvironment.ChartManualTradeInitiated call per leg, with the money machine's order
        /// source (the reversal source for a target leg) and conservative orders turned off, so the prices stay as drawn.
        /// </summary>
        public static bool PlaceExitOrders(ChartExitOrders orders)
        {
            Action<string, bool, double, double, string, string, string, double, string, string, TradeOrderSource?, bool?, Action> send =
                GuiEnvironment.ChartManualTradeInitiated;
            // Nothing is sent without a handler, symbol, account, positive shares and at least one
            // of a target or a stop; false tells the caller nothing was placed.
            if (send == null || orders == null || string.IsNullOrEmpty(orders.Symbol) || string.IsNullOrEmpty(orders.AccountName)
                || orders.Shares <= 0 || (orders.Target == null && orders.Stop == null))
                return false;
            // The current UTC seconds are handed to Legs; the legs are sent in the order Legs
            // returns them.
            foreach (ChartExitLeg leg in orders.Legs(DateTimeOffset.UtcNow.ToUnixTimeSeconds()))
                send(orders.Symbol, orders.ExitIsBuy, leg.Price, orders.Shares, leg.OrderType, orders.AccountName, "shares",
                    orders.Last, leg.Tif, leg.OcaGroup, leg.IsTarget ? TradeOrderSource.MoneyMachineReversal : TradeOrderSource.MoneyMachine,
                    false, null);
            return true;
        }

        /// <summary>
        /// Cancels a working order: the row with this local or broker id is handed to GuiEnvironment.OrderChartMoved with NaN
        /// as both the new and the last price.
        /// </summary>
        public static bool CancelOrder(string orderId)
        {
            if (string.IsNullOrEmpty(orderId))
                return false;

            Action<RowData, double, double> moved = GuiEnvironment.OrderChartMoved;
            if (moved == null)
                return false;

            List<RowData> orders = (GuiEnvironment.CurrentOrders ?? new List<RowData>()).ToList();
            RowData row = orders.FirstOrDefault(delegate(RowData r)
            {
                // Either id matches; the first row that matches is taken.
                return r.GetAsString("LocalOrderId", "") == orderId
                    || r.GetAsString("OrderId", "") == orderId;
            });

            if (row == null)
                return false;

            // A new price of NaN is what tells OrderChartMoved to cancel the order rather than
            // move it.
            moved(row, double.NaN, double.NaN);
            return true;
        }

        /// <summary>
        /// Moves a working limit order by its id: the row is looked up by local id, then by broker id, in
        /// GuiEnvironment.CurrentOrders and handed to GuiEnvironment.OrderChartMoved with the new price and the chart's last price.
        /// </summary>
        public static bool MoveOrder(string orderId, double price, double last)
        {
            // A price that is NaN, infinite, zero or negative is refused before any lookup.
            if (string.IsNullOrEmpty(orderId) || double.IsNaN(price) || double.IsInfinity(price) || price <= 0)
                return false;

            Action<RowData, double, double> moved = GuiEnvironment.OrderChartMoved;
            if (moved == null)
                return false;

            List<RowData> orders = (GuiEnvironment.CurrentOrders ?? new List<RowData>()).ToList();
            // The local id is tried first across all rows, so a match on a local id wins over a
            // match on another row's broker id.
            RowData row = orders.FirstOrDefault(delegate(RowData r)
            {
                return r.GetAsString("LocalOrderId", "") == orderId;
            }) ?? orders.FirstOrDefault(delegate(RowData r)
            {
                return r.GetAsString("OrderId", "") == orderId;
            });

            // Only limit orders are moved.
            if (row == null || !string.Equals(row.GetAsString("TradeType", "").Trim(), "Limit", StringComparison.OrdinalIgnoreCase))
                return false;

            // A last price that is not finite goes through as 0.0.
            moved(row, price, double.IsNaN(last) || double.IsInfinity(last) ? 0.0 : last);
            return true;
        }

        /// <summary>
        /// Moves the named soft-stop type for account by editing its row in GuiEnvironment.MoneyMachineChartPositionDataList
        /// (source Chart); no order is sent. Only the Stop and Trailing types can be moved.
        /// </summary>
        public static bool MoveSoftStop(string symbol, string account, string stopType, double price)
        {
            if (string.IsNullOrEmpty(symbol) || string.IsNullOrEmpty(account) || double.IsNaN(price) || double.IsInfinity(price) || price <= 0)
                return false;

            MoneyMachineChartPositionStopType type;
            // The type name is parsed ignoring case; types other than Stop and Trailing are
            // refused.
            if (!Enum.TryParse(stopType, true, out type) || (type != MoneyMachineChartPositionStopType.Stop && type != MoneyMachineChartPositionStopType.Trailing))
                return false;

            BindingListWithRemoving<MoneyMachineChartPositionData> data = GuiEnvironment.MoneyMachineChartPositionDataList;
            if (data == null)
                return false;

            // The first row matching the symbol, account and stop type is the one changed.
            int index = data.ToList().FindIndex(delegate(MoneyMachineChartPositionData x)
            {
                return x != null && string.Equals(x.Symbol, symbol, StringComparison.OrdinalIgnoreCase)
                    && string.Equals(x.AccountName, account, StringComparison.OrdinalIgnoreCase)
                    && x.StopType == type;
            });
            if (index < 0)
                return false;

            MoneyMachineChartPositionData updated = data[index];
            // Source is set to Chart so the edit is marked as coming from the chart.
            updated.Source = MoneyMachineChartPositionSource.Chart;
            updated.StopPrice = price;
            data[index] = updated; // assigning back raises the list's change notification
            return true;
        }

        /// <summary>
        /// Asks the server's ai_feed_command for the symbol's trade history, now and every minute. Returns a token to stop
        /// asking; answers are delivered on the owner's thread.
        /// </summary>
        public static IDisposable WatchAiTrades(IConnectionMaster connection, Control owner, string symbol, Action<IList<AiTrade>> onTrades)
        {
            return new AiWatcher(connection, owner, symbol, onTrades);
        }

        /// <summary>One ask at a time; an earlier ask is cancelled before the next is sent. Only an "ai_history" reply is
        /// read.</summary>
        private sealed class AiWatcher : IDisposable
        {
            private readonly IConnectionMaster _connection;
            private readonly Control _owner;
            private readonly string _symbol;
            private readonly Action<IList<AiTrade>> _deliver;
            private readonly System.Windows.Forms.Timer _timer = new System.Windows.Forms.Timer { Interval = AiRefreshSeconds * 1000 };
            private TalkWithServer.CancelToken _token;
            private bool _disposed;

            public AiWatcher(IConnectionMaster connection, Control owner, string symbol, Action<IList<AiTrade>> deliver)
            {
                _connection = connection;
                _owner = owner;
                _symbol = symbol;
                _deliver = deliver;
                _timer.Tick += delegate { Ask(); };
                _timer.Start();
                Ask();
            }

            private void Ask()
            {
                if (_disposed)
                    return;
                // Cancelling the earlier ask first means only the latest ask can still be
                // answered.
                Cancel();
                _token = new TalkWithServer.CancelToken();
                _connection.SendManager.SendMessage(TalkWithServer.CreateMessage("command", "ai_feed_command", "subcommand", "ai_trade_history", "symbol", _symbol),
                    OnAnswer, false, null, _token);
            }

            private void OnAnswer(byte[] body, object clientId)
            {
                // A reply arriving after Dispose, or with no body, is dropped.
                if (_disposed || body == null)
                    return;
                XmlNode reply = XmlHelper.Node(XmlHelper.Get(body), 0);
                if (XmlHelper.Property(reply, "type", "") != "ai_history")
                    return;
                // count 0 means no trades for the symbol
                List<AiTrade> trades = XmlHelper.Property(reply, "count", 0) > 0 ? ChartCsv.ParseAiTrades(XmlHelper.Text(reply, "")) : new List<AiTrade>();
                foreach (AiTrade trade in trades)
                    if (trade.Symbol.Length == 0)
                        trade.Symbol = _symbol;
                try
                {
                    // BeginInvoke moves delivery onto the owner's thread; _disposed is checked
                    // again there because Dispose may run before the queued call.
                    _owner.BeginInvoke(new Action(delegate
                    {
                        if (!_disposed)
                            _deliver(trades);
                    }));
                }
                catch (InvalidOperationException)
                {
                }
            }

            private void Cancel()
            {
                if (_token != null)
                    _connection.SendManager.CancelMessage(_token);
                _token = null;
            }

            public void Dispose()
            {
                if (_disposed)
                    return;
                // The flag is set before the timer is stopped, so an Ask or answer that is already
                // queued sees it and does nothing.
                _disposed = true;
                _timer.Stop();
                _timer.Dispose();
                Cancel();
            }
        }

        private sealed class Release : IDisposable
        {
            private Action _release;

            public Release(Action release)
            {
                _release = release;
            }

            public void Dispose()
            {
                Action release = _release;
                _release = null;
                if (release != null)
                    release();
            }
        }
    }
}
