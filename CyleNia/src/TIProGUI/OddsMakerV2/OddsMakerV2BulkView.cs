/*
 * Plain data types for a scan: settings with default thresholds, one finding per column range, an
 * overall result that keeps findings in two lists, and a replication record. None of these types
 * has logic except Better, which reads the sign of T. Fields that start as NaN or -1 keep that
 * value until code assigns them.
 */
using System;
using System.Collections.Generic;
using CyleNia.ZenbeLio;

namespace CyleNia.TIProGUI.OddsMakerV2
{
    /// <summary>
    /// Thresholds and scan sizes, all public fields with defaults. A caller can change any of them
    /// on an instance before it is used.
    /// </summary>
    public sealed class OmScanSettings
    {
        public int MinTrades = 50;
        public double MinShare = 0.05;
        public int MinDays = 10;
        public int MinSymbols = 10;

        public int Groups = 10;
        public int Shuffles = 1000;
        public double WinsorLow = 0.01, WinsorHigh = 0.99;
        public double SameTradesOverlap = 0.8;
        public double DayConstantShare = 0.90;
        public int TimeBucketMinutes = 30;
        public double TimeProxyCorrelation = 0.5;
    }

    public sealed class OmScanFinding
    {
        public OmAddedColumn Column;
        public OmScanFamily Family;
        public OmFidelity Fidelity;
        public double GroupMin, GroupMax;
        /// <summary>
        /// These default to NaN. Any comparison with NaN is false, so code reading them has to test
        /// with double.IsNaN rather than with less-than or greater-than.
        /// </summary>
        public double PrevMax = double.NaN, NextMin = double.NaN;
        public bool LowestObserved, HighestObserved;
        public int GroupNumber, GroupCount;
        public string RangeText;
        public int Trades, Days, Symbols, Units;
        public double KeptShare;
        public double T;
        public double Chance;
        public double TCell = double.NaN, ChanceCell = double.NaN;
        public bool TimeProxy;
        public double TimeCorr = double.NaN;
        public bool ReadingsDisagree;
        public double AvgIn, AvgOut;
        public double TotalIn, TotalOut;
        public double PfIn, PfOut;
        public double PfInWithoutBest, PfInCapped;
        public double PfFirstHalf = double.NaN, PfSecondHalf = double.NaN;
        public double TopDayShare;
        public int TradesFirstHalf, TradesSecondHalf;
        public double MedianPrice;
        public double ShareUnder1, ShareUnder2;
        public double PriceTenth;
        public ulong[] Members;
        /// <summary>
        /// It starts at -1, which no list index can be.
        /// </summary>
        public int SameAs = -1;
        public int TradesInDropped, TradesOutDropped;
        public double PfInDropped = double.NaN, PfOutDropped = double.NaN;
        public double AvgInDropped, AvgOutDropped;
        /// <summary>
        /// True only when T is above zero. A T of zero or NaN gives false.
        /// </summary>
        public bool Better { get { return T > 0; } }
    }

    public sealed class OmScanResult
    {
        /// <summary>
        /// Both lists are created with the result. They are empty but never null unless something
        /// reassigns them.
        /// </summary>
        public List<OmScanFinding> WithinDay = new List<OmScanFinding>();
        public List<OmScanFinding> DayLevel = new List<OmScanFinding>();
        public int Trades, Days, Symbols, Shuffles, Seed;
        public DateTime SplitDay;
        public int FiltersScanned, FiltersSkipped;
        public int WithinDayFilters, DayLevelFilters;
        public int MinTradesUsed, MinDaysUsed, MinSymbolsUsed;
        public double MinShareUsed;
        public double WholePf, WholeAvg;
        public int SingleTradeDayTrades = 0;
        public double CapLow, CapHigh;
        public int TimeBucketMinutes;
        public double RunMedianPrice, RunShareUnder1, RunShareUnder2;
        public double BarWithinDay = double.NaN, BarDayLevel = double.NaN;
        public double BarWithinDayCell = double.NaN;
        public bool Cancelled;
        /// <summary>
        /// Starts as an empty string rather than null.
        /// </summary>
        public string Message = "";
    }

    public sealed class OmReplication
    {
        public bool ColumnFound;
        public int Trades, TradesIn, TradesOut, Days;
        public double AvgIn, AvgOut;
        public double PfIn = double.NaN, PfOut = double.NaN;
        public double T;
        public bool SameDirection, Conflicting, Holds;
        public string Message = "";
    }
}
