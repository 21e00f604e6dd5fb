using System;
using System.Collections.Generic;
using System.Windows;

namespace CyleNia.TIProGUI.ChartV2
{
    /// <summary>
    /// A straight line fitted to the closes, measured from the slot of its first point.
    /// </summary>
    public struct TrendResult
    {
        /// <summary>The slot of the first point.</summary>
        public double FirstSlot;
        public double Slope;
        public double Intercept;

        public double At(double slot)
        {
            return Intercept + Slope * (slot - FirstSlot);
        }
    }

    /// <summary>
    /// The chart's studies: the value area and point of control of the visible bars, the linear regression trend
    /// of the closes, and the anchored volume-weighted average price.
    /// </summary>
    public static class ChartStudies
    {
        // The profile spreads each bar over 64 price bins: a quarter of its amount over the whole high-low range,
        // the rest over its body.
        public const int ValueAreaBuckets = 64;
        public const double ValueAreaShare = 0.7;     // The share of the amount the value area holds.
        public const double WickShare = 0.25;         // The share of a bar's amount spread over its whole range.

        /// <summary>
        /// The value area of the bars first..last: the point of control is the bin with the most amount, and the area
        /// grows from it toward the larger neighbouring bin until it holds 70% of the amount.
        /// </summary>
        /// <returns>Null when there is no profile.</returns>
        public static ValueAreaResult? ValueArea(IList<ChartBar> bars, int first, int last, bool byTime)
        {
            // Bars without a range or any amount yield no profile.
            if (bars == null || first < 0 || last >= bars.Count || last < first) return null;
            double min = double.MaxValue, max = double.MinValue, total = 0;
            for (int i = first; i <= last; i++)
            {
                min = Math.Min(min, bars[i].Low);
                max = Math.Max(max, bars[i].High);
                total += byTime ? 1 : bars[i].Volume;
            }
            if (max <= min || total <= 0) return null;
            // Each bin is one 64th of the high-low range: 10 to 10.64 gives bins of 0.01.
            double height = (max - min) / ValueAreaBuckets;
            var buckets = new double[ValueAreaBuckets];
            for (int i = first; i <= last; i++)
            {
                ChartBar b = bars[i];
                double amount = byTime ? 1 : b.Volume;
                // Bars with no volume add nothing when weighing by volume; by time every bar
                // weighs 1.
                if (amount <= 0) continue;
                Spread(buckets, min, height, b.Low, b.High, amount * WickShare);
                Spread(buckets, min, height, Math.Min(b.Open, b.Close), Math.Max(b.Open, b.Close), amount * (1 - WickShare));
            }
            // The point of control is the bin with the most amount.
            int poc = 0;
            // A tie keeps the lower bin.
            for (int i = 1; i < ValueAreaBuckets; i++) if (buckets[i] > buckets[poc]) poc = i;
            if (buckets[poc] <= 0) return null;
            // Grow from the point of control until the area holds its share.
            double target = total * ValueAreaShare;
            double sum = buckets[poc];
            int low = poc, high = poc;
            while (sum < target && (low > 0 || high < ValueAreaBuckets - 1))
            {
                // A missing side reads as -1 so the other side is taken even when its bin is
                // empty.
                double belowVolume = low > 0 ? buckets[low - 1] : -1;
                double aboveVolume = high < ValueAreaBuckets - 1 ? buckets[high + 1] : -1;
                // Equal neighbours grow downward.
                if (aboveVolume > belowVolume) sum += buckets[++high];
                else sum += buckets[--low];
            }
            return new ValueAreaResult
            {
                Low = min + low * height,
                High = min + (high + 1) * height,
                Poc = min + (poc + 0.5) * height
            };
        }

        /// <summary>
        /// Spread a weight evenly over the bins from low to high.
        /// </summary>
        private static void Spread(double[] buckets, double min, double height, double low, double high, double weight)
        {
            if (weight <= 0) return;
            // The top of the range gives position 64 and is clamped into the last bin.
            int firstBin = Bucket((low - min) / height), lastBin = Bucket((high - min) / height);
            // A bar inside one bin puts all its weight there.
            double share = weight / (lastBin - firstBin + 1);
            for (int i = firstBin; i <= lastBin; i++) buckets[i] += share;
        }

        private static int Bucket(double position)
        {
            return Math.Max(0, Math.Min(ValueAreaBuckets - 1, (int)position));
        }

        /// <summary>
        /// The least-squares line of the closes first..last against the bars' slots.
        /// </summary>
        /// <returns>Null with fewer than three bars or when the slots give no direction.</returns>
        public static TrendResult? Trend(IList<ChartBar> bars, IList<long> slots, int first, int last)
        {
            if (bars == null || slots == null || first < 0 || last >= bars.Count || last >= slots.Count || last - first + 1 < 3)
                return null;
            double n = last - first + 1;
            double sx = 0, sy = 0, sxy = 0, sxx = 0;
            // Slots are taken from the first so the squares stay small and the sums keep their
            // precision.
            double origin = slots[first]; // Slots are measured from the first one.
            for (int i = first; i <= last; i++)
            {
                double x = slots[i] - origin, y = bars[i].Close;
                sx += x;
                sy += y;
                sxy += x * y;
                sxx += x * x;
            }
            double denominator = n * sxx - sx * sx;
            // All slots equal leave no slope, and the line is refused.
            if (Math.Abs(denominator) < 1e-9) return null;
            double slope = (n * sxy - sx * sy) / denominator;
            double intercept = (sy - slope * sx) / n;
            return new TrendResult { FirstSlot = origin, Slope = slope, Intercept = intercept };
        }

        /// <summary>
        /// The running volume-weighted average of the typical price (high + low + close) / 3 from a bar on.
        /// </summary>
        /// <param name="from">The bar the average starts at; the bars before it get NaN.</param>
        public static double[] AnchoredVwap(IList<ChartBar> bars, int from)
        {
            var result = new double[bars?.Count ?? 0];
            double sum = 0, volume = 0, current = double.NaN;
            for (int i = 0; i < result.Length; i++)
            {
                // A zero-volume bar keeps the previous average; before any volume it stays NaN.
                if (i >= from && bars[i].Volume > 0)
                {
                    sum += (bars[i].High + bars[i].Low + bars[i].Close) / 3 * bars[i].Volume;
                    volume += bars[i].Volume;
                    current = sum / volume;
                }
                // A negative from anchors at the first bar.
                result[i] = i >= from ? current : double.NaN;
            }
            return result;
        }
    }
}
