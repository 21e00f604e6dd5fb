/*
 * Holds one test's choices and moves them between three forms: a saved memento, read by
 * FromMemento and written by ToMemento; the tool's request, built by ToRequest; and a readable
 * sentence, built by Sentence with ExitWords and LevelWords. FromMemento fills a fresh setup and
 * then passes it through Normalized. Normalized returns a corrected copy, clamping times and days
 * to the session length and test limit and replacing non-positive levels. ToRequest and Sentence
 * read the fields as they stand and do not require a normalized setup.
 */
using System;
using System.Globalization;
using System.Text;
using CyleNia.ZenbeLio;

namespace CyleNia.TIProGUI.OddsMakerClassic
{
    /// <summary>
    /// The choices of one test: direction, entry times, exits, stop and target,
    /// and how many days it runs over.
    /// </summary>
    public sealed class OmSetup
    {
        /// <summary>
        /// The session length in minutes used by default, and also whenever Normalized is given
        /// fewer than 2 minutes.
        /// </summary>
        public const int RegularSessionMinutes = 390;
        /// <summary>
        /// Used by FromMemento in place of an empty saved stop or target filter; it also matches
        /// the field defaults below.
        /// </summary>
        public const string DefaultFilterCode = "SmartStopD";
        public bool Long = true;

        /// <summary>
        /// Where the test's exits land.
        /// </summary>
        public OmExitKind ExitKind = OmExitKind.MinutesAfterEntry;

        /// <summary>
        /// When the alert may fire, as minutes after the open.
        /// </summary>
        public int EntryStartMinutes = 30;

        /// <summary>
        /// When it stops firing, as minutes before the close.
        /// </summary>
        public int EntryEndMinutes = 60;

        /// <summary>
        /// When an exit kind counts minutes, how many.
        /// </summary>
        public int MinutesAfterEntry = 60;

        /// <summary>
        /// For an exit at a time of day: minutes before the close.
        /// </summary>
        public int MinutesBeforeClose;

        /// <summary>
        /// For an exit at a future open or close: days ahead of the entry day.
        /// </summary>
        public int DaysAhead = 1;

        public bool UseStop;
        /// <summary>
        /// In Number mode the level is StopValue, read as dollars or percent according to Percent;
        /// in Filter mode the level is StopFilter. ToRequest falls back to the number when the
        /// filter is empty.
        /// </summary>
        public OmLevelMode StopMode = OmLevelMode.Number;
        public double StopValue = 1;
        public string StopFilter = "SmartStopD";

        /// <summary>
        /// Sent as the request's stop wiggle even when no stop is used, and adds " plus the wiggle"
        /// to the stop wording.
        /// </summary>
        public bool Wiggle;

        public bool UseTarget;
        public OmLevelMode TargetMode = OmLevelMode.Number;
        public double TargetValue = 1;
        public string TargetFilter = "SmartStopD";

        /// <summary>
        /// True for a percent move to count as a win, false for a dollar move.
        /// </summary>
        public bool Percent;

        /// <summary>
        /// TrailingBars and TrailingPercent matter only for the matching Advanced kind; Normalized
        /// turns ExitAlert back to None when ExitAlertConfig is blank.
        /// </summary>
        public OmAdvancedExit Advanced = OmAdvancedExit.None;
        public double TrailingBars = 0.5;
        public double TrailingPercent = 0.5;
        public string ExitAlertConfig = "";
        public int TestDays = 30;
        /// <summary>
        /// Passed as is to the request's column configuration; it is not written to the memento.
        /// </summary>
        public OddsMakerColumnConfiguration Columns;

        public OmSetup Clone()
        {
            // This is a shallow copy, so the clone shares the same Columns object with the
            // original.
            return (OmSetup)MemberwiseClone();
        }

