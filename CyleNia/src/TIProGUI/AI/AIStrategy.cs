/*
 * Tracks one trading strategy. Its exit and entry rules come from a layout fetched through a cloud
 * link, and alerts from a history replay or a live stream become StrategyTrade records for the
 * current market day. Setting CloudLink sends a cloud_import request. The reply fills
 * _oddsMakerRequest and, when the app config enables the trade client, starts LoadHistory.
 * LoadHistory queues the history batches and then replays them through AddAlert, which applies the
 * day, time-window and duplicate-symbol rules before GetStrategyTrade builds or updates the trade.
 * The read-only properties aggregate _strategyTrades for grid display, and ToRowData copies them,
 * with the object itself, into a RowData.
 */
using LumenWorks.Framework.IO.Csv;
using static CyleNia.TIProGUI.OddsMakerConfiguration;
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.ComponentModel;
using System.Linq;
using System.Text;
using System.Web;
using System.Xml;
using CyleNia.MiscSupport;
using CyleNia.ServerConnection;
using CyleNia.ZenbeLio;
using CyleNia.ZenbeLio.Configuration;
using CyleNia.ZenbeLio.Interfaces;
using CyleNia.XML;

namespace CyleNia.TIProGUI.AI
{
    /// <summary>
    /// Raised with the alert row for each streamed alert, and with null once a history replay has
    /// been applied. Handlers must therefore accept a null row as a plain refresh signal.
    /// </summary>
    public delegate void NewAlertHandler(RowData? rowData, AIStrategy source);
    public delegate void NewStrategyTradeHandler(StrategyTrade strategyTrade, AIStrategy source);
    public delegate void CloudLinkLoadedHandler(AIStrategy source);
    public delegate void HistoryCompleteHandler(AIStrategy source);
    /// <summary>
    /// Public properties double as grid columns through ColumnInfo. ToRowData copies the same
    /// values under keys that match the property names.
    /// </summary>
    public class AIStrategy:IRowDataCapable
    {
        public event NewAlertHandler? onNewAlertReceived;
        public event NewStrategyTradeHandler? onNewStrategyTradeReceived;  
        public event CloudLinkLoadedHandler? onCloudLinkLoaded;
        public event HistoryCompleteHandler? HistoryCompleted;

        [ColumnInfo(SizeHint = "Opening Range Breakdown Hold 3_30pmXXXX")]
        public string Strategy
        {
            get { return _name; }
            set { _name = value; }   
        }

        [ColumnInfo(DisplayName = "Trading", Format = "onoff", SizeHint = "TradingXXX")]
        public bool TradingEnabled
        {
            get { return _tradingEnabled; }
            set { _tradingEnabled = value;}
        }

        [ColumnInfo(DisplayName = "Win %", Format = "1", SizeHint = "Win %XX", MidForColor = 50, MinForColor = 40, MaxForColor = 65)]
        public double? WinRate
        {
            get { return _winrate; }
            set { _winrate = value;}
        }
        [ColumnInfo(DisplayName = "Profit Factor", Format = "2", SizeHint = "ProfitXX", MinForColor = 0.8, MidForColor = 1, MaxForColor = 2.5)]
        public double ProfitFactor
        {
            get { return _profitFactor; }
            set { _profitFactor = value;}  
        }

        [ColumnInfo(DisplayName = "Last Symbol", SizeHint = "MSFTXX", RealTimeUpdates = true)]
        public string LastSymbol
        {
            get { return _lastSymbol; }
            set { _lastSymbol = value;}    
        }
 
        
        [ColumnInfo(DisplayName = "Last Signal Price", SizeHint = "SymbolXX", Format = "2", RealTimeUpdates = true)]
        public double? LastSignalPrice
        {
            get { return _lastSignalPrice; }
            set { _lastSignalPrice = value;}    
        }

        [ColumnInfo(Format = "relativetime", DisplayName = "Last Signal Time", SizeHint = "Last SignalXX", RealTimeUpdates = true)]
        public DateTime? LastSignalTime
        {
            get { return _lastSignalTime; }
            set { _lastSignalTime = value;}
        }

        [ColumnInfo(DisplayName = "Last Stop Price", SizeHint = "SymbolXX", Format = "2", RealTimeUpdates = true)]
        public double? LastStopPrice
        {
            get { return _lastStopPrice; }
            set { _lastStopPrice = value;}    
        }

        [ColumnInfo(DisplayName = "Last Smart Stop", SizeHint = "SymbolXX", Format = "2", RealTimeUpdates = true)]
        public double? LastSmartStop
        {
            get { return _lastSmartStop; }
            set { _lastSmartStop = value; }
        }

        [ColumnInfo(DisplayName = "Last Target Price", SizeHint = "SymbolXX", Format = "2", RealTimeUpdates = true)]
        public double? LastTargetPrice
        {
            get { return _lastTargetPrice; }
            set { _lastTargetPrice = value;}    
        }

        /// <summary>
        /// Adds up FullRiskProfit over every trade held for the day, open and closed alike. Sum on
        /// nullable values skips trades whose profit is still null.
        /// </summary>
        [ColumnInfo(DisplayName = "Profit", SizeHint = "XXXX.XX", Format = "dollars", RealTimeUpdates = true)]
        public double FullRiskProfit
        {
           get
            {
                return _strategyTrades.Sum(x => x.FullRiskProfit) ?? 0;
            }
        }
        
        [ColumnInfo(DisplayName = "Profit Basis Points", SizeHint = "XXXX.XX", Format = "0", RealTimeUpdates = true, DefaultVisible = false)]
        public double ProfitBasisPoints
        {
            get
            {
                return _strategyTrades.Sum(x => x.ProfitBasisPoints) ?? 0;
            }
        }

   
        /// <summary>
        /// Open trades are the ones with no ExitTime yet. Only their full-risk profit is added, so
        /// 0 means either no open trades or no known profit on them.
        /// </summary>
        [ColumnInfo(DisplayName = "Open Profit", SizeHint = "XXXX.XX", Format = "dollars", RealTimeUpdates = true, DefaultVisible = false)]
        public double OpenProfit
        {
            get
            {
                var list = _strategyTrades.Where(x => x.ExitTime == null).ToList();
                if (list.Count > 0)
                {
                    return list.Sum(x => x.FullRiskProfit) ?? 0;
                }
                return 0;
            }
        }

        [ColumnInfo(DisplayName = "Open Profit Basis Points", SizeHint = "XXXX.XX", Format = "0", RealTimeUpdates = true, DefaultVisible = false)]
        public double OpenProfitBasisPoints
        {
            get
            {
                var list = _strategyTrades.Where(x => x.ExitTime == null).ToList();
                if (list.Count > 0)
                {
                    return list.Sum(x => x.ProfitBasisPoints) ?? 0;
                }
                return 0;
            }
        }

        /// <summary>
        /// Counterpart of OpenProfitBasisPoints that keeps only trades with an ExitTime. The two
        /// together cover every trade that ProfitBasisPoints sums.
        /// </summary>
        [ColumnInfo(DisplayName = "Closed Profit Basis Points", SizeHint = "XXXX.XX", Format = "0", RealTimeUpdates = true, DefaultVisible = false)]
        public double ClosedProfitBasisPoints
        {
            get
            {
                var list = _strategyTrades.Where(x => x.ExitTime != null).ToList();
                if (list.Count > 0)
                {
                    return list.Sum(x => x.ProfitBasisPoints) ?? 0;
                }
                return 0;
            }
        }

        /// <summary>
        /// Counts _strategyTrades, which ResetAlerts empties when AddAlert sees an alert on a new
        /// market date. That clearing is what limits the count to "today".
        /// </summary>
        [ColumnInfo(DisplayName = "Trades Today", SizeHint = "XXXX", Format = "0", RealTimeUpdates = true)]
        public int TradesToday
        {
            get
            {
                return _strategyTrades.Count;
            }
        }

        [ColumnInfo(DisplayName = "Open Trades Today", SizeHint = "XXXX", Format = "0", RealTimeUpdates = true, DefaultVisible = false)]
        public int OpenTradesToday
        {
            get
            {
                return _strategyTrades.Where(x => x.IsOpen).Count();
            }
        }

