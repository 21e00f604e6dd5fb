/*
 * Holds the loaded strategy rows and derives every shown view from them. Replace swaps in a new
 * set. View filters through Matches and orders with Comparer plus fixed tie-breaks. Summarize and
 * Pnl total whichever rows they are handed. The row list is the only state, and every query reads
 * it without changing it, so a view reflects new data only after Replace has run. Size is passed
 * to sorting and totals so that profit-based columns and sums agree with how the rows are
 * displayed.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using CyleNia.TIProGUI.ModernConfig;

namespace CyleNia.TIProGUI.HollyV2
{
    public sealed class StrategyBook
    {
        /// <summary>
        /// Replaced as a whole by Replace and exposed read-only through All; since Replace filters
        /// nulls, it never holds a null entry.
        /// </summary>
        private readonly List<StrategyRow> _rows = new List<StrategyRow>();

        public IReadOnlyList<StrategyRow> All { get { return _rows; } }

        public void Replace(IEnumerable<StrategyRow> rows)
        {
            _rows.Clear();
            // Dropping null rows here lets Find, Matches and the comparers read row members
            // without null checks.
            _rows.AddRange(rows.Where(r => r != null));
        }

        /// <summary>
        /// A null key returns null without searching; if several rows share a key, the first in
        /// list order wins.
        /// </summary>
        public StrategyRow Find(string key) { return key == null ? null : _rows.FirstOrDefault(r => r.Key == key); }

        /// <summary>Distinct segment names, in the order the rows list them.</summary>
        public List<string> Segments()
        {
            // Rows with no segment are skipped, and names that differ only in case count as one
            // segment.
            return _rows.Select(r => r.Segment).Where(s => !string.IsNullOrEmpty(s)).Distinct(StringComparer.OrdinalIgnoreCase).ToList();
        }

        public List<StrategyRow> View(StrategyFilter filter, string segment, SignalFilter text, StrategyColumn sort, bool descending, HollySize size)
        {
            var rows = _rows.Where(r => Matches(r, filter, segment, text)).ToList();
            var compare = Comparer(sort, size);
            // The chosen column decides first, and descending negates only that result; the name
            // and key tie-breaks stay ascending. For example, sorting descending by win rate with
            // A at 60, B unrated and C at 60 gives A, C, B: B's missing rate sorts lowest, and A
            // comes before C by name. The ordinal key compare gives rows that tie on column and
            // name a repeatable order.
            rows.Sort((a, b) =>
            {
                int d = compare(a, b);
                if (descending) d = -d;
                if (d != 0) return d;
                d = string.Compare(a.Name, b.Name, StringComparison.OrdinalIgnoreCase);
                return d != 0 ? d : string.CompareOrdinal(a.Key, b.Key);
            });
            return rows;
        }

        // ------------------------------------------------------------ filtering

        /// <summary>
        /// The segment and filter chips narrow what is shown; the search box adds a name
        /// or symbol match and a long/short switch over that.
        /// </summary>
        public static bool Matches(StrategyRow r, StrategyFilter filter, string segment, SignalFilter text)
        {
            // A null or empty segment means all segments; otherwise the match ignores case.
            if (!string.IsNullOrEmpty(segment) && !string.Equals(r.Segment, segment, StringComparison.OrdinalIgnoreCase)) return false;

            // Filter values without a case here narrow nothing.
            switch (filter)
            {
                case StrategyFilter.Active:    if (r.TradesToday == 0) return false; break;
                case StrategyFilter.Inactive:  if (r.TradesToday != 0) return false; break;
                case StrategyFilter.Long:      if (!r.IsLong) return false; break;
                case StrategyFilter.Short:     if (r.IsLong)  return false; break;
            }

            // With no search object, only the segment and chip filters apply.
            if (text == null) return true;
            // Because the query is trimmed, one made only of spaces does not narrow the rows. Only
            // the name and last symbol are searched, and the side switch applies even when the
            // query is empty.
            var query = (text.Text ?? "").Trim();
            if (query.Length > 0 && !ClassicSearch.MatchesOrContains(query, new[] { r.Name, r.LastSymbol })) return false;
            if (text.Side == SideFilter.Long && !r.IsLong) return false;
            if (text.Side == SideFilter.Short && r.IsLong)  return false;
            return true;
        }

        // ------------------------------------------------------------- sorting

        private static Comparison<StrategyRow> Comparer(StrategyColumn column, HollySize size)
        {
            switch (column)
            {
                case StrategyColumn.Name:           return (a, b) => string.Compare(a.Name, b.Name, StringComparison.OrdinalIgnoreCase);
                case StrategyColumn.WinRate:        return (a, b) => Key(a.WinRate).CompareTo(Key(b.WinRate));
                case StrategyColumn.ProfitFactor:   return (a, b) => Key(a.ProfitFactor).CompareTo(Key(b.ProfitFactor));
                case StrategyColumn.TradesToday:    return (a, b) => a.TradesToday.CompareTo(b.TradesToday);
                case StrategyColumn.WinRateToday:   return (a, b) => Key(a.WinRateToday).CompareTo(Key(b.WinRateToday));
                case StrategyColumn.AveragePerTrade:return (a, b) => Key(a.AverageToday(size)).CompareTo(Key(b.AverageToday(size)));
                // Strategies with no signal yet sort as the oldest.
                case StrategyColumn.LastSignal:     return (a, b) => (a.LastSignalTime ?? DateTime.MinValue).CompareTo(b.LastSignalTime ?? DateTime.MinValue);
                // Exit rules order by the stop-loss text alone; a missing stop sorts before any
                // text.
                case StrategyColumn.ExitRules:      return (a, b) => string.Compare(a.StopLoss, b.StopLoss, StringComparison.OrdinalIgnoreCase);
                // Any column without its own case sorts by today's profit at the given size.
                default:                            return (a, b) => a.ProfitToday(size).CompareTo(b.ProfitToday(size));
            }
        }

        /// <summary>A missing rating counts as the lowest possible value.</summary>
        private static double Key(double? v) { return v ?? double.MinValue; }

        /// <summary>Strength columns start with the best values first; the rest start A to Z.</summary>
        public static bool StartsDescending(StrategyColumn column)
        {
            return column != StrategyColumn.Name && column != StrategyColumn.ExitRules;
        }

        // ------------------------------------------------------------- summary

        public StrategySummary Summarize(IEnumerable<StrategyRow> rows, HollySize size)
        {
            // Totals come from the rows passed in rather than the whole book, so passing View's
            // result sums just the filtered view.
            var s = new StrategySummary();
            foreach (var r in rows)
            {
                s.Strategies++;
                // A strategy counts as active once it has at least one trade today, the same test
                // the Active filter uses.
                if (r.TradesToday > 0) s.Active++;
                s.TradesToday += r.TradesToday;
                s.ProfitToday += r.ProfitToday(size);
            }
            return s;
        }

        /// <summary>The day's record across the given strategies.</summary>
        public static PnlSummary Pnl(IEnumerable<StrategyRow> rows, HollySize size)
        {
            // Each row's trades for today are flattened into one sequence, so the day's record is
            // computed across all of them together.
            return HollyPnl.Today(rows.SelectMany(r => r.Today), size);
        }
    }
}
