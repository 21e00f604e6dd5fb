using System;

using CyleNia.MiscSupport;

namespace BrokerInterfaceMibeVio.Api.Models
{
    /// <summary>
    /// The plug-in's own view of one order, broker-side or held locally. It is what the manager
    /// and the api exchange, and local orders are saved as a JSON list of it in the settings.
    /// </summary>
    public class OrderWrapper
    {
        /// <summary>"New" or "Modify" for PlaceOrders.</summary>
        public string Method { get; set; }
        public bool? Replacing { get; set; }
        public string ReplacingOrderId { get; set; }

        public string AccountId { get; set; }
        public string AccountKey { get; set; }
        public string OrderId { get; set; }
        /// <summary>The "L" id a local order had before the broker gave it its own id.</summary>
        public string LocalOrderId { get; set; }
        public string OrderNumber { get; set; }
        public string ParentOrderId { get; set; }
        public string OcaGroup { get; set; }
        public string OrderReference { get; set; }

        public string OrderType { get; set; }
        public string Symbol { get; set; }
        public string OrderAction { get; set; }
        public decimal? OrderedQuantity { get; set; }
        public decimal? FilledQuantity { get; set; }
        public decimal? AverageExecutionPrice { get; set; }
        public decimal? EstimatedCommission { get; set; }
        public string Status { get; set; }
        public string ErrorReason { get; set; }
        public string PriceType { get; set; }
        public decimal? StopPrice { get; set; }
        public decimal? LimitPrice { get; set; }
        public decimal? TrailPrice { get; set; }
        public string OffsetType { get; set; }
        public decimal? OffsetValue { get; set; }
        public string OrderTerm { get; set; }
        public bool OutsideRth { get; set; }

        public DateTime PlacedTime { get; set; }
        public DateTime UpdatedTime { get; set; }
        public DateTime? ExecutedTime { get; set; }
        public DateTime? GoodAtDateTime { get; set; }
        public DateTime? GoodUntilDateTime { get; set; }

        public LocalOrderType? LocalOrderTriggerType { get; set; }

        /// <summary>
        /// Local orders carry the "L" ids of MibeVioApi.NextOrderId; the broker never saw them.
        /// </summary>
        public bool IsLocalOrder()
        {
            return !string.IsNullOrEmpty(OrderId) && OrderId.StartsWith("L");
        }

        /// <summary>
        /// An order that opens or adds to a position (BUY, SELL_SHORT), as opposed to an exit.
        /// </summary>
        public bool IsEntryOrder()
        {
            switch (OrderAction)
            {
                case "BUY":
                case "BUY_OPEN":
                case "SELL_SHORT":
                case "SELL_OPEN":
                    return true;
                default:
                    return false;
            }
        }

        /// <summary>
        /// A market exit waiting for its time (the time stop of a strategy).
        /// </summary>
        public bool IsTimeStop()
        {
            return PriceType == "MARKET" && GoodAtDateTime.HasValue;
        }
    }
}
