/*
 * Holds one candidate trade exit and converts it four ways: from the GUI's saved memento, to a
 * cleaned-up copy, to a server request, and to a readable sentence. FromMemento resolves the
 * memento's overlapping flags into one exit kind and one advanced exit by fixed precedence, then
 * always returns the result of Normalized. ToMemento writes the fields back, and ToRequest and
 * Sentence both read the same fields, so the request and its description come from one set of
 * values. The entry window is two offsets: minutes after the open and minutes before the close.
 */
using System;
using System.Globalization;
using System.Text;
using CyleNia.ZenbeLio;

namespace CyleNia.TIProGUI.OddsMakerV2
{
    /// <summary>
    /// One candidate exit: where you buy, when you stop waiting, where you take profit,
    /// where you admit you were wrong.
    ///
    /// Both the server request and the sentence describing it are written from this class,
    /// so the sentence and the numbers beside it can never disagree.
    ///
    /// A level is either a distance -- a percent of the entry price or a dollar amount
    /// from it -- or a filter, which sets the price itself.
    /// </summary>
    public sealed class OmSetup
    {
        // A regular session's length in minutes, 9:30 AM to 4:00 PM Eastern.

        public const int RegularSessionMinutes = 390;
        /// <summary>
        /// True buys and false shorts; ToRequest sends it as SuccessDirectionUp, and Sentence opens
        /// with "Buy" or "Short".
        /// </summary>
        public bool Long = true;

        /// <summary>
        /// Where inside the session a buy is allowed, as minutes after the open.
        /// </summary>
        public int EntryStartMinutes = 30;
        /// <summary>
        /// With the defaults in a 390-minute session, entries run from minute 30 to minute 330,
        /// which is 10:00 to 3:00 when the open is 9:30 and the close is 4:00.
        /// </summary>
        public int EntryEndMinutes = 60; // measured back from the session's close

        /// <summary>
        /// Picks which of MinutesAfterEntry, MinutesBeforeClose or DaysAhead is used; ToRequest and
        /// Sentence ignore the other two, but they are still kept and saved.
        /// </summary>
        public OmExitKind ExitKind;
        /// <summary>Minutes after entry, when the trade closes a fixed time after it opened.</summary>
        public int MinutesAfterEntry = 60;
        /// <summary>Minutes back from the close, when the trade closes at a time of day.</summary>
        public int MinutesBeforeClose;
        /// <summary>
        /// Shared by FutureOpen and FutureClose, and ToMemento writes it to both day counts.
        /// Sentence reads 0 as "the next open" and any other n as n + 1 days later, so 2 reads "3
        /// days later".
        /// </summary>
        public int DaysAhead = 1;

        /// <summary>
        /// The stop is sent only when this is set; StopMode then picks between StopValue, read as
        /// percent or dollars according to Percent, and the StopFilter name.
        /// </summary>
        public bool UseStop = false;
        public OmLevelMode StopMode = OmLevelMode.Distance;
        public double StopValue = 1.0;
        public string StopFilter = DefaultFilterCode;
        /// <summary>
        /// ToRequest sends the wiggle flag even when UseStop is off; Sentence mentions it only
        /// inside the stop clause.
        /// </summary>
        public bool Wiggle;

        /// <summary>
        /// Mirrors the stop fields, but has no wiggle.
        /// </summary>
        public bool UseTarget;
        public OmLevelMode TargetMode = OmLevelMode.Distance;
        public double TargetValue = 1.0;
        public string TargetFilter = DefaultFilterCode;

        /// <summary>Percent, as opposed to dollars.</summary>
        public bool Percent;

        /// <summary>
        /// ToRequest maps this to the exit condition type, and Normalized turns ExitAlert with a
        /// blank alert config into None.
        /// </summary>
        public OmAdvancedExit Advanced;

        /// <summary>
        /// Trailing stop distances, in bars or in percent.
        /// </summary>
        public double TrailingBars = 0.5;
        /// <summary>
        /// Only the trailing distance that matches Advanced is sent, but both values are kept and
        /// saved.
        /// </summary>
        public double TrailingPercent = 0.5;

        /// <summary>The alert that closes the trade while it is open.</summary>
        public string ExitAlertConfig = "";

