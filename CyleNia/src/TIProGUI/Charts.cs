/*
 * Declares the fields of a WinForms chart window and the constructor that wires it up. The fields
 * hold the chart's state: named images and toolbar annotations, reusable line and label
 * annotations, theme colours, display flags, cached version counters and the context-menu items.
 * The constructor runs in a fixed order. It registers the instance, stores the connection services
 * and applies the optional primitive or order-entry settings. It then creates the designer
 * controls, registers every image with chart1 and builds the menu that matches the mode. Finally
 * it reads XML overrides and subscribes to library, mouse, annotation, login and global
 * GuiEnvironment events.
 */
using CefSharp.WinForms;
using Facebook;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.Drawing;
using System.Collections.Generic;
using System.Windows.Forms;
using System.Windows.Forms.DataVisualization.Charting;
using System.Windows.Media;
using System.Net.Http;
using System.Security.AccessControl;
using System.Xml;
using CyleNia.MiscSupport;
using CyleNia.ZenbeLio;
using CyleNia.ZenbeLio.Interfaces;
using CyleNia.TIProGUI.Charting;
using CyleNia.TIProGUI.Charting.Controls;
using CyleNia.TIProGUI.Charting.Controls.ComparisonSymbol;
using CyleNia.TIProGUI.Charting.JavaScriptBridge.Models;
using CyleNia.TIProGUI.Properties;
using CyleNia.TIProSpeechManager;
using CyleNia.XML;
using WeifenLuo.WinFormsUI.Docking;
using Color = System.Drawing.Color;
using Component = System.ComponentModel.Component;
using Font = System.Drawing.Font;
using Image = System.Drawing.Image;
using Size = System.Drawing.Size;
using SmoothingMode = System.Drawing.Drawing2D.SmoothingMode;
using SystemColors = System.Drawing.SystemColors;

namespace CyleNia.TIProGUI
{
    public partial class Charts : System.Windows.Forms.Form, IAcceptSymbolLinking, ISaveLayout, ISnapToGrid, IDemoMode, ICultureListener, IFont, IAccountStatusChanged, TopListRequest.Listener, IHandlesAIData, IContextMenuStrip, ISymbolLinkingChannel
    {

        #region AI Indicators

        /// <summary>
        /// Reads the VALUE attribute of the AI_LONG_TERM_COMMAND node under AI_LONG_TERM in the
        /// global settings, and falls back to "ai_long_term" when the node or attribute is missing.
        /// Field initializers run before the constructor body, so GuiEnvironment.GlobalSettings
        /// must already be loaded before any Charts instance is created.
        /// </summary>
        string _serverCommand = XmlHelper.Property(XmlHelper.Node(XmlHelper.Node(GuiEnvironment.GlobalSettings, "AI_LONG_TERM"), "AI_LONG_TERM_COMMAND"), "VALUE", "ai_long_term");
        /// <summary>
        /// Column metadata taken from the LongTermStrategyTrade class for the "CHART" context. It
        /// is computed once per window when the instance is constructed, not on each use.
        /// </summary>
        List<ColumnInfo> _columns = RowDataHelper.GetColumnInfoFromClass(typeof(LongTermStrategyTrade), "CHART");
        /// <summary>
        /// Bar-count limits are readonly instance fields, so only their initializers or a
        /// constructor can set them. This constructor leaves them at these values.
        /// </summary>
        private readonly int INITIAL_BARS_TO_LOAD = 350;
        private readonly int MINIMUM_BARS_TO_DISPLAY = 3;
        private readonly int MINIMUM_CHART_WIDTH = 100;        // enforce minimum chart width of 100 pixels
        /// <summary>
        /// Starts as an empty string rather than null, so string operations on it work before any
        /// symbol is assigned.
        /// </summary>
        private string _symbol = "";

        #endregion

        /// <summary>
        /// New windows default to five-minute bars until a caller or saved layout assigns another
        /// timeframe through this public setter.
        /// </summary>
        public ChartTimeframe ChartTimeframe { get; set; } = ChartTimeframe.FiveMinute;
        /// <summary>
        /// Starts as an empty list instead of null, so code can enumerate or add indicators before
        /// any layout is loaded.
        /// </summary>
        private List<Charting.TiqColumn> _currentChartIndicators { get; set; } = new List<Charting.TiqColumn>();
        private DescriptionFormatter _descriptionFormatter = new DescriptionFormatter();
        /// <summary>
        /// Looked up once per window from the CHARTS section of the XML config. If that config
        /// changes later, existing windows keep what they read here.
        /// </summary>
        List<XmlNode> _phrases = XmlHelper.Node(XmlHelper.Node(GuiEnvironment.XmlConfig, "CHARTS"), "PHRASES"); // phrases
        /// <summary>
        /// The constructor replaces this instance with a fresh Link before adding it to linkLabel,
        /// so this initial object is not the one attached.
        /// </summary>
        LinkLabel.Link _link = new LinkLabel.Link();
        /// <summary>
        /// Starts empty; being a List, it keeps insertion order and allows duplicate RowData
        /// entries.
        /// </summary>
        private List<CyleNia.MiscSupport.RowData> allTradesRowData = new List<CyleNia.MiscSupport.RowData>();

        // ------Alerts------------
        private readonly NamedImage _priceAlertWorkingImage = new NamedImage("WORKING", Resources.light_blue_pin);
        /// <summary>
        /// Each NamedImage pairs a lookup name with a bitmap. Once added to chart1.Images, chart
        /// annotations can refer to the bitmap by that name string.
        /// </summary>
        private readonly NamedImage _priceAlertExpiredImage = new NamedImage("EXPIRED", Resources.light_purple_pin);
        private readonly NamedImage _priceAlertInvalidatedImage = new NamedImage("INVALIDATED", Resources.light_red_pin);
        private readonly NamedImage _priceAlertTriggeredImage = new NamedImage("TRIGGERED", Resources.light_green_pin);
        /// <summary>
        /// AI trade arrows exist in light and dark variants under separate names. Unlike the heart
        /// images below, each variant here loads a different resource.
        /// </summary>
        private readonly NamedImage _aiArrowBuyLight = new NamedImage("AI_ARROW_BUY_LIGHT", Resources.buy_light);
        private readonly NamedImage _aiArrowSellLight = new NamedImage("AI_ARROW_SELL_LIGHT", Resources.sell_light);
        private readonly NamedImage _aiArrowShortLight = new NamedImage("AI_ARROW_SHORT_LIGHT", Resources.short_light);
        private readonly NamedImage _aiArrowBuyToCoverLight = new NamedImage("AI_ARROW_BUY_TO_COVER_LIGHT", Resources.buytocover_light);
        private readonly NamedImage _aiArrowBuyDark = new NamedImage("AI_ARROW_BUY_DARK", Resources.buy_dark);
        private readonly NamedImage _aiArrowSellDark = new NamedImage("AI_ARROW_SELL_DARK", Resources.sell_dark);
        private readonly NamedImage _aiArrowShortDark = new NamedImage("AI_ARROW_SHORT_DARK", Resources.short_dark);
        private readonly NamedImage _aiArrowBuyToCoverDark = new NamedImage("AI_ARROW_BUY_TO_COVER_DARK", Resources.buytocover_dark);
        //
        private readonly NamedImage _heartLikedLight = new NamedImage("HEART_LIKED_LIGHT", Resources.heart_selected);
        /// <summary>
        /// Both the light and dark heart variants load the same resource. The separate names let
        /// code pick an image by theme name even though the bitmap is identical.
        /// </summary>
        private readonly NamedImage _heartLikedDark = new NamedImage("HEART_LIKED_DARK", Resources.heart_selected);
        private readonly NamedImage _heartUnLikedLight = new NamedImage("HEART_UNLIKED_LIGHT", Resources.heart_unselected);
        private readonly NamedImage _heartUnLikedDark = new NamedImage("HEART_UNLIKED_DARK", Resources.heart_unselected);
        private readonly NamedImage _heartHoverLight = new NamedImage("HEART_HOVER_LIGHT", Resources.heart_hover);
        private readonly NamedImage _heartHoverDark = new NamedImage("HEART_HOVER_DARK", Resources.heart_hover);
        private readonly NamedImage _heartLikedHoverLight = new NamedImage("HEART_LIKED_HOVER_LIGHT", Resources.heart_selected_hover);
        private readonly NamedImage _heartLikedHoverDark = new NamedImage("HEART_LIKED_HOVER_DARK", Resources.heart_selected_hover);
        //
        private readonly NamedImage _historicalArrowLight = new NamedImage("HISTORICAL_ARROW_LIGHT", Resources.history_arrow_light);
        private readonly NamedImage _historicalArrowDark = new NamedImage("HISTORICAL_ARROW_DARK", Resources.history_arrow_dark);

