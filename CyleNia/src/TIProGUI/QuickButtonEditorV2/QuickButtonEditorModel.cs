/*
 * Holds every editable value of a quick button setup, copies it in from a QuickButtonSetup and
 * writes it back only after validation passes. The constructor normalises the stored setup through
 * Load, which assigns fields directly and raises nothing. Each public setter goes through Set,
 * which raises PropertyChanged for the property and for the derived read-only properties whose
 * getters read the same field. Some setters cascade: changing the order type, time in force, stop
 * loss or profit target clears dependent values through their own setters. TrySave runs Validate,
 * publishes Problems, and calls WriteTo on Source only when the list is empty.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Windows.Media;
using Drawing = System.Drawing;

namespace CyleNia.TIProGUI.QuickButtonEditorV2
{
    // One problem the user should fix before saving; Field names the control
    // it concerns.
    public sealed class QuickButtonProblem
    {
        /// <summary>
        /// Stores both values as given; nothing is checked here, and Field is expected to match a
        /// control name used by Validate, such as "QuantityBox".
        /// </summary>
        public QuickButtonProblem(string text, string field)
        {
            Text = text;
            Field = field;
        }

        public string Text { get; private set; }
        public string Field { get; private set; }

        public override string ToString()
        {
            // Returning Text means anything that formats a problem as a string, such as a list
            // without an item template, shows the message itself.
            return Text;
        }
    }

    // The order-size validity line under Quantity.
    public sealed class OrderMaximumStatus
    {
        /// <summary>
        /// The initial values (not applicable, valid, empty text) are also what OrderMaximum
        /// returns when no maximum check runs.
        /// </summary>
        public bool Applies { get; set; }
        public bool Valid { get; set; } = true;
        public string Text { get; set; } = "";
    }

    /// <summary>
    /// The Quick Button Editor, as data. Every datum on the form is a property
    /// here; the view knows nothing about which control holds it.
    /// </summary>
    public sealed class QuickButtonEditorModel : INotifyPropertyChanged
    {
        /// <summary>
        /// The three delegates are fixed in the constructor but called on every use, so a later
        /// change to the GuiEnvironment maximums shows up the next time OrderMaximum is read.
        /// </summary>
        private readonly Func<string, bool> _nameFits;
        private readonly Func<decimal> _maxDollars;
        private readonly Func<decimal> _maxShares;

        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>The title suffix, such as "Add" or "Edit".</summary>
        public string Mode { get; private set; }

        /// <summary>The setup this edits; TrySave writes back into it.</summary>
        public QuickButtonSetup Source { get; private set; }

        /// <summary>What the last TrySave found wrong.</summary>
        public List<QuickButtonProblem> Problems { get; private set; } = new List<QuickButtonProblem>();

        public string Title
        {
            // Mode is trimmed and never null, so a mode of " Edit " gives "Quick Button - Edit",
            // and an empty or whitespace-only mode gives just "Quick Button".
            get { return Mode.Length == 0 ? "Quick Button" : "Quick Button - " + Mode; }
        }

        public QuickButtonEditorModel(string mode, QuickButtonSetup source,
            Func<string, bool> nameFits = null,
            Func<decimal> maxDollars = null, Func<decimal> maxShares = null)
        {
            // Checked first because Load dereferences the setup at once.
            if (source == null)
            {
                throw new ArgumentNullException("source");
            }
            Mode = (mode ?? "").Trim();
            // The delegates must be assigned before Load runs, since Load calls _nameFits to
            // shorten the name and would otherwise find it null.
            _nameFits = nameFits ?? QuickButtonNames.FitsOnPanelButton;
            _maxDollars = maxDollars ?? (() => GuiEnvironment.OEPOrderMaximumDollars);
            _maxShares = maxShares ?? (() => GuiEnvironment.OEPOrderMaximumShares);
            Source = source;
            // Load writes the backing fields directly, so the defaults in the field initialisers
            // are replaced without any PropertyChanged being raised.
            Load(source);
        }

        private void Raise(string name)
        {
            // Copying the handler to a local means a subscriber that unsubscribes between the null
            // check and the call cannot make the call hit null.
            var handler = PropertyChanged;
            if (handler != null)
            {
                handler(this, new PropertyChangedEventArgs(name));
            }
        }

        // Raises name, then each name in "also"; false when nothing changed.
        private bool Set<T>(ref T field, T value, string name, params string[] also)
        {
            // An unchanged value returns false and raises nothing; the cascading setters rely on
            // this, so for example setting OrderType to "Limit" when LimitPriceOffset is already 0
            // raises no LimitPriceOffset change.
            if (EqualityComparer<T>.Default.Equals(field, value))
            {
                return false;
            }
            // The field is stored before any event is raised, so handlers reading this property or
            // a derived one such as OrderMaximum see the new state.
            field = value;
            Raise(name);
            for (int i = 0; i < also.Length; i++)
            {
                Raise(also[i]);
            }
            return true;
        }

        private static string Pick(string value, string[] choices, string fallback)
        {
            // Contains on a string array compares ordinally and case-sensitively, so a stored
            // "market" is not a match and falls back to "Market".
            return value != null && choices.Contains(value) ? value : fallback;
        }

        // ----------------------------------------------------------------------
        // The choice lists. Load keeps a stored value only if it is one of these.
        // ----------------------------------------------------------------------
        public static readonly string[] ApplyToChoices = new[]
        {
            "Symbol Linking", "Selected Positions", "Long Positions",
            "Short Positions", "All Positions"
        };

        /// <summary>
        /// As with ApplyToChoices, only Load checks values against these lists; the public setters
        /// store any non-null string they are given.
        /// </summary>
        public static readonly string[] UnitsChoices = new[]
        {
            "Dollars", "Shares", "Position", "1/2 Pos.", "1/4 Pos."
        };

        public static readonly string[] SideChoices = new[] { "Buy", "Sell", "Reverse" };

        public static readonly string[] TypeChoices = new[]
        {
            "Market", "Limit", "Stop", "Stop Limit"
        };

        public static readonly string[] PriceChoices = new[] { "Last", "Bid", "Ask", "Prompt" };

        public static readonly string[] TifChoices = new[] { "Day", "GTC", "Custom" };

        public static readonly string[] TifUnitChoices = new[]
        {
            "Seconds", "Minutes", "Hours", "Days"
        };

        public static readonly string[] TimeStopChoices = new[] { "After Open", "Before Close" };

        // The stop loss and profit target offset types.
        public static readonly string[] OffsetChoices = new[] { "$", "%" };

        // ----------------------------------------------------------------------
        // Loading: unknown choices fall back to defaults, negative numbers
        // become zero, and dependent values are cleared as the setters would.
        // ----------------------------------------------------------------------
        private void Load(QuickButtonSetup s)
        {
            // Drop characters off the end until the name fits on a panel button.
            string name = s.ButtonName ?? "";
            // Characters are removed from the end one at a time, calling the fit check on each
            // pass; a 20-character name that first fits at 12 characters takes nine checks, and
            // the loop stops at the empty string.
            while (name.Length > 0 && !_nameFits(name))
            {
                name = name.Substring(0, name.Length - 1);
            }
            _name = name;
            // Both colours are copied channel by channel from the stored System.Drawing colour,
            // alpha included, and WriteTo converts them back the same way.
            _backColor = System.Windows.Media.Color.FromArgb(s.BackgroundColor.A, s.BackgroundColor.R, s.BackgroundColor.G, s.BackgroundColor.B);
            _textColor = System.Windows.Media.Color.FromArgb(s.TextColor.A, s.TextColor.R, s.TextColor.G, s.TextColor.B);
            // Each choice falls back to its default when the stored text is null or not exactly
            // one of the listed values.
            _applyTo = Pick(s.OrderApplyTo, ApplyToChoices, "Symbol Linking");
            _units = Pick(s.OrderQuantityUnits, UnitsChoices, "Dollars");
            _side = Pick(s.OrderSide, SideChoices, "Buy");
            _type = Pick(s.OrderType, TypeChoices, "Market");
            _price = Pick(s.OrderDefaultPrice, PriceChoices, "Last");
            _tif = Pick(s.TIFSetting, TifChoices, "Day");
            _tifCustomUnit = Pick(s.TIFCustomIncrement, TifUnitChoices, "Seconds");
            _timeStopSetting = Pick(s.TimeStopSetting, TimeStopChoices, "After Open");
            _stopLossType = Pick(s.StopLossType, OffsetChoices, "$");
            _profitTargetType = Pick(s.ProfitTargetType, OffsetChoices, "$");
            // Negative stored amounts clamp to zero before the conversion to double; for Shares
            // the fraction is then dropped, so a stored 12.7 loads as 12, matching the
            // QuantityUnits setter.
            _quantity = (double)Math.Max(0m, s.OrderQuantity);
            if (_units == "Shares")
            {
                _quantity = Math.Truncate(_quantity);
            }
            _limitOffset = (double)Math.Max(0m, s.OrderLimitPriceOffset);
            _tifCustomValue = Math.Max(0, s.TIFCustomValue);
            _fillAfterHours = s.TIFFillAfterHours;
            _timeStopMinutes = Math.Max(0, s.TimeStopMinutes);
            _timeStopDays = Math.Max(0, s.TimeStopDays);
            _stopLoss = s.StopLoss;
            _stopLossValue = (double)Math.Max(0m, s.StopLossValue);
            _profitTarget = s.ProfitTarget;
            _profitTargetValue = (double)Math.Max(0m, s.ProfitTargetValue);
            // These clearing rules repeat the setter cascades, and they test the already-picked
            // values, so a stored unknown order type that fell back to "Market" also turns
            // fill-after-hours off.
            if (_type == "Market")
            {
                _fillAfterHours = false;
            }
            if (_type != "Stop Limit")
            {
                _limitOffset = 0;
            }
            if (_tif != "Custom")
            {
                _tifCustomValue = 0;
            }
            if (!_stopLoss)
            {
                _stopLossValue = 0;
            }
            if (!_profitTarget)
            {
                _profitTargetValue = 0;
            }
        }

        public string ButtonName
        {
            get { return _name; }
            // Unlike Load, this setter does not shorten a name that is too wide; null becomes "",
            // and PreviewText is raised because its getter reads the same field.
            set { Set(ref _name, value ?? "", "ButtonName", "PreviewText"); }
        }

        // The preview shows the name, or "Preview" while it is empty.
        public string PreviewText
        {
            get { return _name.Length == 0 ? "Preview" : _name; }
        }

        public System.Windows.Media.Color BackgroundColor
        {
            get { return _backColor; }
            set { Set(ref _backColor, value, "BackgroundColor"); }
        }

        public System.Windows.Media.Color TextColor
        {
            get { return _textColor; }
            set { Set(ref _textColor, value, "TextColor"); }
        }

        /// <summary>
        /// Lets the view test a candidate name against the injected check; null is passed on as the
        /// empty string.
        /// </summary>
        public bool NameFits(string name)
        {
            return _nameFits(name ?? "");
        }

        public string ApplyTo
        {
            get { return _applyTo; }
            set { Set(ref _applyTo, value ?? "", "ApplyTo"); }
        }

        // The order quantity; a change also refreshes the order maximum line.
        public double Quantity
        {
            get { return _quantity; }
            // OrderMaximum is raised as well because its getter reads the quantity.
            set { Set(ref _quantity, value, "Quantity", "OrderMaximum"); }
        }

        // Switching to Shares drops the quantity's fraction, because an order
        // in shares must be a whole number.
        public string QuantityUnits
        {
            get { return _units; }
            set
            {
                // The extra names are every derived property whose getter reads _units; if the
                // units did not change, the truncation below is skipped.
                if (!Set(ref _units, value ?? "", "QuantityUnits",
                         "QuantityDecimals", "QuantityExtraDecimals",
                         "QuantityIsMultiplier", "OrderMaximum"))
                {
                    return;
                }
                // Truncation goes through the Quantity setter so Quantity and OrderMaximum
                // notifications are raised; 2.5 becomes 2, and a negative -1.5 becomes -1, since
                // Truncate rounds toward zero.
                if (_units == "Shares" && _quantity != Math.Truncate(_quantity))
                {
                    Quantity = Math.Truncate(_quantity);
                }
            }
        }

        // No decimals for Shares, two otherwise.
        public int QuantityDecimals { get { return _units == "Shares" ? 0 : 2; } }
        /// <summary>
        /// Always has the same value as QuantityDecimals.
        /// </summary>
        public int QuantityExtraDecimals { get { return _units == "Shares" ? 0 : 2; } }

        public bool QuantityIsMultiplier
        {
            // True for the three position-based units, which Validate rejects while Apply To is
            // "Symbol Linking".
            get { return _units == "Position" || _units == "1/2 Pos." || _units == "1/4 Pos."; }
        }

        public string OrderSide
        {
            get { return _side; }
            set { Set(ref _side, value ?? "", "OrderSide"); }
        }

        // Market turns fill-after-hours off; any type but Stop Limit clears the
        // limit price offset.
        public string OrderType
        {
            get { return _type; }
            set
            {
                // All four extra names are derived from _type, so each must be re-read when the
                // type changes.
                if (!Set(ref _type, value ?? "", "OrderType",
                         "PriceEnabled", "PriceLabel", "LimitOffsetShown", "FillAfterHoursEnabled"))
                {
                    return;
                }
                // Both checks go through setters, so FillAfterHours and LimitPriceOffset
                // notifications are raised only when those values actually change; a switch to
                // "Market" triggers both.
                if (_type == "Market")
                {
                    FillAfterHours = false;
                }
                if (_type != "Stop Limit")
                {
                    LimitPriceOffset = 0;
                }
            }
        }

        public string DefaultPrice
        {
            get { return _price; }
            set { Set(ref _price, value ?? "", "DefaultPrice"); }
        }

        public bool PriceEnabled { get { return _type != "Market"; } }

        public string PriceLabel
        {
            // Both "Stop" and "Stop Limit" give "Stop Price"; the ordinal test is case-sensitive,
            // so any other casing gives "Default Price".
            get { return _type.StartsWith("Stop", StringComparison.Ordinal) ? "Stop Price" : "Default Price"; }
        }

        public bool LimitOffsetShown { get { return _type == "Stop Limit"; } }

        public double LimitPriceOffset
        {
            get { return _limitOffset; }
            set { Set(ref _limitOffset, value, "LimitPriceOffset"); }
        }

        // Custom enables the value + unit pair; leaving Custom clears the value.
        public string TimeInForce
        {
            get { return _tif; }
            set
            {
                // If the value did not change, TifCustomValue is left alone.
                if (!Set(ref _tif, value ?? "", "TimeInForce", "TifCustomEnabled"))
                {
                    return;
                }
                if (_tif != "Custom")
                {
                    // Leaving "Custom" resets the value through its setter, so the view is told;
                    // the custom unit is kept.
                    TifCustomValue = 0;
                }
            }
        }

        public bool TifCustomEnabled { get { return _tif == "Custom"; } }

        public int TifCustomValue
        {
            get { return _tifCustomValue; }
            set { Set(ref _tifCustomValue, value, "TifCustomValue"); }
        }

        public string TifCustomUnit
        {
            get { return _tifCustomUnit; }
            set { Set(ref _tifCustomUnit, value ?? "", "TifCustomUnit"); }
        }

        public bool FillAfterHours
        {
            get { return _fillAfterHours; }
            set { Set(ref _fillAfterHours, value, "FillAfterHours"); }
        }

        /// <summary>
        /// Same rule as PriceEnabled: everything but "Market" allows the check box.
        /// </summary>
        public bool FillAfterHoursEnabled { get { return _type != "Market"; } }

        public int TimeStopMinutes
        {
            get { return _timeStopMinutes; }
            set { Set(ref _timeStopMinutes, value, "TimeStopMinutes"); }
        }

        public string TimeStopSetting
        {
            get { return _timeStopSetting; }
            set { Set(ref _timeStopSetting, value ?? "", "TimeStopSetting"); }
        }

        public int TimeStopDays
        {
            get { return _timeStopDays; }
            set { Set(ref _timeStopDays, value, "TimeStopDays"); }
        }

        // Switching a stop loss or profit target off clears its value.
        public bool StopLoss
        {
            get { return _stopLoss; }
            set
            {
                // Turning the stop loss on leaves its value at whatever it was; only turning it
                // off resets it to zero.
                if (!Set(ref _stopLoss, value, "StopLoss"))
                {
                    return;
                }
                if (!_stopLoss)
                {
                    StopLossValue = 0;
                }
            }
        }

        public double StopLossValue
        {
            get { return _stopLossValue; }
            set { Set(ref _stopLossValue, value, "StopLossValue"); }
        }

        public string StopLossType
        {
            get { return _stopLossType; }
            set { Set(ref _stopLossType, value ?? "", "StopLossType"); }
        }

        public bool ProfitTarget
        {
            get { return _profitTarget; }
            set
            {
                // Same pattern as StopLoss: turning the profit target on keeps its value, and
                // turning it off resets it through its setter.
                if (!Set(ref _profitTarget, value, "ProfitTarget"))
                {
                    return;
                }
                if (!_profitTarget)
                {
                    ProfitTargetValue = 0;
                }
            }
        }

        public double ProfitTargetValue
        {
            get { return _profitTargetValue; }
            set { Set(ref _profitTargetValue, value, "ProfitTargetValue"); }
        }

        public string ProfitTargetType
        {
            get { return _profitTargetType; }
            set { Set(ref _profitTargetType, value ?? "", "ProfitTargetType"); }
        }

        // The line under Quantity: for Dollars or Shares, whether a positive
        // quantity stays within the configured order maximum.
        public OrderMaximumStatus OrderMaximum
        {
            get
            {
                // A new status is built on every read, so the view always sees one consistent with
                // the current quantity, units and maximums.
                var status = new OrderMaximumStatus();
                decimal value = (decimal)_quantity;
                // A zero or negative quantity returns the not-applicable default; Validate reports
                // that case instead.
                if (value <= 0)
                {
                    return status;
                }
                if (_units == "Dollars")
                {
                    // A maximum of zero or less means no maximum applies. For example, in an en-US
                    // culture, 1500 Dollars against a maximum of 1000 gives "1,500.00 Dollars
                    // exceeds Order Maximum of 1,000.00."
                    decimal max = _maxDollars();
                    if (max > 0)
                    {
                        status.Applies = true;
                        status.Valid = value <= max;
                        status.Text = value.ToString("N2")
                            + (status.Valid ? " Dollars adheres to Order Maximum of " : " Dollars exceeds Order Maximum of ")
                            + max.ToString("N2") + ".";
                    }
                }
                else if (_units == "Shares")
                {
                    // Shares are formatted with no decimals; the three position-based units match
                    // neither branch and never apply.
                    decimal max = _maxShares();
                    if (max > 0)
                    {
                        status.Applies = true;
                        status.Valid = value <= max;
                        status.Text = value.ToString("N0")
                            + (status.Valid ? " Shares adheres to Order Maximum of " : " Shares exceeds Order Maximum of ")
                            + max.ToString("N0") + ".";
                    }
                }
                return status;
            }
        }

        /// <summary>
        /// What should be fixed before saving.
        /// </summary>
        public List<QuickButtonProblem> Validate()
        {
            // Every check runs rather than stopping at the first failure, in a fixed order; this
            // only reads state, changes nothing and raises nothing.
            var problems = new List<QuickButtonProblem>();
            if (string.IsNullOrEmpty(_name))
            {
                problems.Add(new QuickButtonProblem("Enter a Button Name.", "NameBox"));
            }
            // Position-based units are rejected with Symbol Linking; any Apply To other than
            // "Symbol Linking" accepts every unit.
            if (_applyTo == "Symbol Linking" && _units != "Dollars" && _units != "Shares")
            {
                problems.Add(new QuickButtonProblem(
                    "When Apply to is set to Symbol Linking, Quantity Units has to be Shares or Dollars",
                    "UnitsBox"));
            }
            // Zero counts as invalid, as does a negative value set through the Quantity setter.
            if (_quantity <= 0)
            {
                problems.Add(new QuickButtonProblem("Enter a Valid Quantity.", "QuantityBox"));
            }
            // The custom value is checked only while Time In Force is "Custom"; leaving Custom
            // resets it to zero, which is then accepted.
            if (_tif == "Custom" && _tifCustomValue <= 0)
            {
                problems.Add(new QuickButtonProblem(
                    "Enter a Valid Time In Force Custom Value.", "TifCustomBox"));
            }
            if (_stopLoss && _stopLossValue <= 0)
            {
                problems.Add(new QuickButtonProblem(
                    "Enter a Valid Stop Loss Offset Value.", "StopLossBox"));
            }
            if (_profitTarget && _profitTargetValue <= 0)
            {
                problems.Add(new QuickButtonProblem(
                    "Enter a Valid Profit Target Offset Value.", "ProfitTargetBox"));
            }
            return problems;
        }

        /// <summary>
        /// Valid, or refuses and leaves <see cref="Problems"/> to say why.
        /// </summary>
        public bool TrySave()
        {
            // Problems is replaced with a new list and raised on every call, including a
            // successful one, where it becomes empty.
            Problems = Validate();
            Raise("Problems");
            if (Problems.Count > 0)
            {
                return false;
            }
            // The setup given to the constructor is changed in place, and only after validation
            // has passed.
            WriteTo(Source);
            return true;
        }

        /// <summary>
        /// These defaults hold only until Load, which assigns every one of these fields from the
        /// setup.
        /// </summary>
        private string _name = "";
        private System.Windows.Media.Color _backColor = System.Windows.Media.Colors.White;
        private System.Windows.Media.Color _textColor = System.Windows.Media.Colors.Black;
        private string _applyTo = "Symbol Linking";
        private double _quantity;
        private string _units = "Dollars";
        private string _side = "Buy";
        private string _type = "Market";
        private string _price = "Last";
        private double _limitOffset;
        private string _tif = "Day";
        private int _tifCustomValue;
        private string _tifCustomUnit = "Seconds";
        private bool _fillAfterHours;
        private int _timeStopMinutes;
        private string _timeStopSetting = "After Open";
        private int _timeStopDays;
        private bool _stopLoss;
        private double _stopLossValue;
        private string _stopLossType = "$";
        private bool _profitTarget;
        private double _profitTargetValue;
        private string _profitTargetType = "$";

        /// <summary>
        /// The whole editable surface, into the setup.
        /// </summary>
        public void WriteTo(QuickButtonSetup target)
        {
            // WriteTo can also be called directly, without validation, on any setup, not just
            // Source.
            if (target == null)
            {
                throw new ArgumentNullException("target");
            }
            // Every editable field is written, including values the cascades have already reset to
            // zero or false.
            target.ButtonName = _name;
            target.BackgroundColor = Drawing.Color.FromArgb(_backColor.A, _backColor.R, _backColor.G, _backColor.B);
            target.TextColor = Drawing.Color.FromArgb(_textColor.A, _textColor.R, _textColor.G, _textColor.B);
            target.OrderApplyTo = _applyTo;
            // The double values are cast back to decimal here, mirroring the conversions Load made
            // from the stored decimals.
            target.OrderQuantity = (decimal)_quantity;
            target.OrderQuantityUnits = _units;
            target.OrderSide = _side;
            target.OrderType = _type;
            target.OrderDefaultPrice = _price;
            target.OrderLimitPriceOffset = (decimal)_limitOffset;
            target.TIFSetting = _tif;
            target.TIFCustomValue = _tifCustomValue;
            target.TIFCustomIncrement = _tifCustomUnit;
            target.TIFFillAfterHours = _fillAfterHours;
            target.TimeStopMinutes = _timeStopMinutes;
            target.TimeStopSetting = _timeStopSetting;
            target.TimeStopDays = _timeStopDays;
            target.StopLoss = _stopLoss;
            target.StopLossValue = (decimal)_stopLossValue;
            target.StopLossType = _stopLossType;
            target.ProfitTarget = _profitTarget;
            target.ProfitTargetValue = (decimal)_profitTargetValue;
            target.ProfitTargetType = _profitTargetType;
        }
    }
}
