using System;
using System.Collections.Generic;
using CyleNia.MiscSupport;

namespace CyleNia.TIProGUI
{
    /// <summary>
    /// One trade of an OddsMaker results file, with every column of its row kept as a filter
    /// value under the column's header.
    /// </summary>
    public class OddsMakerTradeRecord
    {
        private readonly Dictionary<string, string> _filters = new Dictionary<string, string>();

        public string Symbol;
        public bool Long;
        public DateTime EntryTime;
        public double EntryPrice;
        public DateTime ExitTime;
        public double ExitPrice;
        public string ExitReason;

        /// <summary>The stop and target prices, when the file has them and they were asked for.</summary>
        public double? StopLossPrice;
        public double? ProfitTargetPrice;

        /// <summary>Shares traded; set by the sizing method.</summary>
        public int Shares = 1;

        /// <summary>Dollars the trade made over all its shares: exit less entry, the other way round for a short.</summary>
        public double ProfitDollars()
        {
            double perShare = Long ? ExitPrice - EntryPrice : EntryPrice - ExitPrice;
            return perShare * Shares;
        }

        /// <summary>The trade's move as a percent of its entry price, in its own direction; 0 with no entry price.</summary>
        public double ProfitPercent()
        {
            if (EntryPrice == 0) return 0;
            double perShare = Long ? ExitPrice - EntryPrice : EntryPrice - ExitPrice;
            return perShare / EntryPrice * 100.0;
        }

        /// <summary>Keeps a column's text. A later value for the same header replaces the first.</summary>
        public void AddFilter(string header, string value)
        {
            if (header == null) return;
            _filters[header] = value ?? "";
        }

        /// <summary>A column's text, or null when the row did not have the column.</summary>
        public string GetFilterValue(string header)
        {
            string value;
            return header != null && _filters.TryGetValue(header, out value) ? value : null;
        }

        /// <summary>A column as a number, or null when it is missing, empty or not a number.</summary>
        public double? GetFilterValueAsDouble(string header)
        {
            string text = GetFilterValue(header);
            double value;
            if (string.IsNullOrWhiteSpace(text) || !ServerFormats.TryParse(text, out value)) return null;
            return value;
        }
    }
}