        //------Drawing-Tools-------
        private readonly NamedImage _toolbarHorizontalLineLight = new NamedImage("TOOLBAR_HORIZONTAL_LINE_LIGHT", Resources.chart_toolbar_pencil_submenu_light_horizontal);
        private readonly NamedImage _toolbarHorizontalLineDark = new NamedImage("TOOLBAR_HORIZONTAL_LINE_DARK", Resources.chart_toolbar_pencil_submenu_dark_horizontal);
        private readonly NamedImage _toolbarTrendLineLight = new NamedImage("TOOLBAR_TRENDLINE_LIGHT", Resources.chart_toolbar_pencil_submenu_light_trend);
        private readonly NamedImage _toolbarTrendLineDark = new NamedImage("TOOLBAR_TRENDLINE_DARK", Resources.chart_toolbar_pencil_submenu_dark_trend);
        private readonly NamedImage _toolbarTextLight = new NamedImage("TOOLBAR_TEXT_LIGHT", Resources.chart_toolbar_pencil_submenu_light_text);
        private readonly NamedImage _toolbarTextDark = new NamedImage("TOOLBAR_TEXT_DARK", Resources.chart_toolbar_pencil_submenu_dark_text);
        private readonly NamedImage _toolbarColorLight = new NamedImage("TOOLBAR_COLOR_LIGHT", Resources.chart_toolbar_pencil_submenu_light_color);
        private readonly NamedImage _toolbarColorDark = new NamedImage("TOOLBAR_COLOR_DARK", Resources.chart_toolbar_pencil_submenu_dark_color);
        private readonly NamedImage _toolbarAnchorLight = new NamedImage("TOOLBAR_ANCHOR_LIGHT", Resources.chart_toolbar_pencil_submenu_light_anchor);
        private readonly NamedImage _toolbarAnchorDark = new NamedImage("TOOLBAR_ANCHOR_DARK", Resources.chart_toolbar_pencil_submenu_dark_anchor);
        //
        private readonly NamedImage _toolbarBuyLight = new NamedImage("TOOLBAR_BUY_LIGHT", Resources.chart_toolbar_buy);
        /// <summary>
        /// Buy and short toolbar images use one resource for both themes, so only the registered
        /// name distinguishes the light entry from the dark one.
        /// </summary>
        private readonly NamedImage _toolbarBuyDark = new NamedImage("TOOLBAR_BUY_DARK", Resources.chart_toolbar_buy);
        private readonly NamedImage _toolbarShortLight = new NamedImage("TOOLBAR_SHORT_LIGHT", Resources.chart_toolbar_sell);
        private readonly NamedImage _toolbarShortDark = new NamedImage("TOOLBAR_SHORT_DARK", Resources.chart_toolbar_sell);
        //
        private readonly NamedImage _alertUpArrow = new NamedImage("ALERT_UP_ARROW", Resources.blue_arrow_up);
        /// <summary>
        /// The alert arrows and the earnings images have a single name each, with no light or dark
        /// variant.
        /// </summary>
        private readonly NamedImage _alertDownArrow = new NamedImage("ALERT_DOWN_ARROW", Resources.blue_arrow_down);
        private readonly NamedImage _earningsNotificationImage = new NamedImage("EARNINGS_ALERT", Resources.Earnings);
        private readonly NamedImage _earningsPastNotificationImage = new NamedImage("EARNINGS_PAST", Resources.E_topOfChart_icon);

        /// <summary>
        /// Each ToolbarAnnotation takes an id, the light and dark image names, a width and height,
        /// and a cursor. The image names must match names registered in chart1.Images for the
        /// lookup to find a bitmap. The size is read from one resource bitmap when the field is
        /// initialized: sometimes the dark file, sometimes the light one.
        /// </summary>
        private readonly ToolbarAnnotation _toolBarHorizontalLineAnnotation = new ToolbarAnnotation("TOOLBAR_HORIZONTAL", "TOOLBAR_HORIZONTAL_LINE_LIGHT", "TOOLBAR_HORIZONTAL_LINE_DARK", Resources.chart_toolbar_pencil_submenu_dark_horizontal.Width, Resources.chart_toolbar_pencil_submenu_dark_horizontal.Height, Cursors.Cross);
        private readonly ToolbarAnnotation _toolBarTrendLineAnnotation = new ToolbarAnnotation("TOOLBAR_TREND", "TOOLBAR_TRENDLINE_LIGHT", "TOOLBAR_TRENDLINE_DARK", Resources.chart_toolbar_pencil_submenu_light_trend.Width, Resources.chart_toolbar_pencil_submenu_light_trend.Height, Cursors.Cross);
        /// <summary>
        /// Text and colour tools use the I-beam cursor, the anchor tool uses the up-arrow cursor,
        /// and the other drawing tools use the cross cursor.
        /// </summary>
        private readonly ToolbarAnnotation _toolBarTextAnnotation = new ToolbarAnnotation("TOOLBAR_TEXT", "TOOLBAR_TEXT_LIGHT", "TOOLBAR_TEXT_DARK", Resources.chart_toolbar_pencil_submenu_dark_text.Width, Resources.chart_toolbar_pencil_submenu_dark_text.Height, Cursors.IBeam);
        private readonly ToolbarAnnotation _toolBarColorAnnotation = new ToolbarAnnotation("TOOLBAR_COLOR", "TOOLBAR_COLOR_LIGHT", "TOOLBAR_COLOR_DARK", Resources.chart_toolbar_pencil_submenu_light_color.Width, Resources.chart_toolbar_pencil_submenu_light_color.Height, Cursors.IBeam);
        private readonly ToolbarAnnotation _toolBarAnchorAnnotation = new ToolbarAnnotation("TOOLBAR_ANCHOR", "TOOLBAR_ANCHOR_LIGHT", "TOOLBAR_ANCHOR_DARK", Resources.chart_toolbar_pencil_submenu_dark_anchor.Width, Resources.chart_toolbar_pencil_submenu_dark_anchor.Height, Cursors.UpArrow);
        private readonly ToolbarAnnotation _toolBarBuyAnnotation = new ToolbarAnnotation("TOOLBAR_BUY", "TOOLBAR_BUY_LIGHT", "TOOLBAR_BUY_DARK", Resources.chart_toolbar_buy.Width, Resources.chart_toolbar_buy.Height, Cursors.Cross);
        private readonly ToolbarAnnotation _toolBarShortAnnotation = new ToolbarAnnotation("TOOLBAR_SHORT", "TOOLBAR_SHORT_LIGHT", "TOOLBAR_SHORT_DARK", Resources.chart_toolbar_sell.Width, Resources.chart_toolbar_sell.Height, Cursors.Cross);
        private readonly ToolbarAnnotation _toolBarArrowAnnotation = new ToolbarAnnotation("TOOLBAR_ARROW", "TOOLBAR_ARROW_LIGHT", "TOOLBAR_ARROW_DARK", Resources.chart_toolbar_pencil_submenu_dark_arrow.Width, Resources.chart_toolbar_pencil_submenu_dark_arrow.Height, Cursors.Cross);
        /// <summary>
        /// Starts empty; the individual toolbar annotations above are separate fields and are not
        /// added to this list here.
        /// </summary>
        private readonly List<ToolbarAnnotation> _toolBarAnnotations = new List<ToolbarAnnotation>();

