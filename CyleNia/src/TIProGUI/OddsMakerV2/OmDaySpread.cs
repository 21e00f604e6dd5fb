using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace CyleNia.TIProGUI.OddsMakerV2
{
    /// <summary>
    /// Whether a strategy's trades and profit came on a few days or over the whole window:
    /// the two best days by profit, the two busiest days by trade count, and what the
    /// rest of the days made without them.
    /// </summary>
    public sealed class OmDaySpread
    {
        public const int TopDays = 2;

        public int Trades { get; private set; }
        public int Days { get; private set; }

        /// <summary>The trades on every other day, and what they made between them.</summary>
        public int RestTrades { get; private set; }
        public double RestNet { get; private set; }
        public double RestPerTrade
        {
            get { return RestTrades == 0 ? 0 : RestNet / RestTrades; }
        }

        /// <summary>The trades taken on the two busiest days, against every trade.</summary>
        public int BusiestTrades { get; private set; }
        public double BusiestShare
        {
            get { return Trades == 0 ? 0 : (double)BusiestTrades / Trades; }
        }

        public List<DateTime> BestDays { get; private set; } = new List<DateTime>();
        public List<DateTime> BusiestDays { get; private set; } = new List<DateTime>();

        /// <summary>
        /// More than <paramref name="maxShare"/> of the trades came on the two busiest days,
        /// with more than two days traded.
        /// </summary>
        public bool Lopsided(double maxShare)
        {
            return Days > TopDays && BusiestShare > maxShare;
        }

        public static OmDaySpread Read(IEnumerable<OmTrade> trades, Func<OmTrade, double> net)
        {
            OmDaySpread spread = new OmDaySpread();
            Dictionary<DateTime, int> count = new Dictionary<DateTime, int>();
            Dictionary<DateTime, double> profit = new Dictionary<DateTime, double>();
            foreach (OmTrade t in trades ?? Enumerable.Empty<OmTrade>())
            {
                if (t == null)
                    continue;
                spread.Trades++;
                count.TryGetValue(t.EntryDay, out int n);
                count[t.EntryDay] = n + 1;
                profit.TryGetValue(t.EntryDay, out double more);
                profit[t.EntryDay] = more + net(t);
            }
            spread.Days = count.Count;

            // Ties in profit go to the earlier date, so the same trades always pick the same days.
            List<DateTime> best = profit
                .OrderByDescending(p => p.Value).ThenBy(p => p.Key).Take(TopDays).Select(p => p.Key).ToList();
            spread.BestDays = best.OrderBy(d => d).ToList();
            // Rest trades are everything outside the two best-profit days, not the busiest ones.
            spread.RestTrades = spread.Trades - best.Sum(d => count[d]);
            spread.RestNet = profit.Where(p => !best.Contains(p.Key)).Sum(p => p.Value);

            // Ties in count also go to the earlier date; these days may differ from the best days.
            List<DateTime> busiest = count
                .OrderByDescending(p => p.Value).ThenBy(p => p.Key).Take(TopDays).Select(p => p.Key).ToList();
            spread.BusiestDays = busiest.OrderBy(d => d).ToList();
            spread.BusiestTrades = busiest.Sum(d => count[d]);
            return spread;
        }

        /// <summary>Why one set of days fails against another, or nothing.</summary>
        public static string Fails(OmDaySpread mine, OmDaySpread theirs, bool perTrade, double maxBusiestShare)
        {
            // Lopsidedness only fails when this set is more concentrated than the other, with a
            // small tolerance so equal shares do not count.
            if (mine.Lopsided(maxBusiestShare) && mine.BusiestShare > theirs.BusiestShare + 1e-9)
                return Count(mine.BusiestTrades) + " of its " + Count(mine.Trades) + " trades came on two days ("
                     + DayList(mine.BusiestDays) + ")";
            // With two days or fewer on the other side there is no rest to compare against.
            if (theirs.Days <= TopDays)
                return "";
            // Every trade fell on the best days, so the rest numbers are empty and the comparison
            // below would mean nothing.
            if (mine.RestTrades == 0)
                return "all of its trades came on " + (mine.Days == 1 ? "one day (" : "two days (") + DayList(mine.BestDays) + ")";
            if (perTrade)
            {
                // The tolerance keeps rounding noise from failing a per-trade comparison.
                if (mine.RestPerTrade < theirs.RestPerTrade - 1e-6)
                    return "less a trade once its two best days (" + DayList(mine.BestDays) + ") are left out";
            }
            else if (mine.RestNet <= theirs.RestNet)
                return "only because of its two best days (" + DayList(mine.BestDays) + "): without them it made "
                     + Money(mine.RestNet) + ", the version before " + Money(theirs.RestNet);
            return "";
        }

        /// <summary>Printed where the trades visibly came from a few days, which is when it matters.</summary>
        public static string Words(int busiestTrades, int trades, IList<DateTime> busiestDays)
        {
            if (busiestDays == null || busiestDays.Count == 0 || trades <= 0 || busiestTrades <= 0)
                return "";

            int days = busiestDays.Count;
            return Count(busiestTrades) + " of these " + Count(trades) + " trades came on " + days + (days == 1 ? " day (" : " days (")
                 + DayList(busiestDays) + "). That is " + days + (days == 1 ? " market day" : " market days")
                 + ", not " + Count(trades) + " separate trades. Test more days before trusting it.";
        }

        public static string DayList(IEnumerable<DateTime> days)
        {
            List<string> names = (days ?? Enumerable.Empty<DateTime>()).OrderBy(d => d)
                .Select(d => d.ToString("MMM d", CultureInfo.CurrentCulture)).ToList();
            // One name stands alone; none gives an empty string.
            if (names.Count <= 1)
                return names.FirstOrDefault() ?? "";
            return string.Join(", ", names.Take(names.Count - 1)) + " and " + names[names.Count - 1];
        }

        private static string Count(int n)
        {
            return n.ToString("N0", CultureInfo.CurrentCulture);
        }

        private static string Money(double v)
        {
            // The sign goes before the dollar sign, so a loss of 1234.5 reads -$1,235.
            return (v < 0 ? "-$" : "$") + Math.Abs(v).ToString("N0", CultureInfo.CurrentCulture);
        }
    }
}
