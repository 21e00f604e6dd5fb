using System;
using System.Collections.Generic;
using System.Globalization;
using System.Windows;

namespace CyleNia.TIProGUI.ChartV2
{
    /// <summary>
    /// Which studies a chart shows, stored as a short string of digits.
    /// </summary>
    public struct ChartStudyState
    {
        public bool Poc, ByTime, Session, Trend, Vwap, Rs, RsBand, RsOff;
        public RsLineSet RsLines;

        public bool Any { get { return Poc || Trend || Vwap || Rs; } }

        /// <summary>Five digits for the first studies, two more for the RS settings when any is set, and one for the RS lines when they are on.</summary>
        public string Encode()
        {
            string bits = (Poc ? "1" : "0") + (ByTime ? "1" : "0") + (Session ? "1" : "0") + (Trend ? "1" : "0") + (Vwap ? "1" : "0");
            // The two RS digits are written whenever any RS setting differs from the default, so
            // an explicit off survives a save.
            if (Rs || RsBand || RsOff || RsLines != RsLineSet.Off)
                bits += (Rs ? "1" : "0") + (RsBand ? "1" : "0");
            if (RsLines != RsLineSet.Off)
                bits += ((int)RsLines).ToString(CultureInfo.InvariantCulture);
            return bits;
        }

        /// <summary>The state of a new chart: a stored state that already has the RS digit is kept; otherwise RS is turned on.</summary>
        public static string ForANewChart(string text)
        {
            // More than five digits means RS was already chosen, on or off, and is kept as stored.
            if (text != null && text.Length > 5) return text;
            ChartStudyState state = Parse(text);
            // RsOff may stay true from an empty or short text? No: such text has no sixth digit,
            // so RsOff is false and RS is simply turned on.
            state.Rs = true;
            return state.Encode();
        }

        /// <summary>Reads a stored state of any length; missing digits count as off.</summary>
        public static ChartStudyState Parse(string text)
        {
            var state = new ChartStudyState();
            if (string.IsNullOrEmpty(text)) return state;
            state.Poc = text.Length > 0 && text[0] == '1';
            state.ByTime = text.Length > 1 && text[1] == '1';
            state.Session = text.Length > 2 && text[2] == '1';
            state.Trend = text.Length > 3 && text[3] == '1';
            state.Vwap = text.Length > 4 && text[4] == '1';
            state.Rs = text.Length > 5 && text[5] == '1';
            state.RsBand = text.Length > 6 && text[6] == '1';
            // RsOff tells a user's choice of off apart from an old five-digit state that never
            // stored RS.
            state.RsOff = text.Length > 5 && text[5] == '0'; // An explicit '0' turns RS off; a missing digit does not.
            state.RsLines = text.Length > 7 && text[7] == '1' ? RsLineSet.OverallMarket : text.Length > 7 && text[7] == '2' ? RsLineSet.Sector : RsLineSet.Off;
            return state;
        }
    }

    /// <summary>
    /// Support and resistance levels of the chart's bars: prices where swing highs or swing lows gather.
    /// </summary>
    public static class SupportResistance
    {
        // The fewest bars a level is looked for in.
        public const int LeastBars = 5;
        // How many bars on each side a swing must top.
        public const int SwingReach = 2;

        // How far below the extreme, as a share of the range, a swing may be.
        public const double ZoneShare = 0.2;

        // How close swings must be to count together, as a share of the range.
        public const double ToleranceShare = 0.035;

        public const double LeastTolerance = 0.0008;   // The least tolerance, as a share of the last close.

        public const int GhostBars = 3;

        public const double InnerShare = 0.2;
        public const double InnerLeastShare = 1.0 / 12;
        public const double InnerMostShare = 0.4;

