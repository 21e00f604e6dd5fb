using System;
using System.Collections.Generic;
using System.Linq;
using CyleNia.MiscSupport;
using CyleNia.ZenbeLio;

namespace CyleNia.TIProGUI.TopListV2
{
    /// <summary>
    /// Which column the race cards display. Pure, so it's testable apart from
    /// any window or data connection.
    /// </summary>
    public static class TopListRace
    {
        /// <summary>
        /// The gap codes are matched ignoring case, but Find matches InternalCode exactly.
        /// </summary>
        static readonly HashSet<string> GapCodes = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            "GUP", "GUD", "GUR"
        };

        /// <summary>
        /// The numeric column the server sorts by, or else the one sorted on locally.
        /// Columns that are fixed for the day are never chosen.
        /// </summary>
        public static ColumnInfo Metric(IList<ColumnInfo> columns, string serverSort, string localSort)
        {
            // The server's sort wins whenever it is numeric and moves during the day; the local
            // sort is only a fallback.
            ColumnInfo server = Find(columns, serverSort);
            if (server != null && server.IsNumeric() && !FixedForTheDay(server))
            {
                return server;
            }
            ColumnInfo local = Find(columns, localSort);
            if (local != null && local.IsNumeric() && !FixedForTheDay(local))
            {
                return local;
            }
            // Null when neither sort names a usable column; the caller has to handle no metric.
            return null;
        }

        /// <summary>
        /// Matches a saved code against WireName with any leading "c_" removed, so "c_Price" and
        /// "Price" both match a saved "Price". The first match wins.
        /// </summary>
        public static ColumnInfo Saved(IList<ColumnInfo> columns, string savedCode)
        {
            if (!string.IsNullOrEmpty(savedCode) && columns != null)
            {
                return columns.FirstOrDefault(c => c?.WireName != null
                    && (c.WireName.StartsWith("c_") ? c.WireName.Substring(2) : c.WireName) == savedCode);
            }
            return null;
        }

        /// <summary>
        /// Columns that do not move during the day.
        /// </summary>
        public static bool FixedForTheDay(ColumnInfo column)
        {
            if (column == null)
            {
                return false;
            }
            // A null code is looked up as an empty string, which is not in the set.
            if (GapCodes.Contains(column.InternalCode ?? ""))
            {
                return true;
            }
            // The column named Gap.
            return string.Equals((column.Description ?? "").Trim(), "Gap", StringComparison.OrdinalIgnoreCase);
        }

        static ColumnInfo Find(IList<ColumnInfo> columns, string code)
        {
            if (!string.IsNullOrEmpty(code) && columns != null)
            {
                return columns.FirstOrDefault(c => c != null && c.InternalCode == code);
            }
            return null;
        }
    }
}
