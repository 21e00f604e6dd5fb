/*
 * Describes one row of long-term strategy trade results for a grid. It has nineteen properties,
 * each backed by a private field and tagged with ColumnInfo giving a display name, size hint text,
 * optional format and default visibility. The accessors only read and write their fields, and no
 * value is computed or checked here. Any consistency between the entry, change and high/low
 * figures therefore depends on whoever fills the object.
 */
using System;

namespace CyleNia.TIProGUI
{
    public class LongTermStrategyTrade
    {
        /// <summary>
        /// Strings start empty rather than null and DateTime fields start at DateTime.MinValue. The
        /// nullable numbers start as null, so an unset price or count can be told apart from zero.
        /// </summary>
        private string _symbol = "";
        private string _type = "";
        private DateTime _date;
        private bool? _isLong;
        private double? _last;
        private DateTime _entryDate;
        private double? _entryPrice;
        private double? _totalChange;
        private double? _totalChangePercent;
        private double? _high;
        private double? _low;
        private double? _previousHigh;
        private double? _previousLow;
        private DateTime _previousHighDate;
        private DateTime _previousLowDate;
        private int? _daysProfitable;
        private int? _totalDays;
        private double? _mfe;
        private double? _mae;

        /// <summary>
        /// The first nine columns, from Signal Time to Total Change %, are marked DefaultVisible =
        /// true, and the ten after them are false.
        /// </summary>
        [ColumnInfo(DisplayName = "Signal Time", SizeHint = "XX/XX/XXXX XX:XX:XX", Format = "t", DefaultVisible = true)]
        public DateTime Date
        {
            get => _date;
            set => _date = value;
        }

        /// <summary>
        /// Nullable, so a row can carry no direction at all. It is the only column with the
        /// "longshort" format.
        /// </summary>
        [ColumnInfo(DisplayName = "L/S", SizeHint = "Short", Format = "longshort", DefaultVisible = true)]
        public bool? Long
        {
            get => _isLong;
            set => _isLong = value;
        }

        [ColumnInfo(DisplayName = "Symbol", SizeHint = "GOOGLXX", DefaultVisible = true)]
        public string Symbol
        {
            get => _symbol;
            set => _symbol = value;
        }

        [ColumnInfo(DisplayName = "Type", SizeHint = "XXXXXXXXXXXXXXX", DefaultVisible = true)]
        public string Type
        {
            get => _type;
            set => _type = value;
        }

        /// <summary>
        /// The display name is "Signal Price" even though the property is Last, so a column must be
        /// matched by the right one of the two.
        /// </summary>
        [ColumnInfo(DisplayName = "Signal Price", SizeHint = "XXXXX.XX", Format = "p", DefaultVisible = true)]
        public double? Last
        {
            get => _last;
            set => _last = value;
        }
                 
        /// <summary>
        /// Like the other DateTime properties, EntryDate is not nullable, so an entry never set
        /// reads as DateTime.MinValue rather than as empty.
        /// </summary>
        [ColumnInfo(DisplayName = "Entry Date", SizeHint = "mm/DD/yyyy", Format = "shortdate", DefaultVisible = true)]
        public DateTime EntryDate
        {
            get => _entryDate;
            set => _entryDate = value;
        }

        [ColumnInfo(DisplayName = "Entry Price", SizeHint = "XXXXX.XX", Format = "p", DefaultVisible = true)]
        public double? EntryPrice
        {
            get => _entryPrice;
            set => _entryPrice = value;
        }

        [ColumnInfo(DisplayName = "Total Change $", SizeHint = "XXXXX.XX", Format = "p", DefaultVisible = true)]
        public double? TotalChange
        {
            get => _totalChange;
            set => _totalChange = value;
        }

        /// <summary>
        /// Uses format "2" where the dollar columns use "p", so the percent figure is formatted
        /// differently from the prices.
        /// </summary>
        [ColumnInfo(DisplayName = "Total Change %", SizeHint = "XXXXX.XX", Format = "2", DefaultVisible = true)]
        public double? TotalChangePercent
        {
            get => _totalChangePercent;
            set => _totalChangePercent = value;
        }

        /// <summary>
        /// High, Low and their Previous counterparts are hidden by default and share the price
        /// format "p".
        /// </summary>
        [ColumnInfo(DisplayName = "High", SizeHint = "XXXXX.XX", Format = "p", DefaultVisible = false)]
        public double? High
        {
            get => _high;
            set => _high = value;
        }

        [ColumnInfo(DisplayName = "Low", SizeHint = "XXXXX.XX", Format = "p", DefaultVisible = false)]
        public double? Low
        {
            get => _low;
            set => _low = value;
        }
        
        [ColumnInfo(DisplayName = "Previous High", SizeHint = "XXXXX.XX", Format = "p", DefaultVisible = false)]
        public double? PreviousHigh
        {
            get => _previousHigh;
            set => _previousHigh = value;
        }

        [ColumnInfo(DisplayName = "Previous Low", SizeHint = "XXXXX.XX", Format = "p", DefaultVisible = false)]
        public double? PreviousLow
        {
            get => _previousLow;
            set => _previousLow = value;
        }

        /// <summary>
        /// The two previous-extreme dates are non-nullable like EntryDate, so an unknown date shows
        /// as DateTime.MinValue.
        /// </summary>
        [ColumnInfo(DisplayName = "Previous High Date", SizeHint = "mm/DD/yyyy", Format = "shortdate", DefaultVisible = false)]
        public DateTime PreviousHighDate
        {
            get => _previousHighDate;
            set => _previousHighDate = value;
        }
        [ColumnInfo(DisplayName = "Previous Low Date", SizeHint = "mm/DD/yyyy", Format = "shortdate", DefaultVisible = false)]
        public DateTime PreviousLowDate
        {
            get => _previousLowDate;
            set => _previousLowDate = value;
        }

        /// <summary>
        /// The two day counts are nullable ints with format "0" and are hidden by default.
        /// </summary>
        [ColumnInfo(DisplayName = "Days Profitable", SizeHint = "XXXXX", Format = "0", DefaultVisible = false)]
        public int? DaysProfitable
        {
            get => _daysProfitable;
            set => _daysProfitable = value;
        }

        [ColumnInfo(DisplayName = "Total Days", SizeHint = "XXXXX", Format = "0", DefaultVisible = false)]
        public int? TotalDays
        {
            get => _totalDays;
            set => _totalDays = value;
        }

        /// <summary>
        /// MFE and MAE are hidden by default and use the price format "p".
        /// </summary>
        [ColumnInfo(DisplayName = "MFE", SizeHint = "XXXXX.XX", Format = "p", DefaultVisible = false)]
        public double? MFE
        {
            get => _mfe;
            set => _mfe = value;
        }

        [ColumnInfo(DisplayName = "MAE", SizeHint = "XXXXX.XX", Format = "p", DefaultVisible = false)]
        public double? MAE
        {
            get => _mae;
            set => _mae = value;
        }
    }
}
