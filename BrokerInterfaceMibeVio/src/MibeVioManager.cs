/*
 * Connects the trading host to a broker API and translates between the host's orders, accounts and
 * positions and the broker's wire strings. Connect builds a MibeVioApi, attaches callbacks and
 * calls LoadPortfolio, which creates the shared _orders, _ocaGroups and _executions collections,
 * reloads _cachedPositions and raises account, execution and position events in a fixed sequence.
 * Outgoing requests go through SubmitOrder, SubmitOrders, ModifyOrder and CancelOrder, which turn
 * host values into broker strings with the small converters at the end of the class. Broker events
 * come back through onOrderAction, onAccountUpdate and onQuote, which update that same state and
 * raise the matching host events. BrokerLoaded sets the user name and version that Connect hands
 * to the API, and _api exists only between Connect and Disconnect.
 */
using BrokerInterfaceMibeVio.Api;
using BrokerInterfaceMibeVio.Api.Models;
using BrokerInterfaceMibeVio.Properties;
using BrokerInterfaceMibeVio.UI;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Net;
using System.Reflection;
using System.Windows.Forms;
using EvvoTia;
using DalneVia.Clients;
using DalneVia.Clients.MarketData;
using CyleNia.MiscSupport;
using CyleNia.TIProGUI;
using CyleNia.XML;
using Settings = BrokerInterfaceMibeVio.Properties.Settings;

namespace BrokerInterfaceMibeVio
{
    /// <summary>
    /// Registers as a broker through BrokerManager and the IBroker and IBrokerInit interfaces;
    /// GetBrokerExtensions creates the instance, and the public members below are the calls it
    /// answers.
    /// </summary>
    public class MibeVioManager : BrokerManager, IBroker, IBrokerInit
    {
        private object _orderActionLocker = new object();
        /// <summary>
        /// Null until Connect builds it and set back to null at the end of a Disconnect that
        /// completes; members that use it either check IsConnected first or count on being called
        /// while connected.
        /// </summary>
        private MibeVioApi _api = null;
        /// <summary>
        /// Backing value for IsConnected; it becomes true only after _api.Connect succeeds and
        /// false again in Disconnect or when LoadPortfolio fails.
        /// </summary>
        private bool _connected = false;
        /// <summary>
        /// Every order this manager tracks, both the ones it placed and the ones rebuilt from
        /// broker data; LoadPortfolio creates it, so it is null before the first successful
        /// connection.
        /// </summary>
        private List<TradeOrder> _orders;
        /// <summary>
        /// Executions reported through the EXECUTED branch of onOrderAction are appended here;
        /// Disconnect clears it.
        /// </summary>
        private List<TradeExecution> _executions;
        /// <summary>
        /// Maps a one-cancels-all group name to the one OcaGroup object for that name, so every
        /// order asking for the same name shares a single instance.
        /// </summary>
        private Dictionary<string, OcaGroup> _ocaGroups;
        private string _userName;
        private string _version;
        /// <summary>
        /// Positions flattened today, kept so their realized profit can still be shown after a
        /// reconnect on the same day; the list is mirrored as JSON in Settings.Default.positions.
        /// </summary>
        private List<CachedPosition> _cachedPositions;
        /// <summary>
        /// Code returned by InternalCode to identify this broker to the host.
        /// </summary>
        private static readonly string INTERNAL_CODE = "ETR";
        /// <summary>
        /// One log4net logger named after this class, shared by all instances.
        /// </summary>
        private static readonly log4net.ILog log = log4net.LogManager.GetLogger
            (System.Reflection.MethodBase.GetCurrentMethod().DeclaringType);

        /// <summary>
        /// These events are how this class reports to the host; nothing in this class subscribes to
        /// them itself.
        /// </summary>
        public event ConnectedEventHandler Connected;
        public event DisconnectedEventHandler Disconnected;
        public event MessageSentHandler MessageSent;
        public event OrderSentHandler OrderCreated;
        public event OrderUpdatedHandler OrderUpdated;
        public event ExecutionReportedHandler ExecutionReported;
        public event AccountReceivedHandler AccountReceived;
        public event AccountsCompleteHandler AccountsComplete;
        /// <summary>
        /// An event with empty add and remove accessors throws every subscription away, so handlers
        /// attached to AccountDownload, CommissionReported, OcaGroupReceived, DebugStatusChanged
        /// and AllocationProfilesReceived are never called.
        /// </summary>
        public event AccountDownloadHandler AccountDownload {add {}remove{}}
        public event PositionUpdatedHandler PositionUpdated;
        public event PositionsEndHandler PositionsEnd;
        public event ExecutionsEndHandler ExecutionsEnd;
        public event CommissionReportedHandler CommissionReported { add { } remove { } }
        public event AccountUpdatedHandler AccountUpdated;
        public event OcaGroupReceivedHandler OcaGroupReceived { add { } remove { } }
        public event DebugStatusChangedHandler DebugStatusChanged { add { } remove { } }
        public event AllocationProfilesReceivedHandler AllocationProfilesReceived { add { } remove { } }
        public event PriceTickHandler PriceTick;

        /// <summary>
        /// Gets the instance of the MibeVio Api.
        /// </summary>
        public MibeVioApi Api { get { return _api; } }

        /// <summary>
        /// Gets the user name of the logged in user.
        /// </summary>
        public string UserName { get { return _userName; } }

        /// <summary>
        /// Gets the version of the manager.
        /// </summary>
        public string Version { get { return _version; } }

        /// <summary>
        /// Clears the saved account credentials.
        /// </summary>
        public void UnregisterUser()
        {
            // Blanking the stored token, secret and linked accounts and then saving makes the
            // removal last across restarts; the cached positions setting is not touched.
            Settings.Default.accessToken = string.Empty;
            Settings.Default.accessTokenSecret = string.Empty;
            Settings.Default.linkedAccounts = string.Empty;
            Settings.Default.Save();
        }
        /// <summary>
        /// ImageSettings and ImageReporting both return the same settings resource.
        /// </summary>
        public Image ImageSettings()
        {
            return Resources.settings;
        }

        public Image ImageReporting()
        {
            return Resources.settings;
        }

        /// <summary>
        /// Image, ImageOff and ImageOn give the broker icon and the disconnected and connected
        /// state icons.
        /// </summary>
        public Image Image()
        {
            return Resources.mibevio;
        }

        public Image ImageOff()
        {
            return Resources.disconnected;
        }

        public Image ImageOn()
        {
            return Resources.connected;
        }

        /// <summary>
        /// Only settings are offered; HasReporting and HasPaperTrading return false and
        /// ShowReporting does nothing.
        /// </summary>
        public bool HasSettings()
        {
            return true;
        }

        public bool HasReporting()
        {
            return false;
        }

        public bool HasPaperTrading()
        {
            return false;
        }

        public void ShowReporting()
        {
        }

        /// <summary>
        /// Host-facing entry to the settings window; passing true makes the dialog's disconnect and
        /// reconnect flags take effect, and any exception thrown while posting the dialog is
        /// dropped here.
        /// </summary>
        public void ShowSettings()
        {
            try
            {
                showSettings(true);
            }
            catch (Exception ex)
            {
            }
        }

        /// <summary>
        /// manageChanges is true when the host asks for settings and false when the API asks
        /// through onSettings; the two cases react differently once the window closes.
        /// </summary>
        private void showSettings(bool manageChanges)
        {
            // The dialog is posted with BeginInvoke to the thread that owns the robot form,
            // whichever thread calls this, so the method returns before the window is shown.
            var form = RobotUtils.FindExistingRobotForm();
            form.BeginInvoke(new Action(() =>
            {
                frmSettings settings = new frmSettings(this);
                // ShowDialog blocks inside the posted action until the window closes, so the flags
                // read below reflect the user's final choice.
                settings.ShowDialog(form);
                // When the API opened the window, it is told the window closed and the disconnect
                // and reconnect flags are ignored.
                if (!manageChanges && _api != null)
                {
                    _api.SettingsClosed();
                    return;
                }

                if (manageChanges)
                {
                    // Disconnect runs before Connect, so a request for both tears down the current
                    // API object before Connect builds a new one.
                    if (settings.DisconnectFlag)
                        this.Disconnect();

                    if (settings.ReconnectFlag)
                        this.Connect();
                }
            }));
        }

        /// <summary>
        /// Creates exactly one manager; the cast throws InvalidCastException when robotProgram is
        /// not a CyleNia.Extensions.IMainProgram.
        /// </summary>
        public static IList<Object> GetBrokerExtensions(Object robotProgram)
        {
            return new List<Object>(1) { new MibeVioManager((CyleNia.Extensions.IMainProgram)robotProgram) };
        }

        /// <summary>
        /// The robot program is not stored; the robot form is looked up through RobotUtils each
        /// time it is needed.
        /// </summary>
        public MibeVioManager(CyleNia.Extensions.IMainProgram robotProgram)
        {
        }


        /// <summary>
        /// Sets up log4net from the application's XML configuration so the logger above writes
        /// output.
        /// </summary>
        public void BrokerInit()
        {
            log4net.Config.XmlConfigurator.Configure();
        }

        /// <summary>
        /// Captures the user name from the robot form and the file version of this assembly for
        /// Connect to pass to the API; if either lookup throws, the exception is dropped and the
        /// fields keep their old values, null at first.
        /// </summary>
        public void BrokerLoaded()
        {
            try
            {
                var form = RobotUtils.FindExistingRobotForm();
                _userName = form.Username;
                _version = version();
            }
            catch (Exception ex)
            {
            }
        }

        public void SetAuthenticationTokenResponse(bool success)
        {
        }


        public void AuthenticationToken(string token)
        {
        }

