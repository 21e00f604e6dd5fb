/*
 * LimitAlert holds one price alert on a symbol: the alert price, whether price must rise or fall
 * to reach it (IsLong), the side taken afterwards (LongAfter), an optional expiry, an invalidation
 * price and a trigger time, plus status and notes. Market fields such as current price,
 * volatility, volume and change from the close are set from outside. Several properties are
 * computed from those fields on every read. ToRowData flattens stored and computed values into a
 * keyed RowData for display, and each property's ColumnInfo attribute carries its column name,
 * format and size hint. Save and Restore write and read the alert's own settings on an XML node
 * but not its market data, and equality and hashing use Id alone.
 */
using System;
using System.ComponentModel;
using System.Linq;
using CyleNia.MiscSupport;
using CyleNia.ZenbeLio;
using CyleNia.XML;

namespace CyleNia.TIProGUI.LimitAlerts
{
    public class LimitAlert
    {
        /// <summary>
        /// GetHashCode calls Id.GetHashCode, so the empty-string default keeps a new alert
        /// hashable; Id must stay non-null while the alert sits in a hash-based collection.
        /// </summary>
        string _id = "";
        string _clientId = "";
        string _symbol = "";
        double _price;
        /// <summary>
        /// True by default, so a new or partly restored alert fires on a rise and reports Long.
        /// </summary>
        bool _isLong = true;
        bool _longAfter = true;
        bool _afterHours = true;
        DateTime? _expires;
        DateTime? _triggered;
        string _status = "";
        /// <summary>
        /// Construction time is the fallback for Created and Updated; Restore replaces it only when
        /// the XML holds a positive time that ServerFormats can parse.
        /// </summary>
        DateTime _created = ServerFormats.Now;
        DateTime _updated = ServerFormats.Now;
        double? _invalidPrice;
        string _notes = "";
        /// <summary>
        /// Raw strategy name as set; the matching display title in the next field is derived only
        /// inside the MoneyMachineStrategy setter.
        /// </summary>
        string _moneyMachineStrategy = "";
        string _moneyMachineStrategyTitle = "";
        string _companyName = "";
        /// <summary>
        /// Null means no quote has arrived yet; every price-based computed property then returns
        /// null instead of a number.
        /// </summary>
        double? _currentPrice;
        double? _volatility;
        double? _relativeVolume;
        int? _todayVolume;
        double? _changeFromTheClose;
        double? _changeFromTheClosePercent;

        /// <summary>
        /// Browsable(false) hides this property from designer-style property grids, but ToRowData
        /// still publishes it under the key "Id".
        /// </summary>
        [Browsable(false)]
        public string Id
        {
            get
            {
                return _id;
            }
            set
            {
                _id = value;
            }
        }

        [Browsable(false)]
        public string ClientId
        {
            get
            {
                return _clientId;
            }
            set
            {
                _clientId = value;
            }
        }

        [ColumnInfo(DisplayName = "Symbol", SizeHint = "GOOGLXX", DefaultVisible = true)]
        public string Symbol
        {
            get
            {
                return _symbol;
            }
            set
            {
                _symbol = value;
            }        
        }

        [ColumnInfo(DisplayName = "Alert Price", Format = "2", SizeHint = "XXXXX.XX")]
        public double Price
        {
            get
            {
                return _price;
            }
            set
            {
                _price = value;
            }        
        }

        /// <summary>
        /// True means the alert waits for price to rise to Price, false for a fall, as
        /// ToFriendlyString spells out; it also sets the sign of DistanceFromAlert.
        /// </summary>
        [ColumnInfo(DisplayName = "From Above/Below", Format = "limitalertdirection", SizeHint = "FROM ABOVEXXX")]
        public bool IsLong
        {
            get
            {
                return _isLong;
            }
            set
            {
                _isLong = value;
            }         
        }

        /// <summary>
        /// Side reported once the alert fires; it sets the sign of DollarsSinceTriggered and the
        /// "Long"/"Short" word in ToFriendlyString.
        /// </summary>
        [ColumnInfo(DisplayName = "Side", Format = "longshort", SizeHint = "SHORTXXX")]
        public bool LongAfter
        {
            get
            {
                return _longAfter;
            }
            set
            {
                _longAfter = value;
            }          
        }

        /// <summary>
        /// Free-form text; nothing here checks its value, and ToFriendlyString appends it in
        /// parentheses.
        /// </summary>
        [ColumnInfo(DisplayName = "Status", SizeHint = "INVALIDATEDXXX", Format = "limitalertstatus")]
        public string Status
        {
            get
            {
                return _status;
            }
            set
            {
                _status = value;
            }            
        }

