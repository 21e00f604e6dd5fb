using System;
using System.Collections.Generic;

namespace CyleNia.TIProGUI.OddsMakerV2
{
    /// <summary>
    /// One set of thresholds, with a flag that says whether anyone has measured them.
    ///
    /// The flag is in the object rather than beside it in a settings screen, so nothing that
    /// consults a threshold can lose track of the fact that it is a guess. Every default here is
    /// a guess.
    /// </summary>
    public sealed class OmQuantThresholds
    {
        /// <summary>
        /// Stays true until someone has measured these values. Everything that consults them should
        /// treat them as guesses while it is set.
        /// </summary>
        public bool IsPlaceholder = true;

        public int[] WindowDays = { 14, 30, 64 };
        public double WinsorCapPerShare = 2.0;
        public double WinsorCapPercent = 10.0;

        // One trade worth this share of the whole result is a single point of failure.
        public double TopTradeShareWarn = 0.10;
        public double TopTradeShareFail = 0.25;
        public double TopDayShareWarn = 0.25;
        public double TopDayShareFail = 0.40;
        public double TopSymbolDayShareWarn = 0.20;
        public double TopSymbolDayShareFail = 0.35;
        // A day that pays at least this multiple of the median winning day is an outlier.
        public double OutlierDayMultiple = 5.0;
        public int OutlierDaysWarn = 2;
        public int OutlierDaysFail = 4;

        public int MinTrades = 30;
        public int MinPositiveDays = 5;
        public int MinSymbols = 10;

        // Trimming the best few trades and re-scoring should take only a small bite out of a
        // result that is real.
        public double CollapseWarnRatio = 0.6;
        public double CollapseFailRatio = 0.35;

        public double WinsorGapWarn = 1.5;

        public double FrontLoadedFirstThird = 0.6;
        public double FrontLoadedLastThird = 0.1;

        /// <summary>
        /// Fraction of the test window scored as in-sample; the rest is held out.
        /// </summary>
        public double InSampleShare = 0.65;
        public double OutOfSampleWarnRatio = 0.5;

        public double MinActiveDayFraction = 0.5;

        /// <summary>
        /// Days the setup never fired on, as a share of the days the market ran, above which
        /// the result is a warning.
        /// </summary>
        public double QuietShareWarn = 0.5;

        /// <summary>
        /// Puts every number back to its starting value, in this same object (so holders of it
        /// see the change), and marks them as guesses again.
        /// </summary>
        public void ResetToPlaceholders()
        {
            var fresh = new OmQuantThresholds();
            foreach (var field in typeof(OmQuantThresholds).GetFields())
                field.SetValue(this, field.GetValue(fresh));
            IsPlaceholder = true;
        }

        public OmQuantThresholds Clone()
        {
            // MemberwiseClone would share the array, so WindowDays is copied separately.
            var copy = (OmQuantThresholds)MemberwiseClone();
            copy.WindowDays = (int[])WindowDays.Clone();
            return copy;
        }
    }

    public sealed class OmReason
    {
        public OmVerdictLevel Severity;
        public string Code;
        public string Text;
    }

    public sealed class OmVerdict
    {
        public OmVerdictLevel Level;
        public List<OmReason> Reasons = new List<OmReason>();

        public bool BlocksKeeper => Level == OmVerdictLevel.Fail;
        public bool NeedsAcknowledgment => Level == OmVerdictLevel.Warn;
        /// <summary>
        /// Both Warn and Fail need acknowledgment before applying; only Fail blocks keeping the
        /// setup.
        /// </summary>
        public bool NeedsAcknowledgmentToApply => Level != OmVerdictLevel.Pass;

        public string Word => Level == OmVerdictLevel.Pass ? "PASS" : Level == OmVerdictLevel.Warn ? "WARN" : "FAIL";
    }

    public sealed class OmShare
    {
        public double Amount;
        public int Of;
        public double Total;
        public DateTime? Day;
        /// <summary>
        /// NaN until computed, so a missing share isn't mistaken for zero.
        /// </summary>
        public double Share = Double.NaN;
        public string Label = "";
        public string Symbol = "";
    }

    public sealed class OmOutlierDay
    {
        public DateTime Day;
        public double Profit;
        public double Share;
        public int Trades;
        public string TopSymbol = "";
        public double TopSymbolProfit;
    }

    public sealed class OmEquityShape
    {
        public List<double> Cumulative = new List<double>();
        public List<DateTime> Days = new List<DateTime>();
        public double Peak;
        /// <summary>
        /// -1 means no peak has been found yet.
        /// </summary>
        public int PeakIndex = -1;
        public double Final;
        public double GivebackShare;
        public double MaxDrawdown;
        public double FirstThirdShare = Double.NaN;
        public double LastThirdShare = Double.NaN;
        public bool FrontLoaded;
    }
}
