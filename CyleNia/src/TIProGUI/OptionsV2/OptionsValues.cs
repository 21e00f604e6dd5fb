/*
 * Holds every Options setting as a property that raises PropertyChanged, so controls bound to it
 * stay in step. Each stored setting is written through Set, which ignores unchanged values and
 * also announces the properties that depend on it. Properties marked ViewAlias show the same
 * stored field as an inverse checkbox or as one radio button per enum value. Read-only properties
 * derive enabled states and labels from the order fields. A static reflected list of the public
 * read/write properties that are not aliases drives Clone, Differences and SameAs, and the button
 * lists are deep-copied and compared item by item through QuickButtons.
 */
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using System;
using CyleNia.TIProGUI.Messaging;
namespace CyleNia.TIProGUI.OptionsV2
{
    /// <summary>
    /// The complete set of Options settings, in one place.
    ///
    /// Each setting is a plain read/write property that raises
    /// PropertyChanged.  Anything that is done by reflection afterwards
    /// (clone, compare) walks <see cref="Settings"/>.
    /// </summary>
    public sealed class OptionsValues : INotifyPropertyChanged
    {
        /// <summary>
        /// Listeners receive only the property name and must re-read the value from this object.
        /// Derived and alias names are raised here too, although their own setters never call Raise
        /// for themselves.
        /// </summary>
        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// Stores the value and raises PropertyChanged for it and for every
        /// other property that depends on it.  Returns false if the value was
        /// already the same.
        /// </summary>
        private bool Set<T>(ref T field, T value, [CallerMemberName] string name = null, params string[] alsoChanged)
        {
            // EqualityComparer<T>.Default compares strings and enums by value, so assigning an
            // equal string raises nothing and returns false. Callers such as OrderType rely on
            // that false to skip their follow-up work.
            if (EqualityComparer<T>.Default.Equals(field, value))
                return false;
            // The field is stored before anything is raised, so a listener that reads this
            // property or a dependent one while handling the event already sees the new value.
            field = value;
            Raise(name);
            // The setting's own name is raised first, then the dependents in the order the caller
            // listed them.
            foreach (var other in alsoChanged) Raise(other);
            return true;
        }