        [ColumnInfo(DisplayName = "Triggered", Format = "t", SizeHint = "XX/XX/XXXX XX:XX:XX")]
        public DateTime? Triggered
        {
            get
            {
                return _triggered;
            }
            set
            {
                _triggered = value;
            }       
        }

        [ColumnInfo(DisplayName = "Expires", Format = "t", SizeHint = "XX/XX/XXXX XX:XX:XX")]
        public DateTime? Expires
        {
            get
            {
                return _expires;
            }
            set
            {
                _expires = value;
            }    
        }

        [ColumnInfo(DisplayName = "After Hours", Format = "onoff", SizeHint = "ONOFFXXX")]
        public bool AfterHours
        {
            get
            {
                return _afterHours;
            }
            set
            {
                _afterHours = value;
            }           
        }

        [ColumnInfo(DisplayName = "Created", Format = "t", SizeHint = "XX/XX/XXXX XX:XX:XX")]
        public DateTime Created
        {
            get
            {
                return _created;
            }
            set
            {
                _created = value;
            }         
        }

        [ColumnInfo(DisplayName = "Updated", Format = "t", SizeHint = "XX/XX/XXXX XX:XX:XX")]
        public DateTime Updated
        {
            get
            {
                return _updated;
            }
            set
            {
                _updated = value;
            }            
        }

        [ColumnInfo(DisplayName = "Invalid Price", Format = "2", SizeHint = "XXXXX.XX")]
        public double? InvalidPrice
        {
            get
            {
                return _invalidPrice;
            }
            set
            {
                _invalidPrice = value;
            }         
        }

        [ColumnInfo(DisplayName = "Notes", SizeHint = "XXXXXXXXXXXXXXXXXXXXXXXXXXXXX")]
        public string Notes
        {
            get
            {
                return _notes;
            }
            set
            {
                _notes = value;
            }
        }

        /// <summary>
        /// The getter returns the raw name while ToRowData publishes the title, so the grid shows
        /// the title under the "MoneyMachineStrategy" key.
        /// </summary>
        [ColumnInfo(DisplayName = "Money Machine Strategy", SizeHint = "XXXXXXXXXXXXXXXXXXXX")]
        public string MoneyMachineStrategy
        {
            get
            {
                return _moneyMachineStrategy;
            }
            set
            {
                _moneyMachineStrategy = value;
                // Null or empty clears the title; "ONLY_LONG" maps to "Only Long" and "ONLY_SHORT"
                // to "Only Short" without a lookup.
                if (string.IsNullOrEmpty(_moneyMachineStrategy))
                {
                    _moneyMachineStrategyTitle = "";
                }
                else if (_moneyMachineStrategy == "ONLY_LONG")
                {
                    _moneyMachineStrategyTitle = "Only Long";
                }
                else if (_moneyMachineStrategy == "ONLY_SHORT")
                {
                    _moneyMachineStrategyTitle = "Only Short";
                }
                else
                {
                    // Any other name is looked up by RuleName in the global trading rules; no
                    // match gives an empty title. The title is not refreshed if the rule list
                    // changes after this setter runs.
                    var match = GlobalDataSettings.MoneyMachineTradingRules.Find(x => x.RuleName == _moneyMachineStrategy);
                    _moneyMachineStrategyTitle = match != null ? match.RuleTitle : "";
                }
            }
        }

        [ColumnInfo(DisplayName = "Current Price", Format = "2", SizeHint = "XXXXX.XX")]
        public double? CurrentPrice
        {
            get
            {
                return _currentPrice;
            }
            set
            {
                _currentPrice = value;
            }
        }

        /// <summary>
        /// Positive while price still has to move toward the alert. Example: IsLong, Price 50,
        /// current 48 gives 2; not IsLong, Price 50, current 52 also gives 2. A negative value
        /// means price has already passed the alert level.
        /// </summary>
        [ColumnInfo(DisplayName = "Dollars from Alert", Format = "2", SizeHint = "XXXXX.XX", RealTimeUpdates = true)]
        public double? DistanceFromAlert
        {
            get
            {
                if (_currentPrice.HasValue)
                {
                    if (_isLong)
                    {
                        return _price - _currentPrice.Value;
                    }
                    else
                    {
                        return _currentPrice.Value - _price;
                    }
                }
                else
                {
                    return null;
                }
            }
        }

