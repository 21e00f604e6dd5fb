using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using CyleNia.MiscSupport;
using CyleNia.TIProGUI;

namespace EvvoTia
{
    /// <summary>
    /// The core piece of the Brokerage Plus window: the data the brokers report and the
    /// lookups the broker plug-ins and the other pieces use. The window itself (constructor,
    /// broker loader, event handlers, layout) is Robot.Window.cs.
    /// </summary>
    public partial class Robot : Form
    {
        /// <summary>
        /// Which price a PriceTick carries.
        /// </summary>
        public enum PriceType
        {
            Last,
            Ask,
            Bid
        }

        public const string FORM_TYPE = "ROBOT";
        /// <summary>The layout file that restores the Robot when it is opened from the menu.</summary>
        public const string DEFAULT_FILENAME = "BrokeragePlus.xml";
        // Each widget keeps its own layout beside the Robot's, in the data directory (or the
        // machine-wide copy under CommonApplicationData).
        private const string DEFAULT_ORDERS_LAYOUT_FILE = "BrokeragePlusOrders.xml";
        private const string DEFAULT_ACCOUNTS_LAYOUT_FILE = "BrokeragePlusAccounts.xml";
        private const string DEFAULT_EXECUTIONS_LAYOUT_FILE = "BrokeragePlusExecutions.xml";
        private const string DEFAULT_MESSAGES_LAYOUT_FILE = "BrokeragePlusMessages.xml";
        private const string DEFAULT_MONEY_MACHINE_MESSAGES_LAYOUT_FILE = "BrokeragePlusMoneyMachineMessages.xml";
        private const string DEFAULT_SUMMARY_LAYOUT_FILE = "BrokeragePlusSummary.xml";
        private const string DEFAULT_POSITIONS_LAYOUT_FILE = "BrokeragePlusPositions.xml";
        private const string DEFAULT_STRATEGIES_LAYOUT_FILE = "BrokeragePlusStrategies.xml";
        private const string DEFAULT_HOLLY_LAYOUT_FILE = "BrokeragePlusHolly.xml";
        private const string DEFAULT_CALENDAR_LAYOUT_FILE = "BrokeragePlusCalendar.xml";
        private const string DEFAULT_PERFORMANCE_LAYOUT_FILE = "BrokeragePlusPerformance.xml";

        /// <summary>
        /// The open Robot, if any. There is one per program.
        /// </summary>
        public static Robot Instance { get; private set; }

        /// <summary>
        /// Set when the Robot was opened from the main menu, so the first Show places it.
        /// </summary>
        public bool CLICKED_MAIN_FORM_MENU = false;

        // What the brokers report. The widgets bind to these lists, so every window shows the
        // same data.
        private readonly RobotList<Account> _accounts = new RobotList<Account>();
        private readonly RobotList<Position> _positions = new RobotList<Position>();
        private readonly RobotList<TradeOrder> _orders = new RobotList<TradeOrder>();
        private readonly RobotList<TradeExecution> _executions = new RobotList<TradeExecution>();
        private readonly RobotList<TradingStrategy> _strategies = new RobotList<TradingStrategy>();
        private readonly BindingList<RobotMessage> _messages = new BindingList<RobotMessage>();
        private readonly BindingList<RobotMessage> _moneyMachineMessages = new BindingList<RobotMessage>();
        private readonly List<Instrument> _instruments = new List<Instrument>();
        private readonly ConcurrentDictionary<string, List<Position>> _positionsByInstrument = new ConcurrentDictionary<string, List<Position>>();
        private readonly ConcurrentDictionary<string, decimal> _sharesTraded = new ConcurrentDictionary<string, decimal>();
        private readonly List<Position> _pendingActionPositions = new List<Position>();
        private TradingStrategy _manualLongStrategy;
        private TradingStrategy _manualShortStrategy;

        // The brokers, by internal code, and what the Robot knows about each.
        private readonly Dictionary<string, IBroker> _brokerInterfaces = new Dictionary<string, IBroker>();

        /// <summary>
        /// True while at least one broker is connected.
        /// </summary>
        public bool Connected { get; private set; }

