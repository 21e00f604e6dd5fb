using System;
using System.Collections.Generic;
using System.Linq;

namespace CyleNia.TIProGUI.OddsMakerClassic
{
    /// <summary>
    /// Every number the concentration and consistency checks compare against, with
    /// the values they are given until someone chooses their own.
    /// </summary>
    public sealed class OmQuantThresholds
    {
        /// <summary>
        /// True until the numbers have been chosen from real use.
        /// </summary>
        public bool IsPlaceholder = true;

        /// <summary>
        /// The recent windows a strategy is reported over, in days.
        /// </summary>
        public int[] WindowDays = { 14, 30, 64 };

        /// <summary>
        /// Profit factor and expectancy computed on a trade whose per-share result is
        /// capped at plus or minus this many dollars, so one fill cannot carry the
        /// capped numbers.
        /// </summary>
        public double WinsorCapPerShare = 2;

        /// <summary>
        /// The same cap, in percent.
        /// </summary>
        public double WinsorCapPercent = 10;

        /// <summary>
        /// A single best trade carrying more than this share of the positive
        /// expectancy is worth a mention.
        /// </summary>
        public double TopTradeShareWarn = 0.10;

        /// <summary>
        /// ...and more than this one is the whole result and fails review.
        /// </summary>
        public double TopTradeShareFail = 0.25;

        /// <summary>
        /// A single day carrying more than this share of the profit is worth a
        /// mention.
        /// </summary>
        public double TopDayShareWarn = 0.25;

        /// <summary>
        /// ...and more than this one is the whole result and fails review.
        /// </summary>
        public double TopDayShareFail = 0.40;

        /// <summary>
        /// One symbol/day pair carrying more than this share of the profit is worth
        /// a mention.
        /// </summary>
        public double TopSymbolDayShareWarn = 0.20;

        /// <summary>
        /// ...and more than this one is the whole result and fails review.
        /// </summary>
        public double TopSymbolDayShareFail = 0.35;

        /// <summary>
        /// How many times a typical day a day's profit must be to count as an outlier. Each window
        /// records the threshold it actually used in OutlierThreshold.
        /// </summary>
        public double OutlierDayMultiple = 5;

        /// <summary>
        /// How many outlier days are worth a mention...
        /// </summary>
        public int OutlierDaysWarn = 2;

        /// <summary>
        /// ...and more than this many are the whole result.
        /// </summary>
        public int OutlierDaysFail = 4;

        /// <summary>
        /// Fewer completed trades than this and a profit factor or win rate is a
        /// handful of fills.
        /// </summary>
        public int MinTrades = 30;

        /// <summary>
        /// Fewer days than this carrying the gains and the whole run is one burst.
        /// </summary>
        public int MinPositiveDays = 5;

        /// <summary>
        /// Fewer symbols than this and a run says nothing about a strategy in
        /// general.
        /// </summary>
        public int MinSymbols = 10;

        /// <summary>
        /// A recent window whose expectancy falls below this fraction of the
        /// strategy's best window is worth a mention.
        /// </summary>
        public double CollapseWarnRatio = 0.6;

        /// <summary>
        /// ...and below this fraction it is a failure.
        /// </summary>
        public double CollapseFailRatio = 0.35;

        /// <summary>
        /// The gap between the raw and winsorized results above which a mention is warranted.
        /// </summary>
        public double WinsorGapWarn = 1.5;

        /// <summary>
        /// A result with more than the first share of its gain in its first third,
        /// and less than the second share in its last third, is front-loaded.
        /// </summary>
        public double FrontLoadedFirstThird = 0.6;
        /// <summary>
        /// The share of the gain in the last third below which, together with
        /// FrontLoadedFirstThird, a result counts as front-loaded.
        /// </summary>
        public double FrontLoadedLastThird = 0.10;

        /// <summary>
        /// The fraction of the run's days, oldest first, treated as in-sample. For example, with 30
        /// days the first 19 or 20 are in-sample and the rest out-of-sample.
        /// </summary>
        public double InSampleShare = 0.65;

        /// <summary>
        /// An out-of-sample result below this fraction of the in-sample one is worth
        /// a mention.
        /// </summary>
        public double OutOfSampleWarnRatio = 0.50;