        /// <summary>
        /// Returns true only when the API connects; on success it marks the manager connected,
        /// attaches the runtime callbacks and loads accounts, orders and positions before
        /// returning.
        /// </summary>
        public bool Connect()
        {
            LogHeader logHeader = null;
            try
            {
                // The API object is built from the user name and version captured in BrokerLoaded.
                _api = new MibeVioApi(_userName, _version);
                // The settings callback and the trade-quote feed are attached before the
                // connection attempt, so they are already in place when Connect below returns
                // false.
                _api.OnSettings(onSettings);

                // onTradeQuote forwards trade quotes from the host's MarketDataClient into the
                // API.
                MarketDataClient.Instance.OnTradeQuoteAdd(onTradeQuote);

                // Each connection setting is read from the MIBEVIO_BROKERAGE_PLUS node of
                // GuiEnvironment.XmlConfig.
                string apiKey = XmlHelper.Property(XmlHelper.Node(GuiEnvironment.XmlConfig, "MIBEVIO_BROKERAGE_PLUS"), "API_KEY", "YOUR_API_KEY");
                string secret = XmlHelper.Property(XmlHelper.Node(GuiEnvironment.XmlConfig, "MIBEVIO_BROKERAGE_PLUS"), "API_SECRET", "YOUR_API_SECRET");
                // PRODUCTION and DUMP_LOGGING count as true only for the exact string TRUE; the
                // comparison is case-sensitive, so a PRODUCTION value of true in lower case
                // selects the non-production path.
                bool production = XmlHelper.Property(XmlHelper.Node(GuiEnvironment.XmlConfig, "MIBEVIO_BROKERAGE_PLUS"), "PRODUCTION", "TRUE") == "TRUE";
                bool dump = XmlHelper.Property(XmlHelper.Node(GuiEnvironment.XmlConfig, "MIBEVIO_BROKERAGE_PLUS"), "DUMP_LOGGING", "FALSE") == "TRUE";

                if (TryGetLogHeader(out logHeader, $"Attempting Connected"))
                    log.Info(logHeader);

                if (_api.Connect(production, apiKey, secret, dump))
                {
                    if (TryGetLogHeader(out logHeader, $"Successfully Connected"))
                        log.Info(logHeader);

                    // Connected is raised before the quote, order, account, token and message
                    // callbacks are attached and before LoadPortfolio runs, so listeners see
                    // Connected ahead of every account, order or position event.
                    _connected = true;
                    Connected?.Invoke(this);

                    _api.OnQuote(onQuote);
                    _api.OnOrderAction(onOrderAction);
                    _api.OnAccountUpdate(onAccountUpdate);
                    _api.OnTokenExpired(onTokenExpired);
                    _api.OnMessage(onMessage);

                    // LoadPortfolio creates the order, execution and OCA collections that the
                    // callbacks and Disconnect use, so it has to run before broker events are
                    // handled.
                    LoadPortfolio();

                    if (TryGetLogHeader(out logHeader, $"Successfully Loaded Portfolio"))
                        log.Info(logHeader);

                    return true;
                }
                else
                {
                    if (TryGetLogHeader(out logHeader, $"Could not Connect"))
                        log.Info(logHeader);

                    MessageSent.Invoke(this, "Could not connect.", "MibeVio Manager", false);

                    // _connected is set only on success, so this branch disconnects only when an
                    // earlier connection is still marked active.
                    if (IsConnected())
                    {
                        Disconnect();
                    }

                    return false;
                }
            }
            catch (Exception ex)
            {
                // Any exception during setup is logged and reported as false; _connected keeps
                // whatever value it had.
                if (TryGetLogHeader(out logHeader, $"Exception"))
                    log.Error(logHeader, ex);

                return false;
            }
        }

        /// <summary>
        /// Runs for every trade quote the market data client delivers; the null check covers quotes
        /// that arrive while no API object exists.
        /// </summary>
        private void onTradeQuote(TradeQuote tradeQuote)
        {
            if (_api != null)
                _api.NewTradeQuote(tradeQuote);
        }

        /// <summary>
        /// Always returns true; if a step throws, the exception is logged and the later steps are
        /// skipped, including the market data unsubscribe and the clearing of _api.
        /// </summary>
        public bool Disconnect()
        {
            try
            {
                LogHeader logHeader = null;
                if (TryGetLogHeader(out logHeader, $"Disconnecting"))
                    log.Info(logHeader);

                _api.Disconnect();
                _connected = false;
                // The collections are cleared rather than replaced; LoadPortfolio creates new ones
                // on the next connection.
                _orders.Clear();
                _executions.Clear();
                _ocaGroups.Clear();

                this.Disconnected?.Invoke(this);

                if (TryGetLogHeader(out logHeader, $"Disconnecting"))
                    log.Info(logHeader);

                // The market data source is released under this broker's Name(), and the quote
                // handler attached in Connect is detached.
                MarketDataClient.Instance.UnsubscribeSource(Name());
                MarketDataClient.Instance.OnTradeQuoteRemove(onTradeQuote);
                // _api is dropped last so the logging calls above can still build their headers
                // through it.
                _api = null;
            }
            catch (Exception ex)
            {
                log.Error(ex);
            }

            return true;
        }

        public void ChangeDebugStatus(bool enabled)
        {
        }

        public void InstrumentUpdate(Instrument instrument)
        {
        }

        public string InternalCode()
        {
            return INTERNAL_CODE;
        }

        /// <summary>
        /// Reflects _connected only; it does not ask the API whether the link is still alive.
        /// </summary>
        public bool IsConnected()
        {
            return _connected;
        }

        public string Name()
        {
            return "MibeVio";
        }

        public bool ProvidesPositionPL()
        {
            return false;
        }

        public bool ProvidesPreviousDayUnrealizedProfit()
        {
            return false;
        }

        public void ResetConnection()
        {
        }

        /// <summary>
        /// Disconnects only when marked connected, so closing the robot while offline does not
        /// touch a null _api.
        /// </summary>
        public void RobotClosing()
        {
            if (_connected)
            {
                Disconnect();
            }
        }

        public void SetDefaultAccount(Account account)
        {
        }

        /// <summary>
        /// Subscribes by symbol only; the call is skipped while not connected, and StopMarketFeed
        /// follows the same rule.
        /// </summary>
        public void StartMarketFeed(Instrument instrument)
        {
            if (IsConnected())
            {
                _api.SubscribeMarketData(instrument.Symbol);
            }
        }

        public void StopMarketFeed(Instrument instrument)
        {
            if (IsConnected())
            {
                _api.UnSubscribeMarketData(instrument.Symbol);
            }
        }

        /// <summary>
        /// Sends the cancel request using the account name, order id and symbol; the local order
        /// changes to Cancelled only when onOrderAction later receives CANCELLED for it.
        /// </summary>
        public void CancelOrder(TradeOrder tradeOrder, TradeOrderSource source)
        {
            LogHeader logHeader = null;
            try
            {
                if (!IsConnected())
                {
                    MessageSent.Invoke(this, "You must be connected before placing an order.", "MibeVio Manager", false);
                    return;
                }

                if (TryGetLogHeader(out logHeader, $"Cancel Order {tradeOrder.OrderId} request"))
                    log.Info(logHeader);

                _api.CancelOrder(tradeOrder.Account.Name, tradeOrder.OrderId, tradeOrder.Symbol);
            }
            catch (Exception ex)
            {
                if (TryGetLogHeader(out logHeader, $"Cancel Order {tradeOrder.OrderId} request"))
                    log.Error(logHeader, ex);
            }
        }

        /// <summary>
        /// Sends a full replacement of the order built from its current local fields; the local
        /// TradeOrder is not changed here, and the new values are copied back only when
        /// onOrderAction receives ORDER_MODIFIED.
        /// </summary>
        public void ModifyOrder(TradeOrder tradeOrder)
        {
            try
            {
                if (!IsConnected())
                {
                    MessageSent.Invoke(this, "You must be connected before placing an order.", "ETrader Manager", false);
                    return;
                }

                // OrderType is always "EQ", and a null IsEntryOrder counts as an exit order, so a
                // buy is sent as BUY_TO_COVER and a sell as SELL.
                OrderWrapper orderWrapper = new OrderWrapper()
                {
                    AccountId = tradeOrder.Account.Name,
                    OcaGroup = tradeOrder.OcaGroup?.Name,
                    GoodAtDateTime = tradeOrder.GoodAfterTime,
                    GoodUntilDateTime = tradeOrder.GoodUntilTime,
                    OrderId = tradeOrder.OrderId,
                    OrderType = "EQ",
                    OrderTerm = GetMibeVioTimeInForce(tradeOrder.TimeInForce),
                    PriceType = PriceType(tradeOrder.TradeType),
                    LimitPrice = tradeOrder.LimitPrice,
                    StopPrice = tradeOrder.StopPrice,
                    OrderAction = GetOrderAction(tradeOrder.Buy, tradeOrder.IsEntryOrder ?? false),
                    OrderedQuantity = tradeOrder.Shares,
                    Symbol = tradeOrder.Symbol
                };
                LogHeader logHeader;
                if (TryGetLogHeader(out logHeader, $"ModifyOrder {tradeOrder.OrderId} request"))
                    log.Info(logHeader);

                _api.ModifyOrReplaceOrder(tradeOrder.OrderId, orderWrapper, true);
            }
            catch (Exception ex)
            {
                LogHeader logHeader;
                if (TryGetLogHeader(out logHeader, $"Exception"))
                    log.Error(logHeader, ex);
            }
        }

