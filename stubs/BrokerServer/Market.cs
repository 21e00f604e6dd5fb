// Stand-in for the broker's market (part of stubs/BrokerServer): the prices the stand-in quotes
// and fills at. Each symbol has a last price with a one-cent spread around it.
using System;
using System.Collections.Generic;

namespace BrokerServer
{
    public class Market
    {
        private readonly object _lock = new object();
        private readonly Dictionary<string, decimal> _last = new Dictionary<string, decimal>(StringComparer.OrdinalIgnoreCase)
        {
            { "AAPL", 190.00m }, { "MSFT", 410.00m }, { "SPY", 470.00m }, { "QQQ", 400.00m },
            { "TSLA", 240.00m }, { "AMD", 120.00m }, { "NVDA", 480.00m }, { "IBM", 160.00m }
        };

        /// <summary>
        /// Raised after a price changes, so resting stop and limit orders can be checked.
        /// </summary>
        public event Action<string> PriceChanged;

        public bool Knows(string symbol)
        {
            lock (_lock) return symbol != null && _last.ContainsKey(symbol);
        }

        public decimal Last(string symbol)
        {
            lock (_lock) return _last[symbol];
        }

        public decimal Bid(string symbol)
        {
            return Last(symbol) - 0.01m;
        }

        public decimal Ask(string symbol)
        {
            return Last(symbol) + 0.01m;
        }

        public void SetPrice(string symbol, decimal last)
        {
            lock (_lock) _last[symbol] = last;
            PriceChanged?.Invoke(symbol);
        }
    }
}
