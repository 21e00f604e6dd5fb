using System;
using System.Windows.Forms;

namespace CyleNia.TIProGUI
{
    /// <summary>
    /// The market clock for a given day, as the charts ask it: the open and the close of the
    /// market day a local time falls on.
    /// </summary>
    public static partial class GuiEnvironment
    {
        /// <summary>
        /// The market open, in local time, of the market day the local time falls on; with no
        /// time, today's open.
        /// </summary>
        public static DateTime GetMarketOpenLocalTime(DateTime? localTime)
        {
            return MarketToLocal(MarketDayOf(localTime) + MarketOpenTime);
        }

        /// <summary>
        /// The market close, in local time, of the market day the local time falls on (early on
        /// a half day); with no time, today's close.
        /// </summary>
        public static DateTime GetMarketCloseLocalTime(DateTime? localTime)
        {
            DateTime day = MarketDayOf(localTime);
            return MarketToLocal(day + CloseTimeOn(day));
        }

        /// <summary>Places a window with no parent: below the main window.</summary>
        public static void SetWindowOpeningPosition(Form form)
        {
            SetWindowOpeningPosition(form, null);
        }

        private static DateTime MarketDayOf(DateTime? localTime)
        {
            return localTime.HasValue ? ToMarketTimeZone(localTime.Value).Date : GetNowInMarketTimeZone().Date;
        }
    }
}
