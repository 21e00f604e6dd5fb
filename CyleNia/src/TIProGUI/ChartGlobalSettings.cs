/*
 * Copies chart configuration out of the CHARTS section of the global settings XML into the shared
 * ChartGlobalSetting object held by Charts. Initialize walks a node path for each setting and
 * reads a value, usually the VALUE attribute of a named child, passing a fallback literal
 * alongside it. A few settings are reshaped after reading: comma-separated alert-code strings
 * become lists, and three alert configuration strings switch to built-in query strings when the
 * read value is null or empty. Values are read only when Initialize runs, so it must follow the
 * loading of GuiEnvironment.GlobalSettings and the market-hours minutes, and must run again for
 * later changes to reach Charts.
 */
using System.Linq;

namespace CyleNia.TIProGUI
{
    /// <summary>
    /// Keeps no state of its own except Charts; because that property is static, every part of the
    /// program that reads Charts sees what Initialize wrote, and there is one settings object per
    /// process unless someone assigns a new one.
    /// </summary>
    public static class ChartGlobalSettings
    {
        /// <summary>
        /// Overwrites each Charts field it touches on every call, so calling it again replaces
        /// earlier values rather than merging with them. Each line starts again from
        /// GuiEnvironment.GlobalSettings and walks its node chain on its own. The lines are
        /// therefore independent of each other, except the list and config-string steps further
        /// down, which use a value assigned just before them and must keep that order.
        /// </summary>
        public static void Initialize()
        {
            // These two values come from MarketHoursSettingsModel, not from the XML. They are read
            // when this line runs, so MarketHoursSettingsModel must already hold its minutes by
            // then.
            Charts.PREMARKET_MINUTES = MarketHoursSettingsModel.PRE_MARKET_MINUTES;
            Charts.POSTMARKET_MINUTES = MarketHoursSettingsModel.POST_MARKET_MINUTES;

            // Unlike most settings, the two TIQ command names are looked up by name directly on
            // the CHARTS node rather than through a child node with a VALUE attribute; their
            // fallbacks are "candles_command" and "chart_data".
            Charts.TIQ_COMMAND = XML.XmlHelper.Property(XML.XmlHelper.Node(GuiEnvironment.GlobalSettings, "CHARTS"), "TIQ_COMMAND", "candles_command");
            Charts.TIQ_SUBCOMMAND = XML.XmlHelper.Property(XML.XmlHelper.Node(GuiEnvironment.GlobalSettings, "CHARTS"), "TIQ_SUBCOMMAND", "chart_data");
            // From here on most settings use the shape CHARTS/NAME with the value in a VALUE
            // attribute. The type of the fallback literal (string, int or bool) matches the field
            // it fills; HALT_RESUME_COMMAND falls back to "haltresume".
            Charts.HALT_RESUME_COMMAND = XML.XmlHelper.Property(XML.XmlHelper.Node(XML.XmlHelper.Node(GuiEnvironment.GlobalSettings, "CHARTS"), "HALT_RESUME_COMMAND"), "VALUE", "haltresume");
            // Integer setting with fallback 350; no minimum or maximum is enforced in this method,
            // so whatever number the XML gives is stored.
            Charts.GO_LEVEL_MINIMUM_ROWCOUNT = XML.XmlHelper.Property(XML.XmlHelper.Node(XML.XmlHelper.Node(GuiEnvironment.GlobalSettings, "CHARTS"), "GO_LEVEL_MINIMUM_ROWCOUNT"), "VALUE", 350);

            // Stores the HELP_POPUPS node itself, found two levels down under
            // CHARTS/COMPARISON_SYMBOLS, rather than a value read from it. No fallback is passed,
            // so the field holds whatever XmlHelper.Node returns for that path.
            Charts.HELP_POPUPS = XML.XmlHelper.Node(XML.XmlHelper.Node(XML.XmlHelper.Node(GuiEnvironment.GlobalSettings, "CHARTS"), "COMPARISON_SYMBOLS"), "HELP_POPUPS");

            // MAX_ORDERS_DISPLAY falls back to 5, and the GO/NO-GO status line flag on the next
            // line falls back to false.
            Charts.MAX_ORDERS_DISPLAY = XML.XmlHelper.Property(XML.XmlHelper.Node(XML.XmlHelper.Node(GuiEnvironment.GlobalSettings, "CHARTS"), "MAX_ORDERS_DISPLAY"), "VALUE", 5);
            Charts.SHOW_GO_NO_GO_STATUS_LINE = XML.XmlHelper.Property(XML.XmlHelper.Node(XML.XmlHelper.Node(GuiEnvironment.GlobalSettings, "CHARTS"), "SHOW_GO_NO_GO_STATUS_LINE"), "VALUE", false);

            // Falls back to false, so the anchor-bar-back display stays off unless the XML turns
            // it on.
            Charts.SHOW_ANCHOR_BAR_BACK = XML.XmlHelper.Property(XML.XmlHelper.Node(XML.XmlHelper.Node(GuiEnvironment.GlobalSettings, "CHARTS"), "SHOW_ANCHOR_BAR_BACK"), "VALUE", false);

            // The two throttles fall back to 250 for resizing and 1000 for the PNL refresh; both
            // field names give the unit as milliseconds.
            Charts.CHART_RESIZE_THROTTLE_MS = XML.XmlHelper.Property(XML.XmlHelper.Node(XML.XmlHelper.Node(GuiEnvironment.GlobalSettings, "CHARTS"), "CHART_RESIZE_THROTTLE_MS"), "VALUE", 250);
            Charts.CHART_PNL_REFRESH_THROTTLE_MS = XML.XmlHelper.Property(XML.XmlHelper.Node(XML.XmlHelper.Node(GuiEnvironment.GlobalSettings, "CHARTS"), "CHART_PNL_REFRESH_THROTTLE_MS"), "VALUE", 1000);

            // Browser charts
            Charts.BrowserCharts.URL = XML.XmlHelper.Property(XML.XmlHelper.Node(XML.XmlHelper.Node(XML.XmlHelper.Node(GuiEnvironment.GlobalSettings, "CHARTS"), "BROWSER_CHARTS"), "URL"), "VALUE", @"https://www.charts.example/chart/");
            // The three browser chart URLs share the path CHARTS/BROWSER_CHARTS/NAME. The regular
            // and internal-build URLs fall back to the same address, while the development URL
            // falls back to a different host.
            Charts.BrowserCharts.URL_INTERNALBUILD = XML.XmlHelper.Property(XML.XmlHelper.Node(XML.XmlHelper.Node(XML.XmlHelper.Node(GuiEnvironment.GlobalSettings, "CHARTS"), "BROWSER_CHARTS"), "URL_INTERNALBUILD"), "VALUE", @"https://www.charts.example/chart/");
            Charts.BrowserCharts.URL_DEVELOPMENT = XML.XmlHelper.Property(XML.XmlHelper.Node(XML.XmlHelper.Node(XML.XmlHelper.Node(GuiEnvironment.GlobalSettings, "CHARTS"), "BROWSER_CHARTS"), "URL_DEVELOPMENT"), "VALUE", @"https://test-www.charts.example/chart/");
            // Reads the element's InnerText instead of a VALUE attribute. No fallback string is
            // passed, and the null-conditional leaves the field null when Select yields null.
            Charts.BrowserCharts.EMOJI_STOCKMARKET_CATEGORY = XML.XmlHelper.Select(XML.XmlHelper.Node(XML.XmlHelper.Node(XML.XmlHelper.Node(GuiEnvironment.GlobalSettings, "CHARTS"), "BROWSER_CHARTS"), "EMOJI_STOCKMARKET_CATEGORY"))?.InnerText;
            // Falls back to an empty string. The text is stored exactly as read and is not parsed
            // here, so any format checking of the font sizes is left to the code that reads
            // EMOJI_FONT_SIZES.
            Charts.BrowserCharts.EMOJI_FONT_SIZES = XML.XmlHelper.Property(XML.XmlHelper.Node(XML.XmlHelper.Node(XML.XmlHelper.Node(GuiEnvironment.GlobalSettings, "CHARTS"), "BROWSER_CHARTS"), "EMOJI_FONT_SIZES"), "VALUE", string.Empty);
            // Colors are kept as raw strings and not parsed here. Fallbacks are "#444444" for the
            // dark separator and "#bcbcbc" for the light one.
            Charts.BrowserCharts.SSW_SEPARATOR_DARK_COLOR = XML.XmlHelper.Property(XML.XmlHelper.Node(XML.XmlHelper.Node(XML.XmlHelper.Node(GuiEnvironment.GlobalSettings, "CHARTS"), "BROWSER_CHARTS"), "SSW_SEPARATOR_DARK_COLOR"), "VALUE", "#444444");
            Charts.BrowserCharts.SSW_SEPARATOR_LIGHT_COLOR = XML.XmlHelper.Property(XML.XmlHelper.Node(XML.XmlHelper.Node(XML.XmlHelper.Node(GuiEnvironment.GlobalSettings, "CHARTS"), "BROWSER_CHARTS"), "SSW_SEPARATOR_LIGHT_COLOR"), "VALUE", "#bcbcbc");
            // Only the light "up" color has a non-empty fallback, "#269C26". The light "down"
            // color and both dark colors on the next three lines fall back to string.Empty.
            Charts.BrowserCharts.CHANGE_FROM_CLOSE_UP_COLOR_LIGHT = XML.XmlHelper.Property(XML.XmlHelper.Node(XML.XmlHelper.Node(XML.XmlHelper.Node(GuiEnvironment.GlobalSettings, "CHARTS"), "BROWSER_CHARTS"), "CHANGE_FROM_CLOSE_UP_COLOR_LIGHT"), "VALUE", "#269C26");
            Charts.BrowserCharts.CHANGE_FROM_CLOSE_DOWN_COLOR_LIGHT = XML.XmlHelper.Property(XML.XmlHelper.Node(XML.XmlHelper.Node(XML.XmlHelper.Node(GuiEnvironment.GlobalSettings, "CHARTS"), "BROWSER_CHARTS"), "CHANGE_FROM_CLOSE_DOWN_COLOR_LIGHT"), "VALUE", string.Empty);
            Charts.BrowserCharts.CHANGE_FROM_CLOSE_UP_COLOR_DARK = XML.XmlHelper.Property(XML.XmlHelper.Node(XML.XmlHelper.Node(XML.XmlHelper.Node(GuiEnvironment.GlobalSettings, "CHARTS"), "BROWSER_CHARTS"), "CHANGE_FROM_CLOSE_UP_COLOR_DARK"), "VALUE", string.Empty);
            Charts.BrowserCharts.CHANGE_FROM_CLOSE_DOWN_COLOR_DARK = XML.XmlHelper.Property(XML.XmlHelper.Node(XML.XmlHelper.Node(XML.XmlHelper.Node(GuiEnvironment.GlobalSettings, "CHARTS"), "BROWSER_CHARTS"), "CHANGE_FROM_CLOSE_DOWN_COLOR_DARK"), "VALUE", string.Empty);
            // The emoji default font size falls back to 32. Like the other numbers read in this
            // method, it gets no range check before it is stored.
            Charts.BrowserCharts.EMOJI_DEFAULT_FONT_SIZE = XML.XmlHelper.Property(XML.XmlHelper.Node(XML.XmlHelper.Node(XML.XmlHelper.Node(GuiEnvironment.GlobalSettings, "CHARTS"), "BROWSER_CHARTS"), "EMOJI_DEFAULT_FONT_SIZE"), "VALUE", 32);
            // The right-edge padding falls back to 28 bars. The minimum bar count for future
            // scrolling, on the next line, falls back to 5.
            Charts.BrowserCharts.RIGHT_EDGE_PADDING_BARCOUNT = XML.XmlHelper.Property(XML.XmlHelper.Node(XML.XmlHelper.Node(XML.XmlHelper.Node(GuiEnvironment.GlobalSettings, "CHARTS"), "BROWSER_CHARTS"), "RIGHT_EDGE_PADDING_BARCOUNT"), "VALUE", 28);
            Charts.BrowserCharts.FUTURE_SCROLLING_MIN_DISPLAY_BARCOUNT = XML.XmlHelper.Property(XML.XmlHelper.Node(XML.XmlHelper.Node(XML.XmlHelper.Node(GuiEnvironment.GlobalSettings, "CHARTS"), "BROWSER_CHARTS"), "FUTURE_SCROLLING_MIN_DISPLAY_BARCOUNT"), "VALUE", 5);
            // The SSW auto-collapse height falls back to 450 and SSW_BG_PERCENT falls back to 3.
            Charts.BrowserCharts.SSW_AUTO_COLLAPSE_HEIGHT = XML.XmlHelper.Property(XML.XmlHelper.Node(XML.XmlHelper.Node(XML.XmlHelper.Node(GuiEnvironment.GlobalSettings, "CHARTS"), "BROWSER_CHARTS"), "SSW_AUTO_COLLAPSE_HEIGHT"), "VALUE", 450);
            Charts.BrowserCharts.SSW_BG_PERCENT = XML.XmlHelper.Property(XML.XmlHelper.Node(XML.XmlHelper.Node(XML.XmlHelper.Node(GuiEnvironment.GlobalSettings, "CHARTS"), "BROWSER_CHARTS"), "SSW_BG_PERCENT"), "VALUE", 3);
            // The small-chart thresholds fall back to 500 wide and 400 high; each is read
            // separately, so one can be set in the XML without the other.
            Charts.BrowserCharts.SMALL_CHART_CHANGE_WIDTH = XML.XmlHelper.Property(XML.XmlHelper.Node(XML.XmlHelper.Node(XML.XmlHelper.Node(GuiEnvironment.GlobalSettings, "CHARTS"), "BROWSER_CHARTS"), "SMALL_CHART_CHANGE_WIDTH"), "VALUE", 500);
            Charts.BrowserCharts.SMALL_CHART_CHANGE_HEIGHT = XML.XmlHelper.Property(XML.XmlHelper.Node(XML.XmlHelper.Node(XML.XmlHelper.Node(GuiEnvironment.GlobalSettings, "CHARTS"), "BROWSER_CHARTS"), "SMALL_CHART_CHANGE_HEIGHT"), "VALUE", 400);
            // Boolean flags follow, with a mix of true and false fallbacks: PNP chart, PNP price
            // alerts, high-chart indicators, right-edge padding save and single stock fall back to
            // true, while the others in this run fall back to false.
            Charts.BrowserCharts.PNP_CHART_ENABLED = XML.XmlHelper.Property(XML.XmlHelper.Node(XML.XmlHelper.Node(XML.XmlHelper.Node(GuiEnvironment.GlobalSettings, "CHARTS"), "BROWSER_CHARTS"), "PNP_CHART_ENABLED"), "VALUE", true);
            Charts.BrowserCharts.PNP_CHART_PRICE_ALERT_ENABLED = XML.XmlHelper.Property(XML.XmlHelper.Node(XML.XmlHelper.Node(XML.XmlHelper.Node(GuiEnvironment.GlobalSettings, "CHARTS"), "BROWSER_CHARTS"), "PNP_CHART_PRICE_ALERT_ENABLED"), "VALUE", true);
            Charts.BrowserCharts.GET_PRE_POST_LASTPRICE_DISABLED = XML.XmlHelper.Property(XML.XmlHelper.Node(XML.XmlHelper.Node(XML.XmlHelper.Node(GuiEnvironment.GlobalSettings, "CHARTS"), "BROWSER_CHARTS"), "GET_PRE_POST_LASTPRICE_DISABLED"), "VALUE", false);
            Charts.BrowserCharts.START_DRAWING_TOOLS_EXPANDED = XML.XmlHelper.Property(XML.XmlHelper.Node(XML.XmlHelper.Node(XML.XmlHelper.Node(GuiEnvironment.GlobalSettings, "CHARTS"), "BROWSER_CHARTS"), "START_DRAWING_TOOLS_EXPANDED"), "VALUE", false);
            Charts.BrowserCharts.HIGH_CHART_INDICATORS_ENABLED = XML.XmlHelper.Property(XML.XmlHelper.Node(XML.XmlHelper.Node(XML.XmlHelper.Node(GuiEnvironment.GlobalSettings, "CHARTS"), "BROWSER_CHARTS"), "HIGH_CHART_INDICATORS_ENABLED"), "VALUE", true);
            Charts.BrowserCharts.RIGHT_EDGE_PADDING_SAVE_ENABLED = XML.XmlHelper.Property(XML.XmlHelper.Node(XML.XmlHelper.Node(XML.XmlHelper.Node(GuiEnvironment.GlobalSettings, "CHARTS"), "BROWSER_CHARTS"), "RIGHT_EDGE_PADDING_SAVE_ENABLED"), "VALUE", true);
            Charts.BrowserCharts.SINGLE_STOCK_ENABLED = XML.XmlHelper.Property(XML.XmlHelper.Node(XML.XmlHelper.Node(XML.XmlHelper.Node(GuiEnvironment.GlobalSettings, "CHARTS"), "BROWSER_CHARTS"), "SINGLE_STOCK_ENABLED"), "VALUE", true);
            Charts.BrowserCharts.CURVED_LINE_DISABLED = XML.XmlHelper.Property(XML.XmlHelper.Node(XML.XmlHelper.Node(XML.XmlHelper.Node(GuiEnvironment.GlobalSettings, "CHARTS"), "BROWSER_CHARTS"), "CURVED_LINE_DISABLED"), "VALUE", false);
            Charts.BrowserCharts.SSW_NOBG = XML.XmlHelper.Property(XML.XmlHelper.Node(XML.XmlHelper.Node(XML.XmlHelper.Node(GuiEnvironment.GlobalSettings, "CHARTS"), "BROWSER_CHARTS"), "SSW_NOBG"), "VALUE", false);
            // The regular and development variants of the browser-interface menu flag are separate
            // keys, so one value in the XML does not set the other; both fall back to false.
            Charts.BrowserCharts.HIDE_USE_BROWSER_INTERFACE_MENU = XML.XmlHelper.Property(XML.XmlHelper.Node(XML.XmlHelper.Node(XML.XmlHelper.Node(GuiEnvironment.GlobalSettings, "CHARTS"), "BROWSER_CHARTS"), "HIDE_USE_BROWSER_INTERFACE_MENU"), "VALUE", false);
            Charts.BrowserCharts.HIDE_USE_BROWSER_INTERFACE_MENU_DEVELOPMENT = XML.XmlHelper.Property(XML.XmlHelper.Node(XML.XmlHelper.Node(XML.XmlHelper.Node(GuiEnvironment.GlobalSettings, "CHARTS"), "BROWSER_CHARTS"), "HIDE_USE_BROWSER_INTERFACE_MENU_DEVELOPMENT"), "VALUE", false);
            Charts.BrowserCharts.DISPLAY_DEV_TOOLS_MENU = XML.XmlHelper.Property(XML.XmlHelper.Node(XML.XmlHelper.Node(XML.XmlHelper.Node(GuiEnvironment.GlobalSettings, "CHARTS"), "BROWSER_CHARTS"), "DISPLAY_DEV_TOOLS_MENU"), "VALUE", false);
            // Goes one level deeper than other browser settings, to CHARTSTYLES/TITHEMES, and
            // keeps that element's ChildNodes list. The field is null when Select yields null, and
            // no fallback is given.
            Charts.BrowserCharts.TITHEMES = XML.XmlHelper.Select(XML.XmlHelper.Node(XML.XmlHelper.Node(XML.XmlHelper.Node(XML.XmlHelper.Node(GuiEnvironment.GlobalSettings, "CHARTS"), "BROWSER_CHARTS"), "CHARTSTYLES"), "TITHEMES"))?.ChildNodes;
            // DEFAULT_ENABLE_TRADE_ORDER_ENTRY falls back to false, while
            // TRADE_ORDER_ENTRY_ENABLED, read further down under its own key, falls back to true;
            // the two are read independently.
            Charts.BrowserCharts.DEFAULT_ENABLE_TRADE_ORDER_ENTRY = XML.XmlHelper.Property(XML.XmlHelper.Node(XML.XmlHelper.Node(XML.XmlHelper.Node(GuiEnvironment.GlobalSettings, "CHARTS"), "BROWSER_CHARTS"), "DEFAULT_ENABLE_TRADE_ORDER_ENTRY"), "VALUE", false);

            /// <summary>
            /// EMA
            /// </summary>           
            Charts.BrowserCharts.EMA_CLOUD_ENABLED = XML.XmlHelper.Property(XML.XmlHelper.Node(XML.XmlHelper.Node(XML.XmlHelper.Node(GuiEnvironment.GlobalSettings, "CHARTS"), "BROWSER_CHARTS"), "EMA_CLOUD_ENABLED"), "VALUE", true);
            // The section count falls back to 3. It is read whether or not EMA_CLOUD_ENABLED is
            // true, so it holds a value even when the cloud is turned off.
            Charts.BrowserCharts.EMA_CLOUD_SECTION_COUNT = XML.XmlHelper.Property(XML.XmlHelper.Node(XML.XmlHelper.Node(XML.XmlHelper.Node(GuiEnvironment.GlobalSettings, "CHARTS"), "BROWSER_CHARTS"), "EMA_CLOUD_SECTION_COUNT"), "VALUE", 3);


            //// <summary>
            // / ZOOM_AND_SCROLL
            // /// </summary>
            Charts.BrowserCharts.ZOOM_AND_SCROLL_ENABLED = XML.XmlHelper.Property(XML.XmlHelper.Node(XML.XmlHelper.Node(XML.XmlHelper.Node(GuiEnvironment.GlobalSettings, "CHARTS"), "BROWSER_CHARTS"), "ZOOM_AND_SCROLL_ENABLED"), "VALUE", true);
            // The zoom-and-scroll absolute height falls back to 48. Y-axis panning, on the next
            // line, has its own key and falls back to true.
            Charts.BrowserCharts.ZOOM_AND_SCROLL_ABSOLUTE_HEIGHT = XML.XmlHelper.Property(XML.XmlHelper.Node(XML.XmlHelper.Node(XML.XmlHelper.Node(GuiEnvironment.GlobalSettings, "CHARTS"), "BROWSER_CHARTS"), "ZOOM_AND_SCROLL_ABSOLUTE_HEIGHT"), "VALUE", 48);
            Charts.BrowserCharts.Y_AXIS_PANNING_ENABLED = XML.XmlHelper.Property(XML.XmlHelper.Node(XML.XmlHelper.Node(XML.XmlHelper.Node(GuiEnvironment.GlobalSettings, "CHARTS"), "BROWSER_CHARTS"), "Y_AXIS_PANNING_ENABLED"), "VALUE", true);

            /// <summary>
            /// 주문 자동화
            /// </summary>
            Charts.BrowserCharts.TRADE_ORDER_ENTRY_ENABLED = XML.XmlHelper.Property(XML.XmlHelper.Node(XML.XmlHelper.Node(XML.XmlHelper.Node(GuiEnvironment.GlobalSettings, "CHARTS"), "BROWSER_CHARTS"), "TRADE_ORDER_ENTRY_ENABLED"), "VALUE", true);

            /// <summary>
            /// plus menu
            /// </summary>           
            Charts.BrowserCharts.PLUS_MENU_ENABLED = XML.XmlHelper.Property(XML.XmlHelper.Node(XML.XmlHelper.Node(XML.XmlHelper.Node(GuiEnvironment.GlobalSettings, "CHARTS"), "BROWSER_CHARTS"), "PLUS_MENU_ENABLED"), "VALUE", true);


            /// <summary>
            /// TwitterSharing
            /// </summary>
            Charts.BrowserCharts.TWITTER_SHARING_WIDTH = XML.XmlHelper.Property(XML.XmlHelper.Node(XML.XmlHelper.Node(XML.XmlHelper.Node(GuiEnvironment.GlobalSettings, "CHARTS"), "BROWSER_CHARTS"), "TWITTER_SHARING_WIDTH"), "VALUE", 1200);
            // Together with TWITTER_SHARING_WIDTH, whose fallback is 1200, this gives a default
            // sharing size of 1200 by 630.
            Charts.BrowserCharts.TWITTER_SHARING_HEIGHT = XML.XmlHelper.Property(XML.XmlHelper.Node(XML.XmlHelper.Node(XML.XmlHelper.Node(GuiEnvironment.GlobalSettings, "CHARTS"), "BROWSER_CHARTS"), "TWITTER_SHARING_HEIGHT"), "VALUE", 630);
            // Falls back to 2000; the field name gives the unit as milliseconds.
            Charts.BrowserCharts.TWITTER_SHARING_DELAY_MILLISECONDS = XML.XmlHelper.Property(XML.XmlHelper.Node(XML.XmlHelper.Node(XML.XmlHelper.Node(GuiEnvironment.GlobalSettings, "CHARTS"), "BROWSER_CHARTS"), "TWITTER_SHARING_DELAY_MILLISECONDS"), "VALUE", 2000);

            /// <summary>
            /// BuySell
            /// </summary>
            Charts.BrowserCharts.BUY_SELL_SYNC_TRADESIZE_ENABLED = XML.XmlHelper.Property(XML.XmlHelper.Node(XML.XmlHelper.Node(XML.XmlHelper.Node(GuiEnvironment.GlobalSettings, "CHARTS"), "BROWSER_CHARTS"), "BUY_SELL_SYNC_TRADESIZE_ENABLED"), "VALUE", false);

            // The message falls back to an empty string. The two stop-loss flags on the next lines
            // fall back to false, and each is read under its own key.
            Charts.BrowserCharts.MONEY_MACHINE_REMOVE_MESSAGE = XML.XmlHelper.Property(XML.XmlHelper.Node(XML.XmlHelper.Node(XML.XmlHelper.Node(GuiEnvironment.GlobalSettings, "CHARTS"), "BROWSER_CHARTS"), "MONEY_MACHINE_REMOVE_MESSAGE"), "VALUE", string.Empty);
            Charts.BrowserCharts.MONEY_MACHINE_TRADEWAVE_STOP_LOSS_CAN_MOVE_LOWER = XML.XmlHelper.Property(XML.XmlHelper.Node(XML.XmlHelper.Node(XML.XmlHelper.Node(GuiEnvironment.GlobalSettings, "CHARTS"), "BROWSER_CHARTS"), "MONEY_MACHINE_TRADEWAVE_STOP_LOSS_CAN_MOVE_LOWER"), "VALUE", false);
            Charts.BrowserCharts.MONEY_MACHINE_TRAILINGSTOP_STOP_LOSS_CAN_MOVE_LOWER = XML.XmlHelper.Property(XML.XmlHelper.Node(XML.XmlHelper.Node(XML.XmlHelper.Node(GuiEnvironment.GlobalSettings, "CHARTS"), "BROWSER_CHARTS"), "MONEY_MACHINE_TRAILINGSTOP_STOP_LOSS_CAN_MOVE_LOWER"), "VALUE", false);

            /// <summary>
            /// ALERTS_TEST_MODE
            /// </summary>
            Charts.BrowserCharts.ALERTS_TEST_MODE_ENABLED = XML.XmlHelper.Property(XML.XmlHelper.Node(XML.XmlHelper.Node(XML.XmlHelper.Node(GuiEnvironment.GlobalSettings, "CHARTS"), "BROWSER_CHARTS"), "ALERTS_TEST_MODE_ENABLED"), "VALUE", false);

            /// <summary>
            /// ALERTS_NO_REPEAT
            /// </summary>
            Charts.BrowserCharts.ALERTS_NO_REPEAT_ENABLED = XML.XmlHelper.Property(XML.XmlHelper.Node(XML.XmlHelper.Node(XML.XmlHelper.Node(GuiEnvironment.GlobalSettings, "CHARTS"), "BROWSER_CHARTS"), "ALERTS_NO_REPEAT_ENABLED"), "VALUE", true);
            // The interval falls back to 5. It is read separately from ALERTS_NO_REPEAT_ENABLED,
            // so it is stored even when that flag is false.
            Charts.BrowserCharts.ALERTS_NO_REPEAT_INTERVAL = XML.XmlHelper.Property(XML.XmlHelper.Node(XML.XmlHelper.Node(XML.XmlHelper.Node(GuiEnvironment.GlobalSettings, "CHARTS"), "BROWSER_CHARTS"), "ALERTS_NO_REPEAT_INTERVAL"), "VALUE", 5);


            /// <summary>
            /// ALERT_CODES
            /// </summary>           
            Charts.BrowserCharts.ALERT_CODES_IS_RESISTANCE = XML.XmlHelper.Property(XML.XmlHelper.Node(XML.XmlHelper.Node(XML.XmlHelper.Node(GuiEnvironment.GlobalSettings, "CHARTS"), "BROWSER_CHARTS"), "ALERT_CODES_IS_RESISTANCE"), "VALUE", "NHP,NHPF,NPRE,HPOST");
            // Splits on ',' without trimming and without dropping empty entries. The fallback
            // "NHP,NHPF,NPRE,HPOST" gives four codes, "NHP, NHPF" would give "NHP" and " NHPF"
            // with a leading space, and a trailing comma adds an empty entry. This line must stay
            // after the assignment above it, because it splits the string that assignment just
            // stored.
            Charts.BrowserCharts.ALERT_CODES_IS_RESISTANCES = Charts.BrowserCharts.ALERT_CODES_IS_RESISTANCE.Split(',').ToList();

            Charts.BrowserCharts.ALERT_CODES_IS_SUPPORT = XML.XmlHelper.Property(XML.XmlHelper.Node(XML.XmlHelper.Node(XML.XmlHelper.Node(GuiEnvironment.GlobalSettings, "CHARTS"), "BROWSER_CHARTS"), "ALERT_CODES_IS_SUPPORT"), "VALUE", "CDLS,CBS,CBSC,NLP,NLPF,NLB,NLBF,NLAF");
            // Built the same way from the support string; its fallback
            // "CDLS,CBS,CBSC,NLP,NLPF,NLB,NLBF,NLAF" gives a list of eight codes.
            Charts.BrowserCharts.ALERT_CODES_IS_SUPPORTS = Charts.BrowserCharts.ALERT_CODES_IS_SUPPORT.Split(',').ToList();

            /// <summary>
            /// Price alert
            /// </summary>           
            Charts.BrowserCharts.DEFAULT_DISPLAY_ALERTS_ON_CHART = XML.XmlHelper.Property(XML.XmlHelper.Node(XML.XmlHelper.Node(XML.XmlHelper.Node(GuiEnvironment.GlobalSettings, "CHARTS"), "BROWSER_CHARTS"), "DEFAULT_DISPLAY_ALERTS_ON_CHART"), "VALUE", true);
            // The fallback "NHP,NHPF" repeats two codes from the resistance fallback above, so
            // when both keys are missing those codes appear in both lists.
            Charts.BrowserCharts.ALERT_CODE_FOR_CONSTANT_RESISTANCE = XML.XmlHelper.Property(XML.XmlHelper.Node(XML.XmlHelper.Node(XML.XmlHelper.Node(GuiEnvironment.GlobalSettings, "CHARTS"), "BROWSER_CHARTS"), "ALERT_CODE_FOR_CONSTANT_RESISTANCE"), "VALUE", "NHP,NHPF");
            // Has the same Split behaviour as the resistance and support lists, and must likewise
            // follow the assignment of the string it splits.
            Charts.BrowserCharts.ALERT_CODE_FOR_CONSTANT_RESISTANCES = Charts.BrowserCharts.ALERT_CODE_FOR_CONSTANT_RESISTANCE.Split(',').ToList();
            // The fallback "NLP,NLPF" repeats two codes from the support fallback above, so when
            // both keys are missing those codes appear in both lists.
            Charts.BrowserCharts.ALERT_CODE_FOR_CONSTANT_SUPPORT = XML.XmlHelper.Property(XML.XmlHelper.Node(XML.XmlHelper.Node(XML.XmlHelper.Node(GuiEnvironment.GlobalSettings, "CHARTS"), "BROWSER_CHARTS"), "ALERT_CODE_FOR_CONSTANT_SUPPORT"), "VALUE", "NLP,NLPF");
            // Has the same Split behaviour as the constant-resistance list and must follow the
            // string assigned on the line above.
            Charts.BrowserCharts.ALERT_CODE_FOR_CONSTANT_SUPPORTS = Charts.BrowserCharts.ALERT_CODE_FOR_CONSTANT_SUPPORT.Split(',').ToList();

            // The constant-resistance tuning values are plain integers: the view padding percent
            // falls back to 20, the starting opacity to 30, the pan threshold to 30, the pixel
            // distance threshold to 20 and the hover opacity to 100.
            Charts.BrowserCharts.CONSTANT_RESISTANCE_VIEW_PADDING_PERCENT = XML.XmlHelper.Property(XML.XmlHelper.Node(XML.XmlHelper.Node(XML.XmlHelper.Node(GuiEnvironment.GlobalSettings, "CHARTS"), "BROWSER_CHARTS"), "CONSTANT_RESISTANCE_VIEW_PADDING_PERCENT"), "VALUE", 20);
            Charts.BrowserCharts.CONSTANT_RESISTANCE_STARTING_OPACITY = XML.XmlHelper.Property(XML.XmlHelper.Node(XML.XmlHelper.Node(XML.XmlHelper.Node(GuiEnvironment.GlobalSettings, "CHARTS"), "BROWSER_CHARTS"), "CONSTANT_RESISTANCE_STARTING_OPACITY"), "VALUE", 30);
            Charts.BrowserCharts.CONSTANT_RESISTANCE_PAN_THRESHOLD = XML.XmlHelper.Property(XML.XmlHelper.Node(XML.XmlHelper.Node(XML.XmlHelper.Node(GuiEnvironment.GlobalSettings, "CHARTS"), "BROWSER_CHARTS"), "CONSTANT_RESISTANCE_PAN_THRESHOLD"), "VALUE", 30);
            Charts.BrowserCharts.CONSTANT_RESISTANCE_DISTANCE_PIXELS_THRESHOLD = XML.XmlHelper.Property(XML.XmlHelper.Node(XML.XmlHelper.Node(XML.XmlHelper.Node(GuiEnvironment.GlobalSettings, "CHARTS"), "BROWSER_CHARTS"), "CONSTANT_RESISTANCE_DISTANCE_PIXELS_THRESHOLD"), "VALUE", 20);
            Charts.BrowserCharts.CONSTANT_RESISTANCE_HOVER_OPACITY = XML.XmlHelper.Property(XML.XmlHelper.Node(XML.XmlHelper.Node(XML.XmlHelper.Node(GuiEnvironment.GlobalSettings, "CHARTS"), "BROWSER_CHARTS"), "CONSTANT_RESISTANCE_HOVER_OPACITY"), "VALUE", 100);

            // These three flags are read independently. With their fallbacks, compress is off, the
            // feature is on and dev-mode-only is on; the XML can set each one on its own.
            Charts.BrowserCharts.CONSTANT_RESISTANCE_CHART_COMPRESS_ENABLED = XML.XmlHelper.Property(XML.XmlHelper.Node(XML.XmlHelper.Node(XML.XmlHelper.Node(GuiEnvironment.GlobalSettings, "CHARTS"), "BROWSER_CHARTS"), "CONSTANT_RESISTANCE_CHART_COMPRESS_ENABLED"), "VALUE", false);
            Charts.BrowserCharts.CONSTANT_RESISTANCE_ENABLED = XML.XmlHelper.Property(XML.XmlHelper.Node(XML.XmlHelper.Node(XML.XmlHelper.Node(GuiEnvironment.GlobalSettings, "CHARTS"), "BROWSER_CHARTS"), "CONSTANT_RESISTANCE_ENABLED"), "VALUE", true);
            Charts.BrowserCharts.CONSTANT_RESISTANCE_DEV_MODE_ONLY = XML.XmlHelper.Property(XML.XmlHelper.Node(XML.XmlHelper.Node(XML.XmlHelper.Node(GuiEnvironment.GlobalSettings, "CHARTS"), "BROWSER_CHARTS"), "CONSTANT_RESISTANCE_DEV_MODE_ONLY"), "VALUE", true);

            // Both flags fall back to true: the total-volume top-right display here and the price
            // alert dialog positioned at the mouse on the next line.
            Charts.BrowserCharts.TOTAL_VOLUME_DISPLAY_TOP_RIGHT = XML.XmlHelper.Property(XML.XmlHelper.Node(XML.XmlHelper.Node(XML.XmlHelper.Node(GuiEnvironment.GlobalSettings, "CHARTS"), "BROWSER_CHARTS"), "TOTAL_VOLUME_DISPLAY_TOP_RIGHT"), "VALUE", true);
            Charts.BrowserCharts.PRICE_ALERT_DIALOG_WITH_MOUSE_POSITION_ENABLED = XML.XmlHelper.Property(XML.XmlHelper.Node(XML.XmlHelper.Node(XML.XmlHelper.Node(GuiEnvironment.GlobalSettings, "CHARTS"), "BROWSER_CHARTS"), "PRICE_ALERT_DIALOG_WITH_MOUSE_POSITION_ENABLED"), "VALUE", true);

            /// <summary>
            /// ADVANCED_ORDER_ENTRY_PANEL
            /// </summary>
            Charts.BrowserCharts.ADVANCED_OEP_ENABLED = XML.XmlHelper.Property(XML.XmlHelper.Node(XML.XmlHelper.Node(XML.XmlHelper.Node(GuiEnvironment.GlobalSettings, "CHARTS"), "BROWSER_CHARTS"), "ADVANCED_OEP_ENABLED"), "VALUE", true);
            // The TOS count falls back to 100. The panel size fallbacks that follow are 340 wide
            // by 360 high, 575 wide by 390 high in the EXPANED variant, and 962 wide for the
            // dev-mode EXPANED width.
            Charts.BrowserCharts.ADVANCED_OEP_TOS_COUNT = XML.XmlHelper.Property(XML.XmlHelper.Node(XML.XmlHelper.Node(XML.XmlHelper.Node(GuiEnvironment.GlobalSettings, "CHARTS"), "BROWSER_CHARTS"), "ADVANCED_OEP_TOS_COUNT"), "VALUE", 100);
            Charts.BrowserCharts.ADVANCED_OEP_HEIGHT = XML.XmlHelper.Property(XML.XmlHelper.Node(XML.XmlHelper.Node(XML.XmlHelper.Node(GuiEnvironment.GlobalSettings, "CHARTS"), "BROWSER_CHARTS"), "ADVANCED_OEP_HEIGHT"), "VALUE", 360);
            Charts.BrowserCharts.ADVANCED_OEP_EXPANED_HEIGHT = XML.XmlHelper.Property(XML.XmlHelper.Node(XML.XmlHelper.Node(XML.XmlHelper.Node(GuiEnvironment.GlobalSettings, "CHARTS"), "BROWSER_CHARTS"), "ADVANCED_OEP_EXPANED_HEIGHT"), "VALUE", 390);
            Charts.BrowserCharts.ADVANCED_OEP_WIDTH = XML.XmlHelper.Property(XML.XmlHelper.Node(XML.XmlHelper.Node(XML.XmlHelper.Node(GuiEnvironment.GlobalSettings, "CHARTS"), "BROWSER_CHARTS"), "ADVANCED_OEP_WIDTH"), "VALUE", 340);
            Charts.BrowserCharts.ADVANCED_OEP_EXPANED_WIDTH = XML.XmlHelper.Property(XML.XmlHelper.Node(XML.XmlHelper.Node(XML.XmlHelper.Node(GuiEnvironment.GlobalSettings, "CHARTS"), "BROWSER_CHARTS"), "ADVANCED_OEP_EXPANED_WIDTH"), "VALUE", 575);
            Charts.BrowserCharts.ADVANCED_OEP_DEVMODE_EXPANED_WIDTH = XML.XmlHelper.Property(XML.XmlHelper.Node(XML.XmlHelper.Node(XML.XmlHelper.Node(GuiEnvironment.GlobalSettings, "CHARTS"), "BROWSER_CHARTS"), "ADVANCED_OEP_DEVMODE_EXPANED_WIDTH"), "VALUE", 962);
            // The button captions and the broker message on the next lines are display strings
            // whose fallbacks are the English texts given here.
            Charts.BrowserCharts.ADVANCED_OEP_BASIC_TRADE_BUTTON_TEXT = XML.XmlHelper.Property(XML.XmlHelper.Node(XML.XmlHelper.Node(XML.XmlHelper.Node(GuiEnvironment.GlobalSettings, "CHARTS"), "BROWSER_CHARTS"), "ADVANCED_OEP_BASIC_TRADE_BUTTON_TEXT"), "VALUE", "Basic Trade");
            Charts.BrowserCharts.ADVANCED_OEP_ADVANCED_TRADE_BUTTON_TEXT = XML.XmlHelper.Property(XML.XmlHelper.Node(XML.XmlHelper.Node(XML.XmlHelper.Node(GuiEnvironment.GlobalSettings, "CHARTS"), "BROWSER_CHARTS"), "ADVANCED_OEP_ADVANCED_TRADE_BUTTON_TEXT"), "VALUE", "Advanced Trade");
            Charts.BrowserCharts.OEP_CONNECT_BROKER_MESSAGE = XML.XmlHelper.Property(XML.XmlHelper.Node(XML.XmlHelper.Node(XML.XmlHelper.Node(GuiEnvironment.GlobalSettings, "CHARTS"), "BROWSER_CHARTS"), "OEP_CONNECT_BROKER_MESSAGE"), "VALUE", "Please connect Broker");
            // The TOS dev-mode flag falls back to false. The FOURDECIMAL_LESSTHAN value on the
            // next line is an integer with fallback 1.
            Charts.BrowserCharts.ADVANCED_OEP_TOS_DEVMODE_ENABLED = XML.XmlHelper.Property(XML.XmlHelper.Node(XML.XmlHelper.Node(XML.XmlHelper.Node(GuiEnvironment.GlobalSettings, "CHARTS"), "BROWSER_CHARTS"), "ADVANCED_OEP_TOS_DEVMODE_ENABLED"), "VALUE", false);
            Charts.BrowserCharts.ADVANCED_OEP_TOS_FOURDECIMAL_LESSTHAN = XML.XmlHelper.Property(XML.XmlHelper.Node(XML.XmlHelper.Node(XML.XmlHelper.Node(GuiEnvironment.GlobalSettings, "CHARTS"), "BROWSER_CHARTS"), "ADVANCED_OEP_TOS_FOURDECIMAL_LESSTHAN"), "VALUE", 1);

            /// <summary>
            /// CHANGE_FROM_CLOSE
            /// </summary>
            Charts.BrowserCharts.ADVANCED_OEP_USE_CURRENT_TNS_PRICE = XML.XmlHelper.Property(XML.XmlHelper.Node(XML.XmlHelper.Node(XML.XmlHelper.Node(GuiEnvironment.GlobalSettings, "CHARTS"), "BROWSER_CHARTS"), "ADVANCED_OEP_USE_CURRENT_TNS_PRICE"), "VALUE", true);
            // This flag and the ones on the lines around it fall back to true. The profit-target
            // and stop-loss percent defaults that follow both fall back to 3.
            Charts.BrowserCharts.CHART_LAST_USE_CURRENT_TNS_PRICE = XML.XmlHelper.Property(XML.XmlHelper.Node(XML.XmlHelper.Node(XML.XmlHelper.Node(GuiEnvironment.GlobalSettings, "CHARTS"), "BROWSER_CHARTS"), "CHART_LAST_USE_CURRENT_TNS_PRICE"), "VALUE", true);
            Charts.BrowserCharts.CHANGE_FROM_CLOSE_USE_TRADE_QUOTE = XML.XmlHelper.Property(XML.XmlHelper.Node(XML.XmlHelper.Node(XML.XmlHelper.Node(GuiEnvironment.GlobalSettings, "CHARTS"), "BROWSER_CHARTS"), "CHANGE_FROM_CLOSE_USE_TRADE_QUOTE"), "VALUE", true);
            Charts.BrowserCharts.ORDER_PROFITTARGET_PERCENT_DEFAULT = XML.XmlHelper.Property(XML.XmlHelper.Node(XML.XmlHelper.Node(XML.XmlHelper.Node(GuiEnvironment.GlobalSettings, "CHARTS"), "BROWSER_CHARTS"), "ORDER_PROFITTARGET_PERCENT_DEFAULT"), "VALUE", 3);
            Charts.BrowserCharts.ORDER_STOPLOSS_PERCENT_DEFAULT = XML.XmlHelper.Property(XML.XmlHelper.Node(XML.XmlHelper.Node(XML.XmlHelper.Node(GuiEnvironment.GlobalSettings, "CHARTS"), "BROWSER_CHARTS"), "ORDER_STOPLOSS_PERCENT_DEFAULT"), "VALUE", 3);


            //ALERTS 설정값
            string defaultConfigValue = "form=1&Sh_NHP=on&Sh_NLP=on&Sh_PFL75C=on&Sh_PFL25C=on&Sh_PFH75C=on&Sh_PFH25C=on&Sh_PFL75O=on&Sh_PFL25O=on&Sh_PFH75O=on&Sh_PFH25O=on&Sh_PFL75=on&Sh_PFL25=on&Sh_PFH75=on&Sh_PFH25=on&Sh_PUD=on&Sh_PDD=on&Sh_BBU=on&Sh_BBD=on&Sh_CDHR=on&Sh_CDLS=on&Sh_CAO=on&Sh_CBO=on&Sh_CAC=on&Sh_CBC=on&Sh_C=on&QC=7&Sh_SV=on&QSV=2&Sh_UNOP=on&Sh_HALT=on&Sh_RESUME=on&Sh_RUN=on&QRUN=0.1&Sh_RDN=on&QRDN=0.1&Sh_RU=on&QRU=5&Sh_RD=on&QRD=5&Sh_CA200=on&Sh_CB200=on&Sh_CA20=on&Sh_CB20=on&Sh_CAVC=on&Sh_CBVC=on&Sh_VDU=on&Sh_VDD=on&Sh_GDR=on&Sh_GUR=on&Sh_FGUR=on&Sh_FGDR=on&Sh_CHBO=on&Sh_CHBD=on&Sh_CBO5=on&Sh_CBD5=on&Sh_CBO10=on&Sh_CBD10=on&Sh_CBO15=on&Sh_CBD15=on&Sh_CBO30=on&Sh_CBD30=on&Sh_CARC=on&Sh_CBSC=on&Sh_CAR=on&Sh_CBS=on&Sh_BP=on&Sh_IDH5=on&Sh_IDL5=on&Sh_IDH10=on&Sh_IDL10=on&Sh_IDH15=on&Sh_IDL15=on&Sh_IDH30=on&Sh_IDL30=on&Sh_IDH60=on&Sh_IDL60=on&Sh_ORU5=on&Sh_ORD5=on&Sh_ORU15=on&Sh_ORD15=on&Sh_ORU30=on&Sh_ORD30=on&Sh_ORU60=on&Sh_ORD60=on&Sh_SMAU2=on&Sh_SMAD2=on&Sh_SMAU5=on&Sh_SMAD5=on&Sh_SMAU15=on&Sh_SMAD15=on&Sh_NR7_5=on&Sh_NR7=on&Sh_WRB5=on&Sh_NLB=on&Sh_LBS=on&Sh_LAS=on&Sh_NHA=on&X_NYSE=on&X_ARCA=on&X_AMEX=on&XN=on&X_PINK=on&X_OTCQB=on&X_OTCQX=on&X_BATS=on&X_SMAL=on&X_CAT=on&X_CAV=on&WN=single+symbol+chart&show0=D_Type&show1=D_Time&show2=D_Symbol&show3=D_Desc&show4=Price&show5=&col_ver=1&EntireUniverse=3";
            // Reads the setting with an empty-string fallback so that the next line can treat a
            // missing entry and a blank one in the same way.
            string myAlertconfigValue = XML.XmlHelper.Property(XML.XmlHelper.Node(XML.XmlHelper.Node(XML.XmlHelper.Node(GuiEnvironment.GlobalSettings, "CHARTS"), "BROWSER_CHARTS"), "ALERTS_CONFIG_STRING"), "VALUE", string.Empty);
            // Uses IsNullOrEmpty, not IsNullOrWhiteSpace, so a value made only of spaces is kept
            // as it is. Any non-empty value replaces the whole built-in query string; the
            // individual key=value pairs are not merged.
            Charts.BrowserCharts.ALERTS_CONFIG_STRING = string.IsNullOrEmpty(myAlertconfigValue) == true ? defaultConfigValue : myAlertconfigValue;

            // The built-in fallback has the same '&'-joined key=value form as the alerts string
            // above. It is used only when the XML value is null or empty.
            string defaultResistanceConfigValue = "form=1&Sh_NHP=on&MinFCP=2&MinRV=2&MinTV=300000&MinVol1=1000&MinVol5=300&X_NYSE=on&X_ARCA=on&X_AMEX=on&EntireUniverse=3&XN=on&WN=Breaking+out+on+Volume&show0=D_Type&show1=D_Time&show2=D_Symbol&show3=D_Desc&show4=Price&show5=RV&show6=TV&show7=FCP&show8=Vol1&show9=Vol5&show10=PV&show11=Count&show12=&col_ver=1";
            // Read with an empty fallback so that the check on the next line decides between the
            // XML value and the built-in string.
            string myResistanceconfigValue = XML.XmlHelper.Property(XML.XmlHelper.Node(XML.XmlHelper.Node(XML.XmlHelper.Node(GuiEnvironment.GlobalSettings, "CHARTS"), "BROWSER_CHARTS"), "ALERTS_NEXT_RESISTANCE_CONFIG_STRING"), "VALUE", string.Empty);
            // Uses the same rule as ALERTS_CONFIG_STRING: a null or empty value selects the
            // built-in string, and anything else is stored unchanged.
            Charts.BrowserCharts.ALERTS_NEXT_RESISTANCE_CONFIG_STRING = string.IsNullOrEmpty(myResistanceconfigValue) == true ? defaultResistanceConfigValue : myResistanceconfigValue;

            // The built-in fallback for the next-support alerts, in the same query-string form; it
            // is used only when the XML value is null or empty.
            string defaultSupportConfigValue = "form=1&Sh_NLPF=on&Sh_LPRE=on&Sh_LPOST=on&MinPrice=1&MinVol=200000&X_NYSE=on&X_AMEX=on&XN=on&XX=on&EntireUniverse=3&SL_1_5=on&WN=New+Daily+Lows&show0=D_Symbol&show1=D_Type&show2=D_Time&show3=D_Desc&show4=Price&show5=FCD&show6=FCP&show7=TV&show8=RV&show12=&col_ver=1";
            // Read with an empty fallback so that the check on the next line decides between the
            // XML value and the built-in string.
            string mySupportconfigValue = XML.XmlHelper.Property(XML.XmlHelper.Node(XML.XmlHelper.Node(XML.XmlHelper.Node(GuiEnvironment.GlobalSettings, "CHARTS"), "BROWSER_CHARTS"), "ALERTS_NEXT_SUPPORT_CONFIG_STRING"), "VALUE", string.Empty);
            // Same rule again: a null or empty value selects defaultSupportConfigValue, and any
            // other text, whitespace included, is stored as read.
            Charts.BrowserCharts.ALERTS_NEXT_SUPPORT_CONFIG_STRING = string.IsNullOrEmpty(mySupportconfigValue) == true ? defaultSupportConfigValue : mySupportconfigValue;
        }

        /// <summary>
        /// Created once when the class is first used, so code that reads Charts before Initialize
        /// runs sees the settings object's own field values. Initialize writes into whatever object
        /// Charts holds at that moment, so an object assigned through the public setter gets no XML
        /// values until Initialize is called again.
        /// </summary>
        public static ChartGlobalSetting Charts { get; set; } = new ChartGlobalSetting();

    }
}
