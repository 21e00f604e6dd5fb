using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using LumenWorks.Framework.IO.Csv;
using CyleNia.MiscSupport;

namespace CyleNia.TIProGUI.OddsMakerClassic
{
    /// <summary>
    /// One trade, ready to be reasoned about. Has not been decided yet whether it
    /// counts — that is for the caller to filter.
    /// </summary>
    public sealed class OmTrade
    {
        public OmTrade(OddsMakerTradeRecord record, DateTime entryDay, DateTime exitDay)
        {
            Record     = record;
            EntryDay   = entryDay.Date;
            ExitDay    = exitDay.Date;
            Shares     = 1;
        }

        public OddsMakerTradeRecord Record { get; private set; }

        public string   Symbol     { get { return Record.Symbol ?? ""; } }
        public DateTime EntryTime  { get { return Record.EntryTime; } }
        public DateTime ExitTime   { get { return Record.ExitTime; } }
        public DateTime EntryDay   { get; private set; }   // in exchange time
        public DateTime ExitDay    { get; private set; }   // in exchange time
        public double   EntryPrice { get { return Record.EntryPrice; } }
        public double   ExitPrice  { get { return Record.ExitPrice; } }
        public bool     IsLong     { get { return Record.Long; } }
        public string   ExitReason { get { return Record.ExitReason ?? ""; } }
        public int      Shares     { get { return Record.Shares; } set { Record.Shares = value; } }

        /// <summary>Profit on one share, before anything is paid.</summary>
        public double MovePerShare { get { return IsLong ? ExitPrice - EntryPrice : EntryPrice - ExitPrice; } }
        public double MovePercent  { get { return EntryPrice == 0 ? 0 : MovePerShare / EntryPrice * 100; } }

        public double Gross { get { return MovePerShare * Shares; } }

        public double Net(double roundTripCommission, double slippagePerShare)
        {
            return Gross - roundTripCommission - slippagePerShare * Shares;
        }

        public override string ToString()
        {
            return Symbol + " " + EntryTime.ToString("yyyy-MM-dd HH:mm") + " " + MovePerShare.ToString("0.####");
        }
    }

    public sealed class OmAddedColumn
    {
        public string Header { get; set; }         // as it appeared in the file
        public string Description { get; set; }    // everything before the bracketed code
        public string InternalCode { get; set; }   // what OddsMaker calls it
    }

    public sealed class OmLoadResult
    {
        public List<OmTrade> Trades          = new List<OmTrade>();   // what is actually analysed
        public List<OmTrade> RawTrades       = new List<OmTrade>();   // everything read, nothing removed
        public int RowsRead;
        public int RowsSkipped;
        public int Overlapping;
        public int UnknownExit;

        /// <summary>RAW winners: every row with a positive move, no filter, no deduplication.</summary>
        public int     RawWinners;
        public int     RawLosers;
        public double  RawWinnerMove;    // sum of positive moves (per share, unweighted)
        public double  RawLoserMove;     // sum of negative moves — expected to be negative

        /// <summary>
        /// Header pairs stitched back together where an unquoted comma split one header in two.
        /// </summary>
        public int     HeaderPairsMerged;

        /// <summary>True when this does not look like an OddsMaker file.</summary>
        public bool    NotAnOddsMakerFile;

        /// <summary>The header row fields as OddsMaker wrote them.</summary>
        public string[] Headers = new string[0];

        /// <summary>
        /// Fields per data row, counted before anything is read. Reveals a file whose
        /// headers and rows disagree.
        /// </summary>
        public Dictionary<int, int> RowFieldCounts = new Dictionary<int, int>();

        public int HeaderFields;     // what the header row claims
        public int IrregularRows;    // rows whose field COUNT differs from the header (unquoted commas etc.)

        /// <summary>Columns OddsMaker added, identified by name and description.</summary>
        public List<OmAddedColumn> AddedColumns = new List<OmAddedColumn>();
    }

    public static class OmCsv
    {
        public static Func<DateTime, DateTime> ExchangeClock()
        {
            TimeZoneInfo eastern = null;
            // Lookup failures are swallowed; without the zone, times pass through unchanged rather
            // than failing the load.
            try { eastern = TimeZoneInfo.FindSystemTimeZoneById("Eastern Standard Time"); } catch { }
            if (eastern == null) return delegate(DateTime t) { return t; };

            return delegate(DateTime t)
            {
                try
                {
                    // The kind is forced to Unspecified because ConvertTime rejects a Local or Utc
                    // value whose kind disagrees with the source zone.
                    return TimeZoneInfo.ConvertTime(DateTime.SpecifyKind(t, DateTimeKind.Unspecified),
                        ServerFormats.CurrentTimeZone, eastern);
                }
                catch { return t; }
            };
        }

