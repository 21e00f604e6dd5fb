using System;
using System.Collections.Generic;
using System.Linq;

namespace CyleNia.TIProGUI.ChartV2
{
    /// <summary>
    /// Which metrics a metric-table panel shows. Each is kept as a metric code from the
    /// server's catalogue. A single stock metric measures a stock. An option metric measures
    /// a stock's option chain instead.
    /// </summary>
    public static class StockPanelDefaults
    {
        private sealed class Slot
        {
            /// <summary>Tried first, most usable first.</summary>
            public string[] Codes;

            /// <summary>Descriptions tried when no code matches.</summary>
            public string[] Names;
        }

        /// <summary>
        /// Twelve rows, each mapped onto the closest metric the server's catalogue contains:
        /// first by code, then by description. A row with no match stays out.
        /// </summary>
        private static readonly Slot[] Slots = new Slot[]
        {
            new Slot { Codes = new[] { "Revenue" },        Names = new[] { "Revenue" } },
            new Slot { Codes = new[] { "Cash" },           Names = new[] { "Cash" } },
            new Slot { Codes = new[] { "Debt" },           Names = new[] { "Current Debt", "Debt" } },
            new Slot { Codes = new[] { "EPS" },            Names = new[] { "Earnings Per Share", "EPS" } },
            new Slot { Codes = new[] { "Float" },          Names = new[] { "Float" } },
            new Slot { Codes = new[] { "SFloat" },         Names = new[] { "Short Float %", "Short Float" } },
            new Slot { Codes = new string[0],              Names = new[] { "Days to Cover", "Days To Cover" } },
            new Slot { Codes = new string[0],              Names = new[] { "Shares Outstanding" } },
            new Slot { Codes = new[] { "EarningD" },       Names = new[] { "Earnings Date" } },
            new Slot { Codes = new[] { "MCap" },           Names = new[] { "Market Cap" } },
            new Slot { Codes = new string[0],              Names = new[] { "Dollar Volume" } },
            new Slot { Codes = new[] { "R5D" },            Names = new[] { "Position in 5 Day Range", "Position in 5 Day Rng" } }
        };

        /// <summary>
        /// The option chain metrics, in the order the panel shows them.
        /// </summary>
        public static readonly string[] OptionCodes = { "PTV", "CTV", "PCTV", "PCPV", "PCR" };

        /// <summary>
        /// The panel's built-in default codes, used when there is no catalogue yet or too few
        /// slots match it.
        /// </summary>
        public static readonly string[] SingleStockCodes = { "MCap", "Revenue", "Cash", "Debt", "EPS", "EarningD", "SFloat", "R5D", "UpJan1P", "R60M", "U20DP", "RY" };

        /// <summary>The display names for those five codes.</summary>
        public static string OptionName(string code)
        {
            // A null code reads as empty, and matching ignores case, so "ptv" and "PTV" give the
            // same name. Any code outside the five gives an empty string, not null.
            switch ((code ?? "").ToUpperInvariant())
            {
                case "PTV": return "Put Volume Today";
                case "CTV": return "Call Volume Today";
                case "PCTV": return "Options Volume Today (Contracts)";
                case "PCPV": return "Options Volume Today (%)";
                case "PCR": return "Put/Call Ratio";
                default: return "";
            }
        }

        /// <summary>
        /// The codes a stock's panel starts with, matched against the catalogue the server
        /// actually returned. Without a catalogue, the built-in defaults.
        /// </summary>
        public static List<string> Resolve(IList<StockMetricInfo> catalog)
        {
            var codes = new List<string>();
            // With no catalogue there is nothing to match against, so the built-in list comes back
            // whole and unchecked.
            if (catalog == null || catalog.Count == 0)
                return new List<string>(SingleStockCodes);
            foreach (var slot in Slots)
            {
                StockMetricInfo match = null;
                // Codes are tried before descriptions, because a code is exact and a description
                // can vary between catalogues. Within each list the first hit wins.
                foreach (var code in slot.Codes)
                {
                    match = catalog.FirstOrDefault(m => string.Equals(m.Code, code, StringComparison.OrdinalIgnoreCase));
                    if (match != null) break;
                }
                if (match == null)
                    foreach (var name in slot.Names)
                    {
                        // Descriptions are trimmed and compared ignoring case, so " market cap"
                        // still matches "Market Cap".
                        match = catalog.FirstOrDefault(m => string.Equals((m.Description ?? "").Trim(), name, StringComparison.OrdinalIgnoreCase));
                        if (match != null) break;
                    }
                // Two slots can land on the same catalogue entry, for example "Debt" by code and
                // by description. The code is kept once, in the place of its first slot.
                if (match != null && !codes.Contains(match.Code, StringComparer.OrdinalIgnoreCase))
                    codes.Add(match.Code);
            }
            // Four or more matches count as a usable panel. Below that the built-in list is tried
            // instead.
            if (codes.Count >= 4)
                return codes;
            // The built-in default, kept only where the catalogue has the metric.
            var fallback = SingleStockCodes.Where(c => catalog.Any(m => string.Equals(m.Code, c, StringComparison.OrdinalIgnoreCase))).ToList();
            // When the catalogue has none of the built-in codes either, the few matches found so
            // far are returned, and these may be an empty list.
            return fallback.Count > 0 ? fallback : codes;
        }
    }
}