        /// <summary>
        /// Measured from the alert price, not from the price at the trigger time. Example:
        /// LongAfter, Price 50, current 53 gives 3; a short side gives -3. It is null until the
        /// alert is triggered and a current price is known.
        /// </summary>
        [ColumnInfo(DisplayName = "Dollars Since Triggered", Format = "2", SizeHint = "XXXXX.XX", RealTimeUpdates = true)]
        public double? DollarsSinceTriggered
        {
            get
            {
                if (_triggered.HasValue && _currentPrice.HasValue)
                {
                    if (_longAfter)
                    {
                        return _currentPrice.Value - _price;
                    }
                    else
                    {
                        return _price - _currentPrice.Value;
                    }
                }
                else
                {
                    return null;
                }
            }
        }

        [ColumnInfo(DisplayName = "Percent Since Triggered", Format = "2", SizeHint = "XXXXX.XX", RealTimeUpdates = true)]
        public double? PercentSinceTriggered
        {
            get
            {
                // Example: 3 dollars since triggered at Price 50 gives 3 / 50 * 100 = 6. A Price
                // of 0 yields infinity or NaN from double division, not an exception.
                if (_triggered.HasValue && DollarsSinceTriggered.HasValue)
                {
                    return (DollarsSinceTriggered / _price) * 100;
                }
                else
                {
                    return null;
                }
            }
        }

        [ColumnInfo(DisplayName = "Percent from Alert", Format = "2", SizeHint = "XXXXX.XX", RealTimeUpdates = true)]
        public double? PercentFromAlert
        {
            get
            {
                if (DistanceFromAlert.HasValue)
                {
                    // Same division by Price as above: a distance of 2 at Price 50 gives 4
                    // percent.
                    return (DistanceFromAlert / _price) * 100;
                }
                else
                {
                    return null;
                }
            }
        }

        [ColumnInfo(DisplayName = "Volatility Bars from Alert", Format = "2", SizeHint = "XXXXX.XX")]
        public double? VolatilityBarsFromAlert
        {
            get
            {
                // Expresses the distance in units of volatility: a distance of 2 with volatility
                // 0.5 gives 4 bars. Either input being null gives null.
                if (DistanceFromAlert.HasValue && _volatility.HasValue)
                {
                    return DistanceFromAlert / _volatility;
                }
                else
                {
                    return null;
                }
            }
        }

        /// <summary>
        /// MaxForColor, MinForColor and MidForColor here and on the next columns are passed to the
        /// column attribute for colouring; only the numbers are set here.
        /// </summary>
        [ColumnInfo(DisplayName = "Volatility", Format = "2", SizeHint = "XXXXX.XX", MaxForColor = 0.5d, MinForColor = -1d, MidForColor = 0)]
        public double? Volatility
        {
            get
            {
                return _volatility;
            }
            set
            {
                _volatility = value;
            }
        }

        [ColumnInfo(DisplayName = "Relative Volume", Format = "2", SizeHint = "XXXXX.XX", MaxForColor = 3, MinForColor = -1, MidForColor = 0)]
        public double? RelativeVolume
        {
            get
            {
                return _relativeVolume;
            }
            set
            {
                _relativeVolume = value;
            }
        }

        [ColumnInfo(DisplayName = "Today Volume", Format = "0", SizeHint = "XXX,XXX,XXX")]
        public int? TodayVolume
        {
            get
            {
                return _todayVolume;
            }
            set
            {
                _todayVolume = value;
            }
        }

        [ColumnInfo(DisplayName = "Change from the Close $", Units = "$", Format = "2", SizeHint = "XXXXX.XX", MaxForColor = 1, MinForColor = -1, MidForColor = 0)]
        public double? ChangeFromTheClose
        {
            get
            {
                return _changeFromTheClose;
            }
            set
            {
                _changeFromTheClose = value;
            }
        }

        [ColumnInfo(DisplayName = "Change from the Close %", Units = "%", Format = "2", SizeHint = "XXXXX.XX", MaxForColor = 4, MinForColor = -4, MidForColor = 0)]
        public double? ChangeFromTheClosePercent
        {
            get
            {
                return _changeFromTheClosePercent;
            }
            set
            {
                _changeFromTheClosePercent = value;
            }
        }

        [ColumnInfo(DisplayName = "Company Name", SizeHint = "XXXXXXXXXXXXXXXXXXXXXXXXXXXXX")]
        public string CompanyName
        {
            get { return _companyName; }
            set { _companyName = value; }
        }

        /// <summary>
        /// Both thermograph properties may be null; ToRowData adds them as they are.
        /// </summary>
        [ColumnInfo(DisplayName = "Daily Performance", SizeHint = "XXXXXXXXXXXXXXXXXXXXXXXXXXXXX", Format = "thermograph", RealTimeUpdates = true)]
        public Thermograph DailyPerformance { get; set; }