        [ColumnInfo(DisplayName = "Closed Trades Today", SizeHint = "XXXX", Format = "0", RealTimeUpdates = true, DefaultVisible = false)]
        public int ClosedTradesToday
        {
            get
            {
                return _strategyTrades.Where(x => x.IsOpen == false).Count();
            }
        }

        /// <summary>
        /// Divides the sum of known profits by the count of all trades, including those whose
        /// profit is still null. For example, profits 30, -10 and null give 20 / 3, about 6.67. An
        /// empty list gives null rather than dividing by zero.
        /// </summary>
        [ColumnInfo(DisplayName = "Average Profit Per Trade Today", SizeHint = "XXXX.XX", Format = "dollars", RealTimeUpdates = true)]
        public double? AvgProfitToday
        {
            get
            {
                if (_strategyTrades.Count > 0)
                {
                    return _strategyTrades.Where(x => x.FullRiskProfit.HasValue).Sum(x => x.FullRiskProfit!.Value) / _strategyTrades.Count;
                }
                return null;
            }
        }

        /// <summary>
        /// Percentage of all trades with a positive known profit. For example, 2 winners out of 5
        /// trades gives 2 / 5 * 100 = 40. Trades with null or zero profit count against the rate,
        /// and an empty list gives null.
        /// </summary>
        [ColumnInfo(DisplayName = "Win % Today", SizeHint = "XXXX", Format = "1", RealTimeUpdates = true, MidForColor = 50, MinForColor = 15, MaxForColor = 85)]
        public double? WinRateToday
        {
            get
            {
                if (_strategyTrades.Count > 0)
                {
                    return (double)_strategyTrades.Where(x => x.FullRiskProfit.HasValue && x.FullRiskProfit!.Value > 0).Count() / (double)_strategyTrades.Count * 100;
                }
                return null;
            }
        }

        [ColumnInfo(DisplayName = "Total Trades", Format = "0", SizeHint = "XXXXXXX")]
        public double TotalTrades
        {
            get { return _totalTrades; }
            set { _totalTrades = value; }
        }

        [ColumnInfo(DisplayName = "Max Trades Per Day (observed)", SizeHint = "XXXXXXX", Format = "0")]
        public double MaxTradesPerDay
        {
            get { return _maxTradesPerDay; }
            set { _maxTradesPerDay = value; }
        }

        [ColumnInfo(DisplayName = "Recent Performance", Format = "thermograph", SizeHint = "XXXXXXXXXXXXXXXXXXXXXXX", DefaultVisible = true)]
        public Thermograph RecentPerformance { get; set; }

        /// <summary>
        /// Describes the configured time exit, checking the memento flags in a fixed order: minutes
        /// after entry, time of day, future open, then future close. For example,
        /// ExitTimeMinutesBefore 15 with a 16:00 local close shows 15:45 in AlertTimeShortFormat.
        /// With no memento loaded, or no flag set, the column is blank.
        /// </summary>
        [ColumnInfo(DisplayName = "Time Stop", SizeHint = "XXXXXXXXXX")]
        public string TimeStop
        {
            get
            {
                if (_oddsMakerRequest == null)
                {
                    return "";
                }
                if (_oddsMakerRequest.UseExitTimeMinutesAfter)
                {
                    int minutesAfter = _oddsMakerRequest.ExitTimeMinutesAfter;
                    return minutesAfter.ToString() + "min";
                }
                else if (_oddsMakerRequest.UseExitAtTimeOfDay)
                {
                    int minutesBefore = _oddsMakerRequest.ExitTimeMinutesBefore;
                    var time = GuiEnvironment.GetMarketCloseLocalTime(null);
                    var stop = time.AddMinutes(-1 * minutesBefore);
                    return stop.ToString(GuiEnvironment.AlertTimeShortFormat);
                }
                else if (_oddsMakerRequest.UseExitTimeFutureOpen)
                {
                    var time = GuiEnvironment.GetMarketOpenLocalTime(null);
                    return "+" + _oddsMakerRequest.ExitTimeOpenDays.ToString() + " days at " + time.ToString(GuiEnvironment.AlertTimeShortFormat);
                }
                else if (_oddsMakerRequest.UseExitTimeFutureClose)
                {
                    var time = GuiEnvironment.GetMarketCloseLocalTime(null);
                    return "+" + _oddsMakerRequest.ExitTimeCloseDays.ToString() + " days at " + time.ToString(GuiEnvironment.AlertTimeShortFormat);
                }
                return "";
            }
        }

