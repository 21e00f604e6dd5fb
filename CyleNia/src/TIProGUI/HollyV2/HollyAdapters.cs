/*
 * Converts Holly data from the server into the view's signal and row types: live StrategyTrade
 * objects become TodaySignal, subscribed strategies become StrategyRow, and keyed rows from two
 * CSV layouts become HistoricalSignal. ReadCsv and SplitRecords turn a CSV body into header-keyed
 * dictionaries, which ToHistorical and ToHistoryTrade read through Text and Number, so absent,
 * blank or unparsable cells become empty text or no value. Optional prices pass through Positive,
 * and times read from trades and CSV rows go through the caller's toEt converter before they are
 * stored.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using CyleNia.TIProGUI.AI;
using CyleNia.MiscSupport;

namespace CyleNia.TIProGUI.HollyV2
{
    public static class HollyAdapters
    {
        /// <summary>
        /// One row of Holly's payload, normalized. The trade's ID is used verbatim
        /// when present; otherwise a key is built from the symbol and entry time.
        /// </summary>
        public static TodaySignal ToSignal(StrategyTrade trade, string company, Func<DateTime, DateTime> toEt)
        {
            // A null trade gives a null signal, which Rebuild in the feed skips.
            if (trade == null) return null;

            // Fallback key example: symbol ABC with an entry time of 5 ticks gives "ABC|5", and
            // invariant formatting keeps the digits the same under any culture. A null symbol
            // simply contributes nothing, giving "|5".
            string id = string.IsNullOrEmpty(trade.ID)
                ? trade.Symbol + "|" + trade.EntryTime.Ticks.ToString(CultureInfo.InvariantCulture)
                : trade.ID;

            // Text fields fall back to empty strings so the view never sees null. Entry is copied
            // as is, the optional prices pass through Positive, and the optional times are
            // converted only when present.
            return new TodaySignal
            {
                Id = id,
                Symbol = trade.Symbol ?? "",
                Company = company ?? "",
                StrategyName = trade.StrategyName ?? "",
                SegmentName = trade.SegmentName ?? "",
                IsLong = trade.IsLong,
                EntryTime = toEt(trade.EntryTime),
                Entry = trade.EntryPrice,
                Last = Positive(trade.LastPrice),
                EngineStop = Positive(trade.StopPrice),
                ReentryPrice = Positive(trade.ReenterPrice),
                ReentryStop = Positive(trade.ReenterStopPrice),
                ReentryTime = trade.ReenterTime.HasValue ? toEt(trade.ReenterTime.Value) : new DateTime?(),
                ExitPrice = Positive(trade.ExitPrice),
                ExitTime = trade.ExitTime.HasValue ? toEt(trade.ExitTime.Value) : new DateTime?(),
                ExitReason = trade.ExitReason ?? ""
            };
        }

        /// <summary>
        /// One Today row summarizing a subscribed strategy.
        /// </summary>
        public static StrategyRow ToRow(AIStrategy strategy, string key, IEnumerable<TodaySignal> today)
        {
            // The strategy itself must not be null, because its properties are read directly.
            // WinRate and ProfitFactor keep zero but drop negative or NaN values, and
            // LastSignalTime and OptimizedDate are stored without time zone conversion.
            var row = new StrategyRow
            {
                Key = key,
                Name = strategy.Strategy ?? "",
                Segment = strategy.Segment ?? "",
                SegmentCode = strategy.SegmentCode ?? "",
                IsLong = strategy.IsLong,
                WinRate = NonNegative(strategy.WinRate),
                ProfitFactor = NonNegative(strategy.ProfitFactor),
                LastSymbol = strategy.LastSymbol ?? "",
                LastSignalPrice = Positive(strategy.LastSignalPrice),
                LastSignalTime = strategy.LastSignalTime,
                // Reading SL / TS / PT may throw; a row must never throw. One bad
                // value must not leave the row empty: the other two survive, the
                // bad one reads as empty.
                StopLoss = SafeText(() => strategy.StopLoss),
                TimeStop = SafeText(() => strategy.TimeStop),
                ProfitTarget = SafeText(() => strategy.ProfitTarget),
                TimeFrame = strategy.TimeFrame ?? "",
                TotalTrades = strategy.TotalTrades,
                MaxTradesPerDay = strategy.MaxTradesPerDay,
                OptimizedDate = strategy.OptimizedDate
            };
            // A null sequence of today's signals leaves Today as the row was constructed.
            if (today != null) row.Today.AddRange(today);
            return row;
        }

        /// <summary>
        /// Runs a property read and turns both a null result and any exception into an empty
        /// string.
        /// </summary>
        private static string SafeText(Func<string> read)
        {
            try { return read() ?? ""; }
            catch (Exception) { return ""; }
        }

        /// <summary>
        /// Example: 12.5 stays 12.5, while 0, -3, NaN or null all become null, so a zero price
        /// reads as no price.
        /// </summary>
        private static double? Positive(double? v) { return (v.HasValue && v.Value > 0 && !double.IsNaN(v.Value)) ? v : null; }
        /// <summary>
        /// Like Positive but keeps zero: 0 stays 0, while -0.1 and NaN become null.
        /// </summary>
        private static double? NonNegative(double? v) { return (v.HasValue && v.Value >= 0 && !double.IsNaN(v.Value)) ? v : null; }

        /// <summary>
        /// One HISTORICAL csv record -> signal. Numeric columns that are missing
        /// or unparsable read as absent.
        /// </summary>
        public static HistoricalSignal ToHistorical(IReadOnlyDictionary<string, string> row,
                                                    Func<DateTime, DateTime> toEt,
                                                    Func<string, string> companyOf,
                                                    DateTime todayEt)
        {
            // A row is rejected with null if it has no symbol or if its entry price is missing,
            // zero or negative.
            string symbol = Text(row, "symbol");
            if (string.IsNullOrEmpty(symbol)) return null;
            double entry = Number(row, "entry_price") ?? 0;
            if (entry <= 0) return null;
            // Only "1" or "true" in any letter case marks a long trade; an empty or other value
            // means short, the reverse of ToHistoryTrade's default.
            bool isLong = Text(row, "is_long") == "1" ||
                          string.Equals(Text(row, "is_long"), "true", StringComparison.OrdinalIgnoreCase);

            // The cast truncates any fraction, and a missing timet becomes 0, which goes to
            // ServerFormats.FromTimeT like any other value.
            long timeT = (long)(Number(row, "timet") ?? 0);
            long entryT = (long)(Number(row, "entry_timet") ?? 0);
            DateTime? signalEt = ServerFormats.FromTimeT(timeT);
            DateTime? entryEt = ServerFormats.FromTimeT(entryT);
            // When the entry time gives no date, the signal time stands in for it, and entryT
            // takes timet so the Id below is built from the time actually used.
            if (!entryEt.HasValue) { entryEt = signalEt; entryT = timeT; }
            // With neither time usable there is nothing to place the signal on, so the row is
            // rejected.
            if (!entryEt.HasValue) return null;

            DateTime entryLocal = toEt(entryEt.Value);
            // The favourable extreme depends on side: high for a long, low for a short. Positive
            // later drops it when it is missing or not positive.
            double? peak = isLong ? Number(row, "high") : Number(row, "low");

            // Example: with total_days missing, an entry on a Monday read on the Wednesday of that
            // week gives 2. The count compares dates only and is clamped at 0 if the entry's date
            // is after todayEt.
            int days = (int)(Number(row, "total_days") ?? 0);
            if (days <= 0) days = Math.Max(0, (int)(todayEt.Date - entryLocal.Date).TotalDays);

            // Id example: symbol ABC, entryT 123 and a long side give "ABC|123|L". SignalTime
            // falls back to the entry time when timet was unusable.
            return new HistoricalSignal
            {
                Id = symbol + "|" + entryT.ToString(CultureInfo.InvariantCulture) + "|" + (isLong ? "L" : "S"),
                Symbol = symbol,
                Company = companyOf != null ? companyOf(symbol) ?? "" : "",
                StrategyName = Text(row, "type"),
                IsLong = isLong,
                SignalTime = signalEt.HasValue ? toEt(signalEt.Value) : entryLocal,
                EntryTime = entryLocal,
                Entry = entry,
                Last = Positive(Number(row, "last")),
                PeakPrice = Positive(peak),
                Days = days
            };
        }

        /// <summary>
        /// One HISTORY_TRADES2.V record -> signal. Entry fields and exit fields use
        /// distinct names: PRICE/TIME back up the entry, EXIT_PRICE/EXIT_TIME the exit.
        /// </summary>
        public static HistoricalSignal ToHistoryTrade(IReadOnlyDictionary<string, string> row,
                                                      Func<DateTime, DateTime> toEt,
                                                      Func<string, string> companyOf,
                                                      DateTime nowEt)
        {
            // Column names here are upper case; lookups ignore case when the row comes from
            // ReadCsv.
            string symbol = Text(row, "SYMBOL");
            if (string.IsNullOrEmpty(symbol)) return null;
            double entry = Number(row, "ENTRY_PRICE") ?? 0;
            // ENTRY_PRICE is preferred, and PRICE is read only when that is missing, zero or
            // negative. A row with neither price positive is rejected.
            if (entry <= 0) entry = Number(row, "PRICE") ?? 0;
            if (entry <= 0) return null;

            long entryT = (long)(Number(row, "ENTRY_TIME") ?? 0);
            // Same fallback for the time: TIME is used when ENTRY_TIME is missing or not positive,
            // and entryT keeps whichever value was taken, for use in the Id.
            if (entryT <= 0) entryT = (long)(Number(row, "TIME") ?? 0);
            DateTime? entryEt = ServerFormats.FromTimeT(entryT);
            if (!entryEt.HasValue) return null;
            DateTime entryLocal = toEt(entryEt.Value);
            // Unlike ToHistorical, side defaults to long: only "0" or "false" in any case marks a
            // short, so a missing IS_LONG counts as long.
            bool isLong = Text(row, "IS_LONG") != "0" &&
                          !string.Equals(Text(row, "IS_LONG"), "false", StringComparison.OrdinalIgnoreCase);

            // A missing or non-positive exit price leaves the trade open. An exit time is kept
            // only when EXIT_TIME is positive and FromTimeT turns it into a date.
            double? exit = Positive(Number(row, "EXIT_PRICE"));
            long exitT = (long)(Number(row, "EXIT_TIME") ?? 0);
            DateTime? exitEt = null;
            if (exitT > 0)
            {
                DateTime? exitServer = ServerFormats.FromTimeT(exitT);
                if (exitServer.HasValue) exitEt = toEt(exitServer.Value);
            }
            // Example: a closed trade with EXIT_PRICE 11 shows 11 as Last even if LAST is 12, and
            // its CurrentLast stays null; an open trade shows LAST in both.
            double? close = exit.HasValue ? exit : Positive(Number(row, "LAST"));
            // Open trades, and trades whose exit time could not be read, are measured up to nowEt
            // for Days and HoldMinutes.
            DateTime end = exitEt ?? nowEt;
            // MAX_PROFIT and MIN_PROFIT keep their sign as read. The peak example: entry 10 with
            // MAX_PROFIT 2 gives 12 for a long and 8 for a short, while a short whose MAX_PROFIT
            // reaches the entry gets no peak because Positive drops the result.
            double? maxProfit = Number(row, "MAX_PROFIT");
            double? minProfit = Number(row, "MIN_PROFIT");
            double? stopOriginal = Positive(Number(row, "STOP_PRICE"));

            // The "H|" prefix sets these ids apart from the ones built by ToHistorical. The
            // fallback for ABC, entryT 123, long, strategy S is "H|ABC|123|L|S".
            string id2 = Text(row, "ID2");
            string strategyName = Text(row, "STRATEGY_NAME");
            var signal = new HistoricalSignal
            {
                // ID2 is used verbatim when present.
                Id = "H|" + (id2.Length > 0 ? id2 : symbol + "|" + entryT.ToString(CultureInfo.InvariantCulture) +
                                                    "|" + (isLong ? "L" : "S") + "|" + strategyName),
                Symbol = symbol,
                Company = companyOf != null ? companyOf(symbol) ?? "" : "",
                StrategyName = strategyName,
                SegmentName = Text(row, "SEGMENT_NAME"),
                IsLong = isLong,
                SignalTime = entryLocal,
                EntryTime = entryLocal,
                Entry = entry,
                Last = close,
                CurrentLast = exit.HasValue ? null : close,
                FromHistory = true,
                ExitPrice = exit,
                ExitTime = exitEt,
                ExitReason = Text(row, "EXIT_REASON"),
                MaxProfit = maxProfit,
                MinProfit = minProfit,
                StopOriginal = stopOriginal,
                Days = Math.Max(0, (int)(end.Date - entryLocal.Date).TotalDays),
                HoldMinutes = HollyMath.MinutesBetween(entryLocal, end)
            };
            // The server's best excursion as a price.
            if (maxProfit.HasValue && maxProfit.Value > 0)
                signal.PeakPrice = Positive(isLong ? entry + maxProfit.Value : entry - maxProfit.Value);
            return signal;
        }

        /// <summary>
        /// Returns the trimmed cell, or an empty string when the row is null, the key is absent or
        /// its value is null.
        /// </summary>
        private static string Text(IReadOnlyDictionary<string, string> row, string key)
        {
            string value;
            return row != null && row.TryGetValue(key, out value) && value != null ? value.Trim() : "";
        }

        /// <summary>
        /// Parses with invariant culture and NumberStyles.Float, so "1.5" and "2e3" parse while
        /// "1,5" and thousands separators do not; blank, unparsable, NaN and infinite cells all
        /// give null.
        /// </summary>
        private static double? Number(IReadOnlyDictionary<string, string> row, string key)
        {
            string value = Text(row, key);
            double result;
            return value.Length > 0 &&
                   double.TryParse(value, NumberStyles.Float, CultureInfo.InvariantCulture, out result) &&
                   !double.IsNaN(result) && !double.IsInfinity(result)
                ? result : (double?)null;
        }

        /// <summary>
        /// Parses a server CSV body into header-keyed rows. Quoted fields and
        /// double-quote escaping are honored, and a quoted field may span lines.
        /// Fields beyond the record's end are left out.
        /// </summary>
        public static List<Dictionary<string, string>> ReadCsv(string csv)
        {
            // Header names are trimmed and matched ignoring case, while values are kept untrimmed
            // for Text to trim. Blank input, or a header with no data rows, gives an empty list.
            var rows = new List<Dictionary<string, string>>();
            if (string.IsNullOrWhiteSpace(csv)) return rows;

            var records = SplitRecords(csv);
            if (records.Count < 2) return rows;

            var header = records[0];
            for (int r = 1; r < records.Count; r++)
            {
                // A record whose only field is empty is a trailing blank line.
                if (records[r].Count == 1 && records[r][0].Length == 0) continue;
                var dict = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                // Only positions present in both the header and the record are filled, so a short
                // record lacks the later keys. If two header names match after trimming and
                // ignoring case, the later column wins.
                for (int c = 0; c < header.Count && c < records[r].Count; c++)
                    dict[header[c].Trim()] = records[r][c];
                rows.Add(dict);
            }
            return rows;
        }

        /// <summary>
        /// Minimal RFC-4180 splitter: splits the text into records of decoded
        /// fields, keeping line breaks inside quoted fields.
        /// </summary>
        private static List<List<string>> SplitRecords(string text)
        {
            // Walks the text once, collecting characters into field, fields into current and
            // finished records into records.
            var records = new List<List<string>>();
            var current = new List<string>();
            var field = new System.Text.StringBuilder();
            // While inQuotes is set, commas, carriage returns and line feeds are kept as data
            // instead of splitting.
            bool inQuotes = false;
            for (int i = 0; i < text.Length; i++)
            {
                char ch = text[i];
                if (inQuotes)
                {
                    if (ch == '"')
                    {
                        // A doubled quote inside quotes becomes one literal quote and skips the
                        // second, and any other quote closes the quoted part; for example "b""c"
                        // decodes to b"c.
                        if (i + 1 < text.Length && text[i + 1] == '"') { field.Append('"'); i++; }
                        else inQuotes = false;
                    }
                    else field.Append(ch);
                    continue;
                }
                // A quote outside quotes opens a quoted part even in the middle of a field, and
                // the quote itself is not stored.
                if (ch == '"') { inQuotes = true; continue; }
                if (ch == ',') { current.Add(field.ToString()); field.Clear(); continue; }
                // Carriage returns outside quotes are dropped, so CRLF and LF line endings give
                // the same records.
                if (ch == '\r') continue;
                // A line feed closes the current field and record, so a blank line yields a record
                // with one empty field, which ReadCsv skips.
                if (ch == '\n') { current.Add(field.ToString()); field.Clear(); records.Add(current); current = new List<string>(); continue; }
                field.Append(ch);
            }
            // Flushes a last record that has no line feed after it. Text ending in a line feed
            // leaves nothing pending and adds no empty record, but a trailing "a," still gives the
            // fields a and empty.
            if (field.Length > 0 || current.Count > 0) { current.Add(field.ToString()); records.Add(current); }
            return records;
        }

        /// <summary>
        /// Column names of the HISTORICAL csv.
        /// type is the strategy's name.
        /// </summary>
        public static class LongTermColumns
        {
            /// <summary>
            /// ToHistorical reads these same keys as literal strings rather than through these
            /// constants.
            /// </summary>
            public const string SignalTime = "timet";
            public const string IsLong = "is_long";
            public const string Symbol = "symbol";
            public const string Type = "type"; // strategy name
            public const string Last = "last";
            public const string EntryTime = "entry_timet";
            public const string EntryPrice = "entry_price";
            public const string TotalChange = "total_change";
            public const string TotalChangePercent = "total_change_percent";
            public const string High = "high";
            public const string Low = "low";
            public const string DaysProfitable = "days_profitable";
            public const string TotalDays = "total_days";
            public const string Mfe = "mfe";
            public const string Mae = "mae";
        }
    }
}
