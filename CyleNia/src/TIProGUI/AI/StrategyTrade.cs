/*
 * Holds one AI strategy trade as values that other code sets (prices, times, profits, stops), plus
 * read-only properties that derive display figures from them. The derived figures include change
 * from entry, distance and percent to the stop, and profit split into open and closed. Every
 * public property carries ColumnInfo or Browsable metadata for display. ToRowData copies the raw
 * fields and derived values into one reused RowData under fixed keys, along with the trade object
 * itself. Two trades count as equal when both ID and Symbol match.
 */
using System;
using CyleNia.MiscSupport;

namespace CyleNia.TIProGUI.AI
{
    public class StrategyTrade
    {               
        private String _symbol = "";
        [ColumnInfo(SizeHint="GOOGLXX")]
        public String Symbol
        {   
            get { return _symbol; }
            set { _symbol = value; }
        }

        private String _id = "";
        [System.ComponentModel.Browsable(false)]
        public bool IsOpen
        {
            // The trade counts as open exactly while no exit price has been set; ExitTime plays no
            // part here, although OpenProfit and ClosedProfit decide by ExitTime instead.
            get { return (_exitPrice == null); }
        }

        public String ID
        {
            get { return _id; }
            set { _id = value; }
        }

        private AIStrategy _strategy = null;
        [System.ComponentModel.Browsable(false)]
        public AIStrategy Strategy
        {
            get { return _strategy; }
            set { _strategy = value; }
        }

        private String _segmentCode = "";
        [System.ComponentModel.Browsable(false)]
        public String SegmentCode
        {
            get 
            {
                // Lazily copies the code from the attached strategy the first time it is read
                // while empty, then keeps that cached copy; later changes to the strategy's code
                // are not picked up unless the field is set back to "".
                if (_segmentCode == "" && _strategy != null)
                    _segmentCode = _strategy.SegmentCode;
                return _segmentCode; 
            }
            set { _segmentCode = value; }
        }

        private String _segmentName = "";
        [ColumnInfo(DisplayName="Segment", SizeHint = "XXXXXXXXXXXXXXXXX")]
        public String SegmentName
        {
            get 
            {
                // Same lazy caching as SegmentCode, taken from the strategy's Segment; with no
                // strategy attached the value stays "".
                if (_segmentName == "" && _strategy != null)
                    _segmentName = _strategy.Segment;         
                return _segmentName; 
            }
            set { _segmentName = value; }
        }

        [ColumnInfo(DisplayName = "Strategy", SizeHint = "XXXXXXXXXXXXXXXXX")]
        public String StrategyName
        {
            get 
            {
                // Not cached: the name is read from the strategy on every get, and "" is returned
                // when none is attached. The setter writes through to the strategy, so one must be
                // assigned before setting a name.
                if (_strategy != null)
                    return _strategy.Strategy;
                return "";
            }
            set { _strategy.Strategy = value; }
        }

        private DateTime _entryTime;
        [ColumnInfo(DisplayName="Entry Time", SizeHint = "HH:MM:SS AM", Format = "t")]
        public DateTime EntryTime
        {
            get { return _entryTime; }
            set { _entryTime = value; }
        }

        private DateTime? _exitTime = null;
        [ColumnInfo(DisplayName = "Exit Time", SizeHint = "HH:MM:SS AM", Format = "t")]
        public DateTime? ExitTime
        {
            get { return _exitTime; }
            set { _exitTime = value; }
        }

        private Double? _exitPrice = null;
        [ColumnInfo(DisplayName = "Exit Price", SizeHint = "XXXXX.XX", Format = "2")]
        public Double? ExitPrice
        {
            get { return _exitPrice; }
            set { _exitPrice = value; }
        }

        private String _exitReason = "";
        [ColumnInfo(DisplayName = "Trade Status", SizeHint = "XXXXXXXXXXXX", Format = "exitreason")]
        public String ExitReason
        {
            get { return _exitReason; }
            set { _exitReason = value; }
        }