        //-------Orders and Executions---------
        private readonly NamedImage _executionBuyToCoverLight = new NamedImage("EXECUTION_BUY_TO_COVER_LIGHT", Resources.buy_pointing_left);
        /// <summary>
        /// Arrow direction groups the four trade sides. Buy-to-cover and sell use left-pointing
        /// images, and buy and short use right-pointing ones. The dark set below reuses the same
        /// bitmaps under dark names.
        /// </summary>
        private readonly NamedImage _executionBuyLight = new NamedImage("EXECUTION_BUY_LIGHT", Resources.buy_pointing_right);
        private readonly NamedImage _executionSellLight = new NamedImage("EXECUTION_SELL_LIGHT", Resources.sell_pointing_left);
        private readonly NamedImage _executionShortLight = new NamedImage("EXECUTION_SHORT_LIGHT", Resources.sell_pointing_right);
        //
        private readonly NamedImage _executionBuyToCoverDark = new NamedImage("EXECUTION_BUY_TO_COVER_DARK", Resources.buy_pointing_left);
        private readonly NamedImage _executionBuyDark = new NamedImage("EXECUTION_BUY_DARK", Resources.buy_pointing_right);
        private readonly NamedImage _executionSellDark = new NamedImage("EXECUTION_SELL_DARK", Resources.sell_pointing_left);
        private readonly NamedImage _executionShortDark = new NamedImage("EXECUTION_SHORT_DARK", Resources.sell_pointing_right);
        //
        private readonly NamedImage _rightMarginBuyOrderLight = new NamedImage("RIGHT_MARGIN_BUY_LIGHT", Resources.right_margin_buy1);
        /// <summary>
        /// Right-margin order markers share one bitmap per order kind across themes. Only the
        /// registered name differs between light and dark.
        /// </summary>
        private readonly NamedImage _rightMarginBuyOrderDark = new NamedImage("RIGHT_MARGIN_BUY_DARK", Resources.right_margin_buy1);
        private readonly NamedImage _rightMarginSellOrderLight = new NamedImage("RIGHT_MARGIN_SELL_LIGHT", Resources.right_margin_sell1);
        private readonly NamedImage _rightMarginSellOrderDark = new NamedImage("RIGHT_MARGIN_SELL_DARK", Resources.right_margin_sell1);
        private readonly NamedImage _rightMarginStopOrderLight = new NamedImage("RIGHT_MARGIN_STOP_LIGHT", Resources.stop_order);
        private readonly NamedImage _rightMarginStopOrderDark = new NamedImage("RIGHT_MARGIN_STOP_DARK", Resources.stop_order);
        private readonly NamedImage _rightMarginTargetOrderLight = new NamedImage("RIGHT_MARGIN_TARGET_LIGHT", Resources.target_order);
        private readonly NamedImage _rightMarginTargetOrderDark = new NamedImage("RIGHT_MARGIN_TARGET_DARK", Resources.target_order);


        //---------------

        private readonly ImageAnnotation _heartAnnotation = new ImageAnnotation();

        #region priceseriesgroup

        /// <summary>
        /// Smart risk levels default to the long side until something sets this flag to false.
        /// </summary>
        private bool _isSmartRiskLevelsLong = true;
        /// <summary>
        /// Dock-panel mode starts enabled for every new window.
        /// </summary>
        private bool _dockPanelMode = true;

        /// <summary>
        /// Set by the field initializer, so it holds the moment this instance was constructed until
        /// other code reassigns it.
        /// </summary>
        private DateTime _chartStartLoadTime = DateTime.Now;

        /// <summary>
        /// Created but not started; Elapsed reads zero until Start is called.
        /// </summary>
        private readonly Stopwatch _setSymbolStopwatch = new Stopwatch();

        /// <summary>
        /// These getters are called from field initializers, so they must be static members. Each
        /// new window calls them again, picking up the configuration current at that moment.
        /// </summary>
        private string _webBrowserUrl = GetBrowserUrl();
        private bool _pnpChartEnabled = GetPnPChartEnabled();
        private bool _pnpChartPriceAlertEnabled = GetPnPChartPriceAlertEnabled();
        private BrowserChartSettings _browserChartSettings = new BrowserChartSettings();
        private int _goLevelIndicatorMinimumRowCount = GetGoLevelIndicatorMinimumRowCount();
        /// <summary>
        /// One EMA cloud indicator object per window, created even when the indicator is never
        /// shown.
        /// </summary>
        private EmaCloudIndicator EmaCloudIndicator = new EmaCloudIndicator();
        private List<ManageIndicatorViewModel> BrowserManageIndicatorViewModels = new List<ManageIndicatorViewModel>();
        private string _browserYAxisHeightState = string.Empty;
        /// <summary>
        /// DateTime.MinValue acts as "never logged", so any real timestamp compares as later than
        /// it.
        /// </summary>
        private DateTime _lastStatsLog = DateTime.MinValue;
        private StatusLabel _fillerLabel = new StatusLabel();
        private readonly List<ICandleDataHandler> _enabledBarTraders = new List<ICandleDataHandler>();
        /// <summary>
        /// With System.Windows.Forms imported and no other Timer namespace in scope, this is the
        /// WinForms timer. Its Tick runs on the UI thread, so handlers may touch controls directly.
        /// </summary>
        private readonly Timer _barTimer = new Timer();
        private readonly int MIN_BUFFER_SIZE = 100;
        /// <summary>
        /// Pinned, cross-hairs, cross-hair sync and grid lines all start enabled; the matching menu
        /// items are created separately below.
        /// </summary>
        private bool _pinned = true;
        private bool _crossHairsEnabled = true;
        private bool _crossHairSyncEnabled = true;
        private bool _gridLineEnabled = true;

        /// <summary>
        /// Per-chart-type colour mode, line width and line colour start empty. Code reading them
        /// must handle a chart type with no entry.
        /// </summary>
        public Dictionary<TIChartType, bool> ChartTypeColorMode { get; set; } = new Dictionary<TIChartType, bool>();
        public Dictionary<TIChartType, int> ChartTypeLineWidth { get; set; } = new Dictionary<TIChartType, int>();
        public Dictionary<TIChartType, Color> ChartTypeLineColor { get; set; } = new Dictionary<TIChartType, Color>();

