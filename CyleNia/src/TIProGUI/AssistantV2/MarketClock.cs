using System;
using CyleNia.ZenbeLio;

namespace CyleNia.TIProGUI.AssistantV2
{
    /// <summary>
    /// Where a moment sits around the trading day: the phase in market time, with the last
    /// close and the next open given in the trader's local time.
    /// </summary>
    public sealed class MarketMoment
    {
        public MarketPhase Phase;

        /// <summary>The last completed session's close, or null when none falls in reach.</summary>
        public DateTime? LastCloseLocal;

        /// <summary>The market day that last close belongs to.</summary>
        public DateTime? LastCloseMarketDay;

        /// <summary>The next open, or null when none falls in reach.</summary>
        public DateTime? NextOpenLocal;

        /// <summary>Where after-hours stops, or null outside after-hours.</summary>
        public DateTime? PostMarketEndsLocal;

        public TimeSpan? UntilOpen;
        public DateTime MarketToday;
        public DateTime LocalNow;
    }

    /// <summary>
    /// The session clock the assistant reads the trading day against without asking the
    /// server: open and close times in minutes from midnight, market time, with the holiday
    /// calendar deciding closed days and half days.
    /// </summary>
    public sealed class AssistantMarketClock
    {
        /// <summary>
        /// This is how many days LastClose and NextOpen look back or ahead before giving up and
        /// returning null. It covers weekends with adjoining holidays.
        /// </summary>
        private const int MostDays = 10;

        /// <summary>The market's own zone, falling back to New York and then the local zone.</summary>
        public static TimeZoneInfo MarketTimeZone()
        {
            // Any failure reading the configured zone falls back to the next choice.
            try { return GuiEnvironment.GetMarketTimeZone(); }
            catch (Exception) { }
            // On Windows, FindSystemTimeZoneById expects Windows ids, so this IANA id may not be
            // found, and the local zone is then used.
            try { return TimeZoneInfo.FindSystemTimeZoneById("America/New_York"); }
            catch (Exception) { return TimeZoneInfo.Local; }
        }

        public static AssistantMarketClock Application() => new AssistantMarketClock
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
            MarketZone = MarketTimeZone(),
            LocalZone = TimeZoneInfo.Local,
        };

        /// <summary>
        /// The one read every caller shares, so they all agree about whether the market is
        /// open. Null when the clock could not be read.
        /// </summary>
        public static MarketMoment Now()
        {
            // Every failure collapses to null, so callers must handle a missing moment.
            try { return Application().MomentAtLocal(DateTime.Now); }
            catch (Exception) { return null; }
        }

        /// <summary>The minute of the day, in market time, at which the session opens.</summary>
        public int OpenMinutes { get; set; } = 9 * 60 + 30;

        /// <summary>How long after the open a full trading day runs — 6½ hours.</summary>
        public int FullDayMinutes { get; set; } = 6 * 60 + 30;

        /// <summary>How long after the open a half day runs — 3½ hours.</summary>
        public int HalfDayMinutes { get; set; } = 3 * 60 + 30;

        /// <summary>How long before the open the pre-market begins.</summary>
        public int PreMarketMinutes { get; set; } = 5 * 60 + 30;

        /// <summary>How long after the close the after-hours run on.</summary>
        public int PostMarketMinutes { get; set; } = 4 * 60;

        public Func<DateTime, bool> IsClosedDay { get; set; } = day =>
            day.DayOfWeek == DayOfWeek.Saturday || day.DayOfWeek == DayOfWeek.Sunday;

        public Func<DateTime, bool> IsHalfDay { get; set; } = day => false;

        /// <summary>The market's own zone — what the open and the close are stated in.</summary>
        public TimeZoneInfo MarketZone { get; set; } = TimeZoneInfo.Local;

        /// <summary>The zone the trader's own clock is read in.</summary>
        public TimeZoneInfo LocalZone { get; set; } = TimeZoneInfo.Local;

        /// <summary>
        /// Reads the moment the trader's own clock has reached, in his own zone, converted into
        /// market time.
        /// </summary>
        public MarketMoment MomentAtLocal(DateTime localNow) =>
            MomentAt(TimeZoneInfo.ConvertTime(DateTime.SpecifyKind(localNow, DateTimeKind.Unspecified), LocalZone, MarketZone));

        public DateTime Open(DateTime day) => day.Date.AddMinutes(OpenMinutes);

        public DateTime Close(DateTime day) =>
            day.Date.AddMinutes(OpenMinutes + (IsHalfDay(day.Date) ? HalfDayMinutes : FullDayMinutes));

        public MarketPhase PhaseAt(DateTime marketNow)
        {
            var day = marketNow.Date;
            // Closed days have no pre-market or after-hours either.
            if (IsClosedDay(day)) return MarketPhase.Closed;

            var open = Open(day);
            var close = Close(day);
            if (marketNow >= open && marketNow < close) return MarketPhase.Open;
            // With the defaults, pre-market runs from 04:00 to 09:30, and after-hours runs from
            // the close to four hours after it.
            if (marketNow < open && marketNow >= open.AddMinutes(-PreMarketMinutes)) return MarketPhase.PreMarket;
            if (marketNow >= close && marketNow < close.AddMinutes(PostMarketMinutes)) return MarketPhase.AfterHours;
            return MarketPhase.Closed;
        }

        /// <summary>The close of the session last completed, or null when none falls in reach.</summary>
        public DateTime? LastClose(DateTime marketNow)
        {
            var day = marketNow.Date;
            for (int i = 0; i < MostDays; i++, day = day.AddDays(-1))
            {
                if (IsClosedDay(day)) continue;
                var close = Close(day);
                // Today counts only once its close has passed, so during the session this returns
                // the previous trading day's close.
                if (close <= marketNow) return close;
            }
            return null;
        }

        public DateTime? NextOpen(DateTime marketNow)
        {
            var day = marketNow.Date;
            for (int i = 0; i < MostDays; i++, day = day.AddDays(1))
            {
                if (IsClosedDay(day)) continue;
                var open = Open(day);
                // The open must be strictly later, so at exactly the open the next open is the
                // following trading day.
                if (open > marketNow) return open;
            }
            return null;
        }

        public MarketMoment MomentAt(DateTime marketNow)
        {
            var phase = PhaseAt(marketNow);
            var lastClose = LastClose(marketNow);
            var nextOpen = NextOpen(marketNow);
            return new MarketMoment
            {
                Phase = phase,
                LastCloseLocal = lastClose.HasValue ? ToLocal(lastClose.Value) : (DateTime?)null,
                LastCloseMarketDay = lastClose.HasValue ? lastClose.Value.Date : (DateTime?)null,
                NextOpenLocal = nextOpen.HasValue ? ToLocal(nextOpen.Value) : (DateTime?)null,
                PostMarketEndsLocal = phase == MarketPhase.AfterHours
                    ? ToLocal(Close(marketNow.Date).AddMinutes(PostMarketMinutes)) : (DateTime?)null,
                UntilOpen = nextOpen.HasValue ? nextOpen.Value - marketNow : (TimeSpan?)null,
                MarketToday = marketNow.Date,
                LocalNow = ToLocal(marketNow)
            };
        }

        /// <summary>Converts a market time back into the trader's local one.</summary>
        private DateTime ToLocal(DateTime market)
        {
            try { return TimeZoneInfo.ConvertTime(DateTime.SpecifyKind(market, DateTimeKind.Unspecified), MarketZone, LocalZone); }
            catch (Exception) { return market; }
        }
    }
}
