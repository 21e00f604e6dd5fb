using System;
using System.Collections.Generic;

namespace CyleNia.TIProGUI.ChartV2 {
    /// <summary>
    /// The bars a chart asked the server for, kept so the same request need not be made again.
    /// </summary>
    public sealed class ChartBarCache {
        /// <summary>
        /// The most bars kept of one set; older bars are dropped.
        /// </summary>
        public const int KeepBars = 2000;

        /// <summary>
        /// So a test can put a date in it without waiting for one.
        /// </summary>
        public Func<DateTime> Clock = delegate() { return DateTime.UtcNow; };

        /// <summary>
        /// At least 1, so a zero or negative capacity still keeps the last set put.
        /// </summary>
        readonly int _capacity;
        readonly object _gate = new object();
        /// <summary>
        /// Kept in order of use, most recent first. Put and Get rely on index 0 being the newest
        /// when they trim or reorder.
        /// </summary>
        readonly List<Entry> _entries = new List<Entry>();

        sealed class Entry {
            public string Key;
            public ChartBar[] Bars;
            public DateTime SavedUtc;
        }

        public ChartBarCache(int capacity) {
            _capacity = Math.Max(1, capacity);
        }

        /// <summary>
        /// What has to match for two requests to be the same ask of the server: symbol, period,
        /// the pre-market and post-market minutes when extended hours are on, and the bar count.
        /// </summary>
        public static string KeyOf(string symbol, int minutes, bool extended, int preMinutes, int postMinutes, int rows) {
            // Pre- and post-market minutes only count when extended hours are on, so two
            // regular-hours asks with different extended settings share one key. A null symbol
            // gives an empty first part.
            return (symbol == null ? "" : symbol.Trim().ToUpperInvariant())
                + "|" + minutes
                + "|" + (extended ? "x" + preMinutes + "," + postMinutes : "r")
                + "|" + rows;
        }

        /// <summary>
        /// How old a saved set can be before it is no longer given back.
        /// </summary>
        public static TimeSpan MaxAgeFor(int minutes) {
            // Zero and periods that BarPeriods knows keep for 12 hours. Any other minute count
            // keeps for only 30 minutes.
            if (minutes != 0 && !BarPeriods.IsPeriod(minutes)) {
                return TimeSpan.FromMinutes(30);
            }
            return TimeSpan.FromHours(12);
        }

        /// <summary>
        /// Whether the cached set reaches at least as far as the first of the fresh bars.
        /// </summary>
        public static bool Overlaps(IList<ChartBar> cached, IList<ChartBar> fresh) {
            return cached != null && fresh != null && cached.Count > 0 && fresh.Count > 0
                && !(cached[cached.Count - 1].TimeT < fresh[0].TimeT);
        }

        public void Put(string key, IList<ChartBar> bars) {
            if (string.IsNullOrEmpty(key) || bars == null || bars.Count == 0) {
                return;
            }
            // Only the newest KeepBars are kept. From 2500 bars, copying starts at index 500.
            int from = Math.Max(0, bars.Count - KeepBars);
            // Copied outside the lock, so a later change to the caller's list does not reach the
            // cache.
            ChartBar[] copy = new ChartBar[bars.Count - from];
            for (int i = 0; i < copy.Length; i++) {
                copy[i] = bars[from + i];
            }
            lock (_gate) {
                // Any older set with the same key goes first, so one key is never held twice.
                _entries.RemoveAll(delegate(Entry entry) { return entry.Key == key; });
                _entries.Insert(0, new Entry { Key = key, Bars = copy, SavedUtc = Clock() });
                if (_entries.Count > _capacity) {
                    // The overflow is at the end, the least recently used sets.
                    _entries.RemoveRange(_capacity, _entries.Count - _capacity);
                }
            }
        }

        /// <summary>
        /// How long ago this set was taken from the server, or null when it is not here.
        /// </summary>
        public TimeSpan? AgeOf(string key) {
            if (string.IsNullOrEmpty(key)) {
                return null;
            }
            lock (_gate) {
                Entry entry = _entries.Find(delegate(Entry candidate) { return candidate.Key == key; });
                // Looking at the age does not move the set to the front, and it does not drop a
                // set that has gone stale.
                return entry == null ? (TimeSpan?)null : Clock() - entry.SavedUtc;
            }
        }

        /// <summary>
        /// A copy rather than the list itself, so nothing outside this class shares it with the
        /// chart or can reach in and change it. Null when the set is not here or older than
        /// maxAge — an old set goes rather than being given back.
        ///
        /// Using it moves it to the front, so the least recently used set is the one given up
        /// when the capacity fills.
        /// </summary>
        public List<ChartBar> Get(string key, TimeSpan maxAge) {
            if (string.IsNullOrEmpty(key)) {
                return null;
            }
            lock (_gate) {
                int index = _entries.FindIndex(delegate(Entry candidate) { return candidate.Key == key; });
                if (index < 0) {
                    return null;
                }
                Entry entry = _entries[index];
                // A set exactly maxAge old is still given back. Only one older than that is
                // removed.
                if (Clock() - entry.SavedUtc > maxAge) {
                    _entries.RemoveAt(index);
                    return null;
                }
                if (index > 0) {
                    _entries.RemoveAt(index);
                    _entries.Insert(0, entry);
                }
                return new List<ChartBar>(entry.Bars);
            }
        }

        public int Count {
            get {
                lock (_gate) {
                    return _entries.Count;
                }
            }
        }

        public void Clear() {
            lock (_gate) {
                _entries.Clear();
            }
        }
    }
}