        /// <summary>
        /// Turns one host order request into a list of broker order wrappers and sends them; the
        /// IdeaMap and DoubleBuy sources also resize existing open orders, and every other source
        /// splits the request into close and open legs as needed.
        /// </summary>
        public void SubmitOrder(Account account, string symbol, bool buy, TradeType tradeType, decimal shares, decimal? limitPrice = null, decimal? stopPrice = null, TradingStrategy strategy = null, DateTime? goodAfterTime = null, int? localOrderId = null, OcaGroup ocaGroup = null, DateTime? goodUntilTime = null, List<TradeOrder> exitOrders = null, TradeOrderSource source = default(TradeOrderSource), string secType = "STK", string timeInForce = "GTC")
        {
            LogHeader logHeader = null;
            try
            {
                if (!IsConnected())
                {
                    MessageSent.Invoke(this, "You must be connected before placing an order.", "MibeVio Manager", false);
                    return;
                }

                // Market orders always become day orders here; GetMibeVioTimeInForce later turns
                // GDA into GOOD_FOR_DAY.
                if (tradeType == TradeType.Market)
                {
                    timeInForce = "GDA";
                }

                // The current position size decides through GetOrderActions whether the request
                // closes, opens or flips the position.
                var position = RobotUtils.FindExistingRobotForm().GetPosition(symbol, this, account, "STK");
                List<OrderWrapper> orderWrappers = new List<OrderWrapper>();
                // For IdeaMap, every submitted order in the same direction for this account and
                // symbol is resized to the new share count through a Modify wrapper, then one New
                // order is added using only the first action from GetOrderActions with the full
                // share count; for example, long 100 and selling 150 gives a single SELL for 150.
                if (source == TradeOrderSource.IdeaMap)
                {
                    var orders = GetMatchingOrders(account.Name, symbol, buy);
                    foreach (var order in orders)
                    {
                        orderWrappers
                            .Add(new OrderWrapper()
                            {
                                Method = "Modify",
                                Replacing = true,
                                ReplacingOrderId = order.OrderId,
                                AccountId = order.Account.Name,
                                OcaGroup = order.OcaGroup?.Name,
                                GoodAtDateTime = order.GoodAfterTime,
                                GoodUntilDateTime = order.GoodUntilTime,
                                OrderId = order.OrderId,
                                OrderType = "EQ",
                                OrderTerm = GetMibeVioTimeInForce(order.TimeInForce),
                                PriceType = PriceType(order.TradeType),
                                LimitPrice = order.LimitPrice,
                                StopPrice = order.StopPrice,
                                OrderAction = GetOrderAction(order.Buy, false),
                                OrderedQuantity = shares,
                                Symbol = order.Symbol,
                                OutsideRth = strategy != null ? strategy.OutsideRth : false
                            });
                    }

                    // Only the first action is used in this branch, so a flip that GetOrderActions
                    // splits into two legs is sent as one order.
                    var orderActions = GetOrderActions(buy, position.Shares, shares, source);

                    orderWrappers.Add(new OrderWrapper()
                    {
                        Method = "New",
                        AccountId = account.Name,
                        GoodAtDateTime = goodAfterTime,
                        GoodUntilDateTime = goodUntilTime,
                        OrderTerm = GetMibeVioTimeInForce(timeInForce, orderActions[0].Item1),
                        PriceType = PriceType(tradeType),
                        LimitPrice = limitPrice,
                        StopPrice = stopPrice,
                        OrderAction = orderActions[0].Item1,
                        OrderedQuantity = shares,
                        Symbol = symbol,
                        OcaGroup = ocaGroup == null ? null : ocaGroup.Name,
                        OutsideRth = strategy != null ? strategy.OutsideRth : false
                    });
                }
                else if (source == TradeOrderSource.DoubleBuy)
                {
                    // For DoubleBuy, a New order for the requested shares is added first, then
                    // every submitted order in the opposite direction is resized to twice that
                    // size, for example 100 requested shares set those orders to 200.
                    if (TryGetLogHeader(out logHeader, $"Submit Double Order request"))
                        log.Info(logHeader);

                    var orderActions = GetOrderActions(buy, position.Shares, shares, source);

                    orderWrappers.Add(new OrderWrapper()
                    {
                        Method = "New",
                        AccountId = account.Name,
                        GoodAtDateTime = goodAfterTime,
                        GoodUntilDateTime = goodUntilTime,
                        OrderTerm = GetMibeVioTimeInForce(timeInForce, orderActions[0].Item1),
                        PriceType = PriceType(tradeType),
                        LimitPrice = limitPrice,
                        StopPrice = stopPrice,
                        OrderAction = orderActions[0].Item1,
                        OrderedQuantity = shares,
                        Symbol = symbol,
                        OcaGroup = ocaGroup == null ? null : ocaGroup.Name,
                        OutsideRth = strategy != null ? strategy.OutsideRth : false
                    });

                    var matchedOrders = GetMatchingOrders(account.Name, symbol, !buy);
                    foreach (var order in matchedOrders)
                    {
                        orderWrappers
                            .Add(new OrderWrapper()
                            {
                                Method = "Modify",
                                Replacing = true,
                                ReplacingOrderId = order.OrderId,
                                AccountId = order.Account.Name,
                                OcaGroup = order.OcaGroup?.Name,
                                GoodAtDateTime = order.GoodAfterTime,
                                GoodUntilDateTime = order.GoodUntilTime,
                                OrderId = order.OrderId,
                                OrderType = "EQ",
                                OrderTerm = GetMibeVioTimeInForce(order.TimeInForce),
                                PriceType = PriceType(order.TradeType),
                                LimitPrice = order.LimitPrice,
                                StopPrice = order.StopPrice,
                                OrderAction = GetOrderAction(order.Buy, false),
                                OrderedQuantity = shares * 2,
                                Symbol = order.Symbol,
                                OutsideRth = strategy != null ? strategy.OutsideRth : false
                            });
                    }
                }
                else
                {
                    // For every other source each action from GetOrderActions becomes its own New
                    // order with its own quantity; for example, long 100 and selling 150 sends
                    // SELL 100 and SELL_SHORT 50, and the short leg is GOOD_FOR_DAY even when
                    // timeInForce is GTC.
                    var orderActions = GetOrderActions(buy, position.Shares, shares, source);

                    foreach (Tuple<string, decimal> orderActionInfo in orderActions)
                    {
                        orderWrappers.Add(new OrderWrapper()
                        {
                            Method = "New",
                            AccountId = account.Name,
                            GoodAtDateTime = goodAfterTime,
                            GoodUntilDateTime = goodUntilTime,
                            OrderTerm = GetMibeVioTimeInForce(timeInForce, orderActionInfo.Item1),
                            PriceType = PriceType(tradeType),
                            LimitPrice = limitPrice,
                            StopPrice = stopPrice,
                            OrderAction = orderActionInfo.Item1,
                            OrderedQuantity = orderActionInfo.Item2,
                            Symbol = symbol,
                            OcaGroup = ocaGroup == null ? null : ocaGroup.Name,
                            OutsideRth = strategy != null ? strategy.OutsideRth : false
                        });

                        if (TryGetLogHeader(out logHeader, $"Submit Order request"))
                            log.Info(logHeader);
                    }
                }

                // An EXIT request sends only the first wrapper through ExitPosition; all other
                // sources send the whole list in one PlaceOrders call.
                if (source == TradeOrderSource.EXIT) // Closing Position
                {
                    _api.ExitPosition(orderWrappers[0]);
                }
                else
                {
                    _api.PlaceOrders(orderWrappers);
                }
            }
            catch (Exception ex)
            {
                // Any exception is logged and nothing is reported to the host, so a request that
                // fails part way through may already have sent some wrappers.
                if (TryGetLogHeader(out logHeader, $"Exception"))
                    log.Error(logHeader, ex);
            }
        }