        /// <summary>
        /// Set once the yesterday-close backfill has answered.
        /// </summary>
        public bool ReceivedHistoricalData { get; private set; }

        /// <summary>
        /// The strategies the Holly AI widget trades with, once it is open.
        /// </summary>
        public TradingStrategy HollyLongStrategy { get; set; }
        public TradingStrategy HollyShortStrategy { get; set; }

        /// <summary>
        /// Contract-for-difference trading is offered only where a broker supports it; none of the
        /// loaded brokers does.
        /// </summary>
        public bool CfdsEnabled { get { return false; } }

        /// <summary>
        /// The user's strategies: all except the manual long and short strategies.
        /// </summary>
        public List<TradingStrategy> UserStrategies
        {
            get { return _strategies.ToList().Where(x => x != _manualLongStrategy && x != _manualShortStrategy).ToList(); }
        }

        /// <summary>
        /// The user the program is logged in as; the broker plug-ins log under this name.
        /// </summary>
        public string Username
        {
            get { return TIUserSession.UserName; }
        }

        /// <summary>
        /// The accounts the brokers reported.
        /// </summary>
        public List<Account> Accounts
        {
            get { return _accounts.ToList(); }
        }

        /// <summary>
        /// The broker of an account, or null.
        /// </summary>
        public IBroker GetBroker(Account account)
        {
            return account == null ? null : account.Broker;
        }

        /// <summary>
        /// The broker that holds the named account, or null.
        /// </summary>
        public IBroker GetBroker(string accountName)
        {
            Account account = _accounts.ToList().FirstOrDefault(x => x.Name == accountName || x.PrivacyName == accountName);
            return account == null ? null : account.Broker;
        }

        /// <summary>
        /// Puts an account figure where it belongs. The brokers name the same five figures in
        /// their own words: QuadaRo AccountValue/RealizedPNL/UnrealizedPNL/BuyingPower/
        /// AvailableFunds, Alpaca BUYING_POWER/REALIZED_PROFIT/UNREALIZED_PROFIT/EXCESS_LIQUIDITY/
        /// AVAILABLE_FUNDS and MibeVio TotalEquityWithLoanValue/OptionBuyingPower/Leverage/
        /// TotalCashValue/NetLiquidation, in that order.
        /// </summary>
        public static void ApplyAccountUpdate(Account account, AccountUpdateType type, decimal? value)
        {
            if (account == null)
                return;
            switch (type)
            {
                case AccountUpdateType.AccountValue:
                case AccountUpdateType.BUYING_POWER:
                case AccountUpdateType.TotalEquityWithLoanValue:
                    account.AccountValue = value;
                    break;
                case AccountUpdateType.RealizedPNL:
                case AccountUpdateType.REALIZED_PROFIT:
                case AccountUpdateType.OptionBuyingPower:
                    account.RealizedProfit = value;
                    break;
                case AccountUpdateType.UnrealizedPNL:
                case AccountUpdateType.UNREALIZED_PROFIT:
                case AccountUpdateType.Leverage:
                    account.UnrealizedProfit = value;
                    break;
                case AccountUpdateType.BuyingPower:
                case AccountUpdateType.EXCESS_LIQUIDITY:
                case AccountUpdateType.TotalCashValue:
                    account.BuyingPower = value;
                    break;
                case AccountUpdateType.AvailableFunds:
                case AccountUpdateType.AVAILABLE_FUNDS:
                case AccountUpdateType.NetLiquidation:
                    account.AvailableFunds = value;
                    break;
            }
        }

        #region Lookups the brokers use

        public Account GetAccount(string accountId)
        {
            return _accounts.ToList().FirstOrDefault(x => x.Name == accountId);
        }

        public Account GetAccount(IBroker broker, string accountName)
        {
            return _accounts.ToList().FirstOrDefault(x => x.Broker == broker && (x.Name == accountName || x.PrivacyName == accountName));
        }

        public TradingStrategy GetStrategyByName(string name)
        {
            if (string.IsNullOrEmpty(name))
                return null;
            return _strategies.ToList().FirstOrDefault(x => x.Name == name);
        }