        /// <summary>
        /// The levels measured on the bars that end 1..maxAge bars before the last, which the last close has since crossed.
        /// </summary>
        /// <returns>The crossed levels, each price once per side.</returns>
        public static List<LevelGhost> Ghosts(IList<ChartBar> bars, int first, int last, int maxAge,
            Func<int, int, SupportResistanceResult?> measure)
        {
            var ghosts = new List<LevelGhost>();
            if (bars == null || measure == null || first < 0 || last >= bars.Count || first > last) return ghosts;
            // Each past level is judged against today's close.
            double current = bars[last].Close;
            for (int age = 1; age <= maxAge; age++)
            {
                int end = last - age;
                // Ages stop once the shortened range would start before first.
                if (end < first) break;
                SupportResistanceResult? past = measure(first, end);
                if (past == null) continue;
                // A resistance now below the price, or a support now above it, was broken.
                if (past.Value.Resistance.Price < current && !HasGhost(ghosts, true, past.Value.Resistance.Price))
                    ghosts.Add(new LevelGhost { Level = past.Value.Resistance, IsResistance = true, Age = age });
                if (past.Value.Support.Price > current && !HasGhost(ghosts, false, past.Value.Support.Price))
                    ghosts.Add(new LevelGhost { Level = past.Value.Support, IsResistance = false, Age = age });
            }
            return ghosts;
        }

        // True when a level of that side is already listed at nearly that price.
        private static bool HasGhost(List<LevelGhost> ghosts, bool resistance, double price)
        {
            foreach (LevelGhost ghost in ghosts)
                if (ghost.IsResistance == resistance && Math.Abs(ghost.Level.Price - price) <= Math.Abs(price) * 0.0015)
                    return true;
            return false;
        }

        /// <summary>
        /// The resistance and the support of the bars first..last, from the swing highs and the swing lows.
        /// </summary>
        /// <returns>Null with too few bars or no range.</returns>
        public static SupportResistanceResult? Find(IList<ChartBar> bars, int first, int last)
        {
            if (bars == null || first < 0 || last >= bars.Count || last - first + 1 < LeastBars) return null;
            double high = double.MinValue, low = double.MaxValue;
            for (int i = first; i <= last; i++)
            {
                high = Math.Max(high, bars[i].High);
                low = Math.Min(low, bars[i].Low);
            }
            double range = high - low;
            if (range <= 0) return null;
            // The tolerance is at least 0.08% of the last close, so a narrow range still groups
            // swings: range 1, close 100 gives max(0.035, 0.08) = 0.08.
            double tolerance = Math.Max(range * ToleranceShare, Math.Abs(bars[last].Close) * LeastTolerance);
            double current = bars[last].Close;
            PriceLevel resistance = Level(bars, first, last, b => b.High, range, tolerance, current);
            // The support is the resistance of the negated lows.
            PriceLevel support = Level(bars, first, last, b => -b.Low, range, tolerance, -current);
            support = new PriceLevel
            {
                Price = -support.Price, Low = -support.High, High = -support.Low,
                FirstIndex = support.FirstIndex, Touches = support.Touches
            };
            resistance.StartTimeT = bars[resistance.FirstIndex].TimeT;
            support.StartTimeT = bars[support.FirstIndex].TimeT;
            // Both levels run to the time of the last bar.
            resistance.EndTimeT = support.EndTimeT = bars[last].TimeT;
            return new SupportResistanceResult { Resistance = resistance, Support = support };
        }

        /// <summary>The share of bars beyond an inner level: smaller on high relative volume, kept between its least and its most.</summary>
        public static double InnerShareFor(double? relativeVolume)
        {
            return relativeVolume.HasValue && relativeVolume.Value > 0
                ? Math.Max(InnerLeastShare, Math.Min(InnerMostShare, InnerShare / Math.Sqrt(relativeVolume.Value)))
                : InnerShare;
        }

