/*
 * Chart configuration is held in two classes of plain settable properties. ChartGlobalSetting
 * holds global values and nests one BrowserChartGlobalSetting for the browser chart values,
 * reached through its BrowserCharts property. No member checks, converts or derives a value, so
 * each read returns exactly what was last assigned. Reading code must allow for defaults wherever
 * a member was never set.
 */
using System.Collections.Generic;
using System.Xml;

namespace CyleNia.TIProGUI
{
    /// <summary>
    /// Global chart configuration values. The shown code only reads BrowserCharts' next support and
    /// resistance config strings.
    /// </summary>
    public class ChartGlobalSetting
    {
        /// <summary>
        /// Only HELP_POPUPS and BrowserCharts have initializers in this class. Every other member
        /// left unassigned stays null for strings and 0 or false for numbers and flags.
        /// </summary>
        public string TIQ_COMMAND { get; set; }
        public string TIQ_SUBCOMMAND { get; set; }
        public string HALT_RESUME_COMMAND { get; set; }
        public int GO_LEVEL_MINIMUM_ROWCOUNT { get; set; }
        public int PREMARKET_MINUTES { get; set; }
        public int POSTMARKET_MINUTES { get; set; }
        public int MAX_ORDERS_DISPLAY { get; set; }
        public bool SHOW_GO_NO_GO_STATUS_LINE { get; set; }
        public bool SHOW_ANCHOR_BAR_BACK { get; set; }
        /// <summary>
        /// Starts as an empty list rather than null.
        /// </summary>
        public List<XmlNode> HELP_POPUPS { get; set; } = new List<XmlNode>();
        public int CHART_RESIZE_THROTTLE_MS { get; set; }
        public int CHART_PNL_REFRESH_THROTTLE_MS { get; set; }

        /// <summary>
        /// Starts as an empty instance so chained reads such as Charts.BrowserCharts never meet a
        /// null holder, though its strings may still be null.
        /// </summary>
        public BrowserChartGlobalSetting BrowserCharts { get; set; } = new BrowserChartGlobalSetting();
    }

    /// <summary>
    /// Every member here is an auto-property without an initializer. An unassigned string, list or
    /// node list is null, and an unassigned number or flag is 0 or false, so readers must handle
    /// those defaults.
    /// </summary>
    public class BrowserChartGlobalSetting
    {
        public string URL { get; set; }
        public string URL_INTERNALBUILD { get; set; }
        public string URL_DEVELOPMENT { get; set; }
        public string EMOJI_STOCKMARKET_CATEGORY { get; set; }
        public string EMOJI_FONT_SIZES { get; set; }
        public string SSW_SEPARATOR_DARK_COLOR { get; set; }
        public string SSW_SEPARATOR_LIGHT_COLOR { get; set; }
        public string CHANGE_FROM_CLOSE_UP_COLOR_LIGHT { get; set; }
        public string CHANGE_FROM_CLOSE_DOWN_COLOR_LIGHT { get; set; }
        public string CHANGE_FROM_CLOSE_UP_COLOR_DARK { get; set; }
        public string CHANGE_FROM_CLOSE_DOWN_COLOR_DARK { get; set; }

        public int EMOJI_DEFAULT_FONT_SIZE { get; set; }
        public int RIGHT_EDGE_PADDING_BARCOUNT { get; set; }
        public int FUTURE_SCROLLING_MIN_DISPLAY_BARCOUNT { get; set; }
        public int SSW_AUTO_COLLAPSE_HEIGHT { get; set; }
        public int SSW_BG_PERCENT { get; set; }
        public int SMALL_CHART_CHANGE_WIDTH { get; set; }
        public int SMALL_CHART_CHANGE_HEIGHT { get; set; }
        public bool CURVED_LINE_DISABLED { get; set; }
        public bool PNP_CHART_ENABLED { get; set; }
        public bool PNP_CHART_PRICE_ALERT_ENABLED { get; set; }
        public bool GET_PRE_POST_LASTPRICE_DISABLED { get; set; }
        public bool START_DRAWING_TOOLS_EXPANDED { get; set; }
        public bool HIGH_CHART_INDICATORS_ENABLED { get; set; }
        public bool RIGHT_EDGE_PADDING_SAVE_ENABLED { get; set; }
        public bool SINGLE_STOCK_ENABLED { get; set; }
        public bool SSW_NOBG { get; set; }
        public bool HIDE_USE_BROWSER_INTERFACE_MENU { get; set; }
        public bool HIDE_USE_BROWSER_INTERFACE_MENU_DEVELOPMENT { get; set; }
        public bool DISPLAY_DEV_TOOLS_MENU { get; set; }
        public bool DEFAULT_ENABLE_TRADE_ORDER_ENTRY { get; set; }
        public bool EMA_CLOUD_ENABLED { get; set; }
        public int EMA_CLOUD_SECTION_COUNT { get; set; }
        public bool ZOOM_AND_SCROLL_ENABLED { get; set; }
        public int ZOOM_AND_SCROLL_ABSOLUTE_HEIGHT { get; set; }
        public bool Y_AXIS_PANNING_ENABLED { get; set; }
        public bool TRADE_ORDER_ENTRY_ENABLED { get; set; }
        public bool PLUS_MENU_ENABLED { get; set; }
        public int TWITTER_SHARING_WIDTH { get; set; }
        public int TWITTER_SHARING_HEIGHT { get; set; }
        /// <summary>
        /// This is a double, unlike the int width and height beside it, so it can hold a fractional
        /// value.
        /// </summary>
        public double TWITTER_SHARING_DELAY_MILLISECONDS { get; set; }
        public bool BUY_SELL_SYNC_TRADESIZE_ENABLED { get; set; }
        public string MONEY_MACHINE_REMOVE_MESSAGE { get; set; }
        public bool MONEY_MACHINE_TRADEWAVE_STOP_LOSS_CAN_MOVE_LOWER { get; set; }
        public bool MONEY_MACHINE_TRAILINGSTOP_STOP_LOSS_CAN_MOVE_LOWER { get; set; }

