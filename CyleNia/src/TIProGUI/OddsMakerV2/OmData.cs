using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using LumenWorks.Framework.IO.Csv;
using CyleNia.MiscSupport;

namespace CyleNia.TIProGUI.OddsMakerV2
{
    /// <summary>
    /// One row of the loaded results, with its entry and exit days on the exchange's clock.
    /// </summary>
    public sealed class OmTrade
    {
        public OmTrade(OddsMakerTradeRecord record, DateTime entryDay, DateTime exitDay)
        {
            Record = record;
            EntryDay = entryDay.Date;
            ExitDay = exitDay.Date;
            Shares = 1;
        }

        /// <summary>The record the trade was read into, with its filters.</summary>
        public OddsMakerTradeRecord Record { get; private set; }

        public string Symbol { get { return Record.Symbol ?? ""; } }
        public DateTime EntryTime { get { return Record.EntryTime; } }
        public DateTime ExitTime { get { return Record.ExitTime; } }

        /// <summary>The day the trade was entered, on the exchange's clock.</summary>
        public DateTime EntryDay { get; private set; }

        /// <summary>The day the trade was closed, on the exchange's clock.</summary>
        public DateTime ExitDay { get; private set; }

        public double EntryPrice { get { return Record.EntryPrice; } }
        public double ExitPrice { get { return Record.ExitPrice; } }
        public bool IsLong { get { return Record.Long; } }
        public string ExitReason { get { return Record.ExitReason ?? ""; } }

        /// <summary>Minutes after midnight the trade entered, in the time its entry is shown in.</summary>
        public double EntryMinutes { get { return EntryTime.TimeOfDay.TotalMinutes; } }

        /// <summary>The trade's value in an added column (by its header), or null when it has none.</summary>
        public double? Value(string header)
        {
            return Record.GetFilterValueAsDouble(header);
        }

        /// <summary>Shares per trade. Set by the sizing method.</summary>
        public int Shares
        {
            get { return Record.Shares; }
            set { Record.Shares = value; }
        }

        /// <summary>Dollars a share moved in the trade's favour.</summary>
        public double MovePerShare { get { return IsLong ? (ExitPrice - EntryPrice) : (EntryPrice - ExitPrice); } }
        /// <summary>
        /// A zero entry price gives 0% instead of dividing by zero.
        /// </summary>
        public double MovePercent { get { return EntryPrice != 0 ? (MovePerShare / EntryPrice) * 100.0 : 0.0; } }

        /// <summary>Profit on the trade, before costs.</summary>
        public double Gross { get { return MovePerShare * Shares; } }

        /// <summary>Profit on the trade, after commission and slippage.</summary>
        public double Net(double roundTripCommission, double slippagePerShare)
        {
            // Commission is charged once per trade and slippage once per share.
            return Gross - roundTripCommission - slippagePerShare * Shares;
        }

        public override string ToString()
        {
            return Symbol + " " + EntryTime.ToString("yyyy-MM-dd HH:mm") + " " + MovePerShare.ToString("0.####");
        }
    }

    /// <summary>
    /// A column whose header marks it as added to the results: "Description [CODE]".
    /// </summary>
    public sealed class OmAddedColumn
    {
        /// <summary>The header as it stands in the file.</summary>
        public string Header { get; set; }

        /// <summary>The header's text before the bracketed code.</summary>
        public string Description { get; set; }

        /// <summary>The code inside the brackets.</summary>
        public string InternalCode { get; set; }

        /// <summary>The column as a filter picker's choice: shown by its description, picked by its header.</summary>
        public OmFilterChoice ToFilterChoice()
        {
            return new OmFilterChoice(Description, Header);
        }
    }

    /// <summary>
    /// What loading a results file produced: the trades and what became of the rest of the rows.
    /// </summary>
    public sealed class OmLoadResult
    {
        /// <summary>The trades, ordered by entry time, duplicates removed.</summary>
        public List<OmTrade> Trades = new List<OmTrade>();

        /// <summary>Every trade read, ordered by entry time, duplicates included (see Overlapping).</summary>
        public List<OmTrade> RawTrades = new List<OmTrade>();

