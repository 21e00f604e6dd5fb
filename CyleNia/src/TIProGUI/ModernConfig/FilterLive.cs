using System;
using System.Globalization;
using System.Linq;

namespace CyleNia.TIProGUI.ModernConfig
{
    /// <summary>One line on a filter fact sheet: how the top, the 10th and the 100th stocks
    /// stack up against today's cut.</summary>
    public static class FilterLive
    {

        // The deepest ranked row a summary quotes.
        public const int Rows = 100;

        /// <summary>A maximum with no minimum is a column you want small.</summary>
        public static bool SmallestFirst(double? min, double? max)
        {
            // Only a max limit means smaller is better. Both limits, or a min alone, rank from the
            // top.
            return max.HasValue && !min.HasValue;
        }

        /// <summary>A minimum above the maximum is a band that wraps: a value passes when
        /// it is at or above the minimum, or at or below the maximum.</summary>
        public static bool Passes(double value, double? min, double? max)
        {
            // For example, min 90 and max 10 pass 95 and 5 but fail 50.
            if (min.HasValue && max.HasValue && min.Value > max.Value)
                return value >= min.Value || value <= max.Value;
            return (!min.HasValue || value >= min.Value) && (!max.HasValue || value <= max.Value);
        }

        /// <param name="ranked">Today's figures for this filter's column, one per stock,
        /// in ranked order. Values that are not numbers are skipped.
        ///
        /// <paramref name="asked"/> is how many rows were requested.</param>
        public static string Summarize(System.Collections.Generic.IList<double> ranked,
            double? min, double? max, bool smallestFirst, int asked = 100)
        {
            // NaN and infinities are dropped before indexing, so values[0], [9] and [99] are
            // always real figures.
            var values = (ranked ?? new System.Collections.Generic.List<double>())
                .Where(v => !double.IsNaN(v) && !double.IsInfinity(v)).ToList();
            if (values.Count == 0) return "No stock has a value for it right now.";

            // An at-most column is read from its smallest end.
            var order = smallestFirst ? "lowest" : "top";

            // With a limit set, say how many stocks pass it.
            if (min.HasValue || max.HasValue)
            {
                var passing = values.Count(v => Passes(v, min, max));
                // "N+" is used only when every returned row passes and the full request came back.
                // There may be more past the cut, so an exact count would understate.
                var settled = passing == values.Count && values.Count >= asked;
                var how = passing == 0 ? "No stock passes now"
                        : settled ? asked + "+ stocks pass now"
                        : passing == 1 ? "1 stock passes now"
                        : "About " + passing + " stocks pass now";
                // Only the first-ranked value is quoted alongside the pass count.
                return how + "  ·  " + order + " " + Show(values[0]);
            }

            var lines = new System.Collections.Generic.List<string>{ order + " " + Show(values[0]) };
            // The 100th row is quoted only when at least Rows values are present. Between 10 and
            // 99 values, only top and 10th show.
            if (values.Count >= 10) lines.Add("10th " + Show(values[9]));
            if (values.Count >= Rows) lines.Add(Rows + "th " + Show(values[Rows - 1]));
            else if (values.Count > 1 && values.Count < 10) lines.Add(values.Count + " stocks have it");
            return "Right now: " + string.Join("  ·  ", lines);
        }

        /// <summary>As many digits as the number earns.</summary>
        public static string Show(double value)
        {
            // For example, 1234.5 shows "1235", 12.34 shows "12.3" and 1.234 shows "1.23".
            // Invariant culture keeps the dot as the decimal mark.
            var size = Math.Abs(value);
            if (size >= 10000) return GradientModel.Show(value);
            return value.ToString(size >= 100 ? "0" : size >= 10 ? "0.#" : "0.##",
                CultureInfo.InvariantCulture);
        }

        public static double? Limit(string text)
        {
            double value;
            // Unparsable or null text means no limit, not zero.
            return NumberEntry.TryParse(text ?? "", out value) ? (double?)value : null;
        }

        /// <summary>How long a kept answer stays good.</summary>
        public static readonly TimeSpan KeepFor = TimeSpan.FromSeconds(60);
    }

    /// <summary>Summary lines already worked out, each kept for
    /// <see cref="FilterLive.KeepFor"/>.</summary>
    public sealed class FilterLiveCache
    {
        private readonly Func<DateTime> _now;
        private readonly System.Collections.Generic.Dictionary<string, System.ValueTuple<DateTime, string>> _lines
            = new System.Collections.Generic.Dictionary<string, System.ValueTuple<DateTime, string>>(StringComparer.Ordinal);

        /// <param name="now">The clock. Utc, so a timezone or a daylight shift can not make
        /// an answer look younger or older than it is; injected so a test can say so.</param>
        public FilterLiveCache(Func<DateTime> now = null)
        {
            // Defaults to UTC, so stored stamps and comparisons share one clock.
            _now = now ?? (() => DateTime.UtcNow);
        }

        public bool TryGet(string key, out string line)
        {
            line = null;
            System.ValueTuple<DateTime, string> kept;
            if (key == null || !_lines.TryGetValue(key, out kept)) return false;
            // Expired entries are removed only when read. Unread ones stay until the count clear
            // in Keep.
            if (_now() - kept.Item1 > FilterLive.KeepFor) { _lines.Remove(key); return false; }
            line = kept.Item2;
            return true;
        }

        /// <summary>
        /// A later Keep for the same key overwrites the line and restarts its minute.
        /// </summary>
        public void Keep(string key, string line)
        {
            // A null key is ignored, because the dictionary would throw on it.
            if (key == null) return;
            // Kept small: past 500 answers it starts again.
            if (_lines.Count > 500) _lines.Clear();
            _lines[key] = new System.ValueTuple<DateTime, string>(_now(), line);
        }
    }
}
