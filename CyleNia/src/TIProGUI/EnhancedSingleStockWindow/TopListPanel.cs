/*
 * Shows a live grid of stocks related to the current symbol, in one of two modes. Competitor mode
 * requests the list for the symbol's sub-industry, widening to industry, industry group, subsector
 * and sector when fewer than ten rows come back. PriceAction mode requests stocks whose range,
 * relative-volume and change figures fall in bands around the symbol's own values. Each path
 * builds a config string and hands it to SetConfiguration, which cancels the previous request
 * token and sends a new streaming request. Listener callbacks move onto the UI thread, drop
 * results whose token is no longer current, rebuild columns from metadata and refill the bound row
 * list. Local header sorting, gradient row colors, symbol linking on click, per-mode column
 * layouts kept across focus changes, and XML layout saving sit on top of that flow.
 */
#region Using Directives

using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Globalization;
using System.Linq;
using System.Windows.Forms;
using System.Xml;

using CyleNia.MiscSupport;
using CyleNia.ZenbeLio;
using CyleNia.ZenbeLio.Configuration;
using CyleNia.XML;

#endregion

namespace CyleNia.TIProGUI.EnhancedSingleStockWindow
{
    /// <summary>
    /// Acts as both the grid control and the listener for its own top-list requests.
    /// `_requestToken` is the shared state between those roles: only callbacks carrying the current
    /// token change the grid.
    /// </summary>
    public class TopListPanel : CustomPanel, TopListRequest.Listener
    {
        /// <summary>
        /// Receives true when pre- and post-market data should be included. The panel subscribes
        /// its own handler, which rewrites `_config` and resends it.
        /// </summary>
        public delegate void MarketHoursSelectionChanged(Boolean isPrePostMarket);

        /// <summary>
        /// Carries the trimmed sector or list name passed to setSubindustryString.
        /// </summary>
        private delegate void OnSubindustryDataReceived(String subIndustry);

        /// <summary>
        /// The panel's only subscriber keeps `_currentSector` in step. Once stopTopListData or
        /// unLoadEventHandlers removes it, the event is null and setSubindustryString no longer
        /// sends a request.
        /// </summary>
        private event OnSubindustryDataReceived subIndustryDataReceivedEvent;
        public event MarketHoursSelectionChanged onMarketHoursChangedEvent;

        /// <summary>
        /// Taken from the default connection (empty name) at construction. It supplies the send
        /// manager and is passed to each column built in RedrawColumns.
        /// </summary>
        private CyleNia.ZenbeLio.Interfaces.IConnectionMaster _connectionMaster;

        /// <summary>
        /// Levels of the competitor fallback ladder, from narrowest to widest. OnRowData steps
        /// `_currentSect` one level wider at a time.
        /// </summary>
        public enum Sector
        {
            SUB_INDUSTRY,
            INDUSTRY,
            INDUSTRY_GROUP,
            SUB_SECTOR,
            SECTOR
        }

        public enum ViewMode
        {
            Competitor,
            PriceAction
        }

        /// <summary>
        /// Name of the list currently requested in Competitor mode. onNewDataForCompetitorSymbol
        /// compares against it, together with `_currentSect`, to skip sending an identical request
        /// again.
        /// </summary>
        private String _currentSector;
        private String _currentSymbol;
        private Boolean _outsideMarketHours;

        /// <summary>
        /// Bound to `_boundList` with AutoGenerateColumns off, so columns exist only when
        /// RedrawColumns or a saved column state adds them.
        /// </summary>
        private DataGridView _dgView = new DataGridView();
        /// <summary>
        /// Rows shown in the grid, in display order. Row index i in the grid is element i here,
        /// which the mouse, click and color code all rely on.
        /// </summary>
        private readonly BindingList<RowData> _boundList = new BindingList<RowData>();

        /// <summary>
        /// When false, beginToplist and setViewMode return before sending any request.
        /// </summary>
        private Boolean _validSymbolEntered = true;
        /// <summary>
        /// Column chosen for local sorting by a header double-click or by a restored sort code.
        /// Null means local sorting has no target and SortRows falls back to server order.
        /// </summary>
        private ColumnInfo _selectedSortColumnInfo;
        /// <summary>
        /// Set by setLocalSortCode. The code in `_importSortBy` can only be matched against real
        /// columns once metadata arrives, so RedrawColumns consumes it and clears this flag.
        /// </summary>
        private Boolean _needToRestoreSortBy;
        private Boolean isFrozen;
        /// <summary>
        /// Copy of the latest batch in the order the server sent it. SortRows returns it for
        /// ServerSort, so cycling a header back to server sort restores that order without a new
        /// request.
        /// </summary>
        private List<RowData> _serverSortedList = new List<RowData>();
        private String _importSortBy;
        /// <summary>
        /// While true, OnRowData re-sorts every incoming batch with `_selectedSortColumnInfo` and
        /// `_localSortType`.
        /// </summary>
        private Boolean _localSortEnabled;
        /// <summary>
        /// Forces text headers in RedrawColumns. The original header setting is kept in
        /// `_originallyIcon`.
        /// </summary>
        private Boolean _textHeaders = true;

        private TopListSortType _localSortType = TopListSortType.ServerSort;

        /// <summary>
        /// Internal code of the server's sort field, taken from metadata. Its header is drawn
        /// pressed while no local sort is active.
        /// </summary>
        private String _serverSortField = "";

        private CyleNia.ZenbeLio.Interfaces.ISendManager _sendManager;
        /// <summary>
        /// A sector column at or below this width counts as collapsed, and row autosizing is turned
        /// off.
        /// </summary>
        private const Int32 MIN_COLUMN_WIDTH = 5;
        private const Int32 DEFAULT_ROW_HEIGHT = 20;

        /// <summary>
        /// Row under the mouse, set on cell enter and cleared on leave. Clicks link this row rather
        /// than the row index from the click event.
        /// </summary>
        private RowData _currentRowData;

        /// <summary>
        /// Identifies the one live request. SetConfiguration cancels and replaces it, and every
        /// listener callback returns early unless its token is this one.
        /// </summary>
        private TopListRequest.Token _requestToken;
        /// <summary>
        /// Metadata of the current request. It is null from SetConfiguration until OnMetaData, and
        /// FixCellHeader and GetColumn do nothing in that gap.
        /// </summary>
        private TopListInfo _metaData;
        /// <summary>
        /// COLUMNS nodes from the global XML config used as the starting column layout per mode
        /// when no focus snapshot exists.
        /// </summary>
        private XmlNode _competitorNode;
        private XmlNode _priceActionNode;
        /// <summary>
        /// Columns last drawn. OnMetaData redraws only when new metadata differs from these or the
        /// server sort field changes.
        /// </summary>
        private IList<ColumnInfo> _previousColumns;
        /// <summary>
        /// Sent as ResultCount on each request and saved as MAX_RECORD_COUNT.
        /// </summary>
        private int _recordCount = 35;
        /// <summary>
        /// Per-mode grid layouts captured by updateColumnListStateOnLostFocus. When present, they
        /// take precedence over the XML nodes in updateColumnListState.
        /// </summary>
        private ColumnListState _focusColumnListStateCompetitor;
        private ColumnListState _focusColumnListStatePriceAction;
        private Boolean _symbolLinkingEnabled = true;
        private ViewMode _currentViewMode;
        /// <summary>
        /// Fallback configs used when no list code is found for a sector name, or when price-action
        /// inputs are missing. saveLayout also writes them when `_config` is null.
        /// </summary>
        private string _defaultCompetitorConfig = "form=1&sort=MaxPV&count=35&MinPrice=1&MinVol5D=25000&X_NYSE=on&X_ARCA=on&X_AMEX=on&XN=on&X_OTC=on&X_PINK=on&WN=Single+Stock+Similars&show0=D_Symbol&show1=Price&show2=FCP&show3=RV&show4=EPS&show5=TV&show6=D_Name&show7=&omh=0&col_ver=1";
        private string _defaultPriceActionConfig = "form=1&sort=MaxPV&count=35&MinPrice=1&MinVol5D=25000&X_NYSE=on&X_ARCA=on&X_AMEX=on&XN=on&X_OTC=on&X_PINK=on&WN=Single+Stock+Price+Action&show0=D_Symbol&show1=Price&show2=FCP&show3=RV&show4=TV&show5=RY&show6=D_Name&show7=&omh=0&col_ver=1";
        /// <summary>
        /// Config last sent or about to be sent. Market-hours changes, color changes and
        /// re-requests all resend this string, and saveLayout persists it.
        /// </summary>
        private string _config = "form=1&sort=MaxPV&count=35&MinPrice=1&MinVol5D=25000&X_NYSE=on&X_ARCA=on&X_AMEX=on&XN=on&X_OTC=on&X_PINK=on&WN=Single+Stock+Similars&show0=D_Symbol&show1=Price&show2=FCP&show3=RV&show4=EPS&show5=TV&show6=D_Name&show7=&omh=0&col_ver=1";

