using System.Collections.Generic;
using System.Linq;

namespace CyleNia.TIProGUI.ChartV2
{
    /// <summary>
    /// The newest category alerts across the chart's minute-frame tabs: a small pool the panel draws as
    /// scrolling tickers and as a "recent alert noted" list. It keeps the last <see cref="Capacity"/> alerts
    /// seen, deduped by alert id, and can hide alerts that come within <see cref="RepeatMinutes"/> of the
    /// last one shown. The views get fresh lists.
    /// </summary>
    public sealed class AlertTicker
    {
        /// <summary>The most alerts the pool keeps (memory stays bounded at 100 entries).</summary>
        public const int Capacity = 100;

        /// <summary>
        /// Newest first by TimeT; arrival order breaks ties, and _ids always holds exactly the ids
        /// in this list.
        /// </summary>
        private readonly List<ChartAlert> _all = new List<ChartAlert>();
        /// <summary>
        /// Once an id is trimmed out of the pool it is removed from this set, so the same alert
        /// arriving again counts as new.
        /// </summary>
        private readonly HashSet<string> _ids = new HashSet<string>();

        /// <summary>
        /// <c>0</c> shows every alert; otherwise an alert within this many minutes of the last one shown
        /// is hidden (the <see cref="RepeatChoices"/> set).
        /// </summary>
        public int RepeatMinutes;

        /// <summary>Adds alerts (already-noted ids are skipped) to the pool, trimming it back to <see cref="Capacity"/>.</summary>
        /// <returns>The newly added alerts.</returns>
        public List<ChartAlert> Add(IEnumerable<ChartAlert> alerts)
        {
            var added = new List<ChartAlert>();
            if (alerts == null) return added;
            foreach (ChartAlert a in alerts)
                if (a != null && _ids.Add(a.Id)) added.Add(a);
            // Nothing new means the pool is unchanged, so the sort and trim are skipped.
            if (added.Count == 0) return added;
            // Keep the pool by time, newest first ("most recent" is the event time, not arrival order -
            // a chart's minute tabs load at different moments), then trim to Capacity - older alerts are
            // gone from every surface.
            _all.AddRange(added);
            // The index carried through keeps the sort stable, so equal timestamps stay in the
            // order they were added.
            var sorted = _all.Select((a, i) => new { A = a, I = i })
                             .OrderByDescending(p => p.A.TimeT).ThenBy(p => p.I).Select(p => p.A).ToList();
            _all.Clear();
            _all.AddRange(sorted);
            while (_all.Count > Capacity)
            {
                // The tail is the oldest entry, so trimming drops the oldest alerts first. This
                // can include ones added in this same call.
                _ids.Remove(_all[_all.Count - 1].Id);
                _all.RemoveAt(_all.Count - 1);
            }
            // From here on `added` is what survived the cap, newest-first, like the pool.
            added.RemoveAll(a => !_ids.Contains(a.Id));
            // Sorting newest-first here matches the pool's order for callers.
            added.Sort((x, y) => y.TimeT.CompareTo(x.TimeT));
            return added;
        }

        public void Clear()
        {
            _all.Clear();
            _ids.Clear();
        }

        public int Count { get { return _all.Count; } }

        /// <summary>All pooled alerts, newest first, minus (when <see cref="RepeatMinutes"/> > 0) each
        /// one noted within that many minutes of the last one kept. The list is what the tickers scroll.</summary>
        public List<ChartAlert> Visible()
        {
            if (RepeatMinutes <= 0) return new List<ChartAlert>(_all);
            var keep = new List<ChartAlert>();
            // MinValue marks that no alert has been shown yet, so the first timed alert is always
            // kept.
            long lastShown = long.MinValue;
            for (int i = _all.Count - 1; i >= 0; i--)                       // oldest first, so the first of a run wins
            {
                var a = _all[i];
                // A TimeT of 0 has no time to compare against, so that alert is always shown and
                // does not move the window. The distance is absolute and the window is in seconds:
                // with 5 minutes, alerts at 1000 and 1299 keep only the first, while 1300 keeps
                // both.
                if (a.TimeT == 0 || lastShown == long.MinValue || System.Math.Abs(a.TimeT - lastShown) >= RepeatMinutes * 60L)
                {
                    keep.Add(a);
                    if (a.TimeT != 0) lastShown = a.TimeT;
                }
            }
            // The walk ran oldest first, so reversing restores the newest-first order.
            keep.Reverse();
            return keep;
        }

        /// <summary>The picker's choices, in menu order.</summary>
        public static readonly int[] RepeatChoices = { 0, 1, 5, 15, 30, 60 };

        /// <summary>The menu caption for a repeat window ("Show every alert" / "Not again within 5 minutes").</summary>
        public static string RepeatLabel(int minutes)
        {
            // 60 reads as "an hour", 1 is singular, and zero or negative means no suppression.
            return minutes <= 0 ? "Show every alert"
                 : minutes == 60 ? "Not again within an hour"
                 : "Not again within " + minutes + (minutes == 1 ? " minute" : " minutes");
        }
    }

    /// <summary>
    /// Per-tab alert wiring: a chart's Alerts config is the server's filter string plus
    /// <c>&amp;SingleSymbol=</c> naming the tab's symbol.
    /// </summary>
    public static class AlertConfigs
    {
        /// <summary>
        /// <paramref name="config"/> with its own <c>SingleSymbol=</c> (if any) replaced by
        /// <paramref name="symbol"/>; null when either is missing.
        /// </summary>
        public static string ForSymbol(string config, string symbol)
        {
            // Blank input gives null rather than a config with an empty symbol.
            if (string.IsNullOrWhiteSpace(config) || string.IsNullOrWhiteSpace(symbol)) return null;
            const string key = "&SingleSymbol=";
            // Only the first "&SingleSymbol=" is stripped. A SingleSymbol at the very start, with
            // no leading '&', is not matched.
            int at = config.IndexOf(key, System.StringComparison.Ordinal);
            if (at != -1)
            {
                int end = config.IndexOf('&', at + key.Length);
                // The removal runs up to the next '&' or to the end. For example,
                // "a=1&SingleSymbol=X&b=2" becomes "a=1&b=2" before the new key is appended.
                config = config.Remove(at, (end != -1 ? end : config.Length) - at);
            }
            return config + key + symbol.Trim();
        }
    }
}
