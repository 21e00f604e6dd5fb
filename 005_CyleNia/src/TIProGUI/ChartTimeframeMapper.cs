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
            if (value.EqualsIgnoreCase("1m")) return ChartTimeframe.M1;
            if (value.EqualsIgnoreCase("2m")) return ChartTimeframe.M2;
            if (value.EqualsIgnoreCase("3m")) return ChartTimeframe.M3;
            if (value.EqualsIgnoreCase("5m")) return ChartTimeframe.M5;
            if (value.EqualsIgnoreCase("10m")) return ChartTimeframe.M10;
            if (value.EqualsIgnoreCase("15m")) return ChartTimeframe.M15;
            if (value.EqualsIgnoreCase("30m")) return ChartTimeframe.M30;
            if (value.EqualsIgnoreCase("60m")) return ChartTimeframe.M60;
            if (value.EqualsIgnoreCase("d") || value.EqualsIgnoreCase("daily")) return ChartTimeframe.D;
            if (value.EqualsIgnoreCase("w") || value.EqualsIgnoreCase("weekly")) return ChartTimeframe.W;
            return ChartTimeframe.Unspecified;
        }
    }

   
}
