/*
 * Turns a short timeframe label into a ChartTimeframe value by testing it against a fixed list of
 * labels in order and returning the first match.
 */
using CyleNia.ZenbeLio;

namespace CyleNia.TIProGUI
{
    public static class ChartTimeframeMapper
    {
        /// <summary>
        /// Matching ignores case. Any text not listed, such as "4h", maps to Unspecified and does
        /// not throw.
        /// </summary>
        public static ChartTimeframe MapFromString(string value)
        {
            // Minute labels are matched whole, so "1" or "1min" falls through to Unspecified.
            if (value.EqualsIgnoreCase("1m")) return ChartTimeframe.OneMinute;
            if (value.EqualsIgnoreCase("2m")) return ChartTimeframe.TwoMinute;
            if (value.EqualsIgnoreCase("3m")) return ChartTimeframe.ThreeMinute;
            if (value.EqualsIgnoreCase("5m")) return ChartTimeframe.FiveMinute;
            if (value.EqualsIgnoreCase("10m")) return ChartTimeframe.TenMinute;
            if (value.EqualsIgnoreCase("15m")) return ChartTimeframe.FifteenMinute;
            if (value.EqualsIgnoreCase("30m")) return ChartTimeframe.ThirtyMinute;
            if (value.EqualsIgnoreCase("60m")) return ChartTimeframe.SixtyMinute;
            // Daily and weekly each accept a one-letter and a full-word form, so "D" and "Daily"
            // both give Daily.
            if (value.EqualsIgnoreCase("d") || value.EqualsIgnoreCase("daily")) return ChartTimeframe.Daily;
            if (value.EqualsIgnoreCase("w") || value.EqualsIgnoreCase("weekly")) return ChartTimeframe.Weekly;
            return ChartTimeframe.Unspecified;
        }
    }

   
}