        public int RowsRead;
        public int RowsSkipped;     // rows that gave no trade
        public int Overlapping;     // removed as duplicates - see OddsMakerResults.DeduplicateTrades
        public int UnknownExit;     // exit time before 1990 - exited on entry instead
        public int HeaderPairsMerged; // see RepairHeader
        public int CustomFormulasLeftOut; // added columns left out because they name a custom formula

        /// <summary>The added columns in the header, custom formulas aside when they are left out.</summary>
        public List<OmAddedColumn> AddedColumns = new List<OmAddedColumn>();

        /// <summary>True when the text is empty, has no readable header, or lacks a core column.</summary>
        public bool NotAnOddsMakerFile;

        public string[] Headers = new string[0];                  // the field names, from the header row
        public Dictionary<int, int> RowFieldCounts = new Dictionary<int, int>(); // fields in a data row -> how many rows had that many
        public int HeaderFields;                                  // the header's width
        public int IrregularRows;                                 // rows wider than the header, or more than two fields narrower

        // Every row read, by its move per share.
        public int RawWinners;      // strictly positive move
        public int RawLosers;       // strictly negative
        public double RawWinnerMove; // dollars a share, summed, winners - positive
        public double RawLoserMove;  // dollars a share, summed, losers - negative
    }

    /// <summary>
    /// Reading an OddsMaker results CSV.
    /// </summary>
    public static class OmCsv
    {
        // The columns every results file must have.
        private static readonly string[] CoreColumns = new string[] {
            OddsMakerResultsConstants.FieldSymbol,
            OddsMakerResultsConstants.FieldEntryTimeTimeT,
            OddsMakerResultsConstants.FieldEntryPrice,
            OddsMakerResultsConstants.FieldExitPrice,
            OddsMakerResultsConstants.FieldExitReason,
        };

        /// <summary>When true, an added column whose code names a custom formula is left out.</summary>
        public static bool LeaveOutCustomFormulas = true;

        /// <summary>
        /// Converts times from the server's zone to US Eastern time. Returns the time unchanged
        /// when the zone is unknown or the conversion fails.
        /// </summary>
        public static Func<DateTime, DateTime> ExchangeClock()
        {
            TimeZoneInfo eastern = null;
            try
            {
                eastern = TimeZoneInfo.FindSystemTimeZoneById("Eastern Standard Time");
            }
            catch
            {
            }
            // With no Eastern zone on the machine, times pass through unchanged and days are taken
            // on the server's clock.
            if (eastern == null) return t => t;
            return t =>
            {
                try
                {
                    // The time is marked Unspecified so ConvertTime reads it as being in the
                    // server's zone instead of using its Kind.
                    return TimeZoneInfo.ConvertTime(DateTime.SpecifyKind(t, DateTimeKind.Unspecified), ServerFormats.CurrentTimeZone, eastern);
                }
                catch
                {
                    return t;
                }
            };
        }

