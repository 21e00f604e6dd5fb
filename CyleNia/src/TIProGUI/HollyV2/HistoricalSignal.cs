using System;
using System.Collections.Generic;
using System.Linq;

namespace CyleNia.TIProGUI.HollyV2
{
    /// <summary>One stop level recorded in a signal's stop history.</summary>
    public sealed class StopChange
    {
        public DateTime At;
        public double Stop;
        public string Label = "";
    }

    /// <summary>One signal in the Historical grid.</summary>
    public sealed class HistoricalSignal
    {
        public string Id = "";
        public string Symbol = "";
        public string Company = "";
        public DateTime SignalTime;
        public DateTime EntryTime;
        public double Entry;
        public string StrategyName = "";
        public bool IsLong = true;
        /// <summary>The last price the grid holds for the signal.</summary>
        public double? Last;
        /// <summary>The most extreme price reached; decides how far the move ran.</summary>
        public double? PeakPrice;
        /// <summary>How many days of data the signal has.</summary>
        public int Days;
        /// <summary>The Day-1 close the gap fork compares against.</summary>
        public double? Day1Close;
        /// <summary>The next session's open.</summary>
        public double? NextOpen;
        /// <summary>Held overnight; only carried positions can need a gap decision.</summary>
        public bool Carried;
        public GapDecision Gap;
        public DateTime? GapDecisionAt;
        /// <summary>The stop in force before the first gap decision.</summary>
        public double? StopOriginal;
        public double? StopNow;
        /// <summary>True when the grid runs on an imported historical session.</summary>
        public bool FromHistory;
        /// <summary>The recorded exit, when there is one.</summary>
        public double? ExitPrice;
        public DateTime? ExitTime;
        /// <summary>The best and worst outcome over the hold.</summary>
        public double? MaxProfit;
        public double? MinProfit;
        /// <summary>The minutes the signal was held.</summary>
        public double HoldMinutes;
        /// <summary>The current last price, graded against on imported sessions at the at-last basis.</summary>
        public double? CurrentLast;
        /// <summary>The per-signal result basis.</summary>
        public HistResultBasis Basis;
        /// <summary>What the result computes from: CurrentLast on imported sessions at the at-last
        /// basis, Last everywhere else.</summary>
        public double? Standing { get { return FromHistory && Basis == HistResultBasis.AtLast ? CurrentLast : Last; } }

        /// <summary>The stop in force: the latest decision's, else the original, else the
        /// default derived from the entry.</summary>
        public double StopLevel { get { return StopNow ?? StopOriginal ?? HollyMath.DefaultStop(Entry, IsLong); } }

        public bool StoppedOut { get { return IsThroughStop(Standing); } }

        /// <summary>A price has run through the stop level in the signal's losing direction.</summary>
        bool IsThroughStop(double? price)
        {
            // A stop of zero or below never triggers, and a price exactly on the stop is not
            // through it.
            return price.HasValue && StopLevel > 0 && (IsLong ? price.Value < StopLevel : price.Value > StopLevel);
        }

        /// <summary>The standing price, held at the stop once it has run through it.</summary>
        public double? Mark { get { return Standing.HasValue && IsThroughStop(Standing) ? StopLevel : Standing; } }

        /// <summary>The last price for the path overlay, held at the stop once it has run through it.</summary>
        public double? PathMark { get { return Last.HasValue ? IsThroughStop(Last) ? StopLevel : (double?)Last.Value : null; } }

        /// <summary>
        /// Unlike DirPercent, this is not capped at the stop.
        /// </summary>
        public double RawDirPercent { get { return Standing.HasValue ? HollyMath.DirectionalPercent(Entry, Standing.Value, IsLong) : 0d; } }

        public double Change { get { return Mark.HasValue ? HollyMath.Directional(Entry, Mark.Value, IsLong) : 0d; } }

        public double DirPercent { get { return Mark.HasValue ? HollyMath.DirectionalPercent(Entry, Mark.Value, IsLong) : 0d; } }

        public bool HasLast { get { return Standing.HasValue; } }

        /// <summary>How far the peak got past the entry, never below zero.</summary>
        public double? PeakPercent
        {
            // A zero or missing peak yields null rather than 0%.
            get { return PeakPrice.HasValue && PeakPrice.Value > 0 ? Math.Max(0d, HollyMath.DirectionalPercent(Entry, PeakPrice.Value, IsLong)) : (double?)null; }
        }

        /// <summary>Within ±4.5% and not stopped out.</summary>
        public bool NearSignal
        {
            get { return HasLast && !StoppedOut && Math.Abs(DirPercent) <= 4.5; }
        }

        /// <summary>A peak move of 25% or more from the entry.</summary>
        public bool RanHard
        {
            get { return PeakPercent.HasValue && PeakPercent.Value >= 25d; }
        }

        /// <summary>Auto-losers and exits at the open never count as winners.</summary>
        public bool IsWinner { get { return !IsAutoLoser && Gap != GapDecision.Exit && HasLast && DirPercent > 0; } }

        public bool IsLoser { get { return IsAutoLoser || Gap == GapDecision.Exit || (HasLast && DirPercent < 0); } }

