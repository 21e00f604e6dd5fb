namespace CyleNia.TIProGUI
{
    /// <summary>
    /// One group of an OddsMaker breakdown (a price range, a time of day, a symbol, a filter's
    /// range): how the group's trades did, and what the group stands for so a filter can be made
    /// from it.
    /// </summary>
    public class PerformanceResult
    {
        /// <summary>The group's place in the breakdown, counted from 1.</summary>
        public int GroupNumber;

        /// <summary>The group's label, as shown.</summary>
        public string Main;

        /// <summary>The filter code the group is over, when it is over a filter.</summary>
        public string InternalCode;

        /// <summary>The field the group is over: one of the OddsMakerResultsConstants field names.</summary>
        public string ReportVariable;

        /// <summary>The group's range on that field; null when the group is a single value.</summary>
        public double? ReportMin;
        public double? ReportMax;

        /// <summary>The group's single value (a symbol), when it is not a range.</summary>
        public string ReportValue;

        /// <summary>Sum of the winners' profit.</summary>
        public double WinningProfit;

        /// <summary>Sum of the losers' losses, as a positive amount.</summary>
        public double LosingProfit;

        public int NumTrades;

        /// <summary>Winners as a percent of all the group's trades.</summary>
        public double WinRate;

        public double AvgGainDollars;
        public double AvgGainPercent;
        public double TotalDollars;
        public double TotalPercent;

        /// <summary>The group's trades as a percent of all trades.</summary>
        public double PercentOfTotal;

        /// <summary>
        /// Winning profit over losing profit. A group with winners and no losers has an infinite
        /// profit factor; one with neither has none (null).
        /// </summary>
        public double? ProfitFactor
        {
            get
            {
                if (LosingProfit > 0) return WinningProfit / LosingProfit;
                if (WinningProfit > 0) return double.PositiveInfinity;
                return null;
            }
        }
    }
}
