using System;
using System.Collections.Generic;
using System.Linq;
using DalneVia.Clients.MarketData;
using DalneVia.Models;

namespace CyleNia.TIProGUI.WatchlistV2
{
    /// <summary>
    /// The live source for the cards: switches a subscription per symbol on and
    /// off, and holds onto the latest price that came in until the board asks.
    ///
    /// The prices are parked here and the board takes them when it asks, so a
    /// stream of updates is not a stream of re-layouts.
    /// </summary>
    public sealed class WatchlistQuoteFeed : IDisposable
    {
        /// <summary>The most lines the machine will carry for one board.</summary>
        public const int Cap = 120;

        /// <summary>
        /// A per-instance source name, so this board's subscriptions can be released without
        /// touching other boards using the same client.
        /// </summary>
        private readonly string _source = "watchlist-cards-" + Guid.NewGuid().ToString("N");
        private readonly HashSet<string> _subscribed = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        private readonly Dictionary<string, double> _latest = new Dictionary<string, double>(StringComparer.OrdinalIgnoreCase);
        private readonly object _gate = new object();
        private bool _hooked, _disposed;

        /// <summary>
        /// Hold the line subscriptions to exactly these symbols, up to the cap,
        /// and nothing else - what leaves the list stops being kept open, and
        /// what joins it is fetched.
        /// </summary>
        public void Want(IReadOnlyList<string> symbols)
        {
            // Before the market data client exists nothing is subscribed and the request is not
            // remembered; the next call has to repeat it.
            if (_disposed || !MarketDataClient.Created) return;

            var desired = Capped(symbols, Cap);

            List<string> stop, start;
            // The comparison and the update of the subscribed set happen
            // together, under the same gate.
            lock (_gate)
            {
                Changes(desired, _subscribed, out stop, out start);
                foreach (string s in stop) _subscribed.Remove(s);
                foreach (string s in start) _subscribed.Add(s);
            }

            // Subscribe and unsubscribe calls run outside the gate, so quote callbacks are not
            // held up behind them.
            if (stop.Count > 0) MarketDataClient.Instance.UnSubscribeTradeQuote(_source, stop);
            foreach (string s in start)
                MarketDataClient.Instance.SubscribeTradeQuote(_source, s, MarketDataType.Trade);

            // Callbacks are registered once, on the first call that leaves anything subscribed.
            if (!_hooked && _subscribed.Count > 0)
            {
                _hooked = true;
                MarketDataClient.Instance.AddCallbacks(OnTradeQuote, OnConnection);
            }
        }

        /// <summary>The first of a list up to a cap, kept in order and free of blanks.</summary>
        public static List<string> Capped(IReadOnlyList<string> symbols, int cap)
        {
            var result = new List<string>();
            if (symbols == null || cap <= 0) return result;
            var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (string s in symbols)
            {
                // Duplicates are compared ignoring case, and the first spelling seen is the one
                // kept.
                if (string.IsNullOrEmpty(s) || !seen.Add(s)) continue;
                result.Add(s);
                if (result.Count == cap) break;
            }
            return result;
        }

        /// <summary>
        /// The two lists a change asks for, worked out on their own: what to
        /// release is what is held that is not wanted, and what to take on is
        /// what is wanted that is not held.
        /// </summary>
        public static void Changes(IReadOnlyList<string> wanted, IEnumerable<string> quotedNow,
            out List<string> stop, out List<string> start)
        {
            var keep = new HashSet<string>(wanted ?? new string[0], StringComparer.OrdinalIgnoreCase);
            var have = new HashSet<string>(quotedNow ?? new string[0], StringComparer.OrdinalIgnoreCase);
            stop = have.Where(s => !keep.Contains(s)).ToList();
            // Start follows the order of the wanted list, so new subscriptions go out in list
            // order.
            start = (wanted ?? new string[0]).Where(s => !have.Contains(s)).ToList();
        }

        /// <summary>
        /// Everything that has moved since it was last asked for, and nothing
        /// back again until something moves once more. Taken rather than read,
        /// so a price that has stopped changing costs nothing on the next tick.
        /// </summary>
        public Dictionary<string, double> TakeMoved()
        {
            lock (_gate)
            {
                // The shared empty instance is returned here; callers must not add to it.
                if (_latest.Count == 0) return EmptyPrices;
                // Only the latest price per symbol is kept between calls, so several updates in
                // between arrive as one.
                var result = new Dictionary<string, double>(_latest, StringComparer.OrdinalIgnoreCase);
                _latest.Clear();
                return result;
            }
        }

        /// <summary>Let go of every line the board is holding.</summary>
        public void Stop()
        {
            List<string> held;
            lock (_gate)
            {
                held = _subscribed.ToList();
                _subscribed.Clear();
                _latest.Clear();
            }
            // Local state is cleared even when the client does not exist, so a later Want starts
            // everything afresh.
            if (held.Count > 0 && MarketDataClient.Created)
                MarketDataClient.Instance.UnSubscribeTradeQuote(_source, held);
        }

        private void OnTradeQuote(TradeQuote quote)
        {
            if (_disposed || quote == null || string.IsNullOrEmpty(quote.Symbol)) return;
            // Non-positive or NaN prices are dropped so they never reach the board as a move.
            double price = (double)quote.TradePrice;
            if (double.IsNaN(price) || price <= 0) return;
            lock (_gate)
            {
                // A line can still be coming in after it was let go, or for a
                // symbol that has been taken off since - a quote for those is
                // dropped rather than held, since there is nowhere to show it.
                if (!_subscribed.Contains(quote.Symbol)) return;
                _latest[quote.Symbol] = price;
            }
        }

        private void OnConnection(string message) { }

        static readonly Dictionary<string, double> EmptyPrices = new Dictionary<string, double>(StringComparer.OrdinalIgnoreCase);

        public void Dispose()
        {
            // A second Dispose does nothing.
            if (_disposed) return;
            _disposed = true;
            Stop();
            if (_hooked && MarketDataClient.Created)
            {
                MarketDataClient.Instance.RemoveCallbacks(OnTradeQuote, OnConnection);
                _hooked = false;
            }
            // Closes anything still registered under this source beyond what Stop released.
            if (MarketDataClient.Created) MarketDataClient.Instance.UnsubscribeSource(_source);
        }
    }
}