        /// <summary>
        /// Reads an OddsMaker CSV. The core columns are taken straight from the file —
        /// they are already as adjusted as they are ever going to be.
        /// </summary>
        public static OmLoadResult Load(string csv, bool isLong, bool usingStop, bool usingTarget,
                                        Func<DateTime, DateTime> toExchange = null)
        {
            OmLoadResult result = new OmLoadResult();

            if (string.IsNullOrWhiteSpace(csv))
            {
                result.NotAnOddsMakerFile = true;
                return result;
            }
            if (toExchange == null) toExchange = delegate(DateTime t) { return t; };

            int merged;
            // The header is repaired before the reader sees it; a header split by a comma would
            // otherwise shift every column name after it.
            csv = RepairHeader(csv, out merged);
            result.HeaderPairsMerged = merged;

            List<OddsMakerTradeRecord> raw = new List<OddsMakerTradeRecord>();
            using (TextReader reader = new StringReader(csv))
            using (CsvReader file = new CsvReader(reader, true))
            {
                // Short rows get empty strings for missing fields instead of throwing, so a ragged
                // row is still read or skipped row by row.
                file.MissingFieldAction = MissingFieldAction.ReplaceByEmpty;

                string[] headers;
                try { headers = file.GetFieldHeaders(); }
                catch
                {
                    // A header row the reader cannot split at all. Refuse it rather than
                    // crashing on it.
                    result.NotAnOddsMakerFile = true;
                    return result;
                }

                result.Headers = headers;
                result.HeaderFields = headers.Length;

                // The five columns without which there is no trade.
                if (CoreColumns.Any(delegate(string c) { return Array.IndexOf(headers, c) < 0; }))
                {
                    result.NotAnOddsMakerFile = true;
                    return result;
                }
                // Stop and target are switched off when their column is absent, whatever the
                // caller asked for.
                usingStop   = usingStop   && Array.IndexOf(headers, OddsMakerResultsConstants.FieldStopLossPrice)   >= 0;
                usingTarget = usingTarget && Array.IndexOf(headers, OddsMakerResultsConstants.FieldProfitTargetPrice) >= 0;

                // Measured on the repaired text, so a merged header is compared with the rows at
                // its final width.
                MeasureRows(csv, headers.Length, result);

                // Columns OddsMaker added, recognised by a description followed by a
                // bracketed code.
                foreach (string h in headers)
                {
                    if (IsAddedColumn(h))
                        result.AddedColumns.Add(new OmAddedColumn
                            { Header = h, Description = DescriptionOf(h), InternalCode = CodeOf(h) });
                }

                while (file.ReadNextRecord())
                {
                    try
                    {
                        OddsMakerTradeRecord r = OddsMakerResults.GetTradeFromCsvRecord(file, isLong, usingStop, usingTarget);
                        if (r == null) { result.RowsSkipped++; continue; }

                        // Every column, core or not, is attached to the record as a filter value
                        // by header name.
                        for (int i = 0; i < headers.Length; i++) r.AddFilter(headers[i], file[i]);
                        raw.Add(r);

                        // RAW winners and losers: a plain read of the Moved column,
                        // with nothing removed and nothing filtered.
                        double move;
                        string movedText = file[OddsMakerResultsConstants.FieldMoved];
                        // An empty or unparsable Moved cell falls back to the price difference in
                        // the direction of the trade.
                        if (!ServerFormats.TryParse(movedText, out move) || string.IsNullOrWhiteSpace(movedText))
                        {
                            move = isLong ? r.ExitPrice - r.EntryPrice : r.EntryPrice - r.ExitPrice;
                        }
                        // A move of exactly zero counts as neither winner nor loser.
                        if (move > 0)      { result.RawWinners++; result.RawWinnerMove += move; }
                        else if (move < 0) { result.RawLosers++;  result.RawLoserMove  += move; }
                    }
                    catch { result.RowsSkipped++; }
                }
            }

            // Counts only rows that became records; skipped rows are in RowsSkipped instead.
            result.RowsRead = raw.Count;

            // OddsMaker leaves a zero exit time on rows that are somehow unresolved.
            foreach (OddsMakerTradeRecord r in raw)
                if (r.ExitTime.Year < 1990) { r.ExitTime = r.EntryTime; result.UnknownExit++; }

            // Sorted by entry before deduplication, so the result of deduplication follows entry
            // order.
            List<OddsMakerTradeRecord> ordered = raw.OrderBy(delegate(OddsMakerTradeRecord r) { return r.EntryTime; }).ToList();

            // The raw trades: every single row, exactly as the file has them.
            foreach (OddsMakerTradeRecord r in ordered)
                result.RawTrades.Add(new OmTrade(r, toExchange(r.EntryTime), toExchange(r.ExitTime)));

            List<OddsMakerTradeRecord> unique = OddsMakerResults.DeduplicateTrades(ordered);
            // Overlapping is the number of rows deduplication removed, not the number of pairs.
            result.Overlapping = ordered.Count - unique.Count;

            foreach (OddsMakerTradeRecord r in unique)
                result.Trades.Add(new OmTrade(r, toExchange(r.EntryTime), toExchange(r.ExitTime)));

            return result;
        }

