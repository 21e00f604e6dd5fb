namespace CyleNia.TIProGUI
{
    /// <summary>
    /// Names and lengths of a chart timeframe as the chart data request writes them.
    /// </summary>
    public static class ChartTimeframeExtensions
    {
        /// <summary>
        /// Minutes per candle for the minute timeframes; 0 for daily, weekly, monthly and
        /// unspecified, so callers that divide by it must check for zero first.
        /// </summary>
        public static int Minutes(this ChartTimeframe timeframe)
        {
            return Charts.GetMinutesPerCandle(timeframe);
        }

        /// <summary>
        /// Compact candle size: "D", "W" and "M" for daily, weekly and monthly, the minute count
        /// ("1" … "60") for the minute timeframes, and "" for unspecified.
        /// </summary>
        public static string ShortName(this ChartTimeframe timeframe)
        {
            switch (timeframe)
            {
                case ChartTimeframe.Daily:
                    return "D";
                case ChartTimeframe.Weekly:
                    return "W";
                case ChartTimeframe.Monthly:
                    return "M";
            }
            int minutes = timeframe.Minutes();
            return minutes == 0 ? "" : minutes.ToString();
        }
    }
}
