/*
 * Gathers the chart's trade marks from the fills and AI trades into flags and links and hands them
 * to the canvas in one call. Which sources are used depends on the Fills and Ai switches, the
 * AI-only view and the hidden accounts.
 */
namespace CyleNia.TIProGUI.ChartV2
{
    public partial class ChartV2View
    {
        /// <summary>
        /// Rebuilds the coloured marks on the bars from everything currently on: your trade executions,
        /// the AI's, or both.
        /// </summary>
        private void RebuildFlags()
        {
            if (_disposed) return;
            System.Collections.Generic.List<TradeFlag> flags = new System.Collections.Generic.List<TradeFlag>();
            System.Collections.Generic.List<TradeLink> links = new System.Collections.Generic.List<TradeLink>();
            // Your own fills are drawn only outside the AI-only view.
            if (_tradeState.Fills && !_aiOnly)
            {
                System.Collections.Generic.IList<string> hidden = HiddenAccountsNow();
                // With no hidden accounts _fills is passed as is; otherwise a filtered copy is
                // passed.
                flags.AddRange(TradeFlagBuilder.FromFills(hidden.Count == 0
                    ? _fills
                    : System.Linq.Enumerable.ToList(System.Linq.Enumerable.Where(_fills, f => !ChartTradingRules.IsHiddenAccount(f.Account, hidden))), _axis));
            }
            if (_tradeState.Ai)
            {
                // Links come only from AI trades, so they stay empty while AI is off.
                System.Collections.Generic.IEnumerable<TradeFlag> all = TradeFlagBuilder.FromAiTrades(_aiTrades, _axis, out links);
                flags.AddRange(System.Linq.Enumerable.Where(all, f => !_aiOnly || f.Kind != FlagKind.AiExit));
            }
            // The canvas gets the AI list only while AI is on.
            _canvas.AiSignals = _tradeState.Ai ? _aiTrades : null;
            _canvas.SetTradeFlags(flags, links);
        }

        private void DisposeTradeFeeds()
        {
            if (_fillFeed != null) _fillFeed.Dispose();
            if (_aiFeed != null) _aiFeed.Dispose();
            // Nulling the fields makes a second call do nothing.
            _fillFeed = _aiFeed = null;
        }
    }
}
