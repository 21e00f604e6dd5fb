using System;
using CyleNia.MiscSupport;
using CyleNia.ZenbeLio;

namespace CyleNia.TIProGUI.TopListV2
{
    /// <summary>
    /// Times here are taken as market-zone wall clock times unless a method converts them; the
    /// Calendar only adds minutes to a date.
    /// </summary>
    public static class TopListLastClose
    {
        /// <summary>
        /// How many days <see cref="NextOpen"/> and <see cref="LastClose"/> step
        /// through before giving up.
        /// </summary>
        private const int MostDaysBack = 10;

        /// <summary>The word shown when the market is closed.</summary>
        public const string MarketClosedWord = "Market closed";

        public const string PreMarketWord = "Pre-market";

        public const string AfterHoursWord = "After hours";

        /// <summary>
        /// How far a list may lag behind now, while the market is closed, before it is
        /// flagged old. See <see cref="IsOldList"/>.
        /// </summary>
        public static readonly TimeSpan OldAfter = TimeSpan.FromMinutes(20);

        /// <summary>How far before a close the asked moment is placed.</summary>
        public static readonly TimeSpan BeforeClose = TimeSpan.FromMinutes(1);

        /// <summary>How long past the bell still counts as the bell, in market time.</summary>
        public static readonly TimeSpan CloseBucket = TimeSpan.FromMinutes(5);

        /// <summary>
        /// A market-hours day in market time, written down once.
        /// </summary>
        public sealed class Calendar
        {
            /// <summary>
            /// The live app's calendar: the configured open and session lengths, with
            /// weekends and the holiday manager's closed and half days.
            /// </summary>
            public static Calendar Application()
            {
                return new Calendar
                {
                    OpenMinutes = MarketHoursSettingsModel.MINUTES_UNTIL_MARKET_OPEN,
                    FullDayMinutes = MarketHoursSettingsModel.MARKET_OPEN_MINUTES_FULL_DAY,
                    HalfDayMinutes = MarketHoursSettingsModel.MARKET_OPEN_MINUTES_HALF_DAY,
                    PreMarketMinutes = MarketHoursSettingsModel.PRE_MARKET_MINUTES,
                    PostMarketMinutes = MarketHoursSettingsModel.POST_MARKET_MINUTES,
                    IsClosedDay = day => day.DayOfWeek == DayOfWeek.Saturday
                                 || day.DayOfWeek == DayOfWeek.Sunday
                                 || HolidayManager.Instance().IsMarketClosed(day),
                    IsHalfDay = day => HolidayManager.Instance().IsHalfDay(day),
                };
            }

            /// <summary>Opening bell, minutes past midnight.</summary>
            public int OpenMinutes { get; set; } = 570;

            /// <summary>How long a full day is, in minutes.</summary>
            public int FullDayMinutes { get; set; } = 390;

            /// <summary>How long a half day is, in minutes.</summary>
            public int HalfDayMinutes { get; set; } = 210;

            /// <summary>How long before the open the pre-market session reaches.</summary>
            public int PreMarketMinutes { get; set; } = 330;

            /// <summary>How long after the close the after-hours session runs.</summary>
            public int PostMarketMinutes { get; set; } = 240;

            /// <summary>
            /// Whether a day's market does not trade at all - a weekend or a holiday,
            /// never a half day.
            /// </summary>
            public Func<DateTime, bool> IsClosedDay { get; set; } = day =>
                day.DayOfWeek == DayOfWeek.Saturday || day.DayOfWeek == DayOfWeek.Sunday;

            /// <summary>
            /// The default calendar has no half days, so every Close is a full day unless a caller
            /// supplies this.
            /// </summary>
            public Func<DateTime, bool> IsHalfDay { get; set; } = day => false;

            public DateTime Open(DateTime day) => day.Date.AddMinutes(OpenMinutes);

            /// <summary>
            /// With the defaults, 570 + 390 = 960, a 16:00 close; on a half day 570 + 210 = 780, a
            /// 13:00 close.
            /// </summary>
            public DateTime Close(DateTime day) =>
                day.Date.AddMinutes(OpenMinutes + (IsHalfDay(day) ? HalfDayMinutes : FullDayMinutes));
        }

