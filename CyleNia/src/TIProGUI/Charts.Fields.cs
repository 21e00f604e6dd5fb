/*
 * Holds the per-window state of the chart form and the properties and handlers for long-term AI
 * trade data. The fields cover the symbol, the chart type, the embedded browser and its script
 * bridge, trade and price values, the status labels, the level 2 counters and the designer
 * controls. The properties work on this state: a symbol change resets the data, and the chart type
 * selects the series drawing type. In comparison-percentage mode the indicators on the main area
 * are filtered out. For AI data, SubscribeAiLtUpdates wires a handler that parses each CSV update
 * into allTradesRowData, then runs PopulateAiDataToChart on the form's thread to push the current
 * symbol's row to the browser.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using System.Windows.Forms.DataVisualization.Charting;
using CefSharp.WinForms;
using Informacija;
using LumenWorks.Framework.IO.Csv;
using CyleNia.MiscSupport;
using CyleNia.ServerConnection;
using CyleNia.ZenbeLio;
using CyleNia.ZenbeLio.Interfaces;
using CyleNia.TIProGUI.Charting;
using CyleNia.TIProGUI.Charting.JavaScriptBridge;

namespace CyleNia.TIProGUI {
    public partial class Charts :
        Form,
        IAcceptSymbolLinking,
        ISaveLayout,
        ISnapToGrid,
        IDemoMode,
        ICultureListener,
        IFont,
        IAccountStatusChanged,
        TopListRequest.Listener,
        IHandlesAIData,
        IContextMenuStrip,
        ISymbolLinkingChannel {

        /// <summary>
        /// Has AI long term related data initial manager for Chart.cs <br></br>
        /// - loads all list of data<br></br>
        /// - populate data into chart.
        /// </summary>
        AiLongTermManager _aiDataManager;
        /// <summary>
        /// Data source taken from the AI manager for the current server command; the update handler
        /// is attached to this object.
        /// </summary>
        IAiLongTermData _aiDataMain;

        int _rightEdgeBarsFromCurrent;

        bool _extremeDebugging;

        long _symbolGeneration;

        bool _mouseInSide = false;

        TIChartType _chartType;

        readonly IConnectionMaster _connectionMaster;

        CompanyProfileManager _companyProfileManager;

        Image _saveToCloudImage;

        string _appNameInternal { get; set; }

        string _companyName;
        Bitmap _current_Logo;
        Bitmap _logo;
        Bitmap _logo_SPC;
        Bitmap _logo_MIBEVIO;
        Bitmap _logo_QuadaRo;
        bool _heartIsLiked = false;
        DateTime? _heartLikedDate = null;
        bool _heartIsHovered = false;

        bool _hoveringOnBuy = false;
        bool _hoveringOnShort = false;

        /// <summary>
        /// Keep track of which data point a user is currently hovering over.
        /// </summary>
        TIDataPoint _lastHoveredDataPoint = null;

        private ChartStyleUserSettings _chartStyleUserSettings
        {
            get;
            set;
        }

        TiqColumnLibraryManager _columnManager;

        bool _chartLoaded;
        private readonly DefaultChartColorSettings defaultChartColorSettings;
        private readonly PriorDayCloseCacheManager priorDayCloseCacheManager;
        private bool colorPickerDialogIsOpen = false;
        private TalkWithServer.CancelToken _haltResumeCancelToken;
        AlertNoRepeatManager _streamingAlertsManager;
        StreamingAlertsNextSupportResistanceContainer _streamingAlertsNextSupportResistanceManager {
            get;
            set;
        }

        /// <summary>
        /// Declared readonly, so it can only be assigned while the window is being constructed and
        /// then stays fixed for the window's lifetime.
        /// </summary>
        private readonly Guid _chartId;
        DateTime? _lastRealTimeTradeDate = null;
        double? _lastRealTimeTradePrice = null;
        bool _realTimeChartCreatingNewBar = false;

        ChromiumWebBrowser _webBrowser;
        ChartJSBridgeExecuteScript _chartJSBridgeExcuteScript;
        ChartJSBridgeInteractionObject _chartJSBridgeInteractionObj;
        ChartJSBridgeRenderProcessMessageHandler _chartJSBridgeRenderProcessHandler;
        
        PrimitiveChartSettings PrimitiveChartSettings;

        string _perWindowAdvancedOEPStateJson = null;

        bool HasGoNoGoAuthorization;

        /// <summary>
        /// Track zoom level of embedded browser client (interface scaling factor) for mouse interactions and interface
        /// positioning.
        /// </summary>
        int _browserClientZoomLevel;

        private double _browserStartTimeT = 0;

        #region WebBrowserPositionHack
        int _webBrowserSpacingHeight;
        int _webBrowserSpacingWidth;
        #endregion WebBrowserPositionHack

        #region Level 2 Progress Tracking (Via QUERY Log)

        private bool _tradeQuotePlusSubscribed;

        long _totalUpdatesReceived = 0;
        long _totalUpdatesProcessed = 0;
        long _totalUpdatesDropped = 0;
        long _execCacheHits = 0;
        long _execCacheMisses = 0;
        long _refreshOrdersCalls = 0;
        long _refreshTradeDataCalls = 0;
        /// <summary>
        /// Marked volatile so that a write made on one thread is seen by reads on other threads
        /// without a lock.
        /// </summary>
        private volatile bool _pnlUpdatePending = false;
        System.Threading.Timer _cleanupTimer;
        #endregion

        private const string FORM_TYPE = "CHART";

        const string _defaultFileName = "DEFAULT_CHART.WTI";

        const string _defaultLayoutFileName = "DEFAULT_LAYOUT.LTI";

        string _fileNameSaved;

        string _shortWindowName;

        private bool _lineDrawingModeReady;
        private int _lastMousePositionX = 0;
        private int _lastMousePositionY = 0;

        ToolbarAnnotation _currentDrawingMode;

        bool _limitAlertChanging;

        bool _useSmallBorders;

        bool _useBrowserInterface;

        bool _displayBrowserDevTools;

        int _desiredAxisWidth;
        bool _symbolDialogDisplay;
        private DateTime _oldestDate;
        private DateTime _newestDate;

        ChartArea _chartArea;
        bool _chartDrawn;
        TIAnnotation _alertAnnotation;
        ImageAnnotation _earningsAnnotation = null;
        StripLine _rectangleStripEarnings;
        const double _lossProfitZonePixelWidth = 35; // do not change the pixel value this is optimize when close to today bar
        const double _pastEarningsAnnotationPixelHeight = 22;
        const double MAX_SAFE_IMAGE_ANNOTATION_PIXEL_VALUE = 1e6;
        const double TOOLBAR_IMAGE_WIDTH = 16;
        const double TOOLBAR_IMAGE_HEIGHT = 14;
        SingleGridRequest _outstandingRequest = null;

        SingleGridRequest _outstandingPnPRequest = null;

        public bool _showPreMarket = false;

        public bool _showPostMarket = false;

        bool isChartsMinimized;
        private makeSendToContextMenu _sendToContextMenu;
        int _savedFormHeight;
        bool? AdvancedOEPExpandedTable;
        bool? AdvancedOEPExpandedLimitIn;

        ShowOrdersMode _showOrdersMode;
        bool _showSmartRiskLevelsHist;
        int? _previousWaterOpacity;
        double _current_last_Price = 0;
        bool _cachedNeedsToDrawTradeData;
        string _cachedNeedsTradeDataSymbol;
        System.Collections.Generic.Dictionary<string, byte[]> _historicalAiRequest;
        TalkWithServer.CancelToken _historicalAiRequestCancelToken;
        TopListRequest.Token _lastPriceRequestToken;
        LastPriceRequest _lastPriceListener = null;
        double? _lastPriceFromTopListRequest;
        double? _changeFromCloseDollarsFromTopListRequest;
        double? _changeFromClosePercentageFromTopListRequest;
        double? _changeFromCloseDollarsFromTradeQuote;
        double? _changeFromClosePercentageFromTradeQuote;
        DateTime? _lastPriceFromTopListDate;
        DateTime? _pastEarningsDate;
        int? _pastEarningsDateDecimal;
        TopListRequest.Token _smartStopRequestToken;
        // flag last price update with orders drawn
        bool _browserHasDrawnOrders = false;
        #region Trade Data

        private System.Threading.Timer _browserTradeDataDebounceTimer;
        private bool _browserTradeDataPending;
        RowData _tradeData;
        bool _moneyMachineRunning;
        double? _lastPrice;
        double? _smartStop;
        double? _smartStopLevel;
        double? _smartTargetLevel;
        bool _waitingForLastPrice;
        double _swingExit;
        BackgroundSeries _aiTradeGradient;
        BackgroundSeries _smartRiskTradeGradient;

        double? _browserReward;
        double? _browserRisk;
        double? _browserStopPrice;
        double? _browserTargetPrice;
        double? _browserExitStartTimeT;

        #endregion Trade Data

        #region Status line labels

        StatusLabel _dateLabel;
        StatusLabel _openHeaderLabel;
        StatusLabel _openLabel;
        StatusLabel _highHeaderLabel;
        StatusLabel _highLabel;
        StatusLabel _lowHeaderLabel;
        StatusLabel _lowLabel;
        StatusLabel _closeHeaderLabel;
        StatusLabel _closeLabel;
        #endregion Status line labels

        double _lastContextMenuLocationX;
        double _lastContextMenuLocationY;

        bool _remainPaused;

        private string _lastChartPaintFailure;

        /// <summary>
        /// Static, so one delegate is shared by every chart window rather than held per instance.
        /// </summary>
        static Action<String> _isTheGuiAliveAction;
        bool _isDarkTheme;

        const int BARS_FOR_VOLUME_AVERAGE = 30;
        bool _initialDataRequestInProcess;
        /// <summary>
        /// Positions of a bar's values: start time at 0, then open, high, low and close, and volume
        /// at 5.
        /// </summary>
        const int START_TIME_INDEX = 0,
            OPEN_INDEX = 1,
            HIGH_INDEX = 2,
            LOW_INDEX = 3,
            CLOSE_INDEX = 4,
            VOLUME_INDEX = 5;

        System.Collections.Generic.Dictionary<string, byte[]> _heartServerRequest;
        TalkWithServer.CancelToken _heartServerRequestCancelToken;

        bool _backfillRequestInProcess;

        Annotation _selectedAnnotation;
        Annotation _lastSelectedAnnotation;

        bool _userAnnotationSelected;
        const string _userAnnotationTag = "user";

        /// <summary>
        /// The last price where the user clicked.
        /// </summary>
        double _lastPriceClicked;

        #region Designer Controls
        private IContainer components;
        private ContextMenuStrip contextMenuStrip1;
        private FormSnapper formSnapper1;
        private CustomPanel pnlMarket;
        private Label lblMessage;
        private LinkLabel linkLabel;
        private TableLayoutPanel tableLayoutPanel1;
        private TableLayoutPanel tableLayoutPanelImageWithMenu;
        private TableLayoutPanel tableLayoutPanelMenu;
        private TableLayoutPanel tableLayoutPanelWebBrowser;
        private Chart chart1;
        private FlowLayoutPanel flowLayoutPanelComparison;
        private FlowLayoutPanel flowLayoutPanelStatusLine;
        private FlowLayoutPanel flowLayoutPanelMenuContainer;
        private ToolTip toolTip1;
        private PictureBox picLogoCompany;
        #endregion Designer Controls

        /// <summary>
        /// ResetData runs only when the new value differs, so assigning the same symbol keeps the
        /// loaded data. It runs before _symbol is replaced, so during the reset the field still
        /// holds the old symbol.
        /// </summary>
        public string Symbol {
            get {
                return _symbol;
            }
            set {
                if (_symbol != value) {
                    ResetData();
                }
                _symbol = value;
            }
        }

        /// <summary>
        /// Returns null instead of throwing when chart1 has not been created yet.
        /// </summary>
        public AnnotationCollection Annotations {
            get {
                return chart1?.Annotations;
            }
        }

        public TIChartType ChartType {
            get {
                return _chartType;
            }
            // UpdateChartTypeIcon receives the new value before it is stored, so during that call
            // _chartType still holds the previous type.
            set {
                UpdateChartTypeIcon(value);
                _chartType = value;
            }
        }

        /// <summary>
        /// Maps the window's chart type to the charting library's series type. Line, Bar and Area
        /// map to Line, Column and Area. HLC and OHLC both map to Stock. Every other value, such as
        /// a candlestick type, falls through to Candlestick.
        /// </summary>
        public SeriesChartType CurrentSeriesChartType {
            get {
                switch (ChartType) {
                    case TIChartType.Line:
                        return SeriesChartType.Line;
                    case TIChartType.Bar:
                        return SeriesChartType.Column;
                    case TIChartType.Area:
                        return SeriesChartType.Area;
                    case TIChartType.HLC:
                    case TIChartType.OHLC:
                        return SeriesChartType.Stock;
                    default:
                        return SeriesChartType.Candlestick;
                }
            }
        }

        /// <summary>
        /// In comparison-percentage mode only indicators that have a ChartArea other than the main
        /// one are returned. Indicators on the main area, and those with a null area, are left out.
        /// The result is a new list, so changes to it do not reach the stored list. Outside that
        /// mode the stored list itself is returned.
        /// </summary>
        public List<TiqColumn> CurrentChartIndicators {
            get {
                if (IsComparisonPercentageMode()) {
                    return _currentChartIndicators
                        .Where(x => x.ChartArea != null && x.ChartArea.Name != MAIN_CHARTAREA_NAME)
                        .ToList();
                }
                return _currentChartIndicators;
            }
            set {
                _currentChartIndicators = value;
            }
        }

        /// <summary>
        /// ToList builds a new list each call, so adding to or removing from it does not change the
        /// chart's areas, though the area objects are shared.
        /// </summary>
        public List<ChartArea> CurrentChartAreas {
            get {
                return chart1.ChartAreas.ToList();
            }
        }

        public ContextMenuStrip MyContextMenuStrip {
            get {
                return contextMenuStrip1;
            }
        }

        private CyleNia.TIProGUI.Charting.Controls.ChartMenuToolBar.ChartMenuToolBar _MenuToolBar { get; set; }

        public bool PrimitiveMode { get; set; }

        public bool NotPrimitiveMode {
            get {
                return !PrimitiveMode;
            }
        }

        public bool SnapshotMode { get; set; }

        public bool NotSnapshotMode {
            get {
                return !SnapshotMode;
            }
        }

        public bool AdvancedOEPPopoutMode { get; set; }

        #region IAiLongTermData Members
        /// <summary>
        /// Builds one RowData from the reader's current record. It returns null when the reader has
        /// no headers. Each value is found by looking up its column's header index, so the CSV's
        /// column order does not matter.
        /// </summary>
        private RowData GetRowDataFromCSV(CsvReader csvReader) {
            RowData rowData = null;
            if (csvReader.HasHeaders) {
                // The buffer is sized to the header count, so the current record's fields are
                // copied into a matching array before they are looked up by index.
                string[] fields = new string[csvReader.GetFieldHeaders().Length];
                csvReader.CopyCurrentRecordTo(fields);
                rowData = new RowData();
                // These nineteen names are paired with _columns by position, so entry i must
                // describe the same value as _columns[i]. Reordering either list stores values
                // under the wrong codes.
                string[] fieldNames = {
                    "timet", "is_long", "symbol", "type", "last", "entry_timet", "entry_price",
                    "total_change", "total_change_percent", "high", "low", "previous_high", "previous_low",
                    "previous_high_timet", "previous_low_timet", "days_profitable", "total_days", "mfe", "mae"
                };
                for (int i = 0; i < fieldNames.Length; i++) {
                    string value = fields[csvReader.GetFieldIndex(fieldNames[i])];
                    if (fieldNames[i] == "is_long") {
                        // Converts the flag to text: "1" becomes "true", and any other value,
                        // including an empty one, becomes "false".
                        value = value == "1" ? "true" : "false";
                    }
                    // The value is keyed by the column's InternalCode rather than by the CSV
                    // header name.
                    rowData.Data.Add(_columns[i].InternalCode, value);
                }
            }
            return rowData;
        }

        /// <summary>
        /// Gets the AI data source from the manager's Instance for the current server command,
        /// attaches the update handler, and then starts the subscription.
        /// </summary>
        public void SubscribeAiLtUpdates() {
            _aiDataManager = AiLongTermManager.Instance();
            _aiDataMain = _aiDataManager.GetAiLongTermData(_serverCommand);
            // Removing the handler before adding it keeps exactly one attached from this form,
            // even if this method runs more than once.
            _aiDataMain.AiLongTermUpdateReceived -= AiData_AiUpdateReceived;
            _aiDataMain.AiLongTermUpdateReceived += AiData_AiUpdateReceived;
            // The handler is attached before subscribing, so an update delivered as soon as the
            // subscription starts already has a handler.
            _aiDataMain.SubscribeToUpdates();
        }

        /// <summary>
        /// Create a class to hold the handler for AI data. <br></br>
        /// in Chart.cs :
        /// <list type="bullet">
        ///     <item>Subscribe and populate data for chart</item>
        /// </list>
        /// </summary>
        /// <param name="sender">IAiLongTermData</param>
        /// <param name="csv">LT_INFORM_USER_ADV_OEP</param>
        private void AiData_AiUpdateReceived(IAiLongTermData sender, string csv, string windowId) {
            CsvReader csvReader;

            // The true argument tells the reader that the first line of the CSV holds headers,
            // which GetRowDataFromCSV relies on to find columns by name.
            csvReader = new CsvReader(new StringReader(csv), true);
            // Rows with fewer fields than headers yield empty strings for the missing fields
            // instead of making the read fail.
            csvReader.MissingFieldAction = MissingFieldAction.ReplaceByEmpty;
            // Each update replaces the whole set of rows rather than merging with the previous
            // one.
            allTradesRowData.Clear();
            while (csvReader.ReadNextRecord()) {
                RowData rd = GetRowDataFromCSV(csvReader);
                allTradesRowData.Add(rd);
            }

            // The chart and browser work is handed to InvokeIfRequired, which runs it on the
            // form's thread when the update arrives on another thread.
            MiscHelper.InvokeIfRequired(this, () => {
                PopulateAiDataToChart();
            });
        }

        /// <summary>
        /// Picks the first row whose symbol equals the window's symbol and sends it to the browser
        /// bridge. It then draws the historical AI trade whether or not a row matched.
        /// </summary>
        public void PopulateAiDataToChart() {
            // ToList takes a copy of the rows before filtering, so the search works on a snapshot
            // of allTradesRowData.
            RowData symbolRow = allTradesRowData.ToList()
                .Where(row => CommonAlertFields.GetSymbol(row, "") == _symbol)
                .FirstOrDefault();
            if (symbolRow != null) {
                // The null-conditional call skips the browser step when no script bridge has been
                // created.
                _chartJSBridgeExcuteScript?.ExecuteChartAIData(symbolRow);
            }
            // This runs even when no row matched the symbol, using the stored trade data and
            // historical AI trades.
            DisplayPrimitiveModeHistoricalAiTrade(_tradeData, _historicalAiTrades);
        }
        #endregion IAiLongTermData Members
    }
}