        /// <summary>
        /// Passed unchanged as the request's ColumnConfig; Clone copies the reference, so clones
        /// share one column configuration.
        /// </summary>
        public OddsMakerColumnConfiguration Columns;

        /// <summary>How many days back to test.</summary>
        public int TestDays = 30;

        /// <summary>
        /// Used when a memento's stop or target filter name is null or empty.
        /// </summary>
        public const string DefaultFilterCode = "SmartStopD";

        /// <summary>
        /// A shallow copy: every field but Columns is a value type or a string, so a clone can be
        /// changed without touching the original.
        /// </summary>
        public OmSetup Clone() => (OmSetup)MemberwiseClone();

        // ---- memento bridge, so the GUI keeps saving through the same fields -------

        public static OmSetup FromMemento(OddsMakerConfiguration.OddsMakerConfigMemento m, int maxTestDays, int sessionMinutes = RegularSessionMinutes)
        {
            var s = new OmSetup();
            // A null memento still yields a usable setup, with every default passed through
            // Normalized.
            if (m == null) return s.Normalized(maxTestDays, sessionMinutes);

            s.Long = m.Long;
            // Hours and minutes fold into one count, so 0 h 30 m gives 30. ToMemento writes 0
            // hours and the whole count as minutes, so saving and loading again gives the same
            // total.
            s.EntryStartMinutes = m.EntryHoursStart * 60 + m.EntryMinutesStart;
            int end = m.EntryHoursEnd * 60 + m.EntryMinutesEnd;
            // An end offset outside 0 to sessionMinutes resets to 60 instead of being clamped to
            // the nearest edge.
            s.EntryEndMinutes = end > sessionMinutes || end < 0 ? 60 : end;
            s.MinutesAfterEntry = m.ExitTimeMinutesAfter;
            s.MinutesBeforeClose = m.ExitTimeMinutesBefore;
            // The close day count is used only when the future-close flag is set; in every other
            // case the open day count is used.
            s.DaysAhead = m.UseExitTimeFutureClose ? m.ExitTimeCloseDays : m.ExitTimeOpenDays;
            // If several flags are set, FutureOpen wins over FutureClose, which wins over
            // TimeOfDay; with none of them set the kind is MinutesAfterEntry, whatever
            // UseExitTimeMinutesAfter holds.
            s.ExitKind = m.UseExitTimeFutureOpen ? OmExitKind.FutureOpen
                       : m.UseExitTimeFutureClose ? OmExitKind.FutureClose
                       : m.UseExitAtTimeOfDay ? OmExitKind.TimeOfDay
                       : OmExitKind.MinutesAfterEntry;

            s.UseStop = m.UseStopLoss;
            s.StopMode = m.UseStopFilter ? OmLevelMode.Filter : OmLevelMode.Distance;
            // A null stop loss reads as 1.0, the same as the field's default.
            s.StopValue = m.StopLoss ?? 1.0;
            s.StopFilter = string.IsNullOrEmpty(m.StopFilter) ? DefaultFilterCode : m.StopFilter;
            s.Wiggle = m.UseWiggle;

            s.UseTarget = m.UseProfitTarget;
            s.TargetMode = m.UseTargetFilter ? OmLevelMode.Filter : OmLevelMode.Distance;
            s.TargetValue = m.ProfitTarget ?? 1.0;
            s.TargetFilter = string.IsNullOrEmpty(m.TargetFilter) ? DefaultFilterCode : m.TargetFilter;

            // Percent is chosen only when the percent flag is set and the dollars flag is not;
            // both set, or neither, gives dollars.
            s.Percent = m.UsePercent && !m.UseDollars ? true : false;

            // Precedence is exit alert, then trailing percent, then trailing bars;
            // UseNoAdvancedExit is not read, since None is the fall-through.
            s.Advanced = m.UseExitCondAnotherAlert ? OmAdvancedExit.ExitAlert
                       : m.UseExitCondPercent ? OmAdvancedExit.TrailingPercent
                       : m.UseExitCondBars ? OmAdvancedExit.TrailingBars
                       : OmAdvancedExit.None;
            s.TrailingBars = m.ExitCondBars ?? 0.5;
            s.TrailingPercent = m.ExitCondPercent ?? 0.5;
            s.ExitAlertConfig = m.ExitCondition ?? "";

            // Clamped to 1 through maxTestDays by the Normalized call below.
            s.TestDays = m.DaysOfTest;
            return s.Normalized(maxTestDays, sessionMinutes);
        }

