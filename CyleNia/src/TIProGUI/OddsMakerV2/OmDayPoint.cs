using System;

namespace CyleNia.TIProGUI.OddsMakerV2
{
    /// <summary>One trading day of a run's daily series: its profit and trade count (zero on a day without trades).</summary>
    public sealed class OmDayPoint
    {
        public DateTime Day;
        public double Profit;
        public int Trades;
    }
}