        /// <summary>
        /// Places an entry order for a strategy row, then up to four protective orders (trailing
        /// stop, stop, target and time stop), each opposite to the entry, sized like it, linked to
        /// it by ParentOrderId and sharing one OCA group named after the entry's order id; strategy
        /// counters are updated only when the entry was accepted.
        /// </summary>
        public void SubmitOrders(Account account, Instrument instrument, RowData rowData, TradingStrategy strategy)
        {
            LogHeader logHeader = null;
            try
            {
                if (!IsConnected())
                {
                    MessageSent.Invoke(this, "You must be connected before placing an order.", "MibeVio Manager", false);
                    return;
                }

                // Tick size is fixed at 0.01 before the inherited price and size helpers receive
                // it as their MinMove argument.
                instrument.MinMove = 0.01;
                TradeOrderSource advOrderSource = TradeOrderSource.SUB_BUY;
                // TRADE_SOURCE in the row selects the order source; an empty value keeps SUB_BUY,
                // while a value that fails to parse leaves the enum's zero value, because TryParse
                // always assigns its out argument.
                string advOrderSourceStr = rowData.GetAsString("TRADE_SOURCE", "");
                if (advOrderSourceStr != "")
                {
                    Enum.TryParse<TradeOrderSource>(advOrderSourceStr, out advOrderSource);
                }

                Robot form = RobotUtils.FindExistingRobotForm();

                bool goLong = true;
                // "-2" is the fallback that marks a missing TradeDirection column; "1" means long
                // and any other value, such as "0" or "-1", means short.
                string customDirection = rowData.GetAsString("TradeDirection", "-2");
                if (customDirection != "-2")
                {
                    goLong = customDirection == "1";
                }
                else
                {
                    goLong = strategy.Long;
                }

                var createdOrders = new List<TradeOrder>();
                string instrumentSymbol = instrument.Symbol;

                TradeOrder entryTradeOrder = new TradeOrder
                {
                    Broker = this,
                    Account = account,
                    Instrument = instrument,
                    TradingStrategy = strategy,
                    RowData = rowData,
                    IsEntryOrder = true,
                    Buy = goLong,
                    TimeInForce = strategy.TimeInForce
                };

                int? limitGoodForSeconds = GetGoodForSeconds(rowData, strategy);
                if (limitGoodForSeconds != null)
                {
                    // The check and the time added both use the row-aware value.
                    entryTradeOrder.GoodUntilTime = ServerFormats.Now.AddSeconds(limitGoodForSeconds.Value);
                }

                entryTradeOrder.Status = TradeOrderStatus.Created;
                entryTradeOrder.Source = advOrderSource;

                // An explicit ENTRY_ORDER_TYPE of LMT, STP or STPLMT overrides the strategy, an
                // empty value defers to strategy.TradeEntryType, and any other non-empty value
                // falls through to a market order.
                string entryOrderType = rowData.GetAsString("ENTRY_ORDER_TYPE", "");
                if (
                    (entryOrderType == "" && strategy.TradeEntryType == TradeEntryType.Limit) ||
                    entryOrderType == "LMT"
                    )
                {
                    entryTradeOrder.TradeType = TradeType.Limit;
                    entryTradeOrder.LimitPrice = GetLimitPrice(rowData, strategy, instrument.MinMove.Value);
                }
                else if (
                    (entryOrderType == "" && strategy.TradeEntryType == TradeEntryType.Stop) ||
                    entryOrderType == "STP"
                    )
                {
                    entryTradeOrder.TradeType = TradeType.Stop;
                    entryTradeOrder.StopPrice = GetEntryStopPrice(rowData, strategy, instrument.MinMove.Value);
                }
                else if (
                    (entryOrderType == "" && strategy.TradeEntryType == TradeEntryType.StopLimit) ||
                    entryOrderType == "STPLMT"
                    )
                {
                    entryTradeOrder.TradeType = TradeType.StopLimit;
                    // A stop-limit entry needs both prices, so both helpers run; plain stop and
                    // limit entries fill only their own price.
                    entryTradeOrder.StopPrice = GetEntryStopPrice(rowData, strategy, instrument.MinMove.Value);
                    entryTradeOrder.LimitPrice = GetLimitPrice(rowData, strategy, instrument.MinMove.Value);
                }
                else
                {
                    entryTradeOrder.TradeType = TradeType.Market;
                }

                // A zero size stops the whole request before anything is sent, and strategy
                // counters are not touched.
                entryTradeOrder.Shares = GetShares(rowData, strategy, instrument.MinMove.Value);
                if (entryTradeOrder.Shares == 0)
                {
                    SendMessage($"[SubmitOrders] Order size is zero for {instrument.Symbol} so skipping.  RowData was: {rowData.ToString()}", "MibeVio Client");
                    return;
                }

                // The time in force is computed as if the action were BUY or SELL_SHORT, so a
                // short entry is always GOOD_FOR_DAY; GoodAtDateTime is not set on the entry.
                OrderWrapper mibevioOrderWrapperEntry = new OrderWrapper()
                {
                    AccountId = account.Name,
                    GoodUntilDateTime = entryTradeOrder.GoodUntilTime,
                    OrderTerm = GetMibeVioTimeInForce(entryTradeOrder.TimeInForce, entryTradeOrder.Buy ? "BUY" : "SELL_SHORT"),
                    OrderReference = strategy.Name,
                    PriceType = PriceType(entryTradeOrder.TradeType),
                    LimitPrice = entryTradeOrder.LimitPrice,
                    StopPrice = entryTradeOrder.StopPrice,
                    OrderAction = GetOrderAction(entryTradeOrder.Buy, true),
                    OrderedQuantity = entryTradeOrder.Shares,
                    Symbol = entryTradeOrder.Symbol,
                    OutsideRth = strategy != null ? strategy.OutsideRth : false
                };

                if (TryGetLogHeader(out logHeader, $"Submit Entry {mibevioOrderWrapperEntry.PriceType} Order for Strategy {strategy.Name} request"))
                    log.Info(logHeader);

                // The entry is placed with a final argument of false and every protective order
                // with true, each as a separate call that waits for its response.
                Response<OrderWrapper> response = _api.PlaceOrder(mibevioOrderWrapperEntry, true, false);
                // On an OK response the broker's id becomes both OrderId and LocalOrderId, and the
                // order is recorded in the strategy, in _orders and with the host.
                if (response.Status == HttpStatusCode.OK)
                {
                    entryTradeOrder.OrderId = response.Data.OrderId;
                    entryTradeOrder.LocalOrderId = response.Data.OrderId;

                    strategy.EntryOrders.Add(entryTradeOrder);
                    strategy.AllOrders.Add(entryTradeOrder);

                    createdOrders.Add(entryTradeOrder);
                    addOrder(entryTradeOrder);
                    OrderCreated?.Invoke(this, entryTradeOrder);
                }
                else
                {
                    // On any other status the host still gets OrderCreated with the broker's id,
                    // error and status, but the order is not added to _orders or the strategy, and
                    // no protective order is placed.
                    entryTradeOrder.OrderId = response.Data.OrderId;
                    entryTradeOrder.LocalOrderId = response.Data.OrderId;
                    entryTradeOrder.ErrorReason = response.Data.ErrorReason;
                    entryTradeOrder.Status = GetCyleNiaTradeOrderStatus(response.Data.Status);
                    OrderCreated?.Invoke(this, entryTradeOrder);
                    SendMessage("Could not create orders for " + instrumentSymbol + " using quantity of " + entryTradeOrder.Shares + ", positionsizevalue=" + strategy.PositionSizeValue + ", price=" + (entryTradeOrder.LimitPrice ?? 0), "fileonly");

                    return;
                }

                SendMessage("Sending orders for " + instrumentSymbol + " using quantity of " + entryTradeOrder.Shares + ", positionsizevalue=" + strategy.PositionSizeValue + ", price=" + (entryTradeOrder.LimitPrice ?? 0), "fileonly");

                // One OCA group, named by the entry's order id, links all protective orders; it is
                // not stored in _ocaGroups.
                OcaGroup ocaGroup = new OcaGroup(entryTradeOrder.OrderId);
                decimal? trailingStopPrice = GetTrailingStopPrice(rowData, strategy, instrument.MinMove.Value);
                if (trailingStopPrice != null)
                {
                    TradeOrder trailTradeOrder = new TradeOrder();
                    trailTradeOrder.Broker = this;
                    trailTradeOrder.Account = account;
                    trailTradeOrder.Instrument = instrument;
                    trailTradeOrder.Shares = entryTradeOrder.Shares;
                    trailTradeOrder.TradingStrategy = strategy;
                    trailTradeOrder.RowData = rowData;
                    trailTradeOrder.Source = advOrderSource;
                    trailTradeOrder.IsEntryOrder = false;
                    trailTradeOrder.Buy = !entryTradeOrder.Buy;
                    // Math.Round uses banker's rounding, so a distance of 0.125 is stored as 0.12;
                    // the wrapper below sends the unrounded trailingStopPrice as StopPrice.
                    trailTradeOrder.TrailingStopDistance = Math.Round((decimal)trailingStopPrice, 2);
                    trailTradeOrder.OrderId = "";
                    trailTradeOrder.ParentId = entryTradeOrder.OrderId;
                    trailTradeOrder.OcaGroup = ocaGroup;
                    trailTradeOrder.TradeType = TradeType.TrailingStop;
                    trailTradeOrder.OrderReference = strategy.Name;
                    trailTradeOrder.Status = TradeOrderStatus.Created;
                    trailTradeOrder.OcaGroup = ocaGroup;
                    SendMessage($"Using trailing stop order with price of {trailingStopPrice} for {instrument.Symbol}, minmove={instrument.MinMove.Value}, offset={strategy.TrailingStopOffset}, type={strategy.TrailingStopType}", "MibeVio Client");

                    OrderWrapper mibevioOrderWrapperTrail = new OrderWrapper()
                    {
                        AccountId = account.Name,
                        ParentOrderId = entryTradeOrder.OrderId,
                        OrderReference = strategy.Name,
                        OcaGroup = ocaGroup.Name,
                        OrderTerm = GetMibeVioTimeInForce(entryTradeOrder.TimeInForce),
                        PriceType = PriceType(trailTradeOrder.TradeType),
                        StopPrice = trailingStopPrice,
                        OrderAction = GetOrderAction(trailTradeOrder.Buy, false),
                        OrderedQuantity = trailTradeOrder.Shares,
                        Symbol = trailTradeOrder.Symbol,
                        Status = "NEW",
                        OutsideRth = strategy != null ? strategy.OutsideRth : false
                    };

                    if (TryGetLogHeader(out logHeader, $"Submit {mibevioOrderWrapperTrail.PriceType} Order for Strategy {strategy.Name} request"))
                        log.Info(logHeader);

                    response = _api.PlaceOrder(mibevioOrderWrapperTrail, true, true);
                    // A protective order whose response is not OK is neither tracked nor reported,
                    // and the later protective orders are still attempted.
                    if (response.Status == HttpStatusCode.OK)
                    {
                        trailTradeOrder.Position = form.GetPosition(trailTradeOrder.Symbol, this, account, "STK");
                        RobotUtils.AttachOrderToPosition(trailTradeOrder.Position, trailTradeOrder);

                        trailTradeOrder.OrderId = response.Data.OrderId;
                        trailTradeOrder.LocalOrderId = response.Data.OrderId;
                        strategy.AllOrders.Add(trailTradeOrder);
                        createdOrders.Add(trailTradeOrder);
                        addOrder(trailTradeOrder);
                        OrderCreated?.Invoke(this, trailTradeOrder);
                    }
                }

                decimal? stopPrice = GetStopPrice(rowData, strategy, instrument.MinMove.Value);
                if (stopPrice != null)
                {
                    TradeOrder stopTradeOrder = new TradeOrder();
                    stopTradeOrder.Broker = this;
                    stopTradeOrder.Account = account;
                    stopTradeOrder.Instrument = instrument;
                    stopTradeOrder.Shares = entryTradeOrder.Shares;
                    stopTradeOrder.TradingStrategy = strategy;
                    stopTradeOrder.RowData = rowData;
                    stopTradeOrder.Source = advOrderSource;
                    stopTradeOrder.IsEntryOrder = false;
                    stopTradeOrder.Buy = !entryTradeOrder.Buy;
                    // The stop price is rounded to two decimals, and the wrapper sends that
                    // rounded value.
                    stopTradeOrder.StopPrice = Math.Round((decimal)stopPrice, 2);
                    stopTradeOrder.OrderId = "";
                    stopTradeOrder.ParentId = entryTradeOrder.OrderId;
                    stopTradeOrder.TradeType = TradeType.Stop;
                    stopTradeOrder.OrderReference = strategy.Name;
                    stopTradeOrder.Status = TradeOrderStatus.Created;
                    stopTradeOrder.OcaGroup = ocaGroup;
                    SendMessage($"Got stop price of {stopPrice} for {instrument.Symbol}, minmove={instrument.MinMove.Value}, offset={strategy.StopLossOffset}, type={strategy.StopLossType}", "fileonly");

                    OrderWrapper mibevioOrderWrapperStop = new OrderWrapper()
                    {
                        AccountId = account.Name,
                        ParentOrderId = entryTradeOrder.OrderId,
                        OrderReference = strategy.Name,
                        OcaGroup = ocaGroup.Name,
                        OrderTerm = GetMibeVioTimeInForce(entryTradeOrder.TimeInForce),
                        PriceType = PriceType(stopTradeOrder.TradeType),
                        StopPrice = stopTradeOrder.StopPrice,
                        OrderAction = GetOrderAction(stopTradeOrder.Buy, false),
                        OrderedQuantity = stopTradeOrder.Shares,
                        Symbol = stopTradeOrder.Symbol,
                        Status = "NEW",
                        OutsideRth = strategy != null ? strategy.OutsideRth : false
                    };

                    if (TryGetLogHeader(out logHeader, $"Submit {mibevioOrderWrapperStop.PriceType} Order for Strategy {strategy.Name} request"))
                        log.Info(logHeader);

                    response = _api.PlaceOrder(mibevioOrderWrapperStop, true, true);
                    if (response.Status == HttpStatusCode.OK)
                    {
                        stopTradeOrder.Position = form.GetPosition(stopTradeOrder.Symbol, this, account, "STK");
                        RobotUtils.AttachOrderToPosition(stopTradeOrder.Position, stopTradeOrder);

                        stopTradeOrder.OrderId = response.Data.OrderId;
                        stopTradeOrder.LocalOrderId = response.Data.OrderId;
                        strategy.AllOrders.Add(stopTradeOrder);
                        createdOrders.Add(stopTradeOrder);
                        addOrder(stopTradeOrder);
                        OrderCreated?.Invoke(this, stopTradeOrder);
                    }
                }

                decimal? targetPrice = GetTargetPrice(rowData, strategy, instrument.MinMove.Value);
                if (targetPrice != null)
                {
                    TradeOrder targetOrder = new TradeOrder();
                    targetOrder.Broker = this;
                    targetOrder.Account = account;
                    targetOrder.Instrument = instrument;
                    targetOrder.Shares = entryTradeOrder.Shares;
                    targetOrder.TradingStrategy = strategy;
                    targetOrder.RowData = rowData;
                    targetOrder.Source = advOrderSource;
                    targetOrder.IsEntryOrder = false;
                    targetOrder.Buy = !entryTradeOrder.Buy;
                    // The target is a limit order at the rounded price in the exit direction.
                    targetOrder.LimitPrice = Math.Round((decimal)targetPrice, 2);
                    targetOrder.OrderId = "";
                    targetOrder.ParentId = entryTradeOrder.OrderId;
                    targetOrder.OcaGroup = ocaGroup;
                    targetOrder.TradeType = TradeType.Limit;
                    targetOrder.OrderReference = strategy.Name;
                    targetOrder.Status = TradeOrderStatus.Created;
                    targetOrder.OcaGroup = ocaGroup;
                    OrderWrapper mibevioOrderWrapperTarget = new OrderWrapper()
                    {
                        AccountId = account.Name,
                        ParentOrderId = entryTradeOrder.OrderId,
                        OrderReference = strategy.Name,
                        OcaGroup = ocaGroup.Name,
                        OrderTerm = GetMibeVioTimeInForce(entryTradeOrder.TimeInForce),
                        PriceType = PriceType(targetOrder.TradeType),
                        LimitPrice = targetOrder.LimitPrice,
                        OrderAction = GetOrderAction(targetOrder.Buy, false),
                        OrderedQuantity = targetOrder.Shares,
                        Symbol = targetOrder.Symbol,
                        Status = "NEW",
                        OutsideRth = strategy != null ? strategy.OutsideRth : false
                    };

                    if (TryGetLogHeader(out logHeader, $"Submit {mibevioOrderWrapperTarget.PriceType} Order for Strategy {strategy.Name} request"))
                        log.Info(logHeader);

                    response = _api.PlaceOrder(mibevioOrderWrapperTarget, true, true);
                    if (response.Status == HttpStatusCode.OK)
                    {
                        targetOrder.Position = form.GetPosition(targetOrder.Symbol, this, account, "STK");
                        RobotUtils.AttachOrderToPosition(targetOrder.Position, targetOrder);
                        targetOrder.OrderId = response.Data.OrderId;
                        targetOrder.LocalOrderId = response.Data.OrderId;
                        strategy.AllOrders.Add(targetOrder);
                        createdOrders.Add(targetOrder);
                        addOrder(targetOrder);
                        OrderCreated?.Invoke(this, targetOrder);
                    }

                    // This message is sent whether or not the target order was accepted.
                    SendMessage($"Using target order with price of {targetPrice} for {instrument.Symbol}, minmove={instrument.MinMove.Value}, offset={strategy.TargetOffset}, type={strategy.TargetType}", "MibeVio Client");
                }

                DateTime? timeStopDate = GetTimeStopDate(rowData, strategy);
                // The time stop is checked against local DateTime.Now; a time already past only
                // produces a message and no order, while a future time becomes a market order that
                // may execute only after GoodAtDateTime.
                if (timeStopDate != null && timeStopDate < DateTime.Now)
                {
                    MessageSent.Invoke(this, $"Time Stops must be set for a future Date/Time, TimeStop Date/Time: {timeStopDate:G}, Current Date/Time {DateTime.Now:G}", "MibeVio Manager", false);
                }
                else if (timeStopDate != null)
                {
                    TradeOrder timeStopOrder = new TradeOrder();
                    timeStopOrder.Broker = this;
                    timeStopOrder.Account = account;
                    timeStopOrder.Instrument = instrument;
                    timeStopOrder.Shares = entryTradeOrder.Shares;
                    timeStopOrder.TradingStrategy = strategy;
                    timeStopOrder.RowData = rowData;
                    timeStopOrder.Source = advOrderSource;
                    timeStopOrder.IsEntryOrder = false;
                    timeStopOrder.Buy = !entryTradeOrder.Buy;
                    timeStopOrder.OrderId = "";
                    timeStopOrder.ParentId = entryTradeOrder.OrderId;
                    timeStopOrder.OcaGroup = getOcaGroup(timeStopOrder);
                    timeStopOrder.TradeType = TradeType.Market;
                    timeStopOrder.GoodAfterTime = timeStopDate;
                    timeStopOrder.OrderReference = strategy.Name;
                    timeStopOrder.Status = TradeOrderStatus.Created;
                    timeStopOrder.OcaGroup = ocaGroup;

                    SendMessage($"Using time stop order with time of {timeStopOrder.GoodAfterTime} for {instrument.Symbol}", "fileonly");

                    OrderWrapper mibevioOrderWrapperTime = new OrderWrapper()
                    {
                        AccountId = account.Name,
                        ParentOrderId = entryTradeOrder.OrderId,
                        OrderReference = strategy.Name,
                        OcaGroup = ocaGroup.Name,
                        GoodAtDateTime = timeStopDate,
                        OrderTerm = GetMibeVioTimeInForce(entryTradeOrder.TimeInForce),
                        PriceType = PriceType(timeStopOrder.TradeType),
                        OrderAction = GetOrderAction(timeStopOrder.Buy, false),
                        OrderedQuantity = timeStopOrder.Shares,
                        Symbol = timeStopOrder.Symbol,
                        Status = "NEW",
                        OutsideRth = strategy != null ? strategy.OutsideRth : false
                    };

                    if (TryGetLogHeader(out logHeader, $"Submit TimeStop {mibevioOrderWrapperTime.PriceType} Order for Strategy {strategy.Name} request"))
                        log.Info(logHeader);

                    response = _api.PlaceOrder(mibevioOrderWrapperTime, true, true);
                    if (response.Status == HttpStatusCode.OK)
                    {
                        timeStopOrder.Position = form.GetPosition(timeStopOrder.Symbol, this, account, "STK");
                        RobotUtils.AttachOrderToPosition(timeStopOrder.Position, timeStopOrder);
                        timeStopOrder.OrderId = response.Data.OrderId;
                        timeStopOrder.LocalOrderId = response.Data.OrderId;
                        strategy.AllOrders.Add(timeStopOrder);
                        createdOrders.Add(timeStopOrder);
                        addOrder(timeStopOrder);
                        OrderCreated?.Invoke(this, timeStopOrder);
                    }
                }

                // This bookkeeping is reached only after an accepted entry; TradesSoFarToday grows
                // by one per call whatever the number of protective orders, SentOrders counts
                // calls per instrument, and the instrument leaves OrdersBeingSent.
                strategy.TradesSoFarToday++;
                if (!strategy.SentOrders.ContainsKey(instrument))
                {
                    strategy.SentOrders.Add(instrument, 1);
                }
                else
                {
                    strategy.SentOrders[instrument]++;
                }

                if (strategy.OrdersBeingSent.Contains(instrument))
                {
                    strategy.OrdersBeingSent.Remove(instrument);
                }

            }
            catch (Exception ex)
            {
                // An exception skips the bookkeeping above, so the instrument stays in
                // OrdersBeingSent.
                if (TryGetLogHeader(out logHeader, $"Exception"))
                    log.Error(logHeader, ex);
            }
        }