        /// <summary>
        /// The public comparison-symbol state and list start as empty objects, not null, so callers
        /// can read them before any comparison symbol is added.
        /// </summary>
        public ComparisonSymbolCurrentStateModel ComparisonSymbolState { get; set; } = new ComparisonSymbolCurrentStateModel();
        public TIChartPnPStateModel PNPStateModel = new TIChartPnPStateModel();
        public List<ComparisonSymbolModel> ComparisonSymbols { get; set; } = new List<ComparisonSymbolModel>();
        /// <summary>
        /// Holds the data for comparison symbols that are switched on, kept apart from the full
        /// ComparisonSymbols list.
        /// </summary>
        private List<EnabledComparisonSymbolData> _enableComparisonDataSymbols { get; set; } = new List<EnabledComparisonSymbolData>();
        private List<YAxisLabelAnnotation> _comparisonSymbolCompareTypeAnnotations { get; set; } = new List<YAxisLabelAnnotation>();
        /// <summary>
        /// A second WinForms timer, independent of _barTimer; each needs its own interval and Tick
        /// handler.
        /// </summary>
        private Timer _updateTimer = new Timer();
        private ImageAnnotation _arrowAnnotation = new ImageAnnotation();
        /// <summary>
        /// The theme choice starts at ChartThemesHelper's default dropdown value, and the theme
        /// lists start empty.
        /// </summary>
        public string SelectedChartThemeValue { get; set; } = ChartThemesHelper.DefaultLayoutDropdownValue;

        List<ChartThemesModel> ChartThemes { get; set; } = new List<ChartThemesModel>();

        ChartThemesModel DefaultChartTheme { get; set; } = new ChartThemesModel();

        /// <summary>
        /// These colours are initialized from theme constants declared elsewhere in the class. A
        /// field initializer cannot read instance members, so those constants must be static or
        /// const. Each field starts with whichever light or dark constant is named here, whatever
        /// the current theme.
        /// </summary>
        private Color _colorVolumeAvg = THEME_VOLUMEAVG_COLOR_LIGHT;

        private Color _colorVolumeUpBar = THEME_VOLUMEUP_BAR_COLOR_DARK;

        private Color _colorVolumeUpBarBorder = THEME_VOLUMEUP_BORDER_COLOR_LIGHT;

        private Color _colorVolumeDownBar = THEME_VOLUMEDOWN_BAR_COLOR_DARK;

        private Color _colorVolumeDownBarBorder = THEME_VOLUMEDOWN_BORDER_COLOR_LIGHT;

        private Color _colorArrow = THEME_ARROW_COLOR_LIGHT;

        /// <summary>
        /// The first argument of Color.FromArgb is alpha. For example, 25 of 255 makes the light
        /// pre-market shading about 10% opaque, and 50 makes the dark variants about 20% opaque, so
        /// bars behind the band stay visible.
        /// </summary>
        private readonly Color THEME_PREMARKET_COLOR_LIGHT = Color.FromArgb(25, 252, 130, 45);
        private readonly Color THEME_PREMARKET_COLOR_DARK = Color.FromArgb(50, 255, 121, 0);
        private readonly Color THEME_POSTMARKET_COLOR_LIGHT = Color.FromArgb(20, 0, 0, 255);
        private readonly Color THEME_POSTMARKET_COLOR_DARK = Color.FromArgb(50, 162, 0, 255);

        /// <summary>
        /// Gray placeholders for the active session-shading colours. They only reflect a theme once
        /// other code assigns them.
        /// </summary>
        private Color _currentPreMarketColor = Color.Gray;
        private Color _currentPostMarketColor = Color.Gray;

        /// <summary>
        /// Bar description text starts with the light-theme axis label colour.
        /// </summary>
        private Color _barDescriptionForeColor = THEME_AXISLABEL_COLOR_LIGHT;

        #endregion

        /// <summary>
        /// Tag string that marks the prior-day-close strip, so that element can be recognised by
        /// this name.
        /// </summary>
        private string _priorDayCloseStripTagName = "PriorDayCloseStripTag";

        /// <summary>
        /// Minus one marks "nothing cached yet" for the orders version, executions version and
        /// positions count that decide whether trade data is needed.
        /// </summary>
        private int _cachedNeedsTradeDataOrdersVersion = -1;
        private int _cachedNeedsTradeDataExecVersion = -1;
        private int _cachedNeedsTradeDataPositionsCount = -1;

        //--- OEP indicators
        private string _sourceWindow = "";

        // first AI dots loading data
        private List<RowData> _historicalAiTrades = new List<RowData>();

        /// <summary>
        /// Executions version -1 means the net-share totals below have not been built. The
        /// dictionary maps an account name to its net share count.
        /// </summary>
        private int _cachedExecutionsVersion = -1;
        private Dictionary<string, double> _cachedNetSharesByAccount = new Dictionary<string, double>();
        /// <summary>
        /// Symbol linking starts enabled on the default link channel.
        /// </summary>
        private string _linkChannel = SymbolLinkChannels.DefaultLinkChannel;
        private bool _linkingEnabled = true;
        /// <summary>
        /// A private readonly object gives a lock no outside code can also take. Every lock on
        /// browser trade data must use this same instance to exclude concurrent access.
        /// </summary>
        private readonly object _browserTradeDataLock = new object();

        /// <summary>
        /// The rejection check starts with no orders version seen and no order id remembered, so
        /// the first order rejection found is not mistaken for an already-reported one.
        /// </summary>
        private int _lastRejectionCheckOrdersVersion = -1;
        private string lastOrderRejectionOrderId = "";

        /// <summary>
        /// An empty account string means no trade-data account has been chosen.
        /// </summary>
        private string _tradeDataAccount = string.Empty;

        /// <summary>
        /// Entry, stop, target, smart-level and swing-exit lines and labels are created once per
        /// window. Later code can move or restyle these same objects instead of allocating new
        /// annotations.
        /// </summary>
        private HorizontalLineAnnotation _entryPriceLine = new HorizontalLineAnnotation();
        private HorizontalLineAnnotation _stopPriceLine = new HorizontalLineAnnotation();
        private HorizontalLineAnnotation _targetPriceLine = new HorizontalLineAnnotation();
        private HorizontalLineAnnotation _smartStopLine = new HorizontalLineAnnotation();
        private YAxisLabelAnnotation _smartStopTextAnnotation = new YAxisLabelAnnotation();
        private HorizontalLineAnnotation _smartTargetLine = new HorizontalLineAnnotation();
        private YAxisLabelAnnotation _smartTargetTextAnnotation = new YAxisLabelAnnotation();

        private HorizontalLineAnnotation _swingExitLine = new HorizontalLineAnnotation();
        private YAxisLabelAnnotation _swingExitAnnotation = new YAxisLabelAnnotation();

        /// <summary>
        /// Line colours use alpha 200, about 78% opaque. The filled variants use 40, about 16%, so
        /// the same hue reads as a solid line or a faint fill.
        /// </summary>
        private Color _orderLineColorBuy = Color.FromArgb(200, 0, 0, 255); // Blue
        private Color _orderLineColorBuyFilled = Color.FromArgb(40, 0, 0, 255); // Blue filled
        private Color _orderLineColorSell = Color.FromArgb(200, 255, 0, 0); // Red
        private Color _orderLineColorSellFilled = Color.FromArgb(40, 255, 0, 0); // Red filled
        private Color _orderLineColorProfitTextNegative = Color.FromArgb(200, 255, 178, 178); // Light red
        private Color _orderLineColorProfitTextNegativeDark = Color.FromArgb(40, 255, 0, 0); // Red
        private Color _orderLineColorProfitTextPositive = Color.FromArgb(200, 185, 215, 185); // Light green
        private Color _orderLineColorProfitTextPositiveDark = Color.FromArgb(40, 0, 255, 0); // Green

