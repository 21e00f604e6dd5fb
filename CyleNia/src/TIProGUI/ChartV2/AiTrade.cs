namespace CyleNia.TIProGUI.ChartV2
{
    /// <summary>
    /// One AI trade. Times are epoch seconds.
    /// A zero/negative exit time or price means still open.
    /// </summary>
    public sealed class AiTrade
    {
        public double EntryTimeT;
        public double ExitTimeT;
        public double EntryPrice;
        public double ExitPrice;
        public double Profit;
        public double NonExitProfit;
        public double Last;
        public double WinRate;
        public string Symbol = "";
        public string Strategy = "";
        public bool IsLong = true;

        /// <summary>
        /// The trade counts as open when either exit field is zero or negative, so an exit time
        /// without a price is still open.
        /// </summary>
        public bool IsOpen { get { return ExitTimeT <= 0 || ExitPrice <= 0; } }
        /// <summary>
        /// When true on a closed trade, TradeFlagBuilder draws the exit at the session close with
        /// NonExitProfit.
        /// </summary>
        public bool HeldToCloseIsBetter { get { return NonExitProfit > Profit; } }
    }
}