        public bool SupportsAllocationProfiles()
        {
            return false;
        }

        public void AddAccount(string name, int value)
        {
        }

        public void DeleteAccount(int accountId)
        {
        }

        /// <summary>
        /// Handles any messages from the api.
        /// </summary>
        private void onMessage(string message)
        {
            // API text is passed straight to the host under the manager's source name.
            MessageSent.Invoke(this, message, "MibeVio Manager", false);
        }

        /// <summary>
        /// Kicks off the settings window.
        /// </summary>
        private void onSettings()
        {
            // Opens the settings window in API mode, so on close the API is told through
            // SettingsClosed instead of reconnecting.
            showSettings(false);
        }

        /// <summary>
        /// Handles when the access and secret token expires, then disconnects.
        /// </summary>
        private void onTokenExpired(string message)
        {
            // Disconnects first and then tells the user; the message text from the API is not
            // shown.
            Disconnect();
            MessageSent.Invoke(this, $"Your MibeVio token has expired, please re-connect.", "MibeVio Manager", false);
        }

        /// <summary>
        /// Handles account updates from the api.
        /// </summary>
        private void onAccountUpdate(BrokerInterfaceMibeVio.Api.MibeVioAccount mibeVioAccount)
        {
            // Pushes an account's balances to the host and refreshes realized profit and cost for
            // each of its positions; any failure is logged and the rest of the update is skipped.
            try
            {
                var robot = RobotUtils.FindExistingRobotForm();
                Account account = robot.GetAccount(mibeVioAccount.Id);
                // Five values are sent, each under a fixed AccountUpdateType as written here; for
                // example realized profit goes out as OptionBuyingPower and unrealized profit as
                // Leverage, so listeners receive them under those types.
                AccountUpdated?.Invoke(this, account, AccountUpdateType.TotalEquityWithLoanValue, mibeVioAccount.BalanceDetail.Computed.RealTimeValues.totalAccountValue);
                AccountUpdated?.Invoke(this, account, AccountUpdateType.OptionBuyingPower, mibeVioAccount.RealizedProfitLoss);
                AccountUpdated?.Invoke(this, account, AccountUpdateType.Leverage, mibeVioAccount.UnRealizedProfitLoss);
                AccountUpdated?.Invoke(this, account, AccountUpdateType.TotalCashValue, mibeVioAccount.BalanceDetail.Computed.cashAvailableForInvestment);
                AccountUpdated?.Invoke(this, account, AccountUpdateType.NetLiquidation, mibeVioAccount.BalanceDetail.Computed.cashAvailableForWithdrawal);

                // A null Positions list counts as empty.
                foreach (ePosition mibevioPosition in mibeVioAccount.Positions ?? Enumerable.Empty<ePosition>())
                {
                    Position position = robot.GetPosition(mibevioPosition.Product.symbol, this, account, "STK");
                    if (position != null)
                    {
                        // A cost of zero from the broker leaves the position's existing average
                        // cost unchanged.
                        if (mibevioPosition.costPerShare != 0)
                            position.AverageCost = mibevioPosition.costPerShare;

                        position.RealizedProfit = mibevioPosition.RealizedProfitLoss;
                        PositionUpdated?.Invoke(this, position);
                    }
                }
            }
            catch (Exception ex)
            {
                LogHeader logHeader;
                if (TryGetLogHeader(out logHeader, $"Exception"))
                    log.Error(logHeader, ex);
            }
        }