        /// <summary>
        /// Reads the trades out of a results CSV. Stop and target are only used when their columns exist.
        /// </summary>
        public static OmLoadResult Load(string csv, bool isLong, bool usingStop, bool usingTarget, Func<DateTime, DateTime> toExchange = null)
        {
            OmLoadResult result = new OmLoadResult();
            if (string.IsNullOrWhiteSpace(csv))
            {
                result.NotAnOddsMakerFile = true;
                return result;
            }
            if (toExchange == null) toExchange = t => t;
            int pairsMerged;
            // The header is repaired before the reader parses it, so the repaired field names are
            // the ones used for the core-column check and the filters.
            csv = RepairHeader(csv, out pairsMerged);
            result.HeaderPairsMerged = pairsMerged;
            List<OddsMakerTradeRecord> records = new List<OddsMakerTradeRecord>();
            using (TextReader reader = new StringReader(csv))
            using (CsvReader csvReader = new CsvReader(reader, true))
            {
                string[] headers;
                // Rows narrower than the header read their missing fields as empty instead of
                // throwing, so a short row can still give a trade.
                csvReader.MissingFieldAction = MissingFieldAction.ReplaceByEmpty;
                try
                {
                    headers = csvReader.GetFieldHeaders();
                }
                catch
                {
                    result.NotAnOddsMakerFile = true;
                    return result;
                }
                result.Headers = headers;
                result.HeaderFields = headers.Length;
                // The exact header text must match each core name. If a single core column is
                // missing, nothing is read and the result is flagged.
                if (CoreColumns.Any(c => Array.IndexOf(headers, c) < 0))
                {
                    result.NotAnOddsMakerFile = true;
                    return result;
                }
                // A stop or target is only passed on when the caller asks for it and its column is
                // in this file.
                usingStop = usingStop && Array.IndexOf(headers, OddsMakerResultsConstants.FieldStopLossPrice) >= 0;
                usingTarget = usingTarget && Array.IndexOf(headers, OddsMakerResultsConstants.FieldProfitTargetPrice) >= 0;
                MeasureRows(csv, headers.Length, result);
                foreach (string header in headers)
                {
                    if (!IsAddedColumn(header)) continue;
                    string code = CodeOf(header);
                    if (IsLeftOut(code)) result.CustomFormulasLeftOut++;
                    else result.AddedColumns.Add(new OmAddedColumn { Header = header, Description = DescriptionOf(header), InternalCode = code });
                }
                while (csvReader.ReadNextRecord())
                {
                    try
                    {
                        OddsMakerTradeRecord record = OddsMakerResults.GetTradeFromCsvRecord(csvReader, isLong, usingStop, usingTarget);
                        if (record == null)
                        {
                            result.RowsSkipped++;
                            continue;
                        }
                        // Every column, core columns included, is stored on the record as a filter
                        // under its header name.
                        for (int i = 0; i < headers.Length; i++)
                            record.AddFilter(headers[i], csvReader[i]);
                        records.Add(record);
                        // When the moved column is empty or does not parse, the move is worked out
                        // from the prices in the trade's direction. Example: a short entered at
                        // 10.00 and exited at 9.50 gives +0.50.
                        string movedText = Array.IndexOf(headers, OddsMakerResultsConstants.FieldMoved) >= 0 ? csvReader[OddsMakerResultsConstants.FieldMoved] : null;
                        double moved;
                        if (string.IsNullOrWhiteSpace(movedText) || !ServerFormats.TryParse(movedText, out moved))
                            moved = isLong ? record.ExitPrice - record.EntryPrice : record.EntryPrice - record.ExitPrice;
                        // A move of exactly zero counts as neither a winner nor a loser.
                        if (moved > 0) { result.RawWinners++; result.RawWinnerMove += moved; }
                        else if (moved < 0) { result.RawLosers++; result.RawLoserMove += moved; }
                    }
                    catch
                    {
                        result.RowsSkipped++;
                    }
                }
            }
            // RowsRead counts only rows that gave a record, not skipped ones.
            result.RowsRead = records.Count;
            foreach (OddsMakerTradeRecord record in records)
            {
                // An exit time before 1990 is treated as unknown. Setting it to the entry time
                // makes the trade last zero time in every later pass.
                if (record.ExitTime.Year < 1990)
                {
                    record.ExitTime = record.EntryTime;
                    result.UnknownExit++;
                }
            }
            // Records are sorted by entry time before deduplication, and both lists keep that
            // order.
            List<OddsMakerTradeRecord> byEntry = records.OrderBy(r => r.EntryTime).ToList();
            foreach (OddsMakerTradeRecord record in byEntry)
                result.RawTrades.Add(new OmTrade(record, toExchange(record.EntryTime), toExchange(record.ExitTime)));
            List<OddsMakerTradeRecord> distinct = OddsMakerResults.DeduplicateTrades(byEntry);
            result.Overlapping = byEntry.Count - distinct.Count;
            foreach (OddsMakerTradeRecord record in distinct)
                result.Trades.Add(new OmTrade(record, toExchange(record.EntryTime), toExchange(record.ExitTime)));
            return result;
        }

        /// <summary>A custom formula's code: U followed by digits.</summary>
        public static bool IsCustomFormula(string code)
        {
            return code != null && code.Length > 0 && Regex.IsMatch(code, "^U[0-9]+$");
        }

        /// <summary>Whether an added column with this code is left out.</summary>
        public static bool IsLeftOut(string code)
        {
            return LeaveOutCustomFormulas && IsCustomFormula(code);
        }

