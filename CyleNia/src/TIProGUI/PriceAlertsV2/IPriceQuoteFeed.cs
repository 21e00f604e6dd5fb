using System;

namespace CyleNia.TIProGUI.PriceAlertsV2
{
    /// <summary>
    /// A quote source: follow a symbol, read its quote, and be told when it arrives.
    /// </summary>
    public interface IPriceQuoteFeed
    {
        /// <summary>Start following a symbol.</summary>
        void Follow(string symbol);

        /// <summary>The most recent quote for a symbol.</summary>
        PriceQuote Current(string symbol);

        /// <summary>
        /// Raised with the symbol and its quote each time one arrives for a followed symbol.
        /// </summary>
        event Action<string, PriceQuote> Quote;
    }
}
