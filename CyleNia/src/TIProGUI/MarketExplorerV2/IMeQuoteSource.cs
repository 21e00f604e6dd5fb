using CyleNia.MiscSupport;

namespace CyleNia.TIProGUI.MarketExplorerV2
{
    /// <summary>The quote feed as the Market Explorer's quotes use it.</summary>
    public interface IMeQuoteSource
    {
        /// <summary>Raised with the new values of a followed symbol.</summary>
        event QuoteFeedDataReceivedHandler QuoteFeedDataReceived;

        /// <summary>Starts following a symbol.</summary>
        void AddQuoteFeed(string symbol);

        /// <summary>What is known of the symbol now, or null.</summary>
        RowData GetCurrentValues(string symbol);
    }
}