        /// <summary>
        /// Name prefixes separate order annotations from execution annotations. The dictionary maps
        /// each annotation object to the order id it represents.
        /// </summary>
        private readonly string ORDER_ANNOTATION_PREFIX = "bplus_trade";
        private readonly int ORDER_ANNOTATION_LINEWIDTH = 2;
        private readonly string EXECUTION_ANNOTATION_PREFIX = "bplus_execution";
        private Dictionary<Annotation, string> _annotationOrderIds = new Dictionary<Annotation, string>();

        // cache of orders and executions to watch for changes
        private List<DrawOrderExecutionViewModel> _browserOrderExecutions = new List<DrawOrderExecutionViewModel>();

        /// <summary>
        /// The cross-hair and reference lines are readonly fields, so the same annotation objects
        /// last for the whole window.
        /// </summary>
        private readonly VerticalLineAnnotation _crossHairsVertical = new VerticalLineAnnotation();
        private readonly HorizontalLineAnnotation _crossHairsHorizontal = new HorizontalLineAnnotation();

        private readonly HorizontalLineAnnotation _shortReferenceLineHorizontal = new HorizontalLineAnnotation();
        private readonly HorizontalLineAnnotation _buyReferenceLineHorizontal = new HorizontalLineAnnotation();

        /// <summary>
        /// Two rectangle annotations, one for the Y axis and one for the X axis, created once per
        /// window.
        /// </summary>
        private readonly RectangleAnnotation _yAxisAnnotation = new RectangleAnnotation();
        private readonly RectangleAnnotation _xAxisAnnotation = new RectangleAnnotation();

        /// <summary>
        /// Public readonly: other classes can read and modify these label annotations but cannot
        /// replace the objects.
        /// </summary>
        public readonly YAxisLabelAnnotation _lastPriceAnnotation = new YAxisLabelAnnotation();
        public readonly RectangleAnnotation _barDescriptionAnnotation = new RectangleAnnotation();

        public readonly YAxisLabelAnnotation _entryPriceAnnotation = new YAxisLabelAnnotation();
        public readonly YAxisLabelAnnotation _stopPriceAnnotation = new YAxisLabelAnnotation();
        public readonly YAxisLabelAnnotation _targetPriceAnnotation = new YAxisLabelAnnotation();

        /// <summary>
        /// Each extra data point maps to at most one status label, since dictionary keys are
        /// unique; adding an existing key throws.
        /// </summary>
        Dictionary<ExtraDataPoint, StatusLabel> _extraStatusLabels = new Dictionary<ExtraDataPoint, StatusLabel>();
        List<ExtraDataPoint> _extraDataPoints = new List<ExtraDataPoint>();
        /// <summary>
        /// Public mutable flag for the bar description state, starting true.
        /// </summary>
        public bool _barDescriptionNormal = true;
        /// <summary>
        /// Keyed by indicator column, so each indicator has at most one Y-axis label annotation.
        /// </summary>
        Dictionary<Charting.TiqColumn, YAxisLabelAnnotation> _indicatorAnnotations = new Dictionary<Charting.TiqColumn, YAxisLabelAnnotation>();
        /// <summary>
        /// A HashSet keeps each key once, and Add returns false for a key already present. That
        /// lets a caller act only the first time a given invalid image annotation key appears.
        /// </summary>
        private readonly HashSet<string> _invalidImageAnnotationLogKeys = new HashSet<string>();

        Timer _initializedTimer = new Timer();

        /// <summary>
        /// Each inner list holds a group of data points, kept separate from the price series.
        /// </summary>
        List<List<DataPoint>> _hiddenPricePoints = new List<List<DataPoint>>();
        List<List<DataPoint>> _futurePricePoints = new List<List<DataPoint>>();

        /// <summary>
        /// Fixed pixels-per-bar minimum. The threshold and the switching flag below are overwritten
        /// in the constructor from the CHART_TYPE_SWITCHING config node, which uses the same
        /// defaults of 2.2 and enabled.
        /// </summary>
        private double _pixelsPerBarMinimum = 5;
        private double _pixelsPerBarThreshold = 2.2;
        private bool _enableChartTypeSwitchingAtSmallBars = true;
        /// <summary>
        /// DateTime.MinValue means no resize has been recorded yet.
        /// </summary>
        private DateTime _lastResizeTime = DateTime.MinValue;
        private readonly ImageAnnotation _historicalArrowImage = new ImageAnnotation();

        /// <summary>
        /// Minus one marks the liked-symbols list id as not yet known. Being readonly, it can only
        /// change inside a constructor, not in this one.
        /// </summary>
        private readonly int _heartSymbolListId = -1; // Start with default not set id
        private readonly string _heartSymbolListName = "My Liked";

        #region TIDatCollection Updates
        /// <summary>
        /// Incoming update rows are kept separate from _dataList. The series fields start as empty
        /// Series objects, not null.
        /// </summary>
        private List<RowData> _updateList = new List<RowData>();
        private readonly List<RowData> _dataList = new List<RowData>();
        private readonly List<TIDataPoint> _initialTIDataPoints = new List<TIDataPoint>();
        public Series _priceSeries = new Series();
        private Series _volumeSeries = new Series();
        private Series _volumeAvgSeries = new Series();
        private readonly List<Series> _extraSeries = new List<Series>();

        /// <summary>
        /// Support and resistance lines start as an empty list.
        /// </summary>
        List<SupportResistanceLine> _supportResistanceLines = new List<SupportResistanceLine>();

        //
        //--------- Chart MENU ----------
        //
        private readonly ToolStripMenuItem _toolStripMenuItemTimeFrame = new ToolStripMenuItem();
        private readonly ToolStripMenuItem _toolStripMenuItemMarkUp = new ToolStripMenuItem();
        private readonly ToolStripMenuItem _toolStripMenuItemProperties = new ToolStripMenuItem();
        private readonly ToolStripMenuItem _toolStripMenuItemSendTo = new ToolStripMenuItem();
        private readonly ToolStripMenuItem _toolStripMenuItemDuplicate = new ToolStripMenuItem();
        private readonly ToolStripMenuItem _toolStripMenuItemPinned = new ToolStripMenuItem();
        private readonly ToolStripMenuItem _toolStripMenuItemSymbolLinking = new ToolStripMenuItem();
        private readonly ToolStripMenuItem _toolStripMenuItemDarkTheme = new ToolStripMenuItem();
        private readonly ToolStripMenuItem _toolStripMenuItemShowGridLines = new ToolStripMenuItem();
        private readonly ToolStripMenuItem _toolStripMenuItemShowCrossHairs = new ToolStripMenuItem();
        private readonly ToolStripMenuItem _toolStripMenuItemCrossHairSync = new ToolStripMenuItem();
        private readonly ToolStripMenuItem _toolStripMenuItemPreMarket = new ToolStripMenuItem();
        private readonly ToolStripMenuItem _toolStripMenuItemPostMarket = new ToolStripMenuItem();
        private readonly ToolStripMenuItem _toolStripMenuItemSmallBorders = new ToolStripMenuItem();
        private readonly ToolStripMenuItem _toolStripMenuItemEditColor = new ToolStripMenuItem();
        private readonly ToolStripMenuItem _toolStripMenuItemRemoveAllMarkups = new ToolStripMenuItem();

