/*
 * Fetches the latest daily close for each asked symbol from an IFocusBars source, with at most
 * four requests at a time, and reuses an answer until it is older than the TTL, five minutes by
 * default. Ask queues symbols that are neither in flight nor freshly answered, and Pump starts
 * requests up to the limit. Each reply updates its symbol's entry, starts the next queued request
 * and then calls the arrived callback. Symbols are compared case-insensitively.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using CyleNia.TIProGUI.ChartV2;

namespace CyleNia.TIProGUI.HollyV2
{
    public sealed class HollyLastPrices
    {
        public const int MaxInFlight = 4;

        readonly IFocusBars _source;
        readonly Action _arrived;
        readonly Func<DateTime> _now;
        /// <summary>
        /// Requests started but not yet answered; only Pump raises it and only a reply lowers it,
        /// so Clear leaves it unchanged.
        /// </summary>
        int _inFlight;

        public HollyLastPrices(IFocusBars source, Action arrived,
            Func<DateTime> now = null, TimeSpan? ttl = null)
        {
            _source = source;
            _arrived = arrived;
            _now = now ?? (() => DateTime.UtcNow);
            _ttl = ttl ?? Ttl;
        }
        public bool HasSource { get { return _source != null; } }

        public int Pending { get { return _inFlight + _waiting.Count; } }

        public int Answered
        {
            get
            {
                var n = 0;
                foreach (var e in _entries.Values) if (e.Answered) n++;
                return n;
            }
        }

        public int Requests { get; private set; }

        public DateTime? PricedAt(string symbol)
        {
            Entry e;
            return !string.IsNullOrEmpty(symbol) && _entries.TryGetValue(symbol, out e) && e.Price.HasValue
                ? (DateTime?)e.At : null;
        }

        public double? Get(string symbol)
        {
            Entry e;
            return !string.IsNullOrEmpty(symbol) && _entries.TryGetValue(symbol, out e) ? e.Price : null;
        }

        public void Ask(IEnumerable<string> symbols)
        {
            if (_source == null || symbols == null) return;
            foreach (var symbol in symbols)
            {
                if (string.IsNullOrEmpty(symbol)) continue;
                Entry e;
                if (!_entries.TryGetValue(symbol, out e)) _entries[symbol] = e = new Entry();
                if (e.InFlight) continue;
                // An answered symbol is asked again only once its last reply is at least the TTL
                // old: with the default, a reply four minutes old is skipped and one five minutes
                // old is queued again.
                if (e.Answered && (_now() - e.At) < _ttl) continue;
                e.InFlight = true;
                _waiting.Enqueue(symbol);
            }
            Pump();
        }

        void Pump()
        {
            while (_inFlight < MaxInFlight && _waiting.Count > 0)
            {
                var symbol = _waiting.Dequeue();
                Entry e;
                if (!_entries.TryGetValue(symbol, out e)) continue;
                _inFlight++;
                Requests++;
                // Makes a repeated callback for the same request count once, so a second call from
                // the source neither lowers the in-flight count again nor pumps again.
                var answered = false;
                _source.Request(symbol, true, 5, bars =>
                {
                    if (answered) return;
                    answered = true;
                    _inFlight--;
                    e.InFlight = false;
                    e.Answered = true;
                    e.At = _now();
                    var close = Close(bars);
                    // A reply without a usable close keeps the previous price but still counts as
                    // answered, so the symbol is not asked again until the TTL passes.
                    if (close.HasValue) e.Price = close;
                    Pump();
                    if (_arrived != null) _arrived();
                });
            }
        }
        public static double? Close(IReadOnlyList<ChartBar> bars)
        {
            if (bars == null || bars.Count == 0) return null;
            // Sorting by TimeT picks the newest bar whatever order the source returns; a close of
            // zero or less, NaN or infinity gives null.
            var last = bars.OrderBy(b => b.TimeT).Last();
            if (!(last.Close > 0) || double.IsNaN(last.Close) || double.IsInfinity(last.Close))
                return null;
            return last.Close;
        }

        public void Clear()
        {
            _entries.Clear();
            _waiting.Clear();
        }

        static readonly TimeSpan Ttl = TimeSpan.FromMinutes(5);
        readonly TimeSpan _ttl;

        readonly Dictionary<string, Entry> _entries =
            new Dictionary<string, Entry>(StringComparer.OrdinalIgnoreCase);
        readonly Queue<string> _waiting = new Queue<string>();
        sealed class Entry
        {
            public double? Price;
            public DateTime At;
            public bool InFlight;
            public bool Answered;
        }
    }
}
