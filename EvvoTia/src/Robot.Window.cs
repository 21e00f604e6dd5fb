/*
 * Hosts broker plug-ins inside a Windows Forms window. The constructor loads settings and seeds
 * two built-in manual strategies, with ids "1" and "-1", before the saved ones. It then loads
 * every broker found in BrokerInterface*.dll files beside the program, giving each broker
 * per-broker state entries, event subscriptions and a menu item. Broker events feed the window's
 * order, execution, position, account and instrument lists, which are republished as read-only
 * static snapshots after each change. Orders from the order entry panels and from chart brackets
 * go out through an account's broker after share, maximum and confirmation checks. The rest covers
 * messages, status labels, docked widgets, layout save and restore, and the menu and status-strip
 * hooks offered to plug-ins.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using System.Xml;
using CyleNia.Extensions;
using CyleNia.MiscSupport;
using CyleNia.ServerConnection;
using CyleNia.TIProGUI;
using CyleNia.XML;
using CyleNia.ZenbeLio;
using CyleNia.ZenbeLio.Interfaces;
using WeifenLuo.WinFormsUI.Docking;
using CommonAlertFields = CyleNia.ZenbeLio.CommonAlertFields;
using RowData = CyleNia.MiscSupport.RowData;
using Instrument = CyleNia.MiscSupport.Instrument;

namespace EvvoTia
{
    /// <summary>
    /// The window piece of Brokerage Plus: the constructor, the broker plug-in loader, the
    /// broker event handlers, the orders from the order entry and the chart, the messages, the
    /// layout and what the Robot offers the broker plug-ins as their IMainProgram. The window
    /// hosts its widgets (grids, charts) as documents of a dock panel, or as separate
    /// FormWithSingleControl windows.
    /// </summary>
    public partial class Robot : Form, ISaveLayout, IMainProgram, ICultureListener, IFont, IHaveGrids, ICanRefreshNow, ISymbolLinkingChannel, IHandlesStrategies, ILoadedGlobalSettingsReceiver
    {
        /// <summary>
        /// One static icon cache serves every Robot instance; the explicit ISaveLayout property on
        /// the next line returns this same object.
        /// </summary>
        public static readonly WindowIconCache WindowIconCache = new WindowIconCache("ROBOT");
        WindowIconCache ISaveLayout.WindowIconCache { get { return WindowIconCache; } }

        /// <summary>
        /// Comes from the constructor argument. The send manager on the next line is read from it
        /// once and kept, and RequestSmartStop returns early when that send manager is null.
        /// </summary>
        private readonly IConnectionMaster _connectionMaster;
        private readonly ISendManager _sendManager;

        // What the Robot knows about each broker.
        private readonly Dictionary<IBroker, bool> _brokerConnected = new Dictionary<IBroker, bool>();
        /// <summary>
        /// Guards ToggleConnection against starting a second connect for the same broker. It is set
        /// to true before broker.Connect() and cleared once Connect returns or throws.
        /// </summary>
        private readonly Dictionary<IBroker, bool> _brokerConnecting = new Dictionary<IBroker, bool>();
        /// <summary>
        /// Set by the PositionsEnd and ExecutionsEnd handlers. Only the executions flags are
        /// combined across connected brokers, to drive ExecutionsReceived.
        /// </summary>
        private readonly Dictionary<IBroker, bool> _receivedPositionsEnd = new Dictionary<IBroker, bool>();
        private readonly Dictionary<IBroker, bool> _receivedExecutionsEnd = new Dictionary<IBroker, bool>();
        private readonly Dictionary<IBroker, DateTime> _brokerConnectTime = new Dictionary<IBroker, DateTime>();
        private readonly Dictionary<IBroker, DateTime> _brokerDisconnectTime = new Dictionary<IBroker, DateTime>();
        private readonly Dictionary<IBroker, int> _brokerReconnectCount = new Dictionary<IBroker, int>();
        /// <summary>
        /// Per-broker symbol sets that HistoryCompletedForAll compares. AddBroker creates both sets
        /// empty, so the indexer lookups on the completed set find an entry for every registered
        /// broker.
        /// </summary>
        private readonly Dictionary<IBroker, HashSet<string>> _historicalDataRequestedSymbols = new Dictionary<IBroker, HashSet<string>>();
        private readonly Dictionary<IBroker, HashSet<string>> _historicalDataCompletedSymbols = new Dictionary<IBroker, HashSet<string>>();
        /// <summary>
        /// Symbols whose market feed was started, per broker. StartMarketFeedIfRequired relies on
        /// HashSet.Add returning false so a symbol is started only once per broker.
        /// </summary>
        private readonly Dictionary<IBroker, HashSet<string>> _startedMarketFeed = new Dictionary<IBroker, HashSet<string>>();
        /// <summary>
        /// UpdateConnectMenuText walks this map to switch each broker's Connection item between
        /// Connect and Disconnect.
        /// </summary>
        private readonly Dictionary<IBroker, ToolStripMenuItem> _brokerToolStripItems = new Dictionary<IBroker, ToolStripMenuItem>();
        private readonly Dictionary<IBroker, Button> _connectButtons = new Dictionary<IBroker, Button>();
        private readonly Dictionary<IBroker, Button> _disconnectButtons = new Dictionary<IBroker, Button>();
        private readonly Dictionary<IBroker, Label> _brokerLabels = new Dictionary<IBroker, Label>();
        // Items a broker reported while the window was not ready, added once it connects.
        private readonly Dictionary<IBroker, List<object>> _itemsQueuedForGui = new Dictionary<IBroker, List<object>>();

        // The yesterday-close backfill (Robot.cs).
        private readonly Queue<string> _yesterdayCloseRequestQueue = new Queue<string>();
        /// <summary>
        /// RequestYesterdayCloseIfRequired only asks for symbols whose key is not yet present here.
        /// </summary>
        private readonly ConcurrentDictionary<string, bool> _requestedYesterdayClose = new ConcurrentDictionary<string, bool>();
        private readonly object _requestLock = new object();
        private TalkWithServer.CancelToken _yesterdayCloseRequestCancelToken;
        private bool _yesterdayCloseRequestInProgress;
        private bool _skipBackFillRequest;

        // Trade signals waiting for a quote before they are traded.
        private readonly List<TradingSignal> _signalsWaitingForQuote = new List<TradingSignal>();

        private readonly object _tradeLock = new object();
        /// <summary>
        /// While true, AddMessage stops writing alerts to the status label.
        /// </summary>
        private bool _robotClosing;
        /// <summary>
        /// Starts paused; SubmitProfitBackfillRequests clears it once HistoryCompletedForAll
        /// reports every requested symbol done.
        /// </summary>
        private bool _symbolLinkingPaused = true;
        /// <summary>
        /// Saved with the layout as LINK_CHANNEL and read back by the restore rule in
        /// RegisterLayout.
        /// </summary>
        private string _linkChannel = SymbolLinkChannels.DefaultLinkChannel;
        private int _idCount = 0;
        /// <summary>
        /// Loaded once in the constructor. It supplies the saved strategies and the comma-joined
        /// list of brokers to connect on Shown, and SaveStrategies writes back to it.
        /// </summary>
        private readonly RobotSettings _robotSettings;
        /// <summary>
        /// Created lazily by StartDailyResetTimer. _lastDailyReset holds the date of the last
        /// reset, so the counters are cleared at most once per date.
        /// </summary>
        private System.Windows.Forms.Timer _dailyResetTimer;
        private DateTime _lastDailyReset = DateTime.MinValue.Date;
        private bool _pinned;

        /// <summary>
        /// Only one Holly AI window may be open outside the Robot.
        /// </summary>
        private bool HollyAIInstantiated { get; set; }

        /// <summary>
        /// The Money Machine launch window, while it is open.
        /// </summary>
        public MoneyMachineLaunchForm MoneyMachineLaunchForm { get; set; }

        public IConnectionMaster ConnectionMaster
        {
            get { return _connectionMaster; }
        }

        /// <summary>
        /// The order of steps matters: settings must be loaded before the strategies are read from
        /// them, and the strategy list events must be hooked before the first Add so every strategy
        /// gets its alert handler.
        /// </summary>
        public Robot(IConnectionMaster connectionMaster)
        {
            _connectionMaster = connectionMaster;
            _sendManager = connectionMaster.SendManager;
            // Set before anything else. PreCloseCleanup clears it only when it still points at
            // this form, and the restore rule in RegisterLayout reuses it while it is not disposed
            // instead of creating a second window.
            Instance = this;

            InitializeComponent();
            WindowIconCache.SetIcon(this);
            Text = "Brokerage Plus";

            // A null DataDirectory becomes "", so Path.Combine returns just the file name, which
            // is then relative to the current directory.
            _robotSettings = RobotSettings.Load(Path.Combine(GuiEnvironment.DataDirectory ?? "", RobotSettings.FILENAME));

            // The two manual strategies go in ahead of the saved ones. orderEntry_TradeSubmitted2
            // recognises them by these ids and overwrites their entry, exit and account settings
            // from each order entry submission.
            _manualLongStrategy = new TradingStrategy { Id = "1", Name = "Manual Long", Long = true, TimeInForce = "DAY" };
            _manualShortStrategy = new TradingStrategy { Id = "-1", Name = "Manual Short", Long = false, TimeInForce = "DAY" };
            // Hooked before the Adds below, so Strategies_ListChanged subscribes
            // Strategy_AlertReceived on the manual strategies and on every saved strategy as they
            // are added.
            _strategies.ListChanged += Strategies_ListChanged;
            _strategies.BeforeRemove += Strategies_BeforeRemove;
            _strategies.Add(_manualLongStrategy);
            _strategies.Add(_manualShortStrategy);
            foreach (TradingStrategy strategy in _robotSettings.Strategies)
                _strategies.Add(strategy);

            FormClosing += Robot_FormClosing;
            FormClosed += Robot_FormClosed;
            VisibleChanged += Robot_VisibleChanged;
            // Connecting waits until the form is first shown. A null broker list becomes "".
            // RegisterLayout may replace ConnectedBrokers before calling Show, so a restored
            // layout's list is the one used.
            Shown += delegate { ConnectToBrokers(_robotSettings.ConnectedBrokers ?? ""); };
            LayoutManager.Instance().LayoutRestoreComplete += Robot_LayoutRestoreComplete;

            // Brokers and their menu items must exist before UpdateConnectMenuText and
            // UpdateWindowTitle run, because both walk the registered brokers.
            LoadBrokers();
            // The trade ticket trades through Brokerage Plus' brokers.
            CyleNia.TIProGUI.TradeTicket.TradingBackend.Current = new RobotTradingBackend(this);
            SetAuthorizedStatus();
            UpdateConnectMenuText();
            UpdateWindowTitle();
        }

        #region Broker plug-ins

        /// <summary>
        /// The folder the broker plug-in DLLs sit in: beside the program.
        /// </summary>
        private static string PlugInDirectory
        {
            get
            {
                string location = Assembly.GetExecutingAssembly().Location;
                // Assembly.Location is an empty string for an assembly loaded from bytes; the app
                // domain base directory is then used instead.
                return string.IsNullOrEmpty(location) ? AppDomain.CurrentDomain.BaseDirectory : Path.GetDirectoryName(location);
            }
        }

        /// <summary>
        /// Loads the simulated broker and every broker plug-in beside the program: each DLL whose
        /// types offer a static GetBrokerExtensions(object) is handed this Robot as its
        /// IMainProgram. Each IBroker is initialised (IBrokerInit.BrokerInit), wired and given a
        /// menu; once all are in, each is told BrokerLoaded. A DLL that cannot be loaded is
        /// skipped with a message.
        /// </summary>
        private void LoadBrokers()
        {
            // The paper broker's extensions are added first. Because later duplicates by
            // InternalCode are skipped, a plug-in reusing the paper broker's code never replaces
            // it.
            List<object> extensions = new List<object>();
            extensions.AddRange(PaperManager.GetBrokerExtensions(this));
            string directory = PlugInDirectory;
            string ownName = Path.GetFileName(Assembly.GetExecutingAssembly().Location);
            // Files are sorted case-insensitively so the load order is stable. When two plug-ins
            // report the same InternalCode, the one from the alphabetically first file is kept.
            foreach (string file in Directory.GetFiles(directory, "BrokerInterface*.dll").OrderBy(f => f, StringComparer.OrdinalIgnoreCase))
            {
                // Skips the running assembly itself if its file name happens to match the plug-in
                // pattern.
                if (string.Equals(Path.GetFileName(file), ownName, StringComparison.OrdinalIgnoreCase))
                    continue;
                try
                {
                    extensions.AddRange(GetBrokerExtensions(Assembly.LoadFrom(file), this));
                }
                catch (Exception e)
                {
                    // The inner exception's message is preferred because reflection wraps errors
                    // from invoked code. The loop carries on with the next file.
                    AddMessage("Could not load broker plug-in " + Path.GetFileName(file) + ": " + (e.InnerException ?? e).Message, "N/A");
                }
            }

            // Collects only the initialisers whose BrokerInit succeeded, so BrokerLoaded is never
            // called on a broker that was not registered.
            List<IBrokerInit> loaded = new List<IBrokerInit>();
            foreach (object extension in extensions)
            {
                IBroker broker = extension as IBroker;
                // Skips objects that are not brokers and any broker whose InternalCode is already
                // registered.
                if (broker == null || _brokerInterfaces.ContainsKey(broker.InternalCode()))
                    continue;
                IBrokerInit brokerInit = extension as IBrokerInit;
                try
                {
                    if (brokerInit != null)
                        brokerInit.BrokerInit();
                }
                catch (Exception e)
                {
                    AddMessage("Broker " + broker.Name() + " failed to initialise: " + e.Message, "N/A");
                    // A broker whose BrokerInit throws is not registered, gets no menu, and
                    // receives no events.
                    continue;
                }
                // Brokers that do not implement IBrokerInit are still registered; they just miss
                // the BrokerInit and BrokerLoaded calls.
                AddBroker(broker);
                if (brokerInit != null)
                    loaded.Add(brokerInit);
            }
            // A second pass, so every successfully initialised broker is already registered when
            // any broker's BrokerLoaded runs. A failure here is logged and leaves the broker
            // registered.
            foreach (IBrokerInit brokerInit in loaded)
            {
                try
                {
                    brokerInit.BrokerLoaded();
                }
                catch (Exception e)
                {
                    AddMessage("Broker " + ((IBroker)brokerInit).Name() + " failed after loading: " + e.Message, "N/A");
                }
            }
        }

        /// <summary>
        /// Registers a broker: its state, its events and its menu.
        /// </summary>
        private void AddBroker(IBroker broker)
        {
            // The interface map is keyed by InternalCode, while all the state maps below are keyed
            // by the broker object itself. The indexer overwrites rather than throwing on a
            // repeated key.
            _brokerInterfaces[broker.InternalCode()] = broker;
            // Every state entry is created up front, so the indexer reads in ToggleConnection and
            // HistoryCompletedForAll do not throw for a freshly loaded broker.
            _brokerConnected[broker] = false;
            _brokerConnecting[broker] = false;
            _receivedPositionsEnd[broker] = false;
            _receivedExecutionsEnd[broker] = false;
            _historicalDataRequestedSymbols[broker] = new HashSet<string>();
            _historicalDataCompletedSymbols[broker] = new HashSet<string>();
            _startedMarketFeed[broker] = new HashSet<string>();

            // Each broker event is routed to the matching handler below; the handlers receive the
            // broker as their first argument, so a single set of handlers serves all brokers.
            broker.Connected += _broker_onConnected;
            broker.Disconnected += _broker_onDisconnected;
            broker.MessageSent += _broker_onMessageSent;
            broker.OrderCreated += _broker_onOrderCreated;
            broker.OrderUpdated += _broker_onOrderUpdated;
            broker.ExecutionReported += _broker_onExecutionReported;
            broker.AccountReceived += _broker_onAccountReceived;
            broker.AccountsComplete += _broker_onAccountsComplete;
            broker.AccountUpdated += _broker_onAccountUpdated;
            broker.PositionUpdated += _broker_onPositionUpdated;
            broker.PositionsEnd += _broker_onPositionsEnd;
            broker.ExecutionsEnd += _broker_onExecutionsEnd;
            broker.PriceTick += _broker_onPriceTick;

            AddBrokerMenu(broker);
        }

        /// <summary>
        /// The broker's item under the Brokers menu: "Connection" (connects or disconnects), then
        /// Settings and Reporting where the broker has them.
        /// </summary>
        private void AddBrokerMenu(IBroker broker)
        {
            ToolStripMenuItem brokerItem = new ToolStripMenuItem(broker.Name());
            brokerItem.Image = broker.Image();
            ToolStripMenuItem connectionItem = new ToolStripMenuItem("Connect", broker.ImageOff());
            // This item Name is the key UpdateConnectMenuText looks up through
            // DropDownItems["Connection"]; renaming it would leave the item's text stuck.
            connectionItem.Name = "Connection";
            // The closure captures this broker, so each menu item toggles only its own broker.
            connectionItem.Click += delegate { ToggleConnection(broker); };
            brokerItem.DropDownItems.Add(connectionItem);
            // Settings and Reporting items are added only when the broker reports that it has
            // them.
            if (broker.HasSettings())
            {
                ToolStripMenuItem settingsItem = new ToolStripMenuItem("Settings...", broker.ImageSettings());
                settingsItem.Name = "Settings";
                settingsItem.Click += delegate { broker.ShowSettings(); };
                brokerItem.DropDownItems.Add(settingsItem);
            }
            if (broker.HasReporting())
            {
                ToolStripMenuItem reportingItem = new ToolStripMenuItem("Reporting...", broker.ImageReporting());
                reportingItem.Name = "Reporting";
                reportingItem.Click += delegate { broker.ShowReporting(); };
                brokerItem.DropDownItems.Add(reportingItem);
            }
            _brokerToolStripItems[broker] = brokerItem;
            brokersToolStripMenuItem.DropDownItems.Add(brokerItem);
        }

        /// <summary>
        /// What the "Connection" item does: connect a disconnected broker, disconnect a connected
        /// one. A connect call that is still running is not started twice.
        /// </summary>
        private void ToggleConnection(IBroker broker)
        {
            try
            {
                // Asks the broker itself rather than _brokerConnected, so a connection the broker
                // dropped on its own still toggles correctly.
                if (broker.IsConnected())
                {
                    broker.Disconnect();
                }
                else if (!_brokerConnecting[broker])
                {
                    // Set before Connect() so a second click arriving while Connect is still
                    // running is ignored.
                    _brokerConnecting[broker] = true;
                    AddMessage("Connecting to " + broker.Name() + "...", "N/A");
                    broker.Connect();
                    // A connect that ended without connecting (e.g. access not yet allowed) may be tried again.
                    _brokerConnecting[broker] = false;
                }
            }
            catch (Exception e)
            {
                // Cleared on failure too, so the user can retry after an exception; the error is
                // also pushed to the status label through showAlert.
                _brokerConnecting[broker] = false;
                AddMessage("Error connecting to " + broker.Name() + ": " + e.Message, "N/A", true);
            }
        }

        public IEnumerable<IBroker> Brokers
        {
            // Returns a copy, so callers can enumerate it while brokers are being added.
            get { return _brokerInterfaces.Values.ToList(); }
        }

        #endregion

        #region Broker events

        private void _broker_onMessageSent(IBroker broker, string message, string source, bool showAlert)
        {
            // The source is passed through unchanged, so a plug-in that sends "fileonly" keeps its
            // message out of the grid.
            AddMessage("[" + broker.Name() + "] " + message, source, showAlert);
        }

        private void _broker_onAccountReceived(IBroker broker, Account account)
        {
            // The account list is changed inside MiscHelper.InvokeIfRequired with this form, the
            // same wrapper used by the other list handlers.
            MiscHelper.InvokeIfRequired(this, delegate
            {
                // An existing account is matched by broker and name; ToList iterates over a copy
                // of the list.
                Account existing = _accounts.ToList().FirstOrDefault(x => x.Broker == broker && x.Name == account.Name);
                if (existing == null)
                {
                    // An account reported without a broker is given the reporting broker before it
                    // is stored.
                    if (account.Broker == null)
                        account.Broker = broker;
                    _accounts.Add(account);
                }
                else
                {
                    // The stored instance is kept so existing references to it remain valid. Only
                    // these money fields and the fractional-trading flag are copied from the new
                    // report.
                    existing.AccountValue = account.AccountValue;
                    existing.BuyingPower = account.BuyingPower;
                    existing.AvailableFunds = account.AvailableFunds;
                    existing.RealizedProfit = account.RealizedProfit;
                    existing.UnrealizedProfit = account.UnrealizedProfit;
                    existing.FractionalTrading = account.FractionalTrading;
                }
                // Strategies that hold only an account name are bound to the account, and to this
                // broker, once an account with that name arrives.
                foreach (TradingStrategy strategy in _strategies.ToList())
                {
                    if (strategy.Account == null && strategy.AccountName == account.Name)
                    {
                        strategy.Account = GetAccount(broker, account.Name);
                        strategy.Broker = broker;
                    }
                }
            });
        }

        private void _broker_onAccountsComplete(IBroker broker)
        {
            // Counts this broker's accounts and logs the total with "fileonly", so it is written
            // to the log and not to the grid.
            AddMessage(broker.Name() + ": " + _accounts.ToList().Count(x => x.Broker == broker) + " account(s) received.", "fileonly");
        }

        private void _broker_onAccountUpdated(IBroker broker, Account account, AccountUpdateType accountUpdateType, decimal? value)
        {
            MiscHelper.InvokeIfRequired(this, delegate
            {
                // The change is applied to the account object first; ResetItem then redraws its
                // row. An account that is not in the list is updated but not added.
                ApplyAccountUpdate(account, accountUpdateType, value);
                int index = _accounts.IndexOf(account);
                if (index >= 0)
                    _accounts.ResetItem(index);
            });
        }

        private void _broker_onOrderCreated(IBroker broker, TradeOrder order)
        {
            MiscHelper.InvokeIfRequired(this, delegate
            {
                // The Contains checks make a repeated OrderCreated for the same order object
                // harmless.
                if (!_orders.Contains(order))
                    _orders.Add(order);
                if (order.TradingStrategy != null && !order.TradingStrategy.AllOrders.Contains(order))
                    order.TradingStrategy.AllOrders.Add(order);
                if (!string.IsNullOrEmpty(order.Symbol))
                    AddInstrumentIfRequired(GetInstrument(order.Symbol, order.Instrument != null ? order.Instrument.SecType : "STK"));
                UpdateSharedOrders();
            });
        }

        private void _broker_onOrderUpdated(IBroker broker, TradeOrder order)
        {
            MiscHelper.InvokeIfRequired(this, delegate
            {
                // An update for an order never reported as created is added here instead of being
                // dropped.
                int index = _orders.IndexOf(order);
                if (index < 0)
                    _orders.Add(order);
                else
                    _orders.ResetItem(index);
                // Only rejections that carry a reason raise a popped-up message.
                if (order.Status == TradeOrderStatus.Rejected && !string.IsNullOrEmpty(order.ErrorReason))
                    AddMessage("Order " + order.OrderId + " for " + order.Symbol + " rejected: " + order.ErrorReason, broker.Name(), true);
                UpdateSharedOrders();
            });
        }

        private void _broker_onExecutionReported(IBroker broker, TradeExecution execution, TradeOrder order)
        {
            MiscHelper.InvokeIfRequired(this, delegate
            {
                // An execution without a strategy inherits the strategy of its order when the
                // order is known.
                if (execution.Strategy == null && order != null)
                    execution.Strategy = order.TradingStrategy;
                if (execution.Strategy != null)
                    execution.Strategy.AddExecution(execution);
                // Executions are appended without a duplicate check.
                _executions.Add(execution);
                if (!string.IsNullOrEmpty(execution.Symbol))
                    _sharesTraded.AddOrUpdate(execution.Symbol, execution.Shares, (k, v) => v + execution.Shares);
                AddMessage("Execution: " + (execution.IsBuy ? "bought " : "sold ") + execution.Shares + " " + execution.Symbol + " at " + execution.Price, broker.Name());
                UpdateSharedExecutions();
            });
        }

        private void _broker_onPositionUpdated(IBroker broker, Position position)
        {
            MiscHelper.InvokeIfRequired(this, delegate
            {
                if (position.Broker == null)
                    position.Broker = broker;
                // An existing position is matched by symbol, broker and account.
                Position existing = FindPosition(position.Symbol, broker, position.Account);
                if (existing == null)
                {
                    AddPosition(position);
                }
                else if (existing != position)
                {
                    // Fields are copied into the stored position so bound rows keep their object.
                    // Its Strategy is replaced only when the report carries one.
                    existing.Shares = position.Shares;
                    existing.AverageCost = position.AverageCost;
                    existing.RealizedProfit = position.RealizedProfit;
                    existing.SharesBought = position.SharesBought;
                    existing.SharesSold = position.SharesSold;
                    existing.Created = position.Created;
                    if (position.Strategy != null)
                        existing.Strategy = position.Strategy;
                    existing.MarkChanged("Shares");
                }
                else
                {
                    // The broker sent the very object that is already stored, so only a redraw is
                    // needed.
                    position.MarkChanged("Shares");
                }
                if (!string.IsNullOrEmpty(position.Symbol))
                {
                    // Each position symbol gets its yesterday close requested once and its market
                    // feed started once for this broker.
                    RequestYesterdayCloseIfRequired(position.Symbol);
                    StartMarketFeedIfRequired(broker, position.Instrument);
                }
                UpdateSharedPositions();
            });
        }

        private void _broker_onPositionsEnd(IBroker broker)
        {
            // This handler sets the flag without the UI wrapper and then runs the shared
            // yesterday-close request.
            _receivedPositionsEnd[broker] = true;
            RequestYesterdayCloseData(false);
        }

        private void _broker_onExecutionsEnd(IBroker broker)
        {
            _receivedExecutionsEnd[broker] = true;
            // Only currently connected brokers are checked. For example, with brokers A and B
            // connected, the flag stays false after A sends its end and turns true once B sends
            // its end. If no broker is connected, All over the empty set gives true.
            UpdateReceivedExecutionsEnd(_receivedExecutionsEnd.Where(x => _brokerConnected.ContainsKey(x.Key) && _brokerConnected[x.Key]).All(x => x.Value));
            RequestYesterdayCloseData(false);
        }

        private void _broker_onPriceTick(decimal price, PriceType priceType, string symbol, string secType)
        {
            // The instrument is matched by symbol and security type. Ticks for symbols that have
            // no registered instrument are dropped.
            Instrument instrument = _instruments.ToList().FirstOrDefault(x => x.Symbol == symbol && x.SecType == secType);
            if (instrument == null)
                return;
            // Any price type other than Last or Ask is stored as the bid.
            if (priceType == PriceType.Last)
                instrument.Last = price;
            else if (priceType == PriceType.Ask)
                instrument.Ask = price;
            else
                instrument.Bid = price;
            UpdateInstrument(instrument);
        }

        #endregion

        #region Instruments and market data

        /// <summary>
        /// Keeps the instrument for later lookups (GetInstrument) unless one for the same symbol
        /// and security type is kept already, and asks for its smart stop.
        /// </summary>
        private void AddInstrumentIfRequired(Instrument instrument)
        {
            // The lock covers only the check and the add; the smart stop request goes out after
            // the lock is released.
            lock (_instruments)
            {
                if (_instruments.Any(x => x.Symbol == instrument.Symbol && x.SecType == instrument.SecType))
                    return;
                _instruments.Add(instrument);
            }
            RequestSmartStop(instrument);
        }

        /// <summary>
        /// A one-row database top list for the symbol, read back in OnRowData, gives the
        /// instrument its smart stop.
        /// </summary>
        private void RequestSmartStop(Instrument instrument)
        {
            try
            {
                // Nothing is requested without a send manager or a symbol.
                if (_sendManager == null || string.IsNullOrEmpty(instrument.Symbol))
                    return;
                // A single-symbol, non-streaming database request that also runs outside market
                // hours, asking for the extra SmartStopD column.
                TopListRequest request = new TopListRequest();
                request.SingleSymbol = instrument.Symbol;
                request.Streaming = false;
                request.OutsideMarketHours = true;
                request.UseDatabase = true;
                request.AddExtraColumn("SmartStopD");
                // The instrument is passed along with the request as context, so OnRowData knows
                // which instrument the reply belongs to.
                request.Send(_sendManager, this, instrument);
            }
            catch (Exception e)
            {
                AddMessage("Smart stop request for " + instrument.Symbol + " failed: " + e.Message, "fileonly");
            }
        }

        /// <summary>
        /// A quote changed: the positions in the symbol redraw, and trade signals that waited for
        /// this quote are traded now.
        /// </summary>
        private void UpdateInstrument(Instrument instrument)
        {
            List<Position> positions;
            // Positions are looked up by symbol only, so one quote redraws that symbol's positions
            // across every account.
            if (_positionsByInstrument.TryGetValue(instrument.Symbol, out positions))
            {
                List<Position> copy;
                // The list is copied under its own lock, and the redraw is queued with
                // BeginInvokeIfRequired so this tick handler does not wait for the UI.
                lock (positions) { copy = positions.ToList(); }
                MiscHelper.BeginInvokeIfRequired(this, delegate
                {
                    foreach (Position position in copy)
                        position.MarkChanged("Last");
                });
            }
            List<TradingSignal> ready;
            lock (_signalsWaitingForQuote)
            {
                // Signals are released only once Last is positive. For example, a quote that
                // updates only the bid while Last is still 0 leaves every waiting signal queued.
                ready = _signalsWaitingForQuote.Where(x => x.Symbol == instrument.Symbol && instrument.Last > 0).ToList();
                foreach (TradingSignal signal in ready)
                    _signalsWaitingForQuote.Remove(signal);
            }
            // The released signals are traded outside the lock, with the new Last passed in as the
            // price.
            foreach (TradingSignal signal in ready)
                ProcessAlertReceived(signal.RowData, signal.Strategy, instrument.Last);
        }

        /// <summary>
        /// An alert without a price waits for the broker's next quote of the symbol (see
        /// UpdateInstrument).
        /// </summary>
        private void QueueTradeSignalForQuote(RowData rowData, TradingStrategy strategy, IBroker broker)
        {
            string symbol = CommonAlertFields.GetSymbol(rowData);
            lock (_signalsWaitingForQuote)
            {
                _signalsWaitingForQuote.Add(new TradingSignal(strategy, symbol, rowData));
            }
            // Quote waiting assumes a stock instrument.
            Instrument instrument = GetInstrument(symbol, "STK");
            StartMarketFeedIfRequired(broker, instrument);
            AddMessage("Waiting for a quote for " + symbol + " before trading it for " + strategy.Name, "fileonly");
        }

        private void StartMarketFeedIfRequired(IBroker broker, Instrument instrument)
        {
            // Does nothing for a broker that is not registered in _startedMarketFeed.
            if (broker == null || instrument == null)
                return;
            HashSet<string> started;
            if (!_startedMarketFeed.TryGetValue(broker, out started))
                return;
            lock (started)
            {
                // HashSet.Add returns false for a symbol already started, so the feed is requested
                // from this broker at most once per symbol.
                if (!started.Add(instrument.Symbol))
                    return;
            }
            broker.StartMarketFeed(instrument);
        }

        private void RequestYesterdayCloseIfRequired(string symbol)
        {
            // Skips symbols whose key is already in _requestedYesterdayClose.
            if (!_requestedYesterdayClose.ContainsKey(symbol))
                RequestYesterdayCloseData(symbol);
        }

        /// <summary>
        /// True when the backfill answered for every symbol the connected brokers asked for.
        /// </summary>
        private bool HistoryCompletedForAll()
        {
            // Works over a copy. Brokers that are unknown or not connected are skipped, so their
            // unfinished symbols do not block the result.
            foreach (KeyValuePair<IBroker, HashSet<string>> requested in _historicalDataRequestedSymbols.ToList())
            {
                if (!_brokerConnected.ContainsKey(requested.Key) || !_brokerConnected[requested.Key])
                    continue;
                HashSet<string> completed = _historicalDataCompletedSymbols[requested.Key];
                // A single requested symbol missing from the completed set makes the whole check
                // false.
                if (requested.Value.Any(x => !completed.Contains(x)))
                    return false;
            }
            // Even with every set complete, the result also needs ReceivedHistoricalData, unless
            // no broker is connected at all.
            return ReceivedHistoricalData || !Connected;
        }

        /// <summary>
        /// Once the yesterday closes are in, the profit charts ask for their backfill: every held
        /// symbol is marked requested, and completed since the closes are what the charts
        /// start from.
        /// </summary>
        private void SubmitProfitBackfillRequests()
        {
            // Positions without a broker or symbol are skipped; the rest are added to both sets,
            // so the two sets match for these symbols.
            foreach (Position position in _positions.ToList())
            {
                if (position.Broker == null || string.IsNullOrEmpty(position.Symbol))
                    continue;
                HashSet<string> requested, completed;
                if (_historicalDataRequestedSymbols.TryGetValue(position.Broker, out requested))
                    requested.Add(position.Symbol);
                if (_historicalDataCompletedSymbols.TryGetValue(position.Broker, out completed))
                    completed.Add(position.Symbol);
            }
            // Symbol linking is unpaused only when the history check passes; otherwise it stays
            // paused.
            if (HistoryCompletedForAll())
                _symbolLinkingPaused = false;
        }

        #endregion

        #region Orders from the order entry, the chart and the Money Machine

        /// <summary>
        /// Cancels the open entry orders for the instrument (an alert with CancelPrevious set).
        /// </summary>
        private void CancelOpenEntryOrders(Instrument instrument)
        {
            // Only open entry orders in the symbol that have a broker are cancelled, each through
            // its own broker with the auto source.
            foreach (TradeOrder order in _orders.ToList().Where(x => x.Symbol == instrument.Symbol && x.IsEntryOrder == true && x.IsOpen && x.Broker != null))
            {
                order.Broker.CancelOrder(order, TradeOrderSource.auto);
            }
        }

        /// <summary>
        /// Sends what the order entry (or the chart, through an OrderEntryModel) asks for: a
        /// plain order when it has no exits, otherwise the entry and its exits through the
        /// strategy's alert path. Orders over the order maximums are refused with a message.
        /// </summary>
        public void orderEntry_TradeSubmitted2(OrderEntryModel model)
        {
            Account account = model.OrderAccount;
            // An order needs an account that has a broker, because every send below goes through
            // account.Broker.
            if (account == null || account.Broker == null)
            {
                AddMessage("Not sending order for " + model.Symbol + ": no account.", "Order Entry", true);
                return;
            }
            // When AutoSend is false the user is asked to confirm. Cancelling runs the model's
            // optional callback and sends nothing.
            if (model.AutoSend == false && !ConfirmOrder(model))
            {
                if (model.OnCanceledExecuteTradeImmediately != null)
                    model.OnCanceledExecuteTradeImmediately();
                return;
            }
            Instrument instrument = GetInstrument(model.Symbol, "STK");
            // Missing shares count as 0 and the order is refused.
            decimal shares = model.Shares ?? 0;
            if (shares <= 0)
            {
                AddMessage("Not sending order for " + model.Symbol + "; for 0 Shares", "Order Entry", true);
                return;
            }
            // The value checked against the maximums uses the limit price, then the stop price,
            // then Last. For example, no limit price, a 10.50 stop and 200 shares gives 2100.
            decimal price = model.Price ?? model.StopPrice ?? instrument.Last;
            string reason;
            if (!ValidateOrderMaximums(price * shares, shares, out reason))
            {
                AddMessage("Not sending order for " + model.Symbol + "; " + reason, "Order Entry", true);
                return;
            }
            TradingStrategy strategy = AssignStrategyToOrder(model.Symbol, model.Buy);
            // Only the two built-in manual strategies are reconfigured from the model; a user
            // strategy returned by AssignStrategyToOrder keeps its own settings.
            if (strategy != null && (strategy.Id == "1" || strategy.Id == "-1"))
            {
                strategy.LastSymbol = model.Symbol;
                strategy.LastSignalTime = ServerFormats.Now;
                strategy.Account = account;
                strategy.Broker = account.Broker;
                strategy.TimeInForce = model.TimeInForce ?? "DAY";
                strategy.LimitGoodForSeconds = model.LimitGoodForSeconds;
                strategy.OutsideRth = model.FillPrePostMarket;
                // Limit, Stop and StopLimit map one to one; every other trade type becomes a
                // market entry.
                strategy.TradeEntryType = model.TradeType == TradeType.Limit ? TradeEntryType.Limit
                    : model.TradeType == TradeType.Stop ? TradeEntryType.Stop
                    : model.TradeType == TradeType.StopLimit ? TradeEntryType.StopLimit : TradeEntryType.Market;
                // Exits from the order entry are absolute prices; a missing one means no stop or
                // no target, with an offset of 0.
                strategy.StopLossType = model.StopLossPrice.HasValue ? TradeStopLossType.Price : TradeStopLossType.NoStop;
                strategy.StopLossOffset = model.StopLossPrice ?? 0;
                strategy.TargetType = model.TargetPrice.HasValue ? TradeStopLossType.Price : TradeStopLossType.NoStop;
                strategy.TargetOffset = model.TargetPrice ?? 0;
            }

            // Any exit makes the order go through SubmitOrders as a built row, so the broker sends
            // the entry and its exits together. The method returns without sending a plain order.
            if (model.StopLossPrice.HasValue || model.TargetPrice.HasValue || model.TimeStop.HasValue)
            {
                RowData rowData = BuildOrderEntryTradeSubmitted2RowData(model);
                AddMessage("Sending order entry trade for " + model.Symbol + " with exits, rowdata=" + rowData, "Order Sent", true);
                account.Broker.SubmitOrders(account, instrument, rowData, strategy);
                return;
            }
            AddMessage(string.Format("Sending order entry trade for {0}, buy={1}, tradetype={2}, shares={3}, price={4}, stopprice={5}",
                model.Symbol, model.Buy, model.TradeType, model.Shares, model.Price, model.StopPrice), "Order Sent", true);
            DateTime? goodUntil = null;
            // A good-until time is set only for GTD with a positive number of seconds. For
            // example, 300 seconds means five minutes from now; any other order passes null.
            if (model.TimeInForce == "GTD" && model.LimitGoodForSeconds > 0)
                goodUntil = ServerFormats.Now.AddSeconds(model.LimitGoodForSeconds);
            // The plain order is sent as a stock, and DAY is used when the model has no time in
            // force.
            account.Broker.SubmitOrder(account, model.Symbol, model.Buy, model.TradeType, shares, model.Price, model.StopPrice, strategy,
                null, null, model.OcaGroup, goodUntil, null, model.TradeOrderSource, "STK", model.TimeInForce ?? "DAY");
        }

        /// <summary>
        /// The order entry panels (of a positions grid or a window) send their orders here.
        /// </summary>
        private void LinkToOrderEntry(OrderEntry orderEntry)
        {
            LinkOrderEntryPanel(orderEntry);
        }

        private void LinkToOrderEntry2(OrderEntryControl orderEntryControl)
        {
            LinkOrderEntryPanel(orderEntryControl);
        }

        private void LinkOrderEntryPanel(OrderEntryPanel panel)
        {
            // A null panel is ignored, so LinkOrderEntryForm works even when only one of the two
            // panel kinds exists on the form.
            if (panel == null)
                return;
            panel.Accounts = _accounts;
            // Removing the handler before adding it means that linking the same panel twice still
            // sends each order only once.
            panel.TradeSubmitted -= orderEntry_TradeSubmitted;
            panel.TradeSubmitted += orderEntry_TradeSubmitted;
        }

        public void LinkOrderEntryForm(OrderEntryForm form)
        {
            LinkToOrderEntry(form.OrderEntry);
            LinkToOrderEntry2(form.OrderEntryControl);
        }

        private void orderEntry_TradeSubmitted(OrderEntryPanel panel)
        {
            // Both panel kinds submit through the same model-based path.
            orderEntry_TradeSubmitted2(panel.ToModel());
        }

        /// <summary>
        /// Asks the user to send an order that was not to be sent at once.
        /// </summary>
        private bool ConfirmOrder(OrderEntryModel model)
        {
            // Builds one line such as "Buy 100 XYZ Limit at 10.5, stop loss 9.8 in <account>?".
            // The price, stop, stop loss and target parts appear only when set.
            string text = (model.Buy ? "Buy " : "Sell ") + model.Shares + " " + model.Symbol + " " + model.TradeType +
                (model.Price.HasValue ? " at " + model.Price : "") + (model.StopPrice.HasValue ? " stop " + model.StopPrice : "") +
                (model.StopLossPrice.HasValue ? ", stop loss " + model.StopLossPrice : "") + (model.TargetPrice.HasValue ? ", target " + model.TargetPrice : "") +
                " in " + model.OrderAccount.PrivacyName + "?";
            return MessageBox.Show(this, text, "Send Order", MessageBoxButtons.OKCancel, MessageBoxIcon.Question) == DialogResult.OK;
        }

        /// <summary>
        /// Adds a profit target and a stop loss to a trade (from the chart): a sell (or, for a
        /// short, a buy) limit at the target and stop at the stop, for the order's shares, in one
        /// OCA group so that one fill cancels the other. Nothing happens when the order is unknown.
        /// </summary>
        public void AddBracketOrdersToTrade(string orderId, double? targetPrice, double? stopLossPrice, string ocaGroup = null)
        {
            // The order is matched by any of its three ids, so callers can pass whichever id they
            // hold.
            TradeOrder order = _orders.ToList().FirstOrDefault(x => x.OrderId == orderId || x.LocalOrderId == orderId || x.BrokerOrderId == orderId);
            if (order == null || order.Broker == null || order.Account == null)
            {
                AddMessage("Cannot add a bracket: order " + orderId + " not found.", "Chart", true);
                return;
            }
            // Without a given group name, one is made from the symbol and the current time_t, for
            // example "XYZ-OCA-" followed by seconds.
            OcaGroup group = new OcaGroup(string.IsNullOrEmpty(ocaGroup) ? order.Symbol + "-OCA-" + ServerFormats.ToTimeT(ServerFormats.Now) : ocaGroup);
            // Exits cover the filled shares when any are filled. For example, 100 filled of a
            // 300-share order gives exits for 100; with nothing filled they cover all 300.
            decimal shares = order.FilledShares > 0 ? order.FilledShares : order.Shares;
            // Exits go the opposite way from the entry, so a long is closed by selling and a short
            // by buying.
            bool exitBuy = !order.Buy;
            // Exits default to GTC when the order has no time in force.
            string timeInForce = string.IsNullOrEmpty(order.TimeInForce) ? "GTC" : order.TimeInForce;
            // Each leg is sent only with a positive price, so a target or a stop can be added on
            // its own.
            if (targetPrice.HasValue && targetPrice.Value > 0)
            {
                order.Broker.SubmitOrder(order.Account, order.Symbol, exitBuy, TradeType.Limit, shares, (decimal)targetPrice.Value, null, order.TradingStrategy,
                    null, null, group, null, null, TradeOrderSource.AutoExitTarget, "STK", timeInForce);
            }
            if (stopLossPrice.HasValue && stopLossPrice.Value > 0)
            {
                order.Broker.SubmitOrder(order.Account, order.Symbol, exitBuy, TradeType.Stop, shares, null, (decimal)stopLossPrice.Value, order.TradingStrategy,
                    null, null, group, null, null, TradeOrderSource.AutoExitStop, "STK", timeInForce);
            }
        }

        #endregion

        #region Positions grid and strategy grid requests

        /// <summary>
        /// A quick button on a position: a percentage size changes the position by that much of
        /// it, a negative one reducing it (-50 sells half of a long or covers half of a short,
        /// -100 flattens it); any other size opens a new order as the quick button describes.
        /// </summary>
        private void positionsGrid_ModifyPositionQuickButton(Position position, QuickButtonSetup quickButtonSetup, TradeOrderSource source)
        {
            if (position == null || quickButtonSetup == null)
                return;
            // Only the "Percent" unit changes the existing position; any other unit opens a fresh
            // order for the symbol and account.
            if (quickButtonSetup.OrderQuantityUnits == "Percent")
            {
                double percentage = (double)quickButtonSetup.OrderQuantity;
                positionsGrid_ModifyPosition(position, percentage, source);
            }
            else
            {
                positionsGrid_CreatePositionQuickButton(position.Symbol, position.Account, quickButtonSetup, source);
            }
        }

        /// <summary>
        /// Cancels the open orders of the position.
        /// </summary>
        private void positionsGrid_CancelOrders(Position position, TradeOrderSource source)
        {
            if (position == null)
                return;
            // Matches by symbol and account and includes every open order, exits as well as
            // entries.
            foreach (TradeOrder order in _orders.ToList().Where(x => x.Symbol == position.Symbol && x.Account == position.Account && x.IsOpen && x.Broker != null))
                order.Broker.CancelOrder(order, source);
        }

        /// <summary>
        /// Closes the position with a limit order at the price on the other side (the bid for a
        /// long, the ask for a short; the last price when there is no quote), after cancelling its
        /// open orders.
        /// </summary>
        private void positionsGrid_LimitOut(Position position, TradeOrderSource source)
        {
            // Nothing is sent for a flat position or one without an account.
            if (position == null || position.Shares == 0 || position.Account == null)
                return;
            // The position's own broker is preferred over the account's broker.
            IBroker broker = position.Broker ?? position.Account.Broker;
            if (broker == null)
                return;
            // Open orders are cancelled first so that no earlier exit can fill alongside the
            // closing order.
            positionsGrid_CancelOrders(position, source);
            Instrument instrument = position.Instrument ?? GetInstrument(position.Symbol, "STK");
            // A short position (negative shares) is closed by buying at the ask; a long is closed
            // by selling at the bid.
            bool buy = position.Shares < 0;
            decimal price = buy ? instrument.Ask : instrument.Bid;
            // Falls back to Last when there is no quote. For example, a long with a bid of 0 and
            // Last 12.30 is closed at 12.30.
            if (price <= 0)
                price = instrument.Last;
            if (price <= 0)
            {
                AddMessage("Not sending limit out for " + position.Symbol + ": no price.", "Quick Button", true);
                return;
            }
            AddPositionToPendingActionsList(position);
            // Math.Abs turns a short's negative share count into a positive order size.
            broker.SubmitOrder(position.Account, position.Symbol, buy, TradeType.Limit, Math.Abs(position.Shares), price, null, position.Strategy,
                null, null, null, null, null, source, instrument.SecType, "DAY");
        }

        private void strategyGrid_MessageSent(string message)
        {
            AddMessage(message, "Strategies");
        }

        /// <summary>
        /// The user changed a strategy: its account (by name) is looked up again.
        /// </summary>
        private void StrategyGrid_TradingStrategyUserChanged(TradingStrategy strategy)
        {
            if (strategy == null)
                return;
            // The account is looked up by Name or PrivacyName. When none matches, the strategy's
            // account and broker are both cleared. An empty account name leaves them untouched.
            if (!string.IsNullOrEmpty(strategy.AccountName))
            {
                Account account = _accounts.ToList().FirstOrDefault(x => x.Name == strategy.AccountName || x.PrivacyName == strategy.AccountName);
                strategy.Account = account;
                strategy.Broker = account == null ? null : account.Broker;
            }
            // Every user edit is saved straight away through the settings file.
            SaveStrategies();
        }

        #endregion

        #region Strategies

        private void Strategies_ListChanged(object sender, ListChangedEventArgs e)
        {
            // Only added items are handled. Removing the handler before adding it keeps a strategy
            // that is added again from getting two handlers.
            if (e.ListChangedType == ListChangedType.ItemAdded && e.NewIndex >= 0 && e.NewIndex < _strategies.Count)
            {
                TradingStrategy strategy = _strategies[e.NewIndex];
                strategy.AlertReceived -= Strategy_AlertReceived;
                strategy.AlertReceived += Strategy_AlertReceived;
            }
        }

        private void Strategies_BeforeRemove(object sender, ListChangedEventArgs e)
        {
            // The index is range-checked before the handler is removed from the strategy about to
            // go.
            if (e.NewIndex >= 0 && e.NewIndex < _strategies.Count)
                _strategies[e.NewIndex].AlertReceived -= Strategy_AlertReceived;
        }

        /// <summary>
        /// A strategy was asked to trade a row (TradingStrategy.ProcessAlert).
        /// </summary>
        private void Strategy_AlertReceived(RowData rowData, TradingStrategy strategy)
        {
            // Queued with BeginInvokeIfRequired, so the strategy's event returns before the trade
            // is processed on the window's thread.
            MiscHelper.BeginInvokeIfRequired(this, delegate { ProcessAlertReceived(rowData, strategy); });
        }

        /// <summary>
        /// Keeps the user's strategies for the next session.
        /// </summary>
        private void SaveStrategies()
        {
            _robotSettings.Strategies = UserStrategies;
            _robotSettings.Save();
        }

        private string GetStrategyDescription(TradingStrategy strategy)
        {
            if (strategy == null)
                return "";
            return strategy.Name + " (" + (strategy.Long ? "long" : "short") + ", " + strategy.TradeEntryType + ", " +
                strategy.PositionSizeValue + " " + strategy.PositionSizeType + ", stop " + strategy.StopLossType + " " + strategy.StopLossOffset +
                ", target " + strategy.TargetType + " " + strategy.TargetOffset + ")";
        }

        public bool StrategyContainsPrivateList()
        {
            return false;
        }

        /// <summary>
        /// Shows the strategies, with the chart buy or short strategy selected for editing.
        /// </summary>
        public void EditDefaultChartStrategy(bool isBuy)
        {
            StartWidget(BrokerManagerWidget.Strategies, BrokerManagerWidgetStartType.Tab);
            // The strategy is picked by direction and by its chart flag; when none is marked, the
            // tab still opens and a hint is shown.
            TradingStrategy strategy = UserStrategies.FirstOrDefault(x => isBuy ? (x.Long && x.ChartLongStrategy) : (!x.Long && x.ChartShortStrategy));
            if (strategy == null)
                AddMessage("No chart " + (isBuy ? "buy" : "short") + " strategy is set yet; mark one in the strategies tab.", "Chart", true);
        }

        public void OpenChartStrategyTab()
        {
            StartWidget(BrokerManagerWidget.Strategies, BrokerManagerWidgetStartType.Tab);
        }

        #endregion

        #region Messages

        /// <summary>
        /// Logs a message and shows it in the messages grid. A source of "fileonly" keeps it out
        /// of the grid; showAlert also pops it up.
        /// </summary>
        public void AddMessage(string message, string source, bool showAlert = false)
        {
            // Only the exact source "fileonly" keeps a message out of the grid; every message is
            // logged either way.
            LogMessage(new RobotMessage(message, source), source != "fileonly");
            if (showAlert && !_robotClosing)
                MiscHelper.BeginInvokeIfRequired(this, delegate { statusLabel.Text = message; });
        }

        private void LogMessage(RobotMessage message, bool showInGrid)
        {
            // Logged before the grid check, so "fileonly" messages and messages arriving after
            // disposal still reach the log.
            RobotPerfLog.Log(this, message.Source + ": " + message.Text);
            if (!showInGrid || IsDisposed)
                return;
            MiscHelper.BeginInvokeIfRequired(this, delegate
            {
                // The newest message goes first, and the oldest ones are dropped once the count
                // exceeds MAX_MESSAGES.
                _messages.Insert(0, message);
                while (_messages.Count > RobotMessage.MAX_MESSAGES)
                    _messages.RemoveAt(_messages.Count - 1);
            });
        }

        public void AddMoneyMachineMessage(Account account, string message)
        {
            // A null account is shown with an empty account name; otherwise the account's privacy
            // name is used.
            RobotMessage robotMessage = new RobotMessage(message, "Money Machine") { AccountName = account == null ? "" : account.PrivacyName };
            RobotPerfLog.Log(this, "[Money Machine] " + robotMessage.AccountName + " " + message);
            if (IsDisposed)
                return;
            MiscHelper.BeginInvokeIfRequired(this, delegate
            {
                _moneyMachineMessages.Insert(0, robotMessage);
                while (_moneyMachineMessages.Count > RobotMessage.MAX_MESSAGES)
                    _moneyMachineMessages.RemoveAt(_moneyMachineMessages.Count - 1);
            });
        }

        /// <summary>
        /// A message of the Money Machine's automatic trading.
        /// </summary>
        public void AddAutoTradeMessage(Account account, string message)
        {
            AddMoneyMachineMessage(account, message);
        }

        public void OpenMoneyMachineMessagesTab()
        {
            StartWidget(BrokerManagerWidget.MoneyMachineMessages, BrokerManagerWidgetStartType.Tab);
        }

        #endregion

        #region Window state

        private void UpdateWindowTitle()
        {
            MiscHelper.InvokeIfRequired(this, delegate
            {
                // The title lists every broker that reports itself connected, or a not-connected
                // suffix when none does.
                List<string> connected = _brokerInterfaces.Values.Where(x => x.IsConnected()).Select(x => x.Name()).ToList();
                Text = "Brokerage Plus" + (connected.Count > 0 ? " - " + string.Join(", ", connected) : " - Not Connected");
            });
        }

        private void UpdateConnectionTitle()
        {
            MiscHelper.InvokeIfRequired(this, delegate
            {
                int connected = _brokerInterfaces.Values.Count(x => x.IsConnected());
                // The menu shows the number of connected brokers only when it is above zero.
                brokersToolStripMenuItem.Text = connected > 0 ? "&Brokers (" + connected + " connected)" : "&Brokers";
            });
        }

        private void UpdateConnectMenuText()
        {
            MiscHelper.InvokeIfRequired(this, delegate
            {
                foreach (KeyValuePair<IBroker, ToolStripMenuItem> item in _brokerToolStripItems)
                {
                    // The item is found by the Name given in AddBrokerMenu; a broker menu without
                    // it is skipped.
                    ToolStripItem connection = item.Value.DropDownItems["Connection"];
                    if (connection != null)
                        connection.Text = item.Key.IsConnected() ? "Disconnect" : "Connect";
                }
            });
        }

        private void UpdateConnectedStatus()
        {
            // _broker_onConnected calls this before it marks the broker in _brokerConnected, so
            // the brokers are asked, as the title and the Brokers menu do.
            Connected = _brokerInterfaces.Values.Any(x => x.IsConnected());
            MiscHelper.InvokeIfRequired(this, delegate
            {
                connectionStatusLabel.Text = Connected ? "Connected" : "Not connected";
                connectionStatusLabel.ForeColor = Connected ? Color.Green : Color.Red;
            });
        }

        /// <summary>
        /// The Holly AI widget needs the AI authorization and the Money Machine "bplusholly" or
        /// "ai"; a user with neither sees the marketing link instead.
        /// </summary>
        private void SetAuthorizedStatus()
        {
            MiscHelper.InvokeIfRequired(this, delegate
            {
                bool hollyAllowed = GuiEnvironment.HollyAIAllowed();
                bool moneyMachineAllowed = MoneyMachineAllowed();
                hollyToolStripMenuItem.Enabled = hollyAllowed;
                moneyMachineToolStripMenuItem.Enabled = moneyMachineAllowed;
                // The link label appears only when neither feature is authorised.
                linkLabel.Visible = !hollyAllowed && !moneyMachineAllowed;
            });
        }

        /// <summary>
        /// The Money Machine needs the "bplusholly" or the "ai" authorization (as RobotInit checks).
        /// </summary>
        public static bool MoneyMachineAllowed()
        {
            bool allowed;
            // A missing key counts as not authorised; either key set to true is enough.
            return (GuiEnvironment.Authorizations.TryGetValue("bplusholly", out allowed) && allowed) ||
                (GuiEnvironment.Authorizations.TryGetValue("ai", out allowed) && allowed);
        }

        /// <summary>
        /// True once every connected broker has sent the end of its executions.
        /// </summary>
        public bool ExecutionsReceived { get; private set; }

        private void UpdateReceivedExecutionsEnd(bool received)
        {
            ExecutionsReceived = received;
            // After the flag changes, the global callback is raised when one is set, so the chart
            // trading checks can run again.
            if (GuiEnvironment.ChartTradeRequirementsUpdated != null)
                GuiEnvironment.ChartTradeRequirementsUpdated();
        }

        /// <summary>
        /// Snapshots of the Robot's orders, executions and positions for readers on other
        /// threads (the Money Machine sessions), taken whenever a broker changed them.
        /// </summary>
        public static IList<TradeOrder> SharedOrders { get; private set; } = new List<TradeOrder>();
        public static IList<TradeExecution> SharedExecutions { get; private set; } = new List<TradeExecution>();
        public static IList<Position> SharedPositions { get; private set; } = new List<Position>();

        private void UpdateSharedOrders()
        {
            // A fresh read-only copy replaces the reference each time, so a reader that holds an
            // earlier snapshot keeps seeing its old contents.
            SharedOrders = _orders.ToList().AsReadOnly();
        }

        private void UpdateSharedExecutions()
        {
            SharedExecutions = _executions.ToList().AsReadOnly();
        }

        private void UpdateSharedPositions()
        {
            SharedPositions = _positions.ToList().AsReadOnly();
        }

        /// <summary>
        /// Adds what a broker reported before its connection was shown.
        /// </summary>
        private void AttachItemsQueuedForGui(IBroker broker)
        {
            List<object> items;
            if (!_itemsQueuedForGui.TryGetValue(broker, out items))
                return;
            // The entry is removed before the replay. Each item goes to the handler for its type,
            // and items of any other type are dropped.
            _itemsQueuedForGui.Remove(broker);
            foreach (object item in items)
            {
                if (item is Account) _broker_onAccountReceived(broker, (Account)item);
                else if (item is Position) _broker_onPositionUpdated(broker, (Position)item);
                else if (item is TradeOrder) _broker_onOrderCreated(broker, (TradeOrder)item);
            }
        }

        /// <summary>
        /// Tells every open tool that the brokers are gone.
        /// </summary>
        private void CallAllToolConnectionClosed()
        {
            // Waiting signals and the strategies' in-flight order lists are cleared so nothing
            // queued during the connection is sent later.
            _signalsWaitingForQuote.Clear();
            foreach (TradingStrategy strategy in _strategies.ToList())
            {
                strategy.OrdersBeingSent.Clear();
            }
            MiscHelper.InvokeIfRequired(this, delegate { statusLabel.Text = "All brokers disconnected."; });
        }

        /// <summary>
        /// The strategies' daily counts start again each trading day.
        /// </summary>
        private void StartDailyResetTimer()
        {
            // A second call does nothing once the timer exists.
            if (_dailyResetTimer != null)
                return;
            // The timer ticks every minute but resets only when the date changes. For example, the
            // first tick after midnight clears the counters, and later ticks that day return
            // early.
            _dailyResetTimer = new System.Windows.Forms.Timer { Interval = 60 * 1000 };
            _dailyResetTimer.Tick += delegate
            {
                DateTime today = ServerFormats.Now.Date;
                if (today == _lastDailyReset)
                    return;
                _lastDailyReset = today;
                foreach (TradingStrategy strategy in _strategies.ToList())
                {
                    strategy.TradesSoFarToday = 0;
                    strategy.SentOrders.Clear();
                }
                _sharesTraded.Clear();
            };
            // Today is marked as already reset, so starting the timer does not wipe counts
            // gathered earlier today.
            _lastDailyReset = ServerFormats.Now.Date;
            _dailyResetTimer.Start();
        }

        private void Robot_LayoutRestoreComplete(bool replacedWindows)
        {
            SetAuthorizedStatus();
        }

        /// <summary>
        /// Before the window closes: each broker's orders and positions are frozen for the next
        /// session, then the brokers are told and disconnected.
        /// </summary>
        private void PreCloseCleanup()
        {
            foreach (IBroker broker in _brokerInterfaces.Values.ToList())
            {
                try
                {
                    // Orders and positions are frozen for each account before the broker is told
                    // it is closing and disconnected.
                    foreach (Account account in _accounts.ToList().Where(x => x.Broker == broker))
                        FreezeRobotMetadata(broker, account);
                    broker.RobotClosing();
                    if (broker.IsConnected())
                        broker.Disconnect();
                }
                catch (Exception e)
                {
                    // One broker's error is logged, and the loop still closes the remaining
                    // brokers.
                    AddMessage("Error closing " + broker.Name() + ": " + e.Message, "fileonly");
                }
            }
            if (_dailyResetTimer != null)
                _dailyResetTimer.Stop();
            if (Instance == this)
                Instance = null;
        }

        #endregion

        #region Docked widgets

        /// <summary>
        /// A widget menu item opens its widget as a tab; with Shift held, in a window of its own.
        /// </summary>
        private void widgetsToolStripMenuItem_DropDownItemClicked(object sender, ToolStripItemClickedEventArgs e)
        {
            if (!(e.ClickedItem.Tag is BrokerManagerWidget))
                return;
            // Holding Shift opens the widget as a window; otherwise it opens as a tab.
            BrokerManagerWidgetStartType startType = (ModifierKeys & Keys.Shift) == Keys.Shift ? BrokerManagerWidgetStartType.Window : BrokerManagerWidgetStartType.Tab;
            StartWidget((BrokerManagerWidget)e.ClickedItem.Tag, startType);
        }

        /// <summary>
        /// Docks a widget as a document of the Robot's dock panel. A saved layout may already
        /// hold a document with the id; then the control replaces its contents.
        /// </summary>
        private void AddChildControl(Control childControl, string controlText, string id)
        {
            WindowDocumentDock document = null;
            // Scans every document; if several share the id, the last match is the one used.
            foreach (IDockContent content in _tabControl.Contents)
            {
                WindowDocumentDock existing = content as WindowDocumentDock;
                if (existing != null && existing.ID == id)
                    document = existing;
            }
            childControl.Dock = DockStyle.Fill;
            if (document == null)
            {
                document = new WindowDocumentDock(null, id);
                document.Text = controlText;
                document.Controls.Add(childControl);
                document.ChildControl = childControl;
                // A new document is shown in the dock panel as a tabbed document.
                document.Show(_tabControl, DockState.Document);
            }
            else
            {
                // A document restored from the layout keeps its place; only its contents and title
                // are replaced.
                document.Controls.Clear();
                document.Controls.Add(childControl);
                document.ChildControl = childControl;
                document.Text = controlText;
            }
        }

        private void CloseAllDocuments()
        {
            // Iterates over a copy because closing a document changes the dock panel's Contents.
            foreach (IDockContent content in _tabControl.Contents.ToList())
            {
                content.DockHandler.DockPanel = null;
                content.DockHandler.Close();
            }
        }

        /// <summary>
        /// Hands a widget the Robot's lists for its kind.
        /// </summary>
        private void AttachListToControl(Control control, BrokerManagerWidget widgetType)
        {
            MessagesGrid messagesGrid = control as MessagesGrid;
            // Message grids opened for the other message list get the separate message list; all
            // other message grids get the main list.
            if (messagesGrid != null)
                messagesGrid.Messages = widgetType == BrokerManagerWidget.MoneyMachineMessages ? _moneyMachineMessages : _messages;
        }

        /// <summary>
        /// The Money Machine treemap of an account (by its privacy name), docked or in a window
        /// of its own; null when none is open.
        /// </summary>
        public ChromiumTreemapControl GetMoneyMachineTreemapControl(string accountName)
        {
            foreach (ChromiumTreemapControl treemap in GetDockedWidgets().OfType<ChromiumTreemapControl>())
            {
                if (treemap.AccountName == accountName)
                    return treemap;
            }
            // Open forms are copied to a list first and disposed ones are skipped, along with
            // disposed treemaps.
            foreach (FormWithSingleControl form in Application.OpenForms.OfType<FormWithSingleControl>().Where(x => !x.IsDisposed).ToList())
            {
                ChromiumTreemapControl treemap = form.TheControl as ChromiumTreemapControl;
                if (treemap != null && !treemap.IsDisposed && treemap.AccountName == accountName)
                    return treemap;
            }
            return null;
        }

        /// <summary>
        /// The widgets docked in the Robot.
        /// </summary>
        private List<Control> GetDockedWidgets()
        {
            List<Control> widgets = new List<Control>();
            foreach (IDockContent content in _tabControl.Contents)
            {
                WindowDocumentDock document = content as WindowDocumentDock;
                Control child = document == null ? null : document.ChildControl;
                // A control wrapped in a tab page is unwrapped, so callers see the widget itself.
                TITabPageWithSingleControl page = child as TITabPageWithSingleControl;
                if (page != null)
                    child = page.TheControl;
                if (child != null && !child.IsDisposed)
                    widgets.Add(child);
            }
            return widgets;
        }

        public List<DataGridView> DataGrids
        {
            get
            {
                List<DataGridView> grids = new List<DataGridView>();
                // Collects the grids of every docked widget that has grids.
                foreach (IHaveGrids haveGrids in GetDockedWidgets().OfType<IHaveGrids>())
                    grids.AddRange(haveGrids.DataGrids);
                return grids;
            }
        }

        public void RefreshNow()
        {
            // Passes RefreshNow on to each docked widget that supports it.
            foreach (ICanRefreshNow refreshable in GetDockedWidgets().OfType<ICanRefreshNow>())
                refreshable.RefreshNow();
        }

        #endregion

        #region ISaveLayout, fonts, culture, link channel

        public bool Pinned
        {
            get { return _pinned; }
            set { _pinned = value; }
        }

        /// <summary>
        /// Saves the window and which brokers are connected; the widgets save their own layouts.
        /// </summary>
        public void SaveLayout(XmlNode parent)
        {
            // The widgets are not saved here. Only the connected brokers, the link channel and the
            // pin state are added to the base window description.
            XmlNode description = LayoutManager.SaveBase(parent, this, FORM_TYPE);
            description.SetProperty("CONNECTED_BROKERS", GetConnectedBrokers());
            description.SetProperty("LINK_CHANNEL", _linkChannel);
            description.SetProperty("PINNED", Pinned);
        }

        public static void RegisterLayout()
        {
            LayoutManager.Instance().AddRestoreRule(FORM_TYPE, delegate (XmlNode description, bool ignorePosition, bool cascadePosition, bool dockPanelMode, string mainDockPanelName, string mainDockPanelTitle, string dockPanelID)
            {
                // Without a matching connection master the saved window is not restored.
                IConnectionMaster connectionMaster = GuiEnvironment.FindConnectionMaster(description.Property("CONNECTION", ""));
                if (connectionMaster == null)
                    return;
                // An existing live Robot is reused, so restoring a layout does not open a second
                // one.
                Robot robot = Instance != null && !Instance.IsDisposed ? Instance : new Robot(connectionMaster);
                LayoutManager.RestoreBase(description, robot, ignorePosition, cascadePosition);
                robot._linkChannel = description.Property("LINK_CHANNEL", robot._linkChannel);
                robot.Pinned = description.Property("PINNED", false);
                string brokers = description.Property("CONNECTED_BROKERS", "");
                // A non-empty broker list from the layout replaces the settings value before Show,
                // so the Shown handler connects those brokers.
                if (brokers != "")
                    robot._robotSettings.ConnectedBrokers = brokers;
                robot.Show();
            });
        }

        public void CultureChanged()
        {
            UpdateWindowTitle();
        }

        public void selectTheFont()
        {
            Font = GuiEnvironment.FontSettings;
        }

        public void GlobalSettingsLoaded()
        {
            SetAuthorizedStatus();
        }

        public string LinkChannel
        {
            get { return _linkChannel; }
            set { _linkChannel = value; }
        }

        public bool LinkEnabled { get; set; } = true;

        public void SetLinkChannel(string linkChannel)
        {
            _linkChannel = linkChannel;
        }

        public string GetLinkChannel()
        {
            return _linkChannel;
        }

        #endregion

        #region IMainProgram (what the broker plug-ins get)

        public ToolStripMenuItem AddToToolsMenu(string text, Action action)
        {
            ToolStripMenuItem item = new ToolStripMenuItem(text);
            // The action runs on each click of the new item; the item is returned so the plug-in
            // can change it later.
            item.Click += delegate { action(); };
            toolsToolStripMenuItem.DropDownItems.Add(item);
            return item;
        }

        public ToolStripItem AddToRealToolsMenu(string text, Action action)
        {
            return AddToToolsMenu(text, action);
        }

        public void AddPanelToToolBar(Action showBrokerage, Action connectSimulated)
        {
        }

        public void AddMonitorControl(Control control)
        {
            // The plug-in's control is hosted in the status strip.
            statusStrip.Items.Add(new ToolStripControlHost(control));
        }

        public string AppNameInternal
        {
            get { return GuiEnvironment.AppNameInternal; }
        }

        public string MainDockPanelName
        {
            // A fixed name that plug-ins use to refer to this window's dock panel.
            get { return "RobotDockPanel"; }
        }

        public string MainDockPanelTitle
        {
            get { return Text; }
        }

        #endregion
    }
}