        // ---------------------------------------------------------------
        // Added columns
        // ---------------------------------------------------------------

        /// <summary>
        /// True if this header is one OddsMaker added: one holding both a parenthesis
        /// and a bracket, or a description followed by a bracketed code that does not
        /// start with "D_".
        /// </summary>
        public static bool IsAddedColumn(string header)
        {
            if (string.IsNullOrEmpty(header)) return false;
            // A parenthesis with a bracket anywhere in the header is enough, even without a
            // trailing code.
            if (header.Contains("(") && header.Contains("[")) return true;

            // The code must sit in brackets at the very end, after at least one non-space
            // character and some whitespace; for "Gap % [GUP]" the code is "GUP".
            string inCode = Regex.Match(header, @"\S\s+\[([^\[\]]+)\]\s*$").Groups[1].Value;
            return inCode.Length > 0 && !inCode.StartsWith("D_", StringComparison.Ordinal);
        }

        /// <summary>
        /// The file with the columns OddsMaker added stripped off. Cell text is copied
        /// verbatim, so a field with an embedded comma is quoted again and stays together.
        /// </summary>
        public static string WithoutAddedColumns(string csv)
        {
            if (string.IsNullOrEmpty(csv)) return csv;

            StringBuilder sb = new StringBuilder(csv.Length / 4);
            int pos = 0;
            List<int> keep = null;

            while (pos < csv.Length)
            {
                int nl = csv.IndexOf('\n', pos);
                string line = (nl < 0 ? csv.Substring(pos) : csv.Substring(pos, nl - pos)).TrimEnd('\r');
                pos = nl < 0 ? csv.Length : nl + 1;

                // Dropping blank lines means the output can have fewer lines than the input.
                if (line.Length == 0) continue;   // blank lines are dropped

                List<string> fields = SplitLine(line);

                if (keep == null)
                {
                    // The header row decides which columns go. Every row has the same shape,
                    // so the same columns go for each of them.
                    keep = new List<int>();
                    for (int i = 0; i < fields.Count; i++)
                        if (!IsAddedColumn(fields[i])) keep.Add(i);
                }

                for (int k = 0; k < keep.Count; k++)
                {
                    if (k > 0) sb.Append(',');
                    // A short row is padded with empty cells so every output row has the header's
                    // width.
                    string cell = keep[k] < fields.Count ? fields[keep[k]] : "";
                    // A cell is quoted again when it holds a comma, quote or newline, doubling
                    // inner quotes so a reader splits it as before.
                    sb.Append(cell.IndexOfAny(new char[] { ',', '"', '\n' }) >= 0
                        ? "\"" + cell.Replace("\"", "\"\"") + "\"" : cell);
                }
                sb.Append("\r\n");
            }

            return sb.ToString();
        }

        private static readonly string[] CoreColumns = new string[]
        {
            OddsMakerResultsConstants.FieldSymbol,
            OddsMakerResultsConstants.FieldEntryTimeTimeT,
            OddsMakerResultsConstants.FieldEntryPrice,
            OddsMakerResultsConstants.FieldExitPrice,
            OddsMakerResultsConstants.FieldExitReason
        };

        /// <summary>What OddsMaker filled in: the part of the header before its bracketed code.</summary>
        public static string DescriptionOf(string header)
        {
            // Without " [" the whole header is returned as its description.
            Match m = Regex.Match(header ?? "", @"^(.+) \[");
            return m.Success ? m.Groups[1].Value : header ?? "";
        }

        /// <summary>OddsMaker's internal name for the column, from inside the brackets.</summary>
        public static string CodeOf(string header)
        {
            // Greedy, so "a [x] b [y]" yields "x] b [y".
            Match m = Regex.Match(header ?? "", @"\[(.+)\]");
            return m.Success ? m.Groups[1].Value : "";
        }

