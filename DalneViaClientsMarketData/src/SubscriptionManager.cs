using System;
using System.Collections.Generic;
using System.Linq;
using DalneVia.Models;

namespace DalneVia.Clients.MarketData
{
    /// <summary>
    /// One subscribed symbol: which sources want it at which type, and the throttle state the
    /// client keeps for it.
    /// </summary>
    internal class Subscription
    {
        public Subscription(string symbol)
        {
            Symbol = symbol;
        }

        public string Symbol { get; private set; }

        /// <summary>Source name to the type that source asked for.</summary>
        public Dictionary<string, MarketDataType> Sources { get; } = new Dictionary<string, MarketDataType>();

        public object LockObj { get; } = new object();

        /// <summary>The last tick handed to the trade-quote callbacks.</summary>
        public TradeQuote LastTradeQuote { get; set; }

        public DateTime LastTradeEmitTimeUtc { get; set; } = DateTime.MinValue;

        /// <summary>The tick held back by the throttle, sent when the window ends.</summary>
        public TradeQuote PendingFlushQuote { get; set; }

        public bool FlushScheduled { get; set; }

        /// <summary>The newest tick received, emitted or not.</summary>
        public TradeQuote LatestTradeQuote { get; set; }

        public int TickCount { get; set; }

        public MarketDataType MaxMarketDataType
        {
            get { return Sources.Values.Max(); }
        }
    }

    /// <summary>What the diagnostic window shows of one symbol.</summary>
    internal class SymbolSourceSnapshot
    {
        public string Symbol { get; set; }

        public MarketDataType MarketDataType { get; set; }

        /// <summary>"source (type)" for each source that subscribed the symbol.</summary>
        public IReadOnlyList<string> Sources { get; set; }

        public double? LastPrice { get; set; }

        public int TickCount { get; set; }
    }

    /// <summary>
    /// Keeps the subscriptions of all sources, symbol by symbol. The service sees one
    /// subscription per symbol at the highest type any source wants: the first source subscribes
    /// it, a change of that highest type changes it, and the last source to leave unsubscribes it.
    /// The three callbacks report those changes.
    /// </summary>
    internal class SubscriptionManager
    {
        readonly Action<IReadOnlyList<string>, MarketDataType> _onSubscribe;
        readonly Action<IReadOnlyList<string>> _onUnsubscribe;
        readonly Action<IReadOnlyList<string>, MarketDataType> _onTypeChange;

        readonly Dictionary<string, Subscription> _subscriptions = new Dictionary<string, Subscription>();
        readonly object _lock = new object();

        public SubscriptionManager(Action<IReadOnlyList<string>, MarketDataType> onSubscribe,
            Action<IReadOnlyList<string>> onUnsubscribe,
            Action<IReadOnlyList<string>, MarketDataType> onTypeChange)
        {
            _onSubscribe = onSubscribe;
            _onUnsubscribe = onUnsubscribe;
            _onTypeChange = onTypeChange;
        }

        /// <summary>The number of symbols subscribed.</summary>
        public int Count
        {
            get { lock (_lock) { return _subscriptions.Count; } }
        }

        public void Subscribe(string source, string symbol, MarketDataType marketDataType)
        {
            lock (_lock)
            {
                Subscription sub;
                if (!_subscriptions.TryGetValue(symbol, out sub))
                {
                    sub = new Subscription(symbol);
                    sub.Sources[source] = marketDataType;
                    _subscriptions[symbol] = sub;
                    _onSubscribe(new List<string>() { symbol }, marketDataType);
                    return;
                }

                MarketDataType before = sub.MaxMarketDataType;
                sub.Sources[source] = marketDataType;
                if (sub.MaxMarketDataType != before)
                {
                    _onTypeChange(new List<string>() { symbol }, sub.MaxMarketDataType);
                }
            }
        }

        public void Unsubscribe(string source, string symbol)
        {
            lock (_lock)
            {
                Remove(source, symbol, out bool gone, out bool changed);
                if (gone)
                {
                    _onUnsubscribe(new List<string>() { symbol });
                }
                else if (changed)
                {
                    _onTypeChange(new List<string>() { symbol }, _subscriptions[symbol].MaxMarketDataType);
                }
            }
        }

