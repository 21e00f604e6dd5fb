using System;
using System.Xml;
using CyleNia.MiscSupport;
using CyleNia.TIProGUI;
using CyleNia.XML;

namespace EvvoTia
{
    /// <summary>
    /// One order as the Robot and the broker managers keep it. A manager creates it from what it
    /// sends or from what its broker reports, and updates it in place as reports come in.
    /// </summary>
    public class TradeOrder
    {
        public IBroker Broker { get; set; }
        public Account Account { get; set; }
        public Instrument Instrument { get; set; }
        public string Symbol { get; set; }

        /// <summary>The broker's id of the order.</summary>
        public string OrderId { get; set; }
        /// <summary>The broker's order number, used by managers whose broker reports both.</summary>
        public string BrokerOrderId { get; set; }
        /// <summary>The manager's own id, given before the broker assigned one.</summary>
        public string LocalOrderId { get; set; }
        public string ParentId { get; set; }
        public string OrderReference { get; set; }

        public bool Buy { get; set; }
        public TradeType TradeType { get; set; }
        public decimal Shares { get; set; }
        public decimal? LimitPrice { get; set; }
        public decimal? StopPrice { get; set; }
        public decimal? TrailingStopDistance { get; set; }
        public string TimeInForce { get; set; }
        public DateTime? GoodAfterTime { get; set; }
        public DateTime? GoodUntilTime { get; set; }
        public OcaGroup OcaGroup { get; set; }
        /// <summary>True for the order that opens a position, false for its exits, null when the broker does not say.</summary>
        public bool? IsEntryOrder { get; set; }

        public TradeOrderStatus Status { get; set; }
        public TradeOrderSource Source { get; set; }
        public string EntryMethod { get; set; }
        public string ErrorReason { get; set; }
        public decimal FilledShares { get; set; }
        public decimal FilledPrice { get; set; }
        public DateTime Created { get; set; }
        public DateTime Updated { get; set; }
        public DateTime? CancelTime { get; set; }

        public TradingStrategy TradingStrategy { get; set; }
        /// <summary>The strategy id read back by Restore, until the strategy itself is found.</summary>
        public string StrategyId { get; set; }
        public Position Position { get; set; }
        /// <summary>The alert row that made the order, if any.</summary>
        public RowData RowData { get; set; }

        /// <summary>
        /// True while the order can still fill or be cancelled.
        /// </summary>
        public bool IsOpen
        {
            get
            {
                return Status != TradeOrderStatus.Filled && Status != TradeOrderStatus.Cancelled &&
                    Status != TradeOrderStatus.Rejected && Status != TradeOrderStatus.Expired && Status != TradeOrderStatus.Error;
            }
        }

        /// <summary>
        /// Writes the order's identity and the strategy that owns it, so that a restored Robot
        /// can give the order back to its strategy.
        /// </summary>
        public void Save(XmlNode description)
        {
            description.SetProperty("ORDER_ID", OrderId);
            description.SetProperty("LOCAL_ORDER_ID", LocalOrderId);
            description.SetProperty("SYMBOL", Symbol);
            description.SetProperty("ACCOUNT", Account?.Name);
            description.SetProperty("BROKER", Broker?.InternalCode());
            if (null != TradingStrategy)
                description.SetProperty("STRATEGY_ID", TradingStrategy.Id);
        }

        public void Restore(XmlNode description)
        {
            OrderId = description.Property("ORDER_ID", OrderId);
            LocalOrderId = description.Property("LOCAL_ORDER_ID", LocalOrderId);
            Symbol = description.Property("SYMBOL", Symbol);
            StrategyId = description.Property("STRATEGY_ID", StrategyId);
        }
    }
}