        /// <summary>
        /// Counts the fields of every data row WITHOUT trusting the header.
        /// </summary>
        private static void MeasureRows(string csv, int headerFields, OmLoadResult result)
        {
            int pos = 0;
            bool first = true;
            while (pos < csv.Length)
            {
                int nl = csv.IndexOf('\n', pos);
                string line = (nl < 0 ? csv.Substring(pos) : csv.Substring(pos, nl - pos)).TrimEnd('\r');
                pos = nl < 0 ? csv.Length : nl + 1;

                // The first line is the header and is never counted.
                if (first) { first = false; continue; }
                if (line.Length == 0) continue;

                int fields = SplitLine(line).Count;
                int seen;
                result.RowFieldCounts.TryGetValue(fields, out seen);
                result.RowFieldCounts[fields] = seen + 1;

                // Rows up to two fields narrower than the header are tolerated; for a 30-field
                // header, rows of 28 to 30 fields are regular.
                if (fields > headerFields || fields < headerFields - 2) result.IrregularRows++;
            }
        }

        /// <summary>
        /// An unquoted comma inside a header field splits that header in two, so the
        /// header row has more fields than the data rows.
        ///
        /// A field holding "(" but no ")" followed by one holding ")" but no "(" is
        /// stitched back together with the comma, and the rebuilt field is quoted.
        /// The header is only replaced when the data rows agree that it was too wide;
        /// otherwise the file is returned untouched.
        /// </summary>
        public static string RepairHeader(string csv, out int pairsMerged)
        {
            pairsMerged = 0;
            if (string.IsNullOrEmpty(csv)) return csv;

            int headerEnd = csv.IndexOf('\n');
            if (headerEnd < 0) return csv;

            List<string> cols = SplitLine(csv.Substring(0, headerEnd).TrimEnd('\r'));
            List<string> body = new List<string>();
            int merges = 0;
            for (int i = 0; i < cols.Count; i++)
            {
                string c = cols[i];
                // Only adjacent pairs are stitched; a header split into three or more pieces is
                // left split.
                if (c.Contains("(") && !c.Contains(")") && i + 1 < cols.Count
                    && cols[i + 1].Contains(")") && !cols[i + 1].Contains("("))
                {
                    // Both halves are required: an opening parenthesis in this field and
                    // the closing one in the next.
                    body.Add(c + "," + cols[i + 1]);
                    // The next field was consumed by the merge, so it is skipped.
                    i++;
                    merges++;
                }
                else body.Add(c);
            }
            if (merges == 0) return csv;

            // Check against up to twenty data rows: the split header must be at least the
            // merge count wider than the widest row, and the stitched one no narrower.
            int rowMax = 0, sampled = 0;
            int rowStart = headerEnd + 1;
            while (rowStart < csv.Length && sampled < 20)
            {
                int nl = csv.IndexOf('\n', rowStart);
                string line = (nl < 0 ? csv.Substring(rowStart) : csv.Substring(rowStart, nl - rowStart)).TrimEnd('\r');
                if (line.Length > 0) { rowMax = Math.Max(rowMax, SplitLine(line).Count); sampled++; }
                if (nl < 0) break;
                rowStart = nl + 1;
            }
            // With 2 merges, a 40-field header and rows of 38 fields pass; the stitched 38 fields
            // are not narrower than the rows. Without a data row nothing is changed.
            if (sampled == 0 || cols.Count - rowMax < merges || body.Count < rowMax) return csv;

            // Rebuild the header line from the stitched columns, quoting any that contain a comma.
            StringBuilder sb = new StringBuilder();
            for (int i = 0; i < body.Count; i++)
            {
                if (i > 0) sb.Append(',');
                string b = body[i];
                sb.Append(b.Contains(",") ? "\"" + b.Replace("\"", "\"\"") + "\"" : b);
            }
            // The original line ending and everything after it are kept as they were, including a
            // carriage return.
            sb.Append(csv.Substring(headerEnd - (csv[headerEnd - 1] == '\r' ? 1 : 0)));

            pairsMerged = merges;
            return sb.ToString();
        }

        private static List<string> SplitLine(string line)
        {
            List<string> fields = new List<string>();
            StringBuilder cell = new StringBuilder();
            bool quoted = false;
            for (int i = 0; i < line.Length; i++)
            {
                char ch = line[i];
                if (quoted)
                {
                    if (ch == '"')
                    {
                        // A doubled quote inside a quoted field is a literal quote; a single one
                        // closes the field.
                        if (i + 1 < line.Length && line[i + 1] == '"') { cell.Append('"'); i++; }
                        else quoted = false;
                    }
                    else cell.Append(ch);
                }
                else if (ch == '"') quoted = true;
                else if (ch == ',') { fields.Add(cell.ToString()); cell.Length = 0; }
                else cell.Append(ch);
            }
            // The last field is always added, so an empty line gives one empty field and a
            // trailing comma gives an empty last field.
            fields.Add(cell.ToString());
            return fields;
        }
    }
}
