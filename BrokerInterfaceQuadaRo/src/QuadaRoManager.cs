/*
 * Bridges the host trading program to a remote broker through a server relay. Outgoing requests
 * are built as command messages that carry the session token and the paper or live environment
 * name, and they go out through the connection master's send manager. Replies and streamed updates
 * come back through QuadaRoMessageReceived, which dispatches on the MessageType field to the
 * portfolio, order, position and account handlers. Order, execution and OCA group state belongs to
 * each instance and is allocated only when a portfolio response arrives, so most code touching
 * those collections assumes LoadPortfolio has already run. A paper instance and a live instance
 * are created together and kept in a static list, so the settings dialog can disconnect both.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Windows.Forms;
using BrokerInterfaceQuadaRo.UI;
using Newtonsoft.Json;

using CyleNia.ServerConnection;
using CyleNia.Logging;
using CyleNia.Extensions;
using CyleNia.MiscSupport;
using EvvoTia;
using CyleNia.TIProGUI;
using CyleNia.ZenbeLio.Interfaces;
using DalneVia.BrokerModels;
using Newtonsoft.Json.Linq;

namespace BrokerInterfaceQuadaRo
{
    /// <summary>
    /// Each instance is bound to one environment in its constructor, and that choice fixes its
    /// display name, internal code, icon and the environment field of every request it sends.
    /// </summary>
    public class QuadaRoManager : BrokerManager, IBroker, IBrokerInit
    {
        /// <summary>
        /// Replaced by a fresh list on every GetBrokerExtensions call, so it holds only the most
        /// recently created paper and live pair; showSettings walks it to disconnect every
        /// connected instance.
        /// </summary>
        static List<QuadaRoManager> _quadaRoManagerInstances;
        /// <summary>
        /// Either "Paper" or "Live"; sent as the environment field of every request except connect,
        /// where it travels inside the serialized connect request, and appended to Name().
        /// </summary>
        readonly string ENVIRONMENT_NAME;
        readonly bool PAPER_TRADING;
        /// <summary>
        /// Base internal code; InternalCode() appends "S" for paper or "L" for live, giving "TSS"
        /// or "TSL".
        /// </summary>
        static readonly string INTERNAL_CODE = "TS";
        static readonly string BROKER = "QuadaRo";
        /// <summary>
        /// Set to true only when an "authorized" message arrives, and cleared by DisconnectCleanup
        /// or a failed portfolio load.
        /// </summary>
        private bool _connected;
        /// <summary>
        /// True from the moment Connect sends its request until "authorized" arrives or sending
        /// fails; while both flags are false every incoming message is dropped.
        /// </summary>
        private bool _connecting;
        /// <summary>
        /// Null until the first portfolio response, when LoadPortfolio allocates it; ManageOrder
        /// appends every order it has not seen before.
        /// </summary>
        private List<TradeOrder> _orders;
        /// <summary>
        /// Keyed by broker order number and holding the last cumulative execution seen for that
        /// order, so a later partial fill can be reported as the difference from the stored one.
        /// </summary>
        private Dictionary<string, TradeExecution> _executions;
        /// <summary>
        /// Read by LoadPortfolio to decide whether ExecutionsEnd is raised after the execution
        /// pass.
        /// </summary>
        private bool _executionsLoaded;
        /// <summary>
        /// One OcaGroup object per group name, created on demand by getOcaGroup so that every order
        /// reporting the same group name shares one instance.
        /// </summary>
        private Dictionary<string, OcaGroup> _ocaGroups;
        /// <summary>
        /// Taken from the main program in the constructor; every outgoing message in this class
        /// goes through its SendManager.
        /// </summary>
        private readonly IConnectionMaster _connectionMaster;
        /// <summary>
        /// A new token is created on each Connect and passed with the connect request, whose
        /// replies and later streamed updates arrive in QuadaRoMessageReceived.
        /// </summary>
        private TalkWithServer.CancelToken _streamingMessageId;

        /// <summary>
        /// Events raised to the host as connection, order, execution, position and account data
        /// arrive from the server.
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
        /// The empty accessors drop any handler added, so subscribing has no effect; the new
        /// modifier hides the base class event of the same name, and the other events with empty
        /// accessors below behave the same way.
        /// </summary>
        public new event AccountDownloadHandler AccountDownload
        {
            add { } // not implemented
            remove { }
        }
        public event PositionUpdatedHandler PositionUpdated;
        public event PositionsEndHandler PositionsEnd;
        public new event CommissionReportedHandler CommissionReported
        {
            add { } // not implemented
            remove { }
        }
        public event ExecutionsEndHandler ExecutionsEnd;
        public event AccountUpdatedHandler AccountUpdated;
        public new event OcaGroupReceivedHandler OcaGroupReceived
        {
            add { } // not implemented
            remove { }
        }
        public new event DebugStatusChangedHandler DebugStatusChanged
        {
            add { } // not implemented
            remove { }
        }
        public new event AllocationProfilesReceivedHandler AllocationProfilesReceived
        {
            add { } // not implemented
            remove { }
        }
        public new event PriceTickHandler PriceTick
        {
            add { } // not implemented
            remove { }
        }

        /// <summary>
        /// Value of the "command" field in every outgoing message; the subcommand field then
        /// selects connect, reset, disconnect, orders or portfolio.
        /// </summary>
        readonly string _command = "quadaro_command";

        /// <summary>
        /// Only records the environment and the connection master; the order, execution and OCA
        /// collections stay null until a portfolio is loaded.
        /// </summary>
        public QuadaRoManager(CyleNia.Extensions.IMainProgram robotProgram, bool paperTrading)
        {
            PAPER_TRADING = paperTrading;
            ENVIRONMENT_NAME = paperTrading ? "Paper" : "Live";
            _connectionMaster = robotProgram.ConnectionMaster;
        }

        /// <summary>
        /// Builds the paper instance first and the live one second, and records both in the static
        /// list. The argument must be an IMainProgram, or the cast throws before any instance is
        /// made.
        /// </summary>
        public static IList<object> GetBrokerExtensions(object robotProgram)
        {
            _quadaRoManagerInstances = new List<QuadaRoManager>();
            var tmpList = new List<object>
            {
                new QuadaRoManager((IMainProgram)robotProgram, true),
                new QuadaRoManager((IMainProgram)robotProgram, false)
            };
            foreach (var mgr in tmpList)
            {
                _quadaRoManagerInstances.Add((QuadaRoManager)mgr);
            }
            return tmpList;
        }

        #region IBroker Members

        public Image ImageSettings()
        {
            return Properties.Resource.settings;
        }

        public Image Image()
        {
            // The paper instance gets its own icon so the two environments can be told apart.
            return PAPER_TRADING ? Properties.Resource.quadaro_paper : Properties.Resource.quadaro;
        }

        public Image ImageOff()
        {
            return Properties.Resource.disconnected;
        }

        public Image ImageOn()
        {
            return Properties.Resource.connected;
        }

        public Image ImageReporting()
        {
            return Properties.Resource.settings;
        }

        public bool HasReporting()
        {
            return false;
        }

        public void ShowReporting()
        {
        }

        public bool HasSettings()
        {
            return true;
        }

        public bool HasPaperTrading()
        {
            return true;
        }

        /// <summary>
        /// True when any known order whose broker order id contains "TSL" is still active, meaning
        /// it is not cancelled, in error or filled. Before a portfolio has loaded the list is null
        /// and the answer is false; any exception, such as a null BrokerOrderId, is logged and also
        /// gives false.
        /// </summary>
        public bool HasLocalOrders()
        {
            try
            {
                return _orders == null
                    ? false
                    : _orders.Any(o => o.BrokerOrderId.Contains("TSL") && (o.Status != TradeOrderStatus.Cancelled && o.Status != TradeOrderStatus.Error && o.Status != TradeOrderStatus.Filled));
            }
            catch (Exception exception)
            {
                TILogger.Error(exception.Message, exception);
                return false;
            }
        }

        /// <summary>
        /// Refuses to open settings unless connected, showing a warning instead; any exception
        /// while showing the dialog is swallowed without logging.
        /// </summary>
        public void ShowSettings()
        {
            try
            {
                if (!_connected)
                {
                    MessageBox.Show(("You must be connected to the " + BROKER + " Broker to configure settings."),
                        (BROKER + " Broker Settings"), MessageBoxButtons.OK, MessageBoxIcon.Exclamation);
                    return;
                }
                showSettings(true);
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Shows the settings form modally over the robot's main form. When changes are managed and
        /// the form set its disconnect flag, a reset is sent for this instance's environment and
        /// then every connected instance in the static list, paper and live alike, is disconnected.
        /// </summary>
        void showSettings(bool manageChanges)
        {
            var form = RobotUtils.FindExistingRobotForm();
            var frm = new frmSettings(this);
            frm.ShowDialog(form);

            if (manageChanges && frm.DisconnectFlag == true)
            {
                Reset();
                foreach (var quadaRoManager in _quadaRoManagerInstances)
                {
                    if (quadaRoManager.IsConnected())
                    {
                        quadaRoManager.Disconnect();
                    }
                }
            }
        }

        public void UnregisterUser()
        {
        }

        public bool ProvidesPreviousDayUnrealizedProfit()
        {
            return false;
        }

        public void BrokerInit() { }
        public void BrokerLoaded() { }

        public void SetAuthenticationTokenResponse(bool success)
        {

        }

        public void AuthenticationToken(string token)
        {

        }

        /// <summary>
        /// Always returns false because the outcome arrives later as an "authorized" message. A
        /// null or empty session id is sent as 0; a non-numeric id makes Convert.ToInt32 throw,
        /// which clears the connecting flag and logs the error. The connect request itself is
        /// serialized with Json.NET and sent inside the data field.
        /// </summary>
        public bool Connect()
        {
            try
            {
                _connecting = true;

                var tmpRequest = new BrokerConnectRequest
                {
                    connectionType = "micro_proxy",
                    environment = ENVIRONMENT_NAME,
                    applicationId = 1,
                    applicationVersion = version(),
                    userName = TIUserSession.UserName,
                    userSessionId = Convert.ToInt32(!String.IsNullOrEmpty(TIUserSession.Id) ? TIUserSession.Id : "0")
                };

                var message = TalkWithServer.CreateMessage(new object[] {"command", _command, "subcommand", "connect", "token",
                          TIUserSession.Token, "data", Newtonsoft.Json.JsonConvert.SerializeObject(tmpRequest)});

                _streamingMessageId = new TalkWithServer.CancelToken();
                // QuadaRoMessageReceived is registered for this request, so connection and
                // streamed order, position and account messages all come back through it.
                _connectionMaster.SendManager.SendMessage(message, QuadaRoMessageReceived, true, null, _streamingMessageId);
            }
            catch (Exception exception)
            {
                _connecting = false;
                TILogger.Error(exception.Message, exception, "", BROKER);
            }
            return false;
        }

        /// <summary>
        /// Sends a reset for this environment without a reply callback and without touching local
        /// state; returns true whether or not the send succeeded.
        /// </summary>
        public bool Reset()
        {
            try
            {
                TILogger.Information("Disconnecting", "", BROKER);

                var message = TalkWithServer.CreateMessage(new object[]
                {
                    "command", _command, "subcommand", "reset", "token", TIUserSession.Token,
                    "environment", ENVIRONMENT_NAME, "user_name", TIUserSession.UserName
                });
                _connectionMaster.SendManager.SendMessage(message);
                TILogger.Information("Reset Request Send", "", BROKER);
            }
            catch (Exception exception)
            {
                TILogger.Error(exception.Message, exception, BROKER);
            }
            return true;
        }

        /// <summary>
        /// Local cleanup runs right after the request is handed to the send manager, without
        /// waiting for the server. If building or sending the message throws, cleanup is skipped
        /// and only the error is logged. Always returns true.
        /// </summary>
        public bool Disconnect()
        {
            try
            {
                var message = TalkWithServer.CreateMessage(new object[]
                {
                    "command", _command, "subcommand", "disconnect", "token", TIUserSession.Token,
                    "environment", ENVIRONMENT_NAME, "user_name", TIUserSession.UserName
                });
                _connectionMaster.SendManager.SendMessage(message);
                DisconnectCleanup();
            }
            catch (Exception exception)
            {
                TILogger.Error(exception.Message, exception, BROKER);
            }
            return true;
        }

        /// <summary>
        /// Marks the instance disconnected, empties the order, execution and OCA collections and
        /// then raises Disconnected. If no portfolio has been loaded the collections are null, the
        /// first Clear throws, and the exception is logged after _connected has already been set to
        /// false but before Disconnected is raised.
        /// </summary>
        void DisconnectCleanup()
        {
            try
            {
                TILogger.Information("Disconnecting", "", BROKER);
                _connected = false;
                _orders.Clear();
                _executions.Clear();
                _ocaGroups.Clear();

                Disconnected?.Invoke(this);

                TILogger.Information("Disconnected", "", BROKER);
            }
            catch (Exception exception)
            {
                TILogger.Error(exception.Message, exception, BROKER);
            }
        }

        public void ChangeDebugStatus(bool enabled)
        {
        }

        public void InstrumentUpdate(Instrument instrument)
        {
        }

        /// <summary>
        /// Gives "TSS" for the paper instance and "TSL" for the live one.
        /// </summary>
        public string InternalCode()
        {
            return PAPER_TRADING ? INTERNAL_CODE + "S" : INTERNAL_CODE + "L";
        }

        public bool IsConnected()
        {
            return _connected;
        }

        /// <summary>
        /// The broker constant followed by a space and "Paper" or "Live".
        /// </summary>
        public string Name()
        {
            return BROKER + " " + ENVIRONMENT_NAME;
        }

        public bool ProvidesPositionPL()
        {
            return false;
        }

        public void ResetConnection()
        {
            // not implemented
        }

        public void RobotClosing()
        {
            // not implemented
        }

        public void SetDefaultAccount(Account account)
        {
        }

        public void StartMarketFeed(Instrument instrument)
        {
            // not implemented
        }

        public void StopMarketFeed(Instrument instrument)
        {
            // not implemented
        }

        /// <summary>
        /// Cancels coming from the Subscripted or ManuallyChanged sources are ignored without
        /// sending anything. Other cancels send only the order id; the result is reported back
        /// through QuadaRoMessageReceived as an order update.
        /// </summary>
        public void CancelOrder(TradeOrder tradeOrder, TradeOrderSource tradeOrderSource)
        {
            try
            {
                if (tradeOrderSource == TradeOrderSource.Subscripted ||
                    tradeOrderSource == TradeOrderSource.ManuallyChanged)
                {
                    return;
                }

                var message = TalkWithServer.CreateMessage(new object[] {"command", _command, "subcommand", "cancel_order",
                    "token", TIUserSession.Token, "environment", ENVIRONMENT_NAME, "user_name", TIUserSession.UserName,
                    "order_id",  tradeOrder.OrderId});

                _connectionMaster.SendManager.SendMessage(message, QuadaRoMessageReceived);
            }
            catch (Exception exception)
            {
                TILogger.Error(exception.Message, exception, BROKER);
            }
        }

        /// <summary>
        /// Sends only the order id, quantity, order type, prices and an optional good-after time,
        /// with no symbol, account or side. A null session id becomes 0, while an empty or
        /// non-numeric one makes Convert.ToInt32 throw and the request is abandoned with a log
        /// entry.
        /// </summary>
        public void ModifyOrder(TradeOrder tradeOrder)
        {
            try
            {
                var brokerOrderRequest = new BrokerOrderRequestWrapper
                {
                    UserName = TIUserSession.UserName,
                    UserId = Convert.ToInt32(TIUserSession.Id ?? "0"),
                    Macro = "NONE",
                    EntryMethod = tradeOrder.EntryMethod ?? "",
                    StrategyName = tradeOrder.TradingStrategy?.Name,

                    Orders = new List<BrokerOrderRequest>
                    {
                        new BrokerOrderRequest
                        {
                            OrderID = tradeOrder.OrderId,
                            Quantity = tradeOrder.Shares,
                            OrderType = OrderType(tradeOrder.TradeType),

                            LimitPrice = tradeOrder.LimitPrice,
                            StopPrice = tradeOrder.StopPrice,
                        }
                    }
                };
                // A good-after time is sent as a single time activation rule converted to UTC.
                if (tradeOrder.GoodAfterTime != null)
                {
                    brokerOrderRequest.Orders[0].AdvancedOptions = new AdvancedOptions
                    {
                        TimeActivationRules = new List<TimeActivationRule>
                        {
                            new TimeActivationRule
                            {
                                TimeUtc = ServerFormats.ToUtc((DateTime) tradeOrder.GoodAfterTime)
                            }
                        }
                    };
                }

                var message = TalkWithServer.CreateMessage(new object[] {"command", _command, "subcommand", "modify_order",
                    "token", TIUserSession.Token, "environment", ENVIRONMENT_NAME, "user_name", TIUserSession.UserName,
                    "data", Newtonsoft.Json.JsonConvert.SerializeObject(brokerOrderRequest) });

                _connectionMaster.SendManager.SendMessage(message, QuadaRoMessageReceived);
            }
            catch (Exception exception)
            {
                TILogger.Error(exception.Message, exception, BROKER);
            }
        }

        public void AddPosition(Account account, string symbol, double avgPrice, DateTime entryTime, short isLong, int shares)
        {
        }

        /// <summary>
        /// Turns one requested buy or sell into one or two broker legs based on the current
        /// position. A strategy that trades outside regular hours forces the "DYP" time in force.
        /// The whole request is serialized with Json.NET and sent as a new order; any exception is
        /// logged and the order is not sent.
        /// </summary>
        public void SubmitOrder(Account account, string symbol, bool buy, TradeType tradeType, decimal shares, decimal? limitPrice = null, decimal? stopPrice = null, TradingStrategy strategy = null, DateTime? goodAfterTime = null, int? localOrderId = null, OcaGroup ocaGroup = null, DateTime? goodUntilTime = null, List<TradeOrder> exitOrders = null, TradeOrderSource source = TradeOrderSource.Unknown, string secType = "STK", string timeInForce = "GTC")
        {
            try
            {
                if (!IsConnected())
                {
                    MessageSent(this, "You must be connected before placing an order.", BROKER + " Manager", false);
                    return;
                }

                if (strategy != null && strategy.OutsideRth)
                {
                    timeInForce = "DYP";
                }

                // The position's share count decides whether the order opens, adds to, closes or
                // flips the position.
                var position = RobotUtils.FindExistingRobotForm().GetPosition(symbol, this, account, "STK");
                var actions = GetTradeActions(position.Shares, buy, shares);
                // The OCA group name is attached only for the three automatic exit sources; for
                // every other source it is null and the ocaGroup argument is not read.
                var ocaGroupName = source == TradeOrderSource.AutoExitStop || source == TradeOrderSource.AutoExitTarget || source == TradeOrderSource.AutoExitTrailingStop ? ocaGroup.Name : null;
                var tradeRequest = new BrokerOrderRequestWrapper
                {
                    UserName = TIUserSession.UserName,
                    UserId = Convert.ToInt32(TIUserSession.Id ?? "0"),
                    Macro = GetMacroAction(source),
                    EntryMethod = source.ToString(),
                    StrategyName = strategy?.Name,
                    OcaGroupName = ocaGroupName,

                    Orders = new List<BrokerOrderRequest>
                    {
                        new BrokerOrderRequest
                        {
                            Symbol = symbol,
                            AccountID = account.Name,
                            Quantity = actions[0].Quantity,
                            OrderType = OrderType(tradeType),
                            TradeAction = actions[0].TradeAction,
                            Route = "Intelligent",
                            TimeInForce = new TimeInForce
                            {
                                Duration = timeInForce,
                                Expiration = ServerFormats.ToUtc(goodUntilTime)
                            },
                            LimitPrice = limitPrice,
                            StopPrice = stopPrice
                        }
                    }
                };
                
                // A good-after time becomes a time activation rule on the first leg only.
                if (goodAfterTime != null)
                {
                    tradeRequest.Orders[0].AdvancedOptions = new AdvancedOptions
                    {
                        TimeActivationRules = new List<TimeActivationRule>
                        {
                            new TimeActivationRule
                            {
                                TimeUtc = ServerFormats.ToUtc((DateTime) goodAfterTime)
                            }
                        }
                    };
                }
                
                // When the order flips the position, the opening leg is nested under the closing
                // leg's OSOs list instead of being sent as a separate request. Example: long 100
                // and selling 150 gives SELL 100 with a nested SELLSHORT 50, both using the same
                // order type, prices and time in force.
                if(actions.Count > 1) {
                    tradeRequest.Orders[0].OSOs = new List<OSOs>
                    {
                        new OSOs
                        {
                            Type = "NORMAL",
                            Orders = new List<BrokerOrderRequest>
                            {
                                new BrokerOrderRequest
                                {
                                    Symbol = symbol,
                                    AccountID = account.Name,
                                    Quantity = actions[1].Quantity,
                                    OrderType = OrderType(tradeType),
                                    TradeAction = actions[1].TradeAction,
                                    Route = "Intelligent",
                                    TimeInForce = new TimeInForce
                                    {
                                        Duration = timeInForce,
                                        Expiration = goodUntilTime
                                    },
                                    LimitPrice = limitPrice,
                                    StopPrice = stopPrice
                                }
                            }
                        }
                    };

                }

                var message = TalkWithServer.CreateMessage(new object[] {"command", _command, "subcommand", "new_order",
                    "token", TIUserSession.Token, "environment", ENVIRONMENT_NAME, "user_name", TIUserSession.UserName,
                    "data", JsonConvert.SerializeObject(tradeRequest) });

                _connectionMaster.SendManager.SendMessage(message, QuadaRoMessageReceived);
            }
            catch (Exception exception)
            {
                TILogger.Error(exception.Message, exception, BROKER);
            }
        }

        /// <summary>
        /// Builds a complete bracket from a strategy signal. The entry order is taken from row
        /// data, falling back to strategy settings, and the stop, trailing stop, target and
        /// time-stop exits are nested under it as OSO children. Everything goes out in one
        /// new-order request, after which the strategy's sent-order counters are updated.
        /// </summary>
        public void SubmitOrders(Account account, Instrument instrument, RowData rowData, TradingStrategy strategy)
        {
            try
            {
                if (!IsConnected())
                {
                    MessageSent(this, "You must be connected before placing an order.", BROKER + " Manager", false);
                    return;
                }
                // The instrument's minimum move is set to 0.01 before any price helper runs, so
                // every helper below receives a one-cent step.
                instrument.MinMove = 0.01;

                // Defaults to Strategy. When TRADE_SOURCE is present but does not match an enum
                // name, TryParse leaves the value at the enum's zero value rather than at
                // Strategy.
                TradeOrderSource tradeOrderSource = TradeOrderSource.Strategy;
                var tradeSourceRaw = rowData.GetAsString("TRADE_SOURCE", "");
                if (tradeSourceRaw != "")
                {
                    Enum.TryParse(tradeSourceRaw, out tradeOrderSource);
                }

                Robot robotForm = RobotUtils.FindExistingRobotForm();
                bool buyIsLong = true;
                string tradeDir = "";
                // "-2" stands for a missing TradeDirection and falls back to strategy.Long; any
                // other value is long only when it equals "1".
                tradeDir = rowData.GetAsString("TradeDirection", "-2");
                if (tradeDir != "-2")
                {
                    buyIsLong = tradeDir == "1";
                }
                else
                {
                    buyIsLong = strategy.Long;
                }
                // A zero size skips the order with a message that includes the row data, and no
                // counters are touched.
                var shares = GetShares(rowData, strategy, instrument.MinMove.Value);
                if(shares == 0)
                {
                    SendMessage("[SubmitOrders] Order size is zero for " + instrument.Symbol + " so skipping.  RowData was: " + rowData.ToString());
                    return;
                }

                decimal roundedShares = shares;

                // The entry side is BUY or SELLSHORT from the direction alone. Unlike SubmitOrder,
                // the current position is not consulted here and no EntryMethod is set.
                var tradeRequest = new BrokerOrderRequestWrapper
                {
                    UserName = TIUserSession.UserName,
                    UserId = Convert.ToInt32(TIUserSession.Id ?? "0"),
                    Macro = GetMacroAction(tradeOrderSource),
                    StrategyName = strategy?.Name,
                    Orders = new List<BrokerOrderRequest>
                    {
                        new BrokerOrderRequest
                        {
                            Symbol = instrument.Symbol,
                            AccountID = account.Name,
                            Quantity = roundedShares,
                            TradeAction = buyIsLong ? "BUY" : "SELLSHORT",
                            Route = "Intelligent",
                        }
                    }
                };

                var order = tradeRequest.Orders[0];

                order.TimeInForce = new TimeInForce
                {
                    Duration = strategy.TimeInForce,
                };

                // Example: a good-for value of 60 sets the expiration to 60 seconds after
                // ServerFormats.Now, converted to UTC; null leaves the order without an
                // expiration.
                var goodForSeconds = GetGoodForSeconds(rowData, strategy);
                if (goodForSeconds != null)
                {
                    // The expiration uses the good-for value read for this row.
                    order.TimeInForce.Expiration = ServerFormats.ToUtc(ServerFormats.Now.AddSeconds(goodForSeconds.Value));
                }

                // The entry order
                var entryOrderType = rowData.GetAsString("ENTRY_ORDER_TYPE", "");
                // An explicit ENTRY_ORDER_TYPE of "LMT", "STP" or "STPLMT" wins over the strategy.
                // A blank value defers to the strategy's entry type, and anything else becomes a
                // market order. Example: "STP" with a limit strategy gives a StopMarket entry
                // priced from the entry stop helper.
                if ((entryOrderType == "" && strategy.TradeEntryType == TradeEntryType.Limit) || entryOrderType == "LMT")
                {
                    order.OrderType = OrderType(TradeType.Limit);
                    order.LimitPrice = GetLimitPrice(rowData, strategy, instrument.MinMove.Value);
                }
                else if ((entryOrderType == "" && strategy.TradeEntryType == TradeEntryType.Stop) || entryOrderType == "STP")
                {
                    order.OrderType = OrderType(TradeType.Stop);
                    order.StopPrice = GetEntryStopPrice(rowData, strategy, instrument.MinMove.Value);
                }
                else if ((entryOrderType == "" && strategy.TradeEntryType == TradeEntryType.StopLimit) || entryOrderType == "STPLMT")
                {
                    order.OrderType = OrderType(TradeType.StopLimit);
                    order.StopPrice = GetEntryStopPrice(rowData, strategy, instrument.MinMove.Value);
                    order.LimitPrice = GetLimitPrice(rowData, strategy, instrument.MinMove.Value);
                }
                else
                {
                    order.OrderType = OrderType(TradeType.Market);
                }

                // The exit orders
                tradeRequest.OcaGroupName = instrument.Symbol + "-OCA-" + ServerFormats.ToTimeT(ServerFormats.Now).ToString();

                // The OCA group name set just above joins the symbol, "-OCA-" and the current time
                // as a time_t number, so every exit of this bracket is tagged with the same group.
                var stopPrice = GetStopPrice(rowData, strategy, instrument.MinMove.Value);
                var trailingStopPrice = GetTrailingStopPrice(rowData, strategy, instrument.MinMove.Value);
                var targetPrice = GetTargetPrice(rowData, strategy, instrument.MinMove.Value);
                var timeStopDate = GetTimeStopDate(rowData, strategy);

                // Only the stop, trailing stop and target count toward the group type. One of them
                // gives a "NORMAL" group, while two or three give "BRK"; example: a stop plus a
                // target makes a "BRK" group of two orders.
                int exitOrdersCount = 0;
                if (stopPrice != null) exitOrdersCount++;
                if (trailingStopPrice != null) exitOrdersCount++;
                if (targetPrice != null) exitOrdersCount++;

                if (exitOrdersCount > 0)
                {
                    order.OSOs = new List<OSOs>
                    {
                        new OSOs
                        {
                            Type = exitOrdersCount == 1 ? "NORMAL" : "BRK",
                            Orders = new List<BrokerOrderRequest>()
                        }
                    };
                }

                // The protective stop closes the entry direction with SELL for a long entry or
                // BUYTOCOVER for a short one, for the full entry size, good till cancelled.
                if (stopPrice != null)
                {
                    order.OSOs[0].Orders.Add(
                        new BrokerOrderRequest
                        {
                            Symbol = instrument.Symbol,
                            AccountID = account.Name,
                            Quantity = roundedShares,
                            OrderType = "StopMarket",
                            TradeAction = buyIsLong ? "SELL" : "BUYTOCOVER",
                            Route = "Intelligent",
                            StopPrice = stopPrice,
                            TimeInForce = new TimeInForce
                            {
                                Duration = "GTC"
                            }
                        });
                }

                // The trailing exit is sent as StopMarket with no stop price; the trailing amount
                // from the helper goes in AdvancedOptions instead.
                if (trailingStopPrice != null)
                {
                    order.OSOs[0].Orders.Add(
                        new BrokerOrderRequest
                        {
                            Symbol = instrument.Symbol,
                            AccountID = account.Name,
                            Quantity = roundedShares,
                            OrderType = "StopMarket",
                            TradeAction = buyIsLong ? "SELL" : "BUYTOCOVER",
                            Route = "Intelligent",
                            TimeInForce = new TimeInForce
                            {
                                Duration = "GTC",
                            },
                            AdvancedOptions = new AdvancedOptions
                            {
                                TrailingStop = new TrailingStop
                                {
                                    Amount = trailingStopPrice.Value
                                }
                            }
                        });
                }

                // The profit target is a good-till-cancelled limit order at the target price,
                // closing the full entry size.
                if (targetPrice != null)
                {
                    order.OSOs[0].Orders.Add(
                        new BrokerOrderRequest
                        {
                            Symbol = instrument.Symbol,
                            AccountID = account.Name,
                            Quantity = roundedShares,
                            OrderType = "Limit",
                            TradeAction = buyIsLong ? "SELL" : "BUYTOCOVER",
                            Route = "Intelligent",
                            LimitPrice = targetPrice,
                            TimeInForce = new TimeInForce
                            {
                                Duration = "GTC"
                            }
                        });
                }

                // The time stop is a market exit activated at the given time. When it is the only
                // exit it creates its own "NORMAL" group; otherwise it joins the group whose type
                // was already chosen from the other exits.
                if (timeStopDate != null)
                {
                    if (order.OSOs == null)
                    {
                        order.OSOs = new List<OSOs>
                        {
                            new OSOs
                            {
                                Type = "NORMAL",
                                Orders = new List<BrokerOrderRequest>()
                            }
                        };
                    }

                    order.OSOs[0].Orders.Add(
                        new BrokerOrderRequest
                        {
                            Symbol = instrument.Symbol,
                            AccountID = account.Name,
                            Quantity = roundedShares,
                            OrderType = "Market",
                            TradeAction = buyIsLong ? "SELL" : "BUYTOCOVER",
                            Route = "Intelligent",
                            LimitPrice = targetPrice,
                            TimeInForce = new TimeInForce
                            {
                                Duration = "GTC"
                            },
                            AdvancedOptions = new AdvancedOptions
                            {
                                TimeActivationRules = new List<TimeActivationRule>
                                {
                                    new TimeActivationRule
                                    {
                                        TimeUtc = ServerFormats.ToUtc((DateTime)timeStopDate)
                                    }
                                }
                            }
                        });
                }

                var message = TalkWithServer.CreateMessage(new object[] {"command", _command, "subcommand", "new_order",
                    "token", TIUserSession.Token, "environment", ENVIRONMENT_NAME, "user_name", TIUserSession.UserName,
                    "data", JsonConvert.SerializeObject(tradeRequest) });

                // Counters are updated as soon as the request is handed to the send manager, not
                // when the broker confirms the order.
                _connectionMaster.SendManager.SendMessage(message, QuadaRoMessageReceived);

                // Counts this submission toward the strategy's daily total and its per-instrument
                // total, starting the instrument at 1 on its first order.
                strategy.TradesSoFarToday++;
                if (!strategy.SentOrders.ContainsKey(instrument))
                {
                    strategy.SentOrders.Add(instrument, 1);
                }
                else
                {
                    strategy.SentOrders[instrument]++;
                }
                // Clears the instrument's in-flight marker once the request has been sent.
                if (strategy.OrdersBeingSent.Contains(instrument))
                {
                    strategy.OrdersBeingSent.Remove(instrument);
                }
            }
            catch (Exception exception)
            {
                TILogger.Error(exception.Message, exception, BROKER);
            }
        }

        public bool SupportsAllocationProfiles()
        {
            return false;
        }


        #endregion

        #region IBrokerInit Members
        #endregion

        #region Methods

        public void AddAccount(string name, int value)
        {
        }

        public void DeleteAccount(int accountId)
        {
        }

        /// <summary>
        /// Called once the server reports the connection as authorized; the reply arrives as
        /// "portfolio_response" and is handled by LoadPortfolio.
        /// </summary>
        void GetPortfolio()
        {
            try
            {
                var message = TalkWithServer.CreateMessage(new object[] {"command", _command, "subcommand", "get_portfolio", "token",
                TIUserSession.Token, "environment", ENVIRONMENT_NAME, "user_name", TIUserSession.UserName});
                _connectionMaster.SendManager.SendMessage(message, QuadaRoMessageReceived);
            }
            catch (Exception exception)
            {
                TILogger.Error(exception.Message, exception, BROKER);
            }
        }

        /// <summary>
        /// Handles every reply and streamed update for this instance. Messages are dropped while
        /// neither connecting nor connected. A null body while connected triggers a fresh Connect.
        /// Otherwise the UTF-8 body is parsed as a JSON object with Json.NET, and MessageType
        /// selects the handler for the Data field; unknown types are ignored.
        /// </summary>
        void QuadaRoMessageReceived(byte[] body, object clientId)
        {
            if(!(_connecting || _connected))
            {
                TILogger.Information("QuadaRo Message Received when disconnected", "", BROKER);
                return;
            }
            if (body == null && _connected)
            {
                Connect();
                return;
            }

            var response = Encoding.UTF8.GetString(body);
            var json = JObject.Parse(response);

            var messageType = (string) json["MessageType"];
            var result = json["Data"];

            switch (messageType)
            {
                case "ping":
                    break;

                // Order matters here: the flags are updated before Connected is raised so
                // subscribers see IsConnected() as true, and the portfolio request then fills the
                // order and position state.
                case "authorized":
                    _connected = true;
                    _connecting = false;
                    Connected?.Invoke(this);
                    GetPortfolio();
                    break;

                // Only informs the user; the connecting flag stays set, so messages keep being
                // accepted.
                case "authentication_timeout":
                    MessageBox.Show(
                        "We did not receive the required authorization response from QuadaRo. If you are still in the process of authorizing access to your account(s) or signing up for a new account, then complete the process and try reconnecting to QuadaRo again.",
                        "QuadaRo Authorization", MessageBoxButtons.OK, MessageBoxIcon.Asterisk);
                    break;

                // Only an absolute http or https address is opened with the system's default
                // handler; anything else is logged and not opened.
                case "authenticate_with_broker":
                    var authorizationUrl = result.ToObject<BrokerConnectResult>().AuthorizationUrl;
                    Uri authorizationUri;
                    if (Uri.TryCreate(authorizationUrl, UriKind.Absolute, out authorizationUri) &&
                        (authorizationUri.Scheme == Uri.UriSchemeHttps || authorizationUri.Scheme == Uri.UriSchemeHttp))
                    {
                        Process.Start(authorizationUri.AbsoluteUri);
                    }
                    else
                    {
                        TILogger.Information("Authorization URL is not a web address and was not opened", "", BROKER);
                    }
                    break;

                case "portfolio_response":
                    LoadPortfolio(result.ToObject<IEnumerable<BrokerAccount>>());
                    break;

                case "order_response":
                    ProcessOrderResponse(result.ToObject<BrokerOrder>());
                    break;

                case "position_response":
                    ProcessPositionResponse(result.ToObject<BrokerPosition>());
                    break;

                case "account_response":
                    ProcessAccountResponse(result.ToObject<BrokerAccount>());
                    break;

                // The server ended the session, so only local cleanup runs and no disconnect
                // request is sent back.
                case "server_disconnect":
                    DisconnectCleanup();
                    break;

            }
        }

        /// <summary>
        /// Returns null for a null or empty name. Otherwise it returns the shared group for that
        /// name, creating and storing it on first use so later orders with the same name get the
        /// same object.
        /// </summary>
        OcaGroup getOcaGroup(string name)
        {
            try
            {
                if (string.IsNullOrEmpty(name))
                {
                    return null;
                }
                if (!_ocaGroups.ContainsKey(name))
                {
                    _ocaGroups.Add(name, new OcaGroup(name));
                }
                return _ocaGroups[name];
            }
            catch (Exception exception)
            {
                TILogger.Error(exception.Message, exception, BROKER);
            }
            return null;
        }

        /// <summary>
        /// Finds the strategy of the most recently created known order for the same symbol and
        /// account; the account is compared by reference. Returns null when there is no such order.
        /// </summary>
        TradingStrategy GetStrategyIfPossible(Instrument instrument, Account account)
        {
            TradingStrategy strategy = null;

            // Search the list of trade orders that were sent to the broker by this Robot Instance and match them on the basis
            // of a Symbol and Account match
            var existingTradeOrders = _orders.Where(x => x.Instrument != null && x.Instrument.Symbol == instrument.Symbol && x.Account == account).ToList();

            if (existingTradeOrders.Count() > 0)
            {
                // Sort by the newest order first, pick its strategy
                strategy = existingTradeOrders.OrderByDescending(x => x.Created).First().TradingStrategy;
            }

            return strategy;
        }

        /// <summary>
        /// Resets the kind of every order timestamp to the given value while leaving the clock
        /// values unchanged; nullable timestamps are touched only when present.
        /// </summary>
        void SetDateTimeKind(BrokerOrder brokerOrder, DateTimeKind dateTimeKind)
        {
            brokerOrder.CreatedAt = DateTime.SpecifyKind(brokerOrder.CreatedAt, dateTimeKind);
            brokerOrder.UpdatedAt = DateTime.SpecifyKind(brokerOrder.UpdatedAt, dateTimeKind);
            if (brokerOrder.ExecutedAt != null)
                brokerOrder.ExecutedAt = DateTime.SpecifyKind((DateTime)brokerOrder.ExecutedAt, dateTimeKind);
            if (brokerOrder.GoodAfterTime != null)
                brokerOrder.GoodAfterTime = DateTime.SpecifyKind((DateTime)brokerOrder.GoodAfterTime, dateTimeKind);
            if (brokerOrder.GoodTillTime != null)
                brokerOrder.GoodTillTime = DateTime.SpecifyKind((DateTime)brokerOrder.GoodTillTime, dateTimeKind);
        }

        /// <summary>
        /// Applies a streamed order update, then reports a fill the first time a Filled or Filling
        /// status is seen for that order number. Later partial fills of the same order report the
        /// newly executed shares as a further execution.
        /// </summary>
        void ProcessOrderResponse(BrokerOrder brokerOrder)
        {

            // ManageOrder runs first, so the order is created or updated and its events raised
            // before any execution for it is reported.
            Robot robot = RobotUtils.FindExistingRobotForm();
            Account account = robot.GetAccount(brokerOrder.AccountId);
            var currentTradeOrder = ManageOrder(robot, account, brokerOrder);
            TradeOrderStatus tradeOrderStatus = GetCyleNiaTradeOrderStatus(brokerOrder.Status);

            // Any pending action recorded for this symbol's position is cleared on every order
            // update, whatever the status.
            var currentPosition = robot.GetPosition(brokerOrder.Symbol, this, account, "STK");
            if (currentPosition != null)
            {
                robot.RemovePositionFromPendingActionsList(currentPosition);
            }

            if (tradeOrderStatus == TradeOrderStatus.Filled || tradeOrderStatus == TradeOrderStatus.Filling)
            {
                // QuantityExecuted is cumulative for the order, so this object describes every
                // fill so far at the average price rather than the newest fill alone.
                var execution = new TradeExecution
                {
                    Account = account,
                    Broker = this,
                    ExecId = brokerOrder.OrderNumber,
                    Symbol = brokerOrder.Symbol,
                    Instrument = robot.GetInstrument(brokerOrder.Symbol, "STK"),
                    Shares = brokerOrder.QuantityExecuted,
                    IsBuy = IsBuyFromBrokerOrderAction(brokerOrder.TradeAction),
                    OrderId = brokerOrder.OrderNumber,
                    Price = Convert.ToDouble(brokerOrder.AverageExecutionPrice),
                    Commission = Convert.ToDouble(brokerOrder.CommissionFee),
                    RealizedPnl = Convert.ToDouble(brokerOrder.RealizedProfitLoss),
                    FillTime = ServerFormats.FromUtc((DateTime)brokerOrder.ExecutedAt),
                };
                var tradeOrder = _orders.FirstOrDefault(o => o.OrderId == brokerOrder.OrderNumber);

                TradeExecution previousExecution;
                // The first fill seen for an order number is stored and reported as it is; later
                // updates are compared against the stored one.
                if (!_executions.TryGetValue(brokerOrder.OrderNumber, out previousExecution))
                {
                    _executions.Add(brokerOrder.OrderNumber, execution);
                    ExecutionReported?.Invoke(this, execution, tradeOrder);
                }
                else if (execution.Shares > previousExecution.Shares)
                {
                    // Example: stored 100 shares at 10.00, now 150 at an average of 10.20, gives
                    // 50 new shares priced (10.20×150 − 10.00×100) / 50 = 10.60. Commission and
                    // realized P&L are also differenced, and the exec id becomes the order number
                    // plus "-150". Updates with the same or fewer shares report nothing.
                    var newShares = execution.Shares - previousExecution.Shares;
                    var newFill = new TradeExecution
                    {
                        Account = execution.Account,
                        Broker = this,
                        ExecId = brokerOrder.OrderNumber + "-" + execution.Shares,
                        Symbol = execution.Symbol,
                        Instrument = execution.Instrument,
                        Shares = newShares,
                        IsBuy = execution.IsBuy,
                        OrderId = execution.OrderId,
                        Price = (execution.Price * Convert.ToDouble(execution.Shares) - previousExecution.Price * Convert.ToDouble(previousExecution.Shares)) / Convert.ToDouble(newShares),
                        Commission = execution.Commission - previousExecution.Commission,
                        RealizedPnl = execution.RealizedPnl - previousExecution.RealizedPnl,
                        FillTime = execution.FillTime,
                    };
                    _executions[brokerOrder.OrderNumber] = execution;
                    ExecutionReported?.Invoke(this, newFill, tradeOrder);
                }
            }
        }

        /// <summary>
        /// Fills the host's existing position for the symbol and account, or a new one, from a
        /// streamed position update; null realized profit, share counts or average price become 0.
        /// </summary>
        void ProcessPositionResponse(BrokerPosition brokerPosition)
        {
            Robot robot = RobotUtils.FindExistingRobotForm();
            Account account = robot.GetAccount(brokerPosition.AccountId);
            var position = robot.GetPosition(brokerPosition.Symbol, this, account, "STK");
            if (position == null)
            {
                position = new Position();
            }

            position.Created = ServerFormats.FromUtc(brokerPosition.EntryAt);
            position.Broker = this;
            position.Account = account;
            position.Instrument = robot.GetInstrument(brokerPosition.Symbol, "STK");
            position.Shares = brokerPosition.Shares;
            position.RealizedProfit = brokerPosition.RealizedProfitLoss ?? 0;
            position.SharesBought = brokerPosition.SharesBought ?? 0;
            position.SharesSold = brokerPosition.SharesSold ?? 0;
            position.AverageCost = brokerPosition.AverageOpenPrice ?? 0;

            PositionUpdated?.Invoke(this, position);
        }

        /// <summary>
        /// Raises five updates for the same account in a fixed order: account value, realized
        /// P&amp;L, unrealized P&amp;L, buying power and available funds. Any exception is logged.
        /// </summary>
        void ProcessAccountResponse(BrokerAccount brokerAccount)
        {
            try
            {
                Account account = RobotUtils.FindExistingRobotForm().GetAccount(brokerAccount.Identifier);
                AccountUpdated?.Invoke(this, account, AccountUpdateType.AccountValue, brokerAccount.Value);
                AccountUpdated?.Invoke(this, account, AccountUpdateType.RealizedPNL, brokerAccount.RealizedProfitLoss);
                AccountUpdated?.Invoke(this, account, AccountUpdateType.UnrealizedPNL, brokerAccount.UnrealizedProfitLoss);
                AccountUpdated?.Invoke(this, account, AccountUpdateType.BuyingPower, brokerAccount.BuyingPower);
                AccountUpdated?.Invoke(this, account, AccountUpdateType.AvailableFunds, brokerAccount.AvailableFunds);
            }
            catch (Exception ex)
            {

                TILogger.Error(ex.Message, ex, BROKER);
            }
        }

        /// <summary>
        /// Matches an update to a known order by broker order number and creates one when nothing
        /// matches. The order's state is then refreshed from the update and OrderUpdated is raised,
        /// with OrderCreated raised first when the order is new.
        /// </summary>
        TradeOrder ManageOrder(Robot robot, Account account, BrokerOrder brokerOrder)
        {
            // Timestamps are marked Unspecified before being passed through ServerFormats.FromUtc
            // below.
            SetDateTimeKind(brokerOrder, DateTimeKind.Unspecified);
            var existingOrder = _orders.FirstOrDefault(x => x.BrokerOrderId == brokerOrder.OrderNumber);

            bool newOrderCreated = false;

            // When the order number is unknown but the broker echoes a local id containing "TSL-",
            // the order is matched by local id and adopts the broker's order id.
            if ((existingOrder == null) && (brokerOrder.LocalOrderId.Contains("TSL-")))
            {
                existingOrder = _orders.FirstOrDefault(x => x.LocalOrderId == brokerOrder.LocalOrderId);

                if (existingOrder != null)
                {
                    existingOrder.OrderId = brokerOrder.OrderId;
                }
            }

            if (existingOrder == null)
            {
                newOrderCreated = true;
                // A new order takes its local id from the broker order number, and its strategy
                // and OCA group are looked up by the names the broker echoes back.
                existingOrder = new TradeOrder
                {
                    Broker = this,
                    Account = account,
                    BrokerOrderId = brokerOrder.OrderNumber,
                    OrderId = brokerOrder.OrderId,
                    TradeType = GetCyleNiaTradeType(brokerOrder.OrderType),
                    Created = ServerFormats.FromUtc(brokerOrder.CreatedAt),
                    LocalOrderId = brokerOrder.OrderNumber,
                    ParentId = brokerOrder.ParentOrderId,

                    Buy = IsBuyFromBrokerOrderAction(brokerOrder.TradeAction),
                    Shares = brokerOrder.QuantityOrdered,
                    Symbol = brokerOrder.Symbol,
                    TimeInForce = brokerOrder.TimeInForce,
                    Instrument = new Instrument(brokerOrder.Symbol, "STK"),
                    IsEntryOrder = brokerOrder.PositionAction == "OPEN" ? true : false,
                    TradingStrategy = robot.GetStrategyByName(brokerOrder.StrategyName) ?? null,
                    OcaGroup = getOcaGroup(brokerOrder.OcaGroupName) ?? null,
                    EntryMethod = brokerOrder.EntryMethod
                };
            }

            TradeOrderStatus tradeOrderStatus = GetCyleNiaTradeOrderStatus(brokerOrder.Status);

            // True only when the stored status was Cancelled and the new status differs from it.
            bool statusHasChanged = (existingOrder.Status == TradeOrderStatus.Cancelled) && (existingOrder.Status != tradeOrderStatus);

            existingOrder.Shares = brokerOrder.QuantityOrdered;
            existingOrder.FilledShares = brokerOrder.QuantityExecuted;
            existingOrder.Status = tradeOrderStatus;
            existingOrder.GoodAfterTime = ServerFormats.FromUtc(brokerOrder.GoodAfterTime);
            existingOrder.GoodUntilTime = ServerFormats.FromUtc(brokerOrder.GoodTillTime);
            existingOrder.CancelTime = ServerFormats.FromUtc(brokerOrder.CanceledAt);
            if (!string.IsNullOrEmpty(brokerOrder.ErrorMessage))
            {
                existingOrder.ErrorReason = brokerOrder.ErrorMessage;
            }

            // Prices are copied only for fields that match the order's own type. For a stop order
            // the broker's offset is also stored as the trailing distance.
            if (existingOrder.TradeType == TradeType.StopLimit)
            {
                existingOrder.StopPrice = brokerOrder.StopPrice.Value;
                existingOrder.LimitPrice = brokerOrder.LimitPrice.Value;
            }

            if (existingOrder.TradeType == TradeType.Stop)
            {
                if(brokerOrder.StopPrice != null)
                    existingOrder.StopPrice = (decimal)brokerOrder.StopPrice;

                if (brokerOrder.OffsetValue != null)
                    existingOrder.TrailingStopDistance = (decimal)brokerOrder.OffsetValue;
            }

            if (existingOrder.TradeType == TradeType.Limit)
            {
                if (brokerOrder.LimitPrice != null)
                    existingOrder.LimitPrice = (decimal)brokerOrder.LimitPrice;
            }

            existingOrder.Updated = ServerFormats.FromUtc(brokerOrder.UpdatedAt);

            if (brokerOrder.AverageExecutionPrice != null)
                existingOrder.FilledPrice = (decimal) brokerOrder.AverageExecutionPrice;

            // The order is attached to its position only when it is new or the status flag above
            // is set. A new order raises OrderCreated before it is added to the list.
            if (newOrderCreated || statusHasChanged)
            {
                existingOrder.Position = robot.GetPosition(existingOrder.Symbol, this, account, "STK");
                RobotUtils.AttachOrderToPosition(existingOrder.Position, existingOrder);

                if (newOrderCreated)
                {
                    OrderCreated?.Invoke(this, existingOrder);
                    _orders.Add(existingOrder);
                }
            }

            // Raised for every update, including right after OrderCreated for a new order.
            OrderUpdated?.Invoke(this, existingOrder);

            return existingOrder;
        }

        /// <summary>
        /// Rebuilds all state from a full portfolio snapshot. The collections are replaced,
        /// accounts are announced, executions are rebuilt, then orders and positions are loaded.
        /// Each pass walks all accounts before the next begins, and the completion events fire
        /// between passes.
        /// </summary>
        void LoadPortfolio(IEnumerable<BrokerAccount> brokerAccounts)
        {
            try
            {
                // Fresh collections mean a repeated portfolio response replaces, rather than
                // merges with, the previous state.
                _orders = new List<TradeOrder>();
                _ocaGroups = new Dictionary<string, OcaGroup>();
                _executions = new Dictionary<string, TradeExecution>();

                Robot robot = RobotUtils.FindExistingRobotForm();

                foreach (var brokerAccount in brokerAccounts)
                {
                    // Each account is announced with fractional trading enabled, a minimum of 0.10
                    // shares and two decimals.
                    AccountReceived?.Invoke(this,
                        new Account
                        {
                            Broker = this,
                            Name = brokerAccount.Identifier,
                            BuyingPower = brokerAccount.BuyingPower,
                            AvailableFunds = brokerAccount.AvailableFunds,
                            UnrealizedProfit = brokerAccount.UnrealizedProfitLoss,
                            RealizedProfit = brokerAccount.RealizedProfitLoss,
                            AccountValue = brokerAccount.Value,
                            FractionalTrading = new FractionalTrading
                            {
                                Enabled = true,
                                MinimumShares = 0.10M,
                                Decimals = 2
                            }
                        });
                }
                AccountsComplete?.Invoke(this);

                foreach (var brokerAccount in brokerAccounts)
                {
                    Account account = robot.GetAccount(brokerAccount.Identifier);

                    // Executions must come before TradeOrders
                    foreach (var brokerOrder in brokerAccount.BrokerOrders ?? Enumerable.Empty<BrokerOrder>())
                    {
                        // Executions are rebuilt only for orders whose symbol still has a position
                        // in the same account; fills on symbols with no open position are not
                        // reported.
                        if (brokerAccount.BrokerPositions != null && brokerAccount.BrokerPositions.Any(p => p.Symbol == brokerOrder.Symbol))
                        {
                            TradeOrderStatus tradeOrderStatus = GetCyleNiaTradeOrderStatus(brokerOrder.Status);

                            if (tradeOrderStatus == TradeOrderStatus.Filled || tradeOrderStatus == TradeOrderStatus.Filling)
                            {
                                var execution = new TradeExecution
                                {
                                    Account = account,
                                    Broker = this,
                                    ExecId = brokerOrder.OrderNumber,
                                    Symbol = brokerOrder.Symbol,
                                    Instrument = robot.GetInstrument(brokerOrder.Symbol, "STK"),
                                    Shares = brokerOrder.QuantityExecuted,
                                    IsBuy = IsBuyFromBrokerOrderAction(brokerOrder.TradeAction),
                                    OrderId = brokerOrder.OrderNumber,
                                    Price = Convert.ToDouble(brokerOrder.AverageExecutionPrice),
                                    Commission = Convert.ToDouble(brokerOrder.CommissionFee),
                                    RealizedPnl = brokerOrder.RealizedProfitLoss == null ? (double?)null : Convert.ToDouble(brokerOrder.RealizedProfitLoss),
                                    FillTime = ServerFormats.FromUtc((DateTime)brokerOrder.ExecutedAt),
                                };
                                // Orders are loaded only in a later pass, so the list is still
                                // empty here and a null order goes out with each execution.
                                var tradeOrder = _orders.FirstOrDefault(o => o.OrderId == brokerOrder.OrderNumber);

                                // An order number seen earlier in this load is reported once; a
                                // differing later snapshot of it is not compared.
                                if (!_executions.ContainsKey(brokerOrder.OrderNumber))
                                {
                                    _executions.Add(brokerOrder.OrderNumber, execution);
                                    ExecutionReported?.Invoke(this, execution, tradeOrder);
                                }
                            }
                        }
                    }
                }

                // The flag decides whether ExecutionsEnd is raised after the execution pass of
                // this load.
                if (!_executionsLoaded)
                {
                    ExecutionsEnd?.Invoke(this);
                }
                else
                {
                    _executionsLoaded = true;
                }

                foreach (var brokerAccount in brokerAccounts)
                {
                    Account account = robot.GetAccount(brokerAccount.Identifier);

                    foreach (var brokerOrder in brokerAccount.BrokerOrders ?? Enumerable.Empty<BrokerOrder>())
                    {
                        // Each snapshot order goes through the same path as streamed updates,
                        // raising OrderCreated and OrderUpdated.
                        ManageOrder(robot, account, brokerOrder);
                    }

                    foreach (var brokerPosition in brokerAccount.BrokerPositions ?? Enumerable.Empty<BrokerPosition>())
                    {
                        // Same field mapping as ProcessPositionResponse, repeated for every
                        // snapshot position.
                        var position = robot.GetPosition(brokerPosition.Symbol, this, account, "STK");
                        if (position == null)
                        {
                            position = new Position();
                        }

                        position.Created = ServerFormats.FromUtc(brokerPosition.EntryAt);
                        position.Broker = this;
                        position.Account = account;
                        position.Instrument = robot.GetInstrument(brokerPosition.Symbol, "STK");
                        position.Shares = brokerPosition.Shares;
                        position.RealizedProfit = brokerPosition.RealizedProfitLoss ?? 0;
                        position.SharesBought = brokerPosition.SharesBought ?? 0;
                        position.SharesSold = brokerPosition.SharesSold ?? 0;
                        position.AverageCost = brokerPosition.AverageOpenPrice ?? 0;

                        PositionUpdated?.Invoke(this, position);
                    }
                }
                // Raised once, after the positions of every account have been announced.
                PositionsEnd?.Invoke(this);
            }
            catch (Exception exception)
            {
                // Any failure while loading resets both flags, raises Connected with the flags
                // already false, and reports the exception text through MessageSent.
                TILogger.Error(exception.Message, exception, BROKER);

                _connecting = false;
                _connected = false;
                Connected(this);

                MessageSent(this, exception.Message, BROKER + " Manager", false);
            }
        }

        /// <summary>
        /// File version of this assembly, sent as the application version in the connect request.
        /// </summary>
        string version()
        {
            return FileVersionInfo.GetVersionInfo(Assembly.GetExecutingAssembly().Location).FileVersion;
        }

        /// <summary>
        /// Null-safe wrapper that reports a message to MessageSent subscribers with a fixed source
        /// label.
        /// </summary>
        void SendMessage(string message, string source = "QuadaRo Manager")
        {
            MessageSent?.Invoke(this, message, source, false);
        }

        /// <summary>
        /// Splits one requested order into a list of broker actions. The list holds one action when
        /// opening or adding to a position, and one or two actions when reducing or flipping it.
        /// </summary>
        public List<BrokerTradeAction> GetTradeActions(decimal existingShares, bool isBuy, decimal quantity)
        {
            var brokerOrderTradeActions = new List<BrokerTradeAction>();

            // Closing will be a SELL or BUYTOCOVER order:
            // 1. SELL for sell of long position (quantity could not exceed the position's quantity)
            // 2. BUYTOCOVER for covering position (quantity could not exceed the position's quantity)
            // Opening will always be a BUY or SELLSHORT order.
            // Every time we flip a position we want to do 2 steps, one to get back to flat, one to open the position the other direction as a new position.
            if (existingShares == 0 || (existingShares > 0 && isBuy) || (existingShares < 0 && !isBuy))  //opening or incremental postion buy
            {
                // Example: flat or long 100 and buying 50 gives a single BUY 50.
                brokerOrderTradeActions.Add(new BrokerTradeAction
                {
                    TradeAction = isBuy ? "BUY" : "SELLSHORT",   // "BUY"  "SELLSHORT"
                    Quantity = quantity
                });
            }
            else
            {
                // The closing leg is capped at the position size. Example: short 100 and buying
                // 150 gives BUYTOCOVER 100 then BUY 50, while buying 60 gives only BUYTOCOVER 60.
                var actionAction = isBuy ? "BUYTOCOVER" : "SELL"; // "BUYTOCOVER" : "SELL"
                var firstOrderQuantity = Math.Min(quantity, Math.Abs(existingShares));

                brokerOrderTradeActions.Add(new BrokerTradeAction
                {
                    TradeAction = actionAction,
                    Quantity = firstOrderQuantity
                });

                if (quantity > firstOrderQuantity)
                {
                    var secondOrderQuantity = quantity - firstOrderQuantity;
                    brokerOrderTradeActions.Add(new BrokerTradeAction
                    {
                        TradeAction = isBuy ? "BUY" : "SELLSHORT",
                        Quantity = secondOrderQuantity
                    });
                }
            }

            return brokerOrderTradeActions;
        }

        /// <summary>
        /// Matches on the enum member's name, so only members whose names are exactly these strings
        /// map to a macro; any other source, including Strategy, gives "DEFAULT".
        /// </summary>
        public string GetMacroAction(TradeOrderSource tradeOrderSource)
        {
            switch (tradeOrderSource.ToString())
            {
                case "button_double":
                    return "DOUBLE_POSITION";

                case "button_half":
                    return "HALF_POSITION";

                case "button_flatten":
                case "button_limit_out":
                case "ai_exit":
                    return "FLATTEN_POSITION";

                case "button_reverse":
                    return "REVERSE_POSITION";

                case "add_stop":
                case "add_target":
                    return "ADD_EXIT_ORDER_TO_POSITION";

                default: return "DEFAULT";
            }
        }

        /// <summary>
        /// The result depends only on buy: "BUY" when it is true and "SELL" when it is false,
        /// whatever entryOrder is.
        /// </summary>
        public string GetOrderAction(bool buy, bool entryOrder)
        {
            if (buy && entryOrder)
            {
                return "BUY";
            }
            else if (buy && !entryOrder)
            {
                return "BUY";
            }
            else if (!buy && entryOrder)
            {
                return "SELL";
            }
            else if (!buy && !entryOrder)
            {
                return "SELL";
            }
            return string.Empty;
        }

        /// <summary>
        /// Matches on the lower-cased enum name; both stop and trailing stop map to "StopMarket",
        /// and an unmatched type gives lower-case "market".
        /// </summary>
        public string OrderType(TradeType tradeType)
        {
            switch (tradeType.ToString().ToLower())
            {
                case "market":
                    return "Market";

                case "limit":
                    return "Limit";

                case "stop":
                    return "StopMarket";

                case "stoplimit":
                    return "StopLimit";

                case "trailingstop":
                    return "StopMarket";
            }

            return "market";
        }

        /// <summary>
        /// Maps the strategy's entry type to the matching order type, falling back to market for
        /// any other value.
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

                default: // Didn't match anything, default to market
                    return TradeType.Market;
            }

        }

        /// <summary>
        /// Upper-cases the broker's action and turns spaces into underscores before matching; "BUY"
        /// and "BUYTOCOVER" are buys, "SELL" and "SELLSHORT" are sells, and any other text counts
        /// as a buy.
        /// </summary>
        bool IsBuyFromBrokerOrderAction(string orderAction)
        {
            var actionFormat = orderAction.ToUpper().Replace(" ", "_");
            if (actionFormat == "BUY" || actionFormat == "BUYTOCOVER")
            {
                return true;
            }
            else if (actionFormat == "SELL" || actionFormat == "SELLSHORT")
            {
                return false;
            }
            return true;
        }

        /// <summary>
        /// Normalizes the broker's order type the same way and maps it to the host's type; anything
        /// unmatched is treated as market.
        /// </summary>
        TradeType GetCyleNiaTradeType(string tradeType)
        {
            var tradeTypeFormatted = tradeType.ToUpper().Replace(" ", "_");

            switch (tradeTypeFormatted)
            {
                case "MARKET":
                    return TradeType.Market;

                case "LIMIT":
                    return TradeType.Limit;

                case "STOP":
                case "STOPMARKET":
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
        /// Normalizes the broker's status code and maps it to the host's status; codes not listed
        /// here are treated as New.
        /// </summary>
        TradeOrderStatus GetCyleNiaTradeOrderStatus(string status)
        {
            var tradeOrderStatus = status.ToUpper().Replace(" ", "_");

            switch (tradeOrderStatus)
            {
                case "ACK":
                case "OPN":
                case "UCH":
                    return TradeOrderStatus.New;

                case "OUT":
                case "CAN":
                case "EXP":
                case "RJR":
                case "SCN":
                case "TSC":
                    return TradeOrderStatus.Cancelled;

                case "REJ":
                    return TradeOrderStatus.Error;

                case "FLL":
                    return TradeOrderStatus.Filled;

                case "FLP":
                case "FPR":
                    return TradeOrderStatus.Filling;

                case "DON":
                    return TradeOrderStatus.Expired;

                default:
                    return TradeOrderStatus.New;
            }
        }
        #endregion
    }
}