        /// <summary>
        /// Drops every symbol of a source; the symbols no other source holds are unsubscribed in
        /// one message. False when the source held nothing.
        /// </summary>
        public bool UnsubscribeSource(string source)
        {
            lock (_lock)
            {
                List<string> symbols = SymbolsFor(source);
                List<string> gone = new List<string>();
                foreach (string symbol in symbols)
                {
                    Remove(source, symbol, out bool removed, out bool changed);
                    if (removed)
                    {
                        gone.Add(symbol);
                    }
                    else if (changed)
                    {
                        _onTypeChange(new List<string>() { symbol }, _subscriptions[symbol].MaxMarketDataType);
                    }
                }
                if (gone.Count > 0)
                {
                    _onUnsubscribe(gone);
                }
                return symbols.Count > 0;
            }
        }

        void Remove(string source, string symbol, out bool gone, out bool changed)
        {
            gone = false;
            changed = false;
            Subscription sub;
            if (!_subscriptions.TryGetValue(symbol, out sub) || !sub.Sources.ContainsKey(source))
            {
                return;
            }
            MarketDataType before = sub.MaxMarketDataType;
            sub.Sources.Remove(source);
            if (sub.Sources.Count == 0)
            {
                _subscriptions.Remove(symbol);
                gone = true;
            }
            else
            {
                changed = sub.MaxMarketDataType != before;
            }
        }

        List<string> SymbolsFor(string source)
        {
            return _subscriptions.Values.Where(s => s.Sources.ContainsKey(source)).Select(s => s.Symbol).ToList();
        }

        /// <summary>A copy, so the caller may unsubscribe while it walks the list.</summary>
        public List<string> GetSymbolsForSource(string source)
        {
            lock (_lock)
            {
                return SymbolsFor(source);
            }
        }

        public Subscription GetSubscription(string symbol)
        {
            lock (_lock)
            {
                _subscriptions.TryGetValue(symbol, out Subscription sub);
                return sub;
            }
        }

        /// <summary>The newest tick of a subscribed symbol, or null.</summary>
        public TradeQuote GetLastTradeQuote(string symbol)
        {
            Subscription sub = GetSubscription(symbol);
            return sub == null ? null : sub.LatestTradeQuote ?? sub.LastTradeQuote;
        }

        /// <summary>The highest type any source wants for the symbol; TradeQuotes when it is not subscribed.</summary>
        public MarketDataType GetMaxMarketDataType(string symbol)
        {
            lock (_lock)
            {
                Subscription sub;
                return _subscriptions.TryGetValue(symbol, out sub) ? sub.MaxMarketDataType : MarketDataType.TradeQuotes;
            }
        }

        /// <summary>Each symbol with the type the service should send it at, for the replay after a reconnect.</summary>
        public IReadOnlyList<(string Symbol, MarketDataType MarketDataType)> GetEffectiveSubscriptionsSnapshot()
        {
            lock (_lock)
            {
                return _subscriptions.Values.Select(s => (s.Symbol, s.MaxMarketDataType)).ToList();
            }
        }

        public IReadOnlyList<SymbolSourceSnapshot> GetSymbolSourceSnapshot()
        {
            lock (_lock)
            {
                return _subscriptions.Values.OrderBy(s => s.Symbol).Select(s => new SymbolSourceSnapshot()
                {
                    Symbol = s.Symbol,
                    MarketDataType = s.MaxMarketDataType,
                    Sources = s.Sources.Select(x => x.Key + " (" + TypeName(x.Value) + ")").ToList(),
                    LastPrice = (s.LatestTradeQuote ?? s.LastTradeQuote)?.TradePrice,
                    TickCount = s.TickCount
                }).ToList();
            }
        }

        /// <summary>
        /// The name a type is shown by; the two older spellings of the trade-quote types share
        /// their values, so ToString alone may give either.
        /// </summary>
        public static string TypeName(MarketDataType marketDataType)
        {
            switch (marketDataType)
            {
                case MarketDataType.TradeQuotes: return "TradeQuotes";
                case MarketDataType.TradeQuotesPlus: return "TradeQuotesPlus";
                default: return marketDataType.ToString();
            }
        }

        /// <summary>Keeps every tick of a subscribed symbol as its newest.</summary>
        public void Pump(TradeQuote tradeQuote)
        {
            Subscription sub = GetSubscription(tradeQuote.Symbol);
            if (sub != null)
            {
                sub.LatestTradeQuote = tradeQuote;
                sub.TickCount++;
            }
        }
    }
}
