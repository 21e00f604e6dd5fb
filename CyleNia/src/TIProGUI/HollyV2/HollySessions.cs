using System;

namespace CyleNia.TIProGUI.HollyV2
{
    /// <summary>One market day's session bounds on the market's clock (US Eastern).</summary>
    public sealed class HollySessionTimes
    {
        /// <summary>Pre-market start, 4:00.</summary>
        public DateTime PremarketStart;
        /// <summary>Regular open, 9:30.</summary>
        public DateTime Open;
        /// <summary>Regular close: 16:00, or 13:00 on a half day.</summary>
        public DateTime Close;
        /// <summary>Post-market end, four hours after a full day's close.</summary>
        public DateTime PostmarketEnd;
    }

    /// <summary>The Holly charts' session shading and markers, from the client's market clock.</summary>
    public static class HollySessions
    {
        /// <summary>The sessions of the day a market time falls on.</summary>
        public static HollySessionTimes For(DateTime timeEt)
        {
            DateTime day = timeEt.Date;
            return new HollySessionTimes
            {
                PremarketStart = day + GuiEnvironment.PreMarketStartTime,
                Open = day + GuiEnvironment.MarketOpenTime,
                Close = day + (GuiEnvironment.IsHalfDay(day) ? GuiEnvironment.HalfDayCloseTime : GuiEnvironment.MarketCloseTime),
                PostmarketEnd = day + GuiEnvironment.PostMarketEndTime,
            };
        }
    }
}