        /// <summary>
        /// Whether this day is closed, or - when now falls before this day's pre-market
        /// or after its after-hours session - whether the neighbouring day on that side
        /// is closed.
        /// </summary>
        public static bool ExtendedStretchHasClosedDay(DateTime now, Calendar calendar)
        {
            if (calendar.IsClosedDay(now.Date))
                return true;
            // With the defaults, 570 - 330 = 240, so the stretch opens at 04:00; a pre-market
            // longer than the open minutes would reach into the previous date.
            var stretchOpen = now.Date.AddMinutes(calendar.OpenMinutes - calendar.PreMarketMinutes);
            // With the defaults, a 16:00 close plus 240 minutes ends the stretch at 20:00, and a
            // half day's at 17:00.
            var stretchClose = calendar.Close(now) + TimeSpan.FromMinutes(calendar.PostMarketMinutes);
            if (now < stretchOpen)
                return calendar.IsClosedDay(now.Date.AddDays(-1));
            if (now >= stretchClose)
                return calendar.IsClosedDay(now.Date.AddDays(1));
            return false;
        }

        /// <summary>
        /// Whether the market is closed at this moment: a closed day at any hour, or
        /// outside the regular session.
        /// </summary>
        public static bool IsClosed(DateTime now, Calendar calendar)
        {
            if (calendar.IsClosedDay(now.Date))
                return true;
            // The open is inclusive and the close exclusive, so at exactly 16:00 the market counts
            // as closed.
            return now < calendar.Open(now) || now >= calendar.Close(now);
        }

        /// <summary>
        /// Runs the closed check, reading any failure as not closed.
        /// </summary>
        public static bool IsKnownClosed(Func<bool> isClosed)
        {
            // Any exception, including one from the holiday manager, counts as not closed, so a
            // failing check never brings up the closed view.
            try { return isClosed(); }
            catch (Exception) { return false; }
        }

        /// <summary>
        /// Whether a list that has nothing to show is worth asking for its last close:
        /// never for a demo, and only when the market is known to be closed. See
        /// <see cref="IsKnownClosed"/>.
        /// </summary>
        public static bool AsksForClose(bool isDemo, Func<bool> marketIsClosed) =>
            !isDemo && IsKnownClosed(marketIsClosed);

        /// <summary>
        /// Whether a kept list still stands: rows are on screen, no close is shown,
        /// and the timeframe is not historical.
        /// </summary>
        public static bool KeptListStands(int rowsOnScreen, bool closeIsOnScreen, TimeFrameKind kind) =>
            rowsOnScreen > 0 && !closeIsOnScreen && kind != TimeFrameKind.Historical;

        /// <summary>
        /// Whether the kept rows should stay on screen when a live-always list comes
        /// back empty while nothing trades.
        /// </summary>
        public static bool KeptRowsOutliveEmptyList(int liveRows, int keptRowsOnScreen,
            TimeFrameKind kind, Func<bool> nothingTrades) =>
            liveRows == 0
            && keptRowsOnScreen > 0
            && kind == TimeFrameKind.LiveAlways
            && nothingTrades();

        /// <summary>
        /// Open-market lists are never old, whatever their age; at exactly 20 minutes behind a
        /// closed market a list is already old.
        /// </summary>
        public static bool IsOldList(DateTime asOf, DateTime now, bool marketIsClosed) =>
            marketIsClosed && now - asOf >= OldAfter;

        /// <summary>
        /// Judges a live list: with no rows, null while the market is closed and false
        /// while it is open; with rows, whether the list is old.
        /// </summary>
        public static bool? JudgeLiveList(bool hasRows, DateTime? asOf, DateTime now, bool marketIsClosed)
        {
            // Null here tells the caller to look for the last close; false means the empty list is
            // just current.
            if (!hasRows)
                return marketIsClosed ? (bool?)null : false;
            return asOf.HasValue && IsOldList(asOf.Value, now, marketIsClosed);
        }

