/*
 * Derives a today-signal's status from four inputs: whether it has an exit, the exit reason,
 * whether a re-entry exists, and the staged end-of-day decision. It then turns that status into
 * display text. Classify asks ReentryStands first, so a standing re-entry outranks the recorded
 * exit. Both reason constants are matched ignoring case.
 */
using System;

namespace CyleNia.TIProGUI.HollyV2
{
    /// <summary>Turns a signal's exit, re-entry and end-of-day decision into its status.</summary>
    public static class TodayStatusRules
    {
        public const string StopHit = "stop_hit";
        public const string ReEntered = "Re-Entered";

        public static TodayStatus Classify(bool hasExit, string exitReason, bool hasReentry, EodDecision decision)
        {
            bool stopHit = string.Equals(exitReason, StopHit, StringComparison.OrdinalIgnoreCase);
            // Example: a stop_hit exit followed by a re-entry with no decision reads Reentered,
            // not Stopped; with ExitAtClose staged it reads ClosedEod.
            if (ReentryStands(hasExit, exitReason, hasReentry))
            {
                if (decision == EodDecision.ExitAtClose) return TodayStatus.ClosedEod;
                if (decision == EodDecision.StayIn) return TodayStatus.Carried;
                return TodayStatus.Reentered;
            }
            // Without a standing re-entry, a recorded exit wins, so any end-of-day decision on an
            // exited signal is ignored.
            if (hasExit) return stopHit ? TodayStatus.Stopped : TodayStatus.Closed;
            if (decision == EodDecision.StayIn) return TodayStatus.Carried;
            if (decision == EodDecision.ExitAtClose) return TodayStatus.ClosedEod;
            return TodayStatus.Open;
        }

        /// <summary>A re-entry stands when there was no exit, or the exit was the stop or the re-entry itself.</summary>
        public static bool ReentryStands(bool hasExit, string exitReason, bool hasReentry)
        {
            return hasReentry && (!hasExit
                || string.Equals(exitReason, StopHit, StringComparison.OrdinalIgnoreCase)
                || string.Equals(exitReason, ReEntered, StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>The status text; a stop near a whole percent names that percent.</summary>
        public static string Label(TodayStatus status, double stopPercent)
        {
            switch (status)
            {
                case TodayStatus.Open:
                    return "Open";
                case TodayStatus.Stopped:
                    double rounded = Math.Round(stopPercent);
                    // Example: -2.03 rounds to -2 and lies within 0.05, so the label names -2
                    // through SignedPercent with any ".0" removed; -2.3 gives plain "Stopped".
                    if (Math.Abs(stopPercent - rounded) < 0.05)
                        return "Stopped (" + HollyMath.SignedPercent(rounded).Replace(".0", "") + ")";
                    return "Stopped";
                case TodayStatus.Reentered:
                    return "Reentered";
                case TodayStatus.ClosedEod:
                    return "Closed · EOD";
                case TodayStatus.Carried:
                    return "Carried";
                default:
                    return "Closed";
            }
        }
    }
}