        /// <summary>
        /// Records each column's TextHeader value from before RedrawColumns forces text headers.
        /// Only the first value seen per ColumnInfo is stored.
        /// </summary>
        private Dictionary<ColumnInfo, Boolean> _originallyIcon = new Dictionary<ColumnInfo, Boolean>();

        /// <summary>
        /// Sort key given to rows missing a text value in ascending order, so those rows sort after
        /// ordinary lowercase-or-lower strings.
        /// </summary>
        const string LAST_STRING = "zzzz";


        /// <summary>
        /// Colors rows by the value of its field. beginToplist sets that field and the color stops,
        /// and SetConfiguration asks the server for the field as an extra column.
        /// </summary>
        GradientColorChooser _gradientColorChooser = new GradientColorChooser();
        private ColumnListState _columnListState = new ColumnListState();
        /// <summary>
        /// Per-column gradients keyed by internal code. ApplyColumnColors pushes them onto metadata
        /// columns, and saveLayout writes them out.
        /// </summary>
        private Dictionary<String, GradientInfo> _columnColors = new Dictionary<String, GradientInfo>();

        /// <summary>
        /// Price-action inputs. A value of -1 (NaN for the FCP field) means not yet known, and
        /// createPriceActionConfigString then returns "" so the default config is used.
        /// </summary>
        private double _priceAction_RY = -1;
        private double _priceAction_RV = -1;
        private double _priceActon_FCP = -1;
        private double _priceAction_R10D = -1;
        private double _priceAction_R3MO = -1;
        private double _priceAction_R6MO = -1;

        /// <summary>
        /// Classification names for the current symbol, one per ladder level. An empty string stops
        /// the fallback ladder from stepping to that level.
        /// </summary>
        private string _rawSubIndustry = "";
        private string _rawIndustry = "";
        private string _rawIndGroup = "";
        private string _rawSubsector = "";
        private string _rawSector = "";
        //[0] - subIndustry, [1] - industry, [2] - industryGrup, [3] - subSector, [4] - sector
        private Sector _currentSect = Sector.SUB_SECTOR;

        /// <summary>
        /// Returns a deep copy of the row gradient and a fresh dictionary of per-column gradients.
        /// Callers can add or remove entries in that dictionary without changing the panel's own
        /// map.
        /// </summary>
        public void GetColors(out GradientInfo main, out Dictionary<String, GradientInfo> columns)
        {
            main = _gradientColorChooser.GradientInfo.DeepCopy();
            columns = new Dictionary<String, GradientInfo>();
            foreach (KeyValuePair<String, GradientInfo> kvp in _columnColors)
            {
                columns[kvp.Key] = kvp.Value;
            }
        }

        /// <summary>
        /// Builds the grid and loads each mode's starting column node from the global XML config. A
        /// missing node stays null for that mode. The constructor subscribes the panel's own
        /// handlers to its own events, and those subscriptions stay until stopTopListData or
        /// unLoadEventHandlers.
        /// </summary>
        public TopListPanel()
        {
            _dgView.DoubleBufferedDatagrid(true);
            setDataGridDefaults();
            var list = new List<XmlNode> { };
            // XmlHelper.Node returns a list here. An empty list leaves `_competitorNode` unset.
            list = (XmlHelper.Node(XmlHelper.Node(GuiEnvironment.XmlConfig, "COMPETITORS"), "COLUMNS"));
            if (list.Count > 0)
            {
                _competitorNode = list.ElementAt(0);
            }
            list = (XmlHelper.Node(XmlHelper.Node(GuiEnvironment.XmlConfig, "PRICE_ACTION"), "COLUMNS"));
            if (list.Count > 0)
            {
                _priceActionNode = list.ElementAt(0);
            }
            Dock = DockStyle.Fill;
            _dgView.DataSource = _boundList;
            Controls.Add(_dgView);
            subIndustryDataReceivedEvent += TopListPanel_subIndustryReceivedEvent;
            onMarketHoursChangedEvent += TopListPanel_onMarketHoursChangedEvent;
            _dgView.CellMouseEnter += _dgView_CellMouseEnter;
            _dgView.CellMouseLeave += _dgView_CellMouseLeave;
            // The default connection is used. restoreLayout, in contrast, looks up a connection by
            // its saved name.
            _connectionMaster = GuiEnvironment.FindConnectionMaster("");
        }

        private void _dgView_CellMouseLeave(object sender, DataGridViewCellEventArgs e)
        {
            _currentRowData = null;
        }

        private void _dgView_CellMouseEnter(object sender, DataGridViewCellEventArgs e)
        {
            // RowIndex is -1 for header cells, which leave `_currentRowData` unchanged.
            var rowIndex = e.RowIndex;
            if (rowIndex != -1)
            {
                _currentRowData = _boundList[rowIndex];
            }
        }
        /// <summary>
        /// When false, neither single nor double clicks send the row's symbol out.
        /// </summary>
        public void setSymbolLinking(Boolean symbolLinkingEnabled)
        {
            _symbolLinkingEnabled = symbolLinkingEnabled;
        }

        public String getConfig()
        {
            return _config;
        }

        public ViewMode getViewMode()
        {
            return _currentViewMode;
        }

        public void setValidSymbolStatus(Boolean value)
        {
            _validSymbolEntered = value;
        }

        public Boolean getValidSymbolStatus()
        {
            return _validSymbolEntered;
        }

        /// <summary>
        /// Parameters run from widest (sector) to narrowest (sub-industry), the reverse of the
        /// field order. The fallback ladder reads these fields only when a batch arrives with fewer
        /// than ten rows.
        /// </summary>
        public void setRawSectorDataStrings(String rawSector, String rawSubsector, String rawIndGroup,String rawIndustry, String rawSubindustry)
        {
            _rawSubIndustry = rawSubindustry;
            _rawIndustry = rawIndustry;
            _rawIndGroup = rawIndGroup;
            _rawSubsector = rawSubsector;
            _rawSector = rawSector;
        }
        /// <summary>
        /// A new symbol in PriceAction mode resends right away using the stored price values, so
        /// setPriceActionData should already hold the new symbol's values. Competitor mode waits
        /// for setSubindustryString or onNewDataForCompetitorSymbol instead.
        /// </summary>
        public void setCurrentSymbol(String symbol)
        {
            Boolean sameSymbol = false;
            if (_currentSymbol != null && _currentSymbol == symbol)
            {
                sameSymbol = true;
            }
            else
            {
                sameSymbol = false;
            }
            _currentSymbol = symbol;
            if (_currentViewMode == ViewMode.PriceAction && !sameSymbol)
            {
                activatePriceAction(_priceAction_RY, _priceAction_RV, _priceActon_FCP, _priceAction_R10D, _priceAction_R3MO, _priceAction_R6MO);
            }
        }

        /// <summary>
        /// Raises the event only while it has a handler; after stopTopListData nothing is raised.
        /// </summary>
        public void setOutsideMarkeHours(bool value)
        {
            _outsideMarketHours = value;
            onMarketHoursChangedEvent?.Invoke(value);
        }

        /// <summary>
        /// Rewrites only the market-hours part of the current config and resends it, so the list,
        /// sort and filters stay as they were.
        /// </summary>
        void TopListPanel_onMarketHoursChangedEvent(bool isPrePostMarket)
        {
            _config = EnhancedSingleStockWindow.putOutSideMarketHours(_config, isPrePostMarket);
            SetConfiguration(_config);
        }

        /// <summary>
        /// Rows are read-only and cannot be added or deleted by the user, so `_boundList` changes
        /// only through code.
        /// </summary>
        private void setDataGridDefaults()
        {
            _dgView.AutoGenerateColumns = false;
            _dgView.ReadOnly = true;
            _dgView.RowHeadersVisible = false;
            _dgView.AllowUserToResizeRows = false;
            _dgView.AllowUserToAddRows = false;
            _dgView.AllowUserToDeleteRows = false;
            _dgView.ColumnHeadersHeightSizeMode = DataGridViewColumnHeadersHeightSizeMode.AutoSize;
            _dgView.Dock = DockStyle.Fill;
            _dgView.AutoSizeRowsMode = DataGridViewAutoSizeRowsMode.AllCells;
            _dgView.SelectionMode = DataGridViewSelectionMode.FullRowSelect;
            // Width changes feed the sector-column collapse rule. Cell clicks and double clicks
            // drive linking and header sorting.
            _dgView.ColumnWidthChanged += new DataGridViewColumnEventHandler(_dgView_ColumnWidthChanged);
            _dgView.CellDoubleClick += new DataGridViewCellEventHandler(_dgView_CellDoubleClick);
            _dgView.CellClick += new DataGridViewCellEventHandler(_dgView_CellClick);
            
            // Runs after FullRowSelect is set just above, so the global highlight setting decides
            // the final selection mode.
            chooseRowSelect();
        }