        /// <summary>
        /// Rewrites the CSV without the added columns, which are chosen from the first non-empty line.
        /// Empty lines are dropped and lines end in CRLF.
        /// </summary>
        public static string WithoutAddedColumns(string csv)
        {
            if (string.IsNullOrEmpty(csv)) return csv;
            StringBuilder sb = new StringBuilder(csv.Length / 4);
            int pos = 0;
            List<int> keep = null;
            while (pos < csv.Length)
            {
                int eol = csv.IndexOf('\n', pos);
                string line = (eol < 0 ? csv.Substring(pos) : csv.Substring(pos, eol - pos)).TrimEnd('\r');
                pos = eol < 0 ? csv.Length : eol + 1;
                if (line.Length == 0) continue;
                List<string> the = SplitLine(line);
                // The kept columns are chosen once, from the first non-empty line, and the same
                // indexes are used for every row after it.
                if (keep == null)
                {
                    keep = new List<int>();
                    for (int i = 0; i < the.Count; i++)
                        if (!IsAddedColumn(the[i])) keep.Add(i);
                }
                for (int k = 0; k < keep.Count; k++)
                {
                    if (k > 0) sb.Append(',');
                    // When a row is narrower than the first line, each missing kept column is
                    // written as an empty field.
                    string f = keep[k] < the.Count ? the[keep[k]] : "";
                    // Fields are re-quoted only when they hold a comma, quote or newline. Other
                    // fields are written back as bare text.
                    sb.Append(f.IndexOfAny(new char[] { ',', '"', '\n' }) >= 0 ? "\"" + f.Replace("\"", "\"\"") + "\"" : f);
                }
                sb.Append("\r\n");
            }
            return sb.ToString();
        }

        /// <summary>The header's text before " [code]", or the whole header when there is none.</summary>
        public static string DescriptionOf(string header)
        {
            // The description is the text up to " [". Because the match is greedy, a header with
            // two such brackets keeps everything before the last one.
            Match m = Regex.Match(header ?? "", @"^(.+) \[");
            return m.Success ? m.Groups[1].Value : (header ?? "");
        }

        /// <summary>The code inside the header's brackets, or "" when there is none.</summary>
        public static string CodeOf(string header)
        {
            // This match is also greedy, so "A [x] B [y]" gives "x] B [y".
            Match m = Regex.Match(header ?? "", @"\[(.+)\]");
            return m.Success ? m.Groups[1].Value : "";
        }

        /// <summary>
        /// Joins header cells that were split at a comma inside parentheses: a cell with "(" and no ")"
        /// followed by one with ")" and no "(".
        /// 
        /// <para>The join is only made when up to 20 data rows show the header is wider than they are by
        /// at least the number of joins, and the joined header is still as wide as the widest row.
        /// Otherwise the CSV is returned unchanged.</para>
        /// </summary>
        public static string RepairHeader(string csv, out int pairsMerged)
        {
            pairsMerged = 0;
            if (string.IsNullOrEmpty(csv)) return csv;
            int eol = csv.IndexOf('\n');
            if (eol < 0) return csv;
            List<string> header = SplitLine(csv.Substring(0, eol).TrimEnd('\r'));
            List<string> rebuilt = new List<string>();
            int merged = 0;
            for (int i = 0; i < header.Count; i++)
            {
                string f = header[i];
                if (f.Contains("(") && !f.Contains(")")
                    && i + 1 < header.Count && header[i + 1].Contains(")") && !header[i + 1].Contains("("))
                {
                    // The two cells become one and the loop skips the second, so three cells in a
                    // row can never be joined. Only the pair is merged.
                    rebuilt.Add(f + "," + header[i + 1]);   // the comma that split the cell, put back
                    i++;
                    merged++;
                }
                else rebuilt.Add(f);
            }
            if (merged == 0) return csv;
            int widest = 0, rows = 0, p = eol + 1;
            // Only the first 20 non-empty data rows are sampled, so a wider row further down does
            // not affect the decision.
            while (p < csv.Length && rows < 20)
            {
                int e = csv.IndexOf('\n', p);
                string line = (e < 0 ? csv.Substring(p) : csv.Substring(p, e - p)).TrimEnd('\r');
                if (line.Length > 0) { widest = Math.Max(widest, SplitLine(line).Count); rows++; }
                if (e < 0) break;
                p = e + 1;
            }
            // The join is kept only if at least one data row was seen, the header is wider than
            // the widest row by at least the number of joins, and the joined header is still as
            // wide as that row. Example: a 12-cell header with 2 joins and rows 10 wide gives 12 -
            // 10 >= 2 and 10 >= 10, so the header is rewritten.
            if (rows == 0 || header.Count - widest < merged || rebuilt.Count < widest) return csv;
            StringBuilder sb = new StringBuilder();
            for (int i = 0; i < rebuilt.Count; i++)
            {
                if (i > 0) sb.Append(',');
                string f = rebuilt[i];
                // A joined cell now holds a comma, so it is quoted and its quotes are doubled to
                // keep it as one field when the CSV reader parses it.
                sb.Append(f.Contains(",") ? "\"" + f.Replace("\"", "\"\"") + "\"" : f);
            }
            pairsMerged = merged;
            // The rebuilt header is followed by the original text from the header's line ending
            // onward, so a CRLF or LF ending and every data row stay exactly as they were.
            return sb.ToString() + csv.Substring(eol - (csv[eol - 1] == '\r' ? 1 : 0));
        }