        private readonly ToolStripMenuItem _toolStripMenuItemSaveAs = new ToolStripMenuItem();
        private readonly ToolStripMenuItem _toolStripMenuItemSaveAsDefault = new ToolStripMenuItem();
        private readonly ToolStripMenuItem _toolStripMenuItemSaveToCloud = new ToolStripMenuItem();
        private readonly ToolStripMenuItem _toolStripMenuItemInsertTextAnnotation = new ToolStripMenuItem();
        private readonly ToolStripMenuItem _toolStripMenuItemInsertHorizontalLine = new ToolStripMenuItem();
        private readonly ToolStripMenuItem _toolStripMenuItemInsertArrow = new ToolStripMenuItem();
        private readonly ToolStripMenuItem _toolStripMenuItemInsertTrendline = new ToolStripMenuItem();
        private readonly ToolStripMenuItem _toolStripMenuItemCreateLimitAlert = new ToolStripMenuItem();
        private readonly ToolStripMenuItem _toolStripMenuItemShowBarDescription = new ToolStripMenuItem();
        private readonly ToolStripMenuItem _toolStripMenuItemShowWatermark = new ToolStripMenuItem();
        private readonly ToolStripMenuItem _toolStripMenuItemShowAiTrades = new ToolStripMenuItem();
        private readonly ToolStripMenuItem _toolStripMenuItemShowOrders = new ToolStripMenuItem();
        private readonly ToolStripMenuItem _toolStripMenuItemShowOrdersAll = new ToolStripMenuItem();
        private readonly ToolStripMenuItem _toolStripMenuItemShowOrdersLive = new ToolStripMenuItem();
        private readonly ToolStripMenuItem _toolStripMenuItemShowOrdersToday = new ToolStripMenuItem();
        private readonly ToolStripMenuItem _toolStripMenuItemShowOrdersMostRecent = new ToolStripMenuItem();
        private readonly ToolStripMenuItem _toolStripMenuItemShowIndicators = new ToolStripMenuItem();
        private readonly ToolStripMenuItem _toolStripMenuItemDarkWatermark = new ToolStripMenuItem();
        private readonly ToolStripMenuItem _toolStripMenuItemLong = new ToolStripMenuItem();
        private readonly ToolStripMenuItem _toolStripMenuItemShort = new ToolStripMenuItem();
        /// <summary>
        /// Separate items switch the browser-based chart interface and show its developer tools.
        /// </summary>
        private readonly ToolStripMenuItem _toolStripMenuItemUseBrowserInterface = new ToolStripMenuItem();
        private readonly ToolStripMenuItem _toolStripMenuItemDisplayBrowserDevToolInterface = new ToolStripMenuItem();
        private readonly ToolStripMenuItem _toolStripMenuItemShowExecutions = new ToolStripMenuItem();
        private readonly ToolStripMenuItem _toolStripMenuItemShowSmartRiskLevels = new ToolStripMenuItem();
        private readonly ToolStripMenuItem _toolStripMenuItemSetBackgroundColor = new ToolStripMenuItem();
        private readonly ToolStripMenuItem _indicatorManagerToolStripMenuItem = new ToolStripMenuItem();
        private readonly ToolStripMenuItem _indicatorsToolStripMenuItem = new ToolStripMenuItem();
        private readonly ToolStripMenuItem _modifyParameterToolStripMenuItem = new ToolStripMenuItem();

        private int _newChartAreaId = 2; //1 is the main chartarea, the rest are indicators and have a named ID = newchartareaId

        //adjust the positions of chartareas, based upon the percentage of their X% vs the main chartarea 
        private Dictionary<ChartArea, ChartAreaResizer> _chartAreaResizers = new Dictionary<ChartArea, ChartAreaResizer>();

        //when drawing a trendline, the definition for the trendline annotation
        private LineAnnotation _lineAnnotation = new LineAnnotation();
        /// <summary>
        /// Fixed orange default for new annotations. Subtle annotations use gray and a 0.65 factor;
        /// for example, a 20-pixel size would become 13.
        /// </summary>
        private readonly Color DEFAULT_ANNOTATION_COLOR = Color.FromArgb(255, 128, 64);
        private Color _subtleAnnotationColor = Color.Gray;
        private double _subtleAnnotationMagnifier = 0.65;

        // If this id is set, it will convert the chart into order move mode, and allow you to move the limit alert
        private string _limitAlertChangingId = "";

        /// <summary>
        /// Empty string means no order is being dragged. Like _limitAlertChangingId, a non-empty
        /// value holds the id of the item in motion.
        /// </summary>
        private string _orderCurrentlyBeingMoved = "";
        /// <summary>
        /// Bar description, watermark, AI trades, orders, indicators, executions and smart risk
        /// levels all start visible.
        /// </summary>
        private bool _showBarDescription = true;
        private bool _showWatermark = true;
        private bool _showAiTrades = true;
        private bool _showOrders = true;
        private bool _showIndicatorsInMainChartArea = true;
        private bool _showExecutions = true;
        private bool _showSmartRiskLevels = true;

        //-------associated with the assets being displayed
        private readonly Color LINE_COLOR = Color.Gray;
        /// <summary>
        /// Light gray watermark default. The XML override read in the constructor is held
        /// separately in _custom_WatermarkColor.
        /// </summary>
        private Color _watermarkColor = Color.FromArgb(230, 230, 230);

        /// <summary>
        /// XmlHelper.InvalidColor stands for "not configured". The constructor reloads these with
        /// the same fallback, so after construction each still equals InvalidColor unless the XML
        /// supplied a colour.
        /// </summary>
        Color _custom_WatermarkColor = XmlHelper.InvalidColor;
        Color _custom_PreMarketColor = XmlHelper.InvalidColor;
        Color _custom_PostMarketColor = XmlHelper.InvalidColor;

        /// <summary>
        /// Highlight rectangles use yellow at alpha 25, about 10% opaque, for dark themes, and 128,
        /// about 50%, for light themes.
        /// </summary>
        private Color _rectangleColorDark = Color.FromArgb(25, Color.Yellow);
        private Color _rectangleColorLight = Color.FromArgb(128, Color.Yellow);

        /// <summary>
        /// Number of empty bar slots kept at the right edge.
        /// </summary>
        private int _numberOfRightMarginBars = 5;

        /// <summary>
        /// Top and bottom padding ratios both start at 0.05. The constructor raises the top ratio
        /// to 0.15 when primitive chart settings are supplied.
        /// </summary>
        private double _topPaddingRangeRatio = 0.05;
        private double _bottomPaddingRangeRatio = 0.05;

        /// <summary>
        /// Alpha for major date milestones: 175 of 255, about 69% opaque.
        /// </summary>
        private readonly int MAJOR_DATE_MILESTONE_ALPHA = 175;

        private readonly int CUSTOM_LABEL_OFFSET = 30;

        /// <summary>
        /// Not readonly, unlike the other upper-case constants, so code can change this desired
        /// axis width at run time.
        /// </summary>
        private int DESIRED_AXIS_WIDTH = 60;

        #endregion