        /// <summary>
        /// A moment at or just past this market's bell, answered with that bell;
        /// any other moment comes back as it is. The comparison is made on the
        /// market's clock and the bell converted back.
        /// </summary>
        public static DateTime ToCloseIfJustAfter(DateTime asOf,
            Func<DateTime, DateTime> toMarket, Func<DateTime, DateTime> fromMarket, Calendar calendar)
        {
            var asMarket = toMarket(asOf);
            // Closed days pass through unchanged, since they have no bell to snap to.
            if (calendar.IsClosedDay(asMarket.Date))
                return asOf;
            var closeM = calendar.Close(asMarket);
            var late = closeM + CloseBucket;
            // With the defaults, a list stamped at 16:00 through 16:04:59 market time reads as the
            // 16:00 close; 16:05 is kept as it is.
            return asMarket >= closeM && asMarket < late ? fromMarket(closeM) : asOf;
        }

        /// <summary>
        /// Whether this moment is outside the extended session: a closed day, before
        /// the pre-market or after the after-hours session.
        /// </summary>
        public static bool IsQuiet(DateTime now, Calendar calendar)
        {
            if (calendar.IsClosedDay(now.Date))
                return true;
            // The pre-market start is the open minus pre-market minutes and the after-hours end
            // the close plus post-market minutes, matching ExtendedStretchHasClosedDay.
            return now < calendar.Open(now).AddMinutes(-calendar.PreMarketMinutes)
                || now >= calendar.Close(now).AddMinutes(calendar.PostMarketMinutes);
        }

        /// <summary>
        /// The next moment the market opens - this day's own bell if the market has not
        /// come up yet today, its next open otherwise, stepping past weekends and
        /// holidays. Null only if the calendar offers no market day inside the window;
        /// see <see cref="MostDaysBack"/>.
        /// </summary>
        public static DateTime? NextOpen(DateTime now, Calendar calendar)
        {
            var day = now.Date;
            // At exactly the open time the bell counts as already rung, so the next open is
            // searched from tomorrow on.
            if (calendar.IsClosedDay(day) || now >= calendar.Open(day))
                day = day.AddDays(1);

            // Only MostDaysBack days are tried, so a calendar closed for longer than that yields
            // null rather than looping.
            for (var count = 0; count < MostDaysBack; count++, day = day.AddDays(1))
            {
                if (!calendar.IsClosedDay(day))
                    return calendar.Open(day);
            }

            return null;
        }

        /// <summary>
        /// How far off that open is, in coarse terms: the minutes while the market is an
        /// hour away, then hours, then days. "soon" under a minute.
        /// </summary>
        public static string Until(DateTime now, DateTime open)
        {
            var away = open - now;
            // Anything under a minute, including an open already passed, reads as "soon".
            if (away < TimeSpan.FromMinutes(1))
                return "soon";

            // Whole days and hours are truncated: 1 day 5 h 59 min reads "in 1 d 5 h".
            if (away.TotalDays >= 1)
                return "in " + (int)away.TotalDays + " d " + away.Hours + " h";
            if (away.TotalHours >= 1)
                return "in " + (int)away.TotalHours + " h " + away.Minutes + " min";
            return "in " + away.Minutes + " min";
        }

        /// <summary>
        /// The most recent market close at or before now. Null only if the calendar
        /// offers no market day inside the window; see <see cref="MostDaysBack"/>.
        /// </summary>
        public static DateTime? LastClose(DateTime now, Calendar calendar)
        {
            var day = now.Date;
            // Before today's close, today's session is not done yet, so the search starts from
            // yesterday; at exactly the close, today's close is the answer.
            if (calendar.IsClosedDay(day) || now < calendar.Close(day))
                day = day.AddDays(-1);

            for (var count = 0; count < MostDaysBack; count++, day = day.AddDays(-1))
            {
                if (!calendar.IsClosedDay(day))
                    return calendar.Close(day);
            }

            return null;
        }