        /// <summary>
        /// Counts how many fields each data row holds, and the rows wider than the header or more
        /// than two fields narrower.
        /// </summary>
        private static void MeasureRows(string csv, int headerFields, OmLoadResult result)
        {
            int pos = 0;
            bool header = true;
            while (pos < csv.Length)
            {
                int eol = csv.IndexOf('\n', pos);
                string line = (eol < 0 ? csv.Substring(pos) : csv.Substring(pos, eol - pos)).TrimEnd('\r');
                pos = eol < 0 ? csv.Length : eol + 1;
                // The first line is always the header and is skipped even if it is empty.
                if (header) { header = false; continue; }
                if (line.Length == 0) continue;
                int fields = SplitLine(line).Count;
                int n; result.RowFieldCounts.TryGetValue(fields, out n); result.RowFieldCounts[fields] = n + 1;
                // A row up to two fields narrower than the header still counts as regular.
                // Example: a header of 10 fields accepts rows of 8, 9 or 10 fields.
                if (fields > headerFields || fields < headerFields - 2) result.IrregularRows++;
            }
        }

        // Quote-aware: a quoted field may carry a comma.
        private static List<string> SplitLine(string line)
        {
            List<string> f = new List<string>();
            StringBuilder sb = new StringBuilder();
            bool q = false;
            for (int i = 0; i < line.Length; i++)
            {
                char c = line[i];
                // Inside quotes, a doubled quote stands for one literal quote. A single quote ends
                // the quoted part.
                if (q) { if (c == '"') { if (i + 1 < line.Length && line[i + 1] == '"') { sb.Append('"'); i++; } else q = false; } else sb.Append(c); }
                else if (c == '"') q = true;
                else if (c == ',') { f.Add(sb.ToString()); sb.Clear(); }
                else sb.Append(c);
            }
            f.Add(sb.ToString());
            return f;
        }

        public static bool IsAddedColumn(string header)
        {
            // True for a header with both "(" and "[", or one ending in " [code]" where the code
            // does not begin with "D_".
            if (string.IsNullOrEmpty(header)) return false;
            // Any header holding both "(" and "[" counts as added, whatever comes after it.
            if (header.Contains("(") && header.Contains("[")) return true;
            // Otherwise the header must end in a bracketed code that follows a non-space and
            // whitespace. Codes starting with "D_" are not treated as added.
            Match m = Regex.Match(header, @"\S\s+\[([^\[\]]+)\]\s*$");
            return m.Success && !m.Groups[1].Value.StartsWith("D_", StringComparison.Ordinal);
        }
    }

    /// <summary>
    /// How positions are sized and what trading costs.
    /// </summary>
    public sealed class OmSizing
    {
        public PositionSizingType Type;
        public int Value = 100;
        public double StartingEquity = 50000;
        public double CommissionPerTrade;
        public double SlippagePerShare;

        /// <summary>True: a trade is booked on the day it exits. False: on the day it entered.</summary>
        public bool UseExitDay = true;

        /// <summary>Commission for both legs of a trade.</summary>
        public double RoundTripCommission { get { return CommissionPerTrade * 2.0; } }

        /// <summary>The share count this method gives at an entry price, at least one.</summary>
        public int SharesFor(double entryPrice)
        {
            // A fixed size, or an entry price of zero or less, takes Value as the share count. The
            // result is at least one share.
            if (Type == PositionSizingType.Shares || entryPrice <= 0) return Math.Max(1, Value);
            // Otherwise Value is treated as dollars and rounded up to whole shares. Example: 100
            // at a price of 30.00 gives ceil(3.33) = 4 shares.
            return Math.Max(1, (int)Math.Ceiling(Value / entryPrice));
        }