        /// <summary>
        /// Handles order actions sent from the api.
        /// </summary>
        private void onOrderAction(string orderStatus, OrderWrapper orderWrapper)
        {
            // Applies one broker order event to the local order list, the host position and the
            // execution list; the event's status string selects the branch, and any exception is
            // logged.
            LogHeader logHeader = null;
            try
            {
                TradeOrder tradeOrder = null;
                Robot robot = RobotUtils.FindExistingRobotForm();
                Account account = robot.GetAccount(orderWrapper.AccountId);

                // Get the trade order no matter if the id is local or server generated.
                tradeOrder = _orders.FirstOrDefault(o => o.OrderId == orderWrapper.OrderId);
                // Orders placed before the server assigned an id are found by LocalOrderId; their
                // OrderId is then replaced, so later events that carry the server id match on the
                // first lookup.
                if (tradeOrder == null)
                {
                    tradeOrder = _orders.FirstOrDefault(o => o.OrderId == orderWrapper.LocalOrderId);
                    if (tradeOrder != null)
                    {
                        if (TryGetLogHeader(out logHeader, $"Local Order {orderWrapper.LocalOrderId} Converted to {orderWrapper.OrderId}"))
                            log.Info(logHeader);

                        tradeOrder.OrderId = orderWrapper.OrderId;
                    }
                }
                if (TryGetLogHeader(out logHeader, $"Order Action {orderStatus} {orderWrapper.OrderId} {orderWrapper.LocalOrderId}"))
                    log.Info(logHeader);

                switch (orderStatus)
                {
                    // NEW and REJECTED always build a fresh TradeOrder from the wrapper, even when
                    // a tracked order was found, and its status comes from the wrapper's Status
                    // field.
                    case "NEW":
                    case "REJECTED":
                        AddOrderFromPortfolio(robot, account, orderWrapper);
                        break;
                    case "OPEN":
                        // An OPEN event for an unknown order rebuilds it from the wrapper; for a
                        // known order it only marks it Submitted.
                        if (tradeOrder == null)
                        {
                            AddOrderFromPortfolio(robot, account, orderWrapper);
                        }
                        else
                        {
                            tradeOrder.Status = TradeOrderStatus.Submitted;
                            OrderUpdated?.Invoke(this, tradeOrder);
                        }
                        break;
                    // Copies stop, limit, good-after time and quantity from the broker;
                    // Convert.ToInt32 rounds halves to even, so 10.5 shares become 10.
                    case "ORDER_MODIFIED":
                        tradeOrder.StopPrice = orderWrapper.StopPrice;
                        tradeOrder.LimitPrice = orderWrapper.LimitPrice;
                        tradeOrder.GoodAfterTime = orderWrapper.GoodAtDateTime;
                        tradeOrder.Shares = Convert.ToInt32(orderWrapper.OrderedQuantity);
                        OrderUpdated?.Invoke(this, tradeOrder);
                        break;
                    case "CANCELLED":
                        // Cancels for unknown orders are ignored; a known order is marked
                        // Cancelled, loses its OCA group, is reported and then removed from
                        // _orders, so later events for it are no longer matched.
                        if (tradeOrder == null)
                        {
                            return;
                        }

                        // Update order info
                        tradeOrder.Status = TradeOrderStatus.Cancelled;
                        tradeOrder.OcaGroup = null;
                        OrderUpdated?.Invoke(this, tradeOrder);

                        // Remove the order.
                        _orders.Remove(tradeOrder);
                        break;
                    case "EXECUTED":
                        // Update Position
                        Position position = robot.GetPosition(orderWrapper.Symbol, this, account, "STK");
                        int sharesExecuted = Convert.ToInt32(orderWrapper.FilledQuantity ?? 0);
                        decimal avgPrice = Convert.ToDecimal(orderWrapper.AverageExecutionPrice ?? 0);
                        // When the position was flat before this fill, its creation time and
                        // average cost come from this fill, for example flat then buying 100 at
                        // 10.00 gives an AverageCost of 10.00; otherwise AverageCost is not
                        // changed here.
                        if (position.Shares == 0)
                        {
                            if (orderWrapper.ExecutedTime != null)
                                position.Created = (DateTime)orderWrapper.ExecutedTime;

                            position.AverageCost = avgPrice;
                        }

                        // A fill for an order this manager does not track first rebuilds that
                        // order from the wrapper, so the strategy lookup and status update below
                        // have an order to work on.
                        if (tradeOrder == null)
                        {
                            tradeOrder = AddOrderFromPortfolio(robot, account, orderWrapper);
                        }

                        TradingStrategy strategy = GetStrategyIfPossible(tradeOrder.Instrument, account);
                        if (strategy != null)
                        {
                            position.Strategy = strategy;
                        }

                        tradeOrder.Status = TradeOrderStatus.Filled;
                        // FilledShares is set to this report's filled quantity, not added to an
                        // earlier value.
                        tradeOrder.FilledShares = sharesExecuted;
                        tradeOrder.FilledPrice = avgPrice;
                        // A missing ExecutedTime falls back to the current time.
                        tradeOrder.Updated = orderWrapper.ExecutedTime ?? ServerFormats.Now;

                        OrderUpdated?.Invoke(this, tradeOrder);

                        // Update Position
                        position.Account = account;
                        position.Broker = this;

                        // Only BUY and BUY_TO_COVER add shares. Every other action string,
                        // including SELL_SHORT, subtracts and increases SharesSold.
                        if (orderWrapper.OrderAction == "BUY" || orderWrapper.OrderAction == "BUY_TO_COVER")
                        {
                            position.Shares += sharesExecuted;
                            position.SharesBought += sharesExecuted;
                        }
                        else
                        {
                            position.Shares -= sharesExecuted;
                            position.SharesSold += sharesExecuted;
                        }

                        // The position leaves the robot's pending list before PositionUpdated is
                        // raised.
                        robot.RemovePositionFromPendingActionsList(position);
                        PositionUpdated?.Invoke(this, position);

                        // The broker's order id doubles as the execution id, so one order yields
                        // one execution id.
                        TradeExecution execution = new TradeExecution()
                        {
                            Account = account,
                            Broker = this,
                            ExecId = orderWrapper.OrderId,
                            Symbol = orderWrapper.Symbol,
                            Instrument = robot.GetInstrument(orderWrapper.Symbol, "STK"),
                            Shares = Convert.ToInt32(orderWrapper.FilledQuantity ?? 0),
                            IsBuy = IsBuyFromMibeVioOrderAction(orderWrapper.OrderAction),
                            OrderId = orderWrapper.OrderId,
                            Price = Convert.ToDouble(orderWrapper.AverageExecutionPrice),
                            Commission = Convert.ToDouble(orderWrapper.EstimatedCommission),
                            FillTime = orderWrapper.ExecutedTime ?? ServerFormats.Now
                        };

                        _executions.Add(execution);

                        ExecutionReported?.Invoke(this, execution, tradeOrder);

                        // Save positions for later so we can get the RealizedProfit when we close a position.
                        try
                        {
                            // When this fill leaves the position flat, its result is cached; for
                            // example long at an average cost of 10, closing 50 shares at 12 adds
                            // (12 − 10) × 50 = 100, and short at 10 covering at 12 adds (10 − 12)
                            // × 50 = −100.
                            if (position.Shares == 0)
                            {
                                if (_cachedPositions == null)
                                    _cachedPositions = new List<CachedPosition>();

                                decimal realizedProfit = 0;
                                // A position whose IsLong is null is treated as long.
                                if (position.IsLong.GetValueOrDefault(true))
                                {
                                    realizedProfit = ((Convert.ToDecimal(execution.Price) - position.AverageCost) * execution.Shares);
                                }
                                else
                                {
                                    realizedProfit = (position.AverageCost - Convert.ToDecimal(execution.Price)) * execution.Shares;
                                }

                                CachedPosition cachedPosition = new CachedPosition()
                                {
                                    Shares = position.Shares,
                                    Created = position.Created,
                                    Flattened = DateTime.Now.Date,
                                    AccountId = orderWrapper.AccountId,
                                    Symbol = position.Symbol,
                                    AverageCost = position.AverageCost,
                                    RealizedProfit = position.RealizedProfit + realizedProfit
                                };
                                _cachedPositions.Add(cachedPosition);
                                // The JSON is assigned to the setting here; this method does not
                                // call Save.
                                Settings.Default.positions = JsonConvert.SerializeObject(_cachedPositions, new JsonSerializerSettings { NullValueHandling = NullValueHandling.Ignore });
                            }
                        }
                        catch (Exception ex)
                        {
                            // A failure while caching is only logged; the execution has already
                            // been reported.
                            log.Error(ex.Message, ex);
                        }
                        break;
                    default:
                        // Unknown statuses are logged and raise no host event.
                        log.Warn(TryGetLogHeader(out logHeader, $"Unknown Order Status:{orderStatus}"));
                        break;
                }
            }
            catch (Exception ex)
            {
                if (TryGetLogHeader(out logHeader, $"Exception"))
                    log.Error(logHeader, ex);
            }
        }

        /// <summary>
        /// A quote can raise up to three PriceTick events, in the order last, ask and bid; a price
        /// that is null, zero or negative is skipped, and any exception is dropped.
        /// </summary>
        private void onQuote(BrokerInterfaceMibeVio.Api.Quote quote)
        {
            try
            {
                decimal? tickValue = null;
                Robot.PriceType type = Robot.PriceType.Last;

                if (quote.last != null && quote.last > 0)
                {
                    tickValue = quote.last;
                    type = Robot.PriceType.Last;
                    PriceTick?.Invoke(tickValue.Value, type, quote.symbol, "STK");
                }

                if (quote.ask != null && quote.ask > 0)
                {
                    tickValue = quote.ask;
                    type = Robot.PriceType.Ask;
                    PriceTick?.Invoke(tickValue.Value, type, quote.symbol, "STK");
                }

                if (quote.bid != null && quote.bid > 0)
                {
                    tickValue = quote.bid;
                    type = Robot.PriceType.Bid;
                    PriceTick?.Invoke(tickValue.Value, type, quote.symbol, "STK");
                }
            }
            catch (Exception ex) { }
        }

        /// <summary>
        /// Gets the list of order actions to complete the orders.
        /// </summary>
        private List<Tuple<string, decimal>> GetOrderActions(bool buy, decimal positionQuantity, decimal orderQuantity, TradeOrderSource tradeOrderSource)
        {
            // Splits a request into broker actions with quantities; buy is ignored for closing
            // sources, and otherwise a request that crosses zero is split into a closing leg and
            // an opening leg.
            var orderActions = new List<Tuple<string, decimal>>();
            // EXIT, CLOSE, ORB and NOSO close the position: a short position gets BUY_TO_COVER,
            // while a flat or long one gets SELL, each for the full order quantity, for example
            // −200 with 200 ordered gives BUY_TO_COVER 200.
            if (tradeOrderSource == TradeOrderSource.EXIT || tradeOrderSource == TradeOrderSource.CLOSE || tradeOrderSource == TradeOrderSource.ORB || tradeOrderSource == TradeOrderSource.NOSO)
            {
                if (positionQuantity < 0)
                {
                    orderActions.Add(Tuple.Create("BUY_TO_COVER", orderQuantity));
                }
                else
                {
                    orderActions.Add(Tuple.Create("SELL", orderQuantity));
                }
            }
            else
            {
                // Selling from flat or short opens or adds to a short position.
                if (positionQuantity <= 0 && !buy)
                {
                    orderActions.Add(Tuple.Create("SELL_SHORT", orderQuantity));
                }
                else if (positionQuantity > 0 && !buy)
                {
                    // Selling from long: long 100 selling 60 leaves 40, giving one SELL 60;
                    // selling 150 leaves −50, giving SELL 100 then SELL_SHORT 50.
                    decimal remaining = (positionQuantity - orderQuantity);
                    if (remaining >= 0) // We will still hold a position, so sell the full order amount.
                    {
                        orderActions.Add(Tuple.Create("SELL", orderQuantity));
                    }
                    else // fliping position, sell the remaining long, and go short with the balance.
                    {
                        orderActions.Add(Tuple.Create("SELL", Math.Abs(positionQuantity))); // Sell all positions to go flat.
                        orderActions.Add(Tuple.Create("SELL_SHORT", Math.Abs(remaining))); // Go Short with the balance.
                    }
                }
                else if ((positionQuantity >= 0 & buy))
                {
                    // Buying from flat or long is a single BUY.
                    orderActions.Add(Tuple.Create("BUY", orderQuantity));
                }
                else if ((positionQuantity < 0 & buy))
                {
                    // Buying while short: short 100 buying 30 leaves −70, giving BUY_TO_COVER 30;
                    // buying 150 leaves 50, giving BUY_TO_COVER 100 then BUY 50.
                    decimal remaining = (positionQuantity + orderQuantity);
                    if (remaining <= 0) // We will still hold a position, so buy the full order amount.
                    {
                        orderActions.Add(Tuple.Create("BUY_TO_COVER", orderQuantity));
                    }
                    else // flipping position, buy to cover the avaliable short, and go long with the balance (same as using modify).
                    {
                        orderActions.Add(Tuple.Create("BUY_TO_COVER", Math.Abs(positionQuantity))); // Buy to cover all the short positions to become flat.
                        orderActions.Add(Tuple.Create("BUY", Math.Abs(remaining))); // Buy with the balance.
                    }
                }
            }

            return orderActions;
        }

