namespace CyleNia.TIProGUI.ChartV2
{
    /// <summary>
    /// Mutable data holder with public fields and no behavior, so callers set each field directly.
    /// </summary>
    public sealed class StockPanelItem
    {
        public int Sign;

        public StockPanelHeat Heat;

        /// <summary>
        /// These text fields start as empty strings rather than null until a caller assigns them.
        /// </summary>
        public string Code = "";

        public string Label = "";

        public string Value = "";

        public string ShortLabel = "";

        public string Note = "";
    }
}