        public OmSizing Clone() { return (OmSizing)MemberwiseClone(); }
    }

    /// <summary>
    /// One point on the cumulative curve, one per trade.
    /// </summary>
    public sealed class OmCurvePoint
    {
        public OmTrade Trade;
        public int Index;            // 1-based position of the trade on the curve
        public int Shares { get { return Trade.Shares; } }   // the shares the sizing gave the trade

        public double Gross;            // running equity, before costs
        public double AfterCommission;  // running equity, after commission
        public double AfterCosts;       // running equity, after commission and slippage
        public double Percent;          // move percentages, summed
        public double DrawdownPercent;  // below the running high, after costs
        public double BuyingPower;      // dollars in the market when the trade entered, the trade included
    }

    /// <summary>
    /// One trading day: every trade booked that day, in entry order.
    /// </summary>
    public sealed class OmDay
    {
        public DateTime Day;
        public List<OmTrade> Trades = new List<OmTrade>();

        public int Count { get { return Trades.Count; } }
        public int Winners;
        public double Profit;        // the day's profit before costs, dollars
        public double WinningProfit;  // what the day's winners made, before costs
        public double LosingProfit;   // what the day's losers lost, before costs

        public double WinRate { get { return Count != 0 ? Math.Round((Winners / (double)Count) * 100.0, 1) : 0.0; } }
        public double AverageGainDollars { get { return Count != 0 ? Profit / Count : 0.0; } }
        public double AverageGainPercent { get { return Count != 0 ? Trades.Average(t => t.MovePercent) : 0.0; } }
        public double TotalPercent { get { return Trades.Sum(t => t.MovePercent); } }
    }

    /// <summary>
    /// The totals of one pass over a file's trades at one sizing method.
    /// </summary>
    public sealed class OmSummary
    {
        public int Trades;
        public int Winners;
        public int Losers;
        public double WinningProfit;
        public double LosingProfit;
        public double AverageWinner;
        public double AverageLoser;
        public double WinRatePercent;

        public double GrossProfit;          // profit before costs
        public double ProfitAfterCosts;
        public double EndingEquity;
        public double ReturnPercent;        // over the run, after costs

        public double ProfitFactor
        {
            get
            {
                // With no losing profit, the factor is infinite when there were winners and NaN
                // when there were neither.
                if (LosingProfit > 0) return WinningProfit / LosingProfit;
                return WinningProfit > 0 ? double.PositiveInfinity : double.NaN;
            }
        }

        /// <summary>Average winner over the size of the average loser. Null with no losers.</summary>
        public double? AverageWinLossRatio { get { return AverageLoser < 0 ? AverageWinner / Math.Abs(AverageLoser) : (double?)null; } }

        public double Cagr = double.NaN;       // percent a year; NaN when not computed
        public int WeekdaysInRun;              // weekdays from the first day through the last, closed days without trades left out
        public double MaxBuyingPower;          // most dollars in the market when any one trade entered
        public DateTime? WhenMaxBuyingPower;

        // The most trades open at one moment, and when.
        public int MaxSimultaneousPositions;
        public DateTime? WhenMaxSimultaneousPositions;

        public DateTime? FirstDay;
        public DateTime? LastDay;
    }

    /// <summary>
    /// Everything one run of the trades through an account produced.
    /// </summary>
    public sealed class OmEquityResult
    {
        public OmSizing Sizing;
        public double Best, Worst;                 // the biggest winner and the biggest loser, in dollars before costs

        public OmSummary Summary = new OmSummary();
        public List<OmCurvePoint> Curve = new List<OmCurvePoint>();
        public List<OmDay> Days = new List<OmDay>();
        public List<OmDayPoint> Series = new List<OmDayPoint>();
    }

    public static class OmEquity
    {
        public const int TradingDaysInAYear = 255;

