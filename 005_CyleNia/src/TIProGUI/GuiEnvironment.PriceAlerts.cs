using System;

namespace CyleNia.TIProGUI
{
    /// <summary>
    /// The market's open and close of a given day, as the price alert windows ask for them.
    /// </summary>
    public static partial class GuiEnvironment
    {
        /// <summary>The open of the market day given (in the market's time zone), in local time; null is today.</summary>
        public static DateTime GetMarketOpenLocalTime(DateTime? marketDay)
        {
            DateTime day = (marketDay ?? GetNowInMarketTimeZone()).Date;
            return MarketToLocal(day + MarketOpenTime);
        }

        /// <summary>The close of the market day given (in the market's time zone), in local time; null is today.
        /// A half day closes early.</summary>
        public static DateTime GetMarketCloseLocalTime(DateTime? marketDay)
        {
            DateTime day = (marketDay ?? GetNowInMarketTimeZone()).Date;
            return MarketToLocal(day + CloseTimeOn(day));
        }
    }
}
