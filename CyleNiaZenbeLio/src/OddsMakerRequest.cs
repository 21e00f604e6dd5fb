namespace CyleNia.ZenbeLio
{
    /// <summary>
    /// One OddsMaker back test: which alerts enter, what counts as success, when and how a position
    /// is closed, and which days are tested. OddsMakerManager sends it as oddsmaker_new_request.
    /// </summary>
    public struct OddsMakerRequest
    {
        /// <summary>
        /// The alert config string whose alerts open the positions.
        /// </summary>
        public string EntryCondition;
        /// <summary>
        /// True for a long test (success when the price goes up).
        /// </summary>
        public bool SuccessDirectionUp;
        /// <summary>
        /// True when SuccessMinMove, ProfitTarget and StopLoss are percentages, false for dollars.
        /// </summary>
        public bool SuccessTypePercent;
        public double SuccessMinMove;
        /// <summary>
        /// The days after entry of the open exit (TimeoutType.Open).
        /// </summary>
        public int AtOpenDays;
        /// <summary>
        /// The days after entry of the future close exit (TimeoutType.FutureClose).
        /// </summary>
        public int AtCloseDays;
        public TimeoutType TimeoutType;
        /// <summary>
        /// Minutes after entry (TimeoutType.MinutesAfterEntry).
        /// </summary>
        public int TimeoutMinutes;
        /// <summary>
        /// Minutes before the close (TimeoutType.Close), a positive number.
        /// </summary>
        public int BeforeCloseMinutes;
        /// <summary>
        /// Null sends none.
        /// </summary>
        public double? ProfitTarget;
        /// <summary>
        /// Null sends none.
        /// </summary>
        public double? StopLoss;
        public bool StopLossWiggle;
        public ExitConditionType ExitConditionType;
        /// <summary>
        /// The alert config that closes the position (ExitConditionType.Alert).
        /// </summary>
        public string ExitConditionAlert;
        /// <summary>
        /// The trailing stop's size (ExitConditionType.TrailingBars or TrailingPercent).
        /// </summary>
        public double ExitConditionTrailingStop;
        /// <summary>
        /// Minutes after the open before which no position is opened.
        /// </summary>
        public int EntryTimeStart;
        /// <summary>
        /// Minutes before the close after which no position is opened.
        /// </summary>
        public int EntryTimeEnd;
        public int DaysOfTest;
        /// <summary>
        /// The most recent days left out of the test.
        /// </summary>
        public int SkipDays;
        public SelectedLocation Location;
        /// <summary>
        /// Progress arrives as XML rather than as text.
        /// </summary>
        public bool XmlMode;
        public bool ShowDebugInfo;
        public bool RequestCsvFile;
        /// <summary>
        /// The columns of the results; read by the windows only, not sent.
        /// </summary>
        public OddsMakerColumnConfiguration ColumnConfig;
        /// <summary>
        /// The profit target is the value of this filter (its code) instead of a fixed number; read
        /// by the windows only.
        /// </summary>
        public bool UseTargetFilter;
        public string TargetFilter;
        /// <summary>
        /// The stop loss is the value of this filter (its code); read by the windows only.
        /// </summary>
        public bool UseStopFilter;
        public string StopFilter;
    }
}
