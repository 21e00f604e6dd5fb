using System;
using System.Collections.Generic;
using System.Linq;

namespace CyleNia.TIProGUI.ChartV2.Indicators
{
    /// <summary>One indicator series fetch: a symbol's recent bars for N minutes, asking for a set
    /// of indicator columns.</summary>
    public sealed class IndicatorRequest
    {
        public string Symbol;
        public int Minutes;
        public bool Extended;
        public int RowCount = 350;
        /// <summary>
        /// Counted separately from RowCount.
        /// </summary>
        public int ExtraRows;           // rows appended by the server beyond the request window
        public int PreMinutes = 330, PostMinutes = 240; // only relevant when Extended
        public List<IndicatorColumn> Columns = new List<IndicatorColumn>();
        /// <summary>When set, the request only returns rows at or before (inclusive) this time — used
        /// by the left-edge load-more to page back, like the price-bar fetch.</summary>
        public long? BeforeTimeT;
        public object Tag;              // caller's correlation object (e.g. an IndicatorSeries)
    }

    /// <summary>Parsed indicator table: timestamps plus one column per requested
    /// column name.</summary>
    public sealed class IndicatorTable
    {
        public long[] Times = new long[0]; // Unix epoch seconds
        /// <summary>
        /// Column names are matched without regard to case.
        /// </summary>
        public readonly Dictionary<string, double[]> Columns =
            new Dictionary<string, double[]>(StringComparer.OrdinalIgnoreCase);
    }

    /// <summary>Result of one <see cref="IndicatorRequest"/>. On failure <see cref="Failed"/> is set
    /// and <see cref="Table"/> is empty.</summary>
    public sealed class IndicatorResult
    {
        public IndicatorRequest Request;
        public bool Failed;
        public IndicatorTable Table = new IndicatorTable();
    }

    /// <summary>
    /// One indicator's merged values (the union of all its series' columns), keyed by the bar's
    /// window-relative slot (<c>Floor(axis.SlotOf(utcSeconds))</c>) rather than raw
    /// seconds, so every indicator's lookup is the same rounding the bar lookup uses.
    /// </summary>
    public sealed class IndicatorValues
    {
        /// <summary>
        /// Column names are matched without regard to case, the same as in IndicatorTable.
        /// </summary>
        readonly Dictionary<string, Dictionary<long, double>> _columns =
            new Dictionary<string, Dictionary<long, double>>(StringComparer.OrdinalIgnoreCase);

        public void Clear() => _columns.Clear();

        public void ClearColumn(string column) => _columns.Remove(column);

        public bool Has(string column) => _columns.ContainsKey(column);

        public IEnumerable<string> Columns() => _columns.Keys;

        /// <summary>Merge a parsed table into this store, under each column's name and
        /// converting timestamps to slots through the loaded window's <see cref="SlotAxis"/>.
        /// Returns the number of data points merged.</summary>
        public int Merge(IndicatorTable table, SlotAxis axis)
        {
            int merged = 0;
            foreach (var kv in table.Columns)
            {
                Dictionary<long, double> dict;
                if (!_columns.TryGetValue(kv.Key, out dict))
                    _columns[kv.Key] = dict = new Dictionary<long, double>();
                var vals = kv.Value;
                // Rows past the shorter of Times and the column are ignored, so a short column
                // never throws.
                for (int i = 0; i < table.Times.Length && i < vals.Length; i++)
                {
                    // Times are floored to slots the same way bar lookups are, so an indicator
                    // point and its bar share a key.
                    long slot = (long)Math.Floor(axis.SlotOf(table.Times[i]));
                    double v = vals[i];
                    if (double.IsNaN(v) || double.IsInfinity(v))
                    {
                        // A non-finite value removes any earlier value for that slot, so a later
                        // fetch can blank a bar instead of leaving stale data.
                        dict.Remove(slot); // drop any earlier value for this bar
                        continue;
                    }
                    dict[slot] = v;
                    merged++;
                }
            }
            return merged;
        }

        /// <summary>Exact-slot lookup.</summary>
        public bool TryGet(string column, long slot, out double value)
        {
            value = double.NaN;
            Dictionary<long, double> dict;
            return _columns.TryGetValue(column, out dict) && dict.TryGetValue(slot, out value);
        }

        /// <summary>Low/high over a slot range, for the y-range contribution. False when no value
        /// within the range exists (all-NaN dataset: leave the range unchanged).</summary>
        public bool Range(string column, long first, long last, out double low, out double high)
        {
            // If no value is found, low and high stay at MaxValue/MinValue. Callers must check the
            // return value before using them.
            low = double.MaxValue; high = double.MinValue;
            Dictionary<long, double> dict;
            if (!_columns.TryGetValue(column, out dict)) return false;
            bool any = false;
            for (long s = first; s <= last; s++)
            {
                double v;
                if (dict.TryGetValue(s, out v))
                {
                    low = Math.Min(low, v);
                    high = Math.Max(high, v);
                    any = true;
                }
            }
            return any;
        }

        /// <summary>
        /// Searches back up to lookBack slots (slot down to slot−3 by default, 4 slots in all) for
        /// the nearest value, and returns NaN when all are missing.
        /// </summary>
        public double LatestAtOrBefore(string column, long slot, int lookBack = 3)
        {
            for (long s = slot; s >= slot - lookBack; s--)
            {
                double v;
                if (TryGet(column, s, out v)) return v;
            }
            return double.NaN;
        }
    }
}
