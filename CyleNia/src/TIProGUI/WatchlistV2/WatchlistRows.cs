using System;
using System.Collections.Generic;
using System.Linq;
using CyleNia.TIProGUI.AlertV2;
using CyleNia.ZenbeLio;

namespace CyleNia.TIProGUI.WatchlistV2
{
    /// <summary>
    /// Puts a screener result into the saved watchlist's order, and fills in the symbols the
    /// screener did not send with placeholder rows, so they stay on the screen with no data.
    /// </summary>
    public static class WatchlistRows
    {
        /// <summary>
        /// <paramref name="order"/> is the watchlist in model order; each placeholder
        /// carries the symbol in the symbol column and nothing else, so a half-built row is
        /// never mistaken for data.
        /// </summary>
        public static List<AlertRowV2> Arrange(IReadOnlyList<string> order,
                                               IEnumerable<AlertRowV2> data,
                                               int columnCount, int symbolColumn)
        {
            // Ignore case here though the model is Ordinal, so a server row in different case
            // still matches; model symbols differing only by case share one row.
            Dictionary<string, AlertRowV2> bySymbol = new Dictionary<string, AlertRowV2>(StringComparer.OrdinalIgnoreCase);
            if (data != null)
                foreach (AlertRowV2 row in data)
                    if (row != null && !string.IsNullOrEmpty(row.Symbol) && !bySymbol.ContainsKey(row.Symbol))
                        bySymbol[row.Symbol] = row;   //first wins

            // One row per model symbol, in order; screener rows for symbols not in the watchlist
            // are dropped.
            List<AlertRowV2> rows = new List<AlertRowV2>(order.Count);
            foreach (string symbol in order)
            {
                AlertRowV2 row;
                if (bySymbol.TryGetValue(symbol, out row))
                {
                    // The same row object is returned for each match and its Symbol is overwritten
                    // with the model's spelling.
                    row.Symbol = symbol;  //preserve the exact case
                    rows.Add(row);
                }
                else
                    rows.Add(Placeholder(symbol, columnCount, symbolColumn));
            }
            return rows;
        }

        /// <summary>
        /// Puts the fast lists' current numbers into a rows list <em>in place</em>, keyed by
        /// symbol. Deliberately not a view rebuild: the row objects themselves stay as they
        /// are. Only non-empty value cells are copied, and never the symbol column.
        /// </summary>
        public static void Overlay(IList<AlertRowV2> rows, IReadOnlyDictionary<string, AlertRowV2> fast, int symbolColumn)
        {
            if (rows == null || fast == null || fast.Count == 0) return;
            foreach (AlertRowV2 row in rows)
            {
                if (row == null || row.Cells == null || string.IsNullOrEmpty(row.Symbol)) continue;
                AlertRowV2 live;
                if (!fast.TryGetValue(row.Symbol, out live) || live == null || live.Cells == null) continue;
                // Same object means copying would change nothing.
                if (ReferenceEquals(row, live)) continue;   //already the same cell array: nothing to copy
                int count = Math.Min(row.Cells.Length, live.Cells.Length);
                for (int c = 0; c < count; c++)
                {
                    // The symbol cell is skipped so Arrange's exact case stays put.
                    if (c == symbolColumn) continue;        //the symbol column is what the row IS, not a value
                    string value = live.Cells[c];
                    // Empty live values never blank out a number the row already has.
                    if (!string.IsNullOrEmpty(value))
                        row.Cells[c] = value;
                }
            }
        }

        /// <summary>A row for a watchlist symbol the screener did not return: only the symbol
        /// column filled, no direction, and no source row</summary>
        public static AlertRowV2 Placeholder(string symbol, int columnCount, int symbolColumn)
        {
            // A negative count gives an empty row; an out-of-range symbol column leaves only
            // Symbol set.
            string[] cells = new string[Math.Max(0, columnCount)];
            // Filled with "" rather than null so cells read as empty text.
            for (int i = 0; i < cells.Length; i++) cells[i] = "";
            if (symbolColumn >= 0 && symbolColumn < cells.Length) cells[symbolColumn] = symbol;
            return new AlertRowV2 { Cells = cells, Symbol = symbol, Direction = AlertColorType.empty };
        }

        /// <summary>True for a watchlist symbol the screener did not return (no source row)</summary>
        public static bool IsPlaceholder(AlertRowV2 row) { return row != null && (object)row.Source == null; }
    }
}