        /// <summary>
        /// Inner levels: the high and the low that a given share of the bars reach past, moved toward the extremes
        /// when the last close is already beyond them.
        /// </summary>
        /// <param name="relativeVolume">Today's volume over the usual volume, when known.</param>
        public static SupportResistanceResult? FindInner(IList<ChartBar> bars, int first, int last, double? relativeVolume)
        {
            if (bars == null || first < 0 || last >= bars.Count || last - first + 1 < LeastBars) return null;
            int count = last - first + 1;
            double share = InnerShareFor(relativeVolume);
            // The tiny subtraction keeps a product like 0.2 * 10 from rounding up to 3; at least
            // the top bar is used.
            int rank = Math.Max(1, (int)Math.Ceiling(share * count - 1e-9));
            // The highs from the highest down and the lows from the lowest up.
            var highs = new List<double>(count);
            var lows = new List<double>(count);
            for (int i = first; i <= last; i++) { highs.Add(bars[i].High); lows.Add(bars[i].Low); }
            highs.Sort((a, b) => b.CompareTo(a));
            lows.Sort();
            double resistance = highs[rank - 1], support = lows[rank - 1];
            double current = bars[last].Close;
            // A level the close is already past moves out to the next high or low on the other side of the close.
            if (resistance < current) for (int i = rank - 2; i >= 0; i--) if (highs[i] >= current) { resistance = highs[i]; break; }
            if (support > current) for (int i = rank - 2; i >= 0; i--) if (lows[i] <= current) { support = lows[i]; break; }
            // Levels that meet or cross give no result.
            if (resistance <= support) return null;
            double innerShare = InnerShareFor(relativeVolume);
            return new SupportResistanceResult
            {
                Resistance = Inner(bars, first, last, resistance, true, innerShare),
                Support = Inner(bars, first, last, support, false, innerShare)
            };
        }

        private static PriceLevel Inner(IList<ChartBar> bars, int first, int last, double price, bool high, double share)
        {
            int touches = 0, firstIndex = -1;
            for (int i = first; i <= last; i++)
                if (high ? bars[i].High >= price : bars[i].Low <= price)
                {
                    touches++;
                    if (firstIndex < 0) firstIndex = i;
                }
            return new PriceLevel
            {
                Price = price, Low = price, High = price,
                FirstIndex = firstIndex, Touches = touches,
                ReachShare = share, StartTimeT = bars[firstIndex].TimeT, EndTimeT = bars[last].TimeT
            };
        }

        private static PriceLevel Level(IList<ChartBar> bars, int first, int last, Func<ChartBar, double> value,
            double range, double tolerance, double floor)
        {
            double extreme = double.MinValue;
            for (int i = first; i <= last; i++) extreme = Math.Max(extreme, value(bars[i]));
            // A floor above the extreme falls back to the extreme.
            if (double.IsNaN(floor) || floor > extreme) floor = extreme;
            var swings = new List<int>();
            for (int i = first; i <= last; i++)
            {
                double v = value(bars[i]);
                // A swing must lie within the top 20% of the range.
                if (v < extreme - range * ZoneShare) continue;
                if (v < floor) continue;
                bool reversal = true;
                // A swing must top the bars before it strictly and at least equal the ones after,
                // so a flat top is counted once, at its first bar.
                for (int j = Math.Max(first, i - SwingReach); j < i && reversal; j++) reversal = value(bars[j]) < v;
                for (int j = i + 1; j <= Math.Min(last, i + SwingReach) && reversal; j++) reversal = value(bars[j]) <= v;
                if (reversal) swings.Add(i);
            }
            // The swing with the most others within the tolerance wins; a tie goes to the higher one.
            int best = -1, bestCount = 0;
            foreach (int i in swings)
            {
                int count = 0;
                foreach (int j in swings)
                    if (Math.Abs(value(bars[j]) - value(bars[i])) <= tolerance) count++;
                // The first swing always takes the lead because bestCount starts at 0.
                if (count > bestCount || (count == bestCount && value(bars[i]) > value(bars[best])))
                {
                    best = i;
                    bestCount = count;
                }
            }
            // The extreme bar always passes every test, so best is never -1 here.
            double anchor = value(bars[best]);
            double sum = 0, low = double.MaxValue, high = double.MinValue;
            int matches = 0, firstIndex = int.MaxValue;
            foreach (int i in swings)
            {
                double v = value(bars[i]);
                if (Math.Abs(v - anchor) > tolerance) continue;
                sum += v;
                matches++;
                low = Math.Min(low, v);
                high = Math.Max(high, v);
                firstIndex = Math.Min(firstIndex, i);
            }
            return new PriceLevel
            {
                Price = sum / matches,
                Low = low,
                High = high,
                FirstIndex = firstIndex,
                Touches = matches
            };
        }
    }
}