        /// <summary>
        /// Shows either the long description of the stop filter, found through the configuration
        /// window manager, or the raw filter code when no filter matches. Otherwise it shows the
        /// fixed amount, so StopLoss 1.5 reads "1.50%" when UsePercent is set and "$1.50" when it
        /// is not.
        /// </summary>
        [ColumnInfo(DisplayName = "Stop Loss", SizeHint = "XXXXXXXXXX")]
        public string StopLoss
        {
            get 
            {
                if (_oddsMakerRequest == null)
                {
                    return "";
                }
                else
                {
                    if (_oddsMakerRequest.UseStopLoss == false)
                    {
                        return "";
                    }
                    else
                    {
                        if (_oddsMakerRequest.UseStopFilter)
                        {
                            var filter = AiUtils.ConfigurationWindowManager(this._connectionMaster, this._config).FindFilter(_oddsMakerRequest.StopFilter);
                            if (filter != null)
                            {
                                return filter.LongDescription;
                            }
                            else
                            {
                                return _oddsMakerRequest.StopFilter;
                            }
                        }
                        else
                        {
                            if (_oddsMakerRequest.StopLoss.HasValue)
                            {
                                if (_oddsMakerRequest.UsePercent)
                                {
                                    return _oddsMakerRequest.StopLoss!.Value.ToString("N2") + "%";
                                }
                                else
                                {
                                    return "$" + _oddsMakerRequest.StopLoss!.Value.ToString("N2");
                                }
                            }
                            else
                            {
                                return "";
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Same rules as StopLoss, applied to UseProfitTarget, TargetFilter and ProfitTarget.
        /// </summary>
        [ColumnInfo(DisplayName = "Profit Target", SizeHint = "XXXXXXXXXX")]
        public string ProfitTarget
        {
            get
            {
                if (_oddsMakerRequest == null)
                {
                    return "";
                }
                else
                {
                    if (_oddsMakerRequest.UseProfitTarget == false)
                    {
                        return "";
                    }
                    else
                    {
                        if (_oddsMakerRequest.UseTargetFilter)
                        {
                            var filter = AiUtils.ConfigurationWindowManager(this._connectionMaster, this._config).FindFilter(_oddsMakerRequest.TargetFilter);
                            if (filter != null)
                            {
                                return filter.LongDescription;
                            }
                            else
                            {
                                return _oddsMakerRequest.TargetFilter;
                            }
                        }
                        else
                        {
                            if (_oddsMakerRequest.ProfitTarget.HasValue)
                            {
                                if (_oddsMakerRequest.UsePercent)
                                {
                                    return _oddsMakerRequest.ProfitTarget!.Value.ToString("N2") + "%";
                                }
                                else
                                {
                                    return "$" + _oddsMakerRequest.ProfitTarget!.Value.ToString("N2");
                                }
                            }
                            else
                            {
                                return "";
                            }
                        }
                    }
                    
                }
            }
        }

        /// <summary>
        /// Every assignment goes through ScrubConfig, so the stored config always ends up with a
        /// show column carrying SMART_STOP_CODE.
        /// </summary>
        [Browsable(false)]
        public string Config
        {
            get { return _config; }
            set { _config = ScrubConfig(value); }
        }

        [Browsable(false)]
        public string SegmentCode
        {
            get { return _segmentCode; }
            set { _segmentCode = value;}       
        }

        public string Segment
        {
            get { return _segment; }
            set { _segment = value;}     
        }

        [Browsable(false)]
        public bool HistoryComplete
        {
            get { return _historyComplete; }
            set { _historyComplete = value;}   
        }

        [Browsable(false)]
        public bool CloudLinkLoaded
        {
            get { return _cloudLinkLoaded; }
            set { _cloudLinkLoaded = value; }

        }

        [Browsable(false)]
        public DateTime? LastUpdated
        {
            get { return _lastUpdated; }
            set { _lastUpdated = value;}
        }

        /// <summary>
        /// Setting this sends a cloud_import request straight away, even when the value is
        /// unchanged. The reply later loads _oddsMakerRequest and raises onCloudLinkLoaded.
        /// </summary>
        [Browsable(false)]
        public string CloudLink
        {
            get { return _cloudLink; }
            set { _cloudLink = value; LoadCloudLink(); }

        }

        /// <summary>
        /// Read when a trade is built and when stop and target prices are computed. Changing it
        /// later does not alter trades already created.
        /// </summary>
        [ColumnInfo(DisplayName = "L/S", Format = "longshort", SizeHint = "XXXXXXX")]
        public bool IsLong
        {
            get { return _isLong; }
            set { _isLong = value; }    
        }

        [ColumnInfo(DisplayName = "Timeframe", SizeHint = "XXXXXXXXXX")]
        public string TimeFrame
        {
            get { return _timeframe; }
            set { _timeframe = value;}   
        }

        [ColumnInfo(DisplayName = "Optimized Date", Format = "t")]
        public DateTime? OptimizedDate 
        {
            get { return _optimizedDate; }
            set { _optimizedDate = value; }    
        }

        [ColumnInfo(DisplayName = "Creation Date", Format = "t")]
        public DateTime? CreationDate
        {
            get { return _creationDate; }
            set { _creationDate = value; }
        }

        [ColumnInfo(DisplayName = "Data Last Updated", Format = "relativetime", DefaultVisible = false, RealTimeUpdates = true)]
        public DateTime? DataLastUpdated
        {
            get { return _dataLastUpdated; }
            set { _dataLastUpdated = value; }
        }

        [Browsable(false)]
        public StreamingAlerts StreamingAlerts 
        {  
            get { return _streamingAlerts; } 
        }

        /// <summary>
        /// Returns the internal list itself, so a caller that adds to it or clears it changes this
        /// strategy's state and every aggregate above.
        /// </summary>
        [Browsable(false)]
        public List<StrategyTrade> StrategyTrades
        {
            get { return _strategyTrades; }
        }

        [ColumnInfo(DisplayName = "Today Performance", Format = "thermograph", SizeHint = "XXXXXXXXXXXXXXXXXXXXXXX", DefaultVisible = true)]
        public Thermograph TodayPerformanceFullRisk { get; set; }

        /// <summary>
        /// Filled by ComputeTodayPerformance with one value per minute alongside
        /// TodayPerformanceFullRisk.
        /// </summary>
        [ColumnInfo(DisplayName = "Today Performance (BP)", Format = "thermograph", SizeHint = "XXXXXXXXXXXXXXXXXXXXXXX", DefaultVisible = true)]
        [Browsable(false)]
        public Thermograph TodayBasisPoints { get; set; }


        private string _name = "";
        private bool _tradingEnabled;
        private double? _winrate = null;
        private double _profitFactor = 1;
        private string _lastSymbol = "";
        private double? _lastSignalPrice = null;
        private DateTime? _lastSignalTime = null;
        private double? _lastStopPrice = null;
        private double? _lastSmartStop = null;
        private double? _lastTargetPrice = null;

        private double _totalTrades;
        private double _maxTradesPerDay;

        private bool _historyComplete = false;
        private bool _cloudLinkLoaded = false;
        private DateTime? _lastUpdated;
        private DateTime? _optimizedDate;
        private DateTime? _creationDate;
        private DateTime? _dataLastUpdated;

        private string _config = ""; //display config
        private string _segmentCode = "";
        private string _segment = "";
        private string _cloudLink = "";

        
        private bool _isLong = true;
        private string _timeframe = "";

        /// <summary>
        /// Live alert subscription. SetConfig replaces it and Dispose stops it.
        /// </summary>
        private StreamingAlerts? _streamingAlerts;
        private IConnectionMaster? _connectionMaster = null;
        /// <summary>
        /// Time of the most recent alert that had a time. AddAlert compares its market-time date
        /// with each new alert to detect a new trading day.
        /// </summary>
        private DateTime? _lastAlertReceived = null;
        /// <summary>
        /// Trades for the current market day. This is the shared state behind every aggregate
        /// property, ToRowData and ComputeTodayPerformance.
        /// </summary>
        private List<StrategyTrade> _strategyTrades = new List<StrategyTrade>();
        /// <summary>
        /// Every alert that passed the day and time-window checks in AddAlert, including repeats
        /// for a symbol that already has a trade.
        /// </summary>
        private List<RowData> _allAlerts = new List<RowData>();

        private bool _historyRunning = false;
        /// <summary>
        /// Holds history rows until the history reports Done. They are then replayed in order
        /// through AddAlert.
        /// </summary>
        private List<RowData> _historyQueue = new List<RowData>();
        private History? _history = null;

        /// <summary>
        /// Exit and entry rules loaded from the cloud link layout. It stays null until
        /// LoadImportCommandResponse runs. GetStartTime, GetEndTime and GetTimeStop read it without
        /// a null check, so AddAlert and GetStrategyTrade need the cloud link to have loaded first.
        /// </summary>
        private OddsMakerConfigMemento? _oddsMakerRequest = null;

        /// <summary>
        /// Column code that ScrubConfig ensures the config shows. GetStrategyTrade reads it back as
        /// the c_SmartStopD field when SMART_STOP is absent.
        /// </summary>
        private readonly string SMART_STOP_CODE = "SmartStopD";


        /// <summary>
        /// Picks the connection master registered under the empty key. History, streaming and
        /// server messages all go through it.
        /// </summary>
        public AIStrategy()
        {
            _connectionMaster = GuiEnvironment.FindConnectionMaster("");
        }

        /// <summary>
        /// Entry point for both streamed and replayed alerts. In order it drops alerts with no
        /// time, resets the day on a date change, records the time, applies the entry window,
        /// stores the alert, skips symbols that already have a trade, and finally builds or updates
        /// a trade.
        /// </summary>
        public void AddAlert(RowData rowData)
        {
            //clear trade history when new day
            var symbol = CommonAlertFields.GetSymbol(rowData, "");
            // An alert without a time is dropped before _lastAlertReceived is touched, so it can
            // neither start a new day nor count as an alert.
            var time = CommonAlertFields.GetTime(rowData);

            if (time == null)
            {
                return;
            }

            // Dates are compared as yyyy-MM-dd strings in the market time zone. A late-evening
            // local alert therefore only resets the day if it falls on a different market date.
            if (_lastAlertReceived != null)
            {
                if (GuiEnvironment.ToMarketTimeZone(_lastAlertReceived.Value).ToString("yyyy-MM-dd") !=  GuiEnvironment.ToMarketTimeZone(time.Value).ToString("yyyy-MM-dd"))
                {
                    //clear trade history for new day
                    ResetAlerts();
                }
            }

            // Set after the reset check and before the window checks, so an alert outside the
            // window still marks the day as seen.
            _lastAlertReceived = time;

            // Alerts before the entry window opens or after it closes are dropped entirely and
            // never reach _allAlerts.
            if (TooEarly(time.Value))
            {
                return;
            }

            if (TooLate(time.Value))
            {
                return;
            }

            _allAlerts.Add(rowData);

            //ignore duplicate symbols
            if (_strategyTrades.Where(x => x.Symbol == symbol).Count() > 0)
            {
                // Only the first in-window alert for a symbol on a market day reaches
                // GetStrategyTrade. Later alerts for that symbol stay only in _allAlerts.
                return;
            }
            
            


            // GetStrategyTrade already sets the last-signal data and raises the new-trade event
            // when the ID is new, so here the event is only raised for a known ID.
            var knownId = _strategyTrades.Any(x => x.ID == rowData.GetAsString("ID2", ""));
            var strat = GetStrategyTrade(rowData);
            // This runs for every trade built here, so the last-signal columns follow this alert
            // even when its ID was already known.
            SetLastSignalData(strat);
            
            if (knownId && onNewStrategyTradeReceived != null)
            {
                onNewStrategyTradeReceived.Invoke(strat, this);
            }
        }

        /// <summary>
        /// True when the entry comes before market open plus the start offset. For example,
        /// EntryHoursStart 0 and EntryMinutesStart 5 give 5 minutes, so an alert at open + 3
        /// minutes is rejected.
        /// </summary>
        bool TooEarly(DateTime entryTime)
        {
            var startTime = GetStartTime();

            return ((GuiEnvironment.GetMarketOpenInMarketTimeZone().AddMinutes(startTime)) > GuiEnvironment.ToMarketTimeZone(entryTime));
        }

        /// <summary>
        /// True when the entry comes after market close minus the end offset. For example, an end
        /// of 0 h 30 m rejects anything later than 30 minutes before close.
        /// </summary>
        bool TooLate(DateTime entryTime)
        {
            var endTime = GetEndTime();

            return ((GuiEnvironment.GetMarketCloseInMarketTimeZone().AddMinutes(-1 * endTime) < GuiEnvironment.ToMarketTimeZone(entryTime)));
        }

        /// <summary>
        /// Converts the memento's hour and minute fields into total minutes. For example, 1 h 15 m
        /// gives 75.
        /// </summary>
        int GetStartTime()
        {
            int oddsHStart = this._oddsMakerRequest.EntryHoursStart;
            int oddsMStart = this._oddsMakerRequest.EntryMinutesStart;
            return oddsHStart * 60 + oddsMStart;
        }

        int GetEndTime()
        {
            int oddsHEnd = this._oddsMakerRequest.EntryHoursEnd;
            int oddsMEnd = this._oddsMakerRequest.EntryMinutesEnd;
            return oddsHEnd * 60 + oddsMEnd;
        }

        /// <summary>
        /// Builds a trade from an alert row, or updates the existing trade with the same ID2.
        /// Fields that are 0 or missing are treated as absent, so an existing trade keeps its
        /// earlier values for them. The result is always appended to _strategyTrades. Only a new ID
        /// updates the last-signal data and raises onNewStrategyTradeReceived here.
        /// </summary>
        public StrategyTrade GetStrategyTrade(RowData rowData)
        {
            var symbol = CommonAlertFields.GetSymbol(rowData, "");
            // ENTRY_TIME is a time_t, used only when the common time field is missing.
            var entryTimeT = rowData.GetAsInt("ENTRY_TIME");
            var entryTime = CommonAlertFields.GetTime(rowData);
            if (entryTimeT != null && entryTime == null)
            {
                entryTime = ServerFormats.FromTimeT(entryTimeT.Value);
            }
            // A price of 0 counts as missing and falls back to ENTRY_PRICE, which may also be 0.
            var entryPrice = CommonAlertFields.GetPrice(rowData, 0);

            if (entryPrice == 0)
            {
                entryPrice = rowData.GetAsDouble("ENTRY_PRICE", 0);
            }

            
                
                var strategyTrade = new StrategyTrade();

            var id = rowData.GetAsString("ID2", "");

            // Records whether ID2 was unseen, which decides the last-signal update and the event
            // at the end.
            bool newall = false;

            if (_strategyTrades.Where(x => x.ID == id).Count() > 0)
            {
                strategyTrade = _strategyTrades.Where(x => x.ID == id).First();
            }
            else
            {
                newall = true;
                strategyTrade.ID = id;
            }


            
            // A field counts as set only when its value equals exactly 1. Anything else, including
            // a missing field, clears the flag on each call.
            strategyTrade.IsNew = rowData.GetAsDouble("NEW", 0) == 1;
            strategyTrade.IsNewReenter = rowData.GetAsDouble("NEW_REENTER", 0) == 1;

            // EXIT_TIME of 0 means still open. A non-zero value is truncated to int before
            // conversion from time_t.
            var exitTime = rowData.GetAsDouble("EXIT_TIME", 0);
            if (exitTime != 0)
            {
                strategyTrade.ExitTime = ServerFormats.FromTimeT((int)exitTime);
            }

            strategyTrade.ExitReason = rowData.GetAsString("EXIT_REASON", "");

            if (rowData.GetAsDouble("EXIT_PRICE", 0) != 0)
            {
                strategyTrade.ExitPrice = rowData.GetAsDouble("EXIT_PRICE", 0);
            }

            strategyTrade.Symbol = symbol;
            // The entry time must resolve from either the common time field or ENTRY_TIME. If both
            // are missing, .Value throws InvalidOperationException.
            strategyTrade.EntryTime = entryTime!.Value;
            strategyTrade.EntryPrice = entryPrice;
            strategyTrade.IsLong = _isLong;

            // A server-sent STOP_PRICE wins. Otherwise the stop is derived from the memento, and
            // that result can be null.
            if (rowData.GetAsDouble("STOP_PRICE", 0) != 0)
            {
                strategyTrade.StopPrice = rowData.GetAsDouble("STOP_PRICE", 0);
            }
            else
            {
                strategyTrade.StopPrice = GetStopPrice(entryPrice, rowData);
            }

            // Shares is computed before the profit-change fields because they are multiplied by
            // it.
            strategyTrade.Shares = AiUtils.GetShares(strategyTrade.EntryPrice, strategyTrade.StopPrice);

            // A server-sent TIME_STOP wins. Otherwise GetTimeStop derives it from the memento's
            // exit rule.
            if (rowData.GetAsDouble("TIME_STOP", 0) != 0)
            {
                strategyTrade.TimeStop = ServerFormats.FromTimeT((long)rowData.GetAsDouble("TIME_STOP", 0))!.Value;
            }
            else
            {
                strategyTrade.TimeStop = GetTimeStop(entryTime);
            }

            var zone = rowData.GetAsInt("TRADE_ZONE");
            if (zone != null)
            {
                strategyTrade.TradeZone = zone.Value;
            }

            if (rowData.GetAsDouble("REENTER_TIME", 0) != 0)
            {
                strategyTrade.ReenterTime = ServerFormats.FromTimeT((long)rowData.GetAsDouble("REENTER_TIME", 0));
            }

            if (rowData.GetAsDouble("REENTER_PRICE", 0) != 0)
            {
                strategyTrade.ReenterPrice = rowData.GetAsDouble("REENTER_PRICE", 0);
            }

            if (rowData.GetAsDouble("REENTER_STOP_PRICE", 0) != 0)
            {
                strategyTrade.ReenterStopPrice = rowData.GetAsDouble("REENTER_STOP_PRICE", 0);
            }

            // The row carries per-share changes, so scaling by Shares turns them into position
            // dollars. For example, 0.20 × 500 shares gives 100.
            if (rowData.GetAsDouble("PROFIT_CHANGE_15", 0) != 0)
            {
                strategyTrade.ProfitChange15 = rowData.GetAsDouble("PROFIT_CHANGE_15", 0) * strategyTrade.Shares;
            }

            if (rowData.GetAsDouble("PROFIT_CHANGE_5", 0) != 0)
            {
                strategyTrade.ProfitChange5 = rowData.GetAsDouble("PROFIT_CHANGE_5", 0) * strategyTrade.Shares;
            }

            // SMART_STOP is preferred. Otherwise the c_SmartStopD column is used, which exists
            // because ScrubConfig adds SMART_STOP_CODE to the shown columns.
            if (rowData.GetAsDouble("SMART_STOP", 0) != 0)
            {
                strategyTrade.SmartStop = rowData.GetAsDouble("SMART_STOP", 0);
            }
            else if (rowData.GetAsDouble("c_SmartStopD", 0) != 0)
            {
                strategyTrade.SmartStop = rowData.GetAsDouble("c_SmartStopD", 0);
            }

            // Back-reference so a trade can reach its strategy.
            strategyTrade.Strategy = this;

            _strategyTrades.Add(strategyTrade);

            if (newall)
            {
                SetLastSignalData(strategyTrade);

                if (onNewStrategyTradeReceived != null)
                {
                    onNewStrategyTradeReceived.Invoke(strategyTrade, this);
                }
            }

            return strategyTrade;
        }

        /// <summary>
        /// Chooses the exit time from the first memento flag that is set: future close, future
        /// open, time of day, otherwise minutes after entry. The future open and close branches
        /// move a weekend date to Monday and then step one business day past a closed market.
        /// </summary>
        DateTime? GetTimeStop(DateTime? entryTime)
        {
            DateTime? timeStop = null;
            if (_oddsMakerRequest.UseExitTimeFutureClose)
            {
                var days = _oddsMakerRequest.ExitTimeCloseDays;
                timeStop = GuiEnvironment.GetMarketCloseLocalTime(entryTime.Value.AddDays(days));
                // Saturday moves forward 2 days and Sunday 1, both landing on Monday. For example,
                // a Friday entry with ExitTimeCloseDays 1 lands on Saturday and becomes Monday's
                // close.
                if (timeStop.Value.DayOfWeek == DayOfWeek.Saturday || timeStop.Value.DayOfWeek == DayOfWeek.Sunday)
                {
                    timeStop = timeStop.Value.AddDays(timeStop.Value.DayOfWeek == DayOfWeek.Saturday ? 2 : 1);
                }

                // Only one holiday step is taken, via AddBusinessDays. Whether that lands on an
                // open day depends on AddBusinessDays.
                if (HolidayManager.Instance().IsMarketClosed(timeStop.Value))
                {
                    timeStop = GuiEnvironment.AddBusinessDays(timeStop.Value, 1);
                }
            }
            else if (_oddsMakerRequest.UseExitTimeFutureOpen)
            {
                var days = _oddsMakerRequest.ExitTimeOpenDays;
                timeStop = GuiEnvironment.GetMarketOpenLocalTime(entryTime.Value.AddDays(days));
                if (timeStop.Value.DayOfWeek == DayOfWeek.Saturday || timeStop.Value.DayOfWeek == DayOfWeek.Sunday)
                {
                    timeStop = timeStop.Value.AddDays(timeStop.Value.DayOfWeek == DayOfWeek.Saturday ? 2 : 1);
                }

                if (HolidayManager.Instance().IsMarketClosed(timeStop.Value))
                {
                    timeStop = GuiEnvironment.AddBusinessDays(timeStop.Value, 1);
                }
            }
            else if (_oddsMakerRequest.UseExitAtTimeOfDay)
            {
                var minutes = _oddsMakerRequest.ExitTimeMinutesBefore;
                // Same-day exit at market close minus ExitTimeMinutesBefore. For example, 10
                // minutes gives 15:50 when close is 16:00.
                timeStop = GuiEnvironment.GetMarketCloseLocalTime(entryTime!.Value).AddMinutes(-1 * minutes);
            }
            else
            {
                // Default rule: entry plus ExitTimeMinutesAfter, capped at that day's close. For
                // example, a 15:50 entry with 30 minutes gives 16:20, which is capped to 16:00.
                var minutes = _oddsMakerRequest.ExitTimeMinutesAfter;
                timeStop = entryTime!.Value.AddMinutes(minutes);
                var end = GuiEnvironment.GetMarketCloseLocalTime(timeStop.Value);
                if (timeStop.Value > end)
                {
                    timeStop = end;
                }
            }
            return timeStop;
        }

        /// <summary>
        /// Target price from the memento. A filter target reads the c_-prefixed alert column as a
        /// price offset, and a 0 value yields null. Otherwise a fixed ProfitTarget is added for
        /// longs and subtracted for shorts.
        /// </summary>
        double? GetTargetPrice(double entryPrice, RowData alertData)
        {
            if (_oddsMakerRequest != null)
            {
                if (_oddsMakerRequest.UseProfitTarget)
                {
                    if (_oddsMakerRequest.UseTargetFilter && _oddsMakerRequest.TargetFilter != "" )
                    {
                        var filterCode = "c_" + _oddsMakerRequest.TargetFilter;
                        var profitTarget = alertData.GetAsDouble(filterCode, 0);
                        if (profitTarget == 0)
                        {
                            return null;
                        }
                        if (_isLong)
                        {
                            return entryPrice + profitTarget;
                        }
                        else
                        {
                            return entryPrice - profitTarget;
                        }
                    }
                    else
                    {
                        var profitTarget = _oddsMakerRequest.ProfitTarget;
                        if (profitTarget != null)
                        {
                            if (_isLong)
                            {
                                if (_oddsMakerRequest.UseDollars)
                                {
                                    return entryPrice + _oddsMakerRequest.ProfitTarget!.Value;
                                }
                                else
                                {
                                    // Non-dollar target: ProfitTarget multiplies entryPrice
                                    // directly with no division by 100. For example, 0.04 × 50 =
                                    // 2, so a long target is 52.
                                    var percentAmount = (_oddsMakerRequest!.ProfitTarget!.Value * entryPrice);
                                    return entryPrice + percentAmount;
                                }
                            }
                            else
                            {
                                if (_oddsMakerRequest.UseDollars)
                                {
                                    return entryPrice - _oddsMakerRequest.ProfitTarget!.Value;
                                }
                                else
                                {
                                    var percentAmount = (_oddsMakerRequest!.ProfitTarget!.Value * entryPrice);
                                    return entryPrice - percentAmount;
                                }
                            }
                        }
                        return null;
                    }
                }

            }
            return null;
        }

        /// <summary>
        /// Stop price from the memento, mirroring GetTargetPrice with the sign reversed. Longs
        /// subtract the stop distance and shorts add it. Null results mean no usable stop, and
        /// Shares is then computed from a null stop.
        /// </summary>
        double? GetStopPrice(double entryPrice, RowData alertData)
        {
            if (_oddsMakerRequest != null)
            {
                if (_oddsMakerRequest.UseStopLoss)
                {
                    if (_oddsMakerRequest.UseStopFilter && _oddsMakerRequest.StopFilter != "")
                    {
                        var filterCode = "c_" + _oddsMakerRequest.StopFilter;
                        var stopLoss = alertData.GetAsDouble(filterCode, 0);
                        if (stopLoss == 0)
                        {
                            return null;
                        }
                        if (_isLong)
                        {
                            return entryPrice - stopLoss;
                        }
                        else
                        {
                            return entryPrice + stopLoss;
                        }
                    }
                    else
                    {
                        var stopLoss = _oddsMakerRequest.StopLoss;
                        if (stopLoss != null)
                        {
                            if (_isLong)
                            {
                                if (_oddsMakerRequest.UseDollars)
                                {
                                    return entryPrice - _oddsMakerRequest.StopLoss!.Value;
                                }
                                else
                                {
                                    // Non-dollar stop: StopLoss is read as a percent and divided
                                    // by 100. For example, 2 on a 50.00 entry gives 1.00, so a
                                    // long stop is 49.00.
                                    var stopAmount = ((_oddsMakerRequest.StopLoss!.Value / 100) * entryPrice);
                                    return entryPrice - stopAmount;
                                }
                            }
                            else
                            {
                                if (_oddsMakerRequest.UseDollars)
                                {
                                    return entryPrice + _oddsMakerRequest.StopLoss!.Value;
                                }
                                else
                                {
                                    var stopAmount = ((_oddsMakerRequest.StopLoss!.Value / 100) * entryPrice);
                                    return entryPrice + stopAmount;
                                }
                            }
                        }
                        return null;
                    }
                }

            }
            return null;
        }

        /// <summary>
        /// Wipes the day's alerts and trades. AddAlert sets _lastAlertReceived again right after
        /// calling this.
        /// </summary>
        void ResetAlerts()
        {
            _allAlerts.Clear();
            _lastAlertReceived = null;
            _strategyTrades.Clear();
        }

        /// <summary>
        /// Requests today's alert history for _config, up to 100 rows, with the end time at market
        /// open and no start time. It then wires the data and status handlers and starts the query.
        /// Before market open it only raises HistoryCompleted, so callers still get their
        /// completion signal.
        /// </summary>
        public void LoadHistory()
        {
            var now = GuiEnvironment.GetNowInMarketTimeZone();
            var open = GuiEnvironment.GetMarketOpenInMarketTimeZone();
            if (now < open)
            {
                //history tool is not set to work for days that haven't begun
                if (HistoryCompleted != null)
                {
                    HistoryCompleted(this);
                }
                return;
            }


            var req = new HistoryRequest();
            req.Config = _config;
            req.EndTime = GuiEnvironment.GetMarketOpenLocalTime();
            req.MaxCount = 100;
            req.StartTime = null;
            // Needs _connectionMaster to be set. The handlers are attached to this particular
            // History object, and each call creates a new one.
            this._history = this._connectionMaster!.HistoryManager.GetHistory(req);
            _history.HistoryData += _history_HistoryData;
            _history.HistoryStatus += _history_HistoryStatus;
            // Clearing here keeps rows from an earlier run out of the replay.
            _historyQueue.Clear();
            _historyRunning = true;
            _history.Start();

        }

        /// <summary>
        /// Called as the history query progresses. MoreAvailable restarts the same History to fetch
        /// the next page, and Done replays the queue.
        /// </summary>
        private void _history_HistoryStatus(History sender)
        {
            _historyRunning = sender.HistoryDisposition != HistoryDisposition.Done;
            
            if (sender.HistoryDisposition == HistoryDisposition.MoreAvailable)
            {
                _history!.Start();

            }

            if (sender.HistoryDisposition == HistoryDisposition.Done)
            {
                LoadHistoryQueue();
            }
        }

        /// <summary>
        /// Replays queued history through AddAlert, so replayed alerts follow the same day, window
        /// and duplicate rules as live ones. It then raises onNewAlertReceived with null, sets
        /// HistoryComplete and raises HistoryCompleted. An exception anywhere skips the remaining
        /// steps, including the flag and both events.
        /// </summary>
        void LoadHistoryQueue()
        {
            try
            {
                // Iterates a copy, so the queue can be cleared afterwards without affecting the
                // loop.
                foreach (var queuedAlert in _historyQueue.ToList())
                {
                    this.AddAlert(queuedAlert);
                }

                _historyQueue.Clear();

                if (onNewAlertReceived != null)
                {
                    onNewAlertReceived(null, this);
                }

                _historyComplete = true;

                if (HistoryCompleted != null)
                {
                    HistoryCompleted(this);
                }

            }
            catch (Exception ex)
            {
                var err = ex.StackTrace;   
            }
        }

        /// <summary>
        /// Each row is inserted at the front, so the queue ends up in reverse arrival order across
        /// batches. For example, batches [A,B] then [C,D] give D, C, B, A.
        /// </summary>
        private void _history_HistoryData(List<RowData> alerts, History sender)
        {
            foreach (var alert in alerts)
            {
                _historyQueue.Insert(0, alert);
            }
        }

        /// <summary>
        /// Copies the trade's symbol, entry price, time, stop and smart stop into the last-signal
        /// columns. A zero price or a null stop or smart stop leaves the previous value in place,
        /// so those columns can mix data from different trades.
        /// </summary>
        void SetLastSignalData(StrategyTrade trade)
        {
            var symbol = trade.Symbol;
            _lastSymbol = symbol;


            var entryPrice = trade.EntryPrice;
            if (entryPrice != 0)
            {
                _lastSignalPrice = entryPrice;
            }
            var time = trade.EntryTime;
            if (time != null)
            {
                // An entry time later than ServerFormats.Now is clamped to now, so the
                // relative-time column never shows a future signal.
                if (time > ServerFormats.Now)
                {
                    _lastSignalTime = ServerFormats.Now;
                }
                else
                {
                    _lastSignalTime = time;
                }
            }

            if (trade.StopPrice != null)
            {
                _lastStopPrice = trade.StopPrice!.Value;
            }

            if (trade.SmartStop != null)
            {
                _lastSmartStop = trade.SmartStop!.Value;
            }

            _lastUpdated = ServerFormats.Now;
        }

        /// <summary>
        /// Snapshot of the strategy for grid rows. Aggregate properties are re-evaluated on every
        /// call. Nullable fields such as the signal, stop, target and date values are added only
        /// when set, so readers must expect those keys to be missing.
        /// </summary>
        public RowData ToRowData()
        {
            var rowData = new RowData();

            rowData.Data.Add("Strategy", this._name);
            rowData.Data.Add("WinRate", this._winrate);
            rowData.Data.Add("ProfitFactor", this._profitFactor);
            rowData.Data.Add("LastSymbol", this._lastSymbol);

            if (_lastSignalTime != null)
            {
                rowData.Data.Add("LastSignalTime", this._lastSignalTime);
            }

            if (_lastSignalPrice != null)
            {
                rowData.Data.Add("LastSignalPrice", this._lastSignalPrice);
            }
            rowData.Data.Add("TimeFrame", this._timeframe);
            rowData.Data.Add("IsLong", this._isLong);
            rowData.Data.Add("TradingEnabled", this._tradingEnabled);

            rowData.Data.Add("MaxTradesPerDay", _maxTradesPerDay);
            rowData.Data.Add("TotalTrades", _totalTrades);

            rowData.Data.Add("LastUpdated", this._lastUpdated);

            rowData.Data.Add("RecentPerformance", this.RecentPerformance);

            rowData.Data.Add("FullRiskProfit", this.FullRiskProfit);
            rowData.Data.Add("ProfitBasisPoints", ProfitBasisPoints);
            rowData.Data.Add("ClosedProfitBasisPoints", ClosedProfitBasisPoints);

            rowData.Data.Add("OpenProfit", this.OpenProfit);
            rowData.Data.Add("OpenProfitBasisPoints", OpenProfitBasisPoints);

            rowData.Data.Add("TradesToday", this.TradesToday);
            rowData.Data.Add("OpenTradesToday", this.OpenTradesToday);
            rowData.Data.Add("ClosedTradesToday", this.ClosedTradesToday);
            rowData.Data.Add("AvgProfitToday", this.AvgProfitToday);
            rowData.Data.Add("WinRateToday", this.WinRateToday);

            // These three getters may look up filters through the configuration window manager, so
            // this call can do more than read fields.
            rowData.Data.Add("TimeStop", TimeStop);
            rowData.Data.Add("StopLoss", StopLoss);
            rowData.Data.Add("ProfitTarget", ProfitTarget);



            rowData.Data.Add("TodayBasisPoints", this.TodayBasisPoints);
            rowData.Data.Add("SegmentCode", SegmentCode);
            rowData.Data.Add("Segment", Segment);



            rowData.Data.Add("TodayPerformanceFullRisk", TodayPerformanceFullRisk);

            if (_optimizedDate != null)
            {
                rowData.Data.Add("OptimizedDate", this._optimizedDate);
            }
            if (_creationDate != null)
            {
                rowData.Data.Add("CreationDate", this._creationDate);
            }

            if (_lastStopPrice != null)
            {
                rowData.Data.Add("LastStopPrice", this._lastStopPrice);
            }

            if (_lastSmartStop != null)
            {
                rowData.Data.Add("LastSmartStop", this._lastSmartStop);
            }

            if (_lastTargetPrice != null)
            {
                rowData.Data.Add("LastTargetPrice", this._lastTargetPrice);
            }

            if (_dataLastUpdated != null)
            {
                rowData.Data.Add("DataLastUpdated", _dataLastUpdated);
            }


            // The strategy instance itself, under the key "object", so a row can be traced back to
            // its source.
            rowData.Data.Add("object", this);

            return rowData;
        }

        /// <summary>
        /// Replaces the live subscription with one for _config. The old stream is stopped first so
        /// two streams never feed AddAlert.
        /// </summary>
        void SetConfig()
        {
            if (_streamingAlerts != null)
            {
                _streamingAlerts.Stop();
            }

            _streamingAlerts = _connectionMaster!.StreamingAlertsManager.GetAlerts(_config, false);
            StartStreamingAlerts();
        }

        void StartStreamingAlerts()
        {
            // An empty config leaves the stream unsubscribed and unstarted.
            if (_streamingAlerts!.Config != "")
            {
                _streamingAlerts.StreamingAlertsData += _streamingAlerts_StreamingAlertsData;
                _streamingAlerts.StreamingAlertsConfig += _streamingAlerts_StreamingAlertsConfig;
                _streamingAlerts.Start();
            }
        }

        private void _streamingAlerts_StreamingAlertsConfig(StreamingAlerts source)
        {
           
        }

        /// <summary>
        /// Alerts with a symbol go through AddAlert. onNewAlertReceived fires for every row,
        /// including rows without a symbol.
        /// </summary>
        private void _streamingAlerts_StreamingAlertsData(List<RowData> data, StreamingAlerts source)
        {
            foreach (var alertData in data)
            {
                if (CommonAlertFields.GetSymbol(alertData, "") != "")
                {
                    AddAlert(alertData);
                }

                if (onNewAlertReceived != null)
                {
                    onNewAlertReceived(alertData, this);
                }
            }
        }

        /// <summary>
        /// Builds a cloud_import message carrying the link code. The reply arrives asynchronously
        /// in LoadImportCommandResponse.
        /// </summary>
        void LoadCloudLink()
        {
            var str = TalkWithServer.CreateMessage(
                  new object[]
                  {
                      "command", "cloud_import",
                      "code", _cloudLink,
                  });

            SendLoadImportCommand(str);
        }

        /// <summary>
        /// The command is passed as the client id as well, so a null reply can resend exactly the
        /// same message. An exception while sending is caught and not rethrown.
        /// </summary>
        void SendLoadImportCommand(object command)
        {
            try
            {
                _connectionMaster!.SendManager.SendMessage(
                    (Dictionary<string, byte[]>)command,
                    new TalkWithServer.Response(LoadImportCommandResponse),
                    false,
                    command,
                    null);
            }
            catch(Exception e)
            {
                var err = e.StackTrace;
            }
        }

        void LoadImportCommandResponse(byte[] body, object clientid)
        {
            if (body == null)
            {
                // A null body resends the request, and repeats for as long as the server keeps
                // returning null.
                SendLoadImportCommand(clientid);
                return;
            }

          
            LoadImportCommandResponse(body);

        }

        /// <summary>
        /// The reply's first node holds a LAYOUT node whose text is itself an XML document. If that
        /// text cannot be parsed, the method returns without loading anything, and CloudLinkLoaded
        /// stays false.
        /// </summary>
        void LoadImportCommandResponse(byte[] body)
        {
            XmlNode node = XmlHelper.Node(XmlHelper.Get(body), 0);
            XmlNode xmlNode = XmlHelper.Node(node, "LAYOUT");
            bool property = XmlHelper.Property(xmlNode, "CLEAR_PREVIOUS", false);
            var xml = XmlHelper.Get(Encoding.UTF8.GetBytes(XmlHelper.Text(xmlNode, "")));
            if (xml == null)
            {
                var sb = new StringBuilder("Unable to load this item.");
                if (XmlHelper.Text(xmlNode, "") == "")
                {
                    sb.Append(" (Not found.)");
                }
                else
                {
                    sb.Append(" (Corrupted.)");
                }
                return;
            }


            // The memento is stored before onCloudLinkLoaded fires, so handlers can already see
            // the StopLoss, ProfitTarget and TimeStop columns.
            _oddsMakerRequest = GetOddsMakerRequest(xml!);
            _cloudLinkLoaded = true;

            if (onCloudLinkLoaded != null)
            {
                onCloudLinkLoaded(this);
            }

            // History loads only when GUI_LIB/AI_STRATEGIES/TRADE_CLIENT has VALUE 1 in the app
            // config. A missing setting reads as 0.
            var tradeClient = XmlHelper.Property(XmlHelper.Node(XmlHelper.Node(XmlHelper.Node(GuiEnvironment.AppConfig, "GUI_LIB"), "AI_STRATEGIES"), "TRADE_CLIENT"), "VALUE", 0);
            if (tradeClient == 1)
            {
                LoadHistory();
            }

        }


        /// <summary>
        /// Always returns a memento, even an empty one when the layout has no WINDOW node. An
        /// exception during Load is caught, leaving the memento with whatever it had read so far.
        /// </summary>
        OddsMakerConfigMemento? GetOddsMakerRequest(XmlDocument layout)
        {
            var memento = new OddsMakerConfigMemento();
            if (layout.HasChildNodes)
            {

                XmlNode node = XmlHelper.Node(layout.FirstChild!, "WINDOW");
                if (node != null)
                {
                    try
                    {
                        memento.Load(node);
                        
                    }
                    catch (Exception ex)
                    {
                        var se = ex.StackTrace;
                    }
                }

            }
            return memento;
        }

        /// <summary>
        /// Updates an existing trade from a fresh row. Unlike GetStrategyTrade, absent reenter,
        /// exit and profit-time fields reset to null, so the trade always mirrors the latest row.
        /// The optional CSV reader supplies the per-minute profit history used by
        /// ComputeTodayPerformance.
        /// </summary>
        public void RefreshStrategyTrade(StrategyTrade strategyTrade, RowData rowData, CsvReader? csvReader = null)
        {
            // Shares is recomputed first because every profit field below is a per-share value
            // multiplied by it.
            strategyTrade.Shares = AiUtils.GetShares(strategyTrade.EntryPrice, strategyTrade.StopPrice);
            strategyTrade.ProfitChange15 = rowData.GetAsDouble("PROFIT_CHANGE_15", 0) * strategyTrade.Shares;
            strategyTrade.ProfitChange5 = rowData.GetAsDouble("PROFIT_CHANGE_5", 0) * strategyTrade.Shares;
            strategyTrade.MaxProfit = rowData.GetAsDouble("MAX_PROFIT", 0) * strategyTrade.Shares;
            strategyTrade.MinProfit = rowData.GetAsDouble("MIN_PROFIT", 0) * strategyTrade.Shares;
            // A missing LAST falls back to the entry price, which makes the open move zero rather
            // than undefined.
            strategyTrade.LastPrice = rowData.GetAsDouble("LAST", strategyTrade.EntryPrice);

            // NaN is the default here because 0 is a valid profit. A missing FULL_RISK_PROFIT
            // therefore leaves the previous value, while 0 overwrites it.
            if (!double.IsNaN(rowData.GetAsDouble("FULL_RISK_PROFIT", double.NaN)))
            {
                strategyTrade.FullRiskProfit = rowData.GetAsDouble("FULL_RISK_PROFIT", double.NaN) * strategyTrade.Shares;
            }

            strategyTrade.IsNew = rowData.GetAsDouble("NEW", 0) == 1;
            strategyTrade.IsNewReenter = rowData.GetAsDouble("NEW_REENTER", 0) == 1;

            

            if (rowData.GetAsDouble("REENTER_TIME", 0) != 0)
            {
                strategyTrade.ReenterTime = ServerFormats.FromTimeT((long)rowData.GetAsDouble("REENTER_TIME", 0));
            }
            else
            {
                strategyTrade.ReenterTime = null;
            }

            if (rowData.GetAsDouble("REENTER_PRICE", 0) != 0)
            {
                strategyTrade.ReenterPrice = rowData.GetAsDouble("REENTER_PRICE", 0);
            }
            else
            {
                strategyTrade.ReenterPrice = null;
            }

            if (rowData.GetAsDouble("REENTER_STOP_PRICE", 0) != 0)
            {
                strategyTrade.ReenterStopPrice = rowData.GetAsDouble("REENTER_STOP_PRICE", 0);
            }
            else
            {
                strategyTrade.ReenterStopPrice = null;
            }


            var zone = rowData.GetAsInt("TRADE_ZONE");
            if (zone != null)
            {
                strategyTrade.TradeZone = zone.Value;
            }

            if (rowData.GetAsDouble("EXIT_PRICE", 0) != 0)
            {
                strategyTrade.ExitPrice = rowData.GetAsDouble("EXIT_PRICE", 0);
            }
            else
            {
                strategyTrade.ExitPrice = null;
            }

            // Only a positive EXIT_TIME marks the trade closed. Zero or negative values reopen it
            // by clearing ExitTime.
            if (rowData.GetAsDouble("EXIT_TIME", 0) > 0)
            {
                strategyTrade.ExitTime = ServerFormats.FromTimeT((int)rowData.GetAsDouble("EXIT_TIME", 0));
            }
            else
            {
                strategyTrade.ExitTime = null;
            }            

            if (rowData.GetAsDouble("MAX_PROFIT_TIME", 0) != 0)
            {
                strategyTrade.MaxProfitTime = ServerFormats.FromTimeT((int)rowData.GetAsDouble("MAX_PROFIT_TIME", 0));
            }
            else
            {
                strategyTrade.MaxProfitTime = null;
            }

            if (rowData.GetAsDouble("MIN_PROFIT_TIME", 0) != 0)
            {
                strategyTrade.MinProfitTime = ServerFormats.FromTimeT((int)rowData.GetAsDouble("MIN_PROFIT_TIME", 0));
            }
            else
            {
                strategyTrade.MinProfitTime = null;
            }


            strategyTrade.ExitReason = rowData.GetAsString("EXIT_REASON", "");

            // The thermograph is rebuilt only when the reader has a non-empty
            // PROFIT_HISTORY_FULLRISK column, scaled by Shares. Every other case clears it to
            // null.
            if (csvReader != null && csvReader.GetFieldHeaders().Contains("PROFIT_HISTORY_FULLRISK"))
            { 
                if (csvReader["PROFIT_HISTORY_FULLRISK"] != "")
                {
                    strategyTrade.TodayPerformanceFullRisk = RowDataHelper.GetThermograph(csvReader["PROFIT_HISTORY_FULLRISK"], strategyTrade.Shares, 1);
                }
                else
                {
                    strategyTrade.TodayPerformanceFullRisk = null;
                }
            }
            else
            { 
                strategyTrade.TodayPerformanceFullRisk = null;
            }

            // Stamped with the server clock on each refresh, whatever the row contains.
            strategyTrade.DataLastUpdated = ServerFormats.Now;
        }

        /// <summary>
        /// Stops and drops the stream and the history query. Both are nulled, so a second call does
        /// nothing.
        /// </summary>
        public void Dispose()
        {
            if (_streamingAlerts != null)
            {
                _streamingAlerts!.Stop();
                _streamingAlerts = null;
            }
            if (_history != null)
            {
                _history.Stop();
                _history = null;
            }
        }

        /// <summary>
        /// Parses the config as a query string and checks every showN key. If none has the value
        /// SmartStopD, it appends a new show entry one past the highest numeric N. For example,
        /// "show0=Price&amp;show3=Vol" gets "&amp;show4=SmartStopD". With no numeric show keys,
        /// maxKey stays 0 and show1 is added.
        /// </summary>
        string ScrubConfig(string config)
        {

            NameValueCollection queryPair = HttpUtility.ParseQueryString(config);

            var hasSmartStop = false;
            var maxKey = 0;
            foreach (var key in queryPair.AllKeys)
            {
                if (!string.IsNullOrWhiteSpace(key))
                {
                    if (key.StartsWith("show"))
                    {
                        if (queryPair[key] == SMART_STOP_CODE)
                        {
                            hasSmartStop = true;
                        }
                        var newKey = key.Replace("show", "");
                        var i = -1;
                        // Keys such as "showX" that do not parse as a number are still checked for
                        // the smart stop value, but they do not affect the new index.
                        if (int.TryParse(newKey, out i))
                        {
                            if (i > maxKey)
                            {
                                maxKey = i;
                            }
                        }
                    }
                }
            }

            if (!hasSmartStop)
            {
                config += "&show" + (maxKey + 1).ToString() + "=" + SMART_STOP_CODE;
            }

            return config;
        }

        /// <summary>
        /// Builds a minute-by-minute total of the trades' stored full-risk profit histories, from
        /// the earliest entry until market close or now, whichever comes first. It is then turned
        /// into symmetric thermographs. With no trades it changes nothing, and any exception is
        /// caught and ignored.
        /// </summary>
        public void ComputeTodayPerformance()
        {
            try
            {
                if (_strategyTrades.Count > 0)
                {
                    var fullRiskValues = new List<double>();
                    var basisPointValues = new List<double>();

                    var traded = false;

                    //get min entry time
                    var firstTradeTime = _strategyTrades.Min(x => x.EntryTime);

                    // The loop runs only if the earliest entry falls strictly between that day's
                    // market open and close. Otherwise both lists stay empty and
                    // TodayPerformanceFullRisk becomes null.
                    if (firstTradeTime > GuiEnvironment.GetMarketOpenLocalTime(firstTradeTime) &&
                        firstTradeTime < GuiEnvironment.GetMarketCloseLocalTime(firstTradeTime))
                    {
                        for (DateTime temp = firstTradeTime, now = ServerFormats.Now; temp < GuiEnvironment.GetMarketCloseLocalTime(temp) && temp < now; temp = temp.AddMinutes(1))
                        {
                            var fullRiskSum = 0.0;
                            var basisPointsSum = 0.0;

                            foreach (var trade in _strategyTrades.ToList())
                            {
                                // Minutes since entry, floored, index the trade's history. For
                                // example, entry at 9:45:30 and a step at 9:50:00 give 4.5
                                // minutes, which reads Values[4]. Trades not yet entered at this
                                // step add nothing.
                                var val = temp - trade.EntryTime;

                                var diff = val.TotalMinutes;

                                if (diff > 0)
                                {
                                    var tempDiff = (int)diff;
                                    if (trade.TodayPerformanceFullRisk != null)
                                    {
                                        if (trade.TodayPerformanceFullRisk!.Values != null)
                                        {
                                            // A history shorter than the needed index adds nothing
                                            // for this minute, rather than reading past its end.
                                            if (trade.TodayPerformanceFullRisk!.Values!.Count >= (tempDiff + 1))
                                            {
                                                var value = trade.TodayPerformanceFullRisk!.Values[tempDiff];

                                                fullRiskSum += value;

                                                traded = true;
                                            }

                                        }
                                    }


                                }
                            }

                            // Full-risk points start at the first minute in which some trade
                            // contributed. After that, every minute is recorded, even when its sum
                            // is 0.
                            if (traded)
                            { 
                                fullRiskValues.Add(fullRiskSum);
                            }

                            // One basis-point value is added per minute from the first step, so
                            // this list can be longer than the full-risk list.
                            basisPointValues.Add(basisPointsSum);


                        }
                    }


                    if (fullRiskValues.Count > 0)
                    {
                        // The range is made symmetric around 0 using the larger magnitude. For
                        // example, values -30, 10 and 20 give Max 30 and Min -30, with the
                        // midpoint at 0.
                        var max = Math.Max(fullRiskValues.Max(), Math.Abs(fullRiskValues.Min()));
                        TodayPerformanceFullRisk = new Thermograph();
                        TodayPerformanceFullRisk.Max = max;
                        TodayPerformanceFullRisk.Mid = 0;
                        TodayPerformanceFullRisk.MidColor = System.Drawing.Color.Black;
                        TodayPerformanceFullRisk.Min = -max;
                        TodayPerformanceFullRisk.Values = fullRiskValues;
                    }
                    else
                    {
                        TodayPerformanceFullRisk = null;
                    }

                    // When the list is empty, TodayBasisPoints keeps its previous thermograph
                    // instead of being cleared.
                    if (basisPointValues.Count > 0)
                    {
                        var max = Math.Max(basisPointValues.Max(), Math.Abs(basisPointValues.Min()));
                        TodayBasisPoints = new Thermograph();
                        TodayBasisPoints.Max = max;
                        TodayBasisPoints.Mid = 0;
                        TodayBasisPoints.MidColor = System.Drawing.Color.Black;
                        TodayBasisPoints.Min = -max;
                        TodayBasisPoints.Values = basisPointValues;
                    }
                }
            }
            catch (Exception e)
            {
                var str = e.StackTrace;
            }
                        
        }

        /// <summary>
        /// Display text is the strategy name and segment joined by " - ".
        /// </summary>
        public override string ToString()
        {
            return Strategy+ " - " + Segment;
        }
    }
}
