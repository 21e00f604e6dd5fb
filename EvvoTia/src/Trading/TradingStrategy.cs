using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Xml;
using CyleNia.XML;
using CyleNia.MiscSupport;
using CyleNia.TIProGUI;

namespace EvvoTia
{
    /// <summary>
    /// Receives an alert row that a strategy was asked to trade.
    /// </summary>
    public delegate void StrategyAlertHandler(RowData rowData, TradingStrategy strategy);

    /// <summary>
    /// How the Robot trades an alert: the side, the account, how the entry is made and sized, and
    /// which exits go with it. The broker managers read these settings through the
    /// BrokerManager helpers (GetShares, GetStopPrice, …); a column of the alert row overrides
    /// the setting it stands for.
    /// </summary>
    public class TradingStrategy
    {
        /// <summary>
        /// "1" and "-1" are the manual long and short strategies, which the order entry and the
        /// quick buttons fill in before each order.
        /// </summary>
        public string Id { get; set; } = Guid.NewGuid().ToString();
        public string Name { get; set; } = "";
        public bool Long { get; set; } = true;

        public IBroker Broker { get; set; }
        public Account Account { get; set; }
        /// <summary>The account by name, for a strategy restored before its broker connected.</summary>
        public string AccountName { get; set; } = "";

        /// <summary>Offered on the chart's buy (or short) menu.</summary>
        public bool ChartLongStrategy { get; set; }
        public bool ChartShortStrategy { get; set; }

        // The entry.
        public TradeEntryType TradeEntryType { get; set; } = TradeEntryType.Market;
        public string TimeInForce { get; set; } = "DAY";
        /// <summary>How long a limit entry may wait; 0 for no limit.</summary>
        public int LimitGoodForSeconds { get; set; }
        public bool OutsideRth { get; set; }
        public bool CfdEnabled { get; set; }
        /// <summary>When false, an alert for a symbol the account already holds is not traded.</summary>
        public bool AllowDuplicateOrders { get; set; }

        // The size.
        public PositionSizingType PositionSizeType { get; set; } = PositionSizingType.Shares;
        public decimal PositionSizeValue { get; set; } = 100;

        // The exits. A Filter (or OffsetPrice) exit is measured from the alert's "c_" + filter
        // column; see BrokerManager.
        public TradeStopLossType StopLossType { get; set; } = TradeStopLossType.None;
        public decimal StopLossOffset { get; set; }
        public string StopLossFilter { get; set; } = "";
        public TradeStopLossType TargetType { get; set; } = TradeStopLossType.None;
        public decimal TargetOffset { get; set; }
        public string TargetFilter { get; set; } = "";
        public TradeStopLossType TrailingStopType { get; set; } = TradeStopLossType.None;
        public decimal TrailingStopOffset { get; set; }
        public string TrailingStopFilter { get; set; } = "";

        // The last signal, kept for the manual strategies.
        public string LastSymbol { get; set; }
        public decimal LastSignalPrice { get; set; }
        public DateTime LastSignalTime { get; set; }

        // What the strategy has done today. The broker managers count a sent order in
        // TradesSoFarToday and SentOrders and clear its mark in OrdersBeingSent.
        public int TradesSoFarToday { get; set; }
        public Dictionary<Instrument, int> SentOrders { get; } = new Dictionary<Instrument, int>(InstrumentComparer.Instance);
        public HashSet<Instrument> OrdersBeingSent { get; } = new HashSet<Instrument>(InstrumentComparer.Instance);
        public List<TradeOrder> EntryOrders { get; } = new List<TradeOrder>();
        public List<TradeOrder> AllOrders { get; } = new List<TradeOrder>();
        public List<TradeExecution> Executions { get; } = new List<TradeExecution>();

        /// <summary>
        /// Raised by ProcessAlert; the Robot trades the row.
        /// </summary>
        public event StrategyAlertHandler AlertReceived;

        /// <summary>
        /// Hands an alert row to whoever trades for this strategy (the Robot).
        /// </summary>
        public void ProcessAlert(RowData rowData)
        {
            AlertReceived?.Invoke(rowData, this);
        }

        public void AddExecution(TradeExecution execution)
        {
            if (!Executions.Contains(execution))
                Executions.Add(execution);
        }

        /// <summary>
        /// The filters whose values the exits need from the alert row: the "c_" + filter
        /// columns. OffsetPrice and Filter exits measure from such a column.
        /// </summary>
        public List<string> RequiredFilters()
        {
            List<string> filters = new List<string>();
            AddRequiredFilter(filters, StopLossType, StopLossFilter);
            AddRequiredFilter(filters, TargetType, TargetFilter);
            AddRequiredFilter(filters, TrailingStopType, TrailingStopFilter);
            return filters;
        }

        private static void AddRequiredFilter(List<string> filters, TradeStopLossType type, string filter)
        {
            if ((type == TradeStopLossType.Filter || type == TradeStopLossType.OffsetPrice) && !string.IsNullOrEmpty(filter) && !filters.Contains(filter))
                filters.Add(filter);
        }

        /// <summary>
        /// The required filters the row has no value for.
        /// </summary>
        public List<string> FilterValuesNeeded(RowData rowData)
        {
            return RequiredFilters().Where(filter => double.IsNaN(rowData.GetAsDouble("c_" + filter, double.NaN))).ToList();
        }

        public bool RequiredFiltersAvailable(RowData rowData)
        {
            return FilterValuesNeeded(rowData).Count == 0;
        }

