using System.Collections.Generic;

namespace CyleNia.TIProGUI.WatchlistV2
{
    /// <summary>
    /// How far the watchlist's mini-chart looks back, bucketed by moments
    /// on a 15-second grid.
    ///
    /// Prices go in as the machine already has them: no intervals are
    /// requested.
    /// </summary>
    public sealed class WatchlistTape
    {
        /// <summary>Seconds per bucket.</summary>
        public const int BucketSeconds = 15;

        /// <summary>How many buckets one picture is asked to draw - one hour at that grid.</summary>
        public const int MostBuckets = 240;

        private sealed class Line
        {
            public readonly List<long> Buckets = new List<long>();
            public readonly List<double> Prices = new List<double>();
        }

        readonly Dictionary<string, Line> _lines = new Dictionary<string, Line>(
            System.StringComparer.OrdinalIgnoreCase);

        /// <summary>Which bucket a moment falls in, counted from an arbitrary fixed point.</summary>
        static long BucketOf(System.DateTime at)
        {
            // The moment's ticks as given, cut into 15-second spans.
            long ticks = at.Ticks;
            // 15 seconds is 150,000,000 ticks, so two moments 14 seconds apart in the same span
            // share a bucket.
            const long span = BucketSeconds * System.TimeSpan.TicksPerSecond;
            // Ticks are taken as given, so a local time and a UTC time for the same instant land
            // in different buckets.
            return ticks / span;
        }

        /// <summary>Fold a price into its bucket - the latest wins if the bucket already has one.</summary>
        public void Append(string symbol, double price, System.DateTime at)
        {
            // Only positive, finite prices are kept; anything else is ignored without error.
            if (string.IsNullOrEmpty(symbol) || double.IsNaN(price) || double.IsInfinity(price)
                || price <= 0) return;
            long bucket = BucketOf(at);

            lock (_lines)
            {
                if (!_lines.TryGetValue(symbol, out Line line))
                    _lines[symbol] = line = new Line();
                int last = line.Buckets.Count - 1;
                if (last >= 0 && line.Buckets[last] == bucket)
                {
                    line.Prices[last] = price;
                    return;
                }
                // This keeps the bucket list strictly increasing, which the equality check above
                // depends on.
                if (last >= 0 && bucket < line.Buckets[last])
                {
                    // An earlier moment arriving late is folded into the
                    // latest bucket rather than slotted in.
                    line.Prices[last] = price;
                    return;
                }
                // A gap between trades is filled with the last price, at
                // most MostBuckets of it.
                if (last >= 0)
                {
                    // Example: last bucket 100, new bucket 104 gives a gap of 3, filling 101 to
                    // 103 with the last price; a gap longer than MostBuckets is capped, leaving a
                    // jump in bucket numbers.
                    long gap = System.Math.Min(bucket - line.Buckets[last] - 1, MostBuckets);
                    double carried = line.Prices[last];
                    for (long m = gap; m > 0; m--)
                    {
                        line.Buckets.Add(bucket - m);
                        line.Prices.Add(carried);
                    }
                }
                line.Buckets.Add(bucket);
                line.Prices.Add(price);

                // Trimming from the front keeps at most MostBuckets entries, dropping the oldest,
                // with both lists cut by the same amount so indexes stay paired.
                int overflow = line.Buckets.Count - MostBuckets;
                if (overflow > 0)
                {
                    line.Buckets.RemoveRange(0, overflow);
                    line.Prices.RemoveRange(0, overflow);
                }
            }
        }

        static readonly double[] EmptySeries = new double[0];

        /// <summary>What has been carried for one symbol, oldest first.</summary>
        public IReadOnlyList<double> Series(string symbol)
        {
            if (string.IsNullOrEmpty(symbol)) return EmptySeries;
            // A copy is returned, so the caller can read it outside the lock while appends go on.
            lock (_lines)
                return _lines.TryGetValue(symbol, out Line line) && line.Prices.Count > 0
                    ? line.Prices.ToArray()
                    : EmptySeries;
        }

        /// <summary>Let go of every symbol that is no longer on the list.</summary>
        public void KeepOnly(IEnumerable<string> symbols)
        {
            var wanted = new HashSet<string>(System.StringComparer.OrdinalIgnoreCase);
            foreach (string s in symbols ?? new string[0])
                if (!string.IsNullOrEmpty(s)) wanted.Add(s);
            lock (_lines)
            {
                var stale = new List<string>();
                foreach (string s in _lines.Keys)
                    if (!wanted.Contains(s)) stale.Add(s);
                // Removal happens after the key loop because a dictionary cannot change while it
                // is enumerated.
                foreach (string s in stale) _lines.Remove(s);
            }
        }

        /// <summary>How many symbols are currently being carried.</summary>
        public int Symbols { get { lock (_lines) return _lines.Count; } }
    }
}
