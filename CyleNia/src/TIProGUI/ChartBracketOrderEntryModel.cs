using System;
using System.Linq;

namespace CyleNia.TIProGUI
{
    /// <summary>
    /// Values for a bracket order: the entry order plus target and stop-loss legs.
    /// </summary>
    public class ChartBracketOrderEntryModel
    {
        public string Symbol { get; set; }
        public bool IsBuy { get; set; }
        public string Tif { get; set; }
        public string OrderType { get; set; }
        public string AccountName { get; set; }
        public string OcaGroup { get; set; }
        public string QuoteType { get; set; }
        public double QuoteQuantity { get; set; }

        /// <summary>
        /// The nullable fields can be left null when the consumer has nothing to supply.
        /// </summary>
        public double? Price { get; set; }
        public TradeOrderSource? Source { get; set; }
        public bool? AutoSend { get; set; }

        // The goal of this is to allow the consumer to have a late added action invoked when an order is canceled from the order entry window, so that
        // they can do custom actions after that. Should not be used to prevent the order entry window from allowing the action, as that should not be
        // done.
        public Action OnCanceledExecuteTradeImmediately { get; set; }

        public double TargetOrderPrice { get; set; }
        /// <summary>
        /// Target and stop legs default to the "Price" filter.
        /// </summary>
        public string TargetOrderFilter { get; set; } = "Price";
        public TradeStopLossType TargetOrderTradeStopLossType { get; set; }
        public double StopLossStopPrice { get; set; }
        public string StopLossFilter { get; set; } = "Price";
        public TradeStopLossType StopLossTradeStopLossType { get; set; }
    }
}