        /// <summary>
        /// Runs a file's trades through an account at the given sizing.
        /// </summary>
        public static OmEquityResult Compute(IReadOnlyList<OmTrade> trades, OmSizing sizing,
            Func<DateTime, bool> isClosed = null)               // true for a day the exchange was closed; when null every weekday counts
        {
            OmEquityResult result = new OmEquityResult { Sizing = sizing.Clone() };
            if (trades == null || trades.Count == 0) return result;

            // This overwrites Shares on the shared records the trades wrap, so the last sizing
            // computed is the one the trades keep.
            foreach (OmTrade t in trades) t.Shares = sizing.SharesFor(t.EntryPrice);

            // When trades are booked on their exit day, the curve runs in exit order. Otherwise it
            // keeps the order it was given.
            List<OmTrade> byTime = sizing.UseExitDay
                ? trades.OrderBy(t => t.ExitTime).ToList()
                : trades.ToList();                                 // file order

            Dictionary<OmTrade, double> buyingPower = BuyingPowerOf(trades);

            double equity = sizing.StartingEquity;
            double equityGross = sizing.StartingEquity;
            double equityCosts = sizing.StartingEquity;
            double running = 0;
            // The high starts at the starting equity, so a first trade that loses already shows a
            // drawdown.
            double high = sizing.StartingEquity;
            double commission = sizing.RoundTripCommission;
            int index = 0;

            OmSummary s = result.Summary;
            foreach (OmTrade t in byTime)
            {
                double gross = t.Gross;
                double net = gross - commission;
                double costs = net - sizing.SlippagePerShare * t.Shares;

                equity += gross;
                equityGross += net;
                equityCosts += costs;
                running += t.MovePercent;
                if (equityCosts > high) high = equityCosts;

                result.Curve.Add(new OmCurvePoint
                {
                    Trade = t, Index = ++index,
                    Gross = equity, AfterCommission = equityGross, AfterCosts = equityCosts, Percent = running,
                    DrawdownPercent = (equityCosts - high) / high * 100.0,
                    BuyingPower = buyingPower[t],
                });

                if (gross > 0) { s.Winners++; s.WinningProfit += gross; }
                else s.Losers++;
                if (gross < 0) s.LosingProfit += -gross;
            }

            s.Trades = byTime.Count;
            s.GrossProfit = equity - sizing.StartingEquity;
            s.ProfitAfterCosts = equityCosts - sizing.StartingEquity;
            s.EndingEquity = equityCosts;
            // Trades is at least one at this point, because an empty list returned earlier.
            s.WinRatePercent = Math.Round(s.Winners / (double)s.Trades * 100.0, 1);
            s.AverageWinner = s.Winners > 0 ? s.WinningProfit / s.Winners : 0;
            // AverageLoser divides only by trades with a strictly negative profit, so zero-profit
            // trades do not dilute it.
            int losers = byTime.Count(t => t.Gross < 0);
            s.AverageLoser = losers > 0 ? -s.LosingProfit / losers : 0;
            result.Best = byTime.Max(t => t.Gross);
            result.Worst = byTime.Min(t => t.Gross);

            foreach (OmCurvePoint p in result.Curve) if (p.BuyingPower > s.MaxBuyingPower) { s.MaxBuyingPower = p.BuyingPower; s.WhenMaxBuyingPower = p.Trade.EntryTime; }
            // Both the buying power and the simultaneous counts use the trades in entry order,
            // whatever order the curve used.
            SimultaneousPositions(trades, s);

            Func<OmTrade, DateTime> dayOf = t => sizing.UseExitDay ? t.ExitDay : t.EntryDay;
            result.Days = trades.GroupBy(dayOf).OrderBy(g => g.Key).Select(g =>
            {
                OmDay d = new OmDay { Day = g.Key };
                foreach (OmTrade t in g.OrderBy(t => t.EntryTime))
                {
                    d.Trades.Add(t); double gross = t.Gross; d.Profit += gross;
                    if (gross > 0) { d.Winners++; d.WinningProfit += gross; }
                    else if (gross < 0) d.LosingProfit += -gross;
                }
                return d;
            }).ToList();

            // Days is never empty here, because at least one trade exists.
            s.FirstDay = result.Days[0].Day;
            s.LastDay = result.Days[result.Days.Count - 1].Day;
            result.Series = WeekdaySeries(result.Days, s.FirstDay.Value, s.LastDay.Value, isClosed);
            s.WeekdaysInRun = result.Series.Count;
            s.ReturnPercent = sizing.StartingEquity > 0 ? (equityCosts - sizing.StartingEquity) / sizing.StartingEquity * 100.0 : double.NaN;
            // CAGR needs more than one weekday, positive starting equity and positive ending
            // equity. Otherwise it stays NaN.
            if (s.WeekdaysInRun > 1 && sizing.StartingEquity > 0 && equityCosts > 0)
            {
                // Years are counted as weekdays over 255. Example: 510 weekdays and equity going
                // from 50,000 to 60,500 give 1.21^(1/2) - 1 = 10%.
                double years = s.WeekdaysInRun / (double)TradingDaysInAYear;
                s.Cagr = (Math.Pow(equityCosts / sizing.StartingEquity, 1.0 / years) - 1.0) * 100.0;
            }
            return result;
        }

