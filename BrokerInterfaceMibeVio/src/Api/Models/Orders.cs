using System.Collections.Generic;
using System.Linq;

namespace BrokerInterfaceMibeVio.Api.Models
{
    /// <summary>
    /// Reply of GET /v1/accounts/{key}/orders[/{id}].
    /// </summary>
    public class OrdersResponseWrapper
    {
        public OrdersResponse OrdersResponse { get; set; }
    }

    public class OrdersResponse
    {
        public List<eOrder> Order { get; set; } = new List<eOrder>();
    }

    public class eOrder
    {
        public string orderId { get; set; }
        public string orderType { get; set; }
        public List<OrderDetail> OrderDetail { get; set; } = new List<OrderDetail>();
        public OrderEvents Events { get; set; }
    }

    public class OrderEvents
    {
        public List<OrderEvent> Event { get; set; } = new List<OrderEvent>();
    }

    public class OrderEvent
    {
        public string name { get; set; }
        /// <summary>Milliseconds since 1970 (UTC).</summary>
        public long? dateTime { get; set; }
    }

    /// <summary>
    /// One leg of an order, both in requests (preview, place, change) and in replies. Times are
    /// milliseconds since 1970.
    /// </summary>
    public class OrderDetail
    {
        public bool? allOrNone { get; set; }
        public string orderTerm { get; set; }
        public string marketSession { get; set; }
        public string priceType { get; set; }
        public decimal? limitPrice { get; set; }
        public decimal? stopPrice { get; set; }
        public decimal? trailPrice { get; set; }
        public string offsetType { get; set; }
        public decimal? offsetValue { get; set; }
        public string status { get; set; }
        public long? placedTime { get; set; }
        public long? executedTime { get; set; }
        public List<eInstrument> Instrument { get; set; } = new List<eInstrument>();
    }

    public class eInstrument
    {
        public string orderAction { get; set; }
        public string quantityType { get; set; }
        public int? quantity { get; set; }
        public decimal? orderedQuantity { get; set; }
        public decimal? filledQuantity { get; set; }
        public decimal? averageExecutionPrice { get; set; }
        public decimal? estimatedCommission { get; set; }
        public Product Product { get; set; }
    }

    public class Product
    {
        public string symbol { get; set; }
        public string securityType { get; set; }
    }

    public class PreviewOrderRequest
    {
        public string orderType { get; set; }
        public string clientOrderId { get; set; }
        public List<OrderDetail> Order { get; set; }
    }

    public class PreviewOrderRequestWrapper
    {
        public PreviewOrderRequestWrapper(PreviewOrderRequest previewOrderRequest)
        {
            PreviewOrderRequest = previewOrderRequest;
        }

        public PreviewOrderRequest PreviewOrderRequest { get; set; }
    }

    public class PreviewOrderResponseWrapper
    {
        public PreviewOrderResponse PreviewOrderResponse { get; set; }
    }

    public class PreviewOrderResponse
    {
        public string orderType { get; set; }
        public List<PreviewId> PreviewIds { get; set; }
        public List<OrderDetail> Order { get; set; }
    }

    public class PreviewId
    {
        public long previewId { get; set; }
    }

    /// <summary>
    /// The place (and change/place) request repeats the previewed order with the preview ids the
    /// broker returned.
    /// </summary>
    public class PlaceOrderRequest
    {
        public string orderType { get; set; }
        public string clientOrderId { get; set; }
        public List<PreviewId> PreviewIds { get; set; }
        public List<OrderDetail> Order { get; set; }
    }

    public class PlaceOrderRequestWrapper
    {
        public PlaceOrderRequestWrapper(PlaceOrderRequest placeOrderRequest)
        {
            PlaceOrderRequest = placeOrderRequest;
        }

        public PlaceOrderRequest PlaceOrderRequest { get; set; }
    }

    public class PlaceOrderResponseWrapper
    {
        public PlaceOrderResponse PlaceOrderResponse { get; set; }
    }

    public class PlaceOrderResponse
    {
        public string orderType { get; set; }
        public List<PlacedOrderId> OrderIds { get; set; }
        public List<OrderDetail> Order { get; set; }

        /// <summary>
        /// The order the broker created; a single-leg order has exactly one id.
        /// </summary>
        public PlacedOrderId getOrder()
        {
            return OrderIds?.FirstOrDefault();
        }
    }

    public class PlacedOrderId
    {
        public string orderId { get; set; }
    }

    public class CancelOrderRequest
    {
        public CancelOrderRequest(long orderId)
        {
            this.orderId = orderId;
        }

        public long orderId { get; set; }
    }

    public class CancelOrderRequestWrapper
    {
        public CancelOrderRequestWrapper(CancelOrderRequest cancelOrderRequest)
        {
            CancelOrderRequest = cancelOrderRequest;
        }

        public CancelOrderRequest CancelOrderRequest { get; set; }
    }

    public class CancelOrderResponseWrapper
    {
        public CancelOrderResponse CancelOrderResponse { get; set; }
    }

    public class CancelOrderResponse
    {
        public string accountId { get; set; }
        public long orderId { get; set; }
        public long cancelTime { get; set; }
    }

    /// <summary>
    /// The broker's XML error body: &lt;Error&gt;&lt;code&gt;..&lt;/code&gt;&lt;message&gt;..&lt;/message&gt;&lt;/Error&gt;.
    /// </summary>
    public class Error
    {
        public int code;
        public string message;
    }
}
