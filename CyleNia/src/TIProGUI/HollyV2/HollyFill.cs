using System;

namespace CyleNia.TIProGUI.HollyV2
{
    /// <summary>A fill marker on the Holly chart: a buy or a sell at a price and time.</summary>
    public sealed class HollyFill
    {
        public DateTime Time;
        public double Price;
        public bool Buy;
    }
}
