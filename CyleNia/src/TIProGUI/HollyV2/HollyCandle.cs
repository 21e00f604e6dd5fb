using System;

namespace CyleNia.TIProGUI.HollyV2
{
    /// <summary>A candle of the Holly chart, its time on the market's clock.</summary>
    public sealed class HollyCandle
    {
        public DateTime Time;
        public double Open;
        public double High;
        public double Low;
        public double Close;
        public double Volume;
    }
}