        /// <summary>
        /// Direction defaults to long and decides the sign of every change, distance and percent
        /// computation below.
        /// </summary>
        private bool _isLong = true;
        [ColumnInfo(DisplayName = "L/S", SizeHint = "LONGXX", Format = "longshort")]
        public bool IsLong
        {
            get { return _isLong; }
            set { _isLong = value; }
        }

        [ColumnInfo(DisplayName = "Entry Price", SizeHint = "XXXXX.XX", Format = "2")]
        public double EntryPrice { get; set; }

        [ColumnInfo(Format = "profit", SizeHint = "XX.XX", DisplayName = "Change from Entry $")]
        public Double ChangeFromEntry
        {
            get
            {
                // For a long trade, a last price at or below the stop is treated as stopped out,
                // so the change is measured from the stop instead. Example: entry 50, stop 49,
                // last 48 gives 49 - 50 = -1, not -2. With no last price the result is 0.
                if (IsLong && _lastPrice != null)
                {
                    if (_stopPrice != null && _stopPrice.Value >= _lastPrice.Value)
                        return _stopPrice.Value - EntryPrice;
                    return _lastPrice.Value - EntryPrice;
                }
                // Mirror for shorts: a last price at or above the stop uses the stop, and gains
                // are entry minus price. Example: entry 50, stop 52, last 53 gives 50 - 52 = -2.
                if (!IsLong && _lastPrice != null)
                {
                    if (_stopPrice != null && _stopPrice.Value <= _lastPrice.Value)
                        return ((double)EntryPrice) - _stopPrice.Value;
                    return ((double)EntryPrice) - (_lastPrice.Value);
                }
                return 0;

            }
        }

        [ColumnInfo(Format = "profit", SizeHint = "XX.XX", DisplayName = "Change from Entry %")]
        public Double ChangeFromEntryPercent
        {
            get
            {
                // Same choice between stop and last price as ChangeFromEntry, scaled by the entry
                // price to a percent: entry 50, stop 49, last 48 gives (49 - 50) / 50 * 100 = -2.
                if (IsLong && _lastPrice != null)
                {
                    if (_stopPrice != null && _stopPrice.Value >= _lastPrice.Value)
                        return ((_stopPrice.Value - EntryPrice) / EntryPrice) * 100;
                    return ((_lastPrice.Value - EntryPrice) / EntryPrice) * 100;
                }
                if (!IsLong && _lastPrice != null)
                {
                    if (_stopPrice != null && _stopPrice.Value <= _lastPrice.Value)
                        return ((((double)EntryPrice) - _stopPrice.Value) / EntryPrice) * 100;
                    return (((EntryPrice - (_lastPrice.Value)) / EntryPrice) * 100);
                }
                return 0;

            }
        }

        private Double? _stopPrice = null;
        [ColumnInfo(DisplayName = "Stop Price", SizeHint = "XXXXX.XX", Format = "2")]
        public Double? StopPrice
        {
            get { return _stopPrice; }
            set { _stopPrice = value; }
        }

        private Double? _smartStop = null;
        [ColumnInfo(DisplayName = "Smart Stop", SizeHint = "XXXXX.XX", Format = "2")]
        public Double? SmartStop
        {
            get { return _smartStop; }
            set { _smartStop = value; }
        }

        private DateTime? _timeStop = null;
        [ColumnInfo(DisplayName = "Time Stop", SizeHint = "XXXXXXXXXXXXXXXXX", Format = "t")]
        public DateTime? TimeStop
        {
            get { return _timeStop; }
            set { _timeStop = value; }
        }

        [ColumnInfo(DisplayName = "Time Until Time Exit", SizeHint = "XXXXXXXXXXXXXXXXX", Format = "relativetime")]
        public DateTime? TimeUntilTimeStop
        {
            // Returns the same stored time as TimeStop; only the column format differs, so the
            // time stop can be shown both as a clock time and in relative-time form.
            get { return _timeStop; }
        }

        private Double? _lastPrice = null;
        [ColumnInfo(DisplayName = "Last Price", SizeHint = "XXXXXXXXX", Format = "nonexitstopped")]
        public Double? LastPrice
        {
            get { return _lastPrice; }
            set { _lastPrice = value; }
        }