        /// <summary>
        /// Takes the strategy of the most recently created tracked order with the same symbol and
        /// an account equal by == to the given one; it returns null when none match or when that
        /// order has no strategy.
        /// </summary>
        private TradingStrategy GetStrategyIfPossible(Instrument instrument, Account account)
        {
            TradingStrategy strategy = null;

            var strategyOrders = _orders.Where(x => x.Instrument != null && x.Instrument.Symbol == instrument.Symbol && x.Account == account).ToList();
            if (strategyOrders.Count() > 0)
            {
                strategy = strategyOrders.OrderByDescending(x => x.Created).First().TradingStrategy;
            }

            return strategy;
        }

        /// <summary>
        /// Appends without checking ids; lookups elsewhere take the first order with a matching
        /// OrderId.
        /// </summary>
        private void addOrder(TradeOrder tradeOrder)
        {
            _orders.Add(tradeOrder);
        }

        /// <summary>
        /// Builds a host TradeOrder from a broker wrapper, attaches it to the host position, tracks
        /// it and raises OrderCreated and then OrderUpdated; it returns the new order for callers
        /// that continue with it.
        /// </summary>
        private TradeOrder AddOrderFromPortfolio(Robot robot, Account account, OrderWrapper orderWrapper)
        {
            // A null broker OrderId becomes an empty string for both ids; quantities default to 0
            // when missing.
            TradeOrder tradeOrder = new TradeOrder()
            {
                Broker = this,
                Account = account,
                OrderId = orderWrapper.OrderId ?? "",
                LocalOrderId = orderWrapper.OrderId ?? "",
                ParentId = orderWrapper.ParentOrderId,
                TradeType = GetCyleNiaTradeType(orderWrapper.PriceType),
                TimeInForce = GetCyleNiaTimeInForce(orderWrapper.OrderTerm),
                Created = orderWrapper.PlacedTime,
                Buy = IsBuyFromMibeVioOrderAction(orderWrapper.OrderAction),
                Shares = Convert.ToInt32(orderWrapper.OrderedQuantity ?? 0),
                FilledShares = Convert.ToInt32(orderWrapper.FilledQuantity ?? 0),
                Status = GetCyleNiaTradeOrderStatus(orderWrapper.Status),
                GoodAfterTime = orderWrapper.GoodAtDateTime,
                GoodUntilTime = orderWrapper.GoodUntilDateTime,
                Symbol = orderWrapper.Symbol,
                Instrument = new Instrument(orderWrapper.Symbol, "STK"),
                OrderReference = orderWrapper.OrderReference,
                IsEntryOrder = orderWrapper.IsEntryOrder()
            };

            if (!string.IsNullOrEmpty(orderWrapper.ErrorReason))
            {
                tradeOrder.ErrorReason = orderWrapper.ErrorReason;
            }

            TradingStrategy strategy = GetStrategyIfPossible(tradeOrder.Instrument, account);
            if (strategy != null)
            {
                tradeOrder.TradingStrategy = strategy;
            }


            // Only the price that matches the order type is copied, so a stop-limit order rebuilt
            // here carries neither price.
            if (tradeOrder.TradeType == TradeType.Stop)
            {
                tradeOrder.StopPrice = orderWrapper.StopPrice;
            }

            if (tradeOrder.TradeType == TradeType.Limit)
            {
                tradeOrder.LimitPrice = orderWrapper.LimitPrice;
            }

            if (tradeOrder.TradeType == TradeType.TrailingStop)
            {
                tradeOrder.TrailingStopDistance = orderWrapper.OffsetValue;
            }

            // A non-empty OrderNumber is appended to both ids, for example OrderId "123" with
            // OrderNumber "2" becomes "123.2".
            if (!string.IsNullOrEmpty(orderWrapper.OrderNumber))
            {
                tradeOrder.OrderId += $".{orderWrapper.OrderNumber}";
                tradeOrder.LocalOrderId += $".{orderWrapper.OrderNumber}";
            }

            tradeOrder.Updated = orderWrapper.UpdatedTime;
            if (orderWrapper.AverageExecutionPrice != null)
            {
                tradeOrder.FilledPrice = orderWrapper.AverageExecutionPrice.Value;
            }

            // The group comes from the shared _ocaGroups dictionary, so orders with the same group
            // name share one OcaGroup object.
            if (!string.IsNullOrEmpty(orderWrapper.OcaGroup))
            {
                tradeOrder.OcaGroup = getOcaGroup(orderWrapper.OcaGroup);
            }

            tradeOrder.Position = robot.GetPosition(tradeOrder.Symbol, this, account, "STK");
            RobotUtils.AttachOrderToPosition(tradeOrder.Position, tradeOrder);
            addOrder(tradeOrder);

            OrderCreated?.Invoke(this, tradeOrder);
            OrderUpdated?.Invoke(this, tradeOrder);

            return tradeOrder;
        }

        /// <summary>
        /// Gets current information from the API.
        /// </summary>
        private void LoadPortfolio()
        {
            // Rebuilds local state from the broker in three passes over the accounts: accounts
            // first, then filled executions, then orders, positions and today's cached positions,
            // each pass closed by its completion event; a failure marks the manager disconnected.
            try
            {
                // Fresh collections replace any from an earlier connection before broker data is
                // read.
                _orders = new List<TradeOrder>();
                _ocaGroups = new Dictionary<string, OcaGroup>();
                _executions = new List<TradeExecution>();
                try
                {
                    // Cached positions not flattened today are dropped and the shortened list is
                    // written back; if the stored text cannot be parsed, the error is logged and
                    // loading continues.
                    _cachedPositions = JsonConvert.DeserializeObject<List<CachedPosition>>(Settings.Default.positions);
                    if (_cachedPositions != null)
                    {
                        _cachedPositions.RemoveAll(cp => cp.Flattened.Date != DateTime.Now.Date);
                        Settings.Default.positions = JsonConvert.SerializeObject(_cachedPositions, new JsonSerializerSettings { NullValueHandling = NullValueHandling.Ignore });
                    }
                }
                catch (Exception e)
                {
                    log.Error(e.Message, e);
                }

                var accounts = _api.GetUserPortfolio();
                Robot robot = RobotUtils.FindExistingRobotForm();
                foreach (var mibeVioAccount in accounts)
                {
                    // Every account is announced before AccountsComplete, and the passes below
                    // look accounts up through robot.GetAccount only after that event.
                    AccountReceived?.Invoke(this, new Account()
                    {
                        Broker = this,
                        Name = mibeVioAccount.Id,
                        BuyingPower = mibeVioAccount.BalanceDetail.Computed.cashAvailableForInvestment,
                        AvailableFunds = mibeVioAccount.BalanceDetail.Computed.cashAvailableForWithdrawal,
                        UnrealizedProfit = mibeVioAccount.UnRealizedProfitLoss,
                        RealizedProfit = mibeVioAccount.RealizedProfitLoss,
                        AccountValue = mibeVioAccount.BalanceDetail.Computed.RealTimeValues.totalAccountValue,
                        FractionalTrading = new FractionalTrading
                        {
                            Enabled = false
                        }
                    });

                }

                AccountsComplete?.Invoke(this);

                foreach (var mibeVioAccount in accounts)
                {
                    Account account = robot.GetAccount(mibeVioAccount.Id);
                    foreach (OrderWrapper eto in mibeVioAccount.Orders ?? Enumerable.Empty<OrderWrapper>())
                    {
                        TradeOrderStatus status = GetCyleNiaTradeOrderStatus(eto.Status);
                        // Only orders the broker reports as filled or partly filled produce
                        // executions, and all of them are reported before ExecutionsEnd.
                        if (status == TradeOrderStatus.Filled || status == TradeOrderStatus.PartFilled)
                        {
                            TradeExecution execution = new TradeExecution()
                            {
                                Account = account,
                                Broker = this,
                                ExecId = eto.OrderId,
                                Symbol = eto.Symbol,
                                Instrument = robot.GetInstrument(eto.Symbol, "STK"),
                                Shares = Convert.ToInt32(eto.FilledQuantity ?? 0),
                                IsBuy = IsBuyFromMibeVioOrderAction(eto.OrderAction),
                                OrderId = eto.OrderId,
                                Price = Convert.ToDouble(eto.AverageExecutionPrice),
                                Commission = Convert.ToDouble(eto.EstimatedCommission),
                                FillTime = eto.ExecutedTime ?? ServerFormats.Now
                            };

                            TradeOrder tradeOrder = _orders.FirstOrDefault(o => o.OrderId == eto.OrderId);
                            ExecutionReported?.Invoke(this, execution, tradeOrder);
                        }
                    }
                }

                ExecutionsEnd?.Invoke(this);

                foreach (var mibeVioAccount in accounts)
                {
                    Account account = robot.GetAccount(mibeVioAccount.Id);
                    foreach (OrderWrapper eto in mibeVioAccount.Orders ?? Enumerable.Empty<OrderWrapper>())
                    {
                        // Every broker order, whatever its status, is rebuilt and tracked.
                        AddOrderFromPortfolio(robot, account, eto);
                    }

                    foreach (ePosition etp in mibeVioAccount.Positions ?? Enumerable.Empty<ePosition>())
                    {
                        Position position = robot.GetPosition(etp.Product.symbol, this, account, "STK");
                        // A position the robot does not return is created here and only passed on
                        // through PositionUpdated.
                        if (position == null)
                        {
                            position = new Position();
                        }

                        position.Created = etp.entryTime;
                        position.Broker = this;
                        position.Account = account;
                        position.Instrument = robot.GetInstrument(etp.Product.symbol, "STK");
                        // Shares and realized profit are added to the existing values, while
                        // creation time and average cost are replaced.
                        position.Shares += etp.quantity;
                        position.RealizedProfit += etp.RealizedProfitLoss;
                        position.AverageCost = etp.costPerShare;

                        // The last trade price is written on the robot form's thread through
                        // InvokeIfRequired.
                        MiscHelper.InvokeIfRequired(robot, () => { position.Instrument.Last = etp.Quick.lastTrade; });

                        PositionUpdated?.Invoke(this, position);
                    }

                    // Load cached positions for the day.
                    try
                    {
                        if (_cachedPositions != null)
                        {
                            foreach (CachedPosition cp in _cachedPositions)
                            {
                                // A cached position is shown only for its own account and only
                                // when that account has no live position in the same symbol, so a
                                // symbol traded again today is not shown twice.
                                if (!mibeVioAccount.Positions.Any(p => p.Product.symbol == cp.Symbol) && mibeVioAccount.Id == cp.AccountId)
                                {
                                    Position cachedPosition = robot.GetPosition(cp.Symbol, this, account, "STK");
                                    if (cachedPosition == null)
                                    {
                                        cachedPosition = new Position();
                                    }

                                    cachedPosition.Broker = this;
                                    cachedPosition.Account = account;
                                    cachedPosition.Instrument = robot.GetInstrument(cp.Symbol, "STK");
                                    cachedPosition.AverageCost = cp.AverageCost;
                                    // Cached share counts are truncated to whole shares, for
                                    // example 0.0 stays 0.
                                    cachedPosition.Shares = Math.Truncate(cp.Shares);
                                    cachedPosition.RealizedProfit = cp.RealizedProfit;

                                    PositionUpdated?.Invoke(this, cachedPosition);
                                }
                            }
                        }
                    }
                    catch (Exception e)
                    {
                        log.Error(e.Message, e);
                    }
                }


                // PositionsEnd is raised once, after every account's positions.
                PositionsEnd?.Invoke(this);
            }
            catch (Exception ex)
            {
                LogHeader logHeader;
                if (TryGetLogHeader(out logHeader, $"Exception"))
                    log.Error(logHeader, ex);

                // On failure the manager marks itself disconnected, raises Disconnected and shows
                // the exception text; _api is kept.
                _connected = false;
                this.Disconnected.Invoke(this);
                this.MessageSent.Invoke(this, ex.Message, "MibeVio Manager", false);
            }
        }