        /// <summary>
        /// The moment a timeframe asks the server about: <see cref="BeforeClose"/>
        /// ahead of the last close. Null for no frame, a historical frame, or when no
        /// last close is found.
        /// </summary>
        public static DateTime? MomentFor(TopListTimeFrame frame, DateTime now, Calendar calendar)
        {
            if (frame == null || frame.Kind == TimeFrameKind.Historical)
                return null;

            // Example: on a Saturday with the defaults, the last close is Friday 16:00 and the
            // moment asked for is Friday 15:59.
            var close = LastClose(now, calendar);
            return close.HasValue
                ? close.Value - BeforeClose
                : (DateTime?)null;
        }

        /// <summary>
        /// The asked moment itself while the market is open or inside its extended
        /// session; otherwise <see cref="BeforeClose"/> ahead of the last close.
        /// </summary>
        public static DateTime? TradingMoment(DateTime asked, Calendar calendar)
        {
            // Any moment inside the extended session is kept; only quiet moments fall back to one
            // minute before the last close.
            if (!IsClosed(asked, calendar) || !IsQuiet(asked, calendar))
                return asked;

            var close = LastClose(asked, calendar);
            return close.HasValue ? close.Value - BeforeClose : (DateTime?)null;
        }

        /// <summary>
        /// <see cref="TradingMoment"/> for a moment on the user's clock: settled in the
        /// market's zone, and converted back only when it moved.
        /// </summary>
        public static DateTime? TradingMomentIn(DateTime asked, TimeZoneInfo userZone, TimeZoneInfo marketZone,
            Calendar calendar)
        {
            // The kind is cleared because ConvertTime checks that a Utc or Local value agrees with
            // the source zone.
            var asMarket = TimeZoneInfo.ConvertTime(DateTime.SpecifyKind(asked, DateTimeKind.Unspecified),
                userZone, marketZone);

            var answered = TradingMoment(asMarket, calendar);
            if (!answered.HasValue)
                return null;

            // When nothing moved, the caller's own value is returned, so a round trip through the
            // zones cannot shift it.
            return answered.Value == asMarket
                ? asked
                : TimeZoneInfo.ConvertTime(DateTime.SpecifyKind(answered.Value, DateTimeKind.Unspecified),
                    marketZone, userZone);
        }

        /// <summary>
        /// Why nothing is on the list: "Market closed" outside the extended session
        /// or while the regular session runs; otherwise "Pre-market" before the open
        /// and "After hours" after the close.
        /// </summary>
        public static string ClosedWord(DateTime now, Calendar calendar)
        {
            // Pre-market and after-hours words apply only inside the extended session but outside
            // the regular one.
            if (IsQuiet(now, calendar) || !IsClosed(now, calendar))
                return MarketClosedWord;

            return now < calendar.Open(now) ? PreMarketWord : AfterHoursWord;
        }

        /// <summary>
        /// The screen's note beside the close time: "Connecting…" while the market is
        /// not closed, otherwise <paramref name="closedWord"/> with the close shown.
        /// </summary>
        public static string Note(DateTime close, bool marketClosed, string closedWord = null)
        {
            if (!marketClosed)
                return "Connecting… · showing the " + DayAndTime(close) + " close";
            // The extended-session words get their own wording, since results can still come in
            // later that day.
            if (closedWord == PreMarketWord || closedWord == AfterHoursWord)
                return closedWord + " · no results yet for this strategy · showing the " + DayAndTime(close) + " close";
            return (string.IsNullOrEmpty(closedWord) ? MarketClosedWord : closedWord) + " · as of " + DayAndTime(close);
        }

        /// <summary>The empty recorded list's own note.</summary>
        public static string NothingNote(DateTime close) =>
            "Nothing passed this strategy's filters at the " + DayAndTime(close) + " close.";

        /// <summary>
        /// The close as the screen words it: the weekday and the clock time.
        /// </summary>
        public static string DayAndTime(DateTime moment) => moment.ToString("ddd") + " " + moment.ToString("t");
    }
}
