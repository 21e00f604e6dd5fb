using System;
using System.Windows.Forms;

namespace CyleNia.TIProGUI
{
    /// <summary>
    /// The market's open and close on a given day, for the races, the AI strategies and the
    /// single-stock windows, which place past sessions as well as today's.
    /// </summary>
    public static partial class GuiEnvironment
    {
        /// <summary>
        /// The open of the market day the time falls on, in local time; null means today (market
        /// time). Only the date of the time given counts.
        /// </summary>
        public static DateTime GetMarketOpenLocalTime(DateTime? day)
        {
            DateTime marketDay = (null == day ? GetNowInMarketTimeZone() : AsMarketTime(day.Value)).Date;
            return MarketToLocal(marketDay + MarketOpenTime);
        }

        /// <summary>
        /// The close of the market day the time falls on, in local time (13:00 market time on a
        /// half day); null means today (market time).
        /// </summary>
        public static DateTime GetMarketCloseLocalTime(DateTime? day)
        {
            DateTime marketDay = (null == day ? GetNowInMarketTimeZone() : AsMarketTime(day.Value)).Date;
            return MarketToLocal(marketDay + CloseTimeOn(marketDay));
        }

        /// <summary>
        /// Places a window opened from the main window's menu or a layout: just below the main
        /// window, as there is no window it came from.
        /// </summary>
        public static void SetWindowOpeningPosition(Form form)
        {
            SetWindowOpeningPosition(form, null);
        }
    }
}
