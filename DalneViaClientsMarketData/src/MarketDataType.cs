namespace DalneVia.Models
{
    /// <summary>
    /// The kind of market data a subscription asks for. The values rise with what the stream
    /// delivers, so when several sources subscribe one symbol the highest value is the one sent
    /// to the service (SubscriptionManager.GetMaxMarketDataType).
    /// </summary>
    public enum MarketDataType
    {
        /// <summary>Trades delayed by thirty minutes.</summary>
        ThirtyMinuteDelayed = 0,

        /// <summary>Real-time trades for non-commercial display.</summary>
        NON_COM = 1,

        /// <summary>Real-time trades.</summary>
        Trade = 2,

        /// <summary>Real-time trades with the volume-weighted price.</summary>
        VWAP = 3,

        /// <summary>Real-time trades blended with the consolidated quote.</summary>
        blend = 4,

        /// <summary>Real-time trades and quotes, throttled.</summary>
        TradeQuotes = 5,

        /// <summary>Trades and quotes, every tick delivered unthrottled as well.</summary>
        TradeQuotesPlus = 6,

        MARKETDATATYPE_TRADEQUOTE = TradeQuotes,

        MARKETDATATYPE_TRADEQUOTEPLUS = TradeQuotesPlus,
    }
}
