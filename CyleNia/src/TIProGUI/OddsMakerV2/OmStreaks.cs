/*
 * Reads the day points once, skipping days with zero trades, to find the longest runs of winning
 * and losing traded days and the best and worst day's profit with their dates. A second pass
 * collects every traded day whose date falls inside the longest winning run's span. A day with
 * exactly zero profit resets both runs. Tier grades the longest winning run.
 */
using System;
using System.Collections.Generic;

namespace CyleNia.TIProGUI.OddsMakerV2
{
    // The runs of winning and losing days, and the best and the worst day.
    //
    // ONLY A DAY THAT TRADED COUNTS.  A market day with no trades neither extends nor breaks a streak.
    public sealed class OmStreaks
    {
        public int LongestWinning;
        public DateTime? WinningFrom;
        public DateTime? WinningTo;
        public int LongestLosing;
        public double BestDay;
        public DateTime? BestDayDate;
        public double WorstDay;
        public DateTime? WorstDayDate;
        // every traded day inside the longest winning run
        public HashSet<DateTime> WinningDays = new HashSet<DateTime>();

        public OmStreakTier Tier(int threshold)
        {
            // A threshold below 2 is raised to 2; for example, a run of 9 with threshold 3 yields
            // Silver.
            if (LongestWinning < Math.Max(2, threshold)) return OmStreakTier.None;
            if (LongestWinning >= 10) return OmStreakTier.Gold;
            return LongestWinning >= 8 ? OmStreakTier.Silver : OmStreakTier.Bronze;
        }

        public static OmStreaks Of(IReadOnlyList<OmDayPoint> days)
        {
            var result = new OmStreaks();
            // A null list gives zero counts and null dates.
            if (days == null) return result;
            int winning = 0, losing = 0;
            DateTime? runStart = null;
            bool any = false;
            foreach (var day in days)
            {
                if (day.Trades == 0) continue;
                // The any flag lets the first traded day seed best and worst, even when every
                // profit is negative.
                if (!any || day.Profit > result.BestDay) { result.BestDay = day.Profit; result.BestDayDate = day.Day; }
                if (!any || day.Profit < result.WorstDay) { result.WorstDay = day.Profit; result.WorstDayDate = day.Day; }
                any = true;
                if (day.Profit > 0)
                {
                    if (winning == 0) runStart = day.Day;
                    winning++;
                    losing = 0;
                    // Strictly greater, so a tie keeps the earlier run and its dates.
                    if (winning > result.LongestWinning)
                    {
                        result.LongestWinning = winning;
                        result.WinningFrom = runStart;
                        result.WinningTo = day.Day;
                    }
                }
                else if (day.Profit < 0)
                {
                    losing++;
                    winning = 0;
                    if (losing > result.LongestLosing) result.LongestLosing = losing;
                }
                else
                {
                    winning = 0;
                    losing = 0;
                }
            }
            // WinningFrom stays null unless some traded day had positive profit.
            if (result.WinningFrom.HasValue)
            {
                foreach (var day in days)
                    if (day.Trades > 0 && day.Day >= result.WinningFrom.Value && day.Day <= result.WinningTo.Value)
                        result.WinningDays.Add(day.Day);
            }
            return result;
        }
    }
}