        [ColumnInfo(DisplayName = "Intraday Performance", SizeHint = "XXXXXXXXXXXXXXXXXXXXXXXXXXXXX", Format = "thermograph", RealTimeUpdates = true)]
        public Thermograph IntradayPerformance { get; set; }

        public LimitAlert()
        {

        }

        /// <summary>
        /// Computed values are taken at the moment of the call, so a row built before a market
        /// field changes keeps the old numbers until this is called again.
        /// </summary>
        public RowData ToRowData()
        {
            RowData data = new RowData();
            data.Data.Add("Symbol", _symbol);
            data.Data.Add("Price", _price);
            data.Data.Add("IsLong", _isLong);
            data.Data.Add("LongAfter", _longAfter);

            data.Data.Add("AfterHours", _afterHours);
            data.Data.Add("Expires", _expires);
            data.Data.Add("InvalidPrice", _invalidPrice);
            data.Data.Add("Triggered", _triggered);

            data.Data.Add("Created", _created);
            data.Data.Add("Updated", _updated);
            data.Data.Add("Status", _status);
            data.Data.Add("Notes", _notes);

            // The title, not the raw strategy name, goes under this key.
            data.Data.Add("MoneyMachineStrategy", _moneyMachineStrategyTitle);
            data.Data.Add("CurrentPrice", _currentPrice);
            data.Data.Add("DistanceFromAlert", DistanceFromAlert);
            data.Data.Add("DollarsSinceTriggered", DollarsSinceTriggered);
            data.Data.Add("PercentSinceTriggered", PercentSinceTriggered);
            data.Data.Add("PercentFromAlert", PercentFromAlert);
            data.Data.Add("Volatility", Volatility);
            data.Data.Add("VolatilityBarsFromAlert", VolatilityBarsFromAlert);
            data.Data.Add("RelativeVolume", RelativeVolume);
            data.Data.Add("TodayVolume", TodayVolume);
            data.Data.Add("ChangeFromTheClose", ChangeFromTheClose);
            data.Data.Add("ChangeFromTheClosePercent", ChangeFromTheClosePercent);
            data.Data.Add("CompanyName", _companyName);
            data.Data.Add("IntradayPerformance", IntradayPerformance);
            data.Data.Add("DailyPerformance", DailyPerformance);

            data.Data.Add("Id", _id);
            // The "object" entry carries the alert itself so that a consumer of the row can get
            // back to its source alert.
            data.Data.Add("object", this);

            return data;
        }

        /// <summary>
        /// Only the alert's own settings are written; Id, ClientId, strategy, company name and all
        /// market data are left out. Null Expires, InvalidPrice and Triggered are omitted rather
        /// than written as zero.
        /// </summary>
        public void Save(System.Xml.XmlNode description)
        {
            XmlHelper.SetProperty(description, "SYMBOL", _symbol);
            XmlHelper.SetProperty(description, "PRICE", _price);
            // The cast makes the argument's static type object, so overload resolution picks a
            // SetProperty overload that accepts object for the bool values.
            XmlHelper.SetProperty(description, "IS_LONG", (object)_isLong);
            XmlHelper.SetProperty(description, "LONG_AFTER", (object)_longAfter);

            XmlHelper.SetProperty(description, "AFTER_HOURS", (object)_afterHours);
            if (_expires.HasValue)
            {
                // Times are stored as the number ServerFormats.ToTimeT returns, and Restore reads
                // them back as an int.
                XmlHelper.SetProperty(description, "EXPIRES", ServerFormats.ToTimeT(_expires.Value));
            }
            if (_invalidPrice.HasValue)
            {
                XmlHelper.SetProperty(description, "INVALID_PRICE", _invalidPrice.Value);
            }
            if (_triggered.HasValue)
            {
                XmlHelper.SetProperty(description, "TRIGGERED", ServerFormats.ToTimeT(_triggered.Value));
            }

            XmlHelper.SetProperty(description, "CREATED", ServerFormats.ToTimeT(_created));
            XmlHelper.SetProperty(description, "UPDATED", ServerFormats.ToTimeT(_updated));
            XmlHelper.SetProperty(description, "STATUS", _status);
            XmlHelper.SetProperty(description, "NOTES", _notes);
        }