        private Double? _profitChange15 = null;
        [ColumnInfo(DisplayName = "Profit Change Last 15", SizeHint = "XXXXXXXXX", Format = "dollars")]
        public Double? ProfitChange15
        {
            // The stored value is per share, and the getter multiplies by Shares on each read, so
            // 0.10 with 200 shares reads as 20. A null stored value stays null. ToRowData stores
            // the per-share field, not this product.
            get { return _profitChange15 * Shares; }
            set { _profitChange15 = value; }
        }

        private Double? _profitChange5 = null;
        [ColumnInfo(DisplayName = "Profit Change Last 5", SizeHint = "XXXXXXXXX", Format = "dollars")]
        public Double? ProfitChange5
        {
            // Per-share value scaled by Shares on read, like ProfitChange15.
            get { return _profitChange5 * Shares; }
            set { _profitChange5 = value; }
        }

        private Double? _fullRiskProfit = null;
        [ColumnInfo(DisplayName = "Profit", SizeHint = "XXXXXXXXX", Format = "dollars")]
        public Double? FullRiskProfit
        {
            get { return _fullRiskProfit; }
            set { _fullRiskProfit = value; }
        }

        [ColumnInfo(DisplayName = "Profit Percent", SizeHint = "XXXXXXXXX", Format = "percent")]
        public Double? FullRiskProfitPercent
        {
            // FullRiskProfit as a percent of the position cost EntryPrice * Shares: 50 profit on
            // 100 shares entered at 25 gives 50 / 2500 * 100 = 2. A null profit gives null through
            // lifted nullable arithmetic.
            get { return (FullRiskProfit / (EntryPrice * Shares)) * 100; }
        }

        [ColumnInfo(DisplayName = "Profit Basis Points", SizeHint = "XXXXXXXXX", Format = "0")]
        public Double? ProfitBasisPoints
        {
            // Divides the profit by a single entry price, not by the position cost, then
            // multiplies by 10,000: 0.25 on an entry of 50 gives 0.005 * 10000 = 50 basis points.
            // Null when no profit is set.
            get { if (_fullRiskProfit != null) return ((_fullRiskProfit / EntryPrice) * 100) * 100; return null; }
        }

        private Double? _maxProfit = null;
        [ColumnInfo(DisplayName = "Max Profit", SizeHint = "XXXXXXXXX", Format = "dollars")]
        public Double? MaxProfit
        {
            get { return _maxProfit; }
            set { _maxProfit = value; }
        }

        private DateTime? _maxProfitTime = null;
        [ColumnInfo(DisplayName = "Max Profit Time", SizeHint = "XXXXXXXXX", Format = "relativetime")]
        public DateTime? MaxProfitTime
        {
            get { return _maxProfitTime; }
            set { _maxProfitTime = value; }
        }

        [ColumnInfo(DisplayName = "Max Profit Time of Day", SizeHint = "XXXXXXXXX", Format = "t")]
        public DateTime? MaxProfitTimeOfDay
        {
            // Same stored time as MaxProfitTime, shown under a clock-time format instead of a
            // relative one.
            get { return _maxProfitTime; }
        }

        [ColumnInfo(DisplayName = "Distance from Max Profit", SizeHint = "XXXXXXXXX", Format = "2")]
        public Double? DistanceFromMaxProfit
        {
            get
            {
                // Positive while the current profit is below its recorded maximum: max 120 and
                // current 80 gives 40. Null unless both values are known.
                if (_maxProfit != null && _fullRiskProfit != null)
                    return _maxProfit - _fullRiskProfit;
                else
                    return null;
            }
        }

        private Double? _minProfit = null;
        [ColumnInfo(DisplayName = "Min Profit", SizeHint = "XXXXXXXXX", Format = "dollars")]
        public Double? MinProfit
        {
            get { return _minProfit; }
            set { _minProfit = value; }
        }

        private DateTime? _minProfitTime = null;
        [ColumnInfo(DisplayName = "Min Profit Time", SizeHint = "XXXXXXXXX", Format = "relativetime")]
        public DateTime? MinProfitTime
        {
            get { return _minProfitTime; }
            set { _minProfitTime = value; }
        }