        public HistGuide Guide
        {
            get
            {
                // Imported sessions get no guide.
                if (FromHistory || !NearSignal) return HistGuide.None;
                // Near signals that ran hard get Round2 even when they are currently below the
                // entry.
                return RanHard ? HistGuide.Round2 : DirPercent < 0 ? HistGuide.Pivot : HistGuide.Near;
            }
        }

        /// <summary>The Day-1 close against the entry; null without a Day-1 close.</summary>
        public double? Day1ClosePercent { get { return Day1Close.HasValue ? HollyMath.DirectionalPercent(Entry, Day1Close.Value, IsLong) : (double?)null; } }

        /// <summary>
        /// The percentage from the Day-1 close to the next open; a gap down on a long is negative.
        /// </summary>
        public double? GapVsClosePercent { get { return Day1Close.HasValue && NextOpen.HasValue ? HollyMath.DirectionalPercent(Day1Close.Value, NextOpen.Value, IsLong) : (double?)null; } }

        public double? NetAtOpenPercent { get { return NextOpen.HasValue ? HollyMath.DirectionalPercent(Entry, NextOpen.Value, IsLong) : (double?)null; } }

        /// <summary>The gap fork's trigger: day 1 closed in profit, then gapped open below
        /// that close into a net loss against the original entry.</summary>
        public bool NeedsGapDecision
        {
            get
            {
                // Once any gap decision is recorded, including an exit, the fork stops asking.
                if (Gap != GapDecision.None || !Carried) return false;
                double? close = Day1ClosePercent, gap = GapVsClosePercent, net = NetAtOpenPercent;
                // For a long entered at 100 that closes day 1 at 105 and opens at 98: close +5%,
                // gap about -6.7%, net -2%, so a decision is needed.
                return close != null && gap != null && net != null && close.Value > 0 && gap.Value < 0 && net.Value < 0;
            }
        }

        /// <summary>
        /// An undecided gap fork counts as a loss until the user decides.
        /// </summary>
        public bool IsAutoLoser { get { return NeedsGapDecision; } }

        /// <summary>True once any stop change is recorded.</summary>
        public bool HasAnyStopHistory { get { return StopHistory.Count > 0; } }

        /// <summary>The stop changes, oldest first.</summary>
        public List<StopChange> StopHistory = new List<StopChange>();

        public string ExitReason = "";
        /// <summary>The segment the signal came from.</summary>
        public string SegmentName = "";
    }

    public static class GapFork
    {
        /// <summary>The automatic stop sits 1.2% under (long) or over (short) Day 1's close.</summary>
        public const double AutoStopFactor = 0.012;

        public static double AutoStop(double day1Close, bool isLong)
        {
            // For example, a long with a Day-1 close of 50.00 gets an automatic stop of 49.40; a
            // short gets 50.60.
            return day1Close * (isLong ? 1 - AutoStopFactor : 1 + AutoStopFactor);
        }

        /// <summary>A committed stop has to sit on the loss side of the current price — a long's
        /// below it, a short's above.</summary>
        public static bool IsAcceptableStop(double stop, double current, bool isLong, out string problem)
        {
            problem = null;
            // NaN, infinity and non-positive values are rejected first, so the later comparisons
            // only see real prices.
            if (double.IsNaN(stop) || double.IsInfinity(stop) || stop <= 0) { problem = "Enter a price."; return false; }
            // A stop equal to the current price is rejected for either side.
            if (isLong && stop >= current) { problem = "A long's stop has to be under the price (" + HollyMath.Price(current) + ")."; return false; }
            if (!isLong && stop <= current) { problem = "A short's stop has to be over the price (" + HollyMath.Price(current) + ")."; return false; }
            return true;
        }

        /// <summary>Moves the stop to the automatic level beside the Day-1 close; does nothing
        /// without a Day-1 close.</summary>
        public static void ApplyAuto(HistoricalSignal s, DateTime now)
        {
            if (s.Day1Close == null) return;
            ApplyStop(s, GapDecision.AutoStop, AutoStop(s.Day1Close.Value, s.IsLong),
                "Auto-adjust under the Day-1 close", now);
        }

        public static void ApplyManual(HistoricalSignal s, double stop, DateTime now)
        {
            ApplyStop(s, GapDecision.ManualStop, stop, "Manual stop", now);
        }

        public static void ApplyExit(HistoricalSignal s, DateTime now)
        {
            // The history records the open (or the last price, or the entry); no stop moves.
            s.Gap = GapDecision.Exit;
            s.GapDecisionAt = now;
            // StopNow is left unchanged, so StopLevel and the stop-out test keep using the
            // previous stop.
            s.StopHistory.Add(new StopChange { At = now, Stop = s.NextOpen ?? s.Last ?? s.Entry, Label = "Exit at the open" });
        }

        static void ApplyStop(HistoricalSignal s, GapDecision decision, double stop, string label, DateTime now)
        {
            // The first decision keeps the stop in force before it as the original.
            if (s.StopOriginal == null) s.StopOriginal = s.StopNow ?? HollyMath.DefaultStop(s.Entry, s.IsLong);
            s.StopNow = stop;
            s.Gap = decision;
            s.GapDecisionAt = now;
            // Every call appends to the history, so repeated decisions leave one entry each.
            s.StopHistory.Add(new StopChange { At = now, Stop = stop, Label = label });
        }
    }
}