        public OddsMakerConfiguration.OddsMakerConfigMemento ToMemento()
        {
            var m = new OddsMakerConfiguration.OddsMakerConfigMemento();
            m.Long = Long;
            m.ExitTimeCloseDays = DaysAhead;
            m.ExitTimeOpenDays = DaysAhead;
            m.ExitTimeMinutesBefore = MinutesBeforeClose;
            m.ExitTimeMinutesAfter = MinutesAfterEntry;
            // Hours stay 0 and the full offset goes in the minutes field, which FromMemento adds
            // back as hours * 60 + minutes.
            m.EntryHoursStart = 0;
            m.EntryMinutesStart = EntryStartMinutes;
            m.EntryHoursEnd = 0;
            m.EntryMinutesEnd = EntryEndMinutes;
            m.DaysOfTest = TestDays;

            m.ExitCondPercent = TrailingPercent;
            m.ExitCondBars = TrailingBars;
            m.ProfitTarget = TargetValue;
            m.StopLoss = StopValue;
            // Fixed one-cent minimum moves, the same 0.01 that ToRequest sends as SuccessMinMove.
            m.ByAtLeastDollars = 0.01;
            m.ByAtLeastPerCent = 0.01;
            m.UseDollars = !Percent;
            m.UsePercent = Percent;

            m.UseNoAdvancedExit = Advanced == OmAdvancedExit.None;
            m.UseExitTimeMinutesAfter = ExitKind == OmExitKind.MinutesAfterEntry;
            m.UseExitAtTimeOfDay = ExitKind == OmExitKind.TimeOfDay;
            m.UseExitTimeFutureClose = ExitKind == OmExitKind.FutureClose;
            m.UseExitTimeFutureOpen = ExitKind == OmExitKind.FutureOpen;

            m.UseExitCondPercent = Advanced == OmAdvancedExit.TrailingPercent;
            m.UseExitCondBars = Advanced == OmAdvancedExit.TrailingBars;
            m.UseExitCondAnotherAlert = Advanced == OmAdvancedExit.ExitAlert;

            m.UseProfitTarget = UseTarget;
            m.UseStopLoss = UseStop;
            m.UseWiggle = Wiggle;
            m.cboLocation = 0; // no location filter

            m.ExitCondition = ExitAlertConfig ?? "";
            m.UseStopFilter = StopMode == OmLevelMode.Filter;
            m.StopFilter = StopFilter;
            m.UseTargetFilter = TargetMode == OmLevelMode.Filter;
            m.TargetFilter = TargetFilter;
            return m;
        }

        /// <summary>Clamp to something the server will accept and the GUI can still draw.</summary>
        public OmSetup Normalized(int maxTestDays, int sessionMinutes = RegularSessionMinutes)
        {
            // Works on a clone, so the caller's instance keeps its values.
            var s = Clone();
            // Any session shorter than 2 minutes becomes the regular 390, so the start range 0 to
            // sessionMinutes - 1 can never be empty.
            if (sessionMinutes < 2) sessionMinutes = RegularSessionMinutes;
            s.EntryStartMinutes = Clamp(s.EntryStartMinutes, 0, sessionMinutes - 1);
            s.EntryEndMinutes = Clamp(s.EntryEndMinutes, 0, sessionMinutes);
            // The last allowed entry minute is sessionMinutes - EntryEndMinutes. If the start is
            // at or past it, the end shrinks to leave a window: session 390, start 350, end 60
            // gives 350 >= 330, so the end becomes 390 - 350 - 1 = 39 and entries run from minute
            // 350 to 351.
            if (s.EntryStartMinutes >= sessionMinutes - s.EntryEndMinutes)
                s.EntryEndMinutes = Math.Max(0, sessionMinutes - s.EntryStartMinutes - 1);
            // At least one minute, so a timed exit never closes at the entry minute.
            s.MinutesAfterEntry = Clamp(s.MinutesAfterEntry, 1, sessionMinutes);
            s.MinutesBeforeClose = Clamp(s.MinutesBeforeClose, 0, sessionMinutes);
            // A negative maxTestDays is treated as 0 here and as 1 for TestDays below.
            s.DaysAhead = Clamp(s.DaysAhead, 0, Math.Max(0, maxTestDays));
            s.TestDays = Clamp(s.TestDays, 1, Math.Max(1, maxTestDays));
            // The negated comparison also replaces NaN, which fails every comparison.
            if (!(s.StopValue > 0)) s.StopValue = 1.0;
            if (!(s.TargetValue > 0)) s.TargetValue = 1.0;
            if (!(s.TrailingBars > 0)) s.TrailingBars = 0.5;
            if (!(s.TrailingPercent > 0)) s.TrailingPercent = 0.5;
            if (s.Advanced == OmAdvancedExit.ExitAlert && string.IsNullOrWhiteSpace(s.ExitAlertConfig))
                s.Advanced = OmAdvancedExit.None;
            return s;
        }

