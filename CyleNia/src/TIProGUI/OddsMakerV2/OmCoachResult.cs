using System.Collections.Generic;

namespace CyleNia.TIProGUI.OddsMakerV2
{
    public enum OmCoachGrade
    {
        Bad,
        Marginal,
        Good
    }
    public sealed class OmCoachThresholds
    {
        public double MarginalPf = 1.0;
        public double GoodPf = 1.3;
        public bool IsPlaceholder = true;
        public int MinTrades = 20;
        /// <summary>
        /// One third of the days is held out for testing candidates.
        /// </summary>
        public double HoldoutShare = 1.0 / 3.0;
        /// <summary>
        /// Each of the fitting part and the held-out part needs at least two days.
        /// </summary>
        public int MinDaysPerPart = 2;
        /// <summary>Flip when at least this share of days is losing.</summary>
        public double FlipLosingDayShare = 0.6;
        /// <summary>Flip when the two top days together are at most this share of profit.</summary>
        public double FlipMaxTopTwoDaysShare = 0.5;
        /// <summary>Flip when PF is at least this level.</summary>
        public double FlipMinPf = 1.1;

        public int WindowBucketMinutes = 30;
        /// <summary>A time window never keeps fewer rows than this share of eligible rows.</summary>
        public double WindowMinKeep = 0.4;
        /// <summary>A profitable source must contribute at least this share of the current gain.</summary>
        public double WindowMinGainShare = 0.1;
        /// <summary>
        /// A run whose losses average at least this much against each single
        /// win has losses bigger than its wins.
        /// </summary>
        public double StopLossToWinRatio = 1.5;
        /// <summary>
        /// A gain that would be fully eaten by this many steps of slippage is
        /// a thin edge.
        /// </summary>
        public double ThinEdgeMultiple = 2.0;
        /// <summary>
        /// Below this bucket spread a level is one minimum input step wide,
        /// not a band.
        /// </summary>
        public double MinSpread = 0.01;
        /// <summary>
        /// The top two trades carrying at least this share of profit count as
        /// concentrated.
        /// </summary>
        public double ConcentratedTopTwoShare = 0.60;
        /// <summary>Trades count as clustered when the top two days hold at least this share of them.</summary>
        public double ClusteredTopTwoTradeShare = 0.50;
        /// <summary>The return percent a result needs to be ready to ship.</summary>
        public double ShipReturnPercent = 60.0;

        public OmCoachThresholds Clone()
        {
            // All fields are values, so a shallow copy gives a fully independent set of
            // thresholds.
            return (OmCoachThresholds)MemberwiseClone();
        }
    }
    public sealed class OmCoachFix
    {
        /// <summary>The candidate configuration to adopt; null when the fix offers no edit.</summary>
        public OmSetup Setup;
        /// <summary>
        /// Net P/L before this change, against the same held-out part the
        /// candidate is tested on.
        /// </summary>
        public double NetBefore;
        public string Title = "";
        public string Why = "";
        public OmCoachFixKind Kind;
        /// <summary>Net P/L on the held-out part after the proposed change.</summary>
        public double NetAfter = double.NaN;
        public double PfBefore = double.NaN;
        public double PfAfter = double.NaN;
        public string HoldoutText = "";
        public int TradesAfter;
        /// <summary>True when the proposed change beat adopting nothing on the held-out part;
        /// null when it has not been tested there.</summary>
        public bool? HeldUp;
        /// <summary>True when this candidate still has to be tested.</summary>
        public bool NeedsRun { get { return double.IsNaN(NetAfter) && Setup != null; } }
        /// <summary>True when the fix offers no edit, only a warning.</summary>
        public bool IsWarning { get { return Setup == null; } }
    }
    public sealed class OmCoachResult
    {
        public OmCoachGrade Grade;
        public string Word = "";
        public string Headline = "";
        public double Net;
        /// <summary>
        /// NaN stands for not computed, kept apart from a real PF or return of 0.
        /// </summary>
        public double Pf = double.NaN;
        public double ReturnPercent = double.NaN;
        public int Trades;
        public int Days;
        public int HoldoutDays;
        public bool ReadyToShip;
        /// <summary>
        /// Null when no held-out test was run, as with HeldUp on each fix.
        /// </summary>
        public bool? HoldoutHeld;
        public bool TooFewTrades;
        public string NotReadyBecause = "";
        public List<OmCoachFix> Fixes = new List<OmCoachFix>();
        /// <summary>
        /// Held so the result shows which thresholds graded it; Clone gives a copy that later edits
        /// will not change.
        /// </summary>
        public OmCoachThresholds Thresholds;
    }
}