        /// <summary>
        /// The null-conditional invoke makes a change harmless when nothing is subscribed, as on a
        /// fresh copy being filled by Clone.
        /// </summary>
        private void Raise(string name) => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));

        /// <summary>
        /// Tells the controls bound to one setting to re-read it without the
        /// value having been changed here.
        /// </summary>
        public void Touch(string name) => Raise(name);

        // -------- Display --------

        string _fontName = "Microsoft Sans Serif";
        /// <summary>
        /// Null is stored as an empty string, so the string settings never hold null when they are
        /// copied or compared.
        /// </summary>
        public string FontName { get => _fontName; set => Set(ref _fontName, value ?? ""); }
        int _fontSize = 8;
        public int FontSize { get => _fontSize; set => Set(ref _fontSize, value); }
        bool _fontBold;
        public bool FontBold { get => _fontBold; set => Set(ref _fontBold, value); }
        bool _advancedConfigWindow;
        public bool AdvancedConfigWindow { get => _advancedConfigWindow; set => Set(ref _advancedConfigWindow, value); }
        bool _showGridLines;
        public bool ShowGridLines { get => _showGridLines; set => Set(ref _showGridLines, value); }
        bool _highlightRows;
        public bool HighlightRows { get => _highlightRows; set => Set(ref _highlightRows, value); }
        bool _snapWindows;
        public bool SnapWindows { get => _snapWindows; set => Set(ref _snapWindows, value); }
        bool _sharpDisplay;
        public bool SharpDisplay { get => _sharpDisplay; set => Set(ref _sharpDisplay, value); }
        bool _showCsvLogger;
        public bool ShowCsvLogger { get => _showCsvLogger; set => Set(ref _showCsvLogger, value); }
        bool _sendSymbolOnSingleClick;
        /// <summary>
        /// Because alsoChanged follows the optional caller-name parameter, the setting's own name
        /// has to be passed explicitly here. Raising SendSymbolOnDoubleClick keeps the inverse
        /// checkbox in step.
        /// </summary>
        public bool SendSymbolOnSingleClick { get => _sendSymbolOnSingleClick; set => Set(ref _sendSymbolOnSingleClick, value, nameof(SendSymbolOnSingleClick), nameof(SendSymbolOnDoubleClick)); }
        /// <summary>
        /// This alias has no field of its own and is the negation of the single-click flag. Its
        /// setter routes through SendSymbolOnSingleClick, so setting it to false stores true there
        /// and both names are raised.
        /// </summary>
        [ViewAlias]
        public bool SendSymbolOnDoubleClick { get => !_sendSymbolOnSingleClick; set => SendSymbolOnSingleClick = !value; }
        bool _useUpDownKeys;
        public bool UseUpDownKeys { get => _useUpDownKeys; set => Set(ref _useUpDownKeys, value); }
        bool _ideaSurfing;
        public bool IdeaSurfing { get => _ideaSurfing; set => Set(ref _ideaSurfing, value); }
        bool _endOfDayCard = true;
        public bool EndOfDayCard { get => _endOfDayCard; set => Set(ref _endOfDayCard, value); }
        bool _liveQuotesInLists;
        public bool LiveQuotesInLists { get => _liveQuotesInLists; set => Set(ref _liveQuotesInLists, value); }

        // -------- Connection --------

        string _connectionName = "";
        public string ConnectionName { get => _connectionName; set => Set(ref _connectionName, value ?? ""); }
        // Held in milliseconds, edited in seconds.
        int _httpTimeoutMs = 500;
        public int HttpTimeoutMs
        {
            get => _httpTimeoutMs;
            // The incoming value is passed through OptionsModel.SnapTimeout before the comparison.
            // If the result equals the stored milliseconds, nothing is raised. The seconds alias
            // is raised as well, so both views refresh.
            set => Set(ref _httpTimeoutMs, OptionsModel.SnapTimeout(value), nameof(HttpTimeoutMs), nameof(HttpTimeoutSeconds));
        }
        /// <summary>
        /// Converts between the two units. For example, 2.5 seconds becomes Math.Round(2500.0),
        /// which is 2500, and that is then handed to HttpTimeoutMs and its snapping. Reading it
        /// back gives 2500 / 1000.0, which is 2.5.
        /// </summary>
        [ViewAlias]
        public double HttpTimeoutSeconds { get => _httpTimeoutMs / 1000.0; set => HttpTimeoutMs = (int)Math.Round(value * 1000); }

        // SOCKS4 is simply the opposite of SOCKS5.
        bool _proxySocks5;
        /// <summary>
        /// ProxySocks4 is the negation of this one flag, so only one field is stored and only
        /// ProxySocks5 takes part in cloning and comparison.
        /// </summary>
        public bool ProxySocks5 { get => _proxySocks5; set => Set(ref _proxySocks5, value, nameof(ProxySocks5), nameof(ProxySocks4)); }
        [ViewAlias]
        public bool ProxySocks4 { get => !_proxySocks5; set => ProxySocks5 = !value; }
        string _proxyHost = "";
        public string ProxyHost { get => _proxyHost; set => Set(ref _proxyHost, value ?? ""); }
        string _proxyPort = "";
        public string ProxyPort { get => _proxyPort; set => Set(ref _proxyPort, value ?? ""); }
        string _proxyUserName = "";
        public string ProxyUserName { get => _proxyUserName; set => Set(ref _proxyUserName, value ?? ""); }
        string _proxyPassword = "";
        public string ProxyPassword { get => _proxyPassword; set => Set(ref _proxyPassword, value ?? ""); }

        // -------- Layout saving --------

        LayoutSaving _saveLayout = LayoutSaving.Ask;
        /// <summary>
        /// Every radio alias is raised alongside the enum so that the button that has just been
        /// unchecked also re-reads its value.
        /// </summary>
        public LayoutSaving SaveLayout { get => _saveLayout; set => Set(ref _saveLayout, value, nameof(SaveLayout), nameof(SaveLayoutAlways), nameof(SaveLayoutNever), nameof(SaveLayoutAsk)); }
        /// <summary>
        /// Assigning false is ignored. A radio button that is being cleared reports false, and only
        /// the newly checked one should pick the mode. If every alias is set to false, the current
        /// value stays.
        /// </summary>
        [ViewAlias] public bool SaveLayoutAlways { get => _saveLayout == LayoutSaving.Always; set { if (value) SaveLayout = LayoutSaving.Always; } }
        [ViewAlias] public bool SaveLayoutNever  { get => _saveLayout == LayoutSaving.Never;  set { if (value) SaveLayout = LayoutSaving.Never; } }
        [ViewAlias] public bool SaveLayoutAsk    { get => _saveLayout == LayoutSaving.Ask;    set { if (value) SaveLayout = LayoutSaving.Ask; } }
        bool _openRelativeToMainWindow;
        public bool OpenRelativeToMainWindow { get => _openRelativeToMainWindow; set => Set(ref _openRelativeToMainWindow, value); }
        bool _openInDockWindow;
        public bool OpenInDockWindow { get => _openInDockWindow; set => Set(ref _openInDockWindow, value); }
        bool _showDockedWindowInstructions;
        public bool ShowDockedWindowInstructions { get => _showDockedWindowInstructions; set => Set(ref _showDockedWindowInstructions, value); }
        bool _autosizeColumns;
        public bool AutosizeColumns { get => _autosizeColumns; set => Set(ref _autosizeColumns, value); }
        bool _ignoreMinColumnSizes;
        public bool IgnoreMinColumnSizes { get => _ignoreMinColumnSizes; set => Set(ref _ignoreMinColumnSizes, value); }
        bool _warnOnPrivateList;
        public bool WarnOnPrivateList { get => _warnOnPrivateList; set => Set(ref _warnOnPrivateList, value); }
        bool _openClassicWindowsAsV2;
        public bool OpenClassicWindowsAsV2 { get => _openClassicWindowsAsV2; set => Set(ref _openClassicWindowsAsV2, value); }
        bool _showLayoutConversionSummary = true;
        public bool ShowLayoutConversionSummary { get => _showLayoutConversionSummary; set => Set(ref _showLayoutConversionSummary, value); }
        bool _beakerOpensOddsMakerClassic;
        public bool BeakerOpensOddsMakerClassic { get => _beakerOpensOddsMakerClassic; set => Set(ref _beakerOpensOddsMakerClassic, value, nameof(BeakerOpensOddsMakerClassic), nameof(BeakerOpensOddsMakerQuant)); }
        [ViewAlias]
        public bool BeakerOpensOddsMakerQuant { get => !_beakerOpensOddsMakerClassic; set => BeakerOpensOddsMakerClassic = !value; }

        // -------- Timezone --------

        string _timeZoneId = "";
        public string TimeZoneId { get => _timeZoneId; set => Set(ref _timeZoneId, value ?? ""); }
        bool _militaryTime;
        public bool MilitaryTime { get => _militaryTime; set => Set(ref _militaryTime, value); }

        // -------- Notifications --------

        // One hashtag per line; Hashtags() below turns it into the words.
        string _hashtagsText = "";
        public string HashtagsText { get => _hashtagsText; set => Set(ref _hashtagsText, value ?? ""); }
        string _notificationMonitor = "";
        public string NotificationMonitor { get => _notificationMonitor; set => Set(ref _notificationMonitor, value ?? ""); }
        NotificationCorner _notificationCorner;
        /// <summary>
        /// This follows the same radio pattern as SaveLayout. Each of the four corner aliases is
        /// true only for its own enum value, and each is raised whenever the corner changes.
        /// </summary>
        public NotificationCorner NotificationCorner { get => _notificationCorner; set => Set(ref _notificationCorner, value, nameof(NotificationCorner), nameof(CornerBottomRight), nameof(CornerBottomLeft), nameof(CornerTopRight), nameof(CornerTopLeft)); }
        [ViewAlias] public bool CornerBottomRight { get => _notificationCorner == NotificationCorner.BottomRight; set { if (value) NotificationCorner = NotificationCorner.BottomRight; } }
        [ViewAlias] public bool CornerBottomLeft  { get => _notificationCorner == NotificationCorner.BottomLeft;  set { if (value) NotificationCorner = NotificationCorner.BottomLeft; } }
        [ViewAlias] public bool CornerTopRight    { get => _notificationCorner == NotificationCorner.TopRight;    set { if (value) NotificationCorner = NotificationCorner.TopRight; } }
        [ViewAlias] public bool CornerTopLeft     { get => _notificationCorner == NotificationCorner.TopLeft;     set { if (value) NotificationCorner = NotificationCorner.TopLeft; } }
        bool _showBetaUpgrades;
        public bool ShowBetaUpgrades { get => _showBetaUpgrades; set => Set(ref _showBetaUpgrades, value, nameof(ShowBetaUpgrades), nameof(ProductionUpgradesOnly)); }
        [ViewAlias]
        public bool ProductionUpgradesOnly { get => !_showBetaUpgrades; set => ShowBetaUpgrades = !value; }

        // -------- Minimum price increment --------

        double _incrementDollars = 0.01;
        /// <summary>
        /// Zero, negative values and NaN all fail the test value &gt; 0, so the increment falls
        /// back to 0.01. For example, assigning -0.05 stores 0.01, and if 0.01 was already stored
        /// nothing is raised.
        /// </summary>
        public double IncrementDollars { get => _incrementDollars; set => Set(ref _incrementDollars, value > 0 ? value : 0.01); }

        // -------- Quantity --------

        GuiEnvironment.AiPositionSizing _aiSizing;
        /// <summary>
        /// The three aliases are radio views of this enum. A value outside the three compared
        /// members leaves all three reading false.
        /// </summary>
        public GuiEnvironment.AiPositionSizing AiSizing { get => _aiSizing; set => Set(ref _aiSizing, value, nameof(AiSizing), nameof(AiByDollars), nameof(AiByShares), nameof(AiByRisk)); }
        [ViewAlias] public bool AiByDollars { get => _aiSizing == GuiEnvironment.AiPositionSizing.FixedDollars;    set { if (value) AiSizing = GuiEnvironment.AiPositionSizing.FixedDollars; } }
        [ViewAlias] public bool AiByShares  { get => _aiSizing == GuiEnvironment.AiPositionSizing.FixedShares;     set { if (value) AiSizing = GuiEnvironment.AiPositionSizing.FixedShares; } }
        [ViewAlias] public bool AiByRisk    { get => _aiSizing == GuiEnvironment.AiPositionSizing.BasedOnStopLoss; set { if (value) AiSizing = GuiEnvironment.AiPositionSizing.BasedOnStopLoss; } }
        double _aiDollars = 1000;
        public double AiDollars { get => _aiDollars; set => Set(ref _aiDollars, value); }
        int _aiShares = 100;
        public int AiShares { get => _aiShares; set => Set(ref _aiShares, value); }
        double _aiRisk = 100;
        public double AiRisk { get => _aiRisk; set => Set(ref _aiRisk, value); }
        double _hollyDollars = 1500;
        public double HollyDollars { get => _hollyDollars; set => Set(ref _hollyDollars, value); }
        bool _chartFollowsAiSignal;
        public bool ChartFollowsAiSignal { get => _chartFollowsAiSignal; set => Set(ref _chartFollowsAiSignal, value); }
        int _mmSize = 5000;
        public int MmSize { get => _mmSize; set => Set(ref _mmSize, value); }
        GuiEnvironment.MMPositionSizing _mmMode;
        public GuiEnvironment.MMPositionSizing MmMode { get => _mmMode; set => Set(ref _mmMode, value, nameof(MmMode), nameof(MmDollars), nameof(MmShares)); }
        [ViewAlias] public bool MmDollars { get => _mmMode == GuiEnvironment.MMPositionSizing.Dollars; set { if (value) MmMode = GuiEnvironment.MMPositionSizing.Dollars; } }
        [ViewAlias] public bool MmShares  { get => _mmMode == GuiEnvironment.MMPositionSizing.Shares;  set { if (value) MmMode = GuiEnvironment.MMPositionSizing.Shares; } }
        bool _autoReconnectBrokers;
        public bool AutoReconnectBrokers { get => _autoReconnectBrokers; set => Set(ref _autoReconnectBrokers, value); }

        // -------- Order confirmation --------

        bool _useLastTradePrice = true;
        public bool UseLastTradePrice { get => _useLastTradePrice; set => Set(ref _useLastTradePrice, value, nameof(UseLastTradePrice), nameof(UseBidAsk)); }
        [ViewAlias]
        public bool UseBidAsk { get => !_useLastTradePrice; set => UseLastTradePrice = !value; }
        bool _showOrderConfirmation;
        public bool ShowOrderConfirmation { get => _showOrderConfirmation; set => Set(ref _showOrderConfirmation, value); }
        double _defaultQuantity;
        public double DefaultQuantity { get => _defaultQuantity; set => Set(ref _defaultQuantity, value); }
        string _quantityUnits = "Shares";
        public string QuantityUnits { get => _quantityUnits; set => Set(ref _quantityUnits, value ?? ""); }
        int _incrementShares = 1;
        /// <summary>
        /// Anything below 1 share becomes 1. For example, assigning 0 stores 1.
        /// </summary>
        public int IncrementShares { get => _incrementShares; set => Set(ref _incrementShares, value > 0 ? value : 1); }

        // -------- Bracket order --------

        bool _matchPositions;
        public bool MatchPositions { get => _matchPositions; set => Set(ref _matchPositions, value); }
        string _orderSide = "Neutral";
        public string OrderSide { get => _orderSide; set => Set(ref _orderSide, value ?? ""); }
        string _orderType = "Market";
        public string OrderType
        {
            get => _orderType;
            set
            {
                // The derived price and offset properties are raised along with OrderType. If the
                // type did not change, Set returns false and the offset is left alone.
                if (!Set(ref _orderType, value ?? "", nameof(OrderType), nameof(PriceEnabled), nameof(PriceLabel), nameof(LimitOffsetShown), nameof(LimitOffsetEnabled)))
                    return;
                // Set has already stored the new type, so LimitOffsetShown reflects it. Switching
                // from "Stop Limit" to "Limit" with an offset of 0.05 resets the offset to 0
                // through its setter, which raises LimitPriceOffset.
                if (!LimitOffsetShown && _limitPriceOffset != 0)
                    LimitPriceOffset = 0;
            }
        }
        string _orderPrice = "Last";
        /// <summary>
        /// LimitOffsetEnabled depends on the price source as well as the order type, so it is
        /// raised from here too.
        /// </summary>
        public string OrderPrice { get => _orderPrice; set => Set(ref _orderPrice, value ?? "", nameof(OrderPrice), nameof(LimitOffsetEnabled)); }
        double _limitPriceOffset;
        public double LimitPriceOffset { get => _limitPriceOffset; set => Set(ref _limitPriceOffset, value); }
        string _timeInForce = "Day";
        public string TimeInForce
        {
            get => _timeInForce;
            set
            {
                // This mirrors OrderType. TimeInForceIsCustom is re-raised, and the custom value
                // is cleared only when the time in force really changed.
                if (!Set(ref _timeInForce, value ?? "", nameof(TimeInForce), nameof(TimeInForceIsCustom)))
                    return;
                // Leaving "Custom" resets a nonzero custom value to 0. The custom unit is left as
                // it is.
                if (!TimeInForceIsCustom && _timeInForceCustomValue != 0)
                    TimeInForceCustomValue = 0;
            }
        }
        int _timeInForceCustomValue;
        public int TimeInForceCustomValue { get => _timeInForceCustomValue; set => Set(ref _timeInForceCustomValue, value); }
        string _timeInForceCustomUnit = "Seconds";
        public string TimeInForceCustomUnit { get => _timeInForceCustomUnit; set => Set(ref _timeInForceCustomUnit, value ?? ""); }
        bool _fillAfterHours;
        public bool FillAfterHours { get => _fillAfterHours; set => Set(ref _fillAfterHours, value); }
        int _timeStopMinutes;
        public int TimeStopMinutes { get => _timeStopMinutes; set => Set(ref _timeStopMinutes, value); }
        string _timeStopSetting = "After Open";
        public string TimeStopSetting { get => _timeStopSetting; set => Set(ref _timeStopSetting, value ?? ""); }
        int _timeStopDays;
        public int TimeStopDays { get => _timeStopDays; set => Set(ref _timeStopDays, value); }
        bool _stopLoss;
        public bool StopLoss { get => _stopLoss; set => Set(ref _stopLoss, value); }
        double _stopLossValue;
        public double StopLossValue { get => _stopLossValue; set => Set(ref _stopLossValue, value); }
        string _stopLossType = "$";
        public string StopLossType { get => _stopLossType; set => Set(ref _stopLossType, value ?? ""); }
        bool _profitTarget;
        public bool ProfitTarget { get => _profitTarget; set => Set(ref _profitTarget, value); }
        double _profitTargetValue;
        public double ProfitTargetValue { get => _profitTargetValue; set => Set(ref _profitTargetValue, value); }
        string _profitTargetType = "$";
        public string ProfitTargetType { get => _profitTargetType; set => Set(ref _profitTargetType, value ?? ""); }
        double _maxDollars;
        public double MaxDollars { get => _maxDollars; set => Set(ref _maxDollars, value); }
        int _maxShares;
        public int MaxShares { get => _maxShares; set => Set(ref _maxShares, value); }

        /// <summary>
        /// Only the exact text "Market" disables the price. Any other string, including an empty
        /// one, enables it.
        /// </summary>
        public bool PriceEnabled => _orderType != "Market";
        /// <summary>
        /// The test is ordinal and case-sensitive. "Stop" and "Stop Limit" both give "Stop price",
        /// while "stop" gives "Default price".
        /// </summary>
        public string PriceLabel => _orderType.StartsWith("Stop", System.StringComparison.Ordinal) ? "Stop price" : "Default price";
        public bool LimitOffsetShown => _orderType == "Stop Limit";
        /// <summary>
        /// The offset is editable only for "Stop Limit" orders whose price source is not "None", so
        /// this needs notification from both OrderType and OrderPrice.
        /// </summary>
        public bool LimitOffsetEnabled => LimitOffsetShown && _orderPrice != "None";
        /// <summary>
        /// This is the only read of _timeInForce apart from its own getter, and it drives both the
        /// clearing rule above and the visibility of the custom fields.
        /// </summary>
        public bool TimeInForceIsCustom => _timeInForce == "Custom";

        // -------- Quick buttons --------

        List<QuickButtonSetup> _activeButtons = new List<QuickButtonSetup>();
        /// <summary>
        /// Null becomes an empty list. There is no equality check, so assigning the same list still
        /// raises, and editing the list in place raises nothing.
        /// </summary>
        public List<QuickButtonSetup> ActiveButtons { get => _activeButtons; set { _activeButtons = value ?? new List<QuickButtonSetup>(); Raise(nameof(ActiveButtons)); } }
        List<QuickButtonSetup> _customButtons = new List<QuickButtonSetup>();
        /// <summary>
        /// This behaves like ActiveButtons: null is replaced and every assignment raises. Clone and
        /// Differences treat both lists specially because of their type.
        /// </summary>
        public List<QuickButtonSetup> CustomButtons { get => _customButtons; set { _customButtons = value ?? new List<QuickButtonSetup>(); Raise(nameof(CustomButtons)); } }

        // -------- Bookkeeping --------

        /// <summary>
        /// The settings that are copied and compared: every public read/write
        /// property that is not a view alias, OrderType and TimeInForce first.
        /// </summary>
        static readonly PropertyInfo[] Settings = typeof(OptionsValues).GetProperties(BindingFlags.Instance | BindingFlags.Public)
            .Where(p => p.CanRead && p.CanWrite && p.GetIndexParameters().Length == 0
                && !p.IsDefined(typeof(ViewAliasAttribute), false))
            .OrderBy(p => p.Name == nameof(OrderType) || p.Name == nameof(TimeInForce) ? 0 : 1)
            .ThenBy(p => p.Name, System.StringComparer.Ordinal)
            .ToArray();

        /// <summary>Names of the settings.</summary>
        public static IReadOnlyList<string> SettingNames =>
            Settings.Select(p => p.Name).ToList();

        /// <summary>A copy of every setting; the button lists are copied too.</summary>
        public OptionsValues Clone()
        {
            // The fresh instance starts with the field defaults and has no subscribers, so the
            // assignments below notify no one.
            var copy = new OptionsValues();
            // Settings puts OrderType and TimeInForce first so that their setters, which may zero
            // LimitPriceOffset or TimeInForceCustomValue, run before those values are copied. With
            // plain ordinal order, LimitPriceOffset would be copied while the copy was still
            // "Market". Setting OrderType to "Limit" afterwards would then zero it, so the copy
            // would differ from the source.
            foreach (var property in Settings)
                if (property.PropertyType == typeof(List<QuickButtonSetup>))
                    property.SetValue(copy, QuickButtons.CloneAll((List<QuickButtonSetup>)property.GetValue(this, null)), null);
                else
                    property.SetValue(copy, property.GetValue(this, null), null);
            // The button lists in the copy are new lists of new setups, so editing them does not
            // touch this instance. Every other value is assigned as returned by the getter.
            return copy;
        }

        /// <summary>True if no setting differs between the two.</summary>
        public bool SameAs(OptionsValues other) => other != null && Differences(other).Count == 0;

        /// <summary>Names of the settings that do differ.</summary>
        public List<string> Differences(OptionsValues other)
        {
            // The names are collected in Settings order, so OrderType and TimeInForce come first,
            // followed by the others in ordinal order.
            var changed = new List<string>();
            foreach (var property in Settings)
            {
                // Values come back boxed, and object.Equals compares them by value. Doubles must
                // match exactly, so 0.1 + 0.2 differs from 0.3. SameAs checks for a null other
                // beforehand because each value here is read from other.
                object a = property.GetValue(this, null), b = property.GetValue(other, null);
                // The button lists are compared item by item.
                bool same = property.PropertyType == typeof(List<QuickButtonSetup>)
                    ? QuickButtons.SameAll((List<QuickButtonSetup>)a, (List<QuickButtonSetup>)b) : object.Equals(a, b);
                // SameAll counts a null list as empty, though the setters never store null.
                if (!same) changed.Add(property.Name);
            }
            // An empty list means the two instances hold equal values for every setting, which is
            // how SameAs reaches its result.
            return changed;
        }

        /// <summary>
        /// The hashtags, one per line of the text, trimmed, with blank lines
        /// dropped, in the order they were written.
        /// </summary>
        public List<string> Hashtags() =>
            (_hashtagsText ?? "").Split(new[] { '\r', '\n' }, System.StringSplitOptions.RemoveEmptyEntries)
            .Select(s => s.Trim()).Where(s => s.Length > 0).ToList();
    }
}
