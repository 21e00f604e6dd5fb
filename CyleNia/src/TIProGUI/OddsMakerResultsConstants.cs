namespace CyleNia.TIProGUI
{
    /// <summary>
    /// The column names of an OddsMaker results file (the server's CSV) and the names of the
    /// fields a breakdown can be over.
    /// </summary>
    public static class OddsMakerResultsConstants
    {
        public const string FieldSymbol = "Symbol";
        public const string FieldEntryTimeTimeT = "Entry Time (time_t)";
        public const string FieldEntryPrice = "Entry Price";
        public const string FieldExitTimeTimeT = "Exit Time (time_t)";
        public const string FieldExitPrice = "Exit Price";
        public const string FieldExitReason = "Exit Reason";
        public const string FieldMoved = "Moved";
        public const string FieldStopLossPrice = "Stop Loss Price";
        public const string FieldProfitTargetPrice = "Profit Target Price";

        /// <summary>A breakdown over the entry price.</summary>
        public const string VFieldPrice = "V_PRICE";

        /// <summary>A breakdown over the entry's time of day, in minutes after midnight.</summary>
        public const string VFieldTimeOfDay = "V_TIME_OF_DAY";
    }
}
