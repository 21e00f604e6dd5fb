using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace CyleNia.TIProGUI.OddsMakerV2
{
    /// <summary>
    /// One slice of a column's values, and what the trades in it paid.
    /// </summary>
    public sealed class OmBucket
    {
        public double Min, Max;
        public int Trades, Winners;
        public double Net, Won, Lost;

        public double Each
        {
            get { return Trades == 0 ? 0 : Net / Trades; }
        }
        public double Pf
        {
            get
            {
                // Won over lost; with no losses it is infinite when anything was won and NaN when
                // nothing was, so an empty slice is not read as a perfect one.
                if (Lost > 0)
                    return Won / Lost;
                return Won > 0 ? double.PositiveInfinity : double.NaN;
            }
        }
    }

    /// <summary>
    /// A column against what each slice of the column pays. It draws nothing, so the window that
    /// uses it does not have to own its layout.
    /// 
    /// The slices are widened so a tie cannot straddle two, which would split the same trades
    /// between them.
    /// </summary>
    public sealed class OmFilterProfile
    {
        public OmAddedColumn Column;
        public string Name
        {
            get { return Column.Description ?? Column.InternalCode; }
        }
        public List<OmBucket> Buckets = new List<OmBucket>();

        /// <summary>The cut found for this column, when one was found.</summary>
        public OmFilterCut BestCut;

        /// <summary>The best slice's average trade less the worst slice's.</summary>
        public double Spread;

        /// <summary>What the profiles are ordered by: columns with a cut first, by what the cut adds, then by spread.</summary>
        public double Score;
    }

    /// <summary>
    /// A range on a column: from where to where, and the numbers that go with it.
    /// </summary>
    public sealed class OmExploreChoice
    {
        public int Trades, TotalTrades;
        public double Net, NetAll;
        public double Pf = double.NaN;
        public double PfAll = double.NaN;
        public double? Min, Max;
    }

    public static class OmExplore
    {
        public const int Slices = 10;

        /// <summary>
        /// One profile per usable column, ordered: columns with a cut first, by how much the cut adds,
        /// then the rest by how far apart their slices pay.
        /// </summary>
        /// <param name="thresholds">The coach's options, forwarded to the search for cuts.</param>
        public static List<OmFilterProfile> Profiles(IReadOnlyList<OmTrade> trades,
            IReadOnlyList<OmAddedColumn> columns, OmSizing sizing, OmCoachThresholds thresholds = null)
        {
            var profiles = new List<OmFilterProfile>();
            if (trades == null || trades.Count == 0 || columns == null || sizing == null)
                return profiles;

            // Shares are written back onto each trade from the current sizing before any net is
            // taken, so every net below uses that sizing.
            foreach (var t in trades)
                t.Shares = sizing.SharesFor(t.EntryPrice);
            double roundTrip = sizing.RoundTripCommission;
            double slippage = sizing.SlippagePerShare;
            Dictionary<OmTrade, double> net = trades.ToDictionary(t => t, t => t.Net(roundTrip, slippage));
            // The cut search runs once for all columns; where a column has several cuts, only the
            // first one returned is kept.
            var byColumn = OmFilterCuts.Find(trades, columns, sizing, thresholds, int.MaxValue, 0.6, false, null)
                .GroupBy(c => c.Code).ToDictionary(g => g.Key, g => g.First());

            foreach (var column in columns)
            {
                if (string.IsNullOrEmpty(column.InternalCode))
                    continue;
                var pairs = trades.Select(t => new { Value = t.Record.GetFilterValueAsDouble(column.Header), Net = net[t] })
                    .Where(p => p.Value.HasValue && !double.IsNaN(p.Value.Value) && !double.IsInfinity(p.Value.Value))
                    .Select(p => new KeyValuePair<double, double>(p.Value.Value, p.Net))
                    .OrderBy(p => p.Key).ToList();
                // A column is skipped unless at least half the trades have a usable value for it,
                // and never fewer than ten; with 300 trades that means 150.
                if (pairs.Count < System.Math.Max(Slices, trades.Count / 2))
                    continue;
                // Sorted, so equal ends mean a single value, which cannot be sliced.
                if (pairs[0].Key == pairs[pairs.Count - 1].Key)
                    continue;

                var profile = new OmFilterProfile() { Column = column };
                // Target slice size rounded up; 95 values give 10 per slice.
                int size = (int)System.Math.Ceiling(pairs.Count / (double)Slices);
                for (int i = 0; i < pairs.Count; )
                {
                    int end = System.Math.Min(pairs.Count, i + size);
                    // The slice grows past its target while the next value ties the last, so one
                    // value never straddles two slices, and slices can come out uneven or fewer
                    // than ten.
                    while (end < pairs.Count && pairs[end].Key == pairs[end - 1].Key)
                        end++;
                    var b = new OmBucket() { Min = pairs[i].Key, Max = pairs[end - 1].Key };
                    for (int j = i; j < end; j++)
                    {
                        double n = pairs[j].Value;
                        b.Trades++;
                        b.Net += n;
                        if (n > 0)
                        {
                            b.Winners++;
                            b.Won += n;
                        }
                        else if (n < 0)
                        {
                            // Losses are kept positive, so Won over Lost gives the profit factor;
                            // a zero net counts as a trade but neither wins nor loses.
                            b.Lost -= n;
                        }
                    }
                    profile.Buckets.Add(b);
                    i = end;
                }
                // Ties can merge everything into one slice, which leaves nothing to compare.
                if (profile.Buckets.Count < 2)
                    continue;
                profile.Spread = profile.Buckets.Max(b => b.Each) - profile.Buckets.Min(b => b.Each);
                OmFilterCut cut;
                if (byColumn.TryGetValue(column.InternalCode, out cut))
                    profile.BestCut = cut;
                // The million lifts every column with a cut above every column without one, as
                // long as the spreads stay below it.
                profile.Score = profile.BestCut != null ? 1000000 + (profile.BestCut.NetAfter - profile.BestCut.NetBefore) : profile.Spread;
                profiles.Add(profile);
            }
            return profiles.OrderByDescending(p => p.Score).ToList();
        }

        /// <summary>What a span of a column is worth, against the average over all of them.</summary>
        public static OmExploreChoice Choose(OmFilterProfile profile, int from, int to)
        {
            var c = new OmExploreChoice();
            if (profile == null || profile.Buckets.Count == 0)
                return c;
            // Indexes are clamped into the buckets, and to is never below from, so a reversed or
            // out-of-range span still gives one valid range.
            from = System.Math.Max(0, System.Math.Min(from, profile.Buckets.Count - 1));
            to = System.Math.Max(from, System.Math.Min(to, profile.Buckets.Count - 1));
            double won = 0, lost = 0, wonAll = 0, lostAll = 0;
            for (int i = 0; i < profile.Buckets.Count; i++)
            {
                var b = profile.Buckets[i];
                c.TotalTrades += b.Trades;
                c.NetAll += b.Net;
                wonAll += b.Won;
                lostAll += b.Lost;
                if (i < from || i > to)
                    continue;
                c.Trades += b.Trades;
                c.Net += b.Net;
                won += b.Won;
                lost += b.Lost;
            }
            c.Pf = lost > 0 ? won / lost : (won > 0 ? double.PositiveInfinity : double.NaN);
            c.PfAll = lostAll > 0 ? wonAll / lostAll : (wonAll > 0 ? double.PositiveInfinity : double.NaN);
            // A bound is set only when the span leaves out slices on that side; a span reaching an
            // end has no limit there.
            if (from > 0)
                c.Min = OmFilterCuts.Nice(profile.Buckets[from].Min);
            if (to < profile.Buckets.Count - 1)
                c.Max = OmFilterCuts.Nice(profile.Buckets[to].Max);
            return c;
        }

        /// <summary>The range a cut leaves.</summary>
        public static void Range(OmFilterProfile profile, OmFilterCut cut, out int from, out int to)
        {
            from = 0;
            to = profile.Buckets.Count - 1;
            if (cut == null)
                return;
            if (cut.IsMin)
            {
                // Slices lying wholly below a minimum cut are dropped from the left, always
                // leaving at least one slice.
                while (from < to && profile.Buckets[from].Max < cut.Threshold)
                    from++;
            }
            else
            {
                // The same for a maximum cut from the right.
                while (to > from && profile.Buckets[to].Min > cut.Threshold)
                    to--;
            }
        }

        public static string Short(double v)
        {
            double a = System.Math.Abs(v);
            string s = v < 0 ? "-" : "";
            // Values of 10,000 and over drop the decimal in thousands, so 12,345 shows as "12K",
            // while 1,234 shows as "1.2K".
            if (a >= 1000000)
                return s + (a / 1000000).ToString("0.#", CultureInfo.CurrentCulture) + "M";
            if (a >= 10000)
                return s + (a / 1000).ToString("0", CultureInfo.CurrentCulture) + "K";
            if (a >= 1000)
                return s + (a / 1000).ToString("0.#", CultureInfo.CurrentCulture) + "K";
            if (a >= 100)
                return s + a.ToString("0", CultureInfo.CurrentCulture);
            if (a >= 10)
                return s + a.ToString("0.#", CultureInfo.CurrentCulture);
            return s + a.ToString("0.##", CultureInfo.CurrentCulture);
        }
    }
}
