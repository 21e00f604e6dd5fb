/*
 * Supplies the Holly clock by passing the current time, the market close and server-time
 * conversion to GuiEnvironment, all in the market time zone.
 */
using System;

namespace CyleNia.TIProGUI.HollyV2
{
    public sealed class GuiHollyClock : IHollyClock
    {
        public DateTime NowEt { get { return GuiEnvironment.GetNowInMarketTimeZone(); } }
        public DateTime CloseEt { get { return GuiEnvironment.GetMarketCloseInMarketTimeZone(); } }
        public DateTime ToEt(DateTime serverTime) { return GuiEnvironment.ToMarketTimeZone(serverTime); }
    }
}