        /// <summary>
        /// Missing string and bool values fall back to the defaults given here. Nullable fields are
        /// assigned only when a usable value is found and are never reset to null, so restoring
        /// into an alert that already holds values keeps those values for any absent key.
        /// </summary>
        public void Restore(System.Xml.XmlNode description)
        {
            _symbol = XmlHelper.Property(description, "SYMBOL", "");
            _price = XmlHelper.Property(description, "PRICE", 0d);
            _isLong = XmlHelper.Property(description, "IS_LONG", true);
            _longAfter = XmlHelper.Property(description, "LONG_AFTER", true);

            _afterHours = XmlHelper.Property(description, "AFTER_HOURS", true);
            // A missing, zero or negative EXPIRES leaves _expires unchanged, and FromTimeT's
            // result is assigned even if it is null.
            if (XmlHelper.Property(description, "EXPIRES", 0) != 0)
            {
                var exp = XmlHelper.Property(description, "EXPIRES", 0);
                if (exp > 0)
                {                    
                    _expires = ServerFormats.FromTimeT(exp);
                }
            }
            // A stored invalidation price of exactly 0 is read the same as a missing one, so
            // InvalidPrice stays as it was.
            if (XmlHelper.Property(description, "INVALID_PRICE", 0d) != 0d)
            {
                _invalidPrice = XmlHelper.Property(description, "INVALID_PRICE", 0d);
            }

            // Keeps the construction-time Created unless the value is positive and FromTimeT
            // returns a date.
            if (XmlHelper.Property(description, "CREATED", 0) != 0)
            {
                var exp = XmlHelper.Property(description, "CREATED", 0);
                if (exp > 0)
                {
                    var parsed = ServerFormats.FromTimeT(exp);
                    if (parsed.HasValue)
                    {
                        _created = parsed.Value;
                    }
                }
            }
            if (XmlHelper.Property(description, "UPDATED", 0) != 0)
            {
                var exp = XmlHelper.Property(description, "UPDATED", 0);
                if (exp > 0)
                {
                    var parsed = ServerFormats.FromTimeT(exp);
                    if (parsed.HasValue)
                    {
                        _updated = parsed.Value;
                    }
                }
            }
            if (XmlHelper.Property(description, "TRIGGERED", 0) != 0)
            {
                var exp = XmlHelper.Property(description, "TRIGGERED", 0);
                if (exp > 0)
                {
                    // FromTimeT's nullable result is stored as-is, so an unparsable positive value
                    // leaves Triggered null.
                    _triggered = ServerFormats.FromTimeT(exp);
                }
            }
            _notes = XmlHelper.Property(description, "NOTES", "");
            _status = XmlHelper.Property(description, "STATUS", "");
        }

        /// <summary>
        /// Two alerts with the same Id are equal even if price, status or any other field differs,
        /// which matches GetHashCode.
        /// </summary>
        public override bool Equals(object obj)
        {
            if (obj == null)
            {
                return false;
            }

            LimitAlert alert = obj as LimitAlert;
            if (alert == null)
            {
                return false;
            }

            return (Id == alert.Id);
        }

        /// <summary>
        /// Typed overload for callers holding a LimitAlert, skipping the cast; it applies the same
        /// Id-only rule.
        /// </summary>
        public bool Equals(LimitAlert c)
        {
            if (c == null)
            {
                return false;
            }

            return (Id == c.Id);
        }

        public override int GetHashCode()
        {
            return Id.GetHashCode();
        }

        /// <summary>
        /// Example: IsLong true, LongAfter false, symbol ABC, Price 12.5, InvalidPrice 11, Status
        /// "ACTIVE" gives "Alert (Short) if price of ABC rises to $12.50 unless price falls to
        /// $11.00 first (ACTIVE)". The falling branch mirrors it, with "falls to" for the alert and
        /// "rises to" for the invalidation price.
        /// </summary>
        internal string ToFriendlyString()
        {
            string str = "";
            if (_isLong)
            {
                str = "Alert (" + (_longAfter ? "Long" : "Short") + ") if price of " + Symbol + " rises to $" + Price.ToString("N2");
                if (Expires.HasValue)
                {
                    // "hh" with "tt" gives a 12-hour clock with an AM/PM marker, formatted with
                    // the current culture.
                    str += " before " + Expires.Value.ToString("yyyy-MM-dd hh:mm:ss tt");
                }
                if (InvalidPrice.HasValue)
                {
                    str += " unless price falls to $" + InvalidPrice.Value.ToString("N2") + " first";
                }
            }
            else
            {
                str = "Alert (" + (_longAfter ? "Long" : "Short") + ") if price of " + Symbol + " falls to $" + Price.ToString("N2");
                if (Expires.HasValue)
                {
                    str += " before " + Expires.Value.ToString("yyyy-MM-dd hh:mm:ss tt");
                }
                if (InvalidPrice.HasValue)
                {
                    str += " unless price rises to $" + InvalidPrice.Value.ToString("N2") + " first";
                }
            }
            str += " (" + Status + ")";

            return str;
        }
    }
}
