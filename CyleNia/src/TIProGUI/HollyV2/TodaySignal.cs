using System;
using System.Linq;
using CyleNia.TIProGUI.ModernConfig;

namespace CyleNia.TIProGUI.HollyV2
{
    /// <summary>One signal of today's session as the blotter renders it.</summary>
    public sealed class TodaySignal
    {
        public string Id = "";
        public string Symbol = "";
        public string Company = "";
        public DateTime EntryTime;
        public double Entry;
        public string StrategyName = "";
        public string SegmentName = "";
        public bool IsLong = true;
        public double? Last;
        public DateTime? LastAt;
        /// <summary>The engine's own stop; null when it has none.</summary>
        public double? EngineStop;
        public double? ReentryPrice;
        public DateTime? ReentryTime;
        public double? ReentryStop;
        public double? ExitPrice;
        public DateTime? ExitTime;
        public string ExitReason = "";

        public EodDecision Decision = EodDecision.None;
        public double? DecisionPrice;
        public DateTime? DecisionTime;

        /// <summary>The stop in force, resolved from the entry and the engine's stop.</summary>
        public double Stop { get { return HollyMath.StopFor(Entry, IsLong, EngineStop); } }

        /// <summary>The stop's distance from the entry.</summary>
        public double StopPercent { get { return HollyMath.StopPercent(Entry, IsLong, Stop); } }

        /// <summary>
        /// Derived on every read from the exit, re-entry and decision fields; nothing stores it, so
        /// changing any of those fields changes the status at once.
        /// </summary>
        public TodayStatus Status
        {
            get { return TodayStatusRules.Classify(ExitTime.HasValue || ExitPrice.HasValue, ExitReason, ReentryTime.HasValue, Decision); }
        }

        public bool IsOn
        {
            get { return Status == TodayStatus.Open || Status == TodayStatus.Reentered; }
        }

        /// <summary>The price the change and the clock count from: the re-entry on a signal
        /// with a standing re-entry leg, the entry on everything else.</summary>
        public double Basis
        {
            // Reading ReentryPrice.Value is sound here because HasStoppedLeg already requires a
            // value above zero.
            get { return HasStoppedLeg ? ReentryPrice.Value : Entry; }
        }

        /// <summary>The mark to grade against: the live quote while on, what the exit records
        /// once the leg is closed.</summary>
        public double? Mark
        {
            get
            {
                // Closed legs grade at their recorded exit and fall back to the stop or last quote
                // when no exit price was kept; open and carried legs always grade at the live
                // last.
                switch (Status)
                {
                    case TodayStatus.Stopped:
                        return ExitPrice ?? Stop;
                    case TodayStatus.Closed:
                        return ExitPrice ?? Last;
                    case TodayStatus.ClosedEod:
                        // A signal with a standing re-entry leg grades that leg at the decision price.
                        return HasStoppedLeg ? DecisionPrice ?? Last : ExitPrice ?? DecisionPrice ?? Last;
                    default:
                        return Last;
                }
            }
        }

        public double Change {
            get { return Mark.HasValue ? HollyMath.Directional(Basis, Mark.Value, IsLong) : 0d; }
        }

        public double ChangePercent {
            get { return Mark.HasValue ? HollyMath.DirectionalPercent(Basis, Mark.Value, IsLong) : 0d; }
        }

        public bool HasMark { get { return Mark.HasValue; } }

        /// <summary>The move at the exit against the basis; zero while the leg is on, carried,
        /// or has no mark.</summary>
        public double ExitMove
        {
            get
            {
                // Carried signals report no exit move because they stay on overnight.
                if (IsOn || Status == TodayStatus.Carried || !Mark.HasValue) return 0d;
                return HollyMath.Directional(Basis, Mark.Value, IsLong);
            }
        }

        /// <summary>Where the open clock starts. A stopped-and-reopened signal restarts from the
        /// re-entry print, so the counted exposure is the re-entered leg only.</summary>
        public DateTime CountedFrom
        {
            // A re-entry time at or before the entry is ignored, so the clock never starts earlier
            // than the entry.
            get { return ReentryTime.HasValue && ReentryTime.Value > EntryTime ? ReentryTime.Value : EntryTime; }
        }

        /// <summary>Where the count stops for a recorded exit; null where a re-entry after the
        /// stop keeps the clock running.</summary>
        DateTime? CountEndsAt
        {
            get
            {
                if (!ExitTime.HasValue) return null;
                // Without a later re-entry the recorded exit ends the count.
                if (!ReentryTime.HasValue || ReentryTime.Value <= EntryTime) return ExitTime;
                // The exit is the re-entry itself, so the re-entered leg is still running.
                if (string.Equals(ExitReason, TodayStatusRules.ReEntered, StringComparison.OrdinalIgnoreCase)) return null;
                // A stop hit at or before the re-entry closed the first leg, not the re-entered
                // one; the clock keeps running for the new leg.
                if (string.Equals(ExitReason, TodayStatusRules.StopHit, StringComparison.OrdinalIgnoreCase) && ExitTime.Value <= ReentryTime.Value) return null;
                return ExitTime;
            }
        }

        public DateTime EndTime(DateTime now)
        {
            DateTime? end = CountEndsAt;
            if (end.HasValue) return end.Value;
            // An end-of-day close with no recorded exit stops the clock at the moment the decision
            // was staged.
            if (Status == TodayStatus.ClosedEod && DecisionTime.HasValue) return DecisionTime.Value;
            return now;
        }

        public double MinutesOn(DateTime now)
        {
            return HollyMath.MinutesBetween(CountedFrom, EndTime(now));
        }

        public string MinutesNote
        {
            get
            {
                switch (Status)
                {
                    case TodayStatus.Stopped:
                        return "to stop";
                    case TodayStatus.ClosedEod:
                        return "to close";
                    case TodayStatus.Closed:
                        return "to exit";
                    case TodayStatus.Reentered:
                        // A re-entered leg with a counted end has been stopped again; otherwise it
                        // is still running.
                        return CountEndsAt.HasValue ? "to stop" : "to now";
                    default:
                        return "to now";
                }
            }
        }

        /// <summary>An open signal currently ahead of its basis.</summary>
        public bool IsOpenWinner { get { return IsOn && HasMark && ChangePercent > 0; } }

        /// <summary>Profit or loss for the given size, counted from the basis.</summary>
        public double Pnl(HollySize size) { return size.Pnl(Basis, Change); }

        /// <summary>A re-entry leg with a positive price that still stands.</summary>
        public bool HasStoppedLeg
        {
            // Needs a positive re-entry price as well as a standing re-entry, so a zero
            // placeholder price never opens a second leg.
            get { return ReentryPrice.HasValue && ReentryPrice.Value > 0d && TodayStatusRules.ReentryStands(ExitTime.HasValue || ExitPrice.HasValue, ExitReason, ReentryTime.HasValue); }
        }

        /// <summary>The original leg's exit price, or its stop when no exit price was recorded.</summary>
        public double StoppedLegExit { get { return ExitPrice ?? Stop; } }

        /// <summary>The original leg's own change, entry to exit.</summary>
        public double StoppedLegChange { get { return HasStoppedLeg ? HollyMath.Directional(Entry, StoppedLegExit, IsLong) : 0d; } }

        /// <summary>The original leg's profit or loss for the given size.</summary>
        public double StoppedLegPnl(HollySize size) { return HasStoppedLeg ? size.Pnl(Entry, StoppedLegChange) : 0d; }

        /// <summary>The two legs' combined profit or loss.</summary>
        public double NetPnl(HollySize size) { return Pnl(size) + StoppedLegPnl(size); }
    }
}
