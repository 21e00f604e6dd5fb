/*
 * Reads one earnings value in two parts: the whole part counts business days from the data date,
 * and the quarter fraction picks the market session. Text joins the two into one upper-case label.
 */
using System;
using System.Globalization;

namespace CyleNia.TIProGUI.ChartV2
{
    public static class StockPanelEarnings
    {
        public const string Code = "EarningD";

        public static bool IsEarnings(string code)
        {
            return string.Equals(code, Code, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Lower bounds are inclusive and upper bounds exclusive, so 2 is Near and 4 is None; NaN
        /// fails every comparison and also gives None.
        /// </summary>
        public static StockPanelHeat HeatOf(double value)
        {
            if (-0.25 <= value && value < 2) return StockPanelHeat.Soon;
            if (2 <= value && value < 4) return StockPanelHeat.Near;
            return StockPanelHeat.None;
        }

        // the value's fraction carries the market session
        public static string MarketOf(double value)
        {
            // Rounding the hundredths absorbs binary error: 1.25 gives 25, PRE-MKT; -0.25 gives
            // -25, POST-MKT; a whole number gives 0, MKT-HRS.
            int hundredths = (int)Math.Round((value - Math.Truncate(value)) * 100);
            switch (hundredths)
            {
                case 25: case -75: return "PRE-MKT";
                case 75: case -25: return "POST-MKT";
                default: return "MKT-HRS";
            }
        }

        public static DateTime DateOf(double value, DateTime dataDate)
        {
            int days = (int)Math.Truncate(value);
            // A negative value with a fraction counts one extra business day back, so -0.25 is one
            // business day before the data date.
            return AddBusinessDays(dataDate.Date, value < days ? days - 1 : days);
        }

        /// <summary>
        /// Only Saturdays and Sundays are skipped, and zero days returns the date unchanged even if
        /// it falls on a weekend.
        /// </summary>
        public static DateTime AddBusinessDays(DateTime date, int days)
        {
            int step = days < 0 ? -1 : 1;
            int remaining = Math.Abs(days);
            while (remaining > 0)
            {
                date = date.AddDays(step);
                if (date.DayOfWeek != DayOfWeek.Saturday && date.DayOfWeek != DayOfWeek.Sunday)
                    remaining--;
            }
            return date;
        }

        public static string Text(double value, DateTime dataDate, CultureInfo culture)
        {
            culture = culture ?? CultureInfo.CurrentCulture;
            // Day-first cultures get "d MMM" and others get "MMM d", so the label follows the
            // culture's month-day order.
            string pattern = culture.DateTimeFormat.MonthDayPattern.StartsWith("d", StringComparison.Ordinal)
                ? "d MMM" : "MMM d";
            return DateOf(value, dataDate).ToString(pattern, culture).ToUpper(culture)
                + " " + MarketOf(value);
        }
    }
}