        private static int Clamp(int value, int min, int max) => Math.Max(min, Math.Min(max, value));

        /// <summary>
        /// Build the server request for this setup, entering on the given alert.
        /// </summary>
        public CyleNia.ZenbeLio.OddsMakerRequest ToRequest(string alertConfig)
        {
            var req = new CyleNia.ZenbeLio.OddsMakerRequest();
            req.EntryCondition = alertConfig;
            req.DaysOfTest = TestDays;
            req.SkipDays = 0;
            req.ColumnConfig = Columns;
            req.EntryTimeStart = EntryStartMinutes;
            req.EntryTimeEnd = EntryEndMinutes;
            req.Location = 0;
            req.SuccessDirectionUp = Long;
            req.SuccessMinMove = 0.01;
            req.SuccessTypePercent = Percent;
            req.XmlMode = true;
            req.RequestCsvFile = true;

            if (UseTarget)
            {
                // Filter mode with an empty filter name falls back to the distance value; the > 0
                // check repeats Normalized's guard for setups that were never normalized.
                if (TargetMode == OmLevelMode.Filter && !string.IsNullOrEmpty(TargetFilter))
                { req.TargetFilter = TargetFilter; req.UseTargetFilter = true; }
                else req.ProfitTarget = TargetValue > 0 ? TargetValue : 1.0;
            }
            if (UseStop)
            {
                if (StopMode == OmLevelMode.Filter && !string.IsNullOrEmpty(StopFilter))
                { req.StopFilter = StopFilter; req.UseStopFilter = true; }
                else req.StopLoss = StopValue > 0 ? StopValue : 1.0;
            }
            // Sent on every request, whether or not a stop is used.
            req.StopLossWiggle = Wiggle;

            switch (ExitKind)
            {
                case OmExitKind.TimeOfDay:
                    req.TimeoutType = CyleNia.ZenbeLio.TimeoutType.AtCloseMinusMinutes;
                    req.BeforeCloseMinutes = MinutesBeforeClose; break;
                case OmExitKind.FutureOpen:
                    req.TimeoutType = CyleNia.ZenbeLio.TimeoutType.AtOpenPlusDay;
                    req.AtOpenDays = DaysAhead; break;
                case OmExitKind.FutureClose:
                    req.TimeoutType = CyleNia.ZenbeLio.TimeoutType.AtClosePlusDay;
                    req.AtCloseDays = DaysAhead; break;
                // Covers MinutesAfterEntry and any exit kind not listed above.
                default:
                    req.TimeoutType = CyleNia.ZenbeLio.TimeoutType.MinutesFromEntry;
                    req.TimeoutMinutes = MinutesAfterEntry; break;
            }

            // The alert config is sent on every request, but only the ExitAlert case below tells
            // the server to use it.
            req.ExitConditionAlert = ExitAlertConfig ?? "";
            switch (Advanced)
            {
                case OmAdvancedExit.TrailingPercent:
                    req.ExitConditionTrailingStop = TrailingPercent;
                    req.ExitConditionType = CyleNia.ZenbeLio.ExitConditionType.TrailingStopPercent; break;
                case OmAdvancedExit.TrailingBars:
                    req.ExitConditionTrailingStop = TrailingBars;
                    req.ExitConditionType = CyleNia.ZenbeLio.ExitConditionType.TrailingStopBars; break;
                case OmAdvancedExit.ExitAlert:
                    req.ExitConditionType = CyleNia.ZenbeLio.ExitConditionType.ExitAlert; break;
                default:
                    req.ExitConditionType = CyleNia.ZenbeLio.ExitConditionType.None; break;
            }
            return req;
        }

