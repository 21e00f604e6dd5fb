using System;

namespace CyleNia.TIProGUI.OddsMakerV2
{
    /// <summary>One day of the results calendar: profit, trades, and whether the day stands out.</summary>
    public sealed class OmDayCell
    {
        public DateTime Day;
        public double Profit;
        public int Trades;
        public bool Outlier;
    }
}
