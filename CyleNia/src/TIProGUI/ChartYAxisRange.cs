using System;

namespace CyleNia.TIProGUI
{
    /// <summary>
    /// The price axis bounds for a low and a high: the range between them padded by a share of
    /// it above and below, and never below 0. For example 100..110 with 5% padding gives
    /// 99.5..110.5.
    /// </summary>
    public class ChartYAxisRange
    {
        public ChartYAxisRange(double low, double high, double topPaddingRatio = 0.05, double bottomPaddingRatio = 0.05)
        {
            Range = high - low;
            ChartMin = Math.Max(low - Range * bottomPaddingRatio, 0);
            ChartMax = high + Range * topPaddingRatio;
        }

        public double Range { get; private set; }
        public double ChartMin { get; private set; }
        public double ChartMax { get; private set; }
    }
}
