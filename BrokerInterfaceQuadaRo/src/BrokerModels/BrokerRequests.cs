using System;
using System.Collections.Generic;

namespace DalneVia.BrokerModels
{
    /// <summary>
    /// The "data" of the quadaro_command connect request: who connects, to which environment
    /// ("Paper" or "Live"), through which connection type.
    /// </summary>
    public class BrokerConnectRequest
    {
        public string connectionType { get; set; }
        public string environment { get; set; }
        public int applicationId { get; set; }
        public string applicationVersion { get; set; }
        public string userName { get; set; }
        public int userSessionId { get; set; }
    }

    /// <summary>
    /// The Data of an authenticate_with_broker message: the broker page where the user allows
    /// access to the account.
    /// </summary>
    public class BrokerConnectResult
    {
        public string AuthorizationUrl { get; set; }
    }

    /// <summary>
    /// The "data" of new_order and modify_order: one or more orders with the user, the macro the
    /// server applies (DEFAULT, FLATTEN_POSITION, ...) and the strategy and OCA group they belong to.
    /// </summary>
    public class BrokerOrderRequestWrapper
    {
        public string UserName { get; set; }
        public int UserId { get; set; }
        public string Macro { get; set; }
        public string EntryMethod { get; set; }
        public string StrategyName { get; set; }
        public string OcaGroupName { get; set; }
        public List<BrokerOrderRequest> Orders { get; set; }
    }

    /// <summary>
    /// One order as the broker takes it. OrderType is Market, Limit, StopMarket or StopLimit;
    /// TradeAction is BUY, SELL, SELLSHORT or BUYTOCOVER. OSOs are orders sent once this one is
    /// placed.
    /// </summary>
    public class BrokerOrderRequest
    {
        public string OrderID { get; set; }
        public string AccountID { get; set; }
        public string Symbol { get; set; }
        public decimal Quantity { get; set; }
        public string OrderType { get; set; }
        public string TradeAction { get; set; }
        public string Route { get; set; }
        public TimeInForce TimeInForce { get; set; }
        public decimal? LimitPrice { get; set; }
        public decimal? StopPrice { get; set; }
        public AdvancedOptions AdvancedOptions { get; set; }
        public List<OSOs> OSOs { get; set; }
    }

    /// <summary>
    /// Duration is DAY, GTC, DYP (day plus extended hours) ...; Expiration (UTC) ends it early.
    /// </summary>
    public class TimeInForce
    {
        public string Duration { get; set; }
        public DateTime? Expiration { get; set; }
    }

    public class AdvancedOptions
    {
        public List<TimeActivationRule> TimeActivationRules { get; set; }
        public TrailingStop TrailingStop { get; set; }
    }

    /// <summary>
    /// The order waits until this time (UTC).
    /// </summary>
    public class TimeActivationRule
    {
        public DateTime? TimeUtc { get; set; }
    }

    /// <summary>
    /// A stop that follows the price at this distance.
    /// </summary>
    public class TrailingStop
    {
        public decimal Amount { get; set; }
    }

    /// <summary>
    /// Orders sent when the parent is placed. "NORMAL" sends them as they are; "BRK" makes them a
    /// bracket in which a fill of one cancels the others.
    /// </summary>
    public class OSOs
    {
        public string Type { get; set; }
        public List<BrokerOrderRequest> Orders { get; set; }
    }

    /// <summary>
    /// One broker trade action of a requested trade; see QuadaRoManager.GetTradeActions.
    /// </summary>
    public class BrokerTradeAction
    {
        public string TradeAction { get; set; }
        public decimal Quantity { get; set; }
    }
}
