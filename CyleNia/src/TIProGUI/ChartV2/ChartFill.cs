namespace CyleNia.TIProGUI.ChartV2
{
    /// <summary>
    /// One execution drawn on the chart. Times are epoch seconds.
    /// </summary>
    public sealed class ChartFill
    {
        public bool IsBuy;
        public double Price;
        /// <summary>
        /// Fractional counts are possible; Describe prints them with up to two decimals.
        /// </summary>
        public double Shares;
        public double TimeT;
        public string Symbol = "";
        public string Account = "";
        public bool MoneyMachine;
    }
}
