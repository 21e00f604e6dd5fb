using System;
using System.Collections.Generic;
using CyleNia.TIProGUI.ChartV2.Indicators;

namespace CyleNia.TIProGUI.ChartV2
{
    /// <summary>
    /// Where a V2 chart gets its bars, live feeds and trading actions. ServerChartDataSource is the
    /// one that talks to the server; the chart, the PIP chart and the stock panel only see this.
    /// Every Subscribe* returns a handle whose Dispose stops the feed.
    /// </summary>
    public interface IChartDataSource : IDisposable
    {
        void RequestBars(BarsRequest request, Action<BarsResult> done);
        void RequestIndicators(IndicatorRequest request, Action<IndicatorResult> done);
        void RequestSymbolInfo(string symbol, Action<ChartSymbolInfo> done);
        void RequestMetricCatalog(Action<IList<StockMetricInfo>> done);

        IDisposable SubscribeTrades(string symbol, Action<ChartTrade> onTrade);
        IDisposable SubscribeQuotes(string symbol, Action<ChartQuote> onQuote);
        IDisposable SubscribeStats(string symbol, Action<ChartStats> onStats);
        IDisposable SubscribeFills(string symbol, Action<IList<ChartFill>> onFills);
        IDisposable SubscribeAiTrades(string symbol, Action<IList<AiTrade>> onTrades);
        IDisposable SubscribeAlerts(string symbol, Action<IList<ChartAlert>> onHistory, Action<IList<ChartAlert>> onLive);
        IDisposable SubscribeMetrics(string symbol, IList<string> codes, Action<StockMetricsUpdate> onMetrics);
        IDisposable SubscribeTrading(string symbol, Action<ChartTradingState> onState);

        bool CancelTradeOrder(string orderId);
        bool MoveTradeOrder(string orderId, double price, double last);
        bool MoveSoftStop(string symbol, string account, string stopType, double price);
        bool PlaceExitOrders(ChartExitOrders orders);

        /// <summary>True when the quotes this source gives are delayed rather than live.</summary>
        bool IsDelayed { get; }
    }

    /// <summary>
    /// A source that can read and set the user's like of a symbol.
    /// </summary>
    public interface IChartLikeSource
    {
        /// <summary>like null only reads the status; true or false sets it.</summary>
        void RequestLike(string symbol, bool? like, Action<ChartLikeStatus> done);
    }
}