        [ColumnInfo(DisplayName = "Min Profit Time of Day", SizeHint = "XXXXXXXXX", Format = "t")]
        public DateTime? MinProfitTimeOfDay
        {
            get { return _minProfitTime; }
        }

        [ColumnInfo(DisplayName = "Distance from Min Profit", SizeHint = "XXXXXXXXX", Format = "dollars")]
        public Double? DistanceFromMinProfit
        {
            get
            {
                // Minimum minus current, so the result is negative while the current profit is
                // above the recorded minimum: min -30 and current 10 gives -40.
                if (_minProfit != null && _fullRiskProfit != null)
                    return _minProfit - _fullRiskProfit;
                else
                    return null;
            }
        }

        [ColumnInfo(DisplayName = "Distance from Stop Price", SizeHint = "XXXXXXXXX", Format = "dollars")]
        public Double? DistanceFromStopPrice
        {
            get
            {
                if (_stopPrice != null && _lastPrice != null)
                {
                    // Signed so that a positive result means price has not yet reached the stop:
                    // long at 51 with a stop of 49 gives 2, and short at 51 with a stop of 53 also
                    // gives 2.
                    if (_isLong)
                        return LastPrice - StopPrice;
                    else
                        return StopPrice - LastPrice;
                }
                else
                    return null;
            }
        }

        [ColumnInfo(DisplayName = "Percent to Stop Price", SizeHint = "XXXXXXXXX", Format = "cone")]
        public Double? PercentToStopPrice
        {
            get
            {
                if (_stopPrice != null && _lastPrice != null)
                {
                    // The distance from entry to stop is the 100% unit. It is floored at 0.01 so
                    // that a stop placed at the entry price cannot divide by zero.
                    double range = System.Math.Abs(EntryPrice - (_stopPrice.Value));
                    if (range < 0.01) range = 0.01;
                    // Open trades are measured at the last price and closed ones at the exit
                    // price. The result is 0 at entry and 100 at the stop: long entry 50, stop 48
                    // (range 2), last 49 gives (48 - 49) / 2 * 100 + 100 = 50. Above 100 means
                    // price has passed the stop, and below 0 means it has moved past entry in the
                    // trade's favour.
                    if (IsOpen)
                    {
                        if (_isLong)
                            return ((((StopPrice - LastPrice) / range) * 100) + 100);
                        else
                            return ((((LastPrice - StopPrice) / range) * 100) + 100);
                    }
                    else
                    {
                        if (_isLong)
                            return ((((StopPrice - ExitPrice) / range) * 100) + 100);
                        else
                            return ((((ExitPrice - StopPrice) / range) * 100) + 100);
                    }
                        
                }
                else
                    return null;
            }
        }

        [ColumnInfo(DisplayName = "Open Profit", SizeHint = "XXXXXXXXX", Format = "dollars")]
        public Double? OpenProfit
        {
            // The whole FullRiskProfit counts as open until ExitTime is set; after that this reads
            // 0 and ClosedProfit carries the value, so exactly one of the two holds each trade's
            // profit.
            get { if (ExitTime == null) return _fullRiskProfit; return 0; }
        }

        [ColumnInfo(DisplayName = "Closed Profit", SizeHint = "XXXXXXXXX", Format = "dollars")]
        public Double? ClosedProfit
        {
            // Complement of OpenProfit: the profit shows here only once ExitTime is set.
            get { if (ExitTime != null) return _fullRiskProfit; return 0; }
        }

        private DateTime? _dataLastUpdated = null;
        [ColumnInfo(DisplayName = "Data Last Updated", Format = "relativetime", DefaultVisible = false, RealTimeUpdates = true)]
        public DateTime? DataLastUpdated
        {
            get { return _dataLastUpdated; }
            set { _dataLastUpdated = value; }
        }

        [ColumnInfo(DisplayName = "Today Performance", Format = "thermograph", SizeHint = "XXXXXXXXXXXXXXXXXXXXXXX", DefaultVisible=true)]
        public Thermograph TodayPerformanceFullRisk { get; set; }