        public bool ALERTS_TEST_MODE_ENABLED { get; set; }
        public string ALERTS_CONFIG_STRING { get; set; }
        public string ALERT_CODES_IS_RESISTANCE { get; set; }
        /// <summary>
        /// The list forms sit beside the single string values of the same name; nothing shown here
        /// keeps the two in step.
        /// </summary>
        public List<string> ALERT_CODES_IS_RESISTANCES { get; set; }
        public string ALERT_CODES_IS_SUPPORT { get; set; }
        public List<string> ALERT_CODES_IS_SUPPORTS { get; set; }
        public string ALERT_CODE_FOR_CONSTANT_RESISTANCE { get; set; }
        public List<string> ALERT_CODE_FOR_CONSTANT_RESISTANCES { get; set; }
        public string ALERT_CODE_FOR_CONSTANT_SUPPORT { get; set; }
        public List<string> ALERT_CODE_FOR_CONSTANT_SUPPORTS { get; set; }
        public bool ALERTS_NO_REPEAT_ENABLED { get; set; }
        public int ALERTS_NO_REPEAT_INTERVAL { get; set; }

        /// <summary>
        /// Alert query strings for the next resistance and next support levels. SubscribeAlerts
        /// appends or replaces "&amp;SingleSymbol=" with the symbol it is given, so these must be
        /// non-null: a null value throws in GetConfigString.
        /// </summary>
        public string ALERTS_NEXT_RESISTANCE_CONFIG_STRING { get; set; }
        public string ALERTS_NEXT_SUPPORT_CONFIG_STRING { get; set; }

        public bool DEFAULT_DISPLAY_ALERTS_ON_CHART { get; set; }

        /// <summary>
        /// As a double this can hold a fractional percent such as 2.5, while the other constant
        /// resistance values below are ints.
        /// </summary>
        public double CONSTANT_RESISTANCE_VIEW_PADDING_PERCENT { get; set; }

        public int CONSTANT_RESISTANCE_STARTING_OPACITY { get; set; }

        public int CONSTANT_RESISTANCE_PAN_THRESHOLD { get; set; }

        public int CONSTANT_RESISTANCE_DISTANCE_PIXELS_THRESHOLD { get; set; }
        public int CONSTANT_RESISTANCE_HOVER_OPACITY { get; set; }
        public bool CONSTANT_RESISTANCE_CHART_COMPRESS_ENABLED { get; set; }
        public bool CONSTANT_RESISTANCE_ENABLED { get; set; }
        public bool CONSTANT_RESISTANCE_DEV_MODE_ONLY { get; set; }
        public bool TOTAL_VOLUME_DISPLAY_TOP_RIGHT { get; set; }
        public bool PRICE_ALERT_DIALOG_WITH_MOUSE_POSITION_ENABLED { get; set; }
        public bool ADVANCED_OEP_ENABLED { get; set; }
        public int ADVANCED_OEP_TOS_COUNT { get; set; }
        public int ADVANCED_OEP_HEIGHT { get; set; }
        public int ADVANCED_OEP_WIDTH { get; set; }
        public int ADVANCED_OEP_EXPANED_HEIGHT { get; set; }
        public int ADVANCED_OEP_EXPANED_WIDTH { get; set; }
        public int ADVANCED_OEP_DEVMODE_EXPANED_WIDTH { get; set; }
        public string ADVANCED_OEP_BASIC_TRADE_BUTTON_TEXT { get; set; }
        public string ADVANCED_OEP_ADVANCED_TRADE_BUTTON_TEXT { get; set; }
        public string OEP_CONNECT_BROKER_MESSAGE { get; set; }
        public bool ADVANCED_OEP_TOS_DEVMODE_ENABLED { get; set; }
        public double ADVANCED_OEP_TOS_FOURDECIMAL_LESSTHAN { get; set; }
        public bool ADVANCED_OEP_USE_CURRENT_TNS_PRICE { get; set; }
        public bool CHART_LAST_USE_CURRENT_TNS_PRICE { get; set; }
        public bool CHANGE_FROM_CLOSE_USE_TRADE_QUOTE { get; set; }
        public double ORDER_PROFITTARGET_PERCENT_DEFAULT { get;  set; }
        public double ORDER_STOPLOSS_PERCENT_DEFAULT { get; set; }
        /// <summary>
        /// Unlike HELP_POPUPS in the class above, this has no default and may be null.
        /// </summary>
        public XmlNodeList TITHEMES { get; set; }
    }
}