        /// <summary>
        /// Formats the open plus an offset with the current culture; an open at 9:30 with 30
        /// minutes gives "10:00 AM" under en-US.
        /// </summary>
        public static string ClockAfterOpen(DateTime open, int minutes)
        {
            return open.AddMinutes(minutes).ToString("h:mm tt", CultureInfo.CurrentCulture);
        }

        /// <summary>
        /// Clauses come in a fixed order: side and entry window, exit, stop, target, advanced exit,
        /// then test days. The window's end is the close minus EntryEndMinutes, so a 4:00 PM close
        /// with 60 reads "3:00 PM".
        /// </summary>
        public string Sentence(string strategyName, DateTime open, DateTime close)
        {
            var sb = new StringBuilder();
            string name = string.IsNullOrWhiteSpace(strategyName) ? "the strategy" : strategyName.Trim();
            sb.Append(Long ? "Buy" : "Short")
              .Append(" on each alert of ").Append(name)
              .Append(" from ").Append(ClockAfterOpen(open, EntryStartMinutes))
              .Append(" to ").Append(close.AddMinutes(-EntryEndMinutes).ToString("h:mm tt", CultureInfo.CurrentCulture));

            sb.Append(", ").Append(ExitWords(close));

            // LevelWords returns null for a level that is not used, and the checks below then
            // leave its clause out.
            string stop = LevelWords("stop", UseStop, StopMode, StopValue, StopFilter,
                Wiggle ? " plus the wiggle" : "");
            string target = LevelWords("target", UseTarget, TargetMode, TargetValue, TargetFilter, "");
            if (stop != null) sb.Append("; ").Append(stop);
            if (target != null) sb.Append("; ").Append(target);

            switch (Advanced)
            {
                case OmAdvancedExit.TrailingBars:
                    sb.Append("; trailing stop of ").Append(TrailingBars.ToString("0.##", CultureInfo.CurrentCulture)).Append(" bars"); break;
                case OmAdvancedExit.TrailingPercent:
                    sb.Append("; trailing stop of ").Append(TrailingPercent.ToString("0.##", CultureInfo.CurrentCulture)).Append("%"); break;
                case OmAdvancedExit.ExitAlert:
                    sb.Append("; closed early by an exit alert"); break;
            }

            // One test day reads "day." and any other count reads "days.".
            sb.Append(", over the last ").Append(TestDays).Append(TestDays == 1 ? " day." : " days.");
            return sb.ToString();
        }

        private string ExitWords(DateTime close)
        {
            switch (ExitKind)
            {
                case OmExitKind.TimeOfDay:
                    return "closed at " + close.AddMinutes(-MinutesBeforeClose).ToString("h:mm tt", CultureInfo.CurrentCulture);
                case OmExitKind.FutureOpen:
                    return DaysAhead == 0 ? "closed at the next open" : "closed at the open " + (DaysAhead + 1) + " days later";
                case OmExitKind.FutureClose:
                    return DaysAhead == 0 ? "closed at the next close" : "closed at the close " + (DaysAhead + 1) + " days later";
                default:
                    return "closed " + MinutesAfterEntry + (MinutesAfterEntry == 1 ? " minute" : " minutes") + " after entry";
            }
        }

        /// <summary>
        /// Filter mode names the filter and ignores both the value and Percent. Distance mode uses
        /// "0.##", so 1.5 in dollars reads "$1.5" and 2 in percent reads "2%".
        /// </summary>
        private string LevelWords(string what, bool used, OmLevelMode mode, double value, string filter, string extra)
        {
            if (!used) return null;
            if (mode == OmLevelMode.Filter) return what + " set by the " + filter + " filter" + extra;
            string amount = Percent ? value.ToString("0.##", CultureInfo.CurrentCulture) + "%" : "$" + value.ToString("0.##", CultureInfo.CurrentCulture);
            return what + " at " + amount + extra;
        }
    }
}
