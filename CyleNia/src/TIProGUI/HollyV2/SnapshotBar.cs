using System;

namespace CyleNia.TIProGUI.HollyV2
{
    /// <summary>A price bar of a trade snapshot, its time on the market's clock.</summary>
    public sealed class SnapshotBar
    {
        public DateTime Time;
        public double Open;
        public double High;
        public double Low;
        public double Close;
    }
}