        /// <summary>
        /// Every weekday from the first day through the last, in order, with the day's profit and
        /// trade count - zero on a day without trades. A closed day without trades is left out.
        /// </summary>
        public static List<OmDayPoint> WeekdaySeries(IReadOnlyList<OmDay> days, DateTime first, DateTime last, Func<DateTime, bool> isClosed = null)
        {
            // ToDictionary throws on two OmDay entries with the same day. Compute always passes
            // one entry per day.
            Dictionary<DateTime, OmDay> byDay = days.ToDictionary(d => d.Day);
            List<OmDayPoint> series = new List<OmDayPoint>();
            for (DateTime d = first.Date; d <= last.Date; d = d.AddDays(1))
            {
                // Weekends are always left out, even if trades were booked on them.
                if (d.DayOfWeek == DayOfWeek.Saturday || d.DayOfWeek == DayOfWeek.Sunday) continue;
                OmDay day;
                bool hadTrades = byDay.TryGetValue(d, out day);
                // A closed weekday is dropped only when it had no trades. A closed day with trades
                // stays in the series.
                if (!hadTrades && isClosed != null && isClosed(d)) continue;
                series.Add(new OmDayPoint { Day = d, Profit = hadTrades ? day.Profit : 0, Trades = hadTrades ? day.Count : 0 });
            }
            return series;
        }

        /// <summary>
        /// The dollars in the market when each trade entered: the trades still open at their entry
        /// prices, plus the trade itself. A trade closes before any trade that enters at its exit time.
        /// </summary>
        private static Dictionary<OmTrade, double> BuyingPowerOf(IReadOnlyList<OmTrade> trades)
        {
            Dictionary<OmTrade, double> buyingPower = new Dictionary<OmTrade, double>(trades.Count);
            List<OmTrade> open = new List<OmTrade>();
            foreach (IGrouping<DateTime, OmTrade> sameMoment in trades.OrderBy(t => t.EntryTime).GroupBy(t => t.EntryTime))
            {
                // A trade that exits exactly at this entry time is removed first, so it does not
                // count against the trades entering now.
                open.RemoveAll(x => x.ExitTime <= sameMoment.Key);
                double inTheMarket = 0;
                foreach (OmTrade x in open) inTheMarket += x.EntryPrice * x.Shares;
                // Trades entering at the same moment do not count toward each other's buying
                // power. Each one adds only its own cost.
                foreach (OmTrade t in sameMoment) buyingPower[t] = inTheMarket + t.EntryPrice * t.Shares;
                open.AddRange(sameMoment);
            }
            return buyingPower;
        }

        /// <summary>
        /// The most trades open at once, and when.
        /// 
        /// <para>A trade closes before any trade that enters at its exit time.</para>
        /// </summary>
        private static void SimultaneousPositions(IReadOnlyList<OmTrade> trades, OmSummary s)
        {
            List<OmTrade> open = new List<OmTrade>();
            foreach (IGrouping<DateTime, OmTrade> sameMoment in trades.OrderBy(t => t.EntryTime).GroupBy(t => t.EntryTime))
            {
                open.RemoveAll(x => x.ExitTime <= sameMoment.Key);
                // The count is the open trades plus every trade entering at this moment.
                int inMarket = open.Count + sameMoment.Count();
                if (inMarket > s.MaxSimultaneousPositions) { s.MaxSimultaneousPositions = inMarket; s.WhenMaxSimultaneousPositions = sameMoment.Key; }
                open.AddRange(sameMoment);
            }
        }
    }
}