        /// <summary>
        /// The least share of its trading days a strategy must fire on.
        /// </summary>
        public double MinActiveDayFraction = 0.50;

        /// <summary>
        /// A share of trading days with no entries above this is worth a mention.
        /// </summary>
        public double QuietShareWarn = 0.50;

        public OmQuantThresholds Clone()
        {
            var copy = (OmQuantThresholds)MemberwiseClone();
            // The array is copied so that changing a clone's windows does not change the
            // original's.
            copy.WindowDays = (int[])WindowDays.Clone();
            return copy;
        }
    }

    /// <summary>
    /// One line of a verdict: what was found, how bad it is, and its exact words.
    /// </summary>
    public sealed class OmReason
    {
        public OmVerdictLevel Severity;
        /// <summary>
        /// Stays the same while Text can change, so it is the field to match on.
        /// </summary>
        public string Code;
        public string Text;
    }

    /// <summary>
    /// The concentration and consistency verdict for one build.
    /// </summary>
    public sealed class OmVerdict
    {
        public OmVerdictLevel Level;
        /// <summary>
        /// Level is set on its own and is not derived from the reasons listed here.
        /// </summary>
        public List<OmReason> Reasons = new List<OmReason>();

        /// <summary>
        /// A fail blocks keeping the build.
        /// </summary>
        public bool BlocksKeeper { get { return Level == OmVerdictLevel.Fail; } }

        /// <summary>
        /// A warn asks for acknowledgment once, for the build, rather than for
        /// every sub-check.
        /// </summary>
        public bool NeedsAcknowledgment { get { return Level == OmVerdictLevel.Warn; } }

        /// <summary>
        /// Anything but a pass needs acknowledgment before it is applied.
        /// </summary>
        public bool NeedsAcknowledgmentToApply { get { return Level != OmVerdictLevel.Pass; } }

        /// <summary>
        /// Any level other than Pass or Warn reads as FAIL.
        /// </summary>
        public string Word { get { return Level == OmVerdictLevel.Pass ? "PASS" : (Level == OmVerdictLevel.Warn ? "WARN" : "FAIL"); } }
    }

    /// <summary>
    /// One block's share of a result, with the numbers it came from.
    /// </summary>
    public sealed class OmShare
    {
        /// <summary>
        /// The share of the positive total, 0 to 1. NaN when the total carried no
        /// positive dollars to divide by.
        /// </summary>
        public double Share = double.NaN;
        /// <summary>
        /// Amount is this block's profit and Total is the positive total it is divided by, so Share
        /// = Amount / Total. For example, 40 / 160 gives 0.25.
        /// </summary>
        public double Amount;
        public double Total;
        /// <summary>
        /// How many blocks of this kind the result had.
        /// </summary>
        public int Of;
        public string Label = "";
        public string Symbol = "";
        public DateTime? Day;
    }

    /// <summary>
    /// One day counted as an outlier.
    /// </summary>
    public sealed class OmOutlierDay
    {
        public DateTime Day;
        public double Profit;
        public double Share;
        public int Trades;
        public string TopSymbol = "";
        public double TopSymbolProfit;
    }

    /// <summary>
    /// The shape of the cumulative per-share result through a window's trades in
    /// order.
    /// </summary>
    public sealed class OmEquityShape
    {
        public List<double> Cumulative = new List<double>();
        public List<DateTime> Days = new List<DateTime>();
        public double Peak;
        /// <summary>
        /// -1 while there is no peak, which is the case when there are no trades.
        /// </summary>
        public int PeakIndex = -1;
        public double Final;
        public double GivebackShare;
        public double MaxDrawdown;
        public bool FrontLoaded;
        public double FirstThirdShare = double.NaN;
        public double LastThirdShare = double.NaN;
    }

