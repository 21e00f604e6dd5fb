using System;
using System.Collections.Generic;

namespace DalneVia.BrokerModels
{
    /// <summary>
    /// One account of the portfolio_response (with its orders and positions) and of an
    /// account_response (values only).
    /// </summary>
    public class BrokerAccount
    {
        public string Identifier { get; set; }
        public decimal BuyingPower { get; set; }
        public decimal AvailableFunds { get; set; }
        public decimal UnrealizedProfitLoss { get; set; }
        public decimal RealizedProfitLoss { get; set; }
        public decimal Value { get; set; }
        public List<BrokerOrder> BrokerOrders { get; set; }
        public List<BrokerPosition> BrokerPositions { get; set; }
    }

    /// <summary>
    /// An order as the server reports it. Status is the broker's three-letter code (ACK, OPN,
    /// FLL, CAN, REJ ...). Times are UTC. LocalOrderId is always sent; orders this program placed
    /// carry a "TSL-" one.
    /// </summary>
    public class BrokerOrder
    {
        public string AccountId { get; set; }
        public string OrderNumber { get; set; }
        public string OrderId { get; set; }
        public string LocalOrderId { get; set; }
        public string ParentOrderId { get; set; }
        public string Symbol { get; set; }
        public string Status { get; set; }
        public string OrderType { get; set; }
        public string TradeAction { get; set; }
        public string PositionAction { get; set; }
        public string TimeInForce { get; set; }
        public decimal QuantityOrdered { get; set; }
        public decimal QuantityExecuted { get; set; }
        public decimal? LimitPrice { get; set; }
        public decimal? StopPrice { get; set; }
        public decimal? OffsetValue { get; set; }
        public decimal? AverageExecutionPrice { get; set; }
        public decimal? CommissionFee { get; set; }
        public decimal? RealizedProfitLoss { get; set; }
        public DateTime CreatedAt { get; set; }
        public DateTime UpdatedAt { get; set; }
        public DateTime? ExecutedAt { get; set; }
        public DateTime? GoodAfterTime { get; set; }
        public DateTime? GoodTillTime { get; set; }
        public DateTime? CanceledAt { get; set; }
        public string ErrorMessage { get; set; }
        public string StrategyName { get; set; }
        public string OcaGroupName { get; set; }
        public string EntryMethod { get; set; }
    }

    /// <summary>
    /// A position as the server reports it; Shares is negative for a short. EntryAt is UTC.
    /// </summary>
    public class BrokerPosition
    {
        public string AccountId { get; set; }
        public string Symbol { get; set; }
        public decimal Shares { get; set; }
        public DateTime EntryAt { get; set; }
        public decimal? AverageOpenPrice { get; set; }
        public decimal? RealizedProfitLoss { get; set; }
        public decimal? SharesBought { get; set; }
        public decimal? SharesSold { get; set; }
    }
}
