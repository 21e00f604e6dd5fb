using System;
using System.Collections.Generic;
using CyleNia.MiscSupport;


namespace CyleNia.ZenbeLio
{
    /// <summary>
    /// This is a delegate to handle data that comes back from the historyData stream.
    /// OLD COMMENTS - This is used both in the context of real-time streaming data, and for matching alerts to history data.  The real-time events are called from another thread.  The history data is parsed already also in a different thread.
    /// </summary>
    /// <param name="alerts">the row data (one row) as you'd get in the alertData event</param>
    /// <param name="sender">the window that sends this data</param>
    public delegate void HistoryData(List<RowData> alerts, History sender);
    /// <summary>
    /// A simple event to tell the listener that the state of this window has changed.  Probably they should call DisplayState to see what the new state is.  This is used both in the context of real-time streaming data, and for matching alerts to history data.  The real-time events are called from ANOTHER thread.  The history state is parsed already also in a different thread.
    /// </summary>
    /// <param name="sender">the object that just changed state</param>
    public delegate void HistoryStatus(History sender);
    /// <summary>
    /// three simple states for getting history, if you know where you are and where you are going, then you know what to ask for. Each configuration (window) in the client has a history field that has this value
    /// </summary>
    public enum HistoryDisposition
    {
        /// <summary>
        /// if it stays this way you should send the request ASAP
        /// </summary>
        NotSent,
        /// <summary>
        /// if it stays this way, then wait for something to change or a timeout of a few seconds and then send a "no I really mean it you need to hurry" message
        /// </summary>
        Working,
        /// <summary>
        /// there is more stuff
        /// </summary>
        MoreAvailable,
        /// <summary>
        /// all done don't ask for anything else unless you change the filters, this is the final state
        /// </summary>
        Done
    }
    /// <summary>
    /// if you try to get more than this at a time, you will be disconnected
    /// </summary>
    public struct HistoryRequest
    {
        /// <summary>
        /// Used as the request size when no MaxCount is given.
        /// </summary>
        public const int DEFAULT_COUNT = 1000;
        public string Config;          // name of prebuilt config
        public DateTime? StartTime;     // first alert to retrieve in UTC (however, the server gets confused if you don't also send the time zone)
        public DateTime? EndTime;       // last alert to retrieve in UTC (however, the server gets confused if you don't also send the time zone)
        /// <summary>
        /// Null means no explicit limit is sent.
        /// </summary>
        public int? MaxCount; // limit on the number of alerts to retrieve (also around DEFAULT_COUNT)
    }


    /// <summary>
    /// None is the default, meaning no exit condition.
    /// </summary>
    public enum ExitConditionType
    {
        None,
        Alert,
        TrailingBars,
        TrailingPercent,
        // Other names the windows use for the same conditions.
        NONE = None,
        ExitAlert = Alert,
        AnotherAlert = Alert,
        ALARM = Alert,
        TrailingStopBars = TrailingBars,
        TRAILING_STOP_BAR = TrailingBars,
        TrailingStopPercent = TrailingPercent,
        TrailingStopPercentTile = TrailingPercent,
        TRAILING_STOP_PERCENT = TrailingPercent
    }

    /// <summary>
    /// When a backtest position is closed by time.
    /// </summary>
    public enum TimeoutType
    {
        Close,
        Open,
        MinutesAfterEntry,
        FutureClose,
        // Other names the windows use for the same exits: Close is the close less
        // BeforeCloseMinutes, Open the open AtOpenDays later, FutureClose the close AtCloseDays later.
        AT_CLOSE_MINUS_MINUTES = Close,
        AtCloseMinusMinutes = Close,
        MarketClose = Close,
        TimeOfDay = Close,
        DAYS_AFTER_OPEN = Open,
        AtOpenPlusDay = Open,
        NumDays = Open,
        OpenTimeFuture = Open,
        MIN_AFTER_ENTRY = MinutesAfterEntry,
        MinutesAfter = MinutesAfterEntry,
        MinutesFromEntry = MinutesAfterEntry,
        DAYS_AFTER_CLOSE = FutureClose,
        AtClosePlusDay = FutureClose,
        CloseFuture = FutureClose,
        CloseTimeFuture = FutureClose
    }

    /// <summary>
    /// Which columns an OddsMaker run shows: the strategy's own, or the wider set (the user's
    /// favorites, or all columns).
    /// </summary>
    public enum OddsMakerColumnConfiguration
    {
        Strategy,
        Favorites,
        // Other names the windows use for the same two choices.
        Columns_From_Strategy = Strategy,
        From_Strategy = Strategy,
        StrategyColumns = Strategy,
        StrategyOnly = Strategy,
        Standard = Strategy,
        Off = Strategy,
        AllColumns = Favorites,
        All_Available_Columns = Favorites,
        AllPossibleColumns = Favorites,
        All = Favorites,
        WithStatistics = Favorites,
        Good = Favorites
    }

    /// <summary>
    /// There are different parts of the system (either on the server, or on the client or in between).  This changes how the data should be sent and reported.
    /// </summary>
    public enum SelectedLocation
    {
        /// <summary>
        /// Market the data refers to; US is the default.
        /// </summary>
        US,
        Canada,
        // Other names the windows use: the first entry of their location list is US, the
        // second Canada.
        NORMAL = US,
        Display = US,
        NoPremarket = US,
        StartOfFirstBar = Canada
    }
}
