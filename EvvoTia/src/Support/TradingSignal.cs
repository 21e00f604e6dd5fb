using CyleNia.MiscSupport;

namespace EvvoTia
{
    /// <summary>
    /// An alert a strategy is to trade, held while the Robot waits for something it needs first
    /// (filter values, a quote).
    /// </summary>
    public class TradingSignal
    {
        public TradingSignal(TradingStrategy strategy, string symbol, RowData rowData)
        {
            Strategy = strategy;
            Symbol = symbol;
            RowData = rowData;
        }

        public TradingStrategy Strategy { get; private set; }
        public string Symbol { get; private set; }
        public RowData RowData { get; private set; }
    }
}
