/*
 * Turns comma-separated text into chart bars, indicator columns and AI trade records. Each public
 * parser splits the text with Rows, takes the first row as the header, finds columns by trimmed,
 * case-insensitive name through Find, and reads cells with Number, which gives NaN for a missing
 * or unparseable cell. Rows lacking required values are skipped, and the result is sorted by time.
 * Input with fewer than two rows gives an empty result.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using CyleNia.TIProGUI.ChartV2.Indicators;

namespace CyleNia.TIProGUI.ChartV2
{
    /// <summary>
    /// CSV parsing for chart bars, indicator tables and AI trades. START is unix seconds;
    /// rows come back sorted ascending. Pure, unit testable.
    /// </summary>
    public static class ChartCsv
    {
        /// <summary>
        /// START, OPEN, HIGH, LOW and CLOSE columns are required; VOLUME is optional and counts as
        /// 0 when absent.
        /// </summary>
        public static List<ChartBar> ParseBars(string csv)
        {
            var bars = new List<ChartBar>();
            if (string.IsNullOrEmpty(csv)) return bars;
            var rows = Rows(csv);
            if (rows.Count < 2) return bars;
            var header = rows[0];
            int start = Find(header, "START"),
                open = Find(header, "OPEN"),
                high = Find(header, "HIGH"),
                low = Find(header, "LOW"),
                close = Find(header, "CLOSE"),
                vol = Find(header, "VOLUME");
            // A missing required column returns an empty list rather than partial bars.
            if (start < 0 || open < 0 || high < 0 || low < 0 || close < 0) return bars;
            for (int i = 1; i < rows.Count; i++)
            {
                var row = rows[i];
                double t = Number(row, start);
                double o = Number(row, open), h = Number(row, high),
                       l = Number(row, low), c = Number(row, close);
                // Writing !(o > 0) also rejects NaN, because any comparison with NaN is false, so
                // blank, zero and negative prices drop the row. The time is only checked for NaN,
                // so a zero or negative START still passes.
                if (double.IsNaN(t) || !(o > 0) || !(h > 0) || !(l > 0) || !(c > 0)) continue;
                double v = vol >= 0 ? Number(row, vol) : 0;
                // The cast to long drops fractional seconds, e.g. 1700000000.9 becomes 1700000000.
                bars.Add(new ChartBar((long)t, o, h, l, c, double.IsNaN(v) ? 0 : v));
            }
            // List.Sort is not stable, so bars with equal TimeT may come out in any order.
            bars.Sort((x, y) => x.TimeT.CompareTo(y.TimeT));
            return bars;
        }

        /// <summary>Same row grammar, any columns.</summary>
        public static IndicatorTable ParseTable(string csv, IList<string> columnNames)
        {
            var table = new IndicatorTable();
            if (string.IsNullOrEmpty(csv)) return table;
            var rows = Rows(csv);
            if (rows.Count < 2) return table;
            var header = rows[0];
            int start = Find(header, "START");
            if (start < 0) return table;
            // Each requested name maps to its header index, or -1 when the header lacks it; such
            // columns are filled with NaN for every row.
            int[] cols = System.Linq.Enumerable.ToArray(
                System.Linq.Enumerable.Select(columnNames, n => Find(header, n)));
            var times = new List<long>();
            var data = new List<double[]>();
            for (int i = 1; i < rows.Count; i++)
            {
                double t = Number(rows[i], start);
                // Only the START cell decides whether a row is kept; other blank cells stay NaN.
                if (double.IsNaN(t)) continue;
                times.Add((long)t);
                double[] d = new double[cols.Length];
                for (int c = 0; c < cols.Length; c++)
                    d[c] = cols[c] < 0 ? double.NaN : Number(rows[i], cols[c]);
                data.Add(d);
            }
            // OrderBy is stable, so rows with equal times keep their input order. The same index
            // order is applied to Times and to every column, which keeps them aligned position by
            // position.
            int[] order = System.Linq.Enumerable.ToArray(System.Linq.Enumerable.OrderBy(
                System.Linq.Enumerable.Range(0, times.Count), i => times[i]));
            table.Times = System.Linq.Enumerable.ToArray(
                System.Linq.Enumerable.Select(order, i => times[i]));
            for (int c = 0; c < cols.Length; c++)
            {
                int column = c;
                // If a name appears twice in columnNames, the later entry overwrites the earlier
                // one under the same key.
                table.Columns[columnNames[c]] = System.Linq.Enumerable.ToArray(
                    System.Linq.Enumerable.Select(order, i => data[i][column]));
            }
            return table;
        }

        /// <summary>AI trade rows. Rows without a valid entry are dropped.</summary>
        public static List<AiTrade> ParseAiTrades(string csv)
        {
            var trades = new List<AiTrade>();
            if (string.IsNullOrEmpty(csv)) return trades;
            var rows = Rows(csv);
            if (rows.Count < 2) return trades;
            var header = rows[0];
            int symbol = Find(header, "SYMBOL"),
                entryTime = Find(header, "ENTRY_TIME"),
                entryPrice = Find(header, "ENTRY_PRICE"),
                exitTime = Find(header, "EXIT_TIME"),
                exitPrice = Find(header, "EXIT_PRICE"),
                isLong = Find(header, "IS_LONG"),
                profit = Find(header, "PROFIT"),
                nonExit = Find(header, "NONEXIT_PROFIT"),
                last = Find(header, "LAST"),
                strategy = Find(header, "STRATEGY_NAME"),
                winRate = Find(header, "STRATEGY_WIN_RATE");
            // Without both entry columns, no trade can be read.
            if (entryTime < 0 || entryPrice < 0) return trades;
            // Reads a numeric cell, giving 0 for an absent column or an unparseable cell, so every
            // optional field defaults to 0.
            Func<string[], int, double> at = (row, i) =>
                i < 0 ? 0 : (double.IsNaN(Number(row, i)) ? 0 : Number(row, i));
            for (int i = 1; i < rows.Count; i++)
            {
                var row = rows[i];
                double t = at(row, entryTime), price = at(row, entryPrice);
                // Rows with a non-positive or unreadable entry time or price are dropped.
                if (t <= 0 || price <= 0) continue;
                trades.Add(new AiTrade
                {
                    Symbol = symbol >= 0 && symbol < row.Length ? row[symbol].Trim() : "",
                    Strategy = strategy >= 0 && strategy < row.Length ? row[strategy].Trim() : "",
                    IsLong = isLong < 0 || double.IsNaN(Number(row, isLong)) || Number(row, isLong) == 1,
                    EntryTimeT = t, EntryPrice = price,
                    ExitTimeT = at(row, exitTime), ExitPrice = at(row, exitPrice),
                    Profit = at(row, profit), NonExitProfit = at(row, nonExit),
                    Last = at(row, last), WinRate = at(row, winRate)
                });
            }
            // List.Sort is unstable, so trades with the same entry time may swap places.
            trades.Sort((x, y) => x.EntryTimeT.CompareTo(y.EntryTimeT));
            return trades;
        }

        /// <summary>
        /// With duplicate header names, the first match wins.
        /// </summary>
        private static int Find(string[] header, string name)
        {
            for (int i = 0; i < header.Length; i++)
                if (string.Equals(header[i].Trim(), name, StringComparison.OrdinalIgnoreCase)) return i;
            return -1;
        }

        private static double Number(string[] row, int index)
        {
            double v;
            // NumberStyles.Float accepts a sign, a decimal point and an exponent, but no thousands
            // separators, so "1,234" reads as NaN.
            return index < row.Length
                && double.TryParse(row[index].Trim(), NumberStyles.Float,
                    CultureInfo.InvariantCulture, out v) ? v : double.NaN;
        }

        /// <summary>
        /// RFC-4180 rows: quotes group, and a quote inside a quoted field is doubled.
        /// Tag labels can hold a comma (strategy names); a naive split shifts every
        /// column after them.
        /// </summary>
        private static List<string[]> Rows(string text)
        {
            // A character-by-character state machine; quoted mode lasts from an opening quote to
            // the next lone quote, so commas and line breaks inside quotes stay part of the field.
            var rows = new List<string[]>();
            var fields = new List<string>();
            var word = new System.Text.StringBuilder();
            bool quoted = false;
            for (int i = 0; i < text.Length; i++)
            {
                char c = text[i];
                if (quoted)
                {
                    if (c == '"')
                    {
                        // A doubled quote adds one literal quote; a single quote ends quoting. A
                        // quote in the middle of an unquoted field also starts quoting, so
                        // ab"c,d"e becomes the one field abc,de.
                        if (i + 1 < text.Length && text[i + 1] == '"') { word.Append('"'); i++; }
                        else quoted = false;
                    }
                    else word.Append(c);
                }
                else if (c == '"')
                    quoted = true;
                else if (c == ',')
                {
                    fields.Add(word.ToString());
                    word.Clear();
                }
                else if (c == '\n' || c == '\r')
                {
                    // CRLF counts as one line end, and a lone CR or LF also ends a row.
                    if (c == '\r' && i + 1 < text.Length && text[i + 1] == '\n') i++;
                    fields.Add(word.ToString());
                    word.Clear();
                    // A blank line yields a single empty field and is skipped, while a line of
                    // bare commas is kept as empty fields.
                    if (fields.Count > 1 || fields[0].Length > 0) rows.Add(fields.ToArray());
                    fields = new List<string>();
                }
                else
                    word.Append(c);
            }
            // Flushes a last line that has no trailing newline.
            if (word.Length > 0 || fields.Count > 0)
            {
                fields.Add(word.ToString());
                rows.Add(fields.ToArray());
            }
            return rows;
        }
    }
}
