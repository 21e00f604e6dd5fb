/*
 * Turns rows tagged as coming from a history run into chart alert markers. MarkHistoryRun tags a
 * row by storing a private key in its Data map, and FromRow returns null for any row without that
 * tag. The sendManager overload looks up general info and passes its name and color lookups as
 * delegates to the core overload. The core overload drops trade rows and rows lacking an alert
 * code or a positive time. Any exception while reading a row yields null instead of a marker.
 */
using System;
using CyleNia.MiscSupport;
using CyleNia.ZenbeLio.Interfaces;
using CyleNia.ZenbeLio;

namespace CyleNia.TIProGUI.ChartV2
{
    /// <summary>
    /// Converts alert rows that came from a history run into chart markers.
    /// </summary>
    public static class ChartLinkedAlertReader
    {
        /// <summary>
        /// A private object instance is the key, so no string-keyed access can set or read the tag;
        /// only the key's presence is checked, never its value.
        /// </summary>
        private static readonly object HistoryRunKey = new object();

        public static void MarkHistoryRun(RowData row)
        {
            if (row != null) row.Data[HistoryRunKey] = true;
        }

        public static bool IsFromHistoryRun(RowData row)
        {
            return row != null && row.Data.ContainsKey(HistoryRunKey);
        }

        public static ChartLinkedAlert FromRow(RowData row, string symbol, ISendManager sendManager)
        {
            if (!IsFromHistoryRun(row)) return null;
            GeneralInfo info = null;
            // If the info lookup throws or returns null, the delegate-free overload is used,
            // giving an empty Name and Unknown direction.
            try { info = GuiEnvironment.GetGeneralInfo(sendManager); } catch (Exception) { }
            if (info == null) return FromRow(row, symbol, null, null);
            return FromRow(row, symbol, info.GetAlertName,
                delegate (string code) { return DirectionOf(info.GetAlertColor(code)); });
        }

        public static ChartLinkedAlert FromRow(RowData row, string symbol,
            Func<string, string> nameOf, Func<string, AlertDirection> directionOf)
        {
            if (row == null) return null;
            try
            {
                // Rows flagged as trades belong to ChartLinkedTradeReader and produce no alert
                // marker.
                if (row.GetAsInt("IS_TRADE", null, 0) == 1) return null;
                string code = CommonAlertFields.GetAlertType(row, "");
                if (string.IsNullOrEmpty(code)) return null;
                long time = CommonAlertFields.GetTimeT(row);
                if (time <= 0) return null;
                // A non-blank symbol argument overrides the row's own symbol; either way it is
                // trimmed and upper-cased, so " aapl " becomes "AAPL".
                string thread = string.IsNullOrWhiteSpace(symbol) ? CommonAlertFields.GetSymbol(row, "") : symbol;
                return new ChartLinkedAlert
                {
                    Symbol = (thread ?? "").Trim().ToUpperInvariant(),
                    Code = code, Name = nameOf == null ? "" : (nameOf(code) ?? ""), TimeT = time,
                    Price = CommonAlertFields.GetPrice(row, 0), Direction = directionOf == null ? AlertDirection.Unknown : directionOf(code)
                };
            }
            catch (Exception) { return null; }
        }

        public static AlertDirection DirectionOf(AlertColorType color)
        {
            switch (color)
            {
                case AlertColorType.NEUTRAL: return AlertDirection.Neutral;
                case AlertColorType.BEARISH: return AlertDirection.Bearish;
                case AlertColorType.BULLISH: return AlertDirection.Bullish;
                // Any other color value maps to Unknown.
                default: return AlertDirection.Unknown;
            }
        }
    }
}
