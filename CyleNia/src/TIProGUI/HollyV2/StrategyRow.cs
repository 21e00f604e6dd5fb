/*
 * Keeps one strategy's stats as plain fields and works out its figures for today from the Today
 * list each time they are read, so counts and sums always match the list as it stands. Profit, win
 * rate and average count only signals that have a mark, and profit and average take the armed size
 * from the caller.
 */
using System;
using System.Collections.Generic;

namespace CyleNia.TIProGUI.HollyV2
{
    /// <summary>One row of the strategy table: a strategy's stats as the table's columns read
    /// them, and its signals today.</summary>
    public sealed class StrategyRow
    {
        public string Key = "";
        public string Name = "";
        public string Segment = "";
        public string SegmentCode = "";
        public bool IsLong = true;

        public string LastSymbol = "";
        public double? WinRate;
        public double TotalTrades;
        public double? ProfitFactor;
        public double MaxTradesPerDay;
        public string StopLoss = "";
        public string TimeStop = "";
        public string ProfitTarget = "";
        public double? LastSignalPrice;
        public DateTime? LastSignalTime;
        public string TimeFrame = "";
        public DateTime? OptimizedDate;

        /// <summary>Today's signals of the strategy.</summary>
        public List<TodaySignal> Today = new List<TodaySignal>();

        public int TradesToday
        {
            get { return Today.Count; }
        }

        public int OpenToday
        {
            get
            {
                int open = 0;
                foreach (var s in Today)
                    if (s.IsOn)
                        open++;
                return open;
            }
        }

        public int ClosedToday
        {
            // Every signal whose IsOn is false counts as closed. For example, 5 signals with 2 on
            // give 2 open and 3 closed.
            get { return Today.Count - OpenToday; }
        }

        /// <summary>Today's net P/L$ at the armed size, summed over every signal that has a mark.</summary>
        public double ProfitToday(HollySize size)
        {
            double pnl = 0;
            foreach (var s in Today)
                if (s.HasMark)
                    pnl += s.NetPnl(size);
            return pnl;
        }

        public double? WinRateToday
        {
            get
            {
                int total = 0, won = 0;
                foreach (var s in Today)
                {
                    if (!s.HasMark)
                        continue;
                    total++;
                    // A signal with a Change of exactly zero counts toward the total but not as a
                    // win. For example, changes of +1, 0 and -2 give 33.3.
                    if (s.Change > 0)
                        won++;
                }
                // Gives null instead of zero when no signal has a mark, so an empty day shows no
                // rate rather than 0%.
                return total > 0 ? (double?)(100.0 * won / total) : null;
            }
        }

        public double? AverageToday(HollySize size)
        {
            int total = 0;
            double sum = 0;
            foreach (var s in Today)
            {
                if (!s.HasMark)
                    continue;
                total++;
                sum += s.NetPnl(size);
            }
            // Uses the same null rule. For example, net P/L of 40 and -10 on two marked signals
            // averages 15.
            return total > 0 ? (double?)(sum / total) : null;
        }
    }
}