        /// <summary>
        /// Snapshots the grid's current column layout into the slot for the active mode.
        /// updateColumnListState reuses the snapshot the next time that mode's columns are set up.
        /// Each mode keeps its own slot, so switching modes does not mix layouts.
        /// </summary>
        public void updateColumnListStateOnLostFocus()
        {
            if (_currentViewMode == ViewMode.Competitor)
            {
                if (_focusColumnListStateCompetitor == null)
                {
                    _focusColumnListStateCompetitor = new ColumnListState();
                    _focusColumnListStateCompetitor.LoadFrom(_dgView);
                }
                else
                {
                    _focusColumnListStateCompetitor.LoadFrom(_dgView);
                }
            }
            else
            {
                if (_focusColumnListStatePriceAction == null)
                {
                    _focusColumnListStatePriceAction = new ColumnListState();
                    _focusColumnListStatePriceAction.LoadFrom(_dgView);
                }
                else
                {
                    _focusColumnListStatePriceAction.LoadFrom(_dgView);
                }
            }
        }

        /// <summary>
        /// Starts the list for the current mode once a valid symbol is set. Competitor mode uses
        /// the stored sector name or, with none, the default config. Color stops are set after the
        /// request is sent, and the OnChange handler is removed before being added again so
        /// repeated calls leave exactly one subscription.
        /// </summary>
        public void beginToplist()
        {

            if (!_validSymbolEntered)
            {
                return;
            }
            _boundList.Clear();
            updateColumnListState();
            // Stored here so SetConfiguration and reconnects use the same send manager.
            _sendManager = _connectionMaster.SendManager;

            if(_currentViewMode == ViewMode.PriceAction)
            {
                activatePriceAction(_priceAction_RY, _priceAction_RV, _priceActon_FCP, _priceAction_R10D, _priceAction_R3MO, _priceAction_R6MO);
            }
            else
            {
                // A null sector means no classification has arrived yet. A non-null name is looked
                // up as a list, and an unmatched name yields "".
                if (_currentSector == null)
                {
                    _config = _defaultCompetitorConfig;
                }
                else
                {
                    _config = createCompetitorConfigString(_currentSector);
            }
            _config = EnhancedSingleStockWindow.putOutSideMarketHours(_config, _outsideMarketHours);
            SetConfiguration(_config);
            }
            // Row colors follow the value of this field, with stops at -3, -1, 0, 1 and 3.
            _gradientColorChooser.FieldInternalCode = "FCD";
            GradientInfo gradientInfo = new GradientInfo();
            gradientInfo.Add(3, Color.LightGreen);
            gradientInfo.Add(-3, Color.Pink);
            gradientInfo.Add(1, Color.Green);
            gradientInfo.Add(0, Color.Black);
            gradientInfo.Add(-1, Color.Red);
            _gradientColorChooser.GradientInfo = gradientInfo;
            // Removing before adding keeps one subscription when beginToplist runs more than once.
            _gradientColorChooser.OnChange -= _gradientColorChooser_OnChange;
            _gradientColorChooser.OnChange += new MethodInvoker(_gradientColorChooser_OnChange);
        }

        public void setPriceActionNode(XmlNode node)
        {
            _priceActionNode = node;
        }

        public void setCompetitorNode(XmlNode node)
        {
            _competitorNode = node;
        }

        /// <summary>
        /// Replaces any running request with one for the given config. A null config only cancels.
        /// Cancelling the old token and setting `_requestToken` to the new one makes callbacks from
        /// the old request fail the token check. Metadata is cleared, so header fixes wait for the
        /// new metadata.
        /// </summary>
        public void SetConfiguration(String config)
        {
            _metaData = null;
            if (_requestToken != null)
            {
                _requestToken.Cancel();
                _requestToken = null;
            }
            if (config != null)
            {
                // Streaming keeps results coming, SaveToMru false keeps this request out of
                // recent-use lists, and SkipMetaData false makes sure OnMetaData runs to build the
                // columns.
                var request = new TopListRequest
                {
                    Collaborate = config,
                    SaveToMru = false,
                    Streaming = true,
                    SkipMetaData = false
                };
                // The color field and the sub-industry, RY and EPS values are requested beyond the
                // configured columns, so they are present in every row whether or not they are
                // shown.
                request.AddStandardRowDataColumns();
                if (!_gradientColorChooser.FieldInternalCode.Equals(""))
                {
                    request.AddExtraColumn(_gradientColorChooser.FieldInternalCode);
                }
                request.AddExtraColumn("D_SubIndustry");
                request.AddExtraColumn("RY");
                request.AddExtraColumn("EPS");
                request.ResultCount = _recordCount;
                // Covers calls made before beginToplist has stored a send manager, such as a
                // market-hours change.
                if (_sendManager == null)
                {
                    _sendManager = GuiEnvironment.FindConnectionMaster("").SendManager;
                }
                _requestToken = request.Send(_sendManager, this);
                
            }
            // Scrolls back to the top only when there are rows and a valid first displayed row.
            // Otherwise setting the index could throw.
            _dgView.ClearSelection();
            if (_dgView.Rows.Count > 0 && _dgView.FirstDisplayedScrollingRowIndex >=0 )
            {
                _dgView.FirstDisplayedScrollingRowIndex = 0;
            }
        }

        /// <summary>
        /// Collapsing a sector column to the minimum width turns off row autosizing and pins every
        /// row to 20 pixels. Widening it again turns autosizing back on. Width changes on other
        /// columns leave the row sizing mode as it is.
        /// </summary>
        private void _dgView_ColumnWidthChanged(object sender, DataGridViewColumnEventArgs e)
        {
            var column = (Column)e.Column;
            String sectorColumnString = getSectorColumn(column);
            // The sectorColumnString check keeps an unlisted column, whose code could be "", from
            // counting as a sector column.
            if (e.Column.Width <= MIN_COLUMN_WIDTH && column.ColumnInfo.InternalCode == sectorColumnString && sectorColumnString != "") 
            {
                //disable the row resizing
                _dgView.AutoSizeRowsMode = DataGridViewAutoSizeRowsMode.None;

                //enforce the minimum row height
                foreach (DataGridViewRow row in _dgView.Rows)
                {
                    row.Height = DEFAULT_ROW_HEIGHT;
                }
            }
            else
            {
                if (column.ColumnInfo.InternalCode != sectorColumnString)
                {
                    isColumnWidthAtMinimum();
                    return;
                }
                //allow for row resizing
                _dgView.AutoSizeRowsMode = DataGridViewAutoSizeRowsMode.AllCells;
            }
           
        }

        /// <summary>
        /// Returns the column's internal code if it appears in TopListForm.sectorColumns, otherwise
        /// "".
        /// </summary>
        public static string getSectorColumn(Column c)
        {
            string s = "";
            string Internalcode = c.ColumnInfo.InternalCode;
            foreach (String sectorCode in TopListForm.sectorColumns)
            {
                if (Internalcode == sectorCode)
                {
                    s = sectorCode;
                    break;
                }
            }
            return s;
        }

