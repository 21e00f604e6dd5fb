using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace CyleNia.TIProGUI.OddsMakerV2
{
    // The OddsMaker's three readouts: When -- the entry window; Then -- how long to hold; and
    // If win / If lose -- each leg's width, which an AUTO <see cref="OmLevelMode.Filter"/> leg
    // draws from the strategy's own filter and a CUSTOM leg sets by hand in % or $.
    //
    // The mapping below is pure: no form, no settings file, no clock. Every edit returns a
    // changed copy of the setup.
    public static class OmSetupEdits
    {
        /// <summary>The grid the entry window and the hold are snapped to, in minutes.</summary>
        public const int Step = 5;

        // The CUSTOM width range and step, in percent and in dollars.
        public const double MinPercent = 0.25;
        public const double MaxPercent = 8.0;
        public const double PercentStep = 0.25;

        public const double MinDollars = 0.05;
        public const double MaxDollars = 2.0;
        public const double DollarStep = 0.05;

        /// <summary>Rounds a minute mark to <see cref="Step"/>.</summary>
        public static int Snap(double minutes)
        {
            // Rounds to the nearest step, with midpoints going to the even multiple: 12.5 minutes
            // snaps to 10, 17.5 to 20.
            return (int)Math.Round(minutes / Step) * Step;
        }

        /// <summary>
        /// The entry window in session minutes (9:30 is 0, 16:00 is 390), snapped to the
        /// <see cref="Step"/> grid and held at least <see cref="Step"/> wide. Does not mutate
        /// <paramref name="setup"/>.
        /// </summary>
        public static OmSetup WithWindow(OmSetup setup, double startMinute, double endMinute, int sessionMinutes)
        {
            OmSetup after = setup.Clone();
            // The start is held at least one step before the close so a window of one step still
            // fits.
            int start = Math.Max(0, Math.Min(sessionMinutes - Step, Snap(startMinute)));
            // The end is held at least one step past the start and never past the close; it is
            // stored as minutes before the close.
            int end = Math.Max(start + Step, Math.Min(sessionMinutes, Snap(endMinute)));
            after.EntryStartMinutes = start;
            after.EntryEndMinutes = sessionMinutes - end;
            return after;
        }

        /// <summary>A hold of <paramref name="minutes"/> from entry, snapped to the grid.</summary>
        public static OmSetup WithHoldMinutes(OmSetup setup, double minutes, int sessionMinutes)
        {
            OmSetup after = setup.Clone();
            after.ExitKind = OmExitKind.MinutesAfterEntry;
            // A hold is at least one step and never longer than the session.
            after.MinutesAfterEntry = Math.Max(Step, Math.Min(sessionMinutes, Snap(minutes)));
            return after;
        }

        /// <summary>
        /// The entry window one of <see cref="OmWhen"/>'s buttons stands for. Every window is
        /// held inside <paramref name="sessionMinutes"/> and at least <see cref="Step"/> wide.
        /// </summary>
        public static void WindowOf(OmWhen when, int sessionMinutes, out int start, out int end)
        {
            switch (when)
            {
                case OmWhen.Open: start = 0; end = Math.Min(Step * 6, sessionMinutes); break;
                case OmWhen.Morning: start = Step * 6; end = Math.Min(150, sessionMinutes); break;
                case OmWhen.Midday: start = Math.Min(150, sessionMinutes); end = Math.Min(270, sessionMinutes); break;
                case OmWhen.PowerHour: start = Math.Max(0, sessionMinutes - 60); end = sessionMinutes; break;
                default: start = 0; end = sessionMinutes; break;
            }
            // Pulls the start back so each window is at least one step wide, even when a short
            // session cuts the end below a fixed start.
            start = Math.Max(0, Math.Min(start, end - Step));
        }

        /// <summary>
        /// <see cref="WithWindow"/> over <see cref="WindowOf"/>, so a button press writes through
        /// <see cref="WithWindow(OmSetup,double,double,int)"/> and its snap and its floor.
        /// </summary>
        public static OmSetup With(OmSetup setup, OmWhen when, int sessionMinutes)
        {
            int start, end;
            WindowOf(when, sessionMinutes, out start, out end);
            return WithWindow(setup, start, end, sessionMinutes);
        }

        /// <summary>The button whose window <paramref name="setup"/> holds exactly, or null.</summary>
        public static OmWhen? WhenOf(OmSetup setup, int sessionMinutes)
        {
            foreach (OmWhen when in Enum.GetValues(typeof(OmWhen)))
            {
                int start, end;
                WindowOf(when, sessionMinutes, out start, out end);
                // Compares the stored window against each button's, with the end turned back from
                // minutes before the close into minutes after the open.
                if (setup.EntryStartMinutes == start && sessionMinutes - setup.EntryEndMinutes == end)
                    return when;
            }
            return null;
        }

        /// <summary>
        /// The exit a <see cref="OmHold"/> stands for: minutes after entry, the close, the next
        /// open, or the open or close (<paramref name="atOpen"/>) some days ahead.
        /// </summary>
        public static OmSetup With(OmSetup setup, OmHold hold, bool atOpen, int sessionMinutes)
        {
            OmSetup after = setup.Clone();
            switch (hold)
            {
                case OmHold.M15: return WithHoldMinutes(after, 15, sessionMinutes);
                case OmHold.M30: return WithHoldMinutes(after, 30, sessionMinutes);
                case OmHold.M60: return WithHoldMinutes(after, 60, sessionMinutes);
                case OmHold.M120: return WithHoldMinutes(after, 120, sessionMinutes);
                case OmHold.M180: return WithHoldMinutes(after, 180, sessionMinutes);
                case OmHold.UntilClose:
                    after.ExitKind = OmExitKind.TimeOfDay;
                    after.MinutesBeforeClose = 0;
                    return after;
                case OmHold.NextOpen:
                    after.ExitKind = OmExitKind.FutureOpen;
                    after.DaysAhead = 0;
                    return after;
                default:
                    after.ExitKind = atOpen ? OmExitKind.FutureOpen : OmExitKind.FutureClose;
                    // DaysAhead counts extra days past the next one: D1 is 0, D2 is 1 and D5 is 4,
                    // which ExitWords prints as days plus one.
                    after.DaysAhead = hold == OmHold.D1 ? 0 : hold == OmHold.D2 ? 1 : 4;
                    return after;
            }
        }

        /// <summary>The button a setup's exit matches exactly, or null when no button holds it.</summary>
        public static OmHold? HoldOf(OmSetup s)
        {
            switch (s.ExitKind)
            {
                case OmExitKind.MinutesAfterEntry:
                    switch (s.MinutesAfterEntry)
                    {
                        case 15: return OmHold.M15;
                        case 30: return OmHold.M30;
                        case 60: return OmHold.M60;
                        case 120: return OmHold.M120;
                        case 180: return OmHold.M180;
                        default: return null;
                    }
                case OmExitKind.TimeOfDay:
                    return s.MinutesBeforeClose == 0 ? (OmHold?)OmHold.UntilClose : null;
                case OmExitKind.FutureOpen:
                    if (s.DaysAhead == 0) return OmHold.NextOpen;
                    break;
            }
            // FutureClose and a FutureOpen more than zero days ahead both land here, so D1 also
            // matches a next-close exit.
            switch (s.DaysAhead)
            {
                case 0: return OmHold.D1;
                case 1: return OmHold.D2;
                case 4: return OmHold.D5;
                default: return null;
            }
        }

        /// <summary>Whether an exit holds the position across days.</summary>
        public static bool IsMultiDay(OmSetup s)
        {
            return s.ExitKind == OmExitKind.FutureOpen || s.ExitKind == OmExitKind.FutureClose;
        }

        /// <summary>
        /// <paramref name="setup"/> with the stop (or the profit) leg a fixed width, in
        /// <see cref="OmSetup.Percent"/>'s unit's clamp and grid. The leg is turned on.
        /// </summary>
        public static OmSetup WithLevel(OmSetup setup, bool stop, double value)
        {
            OmSetup after = setup.Clone();
            // The value is clamped and snapped in the setup's current unit; 1.13 in percent
            // becomes 1.25, and 0.03 in dollars becomes 0.05.
            double snapped = after.Percent
                ? Math.Max(MinPercent, Math.Min(MaxPercent, Math.Round(value / PercentStep) * PercentStep))
                : Math.Max(MinDollars, Math.Min(MaxDollars, Math.Round(value / DollarStep) * DollarStep));
            // Rounding to cents trims floating error from the step multiply, so stored values
            // compare equal to button values.
            snapped = Math.Round(snapped, 2);
            if (stop)
            {
                after.UseStop = true;
                after.StopMode = OmLevelMode.Constant;
                after.StopValue = snapped;
            }
            else
            {
                after.UseTarget = true;
                after.TargetMode = OmLevelMode.Constant;
                after.TargetValue = snapped;
            }
            return after;
        }

        /// <summary>A leg read from the strategy's own filter.</summary>
        public static OmSetup WithAutoLevel(OmSetup setup, bool stop)
        {
            OmSetup after = setup.Clone();
            if (stop)
            {
                after.UseStop = true;
                after.StopMode = OmLevelMode.Filter;
                after.StopFilter = "SmartStopD";
            }
            else
            {
                after.UseTarget = true;
                after.TargetMode = OmLevelMode.Filter;
                after.TargetFilter = "SmartStopD";
            }
            return after;
        }

        /// <summary><paramref name="setup"/> with its stop (or its target) turned off.</summary>
        public static OmSetup WithoutLevel(OmSetup setup, bool stop)
        {
            OmSetup after = setup.Clone();
            if (stop)
                after.UseStop = false;
            else
                after.UseTarget = false;
            return after;
        }

        /// <summary>A minute mark after the open as a clock time, without AM or PM.</summary>
        public static string Clock(DateTime open, int minutesAfterOpen)
        {
            return open.AddMinutes(minutesAfterOpen).ToString("h:mm", CultureInfo.CurrentCulture);
        }

        /// <summary><see cref="Clock"/> with AM and PM.</summary>
        public static string ClockAmPm(DateTime open, int minutesAfterOpen)
        {
            return open.AddMinutes(minutesAfterOpen).ToString("h:mm tt", CultureInfo.CurrentCulture);
        }

        /// <summary>How the setup's exit reads in words.</summary>
        public static string ExitWords(OmSetup s, DateTime open, int sessionMinutes)
        {
            switch (s.ExitKind)
            {
                case OmExitKind.MinutesAfterEntry:
                    return "after " + OmPlain.Hold(s.MinutesAfterEntry);
                case OmExitKind.TimeOfDay:
                    return s.MinutesBeforeClose == 0
                        ? "at the close"
                        : "at " + ClockAmPm(open, sessionMinutes - s.MinutesBeforeClose);
                case OmExitKind.FutureOpen:
                    return s.DaysAhead == 0 ? "at the next open" : "at the open in " + (s.DaysAhead + 1) + " days";
                default:
                    return s.DaysAhead == 0 ? "at the next close" : "at the close in " + (s.DaysAhead + 1) + " days";
            }
        }

        /// <summary>Either leg's width in words, for the buttons and the leg menu.</summary>
        public static string LevelWords(OmSetup s, bool stop)
        {
            if (!(stop ? s.UseStop : s.UseTarget))
                return "none";
            if ((stop ? s.StopMode : s.TargetMode) == OmLevelMode.Filter)
                return (stop ? "Smart Stop" : "Smart Target") + " · AUTO" + (stop && s.Wiggle ? " + wiggle" : "");
            double value = stop ? s.StopValue : s.TargetValue;
            return (s.Percent ? value.ToString("0.##", CultureInfo.CurrentCulture) + "%" : "$" + value.ToString("0.00", CultureInfo.CurrentCulture))
                + " · CUSTOM" + (stop && s.Wiggle ? " + wiggle" : "");
        }

        /// <summary>
        /// How many of the loaded run's trades fall inside <paramref name="setup"/>'s entry
        /// window, scaled to its test days; null with no run of the same side to go by.
        /// <paramref name="atLeast"/> is set when the window reaches past the run's own.
        /// </summary>
        public static int? EstimateTrades(IReadOnlyList<OmTrade> runTrades, OmSetup runSetup, int runDays,
                                          OmSetup setup, DateTime marketOpen, int sessionMinutes, out bool atLeast)
        {
            atLeast = false;
            // Runs of the other side are not used to estimate.
            if (runTrades == null || runTrades.Count == 0 || runSetup == null || runDays <= 0 || runSetup.Long != setup.Long)
                return null;
            int start = setup.EntryStartMinutes;
            int end = sessionMinutes - setup.EntryEndMinutes;
            int inWindow = runTrades.Count(t =>
            {
                double minute = (t.EntryTime.TimeOfDay - marketOpen.TimeOfDay).TotalMinutes;
                // The window is half-open: a trade at the end minute falls outside it.
                return minute >= start && minute < end;
            });
            // Set when the new window reaches earlier or later than the run's, where the run
            // recorded no trades, so the count can only be a floor.
            atLeast = start < runSetup.EntryStartMinutes || end > sessionMinutes - runSetup.EntryEndMinutes;
            // Scales the window's count by test days over run days: 40 trades over 20 days for a
            // 60-day test gives 120.
            return (int)Math.Round(inWindow * (double)setup.TestDays / runDays);
        }
    }
}
