using System;
using System.Collections.Generic;

namespace CyleNia.TIProGUI.OddsMakerClassic
{
    /// <summary>
    /// Thresholds and sizes used by the column scan.
    /// </summary>
    public sealed class OmScanSettings
    {
        /// <summary>Smallest partition a group is allowed to have.</summary>
        public int MinTrades = 50;

        /// <summary>The same bound as a share of the entered trades, and the larger one wins.</summary>
        public double MinShare = 0.05;

        /// <summary>
        /// Fewest distinct days a group may span.
        /// </summary>
        public int MinDays = 10;

        /// <summary>
        /// Fewest distinct symbols a group may hold.
        /// </summary>
        public int MinSymbols = 10;

        /// <summary>Quantile bins per column, i.e. ten deciles.</summary>
        public int Groups = 10;

        /// <summary>Label shuffles.</summary>
        public int Shuffles = 1000;

        /// <summary>The cap is this quantile of the whole test.</summary>
        public double WinsorLow = 0.01;

        /// <summary>
        /// Upper quantile of the whole test used for the high cap.
        /// </summary>
        public double WinsorHigh = 0.99;

        /// <summary>
        /// The fraction of one group's trades that must also be in another group's to mark it SameAs.
        /// </summary>
        public double SameTradesOverlap = 0.8;
        /// <summary>
        /// Share of one day's trades above which a column is treated as constant within the day.
        /// </summary>
        public double DayConstantShare = 0.9;

        /// <summary>Buckets for the time of day test, in minutes.</summary>
        public int TimeBucketMinutes = 30;

        /// <summary>Above this correlation with the time of day, the column is treated as a proxy for the hour.</summary>
        public double TimeProxyCorrelation = 0.5;
    }

    /// <summary>
    /// One group of a column, judged against the trades outside it.
    /// </summary>
    public sealed class OmScanFinding
    {
        public OmAddedColumn Column;

        public OmScanFamily Family;

        public OmFidelity Fidelity;

        public double GroupMin;

        public double GroupMax;

        /// <summary>This group holds the smallest value observed in the column, regardless of which group that is.</summary>
        public bool LowestObserved;

        public bool HighestObserved;

        /// <summary>
        /// Upper bound of the neighbouring lower group; NaN when there is none, which LeaveOutGroup
        /// treats as no range.
        /// </summary>
        public double PrevMax = double.NaN;

        public double NextMin = double.NaN;

        /// <summary>Which quantile bin this is, 1-based, for naming the group.</summary>
        public int GroupNumber;

        /// <summary>The number of quantile bins the column was cut into, for the same purpose.</summary>
        public int GroupCount;

        /// <summary>How the stored band reads back out.</summary>
        public string RangeText;

        public int Trades;

        public int Days;

        public int Symbols;

        public int Units;

        public double KeptShare;

        public double T;

        /// <summary>Share of label shuffles that reached this side's statistic.</summary>
        public double Chance;

        public double TCell = double.NaN;

        public double ChanceCell = double.NaN;

        public double AvgIn;

        public double AvgOut;

        public double TotalIn;

        public double TotalOut;

        public double PfIn;

        public double PfOut;

        public double PfInWithoutBest;
        public double PfInCapped;

        public double TimeCorr = double.NaN;

        public bool TimeProxy;

        public bool ReadingsDisagree;

        public double TopDayShare;

        public double PfFirstHalf = double.NaN;
        public double PfSecondHalf = double.NaN;

        public int TradesFirstHalf;

        public int TradesSecondHalf;

        public double PriceTenth;

        public double MedianPrice;

        public double ShareUnder1;

        public double ShareUnder2;

        /// <summary>
        /// Index of the group this one duplicates, or -1 for none.
        /// </summary>
        public int SameAs = -1;

        public int TradesInDropped;

        public double PfInDropped = double.NaN;

        public int TradesOutDropped;

        public double PfOutDropped = double.NaN;

        public double AvgInDropped;

        public double AvgOutDropped;

        public ulong[] Members;

        public bool Better
        {
            // A positive T means the group does better than the trades outside it.
            get { return T > 0; }
        }
    }

    public sealed class OmScanResult
    {
        public int Trades;

        public int Days;

        public int Symbols;

        public int Shuffles;

        public int Seed;

        public DateTime SplitDay;

        public int FiltersScanned;

        public int FiltersSkipped;

        public int WithinDayFilters;

        public int DayLevelFilters;

        public int MinTradesUsed;

        public int MinDaysUsed;

        public int MinSymbolsUsed;

        public double MinShareUsed;

        /// <summary>Each group tested on its own, against every other group's trades.</summary>
        public List<OmScanFinding> WithinDay = new List<OmScanFinding>();

        /// <summary>Groups judged at the day level.</summary>
        public List<OmScanFinding> DayLevel = new List<OmScanFinding>();

        /// <summary>
        /// Bars start as NaN until a scan sets them.
        /// </summary>
        public double BarWithinDay = double.NaN;

        public double BarDayLevel = double.NaN;

        public double BarWithinDayCell = double.NaN;

        public int SingleTradeDayTrades;

        public double WholePf;

        public double WholeAvg;

        public double RunMedianPrice;
        public double RunShareUnder1;
        public double RunShareUnder2;

        public double CapLow;
        public double CapHigh;

        public int TimeBucketMinutes;

        /// <summary>
        /// Starts empty rather than null so it can be shown directly.
        /// </summary>
        public string Message = "";

        public bool Cancelled;
    }
}