        /// <summary>
        /// One line for a menu: the size the row would be traded with and the exits, for example
        /// "100 shares, stop 12.30, target 13.10".
        /// </summary>
        public string GetSummary(RowData rowData, Instrument instrument)
        {
            double minMove = instrument?.MinMove ?? 0.01;
            List<string> parts = new List<string>();
            decimal shares = BrokerManager.GetShares(rowData, this, minMove);
            parts.Add(shares.ToString("0.##", CultureInfo.InvariantCulture) + " shares");
            decimal? stop = BrokerManager.GetStopPrice(rowData, this, minMove);
            if (stop.HasValue)
                parts.Add("stop " + stop.Value.ToString("0.00##", CultureInfo.InvariantCulture));
            decimal? target = BrokerManager.GetTargetPrice(rowData, this, minMove);
            if (target.HasValue)
                parts.Add("target " + target.Value.ToString("0.00##", CultureInfo.InvariantCulture));
            return string.Join(", ", parts);
        }

        /// <summary>
        /// Writes the strategy's settings (not what it did today).
        /// </summary>
        public void Save(XmlNode description)
        {
            description.SetProperty("ID", Id);
            description.SetProperty("NAME", Name);
            description.SetProperty("LONG", Long);
            description.SetProperty("ACCOUNT_NAME", Account != null ? Account.Name : AccountName);
            description.SetProperty("CHART_LONG", ChartLongStrategy);
            description.SetProperty("CHART_SHORT", ChartShortStrategy);
            description.SetProperty("ENTRY_TYPE", TradeEntryType.ToString());
            description.SetProperty("TIME_IN_FORCE", TimeInForce);
            description.SetProperty("LIMIT_GOOD_FOR_SECONDS", LimitGoodForSeconds);
            description.SetProperty("OUTSIDE_RTH", OutsideRth);
            description.SetProperty("CFD", CfdEnabled);
            description.SetProperty("ALLOW_DUPLICATE_ORDERS", AllowDuplicateOrders);
            description.SetProperty("POSITION_SIZE_TYPE", PositionSizeType.ToString());
            description.SetProperty("POSITION_SIZE_VALUE", PositionSizeValue);
            description.SetProperty("STOP_LOSS_TYPE", StopLossType.ToString());
            description.SetProperty("STOP_LOSS_OFFSET", StopLossOffset);
            description.SetProperty("STOP_LOSS_FILTER", StopLossFilter);
            description.SetProperty("TARGET_TYPE", TargetType.ToString());
            description.SetProperty("TARGET_OFFSET", TargetOffset);
            description.SetProperty("TARGET_FILTER", TargetFilter);
            description.SetProperty("TRAILING_STOP_TYPE", TrailingStopType.ToString());
            description.SetProperty("TRAILING_STOP_OFFSET", TrailingStopOffset);
            description.SetProperty("TRAILING_STOP_FILTER", TrailingStopFilter);
        }

        public void Restore(XmlNode description)
        {
            Id = description.Property("ID", Id);
            Name = description.Property("NAME", Name);
            Long = description.Property("LONG", Long);
            AccountName = description.Property("ACCOUNT_NAME", AccountName);
            ChartLongStrategy = description.Property("CHART_LONG", ChartLongStrategy);
            ChartShortStrategy = description.Property("CHART_SHORT", ChartShortStrategy);
            TradeEntryType = description.PropertyEnum("ENTRY_TYPE", TradeEntryType);
            TimeInForce = description.Property("TIME_IN_FORCE", TimeInForce);
            LimitGoodForSeconds = description.Property("LIMIT_GOOD_FOR_SECONDS", LimitGoodForSeconds);
            OutsideRth = description.Property("OUTSIDE_RTH", OutsideRth);
            CfdEnabled = description.Property("CFD", CfdEnabled);
            AllowDuplicateOrders = description.Property("ALLOW_DUPLICATE_ORDERS", AllowDuplicateOrders);
            PositionSizeType = description.PropertyEnum("POSITION_SIZE_TYPE", PositionSizeType);
            PositionSizeValue = description.Property("POSITION_SIZE_VALUE", PositionSizeValue);
            StopLossType = description.PropertyEnum("STOP_LOSS_TYPE", StopLossType);
            StopLossOffset = description.Property("STOP_LOSS_OFFSET", StopLossOffset);
            StopLossFilter = description.Property("STOP_LOSS_FILTER", StopLossFilter);
            TargetType = description.PropertyEnum("TARGET_TYPE", TargetType);
            TargetOffset = description.Property("TARGET_OFFSET", TargetOffset);
            TargetFilter = description.Property("TARGET_FILTER", TargetFilter);
            TrailingStopType = description.PropertyEnum("TRAILING_STOP_TYPE", TrailingStopType);
            TrailingStopOffset = description.Property("TRAILING_STOP_OFFSET", TrailingStopOffset);
            TrailingStopFilter = description.Property("TRAILING_STOP_FILTER", TrailingStopFilter);
        }

        public override string ToString()
        {
            return Name;
        }
    }

    /// <summary>
    /// Instruments are the same when their symbol and security type are, whichever object holds
    /// them; the Robot makes a new Instrument for each alert.
    /// </summary>
    public class InstrumentComparer : IEqualityComparer<Instrument>
    {
        public static readonly InstrumentComparer Instance = new InstrumentComparer();

        public bool Equals(Instrument x, Instrument y)
        {
            if (ReferenceEquals(x, y)) return true;
            if (x == null || y == null) return false;
            return x.Symbol == y.Symbol && x.SecType == y.SecType;
        }

        public int GetHashCode(Instrument obj)
        {
            return ((obj.Symbol ?? "") + "|" + (obj.SecType ?? "")).GetHashCode();
        }
    }
}