        /// <summary>
        /// Set one up from saved choices, or from the defaults when there are none.
        /// </summary>
        public static OmSetup FromMemento(OddsMakerConfiguration.OddsMakerConfigMemento m, int maxTestDays, int sessionMinutes = RegularSessionMinutes)
        {
            var setup = new OmSetup();
            // Even with no saved choices the defaults still go through Normalized, so they meet
            // the same limits.
            if (m == null)
                return setup.Normalized(maxTestDays, sessionMinutes);
            setup.Long = m.Long;
            // Saved hours and minutes are folded into minutes after the open; for example, 1 hour
            // 15 minutes gives 75.
            setup.EntryStartMinutes = m.EntryHoursStart * 60 + m.EntryMinutesStart;
            int entryEnd = m.EntryHoursEnd * 60 + m.EntryMinutesEnd;
            // A saved end outside 0 to sessionMinutes falls back to 60 here; the start is not
            // checked here, and Normalized clamps it later.
            setup.EntryEndMinutes = entryEnd > sessionMinutes || entryEnd < 0 ? 60 : entryEnd;
            setup.MinutesAfterEntry = m.ExitTimeMinutesAfter;
            setup.MinutesBeforeClose = m.ExitTimeMinutesBefore;
            // A single DaysAhead serves both future exits, so it is taken from the close days when
            // the future close flag is set and from the open days otherwise.
            setup.DaysAhead = m.UseExitTimeFutureClose ? m.ExitTimeCloseDays : m.ExitTimeOpenDays;
            // When several flags are set, future open wins, then future close, then time of day;
            // with none set the exit is minutes after entry.
            setup.ExitKind = m.UseExitTimeFutureOpen ? OmExitKind.FutureOpen : m.UseExitTimeFutureClose ? OmExitKind.FutureClose : m.UseExitAtTimeOfDay ? OmExitKind.TimeOfDay : OmExitKind.MinutesAfterEntry;
            setup.UseStop = m.UseStopLoss;
            setup.StopMode = m.UseStopFilter ? OmLevelMode.Filter : OmLevelMode.Number;
            setup.StopValue = m.StopLoss ?? 1;
            setup.StopFilter = string.IsNullOrEmpty(m.StopFilter) ? DefaultFilterCode : m.StopFilter;
            setup.Wiggle = m.UseWiggle;
            setup.UseTarget = m.UseProfitTarget;
            setup.TargetMode = m.UseTargetFilter ? OmLevelMode.Filter : OmLevelMode.Number;
            setup.TargetValue = m.ProfitTarget ?? 1;
            setup.TargetFilter = string.IsNullOrEmpty(m.TargetFilter) ? DefaultFilterCode : m.TargetFilter;
            // A memento with both percent and dollars set counts as dollars.
            setup.Percent = m.UsePercent && !m.UseDollars;
            // Exit alert takes precedence over trailing percent, which takes precedence over
            // trailing bars.
            setup.Advanced = m.UseExitCondAnotherAlert ? OmAdvancedExit.ExitAlert : m.UseExitCondPercent ? OmAdvancedExit.TrailingPercent : m.UseExitCondBars ? OmAdvancedExit.TrailingBars : OmAdvancedExit.None;
            setup.TrailingBars = m.ExitCondBars ?? 0.5;
            setup.TrailingPercent = m.ExitCondPercent ?? 0.5;
            setup.ExitAlertConfig = m.ExitCondition ?? "";
            setup.TestDays = m.DaysOfTest;
            return setup.Normalized(maxTestDays, sessionMinutes);
        }

        /// <summary>
        /// The setup as a saved configuration.
        /// </summary>
        public OddsMakerConfiguration.OddsMakerConfigMemento ToMemento()
        {
            // Entry hours are written as 0 and the minutes hold the whole offset, so FromMemento's
            // hours * 60 + minutes reads the same value back. DaysAhead fills both the open-day
            // and close-day fields, and the exit flags decide which one applies on reload.
            return new OddsMakerConfiguration.OddsMakerConfigMemento
            {
                Long = Long,
                ExitTimeCloseDays = DaysAhead,
                ExitTimeOpenDays = DaysAhead,
                ExitTimeMinutesBefore = MinutesBeforeClose,
                ExitTimeMinutesAfter = MinutesAfterEntry,
                EntryHoursStart = 0,
                EntryMinutesStart = EntryStartMinutes,
                EntryHoursEnd = 0,
                EntryMinutesEnd = EntryEndMinutes,
                DaysOfTest = TestDays,
                ExitCondPercent = TrailingPercent,
                ExitCondBars = TrailingBars,
                ProfitTarget = TargetValue,
                StopLoss = StopValue,
                ByAtLeastDollars = 0.01,
                ByAtLeastPerCent = 0.01,
                UseDollars = !Percent,
                UsePercent = Percent,
                UseNoAdvancedExit = Advanced == OmAdvancedExit.None,
                UseExitTimeMinutesAfter = ExitKind == OmExitKind.MinutesAfterEntry,
                UseExitAtTimeOfDay = ExitKind == OmExitKind.TimeOfDay,
                UseExitTimeFutureClose = ExitKind == OmExitKind.FutureClose,
                UseExitTimeFutureOpen = ExitKind == OmExitKind.FutureOpen,
                UseExitCondPercent = Advanced == OmAdvancedExit.TrailingPercent,
                UseExitCondBars = Advanced == OmAdvancedExit.TrailingBars,
                UseExitCondAnotherAlert = Advanced == OmAdvancedExit.ExitAlert,
                UseProfitTarget = UseTarget,
                UseStopLoss = UseStop,
                UseWiggle = Wiggle,
                cboLocation = 0,
                ExitCondition = ExitAlertConfig ?? "",
                UseStopFilter = StopMode == OmLevelMode.Filter,
                StopFilter = StopFilter,
                UseTargetFilter = TargetMode == OmLevelMode.Filter,
                TargetFilter = TargetFilter
            };
        }