        /// <summary>
        /// Raises MessageSent only when someone subscribed; the source string is passed through as
        /// given, for example "fileonly".
        /// </summary>
        private void SendMessage(string message, string source = "MibeVio Client")
        {
            MessageSent?.Invoke(this, message, source, false);
        }

        /// <summary>
        /// Builds the group name from symbol, side and size, for example "XYZ.B.100" for a
        /// 100-share buy, so orders that share all three share one group; it returns null for
        /// orders not Created or Submitted, or when the lookup throws.
        /// </summary>
        private OcaGroup getOcaGroup(TradeOrder tradeOrder)
        {
            try
            {
                string ocaGroupName = $"{tradeOrder.Instrument.Symbol}.{(tradeOrder.Buy ? 'B' : 'S')}.{tradeOrder.Shares}";
                if (tradeOrder.Status == TradeOrderStatus.Submitted || tradeOrder.Status == TradeOrderStatus.Created)
                {
                    if (!_ocaGroups.ContainsKey(ocaGroupName))
                    {
                        _ocaGroups.Add(ocaGroupName, new OcaGroup(ocaGroupName));
                    }

                    return _ocaGroups[ocaGroupName];
                }
            }
            catch (Exception ex)
            {
                LogHeader logHeader;
                if (TryGetLogHeader(out logHeader, $"Exception"))
                    log.Error(logHeader, ex);
            }

            return null;
        }

        /// <summary>
        /// Returns the existing group for a name, or creates and stores one, so the same name
        /// always gives the same object until the dictionary is cleared.
        /// </summary>
        private OcaGroup getOcaGroup(string name)
        {
            try
            {
                if (!_ocaGroups.ContainsKey(name))
                {
                    _ocaGroups.Add(name, new OcaGroup(name));
                }

                return _ocaGroups[name];
            }
            catch (Exception ex)
            {
                LogHeader logHeader;
                if (TryGetLogHeader(out logHeader, $"Exception"))
                    log.Error(logHeader, ex);
            }

            return null;
        }

        /// <summary>
        /// Gets the version of the manager.
        /// </summary>
        public string version()
        {
            // The version is the file version of the assembly file this class is loaded from.
            var assembly = Assembly.GetExecutingAssembly();
            var fileVersionInfo = System.Diagnostics.FileVersionInfo.GetVersionInfo(assembly.Location);
            return fileVersionInfo.FileVersion;
        }

        /// <summary>
        /// Gets the log header.
        /// </summary>
        private bool TryGetLogHeader(out LogHeader logHeader, string message = null, object data = null)
        {
            // Logging headers come from the API, so this fails while _api is null; it then logs
            // the error and returns false, and callers skip that log line.
            logHeader = null;
            try
            {
                logHeader = _api.getInterfaceLogHeader(message, data);
                return true;
            }
            catch (Exception ex)
            {
                log.Error(ex);
                return false;
            }
        }

        /// <summary>
        /// Gets the open trade orders of an account for a symbol and direction.
        /// </summary>
        public List<TradeOrder> GetMatchingOrders(string accountId, string symbol, bool buy)
        {
            // Matches only orders that already have an id and are Submitted, for the given account
            // name, symbol and direction.
            return _orders.Where(o => accountId == o.Account.Name && !string.IsNullOrEmpty(o.OrderId) && symbol == o.Symbol && o.Buy == buy && o.Status == TradeOrderStatus.Submitted).ToList();
        }

        /// <summary>
        /// Maps direction and entry flag to a broker action: buy entry BUY, buy exit BUY_TO_COVER,
        /// sell entry SELL_SHORT, sell exit SELL; the four branches cover every combination, so the
        /// final return is never reached.
        /// </summary>
        public string GetOrderAction(bool buy, bool entryOrder)
        {
            if ((buy) & (entryOrder))
            {
                return "BUY";
            }
            else if ((buy) && (!entryOrder))
            {
                return "BUY_TO_COVER";
            }
            else if ((!buy) & (entryOrder))
            {
                return "SELL_SHORT";
            }
            else if ((!buy) && (!entryOrder))
            {
                return "SELL";
            }

            return string.Empty;
        }

        /// <summary>
        /// Matches on the lower-cased enum name, for example TradeType.StopLimit becomes
        /// "stoplimit" and then STOP_LIMIT; any other type is sent as MARKET.
        /// </summary>
        public string PriceType(TradeType tradeType)
        {
            switch (tradeType.ToString().ToLower())
            {
                case "market":
                    return "MARKET";
                case "limit":
                    return "LIMIT";
                case "stop":
                    return "STOP";
                case "stoplimit":
                    return "STOP_LIMIT";
                case "trailingstop":
                    return "TRAILING_STOP_CNST";
                default:
                    return "MARKET";
            }
        }

        /// <summary>
        /// Maps a strategy entry type to the matching order type, with Market for any other value.
        /// </summary>
        public TradeType GetTradeType(TradeEntryType tradeEntryType)
        {
            switch (tradeEntryType)
            {
                case TradeEntryType.Market:
                    return TradeType.Market;
                case TradeEntryType.Limit:
                    return TradeType.Limit;
                case TradeEntryType.Stop:
                    return TradeType.Stop;
                case TradeEntryType.StopLimit:
                    return TradeType.StopLimit;
                default:
                    return TradeType.Market;
            }
        }

        /// <summary>
        /// Spaces become underscores after upper-casing, so "buy to cover" matches BUY_TO_COVER; an
        /// unknown action counts as a buy, and the string must not be null because ToUpper is
        /// called on it directly.
        /// </summary>
        private bool IsBuyFromMibeVioOrderAction(string orderAction)
        {
            switch (orderAction.ToUpper().Replace(" ", "_"))
            {
                case "BUY":
                case "BUY_TO_COVER":
                case "BUY_OPEN":
                case "BUY_CLOSE":
                    return true;
                case "SELL_OPEN":
                case "SELL":
                case "SELL_SHORT":
                case "SELL_CLOSE":
                    return false;
                default:
                    return true;
            }
        }

        /// <summary>
        /// Reverse of PriceType for broker strings, for example "trailing stop cnst" becomes
        /// TRAILING_STOP_CNST and then TrailingStop; unknown strings become Market.
        /// </summary>
        private TradeType GetCyleNiaTradeType(string tradeType)
        {
            switch (tradeType.ToUpper().Replace(" ", "_"))
            {
                case "MARKET":
                    return TradeType.Market;
                case "LIMIT":
                    return TradeType.Limit;
                case "STOP":
                    return TradeType.Stop;
                case "STOP_LIMIT":
                    return TradeType.StopLimit;
                case "TRAILING_STOP_CNST":
                    return TradeType.TrailingStop;
                default:
                    return TradeType.Market;
            }
        }

        /// <summary>
        /// Broker statuses are normalised the same way, for example "Cancel Requested" becomes
        /// CANCEL_REQUESTED and then Cancelled; any status not listed, such as NEW, becomes
        /// Created.
        /// </summary>
        private TradeOrderStatus GetCyleNiaTradeOrderStatus(string status)
        {
            switch (status.ToUpper().Replace(" ", "_"))
            {
                case "CANCELLED":
                case "CANCEL_REQUESTED":
                case "EXPIRED":
                    return TradeOrderStatus.Cancelled;
                case "EXECUTED":
                case "DONE_TRADE_EXECUTED":
                    return TradeOrderStatus.Filled;
                case "INDIVIDUAL_FILLS":
                    return TradeOrderStatus.PartFilled;
                case "OPEN":
                    return TradeOrderStatus.Submitted;
                case "REJECTED":
                    return TradeOrderStatus.Rejected;
                default:
                    return TradeOrderStatus.Created;
            }
        }

        /// <summary>
        /// Maps broker durations to host codes; unknown durations become GDA.
        /// </summary>
        private string GetCyleNiaTimeInForce(string duration)
        {
            switch (duration.ToUpper().Replace(" ", "_"))
            {
                case "GOOD_UNTIL_CANCEL":
                    return "GTC";
                case "GOOD_FOR_DAY":
                    return "GDA";
                case "FILL_OR_KILL":
                    return "FOK";
                default:
                    return "GDA";
            }
        }

        /// <summary>
        /// A SELL_SHORT action always gets GOOD_FOR_DAY whatever the duration; otherwise only GTC,
        /// in any letter case, gives GOOD_UNTIL_CANCEL and everything else gives GOOD_FOR_DAY.
        /// </summary>
        private string GetMibeVioTimeInForce(string duration, string orderAction = "")
        {
            if (orderAction == "SELL_SHORT")
            {
                return "GOOD_FOR_DAY";
            }

            switch (duration.ToUpper().Replace(" ", "_"))
            {
                case "GTC":
                    return "GOOD_UNTIL_CANCEL";
                case "GDA":
                default:
                    return "GOOD_FOR_DAY";
            }
        }

        /// <summary>
        /// Accepts a position from the host but does nothing with it.
        /// </summary>
        public void AddPosition(Account account, string symbol, double avgPrice, DateTime entryTime, short isLong, int shares)
        {
        }
    }
}
