/*
 * Connects the trading robot to the Alpaca brokerage through a BrokerClient and turns the broker's
 * account, order and fill messages into the robot's accounts, orders, positions and executions.
 * GetBrokerExtensions creates one paper and one live instance and records both in a shared static
 * list. Connect authorizes and opens streaming on a worker thread, then, on the robot form's
 * thread, marks the manager connected and calls LoadPortfolio. LoadPortfolio creates the order,
 * OCA-group and execution stores and replays accounts, past executions, open orders and positions
 * as events. Order actions build BrokerOrderRequest objects and start them without waiting; their
 * results come back through onOrderMessage, which changes the stores under a lock and raises the
 * update events.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Diagnostics;
using System.Reflection;
using System.Threading.Tasks;
using System.Windows.Forms;
using System.Drawing;
using CyleNia.MiscSupport;
using CyleNia.TIProGUI;
using CyleNia.Extensions;
using CyleNia.XML;
using CyleNia.Logging;
using EvvoTia;
using DalneVia.Models;
using DalneVia.Clients.Brokerage;
using DalneVia.Clients.MarketData;

namespace BrokerInterfaceAlpaca
{
    /// <summary>
    /// One instance serves one environment, fixed at construction: paper trading or live. Every
    /// event the robot sees from this broker is raised by that instance.
    /// </summary>
    public class AlpacaManager : BrokerManager, IBroker, IBrokerInit
    {
        /// <summary>
        /// Used as the display name, the log source and the client name, and as the prefix of the
        /// message source text.
        /// </summary>
        private static readonly string BROKER = "Alpaca";
        /// <summary>
        /// InternalCode appends "S" for paper or "L" for live to this prefix.
        /// </summary>
        private static readonly string INTERNAL_CODE = "AP";

        /// <summary>
        /// Shared by the paper and live instances and rebuilt on each GetBrokerExtensions call.
        /// showSettings walks it so that a settings change disconnects every connected instance,
        /// not just the one whose form was opened.
        /// </summary>
        private static List<AlpacaManager> s_alpacaManagerInstances;

        /// <summary>
        /// "Paper" or "Live", set once in the constructor. Name uses it to tell the two instances
        /// apart.
        /// </summary>
        private readonly string ENVIRONMENT_NAME;
        /// <summary>
        /// Selects the toolbar image and the internal code suffix, and is passed to the client's
        /// Connect to pick the account environment.
        /// </summary>
        private readonly bool PAPER_TRADING;

        /// <summary>
        /// Created anew on every Connect and set to null by Disconnect. The order actions use it
        /// from worker tasks, so it must stay assigned while the manager is connected.
        /// </summary>
        private BrokerClient _client;

        /// <summary>
        /// onOrderMessage holds this lock for its whole body. Order messages arriving on different
        /// threads therefore look up and change _orders, positions and executions one at a time.
        /// </summary>
        private object _orderActionLocker = new object();

        /// <summary>
        /// Set to true only on the form's thread, after the linked accounts have been fetched. It
        /// is cleared by Disconnect and by a failure inside LoadPortfolio.
        /// </summary>
        private bool _connected = false;
        /// <summary>
        /// Guards Connect against re-entry. It is true from the start of Connect until the
        /// background connect task ends or authorization fails.
        /// </summary>
        private bool _connecting = false;
        /// <summary>
        /// LoadPortfolio creates these three stores. They stay null until the first connection has
        /// fetched its accounts, and Disconnect empties them.
        /// </summary>
        private List<TradeOrder> _orders;
        private List<TradeExecution> _executions;
        private Dictionary<string, OcaGroup> _ocaGroups;

        /// <summary>
        /// Captured from the robot form on Connect and sent as tiUser on every order this manager
        /// builds.
        /// </summary>
        private string _userName;

        /// <summary>
        /// Null before the first Connect and after Disconnect.
        /// </summary>
        public BrokerClient Client { get { return _client; } }

        #region BrokerManager Implementation

        #region Settings

        public event DisconnectedEventHandler Disconnected;
        public event MessageSentHandler MessageSent;

        public event OrderSentHandler OrderCreated;
        public event OrderUpdatedHandler OrderUpdated;
        public event ExecutionReportedHandler ExecutionReported;

        public event AccountReceivedHandler AccountReceived;

        public event PositionUpdatedHandler PositionUpdated;

        public event AccountsCompleteHandler AccountsComplete;
        public event PositionsEndHandler PositionsEnd;
        public event ExecutionsEndHandler ExecutionsEnd;

        /// <summary>
        /// Handlers added to this event and to the other events below with empty add and remove
        /// bodies are discarded, so those events never reach a subscriber.
        /// </summary>
        public event AccountDownloadHandler AccountDownload
        {
            add { }
            remove { }
        }

        public event CommissionReportedHandler CommissionReported
        {
            add { }
            remove { }
        }

        public event AccountUpdatedHandler AccountUpdated;

        public event OcaGroupReceivedHandler OcaGroupReceived
        {
            add { }
            remove { }
        }

        public event DebugStatusChangedHandler DebugStatusChanged
        {
            add { }
            remove { }
        }

        public event AllocationProfilesReceivedHandler AllocationProfilesReceived
        {
            add { }
            remove { }
        }

#pragma warning disable 67
        /// <summary>
        /// Raised from Connect's form-thread callback once the linked accounts arrive, and again
        /// from LoadPortfolio's error path.
        /// </summary>
        public event ConnectedEventHandler Connected;
        public event PriceTickHandler PriceTick
        {
            add { }
            remove { }
        }

#pragma warning restore 67

        #region Images

        public Image ImageSettings()
        {
            return Properties.Resources.settings;
        }

        public Image Image()
        {
            // The paper instance shows a separate icon so the two environments look different in
            // the toolbar.
            return PAPER_TRADING ? Properties.Resources.alpaca_paper : Properties.Resources.alpaca;
        }

        public Image ImageOff()
        {
            return Properties.Resources.disconnected;
        }

        public Image ImageOn()
        {
            return Properties.Resources.connected;
        }

        public bool HasSettings()
        {
            return true;
        }

        public Image ImageReporting()
        {
            return Properties.Resources.settings;
        }

        public bool HasReporting()
        {
            return false;
        }

        public void ShowReporting()
        {
        }

        public bool HasPaperTrading()
        {
            return true;
        }

        /// <summary>
        /// Returns false while _orders is null, before any portfolio has loaded. Any exception is
        /// logged and also gives false.
        /// </summary>
        public bool HasLocalOrders()
        {
            try
            {
                //Check if we have local orders
                if (_orders == null) return false;
                // An order counts as local when the letter "L" appears anywhere in its
                // BrokerOrderId.
                return _orders.Any(o => o.BrokerOrderId.Contains("L"));
            }
            catch (System.Exception ex)
            {
                TILogger.Error(ex.Message, ex);
                return false;
            }
        }

        #endregion

        /// <summary>
        /// The settings form is opened only while connected. Otherwise a warning box is shown and
        /// nothing else happens. Any exception raised here is swallowed without logging.
        /// </summary>
        public void ShowSettings()
        {
            try
            {
                //Check if we haven't authorized access
                if (false == _connected)
                {
                    MessageBox.Show($"You must be connected to the {BROKER} Broker to configure settings.", $"{BROKER} Broker Settings", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    return;
                }

                showSettings(true);
            }
            catch (System.Exception) { }
        }

        /// <summary>
        /// With manageChanges false, closing the form is only reported to the client through
        /// SettingsClosed. With true, nothing happens unless the form raised DisconnectFlag. In
        /// that case the client's token is removed and every connected instance in the shared list
        /// is disconnected, on a worker thread.
        /// </summary>
        private void showSettings(bool manageChanges)
        {
            var parent = RobotUtils.FindExistingRobotForm();
            var formSettings = new UI.frmSettings(this);

            formSettings.ShowDialog(parent);

            if (!manageChanges)
            {
                _client?.SettingsClosed();
            }
            else if (formSettings.DisconnectFlag)
            {
                //If external settings have changed, let's disconnect
                Task.Run(async () =>
                {
                    // The token removal is awaited first, so it finishes before either instance
                    // starts disconnecting.
                    await _client.RemoveToken();
                    foreach (var instance in s_alpacaManagerInstances)
                    {
                        if (instance.IsConnected())
                        {
                            instance.Disconnect();
                        }
                    }
                    return;
                });
            }
        }

        public void UnregisterUser()
        {
        }

        #endregion

        #endregion

        #region Initialization

        /// <summary>
        /// Builds the paper instance first, then the live one, and returns both as plain objects.
        /// The static list is replaced on each call, so it holds only the latest pair.
        /// </summary>
        public static IList<object> GetBrokerExtensions(object robotProgram)
        {
            s_alpacaManagerInstances = new List<AlpacaManager>();
            var extensions = new List<object>
            {
                new AlpacaManager((IMainProgram)robotProgram, true),
                new AlpacaManager((IMainProgram)robotProgram, false)
            };

            foreach (var extension in extensions)
            {
                s_alpacaManagerInstances.Add((AlpacaManager)extension);
            }

            return extensions;
        }

        /// <summary>
        /// robotProgram is accepted but not stored. Only the environment is fixed here; everything
        /// else is set up by Connect and LoadPortfolio.
        /// </summary>
        public AlpacaManager(IMainProgram robotProgram, bool paperTrading)
        {
            PAPER_TRADING = paperTrading;
            ENVIRONMENT_NAME = paperTrading ? "Paper" : "Live";
        }

        public void BrokerInit()
        {
        }

        public void BrokerLoaded()
        {
        }

        public void SetAuthenticationTokenResponse(bool success)
        {
        }

        public void AuthenticationToken(string token)
        {
        }

        #endregion

        #region Connection

        #region Connection (BrokerManager Implementation)

        /// <summary>
        /// Returns true at once if already connected or connecting. The first call returns false
        /// both when authorization fails and after the background task has started, so success
        /// shows up only later, through the Connected event and IsConnected.
        /// </summary>
        public bool Connect()
        {
            try
            {
                if (_connected || _connecting) return true;
                // Set before any dialog or network call, so a second Connect made while this one
                // is still running returns true instead of building a second client.
                _connecting = true;

                var parent = RobotUtils.FindExistingRobotForm();
                _userName = parent.Username;

                // The client gets the broker-services endpoint and target group from the global
                // settings XML, the robot user, this assembly's file version, the account and
                // order callbacks, a null third callback, and the market-data access token.
                _client = new BrokerClient(
                    BROKER,
                    XmlHelper.Text(XmlHelper.Node(XmlHelper.Node(GuiEnvironment.GlobalSettings, "BROKER_SERVICES"), "SERVICE_ENDPOINT"), "bws.broker-services.example"),
                    XmlHelper.Text(XmlHelper.Node(XmlHelper.Node(GuiEnvironment.GlobalSettings, "BROKER_SERVICES"), "TARGET_GROUP"), ""),
                    parent.Username,
                    version(),
                    onAccountMessage,
                    onOrderMessage,
                    null,
                    MarketDataClient.Instance.AccessToken
                );

                // The client's Connecting flag mirrors _connecting and is cleared at the end of
                // the background task.
                _client.Connecting = true;

                // Authorization happens synchronously on the calling thread. When it fails,
                // _connecting is cleared so the user can try again after finishing sign-up.
                if (false == _client.Connect(PAPER_TRADING))
                {
                    MessageBox.Show(
                        "We did not receive the required authorization response from Alpaca. If you are still in the process of authorizing access to your account(s) or signing up for a new account, then complete the process and try reconnecting to Alpaca again.",
                        "Alpaca Account Authorization",
                        MessageBoxButtons.OK,
                        MessageBoxIcon.Information
                    );

                    _connecting = false;

                    return false;
                }

                // Streaming and the linked-account fetch run off the UI thread. Their results are
                // passed back with BeginInvoke, so the events and LoadPortfolio run on the form's
                // thread.
                Task.Run(async () =>
                {
                    if (await _client.ConnectStreaming())
                    {
                        //Perform API call(s) and "Raise" Connect event where appropriate
                        var getPortfolioLinkedAccountsResult = await _client.GetPortfolioLinkedAccounts();
                        if (getPortfolioLinkedAccountsResult.IsSuccess)
                        {
                            // _connected is set and Connected raised before LoadPortfolio, so
                            // listeners already see the manager as connected when the account and
                            // order events begin.
                            parent.BeginInvoke((Action)delegate ()
                            {
                                _connected = true;
                                Connected?.Invoke(this);

                                //load connections
                                LoadPortfolio(getPortfolioLinkedAccountsResult.Data);

                            });
                        }
                        else if (getPortfolioLinkedAccountsResult.StatusCode == HttpStatusCode.NotFound)
                        {
                            //Not Authorized Yet
                            parent.BeginInvoke((Action)delegate ()
                            {
                                // A NotFound status from the linked-account fetch is treated as
                                // "no live account" and offers to open the client's sign-up
                                // address. Any other failure status leaves the manager
                                // disconnected without a message.
                                if (MessageBox.Show($"You currently do not have a Live Account with Alpaca.{Environment.NewLine}{Environment.NewLine}Would you like to be directed to Alpaca's Account Registration Page?", "Brokerage Plus: Alpaca", MessageBoxButtons.YesNo, MessageBoxIcon.Information) == DialogResult.Yes)
                                {
                                    Process.Start(_client.AccountSignupUrl);
                                }
                            });
                        }

                    }

                    // The connecting flags are cleared whether or not streaming connects, so a
                    // later Connect call can retry.
                    _connecting = false;
                    _client.Connecting = false;
                });
            }
            catch (Exception ex)
            {
                // Clearing the flag lets a later Connect try again. The client built before the
                // exception stays assigned.
                _connecting = false;
                TILogger.Error(ex.Message, ex, "", BROKER);
            }

            return false;
        }

        /// <summary>
        /// Always returns true. The client shuts down on a worker thread while the manager state is
        /// cleared at once on the caller's thread. Disconnected is raised before _client is set to
        /// null, so its handlers still see a non-null Client.
        /// </summary>
        public bool Disconnect()
        {
            try
            {
                TILogger.Information("Disconnecting", "", BROKER);

                // The client's Disconnect runs on a worker thread on a local copy of the field,
                // so setting the field to null below does not affect it.
                var client = _client;
                Task.Run(() => 
                {
                    client.Disconnect();
                    return;
                });

                _connected = false;

                // The lists are emptied, not replaced. The next successful connection creates
                // fresh ones in LoadPortfolio.
                _orders.Clear();
                _executions.Clear();
                _ocaGroups.Clear();

                Disconnected?.Invoke(this);
                _client = null;

                TILogger.Information("Disconnected", "", BROKER);
            }
            catch (Exception ex)
            {
                TILogger.Error(ex.Message, ex, BROKER);
            }

            return true;
        }

        public void ChangeDebugStatus(bool enabled)
        {
        }

        public void InstrumentUpdate(Instrument instrument)
        {
        }

        /// <summary>
        /// Gives "APS" for the paper instance and "APL" for the live one.
        /// </summary>
        public string InternalCode()
        {
            return PAPER_TRADING == true ? INTERNAL_CODE + "S" : INTERNAL_CODE + "L";
        }

        public bool IsConnected()
        {
            return _connected;
        }

        public string Name()
        {
            // For example "Alpaca Paper" or "Alpaca Live".
            return BROKER + " " + ENVIRONMENT_NAME;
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

        public void RobotClosing()
        {
        }

        public void SetDefaultAccount(Account account)
        {
        }

        #endregion

        #region MarketData

        public void StartMarketFeed(CyleNia.MiscSupport.Instrument instrument)
        {
        }

        public void StopMarketFeed(CyleNia.MiscSupport.Instrument instrument)
        {
        }

        #endregion

        #endregion

        #region Order Actions

        #region Order Actions (BrokerMananger Implementation)

        /// <summary>
        /// Cancel on Alpaca
        /// </summary>
        /// <param name="tradeOrder"></param>
        /// <param name="tradeOrderSource"></param>
        public void CancelOrder(TradeOrder tradeOrder, TradeOrderSource tradeOrderSource)
        {
            // Requests the cancel without waiting for it. The resulting status change arrives
            // later as a CANCELED, EXPIRED or PENDING_CANCEL message in onOrderMessage.
            try
            {
                if (false == IsConnected())
                {
                    MessageSent(this, "You must be connected before placing an order.", BROKER + " Manager", false);
                    return;
                }

                // A rejected order has nothing left at the broker to cancel, so the method returns
                // without a request.
                if (tradeOrder.Status == TradeOrderStatus.REJECTED)
                    return;

                // Cancels whose source is add_stop or add_target send no request at all.
                if (tradeOrderSource == TradeOrderSource.add_stop || tradeOrderSource == TradeOrderSource.add_target)
                {
                    return;
                }

                // The macro comes from the order source; button_flatten, for example, gives
                // FLATTEN_POSITION. The order is named only by account and OrderId, which can
                // carry the ".number" suffix that AddOrder appends.
                var brokerOrderRequest = new BrokerOrderRequest
                {
                    Macro = GetMacroAction(tradeOrderSource),
                    Orders = new List<BrokerOrder> { new BrokerOrder { brokerAccountIdentifier = tradeOrder.Account.Name, brokerOrderId = tradeOrder.OrderId } }
                };

                //Cancel order 
                Task.Run(async () =>
                {
                    // The task's result is not observed, so a failed cancel produces no error
                    // here. The log entry below is written as soon as the task starts.
                    return await _client.CancelOrders(brokerOrderRequest);
                });

                TILogger.Information($"Cancel Order {tradeOrder.OrderId} request", "", BROKER);
            }
            catch (Exception ex)
            {
                TILogger.Error(ex.Message, ex, BROKER);
            }
        }

        /// <summary>
        /// Sends a replacement built from the TradeOrder's current fields, with macro NONE and
        /// replacing set. The caller changes prices, quantity or times on the TradeOrder before
        /// calling, and the broker's confirmation comes back as ORDER_MODIFIED.
        /// </summary>
        public void ModifyOrder(TradeOrder tradeOrder)
        {
            try
            {
                if (false == IsConnected())
                {
                    MessageSent(this, "You must be connected before placing an order.", BROKER + " Manager", false);
                    return;
                }

                var brokerOrderRequest = new BrokerOrderRequest
                {
                    Macro = "NONE",
                    Orders = new List<BrokerOrder> {
                        new BrokerOrder {
                            tiUser = _userName,
                            brokerAccountIdentifier = tradeOrder.Account.Name,
                            brokerOrderId = tradeOrder.OrderId,
                            securityType = "EQ",
                            orderType = "EQ",
                            ocaGroup = tradeOrder.OcaGroup?.Name,
                            goodAfterTime = tradeOrder.GoodAfterTime.ToUtc(),
                            goodTillTime =tradeOrder.GoodUntilTime.ToUtc(),
                            limitPrice = tradeOrder.LimitPrice,
                            stopPrice = tradeOrder.StopPrice,
                            orderAction = (tradeOrder.Buy ? "BUY" : "SELL"),
                            orderedQuantity = tradeOrder.Shares,
                            term = tradeOrder.TimeInForce,
                            priceType = PriceType(tradeOrder.TradeType),
                            symbol = tradeOrder.Symbol,
                            replacing = true
                        }
                    }
                };

                // Started without waiting; the outcome arrives only through onOrderMessage.
                Task.Run(async () =>
                {
                    return await _client.ModifyOrders(brokerOrderRequest);
                });

                TILogger.Information($"Cancel Order {tradeOrder.OrderId} request", "", BROKER);
            }
            catch (Exception ex)
            {
                TILogger.Error(ex.Message, ex, BROKER);
            }
        }

        public void AddPosition(Account account, string symbol, double avgPrice, DateTime entryTime, short isLong, int shares)
        {
        }

        public void SubmitOrder(Account account, string symbol, bool buy, TradeType tradeType, decimal shares
            , decimal? limitPrice = null
            , decimal? stopPrice = null
            , TradingStrategy strategy = null
            , DateTime? goodAfterTime = null
            , int? localOrderId = null
            , OcaGroup ocaGroup = null
            , DateTime? goodUntilTime = null
            , List<TradeOrder> exitOrders = null
            , TradeOrderSource source = TradeOrderSource.manual
            , string secType = "STK"
            , string timeInForce = "GTC")
        {
            // Sends one simple order whose macro is chosen by source. Nothing is recorded locally
            // until the broker's order message arrives.
            try
            {
                if (false == IsConnected())
                {
                    MessageSent(this, "You must be connected before placing an order.", BROKER + " Manager", false);
                    return;
                }

                //If this is a market order, pass a different timeInForce
                if (tradeType == TradeType.Market)
                    timeInForce = "GDA";

                var parent = RobotUtils.FindExistingRobotForm();

                // A stop order carries only its stop price. A stop-limit keeps both prices.
                if (tradeType == TradeType.Stop)
                    limitPrice = null;

                var brokerOrderRequest = new BrokerOrderRequest
                {
                    Macro = GetMacroAction(source),
                    Orders = new List<BrokerOrder> { new BrokerOrder {
                        tiUser = _userName,
                        brokerAccountIdentifier = account.Name,
                        goodAfterTime = goodAfterTime.ToUtc(),
                        goodTillTime = goodUntilTime.ToUtc(),
                        securityType = "EQ",
                        orderType = "simple",
                        term = timeInForce,
                        priceType = PriceType(tradeType),
                        limitPrice = limitPrice,
                        stopPrice = stopPrice,
                        orderAction = buy ? "BUY" : "SELL",
                        orderedQuantity = shares,
                        symbol = symbol,
                        ocaGroup = ocaGroup == null ? null : ocaGroup.Name
                    }
                    }};

                // Resumed and manually created exit orders stay inside regular trading hours
                if (source == TradeOrderSource.resume || source == TradeOrderSource.add_stop || source == TradeOrderSource.ai_stop || source == TradeOrderSource.add_target)
                {
                    brokerOrderRequest.Orders[0].outsideRegularTradingHours = false;
                }
                else
                {
                    // Every other source uses the strategy's OutsideRth setting, and false when no
                    // strategy is given.
                    brokerOrderRequest.Orders[0].outsideRegularTradingHours = strategy?.OutsideRth ?? false;
                }

                Task.Run(async () =>
                {
                    return await _client.PlaceOrders(brokerOrderRequest);
                });
            }
            catch (Exception ex)
            {
                TILogger.Error(ex.Message, ex, BROKER);
            }
        }

        /// <summary>
        /// Builds one ENTER_POSITION request from a strategy and a row of data. It holds a bracket
        /// entry order plus up to four exits: trailing stop, stop, target and time stop. All exits
        /// share one OCA group name and sell when the entry buys, or buy when it sells. The whole
        /// request is sent in a single PlaceOrders call, and then the strategy's counters are
        /// updated.
        /// </summary>
        public void SubmitOrders(Account account, Instrument instrument, RowData rowData, TradingStrategy strategy)
        {
            try
            {
                if (false == IsConnected())
                {
                    MessageSent(this, "You must be connected before placing an order.", BROKER + " Manager", false);
                    return;
                }

                // The tick size is forced to 0.01 before it is passed to the share and price
                // helpers below.
                instrument.MinMove = 0.01;

                // Starts as Autotrade. A non-empty TRADE_SOURCE replaces it with the parsed
                // member, or with the enum's default member when parsing fails, because TryParse
                // always writes its out argument.
                TradeOrderSource tradeOrderSource = TradeOrderSource.Autotrade;
                string sourceString = rowData.GetAsString("TRADE_SOURCE", "");
                if (sourceString != "")
                {
                    Enum.TryParse(sourceString, out tradeOrderSource);
                }
                var parent = RobotUtils.FindExistingRobotForm();

                bool buy = true;
                // An explicit row direction wins: "1" means buy and any other value except "-2"
                // means sell, so "-1" gives a sell. When the row has no direction, the default
                // "-2" falls back to strategy.Long.
                string tradeDirection = rowData.GetAsString("TradeDirection", "-2");
                if (tradeDirection != "-2")
                {
                    buy = (tradeDirection == "1");
                }
                else
                {
                    buy = strategy.Long;
                }

                // A zero quantity stops here with a message, so no request is built. GetShares is
                // called again below to fill in the entry quantity.
                if (GetShares(rowData, strategy, (double)instrument.MinMove) == 0)
                {
                    SendMessage("[SubmitOrders] Order size is zero for " + instrument.Symbol + " so skipping.  RowData was: " + rowData, "Alpaca Manager");
                    return;
                }

                var brokerOrderRequest = new BrokerOrderRequest
                {
                    Macro = "ENTER_POSITION",
                    Orders = new List<BrokerOrder>()
                };

                // The entry order's time in force comes from the strategy, and its price fields
                // are filled in by the entry-type choice below.
                var brokerOrder = new BrokerOrder()
                {
                    tiUser = _userName,
                    brokerAccountIdentifier = account.Name,
                    securityType = "EQ",
                    orderType = "bracket",
                    // SEND AS GTC
                    term = strategy.TimeInForce,
                    orderAction = buy ? "BUY" : "SELL",
                    orderedQuantity = GetShares(rowData, strategy, (double)instrument.MinMove),
                    symbol = instrument.Symbol,
                    strategyName = strategy.Name,
                    //this value will be ignored if the account does not have extended hour trading
                    outsideRegularTradingHours = strategy?.OutsideRth ?? false
                };

                // Set the good til time on the order
                var goodForSeconds = GetGoodForSeconds(rowData, strategy);
                if (goodForSeconds != null)
                {
                    // The time set is now plus the good-for value read for this row.
                    brokerOrder.goodTillTime = (ServerFormats.Now.AddSeconds((double)goodForSeconds)).ToUtc();
                }

                // A non-empty ENTRY_ORDER_TYPE overrides the strategy's entry type. A Limit
                // strategy with row value "STP" sends a stop entry. Any other non-empty value, or
                // an empty one with a Market strategy, sends a market entry.
                string entryOrderType = rowData.GetAsString("ENTRY_ORDER_TYPE", "");
                if ((entryOrderType == "" && strategy.TradeEntryType == TradeEntryType.Limit) || entryOrderType == "LMT")
                {
                    brokerOrder.priceType = PriceType(TradeType.Limit);
                    brokerOrder.limitPrice = GetLimitPrice(rowData, strategy, (double)instrument.MinMove);
                }
                else if ((entryOrderType == "" && strategy.TradeEntryType == TradeEntryType.Stop) || entryOrderType == "STP")
                {
                    brokerOrder.priceType = PriceType(TradeType.Stop);
                    brokerOrder.stopPrice = GetEntryStopPrice(rowData, strategy, (double)instrument.MinMove);
                }
                else if ((entryOrderType == "" && strategy.TradeEntryType == TradeEntryType.StopLimit) || entryOrderType == "STPLMT")
                {
                    brokerOrder.priceType = PriceType(TradeType.StopLimit);
                    brokerOrder.stopPrice = GetEntryStopPrice(rowData, strategy, (double)instrument.MinMove);
                    brokerOrder.limitPrice = GetLimitPrice(rowData, strategy, (double)instrument.MinMove);
                }
                else
                {
                    brokerOrder.priceType = PriceType(TradeType.Market);
                }

                brokerOrderRequest.Orders.Add(brokerOrder);

                // Goes to the "fileonly" source. The price shows 0 when the entry has no limit
                // price.
                SendMessage("Sending orders for " + brokerOrder.symbol + " using quantity of " + brokerOrder.orderedQuantity.ToString() + ", positionsizevalue=" + strategy.PositionSizeValue.ToString() + ", price=" + brokerOrder.limitPrice.GetValueOrDefault().ToString(), "fileonly");

                // Built from the symbol, "-OCA-" and the current server time in time_t seconds.
                // Every exit in this request carries it, so a fill of one exit can cancel the
                // others as a group at the broker.
                var ocaGroupName = instrument.Symbol + "-OCA-" + ServerFormats.ToTimeT(ServerFormats.Now).ToString();

                // A trailing-stop exit is added only when the helper returns a value. It has the
                // same quantity as the entry and a trail amount rounded to two decimals, so 0.456
                // becomes 0.46.
                var trailingStopPrice = GetTrailingStopPrice(rowData, strategy, (double)instrument.MinMove);
                if (trailingStopPrice != null)
                {
                    brokerOrderRequest.Orders.Add(new BrokerOrder
                    {
                        tiUser = _userName,
                        brokerAccountIdentifier = account.Name,
                        isEntry = false,
                        securityType = "EQ",
                        orderType = "simple",
                        term = strategy.TimeInForce,
                        orderAction = GetOrderAction(!buy, false),
                        orderedQuantity = brokerOrder.orderedQuantity,
                        priceType = PriceType(TradeType.TrailingStop),
                        trailPrice = Math.Round((decimal)trailingStopPrice, 2),
                        symbol = instrument.Symbol,
                        ocaGroup = ocaGroupName,
                        strategyName = strategy.Name,
                        //this value will be ignored if the account does not have extended hour trading
                        outsideRegularTradingHours = strategy?.OutsideRth ?? false
                    });

                    SendMessage("Using trailing stop order with price of " + ((decimal)trailingStopPrice).ToString() + " for " + instrument.Symbol + ", minmove=" + instrument.MinMove + ", offset=" + strategy.TrailingStopOffset + ", type=" + strategy.TrailingStopType, "Alpaca Manager");
                }

                // The protective stop exit uses the same rules as the trailing stop, with its stop
                // price rounded to cents.
                var stopPrice = GetStopPrice(rowData, strategy, (double)instrument.MinMove);
                if (stopPrice != null)
                {
                    brokerOrderRequest.Orders.Add(new BrokerOrder
                    {
                        tiUser = _userName,
                        brokerAccountIdentifier = account.Name,
                        isEntry = false,
                        securityType = "EQ",
                        orderType = "simple",
                        term = strategy.TimeInForce,
                        orderAction = GetOrderAction(!buy, false),
                        orderedQuantity = brokerOrder.orderedQuantity,
                        priceType = PriceType(TradeType.Stop),
                        stopPrice = Math.Round((decimal)stopPrice, 2),
                        symbol = instrument.Symbol,
                        ocaGroup = ocaGroupName,
                        strategyName = strategy.Name,
                        //this value will be ignored if the account does not have extended hour trading
                        outsideRegularTradingHours = strategy?.OutsideRth ?? false
                    });

                    SendMessage("Got stop price of " + ((decimal)stopPrice).ToString() + " for " + instrument.Symbol + ", minmove=" + instrument.MinMove + ", offset=" + strategy.StopLossOffset + ", type=" + strategy.StopLossType, "fileonly");
                }

                // The target exit is a limit order on the opposite side, at the target price
                // rounded to cents.
                var targetPrice = GetTargetPrice(rowData, strategy, (double)instrument.MinMove);
                if (targetPrice != null)
                {
                    brokerOrderRequest.Orders.Add(new BrokerOrder
                    {
                        tiUser = _userName,
                        brokerAccountIdentifier = account.Name,
                        isEntry = false,
                        securityType = "EQ",
                        orderType = "simple",
                        term = strategy.TimeInForce,
                        orderAction = GetOrderAction(!buy, false),
                        orderedQuantity = brokerOrder.orderedQuantity,
                        priceType = PriceType(TradeType.Limit),
                        limitPrice = Math.Round((decimal)targetPrice, 2),
                        symbol = instrument.Symbol,
                        ocaGroup = ocaGroupName,
                        strategyName = strategy.Name,
                        //this value will be ignored if the account does not have extended hour trading
                        outsideRegularTradingHours = strategy?.OutsideRth ?? false
                    });

                    SendMessage("Using target order with price of " + ((decimal)targetPrice).ToString() + " for " + instrument.Symbol + ", minmove=" + instrument.MinMove + ", offset=" + strategy.TargetOffset + ", type=" + strategy.TargetType, "Alpaca Manager");
                }

                // The time stop becomes a market exit that may not start before the stop time. The
                // time must be at or after the server's current time; an earlier time adds no
                // order and only sends a message.
                var timeStopDate = GetTimeStopDate(rowData, strategy);
                if (timeStopDate != null &&
                    timeStopDate >= ServerFormats.Now)
                {
                    brokerOrderRequest.Orders.Add(new BrokerOrder
                    {
                        tiUser = _userName,
                        brokerAccountIdentifier = account.Name,
                        isEntry = false,
                        securityType = "EQ",
                        orderType = "simple",
                        goodAfterTime = timeStopDate.ToUtc(),
                        term = strategy.TimeInForce,
                        orderAction = GetOrderAction(!buy, false),
                        orderedQuantity = brokerOrder.orderedQuantity,
                        priceType = PriceType(TradeType.Market),
                        symbol = instrument.Symbol,
                        ocaGroup = ocaGroupName,
                        strategyName = strategy.Name,
                        //this value will be ignored if the account does not have extended hour trading
                        outsideRegularTradingHours = strategy?.OutsideRth ?? false
                    });
                }
                else if (timeStopDate != null)
                {
                    MessageSent?.Invoke(this, $"Time Stops must be set for a future Date/Time, TimeStop Date/Time: {timeStopDate:G}, Current Date/Time {DateTime.Now:G}", BROKER + " Manager", false);
                }

                // All orders go in one request and are not awaited. The counters below are updated
                // as soon as the task starts, whatever the broker later answers.
                Task.Run(async () =>
                {
                    return await _client.PlaceOrders(brokerOrderRequest);
                });

                //We Submitted the Orders
                strategy.TradesSoFarToday++;
                // SentOrders counts requests per instrument. The first request adds the key with
                // 1, and later ones increment it.
                if (!strategy.SentOrders.ContainsKey(instrument))
                {
                    strategy.SentOrders.Add(instrument, 1);
                }
                else
                {
                    strategy.SentOrders[instrument]++;
                }

                // Clears the instrument's in-flight marker once its request has been handed to the
                // client.
                if (strategy.OrdersBeingSent.Contains(instrument))
                {
                    strategy.OrdersBeingSent.Remove(instrument);
                }
            }
            catch (Exception ex)
            {
                TILogger.Error(ex.Message, ex, BROKER);
            }
        }

        #endregion

        #endregion

        #region Allocation Profile Support

        public bool SupportsAllocationProfiles()
        {
            return false;
        }

        #endregion

        #region Account Actions

        public void AddAccount(string name, int value)
        {
        }

        public void DeleteAccount(int accountId)
        {
        }

        #endregion

        #region Handlers

        /// <summary>
        /// Raises five AccountUpdated events in a fixed order, each carrying the broker field
        /// paired with it here. For example, BUYING_POWER carries account_value and
        /// EXCESS_LIQUIDITY carries buying_power. Then each reported position that the robot
        /// already knows is refreshed.
        /// </summary>
        private void onAccountMessage(AccountMessage accountMessage)
        {
            try
            {
                var parent = RobotUtils.FindExistingRobotForm();
                var brokerAccount = accountMessage.Account;
                var account = parent.GetAccount(accountMessage.Account.account_identifier);
                AccountUpdated?.Invoke(this, account, AccountUpdateType.BUYING_POWER, brokerAccount.account_value);
                AccountUpdated?.Invoke(this, account, AccountUpdateType.REALIZED_PROFIT, brokerAccount.realized_profit_loss);
                AccountUpdated?.Invoke(this, account, AccountUpdateType.UNREALIZED_PROFIT, brokerAccount.unrealized_profit_loss);
                AccountUpdated?.Invoke(this, account, AccountUpdateType.EXCESS_LIQUIDITY, brokerAccount.buying_power);
                AccountUpdated?.Invoke(this, account, AccountUpdateType.AVAILABLE_FUNDS, brokerAccount.available_funds);

                //Position Updates
                foreach (var brokerPosition in brokerAccount.Positions ?? Enumerable.Empty<BrokerPosition>())
                {
                    var position = parent.GetPosition(brokerPosition.symbol, this, account, "STK");

                    if (position != null)
                    {
                        // A reported average price of 0 keeps the existing cost. A null price
                        // passes the check and sets the cost to 0.
                        if (brokerPosition.average_open_price != 0)
                            position.AverageCost = brokerPosition.average_open_price ?? 0;
                        position.RealizedProfit = brokerPosition.realized_profit_loss ?? 0;

                        PositionUpdated?.Invoke(this, position);
                    }
                }
            }
            catch (Exception ex)
            {
                TILogger.Error(ex.Message, ex, BROKER);
            }
        }

        /// <summary>
        /// Handles every streamed order message. The matching TradeOrder is found first, and then
        /// the message's Action decides whether the order is created, moved to a new status,
        /// changed, removed or filled.
        /// </summary>
        private void onOrderMessage(OrderMessage orderMessage)
        {
            lock (_orderActionLocker)
            {
                try
                {
                    // Marks the message's times as Unspecified before any FromUtc conversion
                    // below.
                    SetDateTimeKind(orderMessage.Order, DateTimeKind.Unspecified);

                    TradeOrder tradeOrder = null;
                    var parent = RobotUtils.FindExistingRobotForm();
                    var account = parent.GetAccount(orderMessage.Order.brokerAccountIdentifier);
                    // Messages are matched on the broker order id first.
                    tradeOrder = _orders.FirstOrDefault(o => o.OrderId == orderMessage.Order.brokerOrderId);
                    if (tradeOrder == null)
                    {
                        // When the broker reports that a local order has become a broker order, it
                        // is found by its local id and its OrderId is rewritten. Later messages
                        // then match on the broker id.
                        if (orderMessage.Order.convertFromLocal == true)
                        {
                            tradeOrder = _orders.FirstOrDefault(o => o.OrderId == orderMessage.Order.localOrderId);
                            if (tradeOrder != null)
                                tradeOrder.OrderId = orderMessage.Order.brokerOrderId;
                        }
                    }

                    //There are different Alpaca messages that we'll map to our own Status.
                    //https://github.com/alpacahq/alpaca-trade-api-csharp/blob/master/Alpaca.Markets/Api/Enums/OrderStatus.cs
                    switch (orderMessage.Action)
                    {
                        case "REJECTED":
                            {
                                // An unknown rejected order is added with whatever status the
                                // broker's orderStatus maps to. A known one is set to REJECTED
                                // with the broker's error text.
                                if (tradeOrder == null)
                                {
                                    AddOrder(parent, account, orderMessage.Order);
                                }
                                else
                                {
                                    tradeOrder.ErrorReason = orderMessage.Order.errorMessage;
                                    tradeOrder.Status = TradeOrderStatus.REJECTED;
                                    OrderUpdated?.Invoke(this, tradeOrder);
                                }

                                break;
                            }
                        case "ACCEPTED":
                        case "NEW":
                        case "PENDING_NEW":
                        case "HELD":
                            {
                                if (tradeOrder == null)
                                {
                                    AddOrder(parent, account, orderMessage.Order);
                                }
                                else
                                {
                                    // The status only moves forward. Statuses are compared by
                                    // their enum values, so the member order of TradeOrderStatus
                                    // decides which of these messages are applied and which are
                                    // ignored.
                                    var currentStatus = tradeOrder.Status;
                                    var incomingStatus = GetCyleNiaTradeOrderStatus(orderMessage.Order.orderStatus);
                                    if (incomingStatus > currentStatus)
                                    {
                                        tradeOrder.Status = incomingStatus;
                                        OrderUpdated?.Invoke(this, tradeOrder);
                                    }
                                }

                                break;
                            }
                        case "OPEN":
                            {
                                if (tradeOrder == null)
                                {
                                    AddOrder(parent, account, orderMessage.Order);
                                }
                                else
                                {
                                    // OPEN is applied to a known order without the forward-only
                                    // check used above.
                                    tradeOrder.Status = TradeOrderStatus.OPEN;
                                    OrderUpdated?.Invoke(this, tradeOrder);
                                }

                                break;
                            }
                        case "ORDER_MODIFIED":
                            {
                                // This case has no fallback for an unknown order. It copies the
                                // broker's prices, times, quantity and status straight onto the
                                // existing TradeOrder.
                                tradeOrder.ParentId = orderMessage.Order.brokerParentOrderId;
                                tradeOrder.StopPrice = orderMessage.Order.stopPrice;
                                tradeOrder.LimitPrice = orderMessage.Order.limitPrice;
                                tradeOrder.GoodAfterTime = orderMessage.Order.goodAfterTime.FromUtc();
                                tradeOrder.GoodUntilTime = orderMessage.Order.goodTillTime.FromUtc();
                                tradeOrder.Shares = orderMessage.Order.orderedQuantity ?? 0;
                                tradeOrder.Status = GetCyleNiaTradeOrderStatus(orderMessage.Order.orderStatus);

                                OrderUpdated?.Invoke(this, tradeOrder);

                                break;
                            }
                        case "CANCELED":
                        case "CANCELLED":
                        case "EXPIRED":
                            {
                                // OrderUpdated is raised before the order leaves _orders, so
                                // listeners see the final CANCELLED status. Messages that arrive
                                // later for the same id no longer find it.
                                if (tradeOrder != null)
                                {
                                    tradeOrder.Status = TradeOrderStatus.CANCELLED;
                                    tradeOrder.OcaGroup = null;
                                    OrderUpdated?.Invoke(this, tradeOrder);
                                    _orders.Remove(tradeOrder);
                                }

                                break;
                            }
                        case "PENDING_CANCEL":
                            {
                                if (tradeOrder != null)
                                {
                                    tradeOrder.Status = TradeOrderStatus.CANCEL_REQUESTED;
                                    OrderUpdated?.Invoke(this, tradeOrder);
                                }

                                break;
                            }
                        case "EXECUTED":
                        case "FILL":
                        case "FILLED":
                        case "PARTIALLY_FILLED":
                            {
                                // Fills change three things: the position, the TradeOrder and a
                                // new TradeExecution record.
                                var position = parent.GetPosition(orderMessage.Order.symbol, this, account, "STK");

                                // filledQuantity is the order's running total, while
                                // executionQuantity is this fill's slice. For a 100-share order
                                // filled as 40 and then 60, FilledShares becomes 40 and then 100,
                                // while the position moves by +40 and then +60.
                                var filled = orderMessage.Order.filledQuantity ?? 0;
                                var exQty = orderMessage.Order.executionQuantity ?? 0;
                                var avgExPrice = orderMessage.Order.averageExecutionPrice.Value;

                                //New position, set created and cost basis
                                if (position.Shares == 0)
                                {
                                    if (orderMessage.Order.executedWhen.HasValue)
                                    {
                                        position.Created = orderMessage.Order.executedWhen.Value.FromUtc();
                                    }
                                    position.AverageCost = avgExPrice;
                                }

                                //Create Local Order
                                if (tradeOrder == null)
                                {
                                    tradeOrder = AddOrder(parent, account, orderMessage.Order);
                                }

                                // The strategy comes from the most recent known order for the same
                                // symbol and account, which can be the order just created.
                                var tradingStrategy = GetStrategyIfPossible(tradeOrder.Instrument, account);

                                if (tradingStrategy != null)
                                {
                                    position.Strategy = tradingStrategy;
                                }

                                if (orderMessage.Action == "PARTIALLY_FILLED")
                                {
                                    tradeOrder.Status = TradeOrderStatus.PARTIALLY_FILLED;
                                }
                                else
                                {
                                    tradeOrder.Status = TradeOrderStatus.COMPLETED;
                                }

                                tradeOrder.FilledShares = filled;
                                tradeOrder.FilledPrice = avgExPrice;
                                tradeOrder.Updated = orderMessage.Order.executedWhen != null ? orderMessage.Order.executedWhen.Value.FromUtc() : orderMessage.Order.updatedWhen.FromUtc();
                                OrderUpdated?.Invoke(this, tradeOrder);

                                position.Account = account;
                                position.Broker = this;

                                // Only BUY and BUY_TO_COVER add shares. Every other action,
                                // including SELL_SHORT, subtracts them.
                                if (orderMessage.Order.orderAction == "BUY" || orderMessage.Order.orderAction == "BUY_TO_COVER")
                                {
                                    position.Shares += exQty;
                                    position.SharesBought += exQty;
                                }
                                else
                                {
                                    position.Shares -= exQty;
                                    position.SharesSold += exQty;
                                }

                                // The position leaves the robot's pending-actions list once a fill
                                // has been applied.
                                parent.RemovePositionFromPendingActionsList(position);

                                PositionUpdated?.Invoke(this, position);

                                // ExecId comes from the broker's execution id, and FillTime is the
                                // order time set just above.
                                TradeExecution ex = new TradeExecution
                                {
                                    Account = account,
                                    Broker = this,
                                    ExecId = $"{orderMessage.Order.executionId}",
                                    Symbol = orderMessage.Order.symbol,
                                    Instrument = parent.GetInstrument(orderMessage.Order.symbol, "STK"),
                                    Shares = orderMessage.Order.executionQuantity ?? 0,
                                    IsBuy = IsBuyFromBrokerOrderAction(orderMessage.Order.orderAction),
                                    OrderId = orderMessage.Order.brokerOrderId,
                                    Price = Convert.ToDouble(orderMessage.Order.averageExecutionPrice),
                                    Commission = Convert.ToDouble(orderMessage.Order.estimatedCommission),
                                    FillTime = tradeOrder.Updated
                                };

                                _executions.Add(ex);
                                ExecutionReported?.Invoke(this, ex, tradeOrder);

                                break;
                            }
                        case "ERROR":
                            // Errors only send a message; no order state changes. Actions not
                            // listed here fall to the default and are ignored.
                            MessageSent(this, $"Order ({orderMessage.Order.symbol} - {orderMessage.Order.brokerOrderId}) : {orderMessage.Message}", BROKER + " Manager", false);
                            break;
                        default:
                            { break; }
                    }
                }
                catch (Exception ex)
                {
                    TILogger.Error(ex.Message, ex, BROKER);
                }
            }
        }

        #endregion

        #region Helpers

        /// <summary>
        /// Names a group by symbol, side and share count, such as "XYZ.B.100". A group is returned,
        /// created if needed, only for OPEN or UNSENT orders; every other status, or an exception,
        /// gives null.
        /// </summary>
        private OcaGroup getOcaGroup(TradeOrder tradeOrder)
        {
            try
            {
                string name = $"{tradeOrder.Instrument.Symbol}.{(tradeOrder.Buy ? 'B' : 'S')}.{tradeOrder.Shares}";
                if (tradeOrder.Status == TradeOrderStatus.OPEN || tradeOrder.Status == TradeOrderStatus.UNSENT)
                {
                    if (!_ocaGroups.ContainsKey(name))
                        _ocaGroups.Add(name, new OcaGroup(name));
                    return _ocaGroups[name];
                }
            }
            catch (Exception ex)
            {
                TILogger.Error(ex.Message, ex, BROKER);
            }

            return null;
        }

        /// <summary>
        /// Returns the group stored under this exact name, adding a new one first if none exists.
        /// AddOrder uses it, so orders reporting the same OCA name share one group object.
        /// </summary>
        private OcaGroup getOcaGroup(string name)
        {
            try
            {
                if (!_ocaGroups.ContainsKey(name))
                    _ocaGroups.Add(name, new OcaGroup(name));
                return _ocaGroups[name];
            }
            catch (Exception ex)
            {
                TILogger.Error(ex.Message, ex, BROKER);
            }

            return null;
        }

        /// <summary>
        /// Looks among known orders with the same symbol and the same Account object and takes the
        /// strategy of the newest by Created. It returns null when there is no such order; the
        /// newest order's strategy may itself be null.
        /// </summary>
        private TradingStrategy GetStrategyIfPossible(Instrument instrument, Account account)
        {
            TradingStrategy strategy = null;

            //Try to get the strategy that belongs to the existing order
            List<TradeOrder> existingOrders = _orders.Where(x => x.Instrument != null && x.Instrument.Symbol == instrument.Symbol && x.Account == account).ToList();

            if (existingOrders.Count() > 0)
            {
                TradeOrder order = (from o in existingOrders
                                    orderby o.Created descending
                                    select o).First();
                strategy = order.TradingStrategy;
            }

            return strategy;
        }

        /// <summary>
        /// Changes only the Kind label of each time, not its ticks. The nullable times are
        /// relabelled only when they have a value.
        /// </summary>
        private void SetDateTimeKind(BrokerOrder brokerOrder, DateTimeKind dateTimeKind)
        {
            brokerOrder.createdWhen = DateTime.SpecifyKind(brokerOrder.createdWhen, dateTimeKind);
            brokerOrder.updatedWhen = DateTime.SpecifyKind(brokerOrder.updatedWhen, dateTimeKind);
            if (brokerOrder.executedWhen.HasValue)
            {
                brokerOrder.executedWhen = DateTime.SpecifyKind(brokerOrder.executedWhen.Value, dateTimeKind);
            }
            if (brokerOrder.goodAfterTime.HasValue)
            {
                brokerOrder.goodAfterTime = DateTime.SpecifyKind(brokerOrder.goodAfterTime.Value, dateTimeKind);
            }
            if (brokerOrder.goodTillTime.HasValue)
            {
                brokerOrder.goodTillTime = DateTime.SpecifyKind(brokerOrder.goodTillTime.Value, dateTimeKind);
            }
        }

        /// <summary>
        /// Turns a broker order into a TradeOrder, adds it to _orders, attaches it to its position
        /// and raises OrderCreated and then OrderUpdated. OrderId starts as the broker id.
        /// LocalOrderId uses the broker's local id when one is present and falls back to the broker
        /// id otherwise.
        /// </summary>
        private TradeOrder AddOrder(Robot robot, Account account, BrokerOrder brokerOrder)
        {
            SetDateTimeKind(brokerOrder, DateTimeKind.Unspecified);
            TradeOrder tradeOrder = new TradeOrder
            {
                Broker = this,
                Account = account,
                BrokerOrderId = brokerOrder.brokerOrderId,
                OrderId = brokerOrder.brokerOrderId,
                LocalOrderId = !string.IsNullOrEmpty(brokerOrder.localOrderId) ? brokerOrder.localOrderId : brokerOrder.brokerOrderId,
                ParentId = brokerOrder.brokerParentOrderId,
                TradeType = GetCyleNiaTradeType(brokerOrder.priceType),
                TimeInForce = brokerOrder.term,
                Created = brokerOrder.createdWhen.FromUtc(),
                Buy = IsBuyFromBrokerOrderAction(brokerOrder.orderAction),
                Shares = brokerOrder.orderedQuantity ?? 0,
                FilledShares = brokerOrder.filledQuantity ?? 0,
                Status = GetCyleNiaTradeOrderStatus(brokerOrder.orderStatus),
                GoodAfterTime = brokerOrder.goodAfterTime.FromUtc(),
                GoodUntilTime = brokerOrder.goodTillTime.FromUtc(),
                Symbol = brokerOrder.symbol,
                Instrument = new Instrument(brokerOrder.symbol, "STK"),
                IsEntryOrder = brokerOrder.isEntry,
            };

            if (!string.IsNullOrEmpty(brokerOrder.errorMessage))
            {
                tradeOrder.ErrorReason = brokerOrder.errorMessage;
            }

            //Append the Strategy Object
            TradingStrategy strategy = robot.GetStrategyByName(brokerOrder.strategyName);
            if (strategy != null)
            {
                tradeOrder.TradingStrategy = strategy;
            }

            // A stop-limit needs both prices from the broker. Casting a null nullable to decimal
            // throws InvalidOperationException, which ends this call before the order is stored.
            if (tradeOrder.TradeType == TradeType.StopLimit)
            {
                tradeOrder.StopPrice = (decimal)brokerOrder.stopPrice;
                tradeOrder.LimitPrice = (decimal)brokerOrder.limitPrice;
            }

            // For stop and limit orders the dedicated price field wins. The generic price is used
            // only when that field is empty.
            if (tradeOrder.TradeType == TradeType.Stop)
            {
                if (brokerOrder.stopPrice.HasValue)
                {
                    tradeOrder.StopPrice = (decimal)brokerOrder.stopPrice;
                }
                else if (brokerOrder.price.HasValue)
                {
                    tradeOrder.StopPrice = (decimal)brokerOrder.price;
                }
            }

            if (tradeOrder.TradeType == TradeType.Limit)
            {
                if (brokerOrder.limitPrice.HasValue)
                {
                    tradeOrder.LimitPrice = (decimal)brokerOrder.limitPrice;
                }
                else if (brokerOrder.price.HasValue)
                {
                    tradeOrder.LimitPrice = (decimal)brokerOrder.price;
                }
            }

            // TrailingStop arises here only when the priceType was TRAILING_STOP_CNST after
            // upper-casing. The broker's offsetValue becomes the trailing distance.
            if (tradeOrder.TradeType == TradeType.TrailingStop)
            {
                tradeOrder.TrailingStopDistance = (decimal)brokerOrder.offsetValue;
            }

            //Do we have a completed Order Number (Broker OrderId + Broker OrderNumber)
            if (!String.IsNullOrEmpty(brokerOrder.brokerOrderNumber))
            {
                tradeOrder.OrderId = tradeOrder.OrderId + "." + brokerOrder.brokerOrderNumber;
                tradeOrder.LocalOrderId = tradeOrder.LocalOrderId + "." + brokerOrder.brokerOrderNumber;
            }

            tradeOrder.Updated = brokerOrder.updatedWhen.FromUtc();

            if (brokerOrder.averageExecutionPrice.HasValue)
            {
                tradeOrder.FilledPrice = brokerOrder.averageExecutionPrice.Value;
            }

            if (!String.IsNullOrEmpty(brokerOrder.ocaGroup))
            {
                tradeOrder.OcaGroup = getOcaGroup(brokerOrder.ocaGroup);
            }

            // Looks up the robot's position for this symbol and account and links the order to it
            // before the order is stored.
            tradeOrder.Position = robot.GetPosition(tradeOrder.Symbol, this, account, "STK");
            RobotUtils.AttachOrderToPosition(tradeOrder.Position, tradeOrder);

            _orders.Add(tradeOrder);

            OrderCreated?.Invoke(this, tradeOrder);
            OrderUpdated?.Invoke(this, tradeOrder);

            return tradeOrder;
        }

        /// <summary>
        /// Rebuilds the stores and replays the broker's state in three passes over the accounts.
        /// The passes are bounded by AccountsComplete, ExecutionsEnd and PositionsEnd, in that
        /// order. The accounts are created in the first pass so that robot.GetAccount can find them
        /// in the later passes.
        /// </summary>
        private void LoadPortfolio(IEnumerable<BrokerAccount> accounts)
        {
            try
            {
                _orders = new List<TradeOrder>();
                _ocaGroups = new Dictionary<string, OcaGroup>();
                _executions = new List<TradeExecution>();

                var robot = RobotUtils.FindExistingRobotForm();
                // Subscribe to account gets
                foreach (var brokerAccount in accounts)
                {
                    // Every account is announced with fractional trading enabled, a minimum of
                    // 0.10 shares and two decimals.
                    AccountReceived?.Invoke(this,
                        new Account
                        {
                            Broker = this,
                            Name = brokerAccount.account_identifier,
                            BuyingPower = brokerAccount.buying_power,
                            AvailableFunds = brokerAccount.available_funds,
                            UnrealizedProfit = brokerAccount.unrealized_profit_loss,
                            RealizedProfit = brokerAccount.realized_profit_loss,
                            AccountValue = brokerAccount.account_value,
                            FractionalTrading = new FractionalTrading { Enabled = true, MinimumShares = 0.10m, Decimals = 2 } 
                        });
                }

                AccountsComplete?.Invoke(this);
                // Finish Subscribe to account gets

                // Loop thru accounts
                foreach (var brokerAccount in accounts)
                {
                    var account = robot.GetAccount(brokerAccount.account_identifier);

                    //Orders
                    foreach (var brokerOrder in brokerAccount.Orders ?? Enumerable.Empty<BrokerOrder>())
                    {
                        //Execs
                        if ((brokerAccount.Positions != null) && brokerAccount.Positions.Any(p => p.symbol == brokerOrder.symbol))
                        {
                            var tradeStatus = GetCyleNiaTradeOrderStatus(brokerOrder.orderStatus);
                            if (tradeStatus == TradeOrderStatus.COMPLETED || tradeStatus == TradeOrderStatus.PARTIALLY_FILLED)
                            {
                                TradeExecution ex = new TradeExecution
                                {
                                    Account = account,
                                    Broker = this,
                                    ExecId = brokerOrder.brokerOrderId,
                                    Symbol = brokerOrder.symbol,
                                    Instrument = robot.GetInstrument(brokerOrder.symbol, "STK"),
                                    Shares = brokerOrder.filledQuantity ?? 0,
                                    IsBuy = IsBuyFromBrokerOrderAction(brokerOrder.orderAction),
                                    OrderId = brokerOrder.brokerOrderId,
                                    Price = Convert.ToDouble(brokerOrder.averageExecutionPrice),
                                    Commission = Convert.ToDouble(brokerOrder.estimatedCommission),
                                    FillTime = brokerOrder.executedWhen.Value.FromUtc()
                                };

                                // This lookup runs before the third pass adds any orders to the
                                // freshly created list, so ExecutionReported receives null for the
                                // order in this pass.
                                TradeOrder tradeOrder = _orders.FirstOrDefault(o => o.OrderId == brokerOrder.brokerOrderId);
                                ExecutionReported?.Invoke(this, ex, tradeOrder);
                            }
                        }
                    }
                }

                ExecutionsEnd?.Invoke(this);

                foreach (var brokerAccount in accounts)
                {
                    var account = robot.GetAccount(brokerAccount.account_identifier);
                    //Orders again
                    foreach (var brokerOrder in brokerAccount.Orders ?? Enumerable.Empty<BrokerOrder>())
                    {
                        // Every reported order is stored again, whatever its status, and raises
                        // OrderCreated and OrderUpdated.
                        AddOrder(robot, account, brokerOrder);
                    }

                    // Alpaca Positions
                    foreach (var brokerPosition in brokerAccount.Positions ?? Enumerable.Empty<BrokerPosition>())
                    {
                        // Shares and realized profit are added to any existing values, so an
                        // existing 10 shares plus a reported 50 gives 60. Shares bought, shares
                        // sold and average cost are replaced.
                        var position = robot.GetPosition(brokerPosition.symbol, this, account, "STK");
                        if (position == null)
                            position = new Position();
                        position.Created = brokerPosition.entry_when.FromUtc();
                        position.Broker = this;
                        position.Account = account;
                        position.Instrument = robot.GetInstrument(brokerPosition.symbol, "STK");
                        position.Shares = position.Shares + brokerPosition.shares;
                        position.RealizedProfit = position.RealizedProfit + brokerPosition.realized_profit_loss.Value;
                        position.SharesBought = brokerPosition.shares_bought ?? 0;
                        position.SharesSold = brokerPosition.shares_sold ?? 0;
                        position.AverageCost = brokerPosition.average_open_price.Value;

                        PositionUpdated?.Invoke(this, position);
                    }
                }

                PositionsEnd?.Invoke(this);
            }
            catch (Exception ex)
            {
                TILogger.Error(ex.Message, ex, BROKER);

                // Any failure leaves the manager disconnected. Connected is raised again, now with
                // _connected false, and the error text is sent through MessageSent.
                _connected = false;
                Connected(this);
                MessageSent(this, ex.Message, $"{BROKER} Manager", false);
            }
        }

        private string version()
        {
            // Passed to the client on Connect as this interface's version.
            return FileVersionInfo.GetVersionInfo(Assembly.GetExecutingAssembly().Location).FileVersion;
        }

        private LogHeader LogHeader(string message = null, object data = null)
        {
            // Needs an assigned client, so it works only between Connect and Disconnect.
            return _client.GetInterfaceLogHeader(message, data);
        }
        /// <summary>
        /// The source text goes out as the message's origin. The "fileonly" source is used
        /// elsewhere here for entries that only belong in the file log.
        /// </summary>
        private void SendMessage(string message, string source = "Alpaca Manager")
        {
            MessageSent?.Invoke(this, message, $"{source}", false);
        }

        public string GetMacroAction(TradeOrderSource tradeOrderSource)
        {
            // Matches the enum member's name, so ai_exit, for example, gives FLATTEN_POSITION. Any
            // source not listed, including manual and Autotrade, gives DEFAULT.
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

                default:
                    return "DEFAULT";
            }
        }

        public string GetOrderAction(bool buy, bool entryOrder)
        {
            // The four branches cover every combination. The result is BUY when buy is true and
            // SELL otherwise, and entryOrder only changes which comment applies.
            if (buy & entryOrder)
            {
                return "BUY"; // Long Parent
            }
            else if (buy && !entryOrder)
            {
                return "BUY"; // Short Child (Buy to Cover)
            }
            else if (!buy & entryOrder)
            {
                return "SELL"; // Short Parent
            }
            else if (!buy && !entryOrder)
            {
                return "SELL"; // Long Child (Sell to Close)
            }

            return String.Empty;
        }

        public string PriceType(TradeType tradeType)
        {
            //https://github.com/alpacahq/alpaca-trade-api-csharp/blob/master/Alpaca.Markets/Api/Enums/OrderType.cs
            switch (tradeType.ToString().ToLower())
            {
                case "market":
                    return "market";
                case "limit":
                    return "limit";
                case "stop":
                    return "stop";
                case "stoplimit":
                    return "stop_limit";
                case "trailingstop":
                    return "trailing_stop";
                default:
                    return "market";
            }
        }

        //Convert our Trade Entry Type enum to Trade Type
        public TradeType GetTradeType(TradeEntryType tradeEntryType)
        {
            // Any entry type not listed falls back to Market.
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
                    return TradeType.Market;    //default to market
            }
        }

        private bool IsBuyFromBrokerOrderAction(string orderAction)
        {
            // Upper-cases the action and turns spaces into underscores, so "sell short" becomes
            // "SELL_SHORT" and gives false. The four sell actions give false; every other value,
            // known or not, gives true.
            switch (orderAction.ToUpper().Replace(" ", "_"))
            {
                case "BUY":
                case "BUY_TO_COVER": //Buy to Close
                case "BUY_OPEN":
                case "BUY_CLOSE":
                    return true;

                case "SELL_OPEN":   //Sell to Open
                case "SELL":
                case "SELL_SHORT":
                case "SELL_CLOSE": //Sell to Close
                    break;

                default:
                    return true;
            }

            return false;
        }

        private TradeType GetCyleNiaTradeType(string tradeType)
        {
            // Uses the same normalization as IsBuyFromBrokerOrderAction: "stop limit" becomes
            // STOP_LIMIT and maps to StopLimit. Unrecognized types map to Market.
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

        private TradeOrderStatus GetCyleNiaTradeOrderStatus(string status)
        {
            // Normalizes the text the same way, so "partially filled" maps to PARTIALLY_FILLED.
            // REPLACED and EXPIRED count as CANCELLED, DONE_FOR_DAY counts as COMPLETED, and
            // unknown text gives UNSENT.
            switch (status.ToUpper().Replace(" ", "_"))
            {
                case "ACCEPTED":
                    return TradeOrderStatus.SUBMITTED;
                case "PENDING_CANCEL":
                    return TradeOrderStatus.CANCEL_REQUESTED;
                case "HELD":
                    return TradeOrderStatus.HELD;
                case "CANCELED":
                case "REPLACED":
                case "CANCELLED":
                case "CANCEL_REQUESTED":
                case "EXPIRED":
                    return TradeOrderStatus.CANCELLED;
                case "FILLED":
                case "DONE_FOR_DAY":
                    return TradeOrderStatus.COMPLETED;
                case "PARTIALLY_FILLED":
                    return TradeOrderStatus.PARTIALLY_FILLED;
                case "OPEN":
                    return TradeOrderStatus.OPEN;
                case "REJECTED":
                    return TradeOrderStatus.REJECTED;
                case "NEW":
                case "PENDING_NEW":
                    return TradeOrderStatus.PENDING_SUBMIT;
                default:
                    return TradeOrderStatus.UNSENT;
            }
        }
        #endregion
    }
}