    /// <summary>
    /// The statistics of one window of days, in both accountings.
    /// </summary>
    public sealed class OmWindow
    {
        public int Days;
        public bool Available;
        public DateTime From;
        public DateTime To;
        public int TradingDays;
        public int N;
        public int Winners;
        public double WinRatePercent;
        public double Net;
        public double ReturnPercent;
        public double ExpectancyPercent;
        public double AverageWinner;
        public double AverageLoser;
        /// <summary>
        /// The largest positive per-share result among the window's trades.
        /// </summary>
        public double MaxWinPerShare;
        public int ActiveDays;
        public int PositiveDays;
        public int Symbols;
        public int PositiveSymbols;
        public int EntryDays;
        /// <summary>
        /// Coefficient of variation of the daily entry counts: their standard deviation over their
        /// mean.
        /// </summary>
        public double DailyCountCv;
        public List<OmTrade> Trades = new List<OmTrade>();
        /// <summary>
        /// Starts as NaN. It stays NaN until a value is computed, such as when there are no losses
        /// to divide by.
        /// </summary>
        public double ProfitFactor = double.NaN;
        public double WinsorizedProfitFactor = double.NaN;
        public double PercentProfitFactor = double.NaN;
        public double WinsorizedPercentProfitFactor = double.NaN;
        public OmShare TopTrade = new OmShare();
        public OmShare TopDay = new OmShare();
        public OmShare TopSymbolDay = new OmShare();
        public OmShare TopSymbol = new OmShare();
        public List<OmOutlierDay> OutlierDays = new List<OmOutlierDay>();
        public OmEquityShape Shape = new OmEquityShape();

        /// <summary>
        /// The share each day would carry if profit were spread evenly across days.
        /// </summary>
        public double EqualDayShare = double.NaN;

        /// <summary>
        /// The outlier threshold used for this window.
        /// </summary>
        public double OutlierThreshold = double.NaN;

        /// <summary>
        /// The two largest single-day profits together over the window's whole net.
        /// </summary>
        public double TopTwoDayShare = double.NaN;

        /// <summary>
        /// Trading days on which the setup's alert did not fire.
        /// </summary>
        public int DaysWithNoEntries
        {
            // Clamped at zero in case EntryDays ever exceeds TradingDays.
            get { return Math.Max(0, TradingDays - EntryDays); }
        }

        public double ActiveDayFraction
        {
            // Zero trading days gives 0 rather than dividing by zero. For example, 12 active days
            // out of 20 gives 0.6.
            get { return TradingDays == 0 ? 0 : ActiveDays / (double)TradingDays; }
        }

        public double TradesPerDay
        {
            // For example, 45 trades over 20 trading days gives 2.25.
            get { return TradingDays == 0 ? 0 : N / (double)TradingDays; }
        }
    }

    /// <summary>
    /// The strategy's newest stretch of days against everything before it.
    /// </summary>
    public sealed class OmSplit
    {
        /// <summary>
        /// False when the run could not be split. In that case the two windows hold only their
        /// defaults.
        /// </summary>
        public bool Available;
        public DateTime SplitDay;
        public OmWindow InSample = new OmWindow();
        public OmWindow OutOfSample = new OmWindow();

        /// <summary>
        /// The out-of-sample result as a share of the in-sample one, or NaN when
        /// either half has none.
        /// </summary>
        public double Ratio = double.NaN;
    }

    /// <summary>
    /// Everything one check computed about one build, window by window.
    /// </summary>
    public sealed class OmQuantResult
    {
        public OmQuantThresholds Thresholds;
        public int RunDays;
        public DateTime? AnchorDay;
        /// <summary>
        /// True when AnchorDay was worked out rather than given.
        /// </summary>
        public bool AnchorInferred;
        public List<OmWindow> Windows = new List<OmWindow>();

        /// <summary>
        /// True when a trade belongs to a window by its exit day rather than by its
        /// entry day.
        /// </summary>
        public bool ByExitDay;
        public OmSplit Split = new OmSplit();
        public OmVerdict Verdict = new OmVerdict();

        /// <summary>
        /// The last window that is available.
        /// </summary>
        public OmWindow Longest
        {
            // Relies on Windows being in ascending order of days. The result is null when no
            // window is available.
            get { return Windows.LastOrDefault(w => w.Available); }
        }

        /// <summary>
        /// Returns null when there is no window of that length.
        /// </summary>
        public OmWindow WindowOf(int days)
        {
            return Windows.FirstOrDefault(w => w.Days == days);
        }
    }
}