        /// <summary>
        /// Both settings arguments are optional. Passing null for either leaves that mode off,
        /// giving the standard full-menu chart.
        /// </summary>
        public Charts(IConnectionMaster connectionMaster, PrimitiveChartSettings primitiveChartSettings = null, AdvancedOEPChartSettings advancedOEPChartSettings = null)
        {
            // The registry holds a WeakReference, so being listed there does not keep a closed
            // window from being garbage collected. Entries can go dead and return no target.
            _allChartsRegistry.Add(new System.WeakReference<Charts>(this));

            // IsDarkTheme is read here, before InitializeComponent. Its value at this moment
            // decides the default colour settings.
            defaultChartColorSettings = new DefaultChartColorSettings(IsDarkTheme);

            priorDayCloseCacheManager = new PriorDayCloseCacheManager();
            _connectionMaster = connectionMaster;
            _companyProfileManager = _connectionMaster.CompanyProfileManager;
            // Subscribes to profile events on the shared company profile manager, which then holds
            // a reference to this window through the handler.
            _companyProfileManager.ProfileReceived += CompanyProfileManager_ProfileReceived;

            PrimitiveChartSettings = primitiveChartSettings;

            // Primitive settings are applied only when supplied; AI long-term updates are
            // subscribed only if that object enables AI data.
            if (PrimitiveChartSettings != null)
            {
                if (PrimitiveChartSettings.IsAIDataEnabled)
                {
                    SubscribeAiLtUpdates();
                }

                PrimitiveMode = PrimitiveChartSettings.PrimitiveMode;
                SnapshotMode = PrimitiveChartSettings.SnapshotMode;
                // Primitive charts get 0.15 top padding instead of 0.05, leaving more room above
                // the highest price.
                _topPaddingRangeRatio = 0.15;
            }

            if (advancedOEPChartSettings != null)
            {
                // Only the Enable flag of the OEP settings is used here.
                AdvancedOEPPopoutMode = advancedOEPChartSettings.Enable;
            }

            // A new GUID per window gives each chart an id distinct from every other.
            _chartId = Guid.NewGuid();

            // Must run before any designer control is touched. chart1, the labels, panels and
            // picture box used below do not exist until it returns.
            InitializeComponent();

            InitializeMarketDataClient();
            InitializeChromium();

            DoubleBuffered = true;
            // Takes the first chart area the designer created. This throws if chart1 has no chart
            // areas, so the designer must define at least one.
            _chartArea = chart1.ChartAreas[0];

            // Registers every named image so annotations can find bitmaps by name. Chart.Images
            // requires unique names, and adding a duplicate name throws, so each name string above
            // must be distinct.
            chart1.Images.Add(_priceAlertWorkingImage);
            chart1.Images.Add(_priceAlertExpiredImage);
            chart1.Images.Add(_priceAlertInvalidatedImage);
            chart1.Images.Add(_priceAlertTriggeredImage);
            //
            chart1.Images.Add(_aiArrowBuyLight);
            chart1.Images.Add(_aiArrowSellLight);
            chart1.Images.Add(_aiArrowShortLight);
            chart1.Images.Add(_aiArrowBuyToCoverLight);
            chart1.Images.Add(_aiArrowBuyDark);
            chart1.Images.Add(_aiArrowSellDark);
            chart1.Images.Add(_aiArrowShortDark);
            chart1.Images.Add(_aiArrowBuyToCoverDark);
            //
            chart1.Images.Add(_toolbarHorizontalLineLight);
            chart1.Images.Add(_toolbarHorizontalLineDark);
            chart1.Images.Add(_toolbarTrendLineLight);
            chart1.Images.Add(_toolbarTrendLineDark);
            chart1.Images.Add(_toolbarTextLight);
            chart1.Images.Add(_toolbarTextDark);
            chart1.Images.Add(_toolbarAnchorLight);
            chart1.Images.Add(_toolbarAnchorDark);
            chart1.Images.Add(_toolbarColorLight);
            chart1.Images.Add(_toolbarColorDark);
            chart1.Images.Add(_toolbarBuyLight);
            chart1.Images.Add(_toolbarBuyDark);
            chart1.Images.Add(_toolbarShortLight);
            chart1.Images.Add(_toolbarShortDark);
            //
            chart1.Images.Add(_heartLikedLight);
            chart1.Images.Add(_heartLikedDark);
            chart1.Images.Add(_heartUnLikedLight);
            chart1.Images.Add(_heartUnLikedDark);
            chart1.Images.Add(_heartLikedHoverLight);
            chart1.Images.Add(_heartLikedHoverDark);
            chart1.Images.Add(_heartHoverLight);
            chart1.Images.Add(_heartHoverDark);
            //
            chart1.Images.Add(_historicalArrowLight);
            chart1.Images.Add(_historicalArrowDark);
            //
            chart1.Images.Add(_executionBuyLight);
            chart1.Images.Add(_executionBuyDark);
            chart1.Images.Add(_executionBuyToCoverLight);
            chart1.Images.Add(_executionBuyToCoverDark);
            chart1.Images.Add(_executionSellLight);
            chart1.Images.Add(_executionSellDark);
            chart1.Images.Add(_executionShortLight);
            chart1.Images.Add(_executionShortDark);
            //
            chart1.Images.Add(_rightMarginBuyOrderLight);
            chart1.Images.Add(_rightMarginBuyOrderDark);
            chart1.Images.Add(_rightMarginSellOrderLight);
            chart1.Images.Add(_rightMarginSellOrderDark);
            chart1.Images.Add(_rightMarginStopOrderLight);
            chart1.Images.Add(_rightMarginStopOrderDark);
            chart1.Images.Add(_rightMarginTargetOrderLight);
            chart1.Images.Add(_rightMarginTargetOrderDark);
            //
            chart1.Images.Add(_alertUpArrow);
            chart1.Images.Add(_alertDownArrow);
            chart1.Images.Add(_earningsNotificationImage);
            chart1.Images.Add(_earningsPastNotificationImage);

            // Runs after all images are registered, so toolbar setup that looks images up by name
            // can find them.
            InitializeChartMenuToolBar();

            // Logo images are assigned once at construction time.
            _logo = GuiEnvironment.LOGO_BW;
            _logo_SPC = Resources.SPC_logo_light;
            _logo_MIBEVIO = Resources.MIBEVIO_logo1_light;
            _logo_QuadaRo = Resources.QuadaRo;

            selectTheFont();

            _saveToCloudImage = WindowIconCache.MenuImage;

            // Manual start position makes Windows honour the Location set in code, instead of
            // placing the form at its default position.
            StartPosition = FormStartPosition.Manual;

            //
            _custom_WatermarkColor = XmlHelper.Property(XmlHelper.Node(XmlHelper.Node(GuiEnvironment.XmlConfig, "CHARTS"), "WATERMARK_COLOR"), "VALUE", XmlHelper.InvalidColor);
            // Each custom colour keeps XmlHelper.InvalidColor when its node under CHARTS is
            // missing. Compare against that value to know whether a custom watermark or session
            // colour was configured.
            _custom_PreMarketColor = XmlHelper.Property(XmlHelper.Node(XmlHelper.Node(GuiEnvironment.XmlConfig, "CHARTS"), "PREMARKET_COLOR"), "VALUE", XmlHelper.InvalidColor);
            _custom_PostMarketColor = XmlHelper.Property(XmlHelper.Node(XmlHelper.Node(GuiEnvironment.XmlConfig, "CHARTS"), "POSTMARKET_COLOR"), "VALUE", XmlHelper.InvalidColor);

            // Marketing texts use the culture-specific TEXT attribute and fall back to "***" when
            // the config lacks it.
            lblMessage.Text = XmlHelper.PropertyForCulture(XmlHelper.Node(GuiEnvironment.XmlConfig, "MARKETING_MESSAGE"), "TEXT", "***");
            linkLabel.Text = XmlHelper.PropertyForCulture(XmlHelper.Node(GuiEnvironment.XmlConfig, "MARKETING_MESSAGE_LEARN"), "TEXT", "***");
            _link = new LinkLabel.Link();
            // The link target is built by plain string concatenation, so any separator between the
            // marketing link, user data and "product=chart" must already be part of the
            // GuiEnvironment values.
            _link.LinkData = GuiEnvironment.MarketingLink + GuiEnvironment.UserMarketingData + "product=chart";
            linkLabel.Links.Add(_link);

            // In demo mode the marketing panel is shown and brought to the front; otherwise it is
            // hidden and sent behind other controls.
            if (InDemoMode)
            {
                pnlMarket.Visible = true;
                pnlMarket.BringToFront();
            }
            else
            {
                pnlMarket.Visible = false;
                pnlMarket.SendToBack();
            }

            // The window limit is read from config only when OPTIMA is off, falling back to
            // GuiEnvironment.MaxLimitCharts. When OPTIMA is on, maxCharts keeps its existing
            // value.
            if (!GuiEnvironment.OPTIMA)
            {
                maxCharts = XmlHelper.Property(XmlHelper.Node(XmlHelper.Node(GuiEnvironment.XmlConfig, "CHARTS"), "MAX_CHART_WINDOWS"), "VALUE", GuiEnvironment.MaxLimitCharts);
            }

            // The modes are exclusive and checked in order: primitive mode wins when both
            // primitive and OEP popout are set, and the full menu is built only when neither is.
            if (PrimitiveMode)
            {
                // disable by default for primitive mode, this can be used later
                flowLayoutPanelMenuContainer.Visible = false;
                flowLayoutPanelStatusLine.Visible = false;
                BuildContextMenuForPrimitiveMode();
            }
            else if (AdvancedOEPPopoutMode)
            {
                InitializeAdvancedOEPPopoutMode();
            }
            else
            {
                //add the Chart Menu
                BuildContextMenu();
                // Both context menus must already be non-null at this point, or attaching the
                // Opening handler throws. The handler is attached only in full mode.
                chart1.ContextMenuStrip.Opening += ContextMenuStrip_Opening;
                flowLayoutPanelMenuContainer.ContextMenuStrip.Opening += ContextMenuStrip_Opening;
            }

            // The handler is attached before LoadIndicatorLibrary is called, so a library
            // delivered during that call is not missed.
            _columnManager = TiqColumnLibraryManager.Instance();
            _columnManager.ColumnLibraryReceived += new ColumnLibraryReceivedHandler(_columnManager_ColumnLibraryReceived);
            _columnManager.LoadIndicatorLibrary();

            //start mouse wheel event
            this.MouseWheel += Chart_MouseWheel;

            //__________ Annotations
            chart1.AnnotationSelectionChanged += Chart1_AnnotationSelectionChanged;
            // The annotation events report selection changes, moves in progress and completed
            // position changes; handlers must accept all three.
            chart1.AnnotationPositionChanged += Chart1_AnnotationPositionChanged;
            chart1.AnnotationPositionChanging += Chart1_AnnotationPositionChanging;//Fire when a user moves an annotation.
            // Sets the window icon from the shared icon cache.
            WindowIconCache.SetIcon(this, false);
            //___
            UpdateContextMenuState();
            // Applies the global snap-to-grid setting as the window's initial state, then creates
            // the custom annotations.
            SetSnapToGrid(GuiEnvironment.SnapToGrid);
            InitializeCustomAnnotations();

            // Adds this window's CrossHairSync to a collection shared across charts, which keeps a
            // reference to this window.
            ChartEnvironment.CrossHairSynchronization.Add(CrossHairSync);

            // The mouse handlers are attached after the menus and annotations are set up, so early
            // clicks do not reach uninitialised state.
            chart1.MouseClick += chart1_Click;
            chart1.MouseDown += Chart1_MouseDown;
            chart1.MouseEnter += Chart1_MouseEnter;
            chart1.MouseLeave += Chart1_MouseLeave;

            // Listen to the login manager's AccountStatusUpdate events to track the account status.
            connectionMaster.LoginManager.AccountStatusUpdate += LoginManager_AccountStatusUpdate;

            // Get the controls on whether we shift the chart type to columns when we hit a threshold of pixels per bar.
            // The XML config can disable this by adding an element <CHART_TYPE_SWITCHING ENABLED="NO" THRESHOLD="2.2" />
            _enableChartTypeSwitchingAtSmallBars = XmlHelper.Property(XmlHelper.Node(XmlHelper.Node(GuiEnvironment.XmlConfig, "CHARTS"), "CHART_TYPE_SWITCHING"), "ENABLED", "YES") == "YES";
            // The ENABLED check above uses ordinal, case-sensitive string equality, so any value
            // but exactly "YES" disables switching, including "yes". The threshold falls back to
            // 2.2 when the attribute is missing.
            _pixelsPerBarThreshold = XmlHelper.Property(XmlHelper.Node(XmlHelper.Node(GuiEnvironment.XmlConfig, "CHARTS"), "CHART_TYPE_SWITCHING"), "THRESHOLD", 2.2);

            // Margins, Y-axis label arrangement and status-line height are set after the config
            // overrides above are loaded.
            SetMarginSettings();
            SetYAxisLabelArrangeability();
            SetStatusLineHeight();

            InitializeCleanupTimer();
            // The internal app name falls back to "CyleNia" when APP_NAME or its INTERNAL
            // attribute is missing.
            _appNameInternal = XmlHelper.Property(XmlHelper.Node(GuiEnvironment.AppConfig, "APP_NAME"), "INTERNAL", "CyleNia");
            // Takes the shared style settings instance rather than creating one per window.
            _chartStyleUserSettings = ChartStyleUserSettings.GetInstance();

            // Static GuiEnvironment events hold references to these handlers, and through them to
            // this window, for as long as the subscriptions stay.
            GuiEnvironment.ChartTradeRequirementsUpdated += ChartRequirementsUpdated;
            GuiEnvironment.SubscribeMoneyMachineChartPositionDataListEvents();
            GuiEnvironment.ChartTemporaryStopLossAdded += ChartTemporaryStopLossAdded;
            GuiEnvironment.ChartTemporaryStopLossUpdated += ChartTemporaryStopLossUpdated;
            GuiEnvironment.ChartTemporaryStopLossRemoved += ChartTemporaryStopLossRemoved;

            // The picture box's LoadCompleted event is handled by a static method of
            // CompanyLogoManager rather than by this form.
            picLogoCompany.LoadCompleted += CompanyLogoManager.symbolPictureBox_LoadCompleted;

            // subscribe to ChartTradeAccounts list changes
            GuiEnvironment.ChartTradeAccounts.ListChanged += ChartTradeAccountsListChanged;

            // The support and resistance container is created with the connection master first,
            // then its DataUpdated event is subscribed.
            _streamingAlertsNextSupportResistanceManager = new StreamingAlertsNextSupportResistanceContainer(_connectionMaster);
            _streamingAlertsNextSupportResistanceManager.DataUpdated += StreamingAlertsNextSupportResistanceManager_DataUpdated;
        }
    }
}