        private Boolean _isNew = false;
        [System.ComponentModel.Browsable(false)]        
        public bool IsNew
        {
            get { return _isNew; }
            set { _isNew = value; }
        }

        private Boolean _isNewReenter = false;
        [System.ComponentModel.Browsable(false)]
        public bool IsNewReenter
        {
            get { return _isNewReenter; }
            set { _isNewReenter = value; }
        }

        private int _tradeZone = 0;
        [System.ComponentModel.Browsable(false)]
        public int TradeZone
        {
            get { return _tradeZone; }
            set { _tradeZone = value; }
        }

        private DateTime? _reenterTime = null;
        [ColumnInfo(DisplayName = "Reentry Time", SizeHint = "XXXXX.XX", Format = "t")]
        public DateTime? ReenterTime
        {
            get { return _reenterTime; }
            set { _reenterTime = value; }
        }

        private Double? _reenterPrice = null;
        [ColumnInfo(DisplayName = "Reentry Price", SizeHint = "XXXXX.XX", Format = "2")]
        public Double? ReenterPrice
        {
            get 
            {
                // The reentry price reads as null until a reentry time is recorded, whatever value
                // was stored.
                if (_reenterTime == null)
                    return null;
                return _reenterPrice; 
            }
            set { _reenterPrice = value; }
        }

        private Double? _reenterStopPrice = null;
        [ColumnInfo(DisplayName = "Reentry Stop Price", SizeHint = "XXXXX.XX", Format = "2")]
        public Double? ReenterStopPrice
        {
            get
            {
                // Same gating on ReenterTime as ReenterPrice.
                if (_reenterTime == null)
                    return null;
                return _reenterStopPrice; 
            }
            set { _reenterStopPrice = value; }
        }

        private Double? _changeFromTheClose = null;
        [ColumnInfo(DisplayName = "Change from the Close $", Units = "$", Format = "2",
             SizeHint = "XXXXX.XX", MaxForColor = 1, MinForColor = -1, MidForColor = 0)]
        public Double? ChangeFromTheClose
        {
            get { return _changeFromTheClose; }
            set { _changeFromTheClose = value; }
        }

        private Double? _changeFromTheClosePercent = null;
        [ColumnInfo(DisplayName = "Change from the Close %", Units = "%", Format = "2",
            SizeHint = "XXXXX.XX", MaxForColor = 4, MinForColor = -4, MidForColor = 0)]
        public Double? ChangeFromTheClosePercent
        {
            get { return _changeFromTheClosePercent; }
            set { _changeFromTheClosePercent = value; }
        }

        [ColumnInfo(DisplayName = "Shares", SizeHint = "XXXXX.XX", Format = "0")]
        public int Shares { get; set; }

        #region Member Variable(s)
        /// <summary>
        /// A single RowData is reused by every ToRowData call and returned each time, so a caller
        /// holding an earlier result sees it refilled by the next call.
        /// </summary>
        private RowData _rowData = new RowData();
        #endregion

        public StrategyTrade()
        {
            
        }

