using System;
using System.Collections.Generic;

namespace DalneVia.Models
{
    /// <summary>
    /// A brokerage account as the broker-services endpoint reports it, with its open orders and
    /// positions when the portfolio is loaded.
    /// </summary>
    public class BrokerAccount
    {
        public string account_identifier { get; set; }
        public decimal account_value { get; set; }
        public decimal buying_power { get; set; }
        public decimal available_funds { get; set; }
        public decimal realized_profit_loss { get; set; }
        public decimal unrealized_profit_loss { get; set; }
        public List<BrokerOrder> Orders { get; set; }
        public List<BrokerPosition> Positions { get; set; }
    }

    /// <summary>
    /// A position; shares is negative for a short. Times are UTC.
    /// </summary>
    public class BrokerPosition
    {
        public string symbol { get; set; }
        public decimal shares { get; set; }
        public decimal? shares_bought { get; set; }
        public decimal? shares_sold { get; set; }
        public decimal? average_open_price { get; set; }
        public decimal? realized_profit_loss { get; set; }
        public DateTime entry_when { get; set; }
    }

    /// <summary>
    /// One order, both as sent (place, modify, cancel) and as reported back. priceType is
    /// market, limit, stop, stop_limit or trailing_stop; orderStatus is the broker's word (NEW,
    /// ACCEPTED, FILLED, CANCELED ...). Times are UTC. An order the service held locally and then
    /// sent on keeps its localOrderId and comes back with convertFromLocal set.
    /// </summary>
    public class BrokerOrder
    {
        public string tiUser { get; set; }
        public string brokerAccountIdentifier { get; set; }
        public string brokerOrderId { get; set; }
        public string brokerOrderNumber { get; set; }
        public string brokerParentOrderId { get; set; }
        public string localOrderId { get; set; }
        public bool? convertFromLocal { get; set; }
        public string securityType { get; set; }
        public string orderType { get; set; }
        public string priceType { get; set; }
        public string orderAction { get; set; }
        public string term { get; set; }
        public string symbol { get; set; }
        public decimal? orderedQuantity { get; set; }
        public decimal? filledQuantity { get; set; }
        public decimal? executionQuantity { get; set; }
        public string executionId { get; set; }
        public decimal? limitPrice { get; set; }
        public decimal? stopPrice { get; set; }
        public decimal? price { get; set; }
        public decimal? trailPrice { get; set; }
        public decimal? offsetValue { get; set; }
        public decimal? averageExecutionPrice { get; set; }
        public decimal? estimatedCommission { get; set; }
        public DateTime? goodAfterTime { get; set; }
        public DateTime? goodTillTime { get; set; }
        public DateTime createdWhen { get; set; }
        public DateTime updatedWhen { get; set; }
        public DateTime? executedWhen { get; set; }
        public string ocaGroup { get; set; }
        public string strategyName { get; set; }
        public bool? isEntry { get; set; }
        public bool? replacing { get; set; }
        public bool outsideRegularTradingHours { get; set; }
        public string orderStatus { get; set; }
        public string errorMessage { get; set; }
    }

    /// <summary>
    /// Orders sent together, with the macro the service applies to them (DEFAULT,
    /// ENTER_POSITION for an entry with its exits, FLATTEN_POSITION ...).
    /// </summary>
    public class BrokerOrderRequest
    {
        public string Macro { get; set; }
        public List<BrokerOrder> Orders { get; set; }
    }

    /// <summary>
    /// A streamed account update with its positions.
    /// </summary>
    public class AccountMessage
    {
        public BrokerAccount Account { get; set; }
    }

    /// <summary>
    /// A streamed order event. Action is what happened (NEW, OPEN, FILLED, PARTIALLY_FILLED,
    /// CANCELED, ORDER_MODIFIED, REJECTED, ERROR ...); Message explains an ERROR.
    /// </summary>
    public class OrderMessage
    {
        public string Action { get; set; }
        public string Message { get; set; }
        public BrokerOrder Order { get; set; }
    }

    /// <summary>
    /// One entry of the event stream: "account" or "order", with the sequence number the next
    /// poll continues after.
    /// </summary>
    public class BrokerStreamEvent
    {
        public long sequence { get; set; }
        public string type { get; set; }
        public AccountMessage accountMessage { get; set; }
        public OrderMessage orderMessage { get; set; }
    }

    /// <summary>
    /// Whether the user has allowed the service to trade the broker account; when not, the page
    /// to do so and the page to open an account.
    /// </summary>
    public class BrokerAuthorization
    {
        public bool authorized { get; set; }
        public string authorizationUrl { get; set; }
        public string accountSignupUrl { get; set; }
    }
}
