using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using CyleNia.MiscSupport;
using CyleNia.ZenbeLio;

namespace CyleNia.TIProGUI.MarketExplorerV2
{
    // What a linked chart is handed for a row: the symbol, and the indicators
    // the row asks for.
    public static class MeLinkData
    {
        // A column named `AVWAP_DYNAMIC <column>` asks for an AVWAP line anchored
        // at the time in that column.
        public const string AvwapMacro = "AVWAP_DYNAMIC";

        // A column whose name holds this asks for the go level indicator.
        public const string GoLevelMacro = "GO_LEVEL";

        public const string AvwapDatesKey = "Chart_AvwapIndicatorDatesToAdd";
        public const string GoLevelKey = "Chart_AddGoNoGoIndicator";

        // The last second of 9999; anything larger is not a usable time.
        private const double LastTimeT = 253402300799d;

        public static RowData For(RowData row)
        {
            var link = new RowData();
            link.Data["SYMBOL"] = CommonAlertFields.GetSymbol(row, "");
            var dates = AvwapDates(row);
            if (dates.Count > 0)
                link.Data[AvwapDatesKey] = dates;
            if (HasGoLevel(row))
                link.Data[GoLevelKey] = true;
            return link;
        }

        // Whether any column name of the row holds the go level macro.
        public static bool HasGoLevel(RowData row)
        {
            // Matched anywhere in the name, case-sensitively.
            return row.Data.Keys.Any(key => key != null && key.ToString().Contains(GoLevelMacro));
        }

        // The times a chart should anchor AVWAP lines at. Every column named by an
        // `AVWAP_DYNAMIC <column>` macro is a source; `START` stands for start_time.
        public static List<DateTime> AvwapDates(RowData row)
        {
            var dates = new List<DateTime>();
            foreach (object key in row.Data.Keys.ToList())
            {
                string text = key?.ToString() ?? "";
                if (!text.Contains(AvwapMacro))
                    continue;
                // Only a name of exactly two space-separated parts counts, so extra spaces make
                // the column ignored.
                string[] parts = text.Split(' ');
                if (parts.Length != 2)
                    continue;
                string column = parts[1].Trim();
                if (column.Length == 0)
                    continue;
                if (column.ToUpperInvariant() == "START")
                    column = "start_time";
                string value = ValueOf(row, column);
                // Values that are not a positive, in-range count of seconds are skipped rather
                // than failing.
                DateTime? when = !string.IsNullOrWhiteSpace(value) ? FromUnixTimeText(value) : null;
                if (when.HasValue)
                    dates.Add(when.Value);
            }
            return dates;
        }

        private static string ValueOf(RowData row, string column)
        {
            foreach (KeyValuePair<object, object> pair in row.Data)
                if (string.Equals(pair.Key?.ToString().Trim(), column.Trim(), StringComparison.OrdinalIgnoreCase))
                    return pair.Value?.ToString();
            return null;
        }

        // Seconds since 1970.
        public static DateTime? FromUnixTimeText(string text)
        {
            if (!double.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out double seconds))
                return null;
            if (double.IsNaN(seconds) || double.IsInfinity(seconds) || seconds <= 0 || seconds > LastTimeT)
                return null;
            // Fractional seconds are rounded to the nearest whole second.
            return ServerFormats.FromTimeT(Convert.ToInt64(seconds));
        }
    }
}
