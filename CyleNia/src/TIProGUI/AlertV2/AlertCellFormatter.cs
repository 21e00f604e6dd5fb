using System;
using CyleNia.MiscSupport;
using CyleNia.ZenbeLio;

namespace CyleNia.TIProGUI.AlertV2 {
    /// <summary>
    /// Picks the description an alert shows. The server sends two and a row has one.
    /// </summary>
    /// <remarks>
    /// The worked copy is shown when the work produced something; otherwise the server's own
    /// description, or nothing when there is none. The pair is handled here, once, rather than in
    /// the code that draws the column.
    /// </remarks>
    public static class AlertDescriptionChoice {
        /// <param name="formatted">The worked description, or null when there is nothing to fold.</param>
        /// <param name="formattedIsWhole">True when the work added something - there is something to show at all.</param>
        /// <param name="serverDescription">The server's own description, in full. Never changed.</param>
        public static string Pick(string formatted, bool formattedIsWhole, string serverDescription) {
            // An empty worked copy falls back even when the flag is set, and a null server
            // description becomes "" so a cell never gets null.
            return (formattedIsWhole && !string.IsNullOrEmpty(formatted)) ? formatted : (serverDescription ?? "");
        }
    }

    /// <summary>
    /// The alert window's description work, and the formatting of every cell the listener leaves raw.
    /// </summary>
    /// <remarks>
    /// A value is read by its wire name with <c>GetAsString</c>, which only ever returns what the
    /// server actually sent, and is then formatted from the column's format.
    /// </remarks>
    public sealed class AlertCellFormatter {
        private readonly GeneralInfo _info;
        private readonly DescriptionFormatter _description = new DescriptionFormatter();

        public AlertCellFormatter(GeneralInfo info) {
            _info = info;
        }

        /// <summary>The text for one column of one row, as the grid should show it.</summary>
        public string Format(ColumnInfo column, RowData row) {
            // A missing value or a null result both become "", so the branches below never see
            // null.
            string raw = row.GetAsString(column.WireName, "") ?? "";

            switch (column.InternalCode) {
                case "D_Desc": {
                    // Build the highlighted copy once.
                    string alt = _description.FormatAltDescription(row);
                    // The flag is true only for non-empty text that FormatApplied accepts;
                    // otherwise the server's description is shown.
                    return AlertDescriptionChoice.Pick(alt, alt != "" && _description.FormatApplied(alt), row.GetAsString(CommonAlertFields.DESCRIPTION, ""));
                }
                case "D_Type":
                    // Left blank.
                    return "";
                case "D_Quality":
                    return CommonAlertFields.GetQualityString(row, "");
                default:
                    // The Last Alert Icon column is alert quality too, but its format name isn't the
                    // internal code's, so match the format as well.
                    if (column.Format == "alert quality")
                        return CommonAlertFields.GetQualityString(row, "");
                    break;
            }

            // Runs after the switch, so an exchange column whose internal code matched a case
            // above never reaches it.
            if (column.Graphics == "Exch") {
                // Falls back to the raw code rather than a blank if the table hasn't the name.
                return _info.GetShortExchangeName(raw, null) ?? raw;
            }

            if (column.InternalCode == "D_Time" || column.Format == "t" || column.Format == "shortdate"
                || column.Format == "OptimizedDate") {
                // The server's own time. Shown raw if it doesn't decode.
                DateTime? time = ServerFormats.DecodeServerTime(raw);
                // Only a value that decodes is reformatted with the alert date format; anything
                // else is shown exactly as the server sent it.
                return time.HasValue ? time.Value.ToString(GuiEnvironment.AlertDateTimeFormat) : raw;
            }

            if (column.Format == "percent" || column.Format == "dollars" || column.Format == "p" || IsDigits(column.Format)) {
                double value;
                // A numeric column whose value won't parse is shown blank rather than as raw text.
                if (!ServerFormats.TryParse(raw, out value)) return "";
                if (column.Format == "percent") return value.ToString("N2") + "%";
                if (column.Format == "dollars") return "$" + value.ToString("N2");
                if (column.Format == "p")
                    return value.ToString(row.GetAsString("four_digits", "") == "1" ? "N4" : "N2");
                int digits;
                ServerFormats.TryParse(column.Format, out digits);
                // A digit-count format is clamped to 0..7, so "9" shows seven decimals and "-1"
                // shows none.
                return value.ToString("N" + Math.Max(0, Math.Min(7, digits)));
            }

            return raw;
        }

        private static bool IsDigits(string format) {
            int unused;
            return ServerFormats.TryParse(format, out unused);
        }

        /// <summary>Numbers and money line up at the right, everything else at the left.</summary>
        public static bool IsRightAligned(ColumnInfo column) {
            return column.IsNumeric() || column.Format == "percent" || column.Format == "dollars";
        }
    }
}