        /// <summary>
        /// The page's own rules, applied to whatever was loaded or typed.
        /// </summary>
        public OmSetup Normalized(int maxTestDays, int sessionMinutes = RegularSessionMinutes)
        {
            // All changes go to the copy, so the receiving setup is never altered.
            var n = Clone();
            if (sessionMinutes < 2)
                sessionMinutes = RegularSessionMinutes;
            n.EntryStartMinutes = Clamp(n.EntryStartMinutes, 0, sessionMinutes - 1);
            n.EntryEndMinutes = Clamp(n.EntryEndMinutes, 0, sessionMinutes);
            // The entry window runs from EntryStartMinutes after the open to EntryEndMinutes
            // before the close, so the start must fall before the end. For example, with a
            // 390-minute session, a start of 300 and an end of 120: 300 >= 270, so the end becomes
            // 390 - 300 - 1 = 89, which leaves a one-minute window.
            if (n.EntryStartMinutes >= sessionMinutes - n.EntryEndMinutes)
                n.EntryEndMinutes = Math.Max(0, sessionMinutes - n.EntryStartMinutes - 1);
            n.MinutesAfterEntry = Clamp(n.MinutesAfterEntry, 1, sessionMinutes);
            n.MinutesBeforeClose = Clamp(n.MinutesBeforeClose, 0, sessionMinutes);
            // Zero is allowed here and means the next open or close; see ExitWords.
            n.DaysAhead = Clamp(n.DaysAhead, 0, Math.Max(0, maxTestDays));
            n.TestDays = Clamp(n.TestDays, 1, Math.Max(1, maxTestDays));
            // Written as "not greater than zero" so that NaN is replaced along with zero and
            // negative values.
            if (!(n.StopValue > 0d))
                n.StopValue = 1;
            if (!(n.TargetValue > 0d))
                n.TargetValue = 1;
            if (!(n.TrailingBars > 0d))
                n.TrailingBars = 0.5;
            if (!(n.TrailingPercent > 0d))
                n.TrailingPercent = 0.5;
            if (n.Advanced == OmAdvancedExit.ExitAlert && string.IsNullOrWhiteSpace(n.ExitAlertConfig))
                n.Advanced = OmAdvancedExit.None;
            return n;
        }

        /// <summary>
        /// When min exceeds max the result is min, because Math.Max is applied last.
        /// </summary>
        static int Clamp(int value, int min, int max)
        {
            return Math.Max(min, Math.Min(max, value));
        }

        /// <summary>
        /// The setup as the tool's own request.
        /// </summary>
        public OddsMakerRequest ToRequest(string alertConfig)
        {
            var r = new OddsMakerRequest();
            r.EntryCondition = alertConfig;
            r.DaysOfTest = TestDays;
            // These request values are fixed whatever the setup says: no skipped days, no
            // premarket, a success move of 0.01, and XML mode with a CSV file.
            r.SkipDays = 0;
            r.ColumnConfig = Columns;
            r.EntryTimeStart = EntryStartMinutes;
            r.EntryTimeEnd = EntryEndMinutes;
            r.Location = SelectedLocation.NoPremarket;
            r.SuccessDirectionUp = Long;
            r.SuccessMinMove = 0.01;
            r.SuccessTypePercent = Percent;
            r.XmlMode = true;
            r.RequestCsvFile = true;
            // A target filter is sent only in Filter mode with a non-empty filter; otherwise a
            // numeric target is sent, with a non-positive value replaced by 1, because this method
            // does not assume Normalized has run.
            if (UseTarget)
            {
                if (TargetMode == OmLevelMode.Filter && !string.IsNullOrEmpty(TargetFilter))
                {
                    r.TargetFilter = TargetFilter;
                    r.UseTargetFilter = true;
                }
                else
                {
                    r.ProfitTarget = TargetValue > 0d ? TargetValue : 1d;
                }
            }
            // The stop follows the same filter-or-number rule as the target above.
            if (UseStop)
            {
                if (StopMode == OmLevelMode.Filter && !string.IsNullOrEmpty(StopFilter))
                {
                    r.StopFilter = StopFilter;
                    r.UseStopFilter = true;
                }
                else
                {
                    r.StopLoss = StopValue > 0d ? StopValue : 1d;
                }
            }
            r.StopLossWiggle = Wiggle;
            // Only the timeout field that matches the exit kind is set; the others keep the
            // request's own values.
            switch (ExitKind)
            {
                case OmExitKind.TimeOfDay:
                    r.TimeoutType = TimeoutType.TimeOfDay;
                    r.BeforeCloseMinutes = MinutesBeforeClose;
                    break;
                case OmExitKind.FutureOpen:
                    r.TimeoutType = TimeoutType.OpenTimeFuture;
                    r.AtOpenDays = DaysAhead;
                    break;
                case OmExitKind.FutureClose:
                    r.TimeoutType = TimeoutType.CloseTimeFuture;
                    r.AtCloseDays = DaysAhead;
                    break;
                default:
                    r.TimeoutType = TimeoutType.MinutesAfterEntry;
                    r.TimeoutMinutes = MinutesAfterEntry;
                    break;
            }
            // The exit alert text is sent even when Advanced is not ExitAlert; ExitConditionType
            // below decides whether it is used.
            r.ExitConditionAlert = ExitAlertConfig ?? "";
            // Bars and percent share the single trailing-stop field, and the type tells the
            // request which unit the value is in.
            switch (Advanced)
            {
                case OmAdvancedExit.TrailingPercent:
                    r.ExitConditionTrailingStop = TrailingPercent;
                    r.ExitConditionType = ExitConditionType.TrailingPercent;
                    break;
                case OmAdvancedExit.TrailingBars:
                    r.ExitConditionTrailingStop = TrailingBars;
                    r.ExitConditionType = ExitConditionType.TrailingBars;
                    break;
                case OmAdvancedExit.ExitAlert:
                    r.ExitConditionType = ExitConditionType.AnotherAlert;
                    break;
                default:
                    r.ExitConditionType = ExitConditionType.None;
                    break;
            }
            return r;
        }