        /// <summary>
        /// True when any sector column is at or below the minimum width.
        /// </summary>
        private bool isColumnWidthAtMinimum()
        {
            foreach (DataGridViewColumn col in _dgView.Columns)
            {
                Column c = (Column)col;
                String sectorColumnString = TopListForm.getSectorColumn(c);
                if (c.ColumnInfo.InternalCode == sectorColumnString && 
                    col.Width <= MIN_COLUMN_WIDTH) 
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Re-sorts the rows already on screen without a new request. Recoloring follows because
        /// colors are set per row index, and the headers are redrawn to show the new sort state.
        /// </summary>
        private void DoSorting()
        {
            var dataList = _boundList.ToList();
            _boundList.Clear();
            // For ServerSort this yields `_serverSortedList`, the last batch in server order,
            // rather than the rows passed in.
            foreach (var rowData in SortRows(dataList, _selectedSortColumnInfo, _localSortType))
            {
                _boundList.Add(rowData);
            }
            UpdateColors();
            fixHeadersAfterSorting();
            _dgView.ClearSelection();
        }

        /// <summary>
        /// Presses at most one header. Under server sort it is the server's sort field, and under
        /// local sort it is the chosen column. Every other header is released. The Ascending value
        /// passed here only marks the header pressed. FixCellHeader distinguishes pressed from not
        /// pressed only.
        /// </summary>
        private void fixHeadersAfterSorting()
        {
            var columns = _dgView.Columns;
            if (_localSortType == TopListSortType.ServerSort)
            {
                foreach (DataGridViewColumn column in columns)
                {
                    var internalCode = ((Column)column).ColumnInfo.InternalCode;
                    if (_serverSortField == internalCode)
                    {
                        FixCellHeader(internalCode, TopListSortType.Ascending);
                    }
                    else
                    {
                        FixCellHeader(internalCode, TopListSortType.ServerSort);
                    }
                }
            }
            else
            {
                foreach (DataGridViewColumn column in columns)
                {
                    var internalCode = ((Column)column).ColumnInfo.InternalCode;
                    if (_selectedSortColumnInfo != null && internalCode == _selectedSortColumnInfo.InternalCode)
                    {
                        FixCellHeader(internalCode, _localSortType);
                    }
                    else
                    {
                        FixCellHeader(internalCode, TopListSortType.ServerSort);
                    }
                }
            }
        }

        /// <summary>
        /// Stores the trimmed name and, in Competitor mode, requests its list. A null name is
        /// ignored. The request is sent only while the private event still has its handler, which
        /// stopTopListData and unLoadEventHandlers remove. A name with no matching list falls back
        /// to the default competitor config.
        /// </summary>
        public void setSubindustryString(string sString)
        {
            if (null == sString) return;
            var temp = sString.Trim();

            _currentSector = temp;
            if (_currentViewMode != ViewMode.Competitor)
            {
                return;
            }
            if (subIndustryDataReceivedEvent != null)
            {
                subIndustryDataReceivedEvent(temp);
                String competitorString = createCompetitorConfigString(temp);
                if (competitorString == "")
                {
                    _config = _defaultCompetitorConfig;
                }
                else
                {
                    _config = competitorString;
                }
                _config = EnhancedSingleStockWindow.putOutSideMarketHours(_config, _outsideMarketHours);
                SetConfiguration(_config);
            }
        }

        /// <summary>
        /// Called with a name and its ladder level. It returns without a request when both match
        /// the current ones, so repeated notifications for the same classification do not restart
        /// the stream. Outside Competitor mode it only records them for later.
        /// </summary>
        public void onNewDataForCompetitorSymbol(string sString, Sector sctr)
        {
            string temp = sString.Trim();
            if(_currentSector != null && _currentSector == sString && _currentSect == sctr)
            {
                return;
            }
            _currentSect = sctr;
            _currentSector = temp;
            if (_currentViewMode != ViewMode.Competitor)
            {
                return;
            }
            String config = createCompetitorConfigString(temp);
            if (config == "")
            {
                _config = _defaultCompetitorConfig;
            }
            else
            {
                _config = config;
            }
            _config = EnhancedSingleStockWindow.putOutSideMarketHours(_config, _outsideMarketHours);
            SetConfiguration(_config);
        }

        /// <summary>
        /// Builds a competitor config whose window name is the list name (spaces as '+'), with the
        /// list's internal code switched on. For a list named "Gold Mining" with code C the middle
        /// reads "...&amp;X_OTC=on&amp;WN=Gold+Mining&amp;C=on&amp;X_PINK=on&amp;...". It returns
        /// "" when no list name matches or when reading the lists throws.
        /// </summary>
        private String createCompetitorConfigString(String subInd)
        {
            var config1 = subInd.Replace(" ", "+");
            var config2 = "form=1&sort=MaxPV&count=35&MinPrice=1&MinVol5D=25000&X_NYSE=on&X_ARCA=on&X_AMEX=on&XN=on&X_OTC=on&WN=" + config1;
            var config3 = "=on&X_PINK=on&show0=D_Symbol&show1=Price&show2=FCP&show3=RV&show4=EPS&show5=TV&show6=D_Name&show7=&omh=0&col_ver=1";
            String listSym = "";
            try
            {
                // Matching is exact and case-sensitive on ListName, and the first match wins.
                var subIndItem = EnhancedSingleStockWindow._listsForSingleStock.ToList();
                foreach (var item in subIndItem)
                {
                    if (item.ListName == subInd)
                    {
                        listSym = item.InternalCode;
                        break;
                    }
                }
            }
            catch
            {
            }
            if (listSym == "")
            {
                return "";
            }
            // config3 starts with "=on", so this pair becomes "&<code>=on" in the joined string.
            var config4 = "&" + listSym;
            return config2 + config4 + config3;
        }


        /// <summary>
        /// Only stores the values. activatePriceAction, setCurrentSymbol, setViewMode or
        /// beginToplist must run before they take effect.
        /// </summary>
        public void setPriceActionData(double ry, double rv, double fcp, double r10D, double r3mo, double r6mo)
        {
            _priceAction_RY = ry;
            _priceAction_RV = rv;
            _priceActon_FCP = fcp;
            _priceAction_R10D = r10D;
            _priceAction_R3MO = r3mo;
            _priceAction_R6MO = r6mo;
        }

        /// <summary>
        /// Builds a filter for stocks whose 10-day, 3-month and 6-month ranges lie within ±20 of
        /// the given values and whose RY lies within ±5. It then adds a band for the FCP value's
        /// sign and size and one for the RV value's size. It returns "" if any input is still at
        /// its missing-value sentinel.
        /// </summary>
        private String createPriceActionConfigString(double ry, double rv, double fcp, double r10D,double r3mo,double r6mo )
        {
            var config2 = "form=1&sort=MaxPV&count=35&MinPrice=1&MinVol5D=25000";
            var config3 = "&X_NYSE=on&X_ARCA=on&X_AMEX=on&XN=on&X_OTC=on&X_PINK=on&WN=Single+Stock+Price+Action&show0=D_Symbol&show1=Price&show2=FCP&show3=RV&show4=TV&show5=RY&show6=D_Name&show7=&omh=0&col_ver=1";

            if(ry == -1 || rv == -1 || Double.IsNaN(fcp) || r10D == -1 || r3mo ==-1|| r6mo == -1)
            {
                return "";
            }
            // Example: r10D = 35 gives MinR10D=15 and MaxR10D=55. r3mo = 8.456 gives Low3mo -11.54
            // and High3mo 28.46 after rounding to two places.
            var threshold = 20.0;
            var Low10d = Math.Round((r10D - threshold),2);
            var High10d = Math.Round((r10D + threshold),2);

            var Low3mo = Math.Round((r3mo - threshold),2);
            var High3mo = Math.Round((r3mo + threshold),2);

            var Low6mo = Math.Round((r6mo - threshold),2);
            var High6mo = Math.Round((r6mo + threshold),2);

            // Example: ry = 12.3 gives MinRY=7.3 and MaxRY=17.3.
            var thresh2 = 5;
            var lowRY = Math.Round((ry - thresh2),2);
            var upperRY = Math.Round((ry + thresh2),2);


            // The numbers are formatted with the invariant culture, so the decimal separator is
            // always a point.
            string Config10d = "&MinR10D=" + Low10d.ToString(CultureInfo.InvariantCulture) + "&MaxR10D=" + High10d.ToString(CultureInfo.InvariantCulture);
            string Config3mo = "&MinR3MO=" + Low3mo.ToString(CultureInfo.InvariantCulture) + "&MaxR3MO=" + High3mo.ToString(CultureInfo.InvariantCulture);
            string Config6mo = "&MinR6MO=" + Low6mo.ToString(CultureInfo.InvariantCulture) + "&MaxR6MO=" + High6mo.ToString(CultureInfo.InvariantCulture);
            string ConfigRY = "&MinRY=" + lowRY.ToString(CultureInfo.InvariantCulture) + "&MaxRY=" + upperRY.ToString(CultureInfo.InvariantCulture);

            string configFCP = "";
            // FCP bands: a value between -2 and 0 maps to -2..0, a value below -2 maps to at most
            // -2.01, a value between 0 and 2 maps to 0..2, and a value above 2 maps to at least
            // 2.01. The two if chains are independent, but a value can match only one of them.
            if(fcp < 0 && fcp > -2)
            {
                configFCP = "&MinFCP=-2&MaxFCP=0";
            }
            else if(fcp < -2)
            {
                configFCP = "&MaxFCP=-2.01";
            }
            if (fcp > 0 && fcp < 2)
            {
                configFCP = "&MinFCP=0&MaxFCP=2";
            }
            else if (fcp > 2)
            {
                configFCP = "&MinFCP= 2.01";
            }

            string configRV = "";
            // RV bands: below 1 maps to at most 1, between 1 and 5 maps to 1..5, and above 5 maps
            // to at least 5.
            if (rv < 1)
            {
                configRV = "&MaxRV=1";
            }
            else if (rv > 1 && rv <5)
            {
                configRV = "&MinRV=1&MaxRV=5";
            }
            else if (rv > 5)
            {
                configRV = "&MinRV=5";
            }
            // Joins the parts in a fixed order, with the shared window name and column list at the
            // end.
            return config2 + Config10d + Config3mo + ConfigRY + Config6mo + configFCP + configRV + config3;
        }

        /// <summary>
        /// Sets the mode without clearing the grid or sending a request, for use while a layout is
        /// being restored.
        /// </summary>
        public void setViewModeOnRestore(ViewMode mode)
        {
            _currentViewMode = mode;
        }

        /// <summary>
        /// Switching mode empties the rows and columns, applies the new mode's saved or default
        /// layout, and then, if the symbol is valid, requests that mode's data. Selecting the
        /// current mode does nothing.
        /// </summary>
        public void setViewMode(ViewMode mode)
        {
            if(_currentViewMode == mode)
            {
                return;
            }
            _currentViewMode = mode;
            if (_currentViewMode == ViewMode.Competitor)
            {
                _boundList.Clear();
                _dgView.Columns.Clear();
                updateColumnListState();
                if (!_validSymbolEntered)
                {
                    return;
                }
                // Resends the stored sector name, with its private event check, so Competitor mode
                // picks up the last known classification.
                setSubindustryString(_currentSector);
            }
            else
            {
                _boundList.Clear();
                _dgView.Columns.Clear();
                updateColumnListState();
                if (!_validSymbolEntered)
                {
                    return;
                }
                activatePriceAction(_priceAction_RY, _priceAction_RV, _priceActon_FCP, _priceAction_R10D, _priceAction_R3MO, _priceAction_R6MO);
            }
        }

        /// <summary>
        /// Chooses the layout for the active mode: the snapshot taken on lost focus if one exists,
        /// otherwise the mode's XML node. It then writes that layout to the grid.
        /// </summary>
        private void updateColumnListState()
        {
            if (_currentViewMode == ViewMode.Competitor)
            {
                if (_focusColumnListStateCompetitor == null)
                {
                    _columnListState = new ColumnListState();
                    _columnListState.LoadFrom(_competitorNode);
                }
                else
                {
                    _columnListState = _focusColumnListStateCompetitor;
                }
            }
            else
            {
                if (_focusColumnListStatePriceAction == null)
                {
                    _columnListState = new ColumnListState();
                    _columnListState.LoadFrom(_priceActionNode);
                }
                else
                {
                    _columnListState = _focusColumnListStatePriceAction;
                }
            }
           _columnListState.SaveTo(_dgView, "SINGLE_STOCK_WINDOW");
        }
      
        /// <summary>
        /// Stores the metadata, and redraws columns only when the column set or the server sort
        /// field changed. Later metadata for the same layout then keeps the user's widths and
        /// order.
        /// </summary>
        private void OnMetaData(TopListInfo metaData)
        {
            _metaData = metaData;
            if (!metaData.SameColumns(_previousColumns) || _serverSortField != metaData.ServerSort)
            {
                _serverSortField = metaData.ServerSort;
                _gradientColorChooser.SetColumnInfo(metaData.Columns);
                RedrawColumns(metaData.Columns);
                _previousColumns = metaData.Columns;
            }
        }

        /// <summary>
        /// Rebuilds every grid column from the metadata. The current layout is read from the grid
        /// first and applied again at the end, so widths and order survive the rebuild. Row height
        /// is set from the font's height of "X" plus 3. Any pending restored sort code is matched
        /// here, and then the headers are pressed to match the sort state.
        /// </summary>
        private void RedrawColumns(IList<ColumnInfo> columns)
        {
            if (null != columns)
            {
                // Each registered row-data extension may replace the metadata's column list.
                if (null != GuiEnvironment.RowDataExtensions && GuiEnvironment.RowDataExtensions.Count > 0)
                {
                    foreach (IRowDataExtension extension in GuiEnvironment.RowDataExtensions)
                    {
                        if (null != _metaData)
                        {
                            _metaData.Columns = extension.HandleColumnInfo(this, columns);
                        }
                    }
                }
                // Must run before Columns.Clear so the layout being preserved is the one on
                // screen.
                _columnListState.LoadFrom(_dgView);
                _dgView.RowTemplate.DefaultCellStyle.Padding = new Padding(0);
                {
                    Size measuredSize = TextRenderer.MeasureText("X", Font);
                    _dgView.RowTemplate.Height = measuredSize.Height + 3;
                    _dgView.EnableHeadersVisualStyles = false;
                    _dgView.Columns.Clear();
                    foreach (ColumnInfo columnInfo in columns)
                    {
                        if (_textHeaders)
                        {
                            // Records the pre-existing TextHeader value only on the first visit to
                            // a ColumnInfo, so later redraws cannot overwrite it with the forced
                            // true.
                            if (!_originallyIcon.ContainsKey(columnInfo))
                            {
                                _originallyIcon.Add(columnInfo, columnInfo.TextHeader);
                            }
                            columnInfo.TextHeader = true;
                        }
                        var column = DataCell.GetColumn(columnInfo, _connectionMaster, this, null, isFrozen);
                        if (_textHeaders)
                        {
                            column.HeaderCell.Style.WrapMode = DataGridViewTriState.True;
                        }
                        _dgView.Columns.Add(column);
                        // Make sure we apply the colors after we call DataCell.GetColumn().
                        // DataCell.GetColumn() can replace the ColumnInfo object without changing the WireName.
                        ApplyColumnColors();
                    }
                    if (_needToRestoreSortBy)
                    {
                        ColumnInfo matchFilter = null;
                        // A saved code of "symbol" is mapped to D_Symbol before matching.
                        if(_importSortBy == "symbol")
                        {
                            _importSortBy = "D_Symbol";
                        }
                        // An exact internal-code match wins and stops the search. Otherwise the
                        // last column whose filter wire name equals the code is kept as a
                        // fallback.
                        foreach (var column in columns)
                        {
                            if (column.InternalCode == _importSortBy)
                            {
                                _selectedSortColumnInfo = column;
                                break;
                            }
                            else if (CommonAlertFields.GetFilterWireName(column.InternalCode) == _importSortBy)
                            {
                                matchFilter = column;
                            }
                        }
                        _needToRestoreSortBy = false;
                        if (null == _selectedSortColumnInfo)
                        {
                            _selectedSortColumnInfo = matchFilter;
                        }
                        // With no matching column, local sorting is turned off so SortRows does
                        // not run without a target.
                        if (null == _selectedSortColumnInfo)
                        {
                            _localSortEnabled = false;
                            _localSortType = TopListSortType.ServerSort;
                        }
                    }
                    _columnListState.SaveTo(_dgView, "SINGLE_STOCK_WINDOW");
                    fixHeadersAfterSorting();
                }
            }
        }
        /// <summary>
        /// Assigns each stored per-column gradient to the metadata column with that internal code.
        /// Codes with no current column are skipped.
        /// </summary>
        private void ApplyColumnColors()
        {
            foreach (string internalCode in _columnColors.Keys)
            {
                ColumnInfo columnInfo = GetColumn(internalCode);
                if (null != columnInfo)
                {
                    columnInfo.GradientInfo = _columnColors[internalCode];
                }
            }
        }

        /// <summary>
        /// Linear search of the current metadata columns by internal code. It returns null when
        /// there is no metadata or no match.
        /// </summary>
        private ColumnInfo GetColumn(string internalCode)
        {
            if (null != _metaData && null != _metaData.Columns)
            {
                foreach (ColumnInfo columnInfo in _metaData.Columns)
                {
                    if (columnInfo.InternalCode == internalCode)
                    {
                        return columnInfo;
                    }
                }
            }
            return null;
        }

        /// <summary>
        /// With single-click linking turned on globally, a click on a data row sends the row under
        /// the mouse to external linking.
        /// </summary>
        private void _dgView_CellClick(object sender, DataGridViewCellEventArgs e)
        {
            if (e.RowIndex != -1 && GuiEnvironment.IntegrationSupportSingleClick && _symbolLinkingEnabled && _boundList.Count > e.RowIndex)
            {
                SendToExternalLinking(_currentRowData);
            }
        }

        /// <summary>
        /// A header double-click runs the local sort cycle. A row double-click links the row, but
        /// only when single-click linking is off, so each row is linked once under either setting.
        /// </summary>
        private void _dgView_CellDoubleClick(object sender, DataGridViewCellEventArgs e)
        {
            if (e.RowIndex == -1)
            {
                var column = (Column)_dgView.Columns[e.ColumnIndex];
                // A new column, or any column while local sorting is off, starts a fresh
                // descending sort.
                if (!_localSortEnabled || (null != _selectedSortColumnInfo && _selectedSortColumnInfo.InternalCode != column.ColumnInfo.InternalCode))
                {
                    _localSortEnabled = true;
                    _selectedSortColumnInfo = column.ColumnInfo;

                    // Example: double-clicking the FCP header three times sorts descending, then
                    // ascending, then returns to server order with local sorting off.
                    _localSortType = TopListSortType.Descending;
                    DoSorting();
                }
                else
                {
                    if (_localSortType == TopListSortType.Descending)
                    {
                        _localSortType = TopListSortType.Ascending;
                    }
                    else if (_localSortType == TopListSortType.Ascending)
                    {
                        _localSortType = TopListSortType.ServerSort;
                        _localSortEnabled = false;
                    }

                    DoSorting();
                }
            }
            else
            {
                if (!GuiEnvironment.IntegrationSupportSingleClick && _symbolLinkingEnabled && _boundList.Count > e.RowIndex)
                {
                    SendToExternalLinking(_currentRowData);
                }
            }
        }

        /// <summary>
        /// Reads symbol and exchange from the row, using "" when a field is missing, and posts the
        /// send through BeginInvoke so it runs later on the UI thread. A null row does nothing.
        /// </summary>
        public void SendToExternalLinking(RowData rowData, bool promptUserIfEmpty = false)
        {
            if (null == rowData)
            {
                return;
            }
            var symbol = CommonAlertFields.GetSymbol(rowData, "");
            var exchange = CommonAlertFields.GetExchange(rowData, "");
            BeginInvoke(new MethodInvoker(() => GuiEnvironment.sendSymbolToExternalConnector(symbol, exchange, "", null, rowData, false, "", promptUserIfEmpty, null, null)));
        }

        /// <summary>
        /// Sets a header's pressed look: pressed for any local sort type, released for ServerSort.
        /// The header is repainted only when its state actually changes.
        /// </summary>
        private void FixCellHeader(string sortableCode, TopListSortType sortType)
        {
            if (null == _metaData)
            {
                return;
            }
            var depressed = false;
            if (sortType != TopListSortType.ServerSort)
            {
                depressed = true;
            }
            // Single throws unless exactly one metadata column and one grid column match.
            ColumnInfo columnInfo = _metaData.Columns.Single(x => x.InternalCode == sortableCode);
            var dataGridViewColumn = _dgView.Columns.Cast<Column>().Single(x => x.ColumnInfo == columnInfo);
            var depressible = dataGridViewColumn.HeaderCell as Depressible;
            if (null != depressible && depressible.Pressed != depressed)
            {
                depressible.Pressed = depressed;
                _dgView.InvalidateCell((DataGridViewCell)dataGridViewColumn.HeaderCell);
            }
        }

        /// <summary>
        /// Color changes recolor the visible rows and resend the current config. The IsDisposed
        /// check stops this running on a disposed panel.
        /// </summary>
        private void _gradientColorChooser_OnChange()
        {
            if (!this.IsDisposed)
            {
                UpdateColors();
                VerifyColorData();
            }
        }

        private void VerifyColorData()
        {
            ReRequestData();
        }

        /// <summary>
        /// Gives each row its own clone of the grid's default style, colored from the gradient for
        /// that row's data. Rows with no color result keep the default colors. The index check
        /// skips list entries that do not yet have a grid row.
        /// </summary>
        private void UpdateColors()
        {
            var index = 0;
            foreach (var item in _boundList)
            {
                var colorPair = _gradientColorChooser.GetColors(item);
                DataGridViewCellStyle style = _dgView.DefaultCellStyle.Clone();
                style.Alignment = DataGridViewContentAlignment.NotSet;
                if (colorPair != null)
                {
                    style.BackColor = colorPair.Value.BackGround;
                    style.ForeColor = colorPair.Value.ForeGround;
                }
                style.Font = null;//clearing the font to resolve the overlapping issue between single click and double click
                if (index < _dgView.RowCount)
                {
                    _dgView.Rows[index].DefaultCellStyle = style;
                }
                index++;
            }
        }

        private void ReRequestData()
        {
            SetConfiguration(_config);
        }

        /// <summary>
        /// Returns a new ordered list for local sorting, or the stored server-order batch for
        /// ServerSort or a null column. Columns with an empty Format compare as strings, and all
        /// others compare as numbers parsed with ServerFormats. Missing or unparsable values go to
        /// the bottom in both directions.
        /// </summary>
        private List<RowData> SortRows(List<RowData> rows, ColumnInfo sortColumnInfo, TopListSortType sortType)
        {
            if (TopListSortType.ServerSort == sortType || null == sortColumnInfo)
            {
                return _serverSortedList;
            }
            if (sortColumnInfo.Format == "")
            {
                if (TopListSortType.Descending == sortType)
                {
                    // In descending order a missing text value becomes "", which sorts below every
                    // other string.
                    return rows.OrderByDescending(x => x.Data.ContainsKey(sortColumnInfo.WireName) ? x.GetAsString(sortColumnInfo.WireName, "") : "").ToList();
                }
                return rows.OrderBy(x => x.Data.ContainsKey(sortColumnInfo.WireName) ? x.GetAsString(sortColumnInfo.WireName, "") : LAST_STRING).ToList(); // z is to show missing data at bottom, equal to equal to OrderByDescending.Reverse()
            }
            if (TopListSortType.Descending == sortType)
            {
                // A missing or unparsable value becomes negative infinity when descending and
                // positive infinity when ascending, so it always sorts last.
                return rows.OrderByDescending(x => x.Data.ContainsKey(sortColumnInfo.WireName) ? ParseRowElementValue(x.Data[sortColumnInfo.WireName].ToString(), double.NegativeInfinity) : double.NegativeInfinity).ToList();
            }
            return rows.OrderBy(x => x.Data.ContainsKey(sortColumnInfo.WireName) ? ParseRowElementValue(x.Data[sortColumnInfo.WireName].ToString(), double.PositiveInfinity) : double.PositiveInfinity).ToList(); // z is to show missing data at bottom, equal to equal to OrderByDescending.Reverse()
        }

        /// <summary>
        /// Returns the parsed number, or the given default when parsing fails.
        /// </summary>
        private double ParseRowElementValue(string source, double def)
        {
            double temp;
            if (ServerFormats.TryParse(source, out temp))
            {
                return temp;
            }
            return def;
        }

        /// <summary>
        /// On disconnect the current request is sent again and its new token becomes current.
        /// Disconnects for older tokens are ignored.
        /// </summary>
        void TopListRequest.Listener.OnDisconnect(TopListRequest.Token token)
        {
            if (token != _requestToken)
            {
                return;
            }
            _requestToken = token.GetRequest().Send(_sendManager, this);
        }

        /// <summary>
        /// Drops symbols containing '-' or '.' and keeps at most 25 of the rest, in their original
        /// order. Example: 35 rows with 3 such symbols leave 32, of which the first 25 are kept.
        /// </summary>
        private List<RowData> eliminateNYSESpecialSymbols(List<RowData> rows)
        {
            var cleanRows = new List<RowData>();
            foreach (var row in rows)
            {
                var symbol = row.GetAsString("c_D_Symbol","");
                if (!(symbol.Contains("-")) && !(symbol.Contains(".")) && cleanRows.Count != 25)
                {
                    cleanRows.Add(row);
                }
            }
            return cleanRows;
        }

        /// <summary>
        /// Runs on the UI thread. Stale batches are dropped after filtering. In Competitor mode a
        /// batch with fewer than ten rows is not shown: the request steps one level wider instead,
        /// if that level's name is known. Otherwise the batch goes to the private OnRowData.
        /// </summary>
        void TopListRequest.Listener.OnRowData(List<RowData> rows, DateTime? start, DateTime? end, TopListRequest.Token requestToken)
        {
            MiscHelper.BeginInvokeIfRequired(this, delegate
            {
                rows = eliminateNYSESpecialSymbols(rows);
                if (requestToken != _requestToken)
                {
                    return;
                }
                // Example: a sub-industry list returning 6 usable rows switches to the industry
                // list. If that returns 8 rows, the next step is the industry group, and so on up
                // to sector.
                if (rows.Count < 10 && _currentViewMode == ViewMode.Competitor)
                {
                    if (_currentSect == Sector.SUB_INDUSTRY && _rawIndustry != "")
                    {
                        _currentSect = Sector.INDUSTRY;
                        // Updating `_currentSector` and `_currentSect` with the new level keeps
                        // onNewDataForCompetitorSymbol's repeat check in step with what is
                        // actually requested.
                        _currentSector = _rawIndustry; //sets new symbol for comapre in next go around.
                        _config = createCompetitorConfigString(_rawIndustry);
                        if (_config == "")
                        {
                            _config = _defaultCompetitorConfig;
                        }
                        _config = EnhancedSingleStockWindow.putOutSideMarketHours(_config, _outsideMarketHours);
                        SetConfiguration(_config);
                    }
                    else if (_currentSect == Sector.INDUSTRY && _rawIndGroup != "")
                    {
                        _currentSect = Sector.INDUSTRY_GROUP;
                        _currentSector = _rawIndGroup; //sets new symbol for comapre in next go around.
                        _config = createCompetitorConfigString(_rawIndGroup);
                        if (_config == "")
                        {
                            _config = _defaultCompetitorConfig;
                        }
                        _config = EnhancedSingleStockWindow.putOutSideMarketHours(_config, _outsideMarketHours);
                        SetConfiguration(_config);
                    }
                    else if (_currentSect == Sector.INDUSTRY_GROUP && _rawSubsector != "")
                    {
                        _currentSect = Sector.SUB_SECTOR;
                        _currentSector = _rawSubsector; //sets new symbol for comapre in next go around.
                        _config = createCompetitorConfigString(_rawSubsector);
                        if (_config == "")
                        {
                            _config = _defaultCompetitorConfig;
                        }
                        _config = EnhancedSingleStockWindow.putOutSideMarketHours(_config, _outsideMarketHours);
                        SetConfiguration(_config);
                    }
                    else if (_currentSect == Sector.SUB_SECTOR && _rawSector != "")
                    {
                        _currentSect = Sector.SECTOR;
                        _currentSector = _rawSector; //sets new symbol for comapre in next go around.
                        _config = createCompetitorConfigString(_rawSector);
                        if (_config == "")
                        {
                            _config = _defaultCompetitorConfig;
                        }
                        _config = EnhancedSingleStockWindow.putOutSideMarketHours(_config, _outsideMarketHours);
                        SetConfiguration(_config);
                    }
                }
                else
                {
                    OnRowData(rows, start, end);
                }
                // Marks the request as updated after either branch has handled the batch.
                requestToken.GetRequest().LastUpdate = DateTime.Now;
            });
        }

        /// <summary>
        /// Applies metadata only for the current request. It then writes `_config` back onto the
        /// request, so a resend after a disconnect uses the current config.
        /// </summary>
        void TopListRequest.Listener.OnMetaData(TopListRequest.Token requestToken)
        {
            MiscHelper.BeginInvokeIfRequired(this, delegate
            {
                if (requestToken != _requestToken)
                {
                    return;
                }
                OnMetaData(requestToken.GetMetaData());
                if (null != _config)
                {
                    requestToken.GetRequest().Collaborate = _config;
                }
            });
        }

        /// <summary>
        /// Replaces the grid contents with a new batch while keeping the user's view. The selected
        /// cells and the horizontal and vertical scroll positions are read before the list is
        /// cleared and restored afterwards. `_serverSortedList` keeps the unsorted copy for later
        /// server-order views.
        /// </summary>
        private void OnRowData(List<RowData> rows, DateTime? start, DateTime? end)
        {
            // With no displayed column the grid has not been built yet. Columns are drawn from
            // metadata and this batch is not shown. The next batch fills the grid.
            if (_dgView.FirstDisplayedScrollingColumnIndex == -1)
            {
                if (rows.Count > 0 && null != _metaData)
                {
                    RedrawColumns(_metaData.Columns);
                    CommonAlertFields.GetSymbol(rows[0], "");
                }
                return;
            }
            // Row and column indexes are copied out because clearing `_boundList` invalidates the
            // selected-cell collection.
            DataGridViewSelectedCellCollection selCells = _dgView.SelectedCells;
            int[] rowIndex = new int[selCells.Count]; //store row indexes in integer array
            int[] colIndex = new int[selCells.Count]; //store column indexes in integer array
            for (var i = 0; i < selCells.Count; i++)
            {
                rowIndex[i] = selCells[i].RowIndex;
                colIndex[i] = selCells[i].ColumnIndex;
            }
            var horizontalOffset = _dgView.HorizontalScrollingOffset;
            var horizontalOffset2 = _dgView.HorizontalScrollingOffset;
            var firstColumn = _dgView.FirstDisplayedScrollingColumnIndex;
            var firstRow = _dgView.FirstDisplayedScrollingRowIndex;
            _boundList.Clear();
            _serverSortedList = new List<RowData>(rows);
            // Local sorting applies to each new batch, so the chosen order persists while data
            // streams.
            if (_localSortEnabled)
            {
                rows = SortRows(rows, _selectedSortColumnInfo, _localSortType);
            }
            foreach (var rowData in rows)
            {
                _boundList.Add(rowData);
            }
            UpdateColors();
            _dgView.ClearSelection();
            bool selectionDone = false;
            // The first surviving cell becomes CurrentCell, and every surviving cell is selected
            // again.
            for (int i = 0; i < rowIndex.Length; i++)
            {
                int rIndex = rowIndex[i];
                int cIndex = colIndex[i];
                // A cell is selected again only where its row and column still exist.
                if (rIndex < _dgView.RowCount && cIndex < _dgView.ColumnCount)
                {
                    if (!selectionDone)
                    {
                        _dgView.CurrentCell = _dgView.Rows[rIndex].Cells[cIndex];
                        selectionDone = true;
                    }
                    _dgView.Rows[rIndex].Cells[cIndex].Selected = true;
                }
            }
            // Restoring the scroll position can throw when the new batch has fewer columns or
            // rows, so failures are ignored.
            try
            {
                _dgView.FirstDisplayedScrollingColumnIndex = firstColumn;
                _dgView.HorizontalScrollingOffset = horizontalOffset;
                _dgView.HorizontalScrollingOffset = horizontalOffset2;
            }
            catch
            {
            }
            try
            {
                if (firstRow > 0)
                {
                    _dgView.FirstDisplayedScrollingRowIndex = firstRow;
                }
            }
            catch
            {
            }
            // Extensions receive the rows in displayed order, after any local sort.
            if (null != GuiEnvironment.RowDataExtensions && GuiEnvironment.RowDataExtensions.Count > 0 && null != _metaData)
            {
                try
                {
                    foreach (IRowDataExtension extension in GuiEnvironment.RowDataExtensions)
                    {
                        extension.HandleRowData(this, _metaData.WindowName, _metaData.Columns, rows);
                    }
                }
                catch
                {
                }
            }
        }

        /// <summary>
        /// Handler for the private event. It keeps `_currentSector` equal to the name just sent.
        /// </summary>
        private void TopListPanel_subIndustryReceivedEvent(String subIndustry)
        {
            _currentSector = subIndustry;
        }

        /// <summary>
        /// Sends the price-action filter for the given values. If any value is missing, the default
        /// price-action config is used. The market-hours setting is applied either way.
        /// </summary>
        private void activatePriceAction(double ry , double rv , double fcp , double r10D,double r3mo,double r6mo)
        {
            String priceActonConfig = createPriceActionConfigString(ry, rv, fcp, r10D,r3mo,r6mo);
            if (priceActonConfig == "")
            {
                _config = _defaultPriceActionConfig;
            }
            else
            {
                _config = priceActonConfig;
            }
            _config = EnhancedSingleStockWindow.putOutSideMarketHours(_config, _outsideMarketHours);
            SetConfiguration(_config);
        }

        /// <summary>
        /// Cancels the live request and detaches the panel's own event handlers. After this,
        /// setSubindustryString and setOutsideMarkeHours no longer send requests. The gradient
        /// OnChange handler stays attached.
        /// </summary>
        public void stopTopListData()
        {
            SetConfiguration(null);
            subIndustryDataReceivedEvent -= TopListPanel_subIndustryReceivedEvent;
            onMarketHoursChangedEvent -= TopListPanel_onMarketHoursChangedEvent;
            _dgView.CellMouseEnter -= _dgView_CellMouseEnter;
            _dgView.CellMouseLeave -= _dgView_CellMouseLeave;
        }

        /// <summary>
        /// Cancels the live request and empties the grid rows. Columns and event handlers are left
        /// in place.
        /// </summary>
        public void clearData()
        {
            SetConfiguration(null);
            _boundList.Clear();
        }


        /// <summary>
        /// Detaches the same handlers as stopTopListData plus the gradient OnChange handler, but
        /// does not cancel the running request.
        /// </summary>
        public void unLoadEventHandlers()
        {
            subIndustryDataReceivedEvent -= TopListPanel_subIndustryReceivedEvent;
            onMarketHoursChangedEvent -= TopListPanel_onMarketHoursChangedEvent;
            _gradientColorChooser.OnChange -= _gradientColorChooser_OnChange;
            _dgView.CellMouseEnter -= _dgView_CellMouseEnter;
            _dgView.CellMouseLeave -= _dgView_CellMouseLeave;
        }

        /// <summary>
        /// Saves this panel's layout into a throwaway XML document and opens a new TopListForm from
        /// it.
        /// </summary>
        public void duplicate()
        {
            var myDoc = new XmlDocument();
            var temp = myDoc.CreateElement("TEMP");
            myDoc.AppendChild(temp);
            var description = saveLayout(temp);
            restoreLayout(description);
        }

        /// <summary>
        /// Writes position, size and visibility under a new WINDOW node and returns that node. On
        /// Windows 10 the stored height and width are reduced by the environment's increases. Left
        /// is shifted right by half the width increase unless windows open relative to the main
        /// window.
        /// </summary>
        private XmlNode saveBase(XmlNode parent, TopListPanel toSave)
        {
            var win = XmlHelper.NewNode(parent, "WINDOW"); //make new node to house windows in main list.
            var node = XmlHelper.NewNode(win, "BASE");
            XmlHelper.SetProperty(node, "Top", toSave.Top);
            XmlHelper.SetProperty(node, "Left", toSave.Left);
            XmlHelper.SetProperty(node, "Height", toSave.Height);
            XmlHelper.SetProperty(node, "Width", toSave.Width);

            if (GuiEnvironment.RunningWin10)
            {
                int h = (XmlHelper.Property(node, "Height", 0) - GuiEnvironment.HEIGHT_INCREASE);
                int w = (XmlHelper.Property(node, "Width", 0) - GuiEnvironment.WIDTH_INCREASE);
                int l = XmlHelper.Property(node, "Left", 0) + (GuiEnvironment.WIDTH_INCREASE / 2);

                XmlHelper.SetProperty(node, "Height", h);
                XmlHelper.SetProperty(node, "Width", w);
                if (!GuiEnvironment.openRelativeToMainWindow)
                {
                    XmlHelper.SetProperty(node, "Left", l);
                }
            }

            XmlHelper.SetProperty(node, "Visible", true);
            return win;
        }

        /// <summary>
        /// Writes everything restoreLayout and TopListForm read back: config, colors, record count,
        /// connection name, local sort state, header and market-hours flags, column layout,
        /// per-column colors and extension data. The column state is read from the grid first so
        /// the saved layout matches what is on screen.
        /// </summary>
        private XmlNode saveLayout(XmlNode parent)
        {
            var node = saveBase(parent, this);
            // A null config is saved as the active mode's default, so a restored window always has
            // a config.
            if (null != _config)
            {
                XmlHelper.SetProperty(node, "CONFIG", _config);
            }
            else if (_currentViewMode == ViewMode.Competitor)
            {
                XmlHelper.SetProperty(node, "CONFIG", _defaultCompetitorConfig);
            }
            else
            {
                XmlHelper.SetProperty(node, "CONFIG", _defaultPriceActionConfig);
            }

            _gradientColorChooser.Save(XmlHelper.NewNode(node, "COLORS"));

            XmlHelper.SetProperty(node, "MAX_RECORD_COUNT", _recordCount);
            XmlHelper.SetProperty(node, "CONNECTION", GuiEnvironment.ConnectionName(_connectionMaster));
            XmlHelper.SetProperty(node, "LOCALSORTENABLED", _localSortEnabled);
            if (null != _selectedSortColumnInfo)
            {
                XmlHelper.SetProperty(node, "LOCALSORTCODE", _selectedSortColumnInfo.InternalCode);
            }
            XmlHelper.SetProperty(node, "LOCALSORTTYPE", _localSortType.ToString());
            XmlHelper.SetProperty(node, "TEXTHEADERS", _textHeaders);
            XmlHelper.SetProperty(node, "OUTSIDE_MARKET_HOURS", _outsideMarketHours);

            _columnListState.LoadFrom(_dgView);
            _columnListState.SaveTo(XmlHelper.NewNode(node, "COLUMNS"));
            XmlNode columnColors = XmlHelper.NewNode(node, "COLUMN_COLORS");
            foreach (var internalCode in _columnColors.Keys)
            {
                var columnColor = XmlHelper.NewNode(columnColors, "COLUMN_COLOR");
                XmlHelper.SetProperty(columnColor, "COLUMN", internalCode);
                _columnColors[internalCode].Save(columnColor);
            }
            if (GuiEnvironment.RowDataExtensions.Count > 0)
            {
                XmlNode extensions = XmlHelper.NewNode(node, "ROWDATA_EXTENSIONS");
                foreach (IRowDataExtension extension in GuiEnvironment.RowDataExtensions)
                {
                    String extensionId = extension.GetId();
                    XmlNode extensionNode = XmlHelper.NewNode(extensions, extensionId);
                    extension.SaveToLayout(this, extensionNode);
                }
            }
            return node;
        }

        /// <summary>
        /// Opens a new TopListForm from a saved layout. Nothing happens when no connection matches
        /// the saved connection name.
        /// </summary>
        private void restoreLayout(System.Xml.XmlNode description)
        {
            CyleNia.ZenbeLio.Interfaces.IConnectionMaster connection = GuiEnvironment.FindConnectionMaster(XmlHelper.Property(description,
                "CONNECTION", ""));
            if (connection != null)
            {
                String configString = XmlHelper.Property(description, "CONFIG");
                Boolean? marketHours = XmlHelper.PropertyBool(description, "OUTSIDE_MARKET_HOURS");
                String oldHistoryTime = XmlHelper.Property(description, "HISTORY_TIME");
                String maxResults = XmlHelper.Property(description, "MAX_RECORD_COUNT");
                var win = new TopListForm(connection, configString, marketHours, oldHistoryTime, maxResults);
                win.Restore(description);
                win.RestoredLayout = description;
            }
        }

        /// <summary>
        /// Writes the current grid column layout under a SIMILAR_COLUMNS node of the given
        /// description and returns that description.
        /// </summary>
        public System.Xml.XmlNode saveGridColumnForDuplication(System.Xml.XmlNode description)
        {

            _columnListState.LoadFrom(_dgView);
            _columnListState.SaveTo(XmlHelper.NewNode(description, "SIMILAR_COLUMNS"));
            return description;
        }

        #region "Show TopList Data Corresponding to Symbol on Toolbar Select

        public Boolean getLocalSortEnabled()
        {
            return _localSortEnabled;
        }

        public void setLocalSortEnabled(Boolean value)
        {
            _localSortEnabled = value;
        }

        /// <summary>
        /// Returns "" when no local sort column is set.
        /// </summary>
        public String getLocalSortCode()
        {
            if(null != _selectedSortColumnInfo)
            {
                return _selectedSortColumnInfo.InternalCode;
            }
            return "";
        }

        /// <summary>
        /// The code is not matched here. RedrawColumns matches it against the columns of the next
        /// metadata that causes a redraw.
        /// </summary>
        public void setLocalSortCode(String code)
        {
            _importSortBy = code;
            _needToRestoreSortBy = true;
        }

        public String getLocalSortType()
        {
            return _localSortType.ToString();
        }

        public void setLocalSortType(TopListSortType t)
        {
            _localSortType = t;
        }

        public String getSubindustryString()
        {
            return _currentSector;
        }

        /// <summary>
        /// Sets the sector name without sending a request, for use while a layout is being
        /// restored.
        /// </summary>
        public void setSubindustryOnRestore(String currentSector)
        {
            _currentSector = currentSector;
        }
        #endregion

        /// <summary>
        /// Picks full-row or single-cell selection from the global highlight setting.
        /// </summary>
        public void chooseRowSelect()
        {
            if (GuiEnvironment.HighlightGridRow)
                {
                    _dgView.SelectionMode = DataGridViewSelectionMode.FullRowSelect;
                }
            else
            {
                _dgView.SelectionMode = DataGridViewSelectionMode.CellSelect;
            }
        }
    }
}
