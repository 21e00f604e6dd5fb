namespace CyleNia.TIProGUI.OddsMakerV2 {
    /// <summary>
    /// One run, stepped one loosening at a time, keeping the step that has
    /// produced the most trades so far.
    /// </summary>
    public sealed class OmSlSearch {

        public readonly OmSlProfile Profile;
        public readonly bool        Long;
        public readonly string      AlertCode;
        public readonly bool        ThenOptimize;   // carry on to the optimizer when there are enough trades
        private readonly int        _sessionMinutes;

        public OmSlSearch(OmSlProfile profile, bool isLong, string alertCode, bool thenOptimize, int sessionMinutes = OmSetup.RegularSessionMinutes) {
            Profile = profile; Long = isLong; AlertCode = alertCode; ThenOptimize = thenOptimize; _sessionMinutes = sessionMinutes;
            Running = true;
        }

        public int  Step       { get; private set; }
        public bool Running    { get; private set; }
        /// <summary>
        /// Starting at -1 means the first result is always recorded, even one with 0 trades.
        /// </summary>
        public int  BestTrades { get; private set; } = -1;

        /// <summary>
        /// Rebuilt from Step on every read, so it always follows the current step.
        /// </summary>
        public OmSlStrategy Current { get { return OmStocksLikeThis.StrategyAt(Profile, Step, Long, AlertCode, _sessionMinutes); } }
        public OmSlStrategy Best    { get; private set; }
        public int          BestDays { get; private set; }
        public object       BestTag  { get; private set; }

        public string Title() {
            return "Looking for stocks like " + Profile.Symbol + "… (" + (Step + 1) + " of " + OmStocksLikeThis.Steps.Count + ")";
        }

        /// <summary>
        /// Record one screen's result. Returns true when the run should go on
        /// to the next screen: stop once a screen finds enough trades to tune
        /// filters or once there is nowhere further to widen to.
        /// </summary>
        public bool Take(int trades, int days, object tag) {
            if (!Running) return false;
            // Only a strictly larger count replaces the best, so on a tie the earlier, tighter
            // step is kept. Best is captured here, before Step moves on.
            if (trades > BestTrades) { Best = Current; BestTrades = trades; BestDays = days; BestTag = tag; }
            // The run stops on enough trades to tune filters or on the last step, and Step never
            // passes the last index.
            if (trades >= OmStocksLikeThis.TradesForFilters || Step >= OmStocksLikeThis.Steps.Count - 1) { Running = false; return false; }
            Step++;
            return true;
        }

        public void Stop() { Running = false; }

        /// <summary>
        /// Before any result has been taken, the supply counts as 0 trades, which is None.
        /// </summary>
        public OmSlSupply Supply { get { return OmStocksLikeThis.SupplyOf(BestTrades < 0 ? 0 : BestTrades); } }

        /// <summary>Whether the run should carry on into the optimizer instead of stopping at the card: only when asked to, and only on enough trades.</summary>
        public bool MayOptimize { get { return ThenOptimize && (Supply == OmSlSupply.FewForFilters || Supply == OmSlSupply.Enough); } }

        /// <summary>Whether the optimizer should add any filters at all.</summary>
        public bool MayTuneFilters { get { return Supply == OmSlSupply.Enough; } }

        /// <summary>
        /// With no result yet, this reports 0 trades over BestDays, which is still 0.
        /// </summary>
        public string VerdictWords() { return OmStocksLikeThis.VerdictWords(Profile.Symbol, BestTrades < 0 ? 0 : BestTrades, BestDays); }
    }
}