        /// <summary>
        /// The clock time this many minutes after the open.
        /// </summary>
        public static string ClockAfterOpen(DateTime open, int minutes)
        {
            // Formatted as a clock time in the current culture; for example, an open at 9:30 plus
            // 30 minutes reads 10:00 AM.
            return open.AddMinutes(minutes).ToString("h:mm tt", CultureInfo.CurrentCulture);
        }

        /// <summary>
        /// The setup as one sentence a trader can read: what to buy or short, when,
        /// how it exits, and how far back it was run.
        /// </summary>
        public string Sentence(string strategyName, DateTime open, DateTime close)
        {
            var text = new StringBuilder();
            var name = string.IsNullOrWhiteSpace(strategyName) ? "the strategy" : strategyName.Trim();
            // The entry end is counted back from the close; for example, with a 4:00 PM close and
            // EntryEndMinutes of 60 it reads 3:00 PM.
            text.Append(Long ? "Buy" : "Short").Append(" on each alert of ").Append(name).Append(" from ").Append(ClockAfterOpen(open, EntryStartMinutes)).Append(" to ").Append(close.AddMinutes(-EntryEndMinutes).ToString("h:mm tt", CultureInfo.CurrentCulture));
            text.Append(", ").Append(ExitWords(close));
            var stop = LevelWords("stop", UseStop, StopMode, StopValue, StopFilter, Wiggle ? " plus the wiggle" : "");
            var target = LevelWords("target", UseTarget, TargetMode, TargetValue, TargetFilter, "");
            // LevelWords returns null for an unused stop or target, so that clause is left out of
            // the sentence entirely.
            if (stop != null)
                text.Append("; ").Append(stop);
            if (target != null)
                text.Append("; ").Append(target);
            switch (Advanced)
            {
                case OmAdvancedExit.TrailingBars:
                    text.Append("; trailing stop of ").Append(TrailingBars.ToString("0.##", CultureInfo.CurrentCulture)).Append(" bars");
                    break;
                case OmAdvancedExit.TrailingPercent:
                    text.Append("; trailing stop of ").Append(TrailingPercent.ToString("0.##", CultureInfo.CurrentCulture)).Append("%");
                    break;
                case OmAdvancedExit.ExitAlert:
                    text.Append("; closed early by an exit alert");
                    break;
            }
            // Uses "day" for exactly one test day and "days" otherwise.
            text.Append(", over the last ").Append(TestDays).Append(TestDays == 1 ? " day." : " days.");
            return text.ToString();
        }

        /// <summary>
        /// DaysAhead of 0 reads as the next open or close; otherwise the wording adds one, so a
        /// DaysAhead of 2 reads "3 days later".
        /// </summary>
        string ExitWords(DateTime close)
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
        /// In Filter mode the wording names the filter and ignores the value. A number is shown
        /// with up to two decimals, as a percent when Percent is set and in dollars otherwise; for
        /// example, a stop of 1.5 in dollars reads "stop at $1.5".
        /// </summary>
        string LevelWords(string what, bool used, OmLevelMode mode, double value, string filter, string extra)
        {
            if (!used)
                return null;
            if (mode == OmLevelMode.Filter)
                return what + " set by the " + filter + " filter" + extra;
            var amount = Percent ? value.ToString("0.##", CultureInfo.CurrentCulture) + "%" : "$" + value.ToString("0.##", CultureInfo.CurrentCulture);
            return what + " at " + amount + extra;
        }
    }
}