        private bool _refreshing = false;
        public RowData ToRowData()
        {
            // Re-entrancy guard: if a getter read below leads back into ToRowData during the
            // refill, the partly filled row is returned instead of being cleared mid-build.
            if (_refreshing == true)
                return _rowData;

            _refreshing = true;
            // Cleared first so that each Add below starts from an empty collection and every key
            // appears once per build.
            _rowData.Data.Clear();
            _rowData.Data.Add("Symbol", _symbol);
            _rowData.Data.Add("EntryTime", _entryTime);
            _rowData.Data.Add("StrategyName", StrategyName);
            _rowData.Data.Add("IsLong", _isLong);
            _rowData.Data.Add("EntryPrice", this.EntryPrice);
            _rowData.Data.Add("ChangeFromTheClose", this.ChangeFromTheClose);
            _rowData.Data.Add("ChangeFromTheClosePercent", this.ChangeFromTheClosePercent);
            _rowData.Data.Add("ChangeFromEntry", this.ChangeFromEntry);
            _rowData.Data.Add("ChangeFromEntryPercent", this.ChangeFromEntryPercent);
            // SignalPrice is filled with the entry price; the trade holds no separate signal
            // value.
            _rowData.Data.Add("SignalPrice", this.EntryPrice);
            _rowData.Data.Add("Shares", this.Shares);
            _rowData.Data.Add("ExitTime", _exitTime);
            _rowData.Data.Add("ExitPrice", _exitPrice);
            _rowData.Data.Add("ExitReason", _exitReason);
            _rowData.Data.Add("StopPrice", _stopPrice);
            _rowData.Data.Add("TimeStop", _timeStop);
            _rowData.Data.Add("TimeUntilTimeStop", this.TimeUntilTimeStop);
            _rowData.Data.Add("SmartStop", _smartStop);
            // The raw per-share changes are stored here, not the Shares-scaled values that the
            // ProfitChange15 and ProfitChange5 properties return.
            _rowData.Data.Add("ProfitChange15", _profitChange15);
            _rowData.Data.Add("ProfitChange5", _profitChange5);
            _rowData.Data.Add("FullRiskProfit", _fullRiskProfit);
            _rowData.Data.Add("FullRiskProfitPercent", this.FullRiskProfitPercent);
            _rowData.Data.Add("ProfitBasisPoints", this.ProfitBasisPoints);
            _rowData.Data.Add("MaxProfit", _maxProfit);
            _rowData.Data.Add("MaxProfitTime", _maxProfitTime);
            _rowData.Data.Add("MaxProfitTimeOfDay", this.MaxProfitTimeOfDay);
            _rowData.Data.Add("DistanceFromMaxProfit", this.DistanceFromMaxProfit);
            _rowData.Data.Add("MinProfit", _minProfit);
            _rowData.Data.Add("MinProfitTime", _minProfitTime);
            _rowData.Data.Add("MinProfitTimeOfDay", this.MinProfitTimeOfDay);
            _rowData.Data.Add("DistanceFromMinProfit", this.DistanceFromMinProfit);
            _rowData.Data.Add("DistanceFromStopPrice", this.DistanceFromStopPrice);            
            _rowData.Data.Add("ClosedProfit", ClosedProfit);
            _rowData.Data.Add("LastPrice", _lastPrice);
            _rowData.Data.Add("OpenProfit", OpenProfit);
            _rowData.Data.Add("DataLastUpdated", _dataLastUpdated);
            _rowData.Data.Add("TodayPerformanceFullRisk", this.TodayPerformanceFullRisk);
            _rowData.Data.Add("PercentToStopPrice", this.PercentToStopPrice);
            _rowData.Data.Add("ReenterTime", this.ReenterTime);
            _rowData.Data.Add("ReenterPrice", this.ReenterPrice);
            _rowData.Data.Add("ReenterStopPrice", this.ReenterStopPrice);
            _rowData.Data.Add("ID", _id);
            _rowData.Data.Add("IsNew", _isNew);
            _rowData.Data.Add("IsNewReenter", _isNewReenter);
            // Constant flags mark this row as a trade and as an AI trade, next to the zone number
            // stored under TRADE_ZONE.
            _rowData.Data.Add("IS_TRADE", 1);
            _rowData.Data.Add("TRADE_ZONE", _tradeZone);
            _rowData.Data.Add("IS_AI_TRADE", 1);
            _rowData.Data.Add("SegmentName", SegmentName);
            _rowData.Data.Add("SegmentCode", SegmentCode);
            // The trade itself travels with the row under the "object" key, so code holding only
            // the row can reach back to this instance.
            _rowData.Data.Add("object", this);
            _refreshing = false;

            return _rowData;
        }

        public override bool Equals(object obj)
        {
            if (obj == null)
                return false;

            StrategyTrade other = obj as StrategyTrade;

            if (other == null)
                return false;

            // Equality needs both ID and Symbol to match; string == compares contents, not
            // references.
            if (_id == other.ID && _symbol == other.Symbol)
                return true;

            return false;
        }

        public override int GetHashCode()
        {
            // Hashes only the ID. Equal trades share an ID and therefore a hash, which keeps this
            // consistent with Equals.
            return _id.GetHashCode();
        }
    }
}