        private Position FindPosition(string symbol, IBroker broker, Account account)
        {
            return _positions.ToList().FirstOrDefault(x => x.Symbol == symbol && x.Broker == broker && (account == null || x.Account == account));
        }

        /// <summary>
        /// The Robot's position in the symbol for that broker and account. A flat one is made and
        /// kept when there is none yet, so a broker can always add a fill to it.
        /// </summary>
        public Position GetPosition(string symbol, IBroker broker, Account account, string secType)
        {
            Position position = FindPosition(symbol, broker, account);
            if (position == null)
            {
                position = new Position
                {
                    Broker = broker,
                    Account = account,
                    Instrument = InstrumentFor(symbol, secType),
                    Created = ServerFormats.Now
                };
                if (InvokeRequired && IsHandleCreated)
                    Invoke((MethodInvoker)delegate { AddPosition(position); });
                else
                    AddPosition(position);
            }
            return position;
        }

        private void AddPosition(Position position)
        {
            if (position.Instrument == null || _positions.Contains(position))
                return;
            _positions.Add(position);
            _positionsByInstrument.AddOrUpdate(position.Symbol, new List<Position> { position }, (k, v) => { lock (v) { v.Add(position); } return v; });
        }

        /// <summary>
        /// A position is "pending" from the moment the Robot sends an order for it until the
        /// broker reports back on that symbol; the grids show it as busy meanwhile.
        /// </summary>
        public void AddPositionToPendingActionsList(Position position)
        {
            lock (_pendingActionPositions)
            {
                if (position != null && !_pendingActionPositions.Contains(position))
                    _pendingActionPositions.Add(position);
            }
        }

        public void RemovePositionFromPendingActionsList(Position position)
        {
            lock (_pendingActionPositions)
            {
                _pendingActionPositions.Remove(position);
            }
        }

        public bool IsPositionPending(Position position)
        {
            lock (_pendingActionPositions)
            {
                return _pendingActionPositions.Contains(position);
            }
        }

        #endregion

        /// <summary>
        /// Finds, in the given assembly, the public static GetBrokerExtensions(object) of any type
        /// and returns what it hands back for this Robot. An assembly without one gives nothing.
        /// </summary>
        public static List<object> GetBrokerExtensions(Assembly assembly, object robotProgram)
        {
            List<object> result = new List<object>();
            Type[] types;
            try
            {
                types = assembly.GetExportedTypes();
            }
            catch (Exception)
            {
                return result;
            }
            foreach (Type type in types)
            {
                MethodInfo method = type.GetMethod("GetBrokerExtensions", BindingFlags.Public | BindingFlags.Static, null, new[] { typeof(object) }, null);
                if (method == null)
                    continue;
                IEnumerable<object> extensions = method.Invoke(null, new[] { robotProgram }) as IEnumerable<object>;
                if (extensions != null)
                    result.AddRange(extensions);
            }
            return result;
        }

        /// <summary>
        /// The kept instrument for the symbol, kept now if it is new. Unlike GetInstrument it asks
        /// the server for nothing.
        /// </summary>
        internal Instrument InstrumentFor(string symbol, string secType)
        {
            lock (_instruments)
            {
                Instrument instrument = _instruments.FirstOrDefault(x => x.Symbol == symbol && x.SecType == secType);
                if (instrument == null)
                {
                    instrument = new Instrument(symbol, secType);
                    _instruments.Add(instrument);
                }
                return instrument;
            }
        }
    }
    /// <summary>
    /// The Robot's lists: a BindingListWithRemoving that can also drop a row without telling
    /// the grids, for clearing many rows at once.
    /// </summary>
    public class RobotList<T> : BindingListWithRemoving<T>
    {
        public void RemoveWithoutNotifying(T item)
        {
            bool raise = RaiseListChangedEvents;
            RaiseListChangedEvents = false;
            try
            {
                Remove(item);
            }
            finally
            {
                RaiseListChangedEvents = raise;
            }
        }
    }
}
