/*
 * Shows symbols similar to the window's current stock in a grid fed by a streaming top-list
 * request. The query string is built from the stock's classification names in Competitor mode, or
 * from ranges around its price-action values in PriceAction mode. The parent dock window pushes
 * both kinds of values through events. Each handler rebuilds the query, adds the
 * outside-market-hours setting and passes it to SetConfiguration, which cancels the previous token
 * before sending a new request. Server callbacks are marshalled to the UI thread and dropped when
 * their token is no longer current. In Competitor mode, fewer than ten rows trigger a broader
 * classification level; otherwise the rows refill the bound list. Column layouts per mode persist
 * through ColumnListState objects and XML nodes.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Data;
using System.Drawing;
using System.Globalization;
using System.Linq;
using System.Windows.Forms;
using System.Xml;
using CyleNia.MiscSupport;
using CyleNia.ZenbeLio;
using CyleNia.ZenbeLio.Configuration;
using CyleNia.ZenbeLio.Interfaces;
using CyleNia.XML;

namespace CyleNia.TIProGUI.EnhancedSingleStockWindow
{
    public partial class SimilarControl : UserControl, TopListRequest.Listener
    {
        //Events
        public event MarketHoursSelectionChanged onMarketHoursChangedEvent;

        //Delegates
        public delegate void MarketHoursSelectionChanged(bool isPrePostMarket);

        /// <summary>
        /// Raised only from SetSubindustryString, which goes on to build a query only while a
        /// handler is attached; the constructor attaches TopListPanel_subIndustryReceivedEvent, and
        /// UnLoadEventHandlers detaches it.
        /// </summary>
        private delegate void OnSubindustryDataReceived(string subIndustry);

        private event OnSubindustryDataReceived subIndustryDataReceivedEvent;

        /// <summary>
        /// Declared from narrowest to broadest; the fallback in the row-data callback steps through
        /// the levels in this order, one level per reply.
        /// </summary>
        public enum Sector
        {
            SUB_INDUSTRY,
            INDUSTRY,
            INDUSTRY_GROUP,
            SUB_SECTOR,
            SECTOR
        };

        //Globals
        private BindingList<RowData> _boundList = new BindingList<RowData>();

        private Form _parentForm; //set at startup, never changed
        private IConnectionMaster _connectionMaster; //set during toplist initialization when BeginToplist is called

        /// <summary>
        /// Level whose name is held in _currentSector. OnNewDataForCompetitorSymbol compares it to
        /// skip repeat requests, and the fallback in the row-data callback advances it.
        /// </summary>
        private SimilarControl.Sector _currentSect = SimilarControl.Sector.SUB_SECTOR;
        /// <summary>
        /// Trimmed classification name used to build the competitor query. It is null until a name
        /// arrives, and BeginToplist then sends the default competitor query; ClearData sets it to
        /// an empty string.
        /// </summary>
        private string _currentSector;
        private string _currentSymbol;

        /// <summary>
        /// When false, BeginToplist and SetViewMode return before any request is sent.
        /// </summary>
        private bool _validSymbolEntered = true;

        /// <summary>
        /// Passed to PutOutSideMarketHours whenever a query is built, so each rebuilt query carries
        /// the current setting.
        /// </summary>
        private bool _outsideMarketHours;

        /// <summary>
        /// Column chosen for local sorting by a header double-click, or resolved from an imported
        /// code in RedrawColumns; null means rows stay in server order.
        /// </summary>
        private CyleNia.ZenbeLio.ColumnInfo _selectedSortColumnInfo;
        /// <summary>
        /// Copy of the last row batch in the order the server sent it; SortRows returns this list
        /// for ServerSort, so turning local sort off restores server order without a new request.
        /// </summary>
        private List<CyleNia.MiscSupport.RowData> _serverSortedList = new List<CyleNia.MiscSupport.RowData>();
        /// <summary>
        /// Set by SetLocalSortCode and cleared by RedrawColumns once _importSortBy has been matched
        /// against the new columns.
        /// </summary>
        private bool _needToRestoreSortBy;

        private bool _isFrozen;

        /// <summary>
        /// Sort code supplied by SetLocalSortCode; the value "symbol" is mapped to D_Symbol before
        /// matching.
        /// </summary>
        private string _importSortBy;

        /// <summary>
        /// When true, RedrawColumns forces TextHeader on every ColumnInfo and sets header text to
        /// wrap.
        /// </summary>
        private bool _textHeaders = true;

        /// <summary>
        /// Cycles Descending, Ascending, ServerSort on repeated header double-clicks of the same
        /// column.
        /// </summary>
        private TopListSortType _localSortType = TopListSortType.ServerSort;
        /// <summary>
        /// Decides whether incoming rows are reordered locally in OnRowData before they are bound.
        /// </summary>
        private bool _localSortEnabled;

        /// <summary>
        /// Server sort code from the latest metadata; while local sort is off, its header is drawn
        /// pressed.
        /// </summary>
        private string _serverSortField = "";

        /// <summary>
        /// Taken from the connection master in BeginToplist, or looked up lazily in
        /// SetConfiguration when still null; OnDisconnect resends through it.
        /// </summary>
        private ISendManager _sendManager;

        /// <summary>
        /// Row under the mouse pointer. The click handlers link this row rather than the row index
        /// of the click, so a click made without a preceding CellMouseEnter links nothing.
        /// </summary>
        private RowData _currentRowData;
        /// <summary>
        /// Identifies the live request. Every listener callback compares its token with this one
        /// and returns on a mismatch, so replies to a cancelled request never reach the grid.
        /// </summary>
        private TopListRequest.Token _requestToken;
        /// <summary>
        /// Cleared by SetConfiguration and set when metadata arrives; FixCellHeader does nothing
        /// while it is null.
        /// </summary>
        private TopListInfo _metaData;
        /// <summary>
        /// Sent as ResultCount with every request and saved as MAX_RECORD_COUNT.
        /// </summary>
        private int _recordCount = 35;

        /// <summary>
        /// Layout nodes for each mode, read from the COMPETITORS and PRICE_ACTION sections of the
        /// configuration in the constructor or replaced by the setters; UpdateColumnListState reads
        /// them only when no in-memory snapshot exists.
        /// </summary>
        private XmlNode _competitorNode;
        private XmlNode _priceActionNode;


        /// <summary>
        /// Columns drawn last; OnMetaData rebuilds the grid only when new metadata differs from
        /// these or changes the server sort.
        /// </summary>
        private IList<ColumnInfo> _previousColumns;
        /// <summary>
        /// Snapshots taken by UpdateColumnListStateOnLostFocus; once set, UpdateColumnListState
        /// uses them in place of the XML nodes.
        /// </summary>
        private ColumnListState _focusColumnListStateCompetitor;
        private ColumnListState _focusColumnListStatePriceAction;
        /// <summary>
        /// A column this wide or narrower, e.g. a sector column dragged to 4 pixels, counts as
        /// collapsed in the width handlers.
        /// </summary>
        private const int MIN_COLUMN_WIDTH = 5;
        /// <summary>
        /// Fixed height given to every row once a collapsed sector column turns automatic row
        /// sizing off.
        /// </summary>
        private const int DEFAULT_ROW_HEIGHT = 20;
        /// <summary>
        /// Gates both the single-click and the double-click symbol linking.
        /// </summary>
        private bool _symbolLinkingEnabled = true;

        /// <summary>
        /// Current query string: overwritten whenever a query is built, sent by SetConfiguration,
        /// resent by ReRequestData, written back into the request on metadata, and saved as CONFIG.
        /// </summary>
        private string _config = "form=1&sort=MaxPV&count=35&MinPrice=1&MinVol5D=25000&X_NYSE=on&X_ARCA=on&X_AMEX=on&XN=on&X_OTC=on&X_PINK=on&WN=Single+Stock+Similars&show0=D_Symbol&show1=Price&show2=FCP&show3=RV&show4=EPS&show5=TV&show6=FOP&show7=&omh=0&col_ver=1";

        /// <summary>
        /// Used whenever no symbol list matches the classification name, or when no name is known
        /// yet.
        /// </summary>
        private string _defaultCompetitorConfig = "form=1&sort=MaxPV&count=35&MinPrice=1&MinVol5D=25000&X_NYSE=on&X_ARCA=on&X_AMEX=on&XN=on&X_OTC=on&X_PINK=on&WN=Single+Stock+Similars&show0=D_Symbol&show1=Price&show2=FCP&show3=RV&show4=EPS&show5=TV&show6=FOP&show7=&omh=0&col_ver=1"; 
        /// <summary>
        /// Used whenever CreatePriceActionConfigString returns an empty string, i.e. while any
        /// input is still missing.
        /// </summary>
        private string _defaultPriceActionConfig = "form=1&sort=MaxPV&count=35&MinPrice=1&MinVol5D=25000&X_NYSE=on&X_ARCA=on&X_AMEX=on&XN=on&X_OTC=on&X_PINK=on&WN=Single+Stock+Price+Action&show0=D_Symbol&show1=Price&show2=FCP&show3=RV&show4=TV&show5=RY&show6=FOP&show7=&omh=0&col_ver=1";

        /// <summary>
        /// TextHeader value each ColumnInfo had before RedrawColumns forced it on; keyed by
        /// instance, so the first value seen is the one kept.
        /// </summary>
        private Dictionary<ColumnInfo, bool> _originallyIcon = new Dictionary<ColumnInfo, bool>();


        /// <summary>
        /// Chooses row colours from each row's data. Its field code is also requested as an extra
        /// column, and its OnChange event recolours the rows and resends the query.
        /// </summary>
        private GradientColorChooser _gradientColorChooser = new GradientColorChooser();
        /// <summary>
        /// Working column layout. UpdateColumnListState replaces or reloads it, and RedrawColumns
        /// captures the grid into it before clearing the columns and reapplies it after rebuilding
        /// them.
        /// </summary>
        private ColumnListState _columnListState = new ColumnListState();

        /// <summary>
        /// Gradient per column internal code; ApplyColumnColors copies each entry onto the matching
        /// metadata column, and SaveLayout writes them under COLUMN_COLORS.
        /// </summary>
        private Dictionary<string, GradientInfo> _columnColors = new Dictionary<string, GradientInfo>();

        //Price Action Globals
        public enum ViewMode
        {
            Competitor,
            PriceAction
        };

        /// <summary>
        /// Decides which query type handlers build; handlers for the other mode still store their
        /// values but send nothing.
        /// </summary>
        private ViewMode _currentViewMode = ViewMode.Competitor;

        /// <summary>
        /// Set from outside; the classification handler forwards new names only when this equals 1.
        /// </summary>
        private int _startSymbolTally = 0;

        /// <summary>
        /// Walks two form levels: this control's ParentForm must be a WindowDocumentDock whose own
        /// ParentForm is an EnhancedSingleStockDockWindow; any other arrangement yields an empty
        /// channel.
        /// </summary>
        private string LinkChannel
        {
            get
            {
                WindowDocumentDock dockContainer = this.ParentForm as WindowDocumentDock;
                if (dockContainer != null)
                {
                    EnhancedSingleStockDockWindow esswWindow = dockContainer.ParentForm as EnhancedSingleStockDockWindow;
                    if (esswWindow != null)
                    {
                        return esswWindow.LinkChannel;
                    }
                    else
                    {
                        return "";
                    }
                }
                else
                {
                    return "";
                }
            }
        }

        /// <summary>
        /// -1 marks a value not yet received: CreatePriceActionConfigString returns an empty string
        /// while ry, rv, r10D, r3mo or r6mo equals -1, so the default price-action query is sent
        /// until real values arrive.
        /// </summary>
        private double _priceAction_RY = -1;
        private double _priceAction_RV = -1;
        private double _priceActon_FCP = -1;
        private double _priceAction_R10D = -1;
        private double _priceAction_R3MO = -1;
        private double _priceAction_R6MO = -1;

        /// <summary>
        /// Trimmed names for every classification level, stored on each classification event; the
        /// fallback reads them to widen the search, and an empty string means that level cannot be
        /// used.
        /// </summary>
        private string _rawSubIndustry = "";
        private string _rawIndustry = "";
        private string _rawIndGroup = "";
        private string _rawSubsector = "";
        private string _rawSector = "";


        /// <summary>
        /// Passed to DataGridViewHelper.SetRowHeight and DataCell.GetColumn in RedrawColumns, so a
        /// change shows on the next column rebuild.
        /// </summary>
        public DataCell.SymbolPlusLayoutType SymbolPlusLayout { get => _symbolPlusLayout; set => _symbolPlusLayout = value; }

        private DataCell.SymbolPlusLayoutType _symbolPlusLayout = DataCell.SymbolPlusLayoutType.SymbolLogo;

        /// <summary>
        /// The parent form must be an EnhancedSingleStockDockWindow, because it is cast to one to
        /// subscribe to its classification and price-action events, and that cast throws for any
        /// other form.
        /// </summary>
        public SimilarControl(Form parentForm)
        {

            _parentForm = parentForm;

            InitializeComponent();

            // Fill mode spreads the columns over the whole grid width instead of sizing each
            // column on its own.
            if (GuiEnvironment.autosizeColumns)
            {
                dgvSimilar.AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill;
            }
            //required to prevent refreshing/flickering between updates
            this.dgvSimilar.DoubleBufferedDatagrid(true);

            // Also wires the width, click and double-click handlers and picks the selection mode.
            SetDataGridDefaults();

            //find relevant xml nodes from layout for persistance
            List<XmlNode> nodes = XmlHelper.Node(XmlHelper.Node(GuiEnvironment.XmlConfig, "COMPETITORS"), "COLUMNS").ToList();
            // Only the first COLUMNS node is kept; when the section is absent, the field stays
            // null.
            if (nodes.Count > 0)
            {
                _competitorNode = nodes.ElementAt(0);
            }
            nodes = XmlHelper.Node(XmlHelper.Node(GuiEnvironment.XmlConfig, "PRICE_ACTION"), "COLUMNS").ToList();
            if (nodes.Count > 0)
            {
                _priceActionNode = nodes.ElementAt(0);
            }

            //set up events
            this.Dock = DockStyle.Fill;
            // AutoGenerateColumns is off, so the bound rows show only through the columns
            // RedrawColumns builds from metadata.
            this.dgvSimilar.DataSource = this._boundList;
            this.subIndustryDataReceivedEvent += TopListPanel_subIndustryReceivedEvent;
            this.onMarketHoursChangedEvent += TopListPanel_onMarketHoursChangedEvent;

            this.dgvSimilar.CellMouseEnter += dgView_CellMouseEnter;
            this.dgvSimilar.CellMouseLeave += dgView_CellMouseLeave;

            // Looks up the connection with an empty name; BeginToplist later takes its
            // SendManager.
            _connectionMaster = GuiEnvironment.FindConnectionMaster("");
            
            //subscribe to event in main window for when subindustry is received
            ((EnhancedSingleStockDockWindow)(object)_parentForm).subIndustryReceivedEvent += MainWindow_subIndustryReceivedEvent;

            ((EnhancedSingleStockDockWindow)(object)_parentForm).onPriceActionDataReceived += MainWindow_onPriceActionDataReceived;
        }

        /// <summary>
        /// Hands out the grid itself, so callers can change its columns and styles directly.
        /// </summary>
        public DataGridView GetDataGridView()
        {
            return this.dgvSimilar;
        }

        /// <summary>
        /// Starts data for a new symbol: clears rows, applies the column layout for the current
        /// mode, sends the mode's query, then sets up the row gradient.
        /// </summary>
        public void BeginToplist()
        {
            if (!this._validSymbolEntered)
                return;

            

            //clear temporary config string for each new symbol
            this._boundList.Clear();

            // The layout has to be applied before the request goes out, so that the metadata reply
            // rebuilds columns against this mode's layout.
            UpdateColumnListState();

            _sendManager = _connectionMaster.SendManager;


            // Uses the last stored price-action values; if any are still -1, the default
            // price-action query is sent.
            if (_currentViewMode == ViewMode.PriceAction)
                ActivatePriceAction(_priceAction_RY, _priceAction_RV, _priceActon_FCP,
                                        _priceAction_R10D, _priceAction_R3MO, _priceAction_R6MO);
            else {
                // No classification received yet, so the generic competitor query is used.
                if (_currentSector == null)
                {
                    _config = _defaultCompetitorConfig;
                }
                else
                {
                    // An empty string means no symbol list carries this name, so the default query
                    // replaces it.
                    _config = CreateCompetitorConfigString(_currentSector);
                    if (_config == "")
                        _config = _defaultCompetitorConfig;
                }

                // The market-hours flag is added after the query is built, so each path that sends
                // a query carries it.
                _config = EnhancedSingleStockDockWindow.PutOutSideMarketHours(_config, _outsideMarketHours);
                SetConfiguration(_config);
            }



            // Rows are coloured by the FCD field: the stops map 3 and -3 to light green and pink,
            // 1 and -1 to green and red, and 0 to black.
            this._gradientColorChooser.FieldInternalCode = "FCD";
            GradientInfo gi = new GradientInfo();
            gi.Add(3, Color.LightGreen);
            gi.Add(-3, Color.Pink);
            gi.Add(1, Color.Green);
            gi.Add(0, Color.Black);
            gi.Add(-1, Color.Red);
            this._gradientColorChooser.GradientInfo = gi;

            // Removing before adding keeps a single subscription however many times BeginToplist
            // runs.
            this._gradientColorChooser.OnChange -= gradientColorChooser_OnChange;
            this._gradientColorChooser.OnChange += gradientColorChooser_OnChange;

        }

        /// <summary>
        /// Raises the event only while it has a handler; after StopTopListData nothing is raised.
        /// </summary>
        public void SetOutsideMarkeHours(bool value)
        {
            // The constructor's handler on this event rewrites _config with the new flag and
            // resends it, in either view mode.
            this._outsideMarketHours = value;
            this.onMarketHoursChangedEvent?.Invoke(value);
        }

        private void dgView_CellMouseLeave(object sender, DataGridViewCellEventArgs e)
        {
            this._currentRowData = null;
        }

        private void dgView_CellMouseEnter(object sender, DataGridViewCellEventArgs e)
        {
            int rowIndex = e.RowIndex;
            // Header cells report row -1, which has no entry in the bound list.
            if (rowIndex != -1)
            {
                this._currentRowData = _boundList[rowIndex];
            }
        }

        public void SetStartSymbolTally(int startTally)
        {
            this._startSymbolTally = startTally;
        }

        /// <summary>
        /// Picks the narrowest non-empty level. For example, an empty sub-industry and industry
        /// "Banks" select "Banks" at INDUSTRY; when all four finer names are empty, the sector is
        /// used even if it is empty too.
        /// </summary>
        private void MainWindow_subIndustryReceivedEvent(string subIndustry, string industry, string industryGroup, string subSector, string sector)
        {
            string stringToSet;
            SimilarControl.Sector newSector;

            if (subIndustry != "")
            {
                stringToSet = subIndustry;
                newSector = SimilarControl.Sector.SUB_INDUSTRY;
            }
            else if (subIndustry == "" && industry != "")
            {
                stringToSet = industry;
                newSector = SimilarControl.Sector.INDUSTRY;
            }
            else if (industry == "" && industryGroup != "")
            {
                stringToSet = industryGroup;
                newSector = SimilarControl.Sector.INDUSTRY_GROUP;
            }
            else if (industryGroup == "" && subSector != "")
            {
                stringToSet = subSector;
                newSector = SimilarControl.Sector.SUB_SECTOR;
            }
            else
            {
                stringToSet = sector;
                newSector = SimilarControl.Sector.SECTOR;
            }

            // The raw names are stored before any request, so the fallback can widen the search
            // later.
            SetRawSectorDataStrings(sector.Trim(), subSector.Trim(), industryGroup.Trim(), industry.Trim(), subIndustry.Trim());

            // avoid same symbol issue.
            if(this._startSymbolTally == 1)
                OnNewDataForCompetitorSymbol(stringToSet, newSector);
        }

        public void SetRawSectorDataStrings(string rawSector, string rawSubsector, string rawIndGroup, string rawIndustry, string rawSubindustry)
        {
            this._rawSubIndustry = rawSubindustry;
            this._rawIndustry = rawIndustry;
            this._rawIndGroup = rawIndGroup;
            this._rawSubsector = rawSubsector;
            this._rawSector = rawSector;
        }

        /// <summary>
        /// Stores a new classification and, in Competitor mode, sends the query for it. A repeat of
        /// the same name and level returns at once, so the same request is not rebuilt.
        /// </summary>
        public void OnNewDataForCompetitorSymbol(string sString, SimilarControl.Sector sctr)
        {
            string t = sString.Trim();


            // The comparison uses the argument before trimming, so only an exact repeat of the
            // stored trimmed name at the same level is skipped.
            if (this._currentSector != null && this._currentSector == sString && _currentSect == sctr)
                //No need to update subindustry again
                return;
                        
            // State is kept even outside Competitor mode, so switching back to it later uses the
            // newest name.
            this._currentSect = sctr;
            _currentSector = t;
            
            if (_currentViewMode != ViewMode.Competitor)
                return;

            // Falls back to the default competitor query when no symbol list matches the name.
            string tempConfig = CreateCompetitorConfigString(t);

            if(tempConfig == "")
            {
                _config = _defaultCompetitorConfig;
            }
            else
            {
                _config = tempConfig;
            }

            _config = EnhancedSingleStockDockWindow.PutOutSideMarketHours(_config, _outsideMarketHours);
            //send new configuration with new subsector string to populate data grid
            SetConfiguration(_config);
        }

        /// <summary>
        /// Builds the competitor query from the symbol list whose ListName equals the name exactly.
        /// Spaces become "+" in WN, and the list's internal code becomes a key set to "on", because
        /// s2 begins with "=on". With name "Oil Refining" and code L12, the middle reads
        /// "WN=Oil+Refining&amp;L12=on&amp;X_PINK=on". It returns an empty string when no list
        /// matches.
        /// </summary>
        private string CreateCompetitorConfigString(string subInd)
        {
            string a = subInd.Replace(" ", "+");

            string s1 = "form=1&sort=MaxPV&count=35&MinPrice=1&MinVol5D=25000&X_NYSE=on&X_ARCA=on&X_AMEX=on&XN=on&X_OTC=on&WN=" + a;
            string s2 = "=on&X_PINK=on&show0=D_Symbol&show1=Price&show2=FCP&show3=RV&show4=EPS&show5=TV&show6=FOP&show7=&omh=0&col_ver=1";

            string listCode = "";

            try
            {
                // A snapshot of the shared list is scanned, and any exception thrown while reading
                // it leaves the code empty, so the caller uses the default query.
                List<SymbolList> l = EnhancedSingleStockDockWindow._listsForSingleStock.ToList();

                foreach (SymbolList sl in l)
                {
                    if (sl.ListName == subInd)
                    {
                        listCode = sl.InternalCode;
                        break;
                    }
                }
            }
            catch { }
            
            if(listCode == "")
            {
                return "";
            }

            string f = "&" + listCode;

            return s1 + f + s2;
        }

        /// <summary>
        /// Checked by BeginToplist and SetViewMode before they send anything.
        /// </summary>
        public void SetValidSymbolStatus(bool value)
        {
            this._validSymbolEntered = value;
        }


        /// <summary>
        /// Stores every price-action value and re-queries only in PriceAction mode when at least
        /// one value changed. A NaN value never equals itself, so a NaN fcp counts as new data on
        /// every call.
        /// </summary>
        private void MainWindow_onPriceActionDataReceived(double ry, double rv, double fcp, double r10D, double r3mo, double r6mo)
        {

            //It is possible we receive the same RV/RY. Make sure we need to re-create the toplist

            bool isNewData = (_priceAction_RY != ry || _priceAction_RV != rv || _priceActon_FCP != fcp ||
                                _priceAction_R10D != r10D || _priceAction_R3MO != r3mo || _priceAction_R6MO != r6mo);

            _priceAction_RY = ry;
            _priceAction_RV = rv;
            _priceActon_FCP = fcp;
            _priceAction_R10D = r10D;
            _priceAction_R3MO = r3mo;
            _priceAction_R6MO = r6mo;

            // The non-short-circuit & evaluates both operands, but the result is the same as with
            // &&.
            if (_currentViewMode == ViewMode.PriceAction & isNewData) {
                ActivatePriceAction(_priceAction_RY, _priceAction_RV, _priceActon_FCP,
                                        _priceAction_R10D, _priceAction_R3MO, _priceAction_R6MO);
            }
              

        }


        /// <summary>
        /// Handler for the private classification event; SetSubindustryString has already stored
        /// this value before raising the event.
        /// </summary>
        void TopListPanel_subIndustryReceivedEvent(string subIndustry)
        {
            this._currentSector = subIndustry;
        }

        /// <summary>
        /// Resends the current query with the new flag whatever the view mode is, so a price-action
        /// query stays a price-action query.
        /// </summary>
        void TopListPanel_onMarketHoursChangedEvent(bool isPrePostMarket)
        {
            _config = EnhancedSingleStockDockWindow.PutOutSideMarketHours(_config, isPrePostMarket);
            SetConfiguration(_config);

        }

        /// <summary>
        /// Makes the grid read-only and fixed in shape, since its rows come only from the bound
        /// list.
        /// </summary>
        private void SetDataGridDefaults()
        {
            this.dgvSimilar.AutoGenerateColumns = false;
            this.dgvSimilar.ReadOnly = true;
            this.dgvSimilar.RowHeadersVisible = false;
            this.dgvSimilar.AllowUserToResizeRows = false;
            this.dgvSimilar.AllowUserToAddRows = false;
            this.dgvSimilar.AllowUserToDeleteRows = false;
            this.dgvSimilar.ColumnHeadersHeightSizeMode = DataGridViewColumnHeadersHeightSizeMode.AutoSize;
            this.dgvSimilar.AutoSizeRowsMode = DataGridViewAutoSizeRowsMode.AllCells;
            // ChooseRowSelect runs right after and may replace this with cell selection.
            this.dgvSimilar.SelectionMode = DataGridViewSelectionMode.FullRowSelect;

            this.dgvSimilar.ColumnWidthChanged += dgView_ColumnWidthChanged;
            this.dgvSimilar.CellDoubleClick += this.dgView_CellDoubleClick;
            this.dgvSimilar.CellClick += this.dgView_CellClick;

            ChooseRowSelect();

        }

        /// <summary>
        /// Follows the global highlight setting, so callers can reapply it after that setting
        /// changes.
        /// </summary>
        public void ChooseRowSelect()
        {
            if (GuiEnvironment.HighlightGridRow)
                this.dgvSimilar.SelectionMode = DataGridViewSelectionMode.FullRowSelect;
            else
                this.dgvSimilar.SelectionMode = DataGridViewSelectionMode.CellSelect;
        }

        /// <summary>
        /// Replaces the live request. The old token is cancelled and dropped before the new one is
        /// sent, so callbacks for it fail the token check. A null config stops data entirely. The
        /// grid is emptied right after sending and fills again when rows arrive.
        /// </summary>
        public void SetConfiguration(string config)
        {

            this._metaData = null;
            if (this._requestToken != null)
            {
                this._requestToken.Cancel();
                this._requestToken = null;
            }

            if (config != null)
            {

                // Streaming, kept out of the recently-used list, and asking for metadata, which is
                // what triggers the column rebuild.
                TopListRequest request = new TopListRequest();
                request.Collaborate = config;
                request.SaveToMru = false;
                request.Streaming = true;
                request.SkipMetaData = false;

                request.AddStandardRowDataColumns();

                // The gradient field has to come back in every row for the colour chooser to read
                // it.
                if (!this._gradientColorChooser.FieldInternalCode.Equals(""))
                    request.AddExtraColumn(this._gradientColorChooser.FieldInternalCode);

                // RY and EPS are requested here but hidden by RedrawColumns.
                request.AddExtraColumn("D_SubIndustry");
                request.AddExtraColumn("RY");
                request.AddExtraColumn("EPS");

                request.ResultCount = this._recordCount;

                if (_sendManager == null)
                    this._sendManager = GuiEnvironment.FindConnectionMaster("").SendManager;

                this._requestToken = request.Send(this._sendManager, this, null);
            }

            this._boundList.Clear();
            this.dgvSimilar.ClearSelection();

            // Setting the first displayed row needs at least one row and a valid current index, so
            // the reset is skipped otherwise.
            if (dgvSimilar.Rows.Count > 0 && dgvSimilar.FirstDisplayedScrollingRowIndex >= 0)
            {
                dgvSimilar.FirstDisplayedScrollingRowIndex = 0;
            }
        }

        /// <summary>
        /// Three cases: a sector column collapsed to 5 pixels or less switches rows to a fixed
        /// 20-pixel height; a non-sector column rechecks sector widths; a widened sector column
        /// restores automatic row heights. Every grid column must be a Column for the casts to
        /// succeed.
        /// </summary>
        void dgView_ColumnWidthChanged(object sender, DataGridViewColumnEventArgs e)
        {

            Column secondaryCol = (Column)e.Column;
            string sectorCol = GetSectorColumn(secondaryCol);

            if (e.Column.Width <= MIN_COLUMN_WIDTH && secondaryCol.ColumnInfo.InternalCode == sectorCol && sectorCol != "")
            {
                dgvSimilar.AutoSizeRowsMode = DataGridViewAutoSizeRowsMode.None;

                foreach (DataGridViewRow row in dgvSimilar.Rows)
                    row.Height = DEFAULT_ROW_HEIGHT;
            }
            else if (secondaryCol.ColumnInfo.InternalCode != sectorCol)
            {
                this.IsColumnWidthAtMinimum();
            }
            else
            {
                dgvSimilar.AutoSizeRowsMode = DataGridViewAutoSizeRowsMode.AllCells;
            }


        }

        /// <summary>
        /// Returns the column's internal code when it appears in TopListForm.sectorColumns,
        /// otherwise an empty string.
        /// </summary>
        public static string GetSectorColumn(Column c)
        {
            string retVal = "";
            string compCode = c.ColumnInfo.InternalCode;

            foreach (string col in TopListForm.sectorColumns)
            {
                if (compCode == col)
                    retVal = col;
            }

            return retVal;
        }

        /// <summary>
        /// True as soon as any sector column is 5 pixels wide or narrower.
        /// </summary>
        private bool IsColumnWidthAtMinimum()
        {
            foreach (DataGridViewColumn gridCol in dgvSimilar.Columns)
            {
                Column checkCol = (Column)gridCol;

                string compCode = TopListForm.getSectorColumn(checkCol);

                if (checkCol.ColumnInfo.InternalCode == compCode && (gridCol.Width <= MIN_COLUMN_WIDTH))
                    return true;
            }
            return false;
        }

        /// <summary>
        /// Reorders the rows already shown without a new request. For ServerSort it refills from
        /// _serverSortedList, which restores the order of the last server batch.
        /// </summary>
        private void DoSorting()
        {
            List<RowData> newList = new List<RowData>();
            foreach (var item in this._boundList)
                newList.Add(item);


            //clear binding list
            this._boundList.Clear();

            // The copy above is needed because the bound list is cleared before SortRows reads the
            // rows.
            foreach (var item in SortRows(newList, _selectedSortColumnInfo, _localSortType))
                this._boundList.Add(item);

            this.UpdateColors();
            this.FixHeadersAfterSorting();
            this.dgvSimilar.ClearSelection();
        }


        /// <summary>
        /// Presses exactly the header of the column that defines the current order: the server sort
        /// column while local sort is off, or the selected column otherwise.
        /// </summary>
        private void FixHeadersAfterSorting()
        {

            DataGridViewColumnCollection dgvCols = dgvSimilar.Columns;

            // Ascending is passed only as a value other than ServerSort, which makes FixCellHeader
            // draw that header pressed.
            if (_localSortType == CyleNia.TIProGUI.TopListSortType.ServerSort)
            {
                foreach (var col in dgvCols)
                {
                    string intCode = ((Column)col).ColumnInfo.InternalCode;
                    if (_serverSortField == intCode)
                        FixCellHeader(intCode, CyleNia.TIProGUI.TopListSortType.Ascending);
                    else
                        FixCellHeader(intCode, CyleNia.TIProGUI.TopListSortType.ServerSort);

                }
            }
            else
            {

                foreach (DataGridViewColumn orgCol in dgvCols)
                {
                    string columnName = ((Column)(orgCol)).ColumnInfo.InternalCode;
                    if (_selectedSortColumnInfo != null && columnName == _selectedSortColumnInfo.InternalCode)
                        FixCellHeader(columnName, _localSortType);
                    else
                        FixCellHeader(columnName, CyleNia.TIProGUI.TopListSortType.ServerSort);
                }
            }


        }


        /// <summary>
        /// Single-click linking applies only when the global setting asks for single clicks; the
        /// double-click handler covers the other case.
        /// </summary>
        void dgView_CellClick(object sender, DataGridViewCellEventArgs e)
        {

            if (e.RowIndex != -1)
            {
                if (GuiEnvironment.IntegrationSupportSingleClick && _symbolLinkingEnabled && this._boundList.Count > e.RowIndex)
                {
                    SendToExternalLinking(_currentRowData, false);
                }
            }
        }

        /// <summary>
        /// On a header, a double-click on a new column, or while local sort is off, sorts
        /// descending. Further double-clicks on the same column go to ascending, then back to
        /// server order with local sort off, so a fourth double-click sorts descending again. On a
        /// data row it links the hovered row when single-click linking is off.
        /// </summary>
        void dgView_CellDoubleClick(object sender, DataGridViewCellEventArgs e)
        {
            if (e.RowIndex == -1)
            {

                //Header change
                Column secondaryCol = (Column)this.dgvSimilar.Columns[e.ColumnIndex];

                // The null-conditional keeps the comparison valid before any column has been
                // selected.
                if (!this._localSortEnabled || this._selectedSortColumnInfo?.InternalCode != secondaryCol.ColumnInfo.InternalCode)
                {

                    _localSortEnabled = true;
                    _selectedSortColumnInfo = secondaryCol.ColumnInfo;
                    _localSortType = TopListSortType.Descending;
                    DoSorting();
                }
                else
				{
					// if local sort is enabled and it has not been disabled, cycle through local sorts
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
                if (!GuiEnvironment.IntegrationSupportSingleClick && _symbolLinkingEnabled && this._boundList.Count > e.RowIndex)
                {
                    SendToExternalLinking(_currentRowData, false);
                }
            }
        }

        /// <summary>
        /// Symbol and exchange are read at once, but the send is posted to the UI thread, so
        /// LinkChannel and the dock window id are read only when the posted call runs.
        /// </summary>
        public void SendToExternalLinking(RowData rowData, bool promptUserIfEmpty = false)
        {
            if (rowData == null)
                return;

            string symbol = CyleNia.ZenbeLio.CommonAlertFields.GetSymbol(rowData);
            string exchange = CyleNia.ZenbeLio.CommonAlertFields.GetExchange(rowData);

            this.BeginInvoke(new MethodInvoker(() =>
            {
                GuiEnvironment.sendSymbolToExternalConnector(symbol, exchange, "", null, rowData, false, "", promptUserIfEmpty, LinkChannel,
                    GuiEnvironment.GetDockWindowID(this.ParentForm.ParentForm));

            }));
        }

        /// <summary>
        /// Draws one header pressed or unpressed. Single throws unless exactly one metadata column
        /// and exactly one grid column match the code, so every grid column must come from the
        /// current metadata.
        /// </summary>
        private void FixCellHeader(string sortableCode, TopListSortType sortType)
        {
            if (this._metaData == null)
                return;

            bool flag1 = false;

            if (sortType != TopListSortType.ServerSort)
            {
                flag1 = true;
                //We set the current sorted column, regardless of what it's sorted by
            }

            ColumnInfo ci = this._metaData.Columns.Single(x => x.InternalCode == sortableCode);
            DataGridViewColumn dgvc = dgvSimilar.Columns.Cast<Column>().Single(x => x.ColumnInfo == ci);

            Column c = (Column)dgvc;

            Depressible depressible = c.HeaderCell as Depressible;
            // The cell is repainted only when its pressed state actually changes.
            if (depressible != null && depressible.Pressed != flag1)
            {
                depressible.Pressed = flag1;
                dgvSimilar.InvalidateCell(c.HeaderCell);
            }

            //hight lighting a column.
            ((Simple3DHeader)(object)c.HeaderCell).BackGroundColor = Color.FromArgb(255, 41, 57, 85);

        }



        /// <summary>
        /// Gives each grid row a copy of the default style, coloured by the gradient when the
        /// chooser returns a pair. Rows past the grid's row count are skipped, and a null font
        /// makes cells inherit the grid's font.
        /// </summary>
        private void UpdateColors()
        {

            int rowIndex = 0;
            foreach (RowData row in this._boundList)
            {

                Nullable<GradientColorChooser.ColorPair> backColor = this._gradientColorChooser.GetColors(row);

                DataGridViewCellStyle dgvcs = dgvSimilar.DefaultCellStyle.Clone();
                dgvcs.Alignment = DataGridViewContentAlignment.NotSet;
                if (backColor != null)
                {
                    dgvcs.BackColor = backColor.Value.BackGround;
                    dgvcs.ForeColor = backColor.Value.ForeGround;
                }
                dgvcs.Font = null;

                if (rowIndex < dgvSimilar.RowCount)
                    dgvSimilar.Rows[rowIndex].DefaultCellStyle = dgvcs;
                
                rowIndex++;

            }
        }


        /// <summary>
        /// Returns a new ordering of the rows. ServerSort, or no selected column, returns the
        /// stored server list and ignores the rows passed in. Text columns compare strings, other
        /// columns compare parsed numbers, and LINQ ordering keeps the server order among equal
        /// keys.
        /// </summary>
        private List<RowData> SortRows(List<RowData> rows, ColumnInfo sortColumnInfo, TopListSortType sortType)
        {
            //Sorting is done whenever we receive data.
            //This is because it may be the case that we have modified a SortFilter which is used for
            //a particular Column header. We want to ensure those are properly applied before sorting


            if (sortType == TopListSortType.ServerSort || sortColumnInfo == null)
                return this._serverSortedList; // we need to return server sorted list to combine both sorting (Local & Server)


            //sort
            if (sortColumnInfo.Format == "" || sortColumnInfo.Format == "symbolplus")
            {
                if (sortType == TopListSortType.Descending)
                {
                    // A missing value sorts as an empty string, which descending order places
                    // last.
                    return rows.OrderByDescending<RowData, string>(x => x.Data.ContainsKey(sortColumnInfo.WireName) ? x.GetAsString(sortColumnInfo.WireName, "") : "")
                                .ToList();
                }
                else
                {
                    // A missing value sorts as last_string, which places it after ordinary text in
                    // ascending order.
                    return rows.OrderBy<RowData, string>(x => x.Data.ContainsKey(sortColumnInfo.WireName) ? x.GetAsString(sortColumnInfo.WireName, "") : last_string)
                              .ToList();
                }
            }
            else
            {

                if (sortType == TopListSortType.Descending)
                {

                    // Missing or unparsable numbers become negative infinity, which sinks them to
                    // the bottom in descending order.
                    return rows.OrderByDescending(x => x.Data.ContainsKey(sortColumnInfo.WireName) ? ParseRowElementValue(x.Data[sortColumnInfo.WireName].ToString(), double.NegativeInfinity) : double.NegativeInfinity)
                            .ToList();
                }
                else
                {
                    // Positive infinity sends missing or unparsable numbers to the bottom in
                    // ascending order too.
                    return rows.OrderBy(x => x.Data.ContainsKey(sortColumnInfo.WireName) ? ParseRowElementValue(x.Data[sortColumnInfo.WireName].ToString(), double.PositiveInfinity) : double.PositiveInfinity)
                            .ToList();
                }

            }
        }

        private string last_string = "zzzz"; //string get pushed to the bottom based on the string sorting rule. we want the "" come after all the other symbols unless it is empty. 


        /// <summary>
        /// Returns def whenever ServerFormats.TryParse fails, so a bad value sorts with the missing
        /// ones.
        /// </summary>
        private double ParseRowElementValue(string source, double def)
        {
            double retVal;
            if (ServerFormats.TryParse(source, out retVal))
                return retVal;
            else
                return def;
        }

        #region Toplist Implementation

        /// <summary>
        /// Resends the same request object after a disconnect and keeps the new token; a disconnect
        /// on any other token is ignored.
        /// </summary>
        void TopListRequest.Listener.OnDisconnect(TopListRequest.Token token)
        {

            if (token != this._requestToken)
                return;


            this._requestToken = token.GetRequest().Send(_sendManager, this, null);
        }

        /// <summary>
        /// Drops symbols containing "-" or "." and keeps at most 25 rows. For example, 35 rows with
        /// 3 dotted symbols leave the first 25 of the other 32.
        /// </summary>
        private List<RowData> EliminateNYSESpecialSymbols(List<RowData> rows)
        {
            List<RowData> cleanRows = new List<RowData>();
            foreach (RowData row in rows)
            {
                string symbol = row.GetAsString("c_D_Symbol", "");

                if (!symbol.Contains("-") && !symbol.Contains(".") && cleanRows.Count != 25)
                {
                    cleanRows.Add(row);
                }
            }
            return cleanRows;
        }

        /// <summary>
        /// Runs on the UI thread. In Competitor mode, fewer than ten kept rows cause a re-query one
        /// level broader when that level's raw name exists; in that branch the short batch itself
        /// is never shown, even when no broader level is available.
        /// </summary>
        void TopListRequest.Listener.OnRowData(List<RowData> rows, Nullable<DateTime> start, Nullable<DateTime> end, TopListRequest.Token requestToken)
        {
            MiscHelper.BeginInvokeIfRequired(this, new MethodInvoker(() =>
            {

                // Filtering happens before the count check, so the ten-row threshold counts only
                // the rows that survive it.
                rows = this.EliminateNYSESpecialSymbols(rows);

                if (requestToken != this._requestToken)
                    return;

                if (rows.Count < 10 && this._currentViewMode == ViewMode.Competitor) //is the higher of priority SUB_INDUSTRY?
                {
                    // Each reply moves only one level. For example, six rows at SUB_INDUSTRY with
                    // industry "Banks" send a query for "Banks"; if the industry name is empty, no
                    // wider level is tried.
                    if (this._currentSect == Sector.SUB_INDUSTRY && this._rawIndustry != "")
                    {
                        this._currentSect = Sector.INDUSTRY;
                        this._currentSector = this._rawIndustry;

                        this._config = this.CreateCompetitorConfigString(this._rawIndustry);
                        if (this._config == "")
                            this._config = this._defaultCompetitorConfig;
                        this._config = EnhancedSingleStockDockWindow.PutOutSideMarketHours(this._config, this._outsideMarketHours);

                        this.SetConfiguration(this._config);

                    }
                    else if (this._currentSect == Sector.INDUSTRY && this._rawIndGroup != "")
                    {

                        this._currentSect = Sector.INDUSTRY_GROUP;
                        this._currentSector = this._rawIndGroup;

                        this._config = this.CreateCompetitorConfigString(this._rawIndGroup);
                        if (this._config == "")
                            this._config = this._defaultCompetitorConfig;
                        this._config = EnhancedSingleStockDockWindow.PutOutSideMarketHours(this._config, this._outsideMarketHours);

                        this.SetConfiguration(this._config);
                    }
                    else if (this._currentSect == Sector.INDUSTRY_GROUP && this._rawSubsector != "")
                    {

                        this._currentSect = Sector.SUB_SECTOR;
                        this._currentSector = this._rawSubsector;

                        this._config = this.CreateCompetitorConfigString(this._rawSubsector);
                        if (this._config == "")
                            this._config = this._defaultCompetitorConfig;
                        this._config = EnhancedSingleStockDockWindow.PutOutSideMarketHours(this._config, this._outsideMarketHours);

                        this.SetConfiguration(this._config);
                    }
                    else if (this._currentSect == Sector.SUB_SECTOR && this._rawSector != "")
                    {

                        this._currentSect = Sector.SECTOR;
                        this._currentSector = this._rawSector;

                        this._config = this.CreateCompetitorConfigString(this._rawSector);
                        if (this._config == "")
                            this._config = this._defaultCompetitorConfig;
                        this._config = EnhancedSingleStockDockWindow.PutOutSideMarketHours(this._config, this._outsideMarketHours);

                        this.SetConfiguration(this._config);
                    }
                }
                else
                {
                    OnRowData(rows, start, end);
                }

                // Stamped only for the current token, including batches that triggered a wider
                // query.
                requestToken.GetRequest().LastUpdate = DateTime.Now;

            }));
        }

        /// <summary>
        /// Applies metadata for the current request on the UI thread, then writes the current query
        /// into the request, so a resend after a disconnect carries it.
        /// </summary>
        void TopListRequest.Listener.OnMetaData(TopListRequest.Token requestToken)
        {

            MiscHelper.BeginInvokeIfRequired(this, new MethodInvoker(() =>
            {
                if (requestToken != this._requestToken)
                    return;

                this.OnMetaData(requestToken.GetMetaData());
                if (this._config != null)
                {
                    requestToken.GetRequest().Collaborate = _config;
                }
            }));



        }

        /// <summary>
        /// Refills the grid from a server batch while keeping the selected cells and the scroll
        /// position. When no column is displayed, it only rebuilds the columns and binds no rows.
        /// </summary>
        private void OnRowData(List<RowData> rows, Nullable<DateTime> start, Nullable<DateTime> end)
        {

            if (this.dgvSimilar.FirstDisplayedScrollingColumnIndex == -1)//form is most likely hidden
            {
                
                if (rows.Count > 0 && this._metaData != null)
                {
                    this.RedrawColumns(_metaData.Columns);
                    string symbol = CyleNia.ZenbeLio.CommonAlertFields.GetSymbol(rows[0]);
                }
                return;
            }

            //store current selected cells
            DataGridViewSelectedCellCollection orginalSelectedCells = dgvSimilar.SelectedCells;
            // Parallel arrays: entry i holds the row and the column of selected cell i.
            int[] currentRowIndex = new int[orginalSelectedCells.Count];
            int[] currentColumnIndex = new int[orginalSelectedCells.Count];


            for (int i = 0; i < orginalSelectedCells.Count; i++)
            {
                currentRowIndex[i] = orginalSelectedCells[i].RowIndex;
                currentColumnIndex[i] = orginalSelectedCells[i].ColumnIndex;
            }


            //store current horizontal offset
            int orginalHorizontalOffSet = dgvSimilar.HorizontalScrollingOffset;
            // Both offsets are read before the refill, so the two assignments below set the same
            // value.
            int newHorizontalOffSet = dgvSimilar.HorizontalScrollingOffset;
            int orginalFirstDisplayedScrollingColumnIndex = dgvSimilar.FirstDisplayedScrollingColumnIndex;
            int orginalFirstDisplayedScrollingRowIndex = dgvSimilar.FirstDisplayedScrollingRowIndex;


            this._boundList.Clear();
            // Copied before local sorting, so a later switch back to ServerSort can show the
            // server order.
            this._serverSortedList = new List<RowData>(rows);

            if (_localSortEnabled)
            {
                rows = SortRows(rows, _selectedSortColumnInfo, _localSortType);
            }

            foreach (var item in rows)
                this._boundList.Add(item);

            this.UpdateColors();
            this.dgvSimilar.ClearSelection();

            bool hasSetCurrentCell = false;

            for (int i = 0; i < currentRowIndex.Length; i++)
            {
                //restore selection, if row/column is invalid do not restore
                int rowidx = currentRowIndex[i];
                int colidx = currentColumnIndex[i];
                // Indexes past the new row or column count are skipped. Only the first restored cell
                // becomes the current cell so the grid does not jump between cells.
                if (rowidx < this.dgvSimilar.RowCount && colidx < this.dgvSimilar.ColumnCount)
                {
                    if (!hasSetCurrentCell)
                    {
                        this.dgvSimilar.CurrentCell = this.dgvSimilar.Rows[rowidx].Cells[colidx];
                        hasSetCurrentCell = true;
                    }

                    this.dgvSimilar.Rows[rowidx].Cells[colidx].Selected = true;

                }
            }



            // Scroll restoration can throw when the new data has fewer columns or rows; any
            // failure leaves the position where the refill put it.
            try
            {
                dgvSimilar.FirstDisplayedScrollingColumnIndex = orginalFirstDisplayedScrollingColumnIndex;
                dgvSimilar.HorizontalScrollingOffset = orginalHorizontalOffSet; //restore horizontal scroll index
                dgvSimilar.HorizontalScrollingOffset = newHorizontalOffSet;
            }
            catch { } //most likely an exception is thrown because there are not enough columns to scroll properly, e&c type counts as a column...


            try
            {
                // Only a positive saved row index is written back.
                if (orginalFirstDisplayedScrollingRowIndex > 0)
                {
                    dgvSimilar.FirstDisplayedScrollingRowIndex = orginalFirstDisplayedScrollingRowIndex;
                }
            }
            catch { }


            //extensions to dgv
            if (GuiEnvironment.RowDataExtensions != null && GuiEnvironment.RowDataExtensions.Count > 0 && this._metaData != null)
            {
                // Extensions receive the rows after local sorting, and any exception they raise is
                // dropped.
                try
                {
                    foreach (IRowDataExtension ext in GuiEnvironment.RowDataExtensions)
                    {
                        ext.HandleRowData(this, _metaData.WindowName, _metaData.Columns, rows);
                    }

                }
                catch
                {

                }

            }
        }

        #endregion

        //Price Action Methods and globals
        public void SetViewModeOnRestore(ViewMode mode)
        {
            // Sets the mode without clearing rows or sending a request, for use before
            // BeginToplist.
            this._currentViewMode = mode;
        }

        /// <summary>
        /// Switching modes empties rows and columns and applies the new mode's layout; when the
        /// symbol is valid, it then sends that mode's query. Calling with the current mode does
        /// nothing.
        /// </summary>
        public void SetViewMode(ViewMode mode)
        {
            if (this._currentViewMode == mode)
                return;

            this._currentViewMode = mode;

            if (_currentViewMode == ViewMode.Competitor)
            {
                this._boundList.Clear();
                this.dgvSimilar.Columns.Clear();
                UpdateColumnListState();
                if (!this._validSymbolEntered)
                    return;
                // SetSubindustryString returns at once when no classification name is known yet.
                SetSubindustryString(this._currentSector);
            }
            else
            {
                this._boundList.Clear();
                this.dgvSimilar.Columns.Clear();
                UpdateColumnListState();
                if (!this._validSymbolEntered)
                    return;
                ActivatePriceAction(_priceAction_RY, _priceAction_RV, _priceActon_FCP,
                                        _priceAction_R10D, _priceAction_R3MO, _priceAction_R6MO);
            }
        }

        /// <summary>
        /// Stores the trimmed name and, in Competitor mode, sends its query. Nothing is sent once
        /// the internal event has no handler, for example after UnLoadEventHandlers.
        /// </summary>
        public void SetSubindustryString(string sString)
        {
            if (sString == null)
                return;

            string t = sString.Trim();

            this._currentSector = t;


            if (this._currentViewMode != ViewMode.Competitor)
                return;

            if (subIndustryDataReceivedEvent != null)
            {
                subIndustryDataReceivedEvent(t);

                string tempConfig = CreateCompetitorConfigString(t);

                if (tempConfig == "")
                {
                    _config = _defaultCompetitorConfig;
                }
                else
                {
                    _config = tempConfig;
                }

                _config = EnhancedSingleStockDockWindow.PutOutSideMarketHours(_config, _outsideMarketHours);
                //send new configuration with new subsector string to populate data grid
                SetConfiguration(_config);
            }
        }

        /// <summary>
        /// Missing values make the builder return an empty string, and the default price-action
        /// query is sent instead.
        /// </summary>
        private void ActivatePriceAction(double ry, double rv, double fcp, double r10D, double r3mo, double r6mo)
        {
            
            string config = CreatePriceActionConfigString(ry, rv, fcp, r10D, r3mo, r6mo);

            if (config == "")
            {
                this._config = this._defaultPriceActionConfig;
            }
            else
            {
                this._config = config;
            }

            this._config = EnhancedSingleStockDockWindow.PutOutSideMarketHours(this._config, _outsideMarketHours);
            this.SetConfiguration(this._config);
        }

        /// <summary>
        /// Builds a query for stocks near this stock's values. The ranges are ±20 around r10D, r3mo
        /// and r6mo and ±5 around ry, rounded to two places; r10D 12.5 gives
        /// MinR10D=-7.5&amp;MaxR10D=32.5. FCP and RV add one bucket term each.
        /// </summary>
        string CreatePriceActionConfigString(double ry, double rv, double fcp, double r10D, double r3mo, double r6mo)
        {
            string s7 = "form=1&sort=MaxPV&count=35&MinPrice=1&MinVol5D=25000";
            string s8 = "&X_NYSE=on&X_ARCA=on&X_AMEX=on&XN=on&X_OTC=on&X_PINK=on&WN=Single+Stock+Price+Action" +
                        "&show0=D_Symbol&show1=Price&show2=FCP&show3=RV&show4=TV&show5=RY&show6=FOP&show7=&omh=0&col_ver=1";

            // Any value still at its -1 marker, or a NaN fcp, means there is no full set of
            // values.
            if (ry == -1 || rv == -1 || double.IsNaN(fcp) || r10D == -1 || r3mo == -1 || r6mo == -1)
                return "";

            double r10DEF = 20;
            double r10DMin = Math.Round(r10D - r10DEF, 2);
            double r10DMax = Math.Round(r10D + r10DEF, 2);
            // Numbers use the invariant culture, so the query text always has a dot decimal
            // separator.
            string r10DString = "&MinR10D=" + r10DMin.ToString(CultureInfo.InvariantCulture) + "&MaxR10D=" + r10DMax.ToString(CultureInfo.InvariantCulture); ;

            double r3mDEF = 20;
            double r3mDMin = Math.Round(r3mo - r3mDEF, 2);
            double r3mDMax = Math.Round(r3mo + r3mDEF, 2);
            string r3mDString = "&MinR3MO=" + r3mDMin.ToString(CultureInfo.InvariantCulture) + "&MaxR3MO=" + r3mDMax.ToString(CultureInfo.InvariantCulture);

            double r6mDEF = 20;
            double r6mDMin = Math.Round(r6mo - r6mDEF, 2);
            double r6mDMax = Math.Round(r6mo + r6mDEF, 2);
            string r6mDString = "&MinR6MO=" + r6mDMin.ToString(CultureInfo.InvariantCulture) + "&MaxR6MO=" + r6mDMax.ToString(CultureInfo.InvariantCulture);

            double ryDEF = 5;
            double ryMin = Math.Round(ry - ryDEF, 2);
            double ryMax = Math.Round(ry + ryDEF, 2);
            string ryString = "&MinRY=" + ryMin.ToString(CultureInfo.InvariantCulture) + "&MaxRY=" + ryMax.ToString(CultureInfo.InvariantCulture);

            string fcpString = "";
            // fcp -1.3 gives -2 to 0, 1.4 gives 0 to 2, -3 caps at -2.01, and 2.5 starts at 2.01.
            // Exactly 0, 2 or -2 adds no FCP term, and at most one of the two chains matches.
            if(fcp < 0 && fcp > -2)
            {
                fcpString = "&MinFCP=-2&MaxFCP=0";
            }
            else if(fcp < -2)
            {
                fcpString = "&MaxFCP=-2.01";
            }
            if(fcp > 0 && fcp < 2)
            {
                fcpString = "&MinFCP=0&MaxFCP=2";
            }
            else if(fcp > 2)
            {
                fcpString = "&MinFCP=2.01";
            }

            string rv_string = "";
            // rv 0.8 caps at 1, 3.2 gives 1 to 5, and 7 starts at 5; exactly 1 or 5 adds no RV
            // term.
            if(rv < 1)
            {
                rv_string = "&MaxRV=1";
            }
            else if(rv > 1 && rv < 5)
            {
                rv_string = "&MinRV=1&MaxRV=5";
            }
            else if(rv > 5)
            {
                rv_string = "&MinRV=5";
            }

            return s7 + r10DString + r3mDString + ryString + r6mDString + fcpString + rv_string + s8;
        }


        /// <summary>
        /// Picks the layout for the current mode, preferring the focus snapshot over the XML node,
        /// and applies it to the grid. Assigning the snapshot shares that object, so later LoadFrom
        /// calls on _columnListState also change the snapshot.
        /// </summary>
        private void UpdateColumnListState()
        {
            if (_currentViewMode == ViewMode.Competitor)
            {
                if (_focusColumnListStateCompetitor == null)
                    this._columnListState.LoadFrom(_competitorNode);
                else
                    this._columnListState = this._focusColumnListStateCompetitor;
            }
            else
            {
                if (_focusColumnListStatePriceAction == null)
                    this._columnListState.LoadFrom(_priceActionNode);
                else
                    this._columnListState = this._focusColumnListStatePriceAction;
            }

            this._columnListState.SaveTo(dgvSimilar, "SINGLE_STOCK_WINDOW");
        }

        #region Grid Display Implementation

        /// <summary>
        /// Stores metadata on every reply but rebuilds columns only when the columns or the server
        /// sort changed, which keeps widths and sort state across repeated replies.
        /// </summary>
        private void OnMetaData(TopListInfo metaData)
        {

            this._metaData = metaData;
            if (!metaData.SameColumns(_previousColumns) || this._serverSortField != metaData.ServerSort)
            {
                this._serverSortField = metaData.ServerSort;

                _gradientColorChooser.SetColumnInfo(metaData.Columns);
                RedrawColumns(metaData.Columns);
                _previousColumns = metaData.Columns;
            }
        }

        /// <summary>
        /// Rebuilds the grid columns from metadata. Row-data extensions run first, and the last
        /// extension's result becomes _metaData.Columns, while the grid columns below are still
        /// built from the columns passed in. The grid layout is captured before clearing and
        /// reapplied afterwards.
        /// </summary>
        private void RedrawColumns(IList<ColumnInfo> columns)
        {
            if (columns != null)
            {

                if (GuiEnvironment.RowDataExtensions != null && GuiEnvironment.RowDataExtensions.Count > 0)
                {
                    //if there are any extensions, apply first

                    foreach (IRowDataExtension ext in GuiEnvironment.RowDataExtensions)
                    {

                        if (this._metaData != null)
                        {
                            this._metaData.Columns = ext.HandleColumnInfo(this, columns);
                        }

                    }
                }

                // Captures the current widths and order before the columns are cleared, so SaveTo
                // below can reapply them to the rebuilt columns.
                _columnListState.LoadFrom(dgvSimilar);
                this.dgvSimilar.RowTemplate.DefaultCellStyle.Padding = new Padding(0);

                DataGridViewHelper.SetRowHeight(dgvSimilar, this._symbolPlusLayout);
                this.dgvSimilar.EnableHeadersVisualStyles = false;
                this.dgvSimilar.Columns.Clear();
                foreach (ColumnInfo ci in columns)
                {
                    if (_textHeaders)
                    {
                        // Only the first TextHeader value seen for each column instance is
                        // recorded.
                        if (!_originallyIcon.ContainsKey(ci))
                        {
                            _originallyIcon.Add(ci, ci.TextHeader);
                        }
                        ci.TextHeader = true;
                    }
                    DataGridViewColumn dvgc = DataCell.GetColumn(ci, _connectionMaster, this, null, _isFrozen, null, null, this._symbolPlusLayout);
                    if (_textHeaders)
                    {
                        dvgc.HeaderCell.Style.WrapMode = DataGridViewTriState.True;
                    }
                    // EPS and RY arrive as extra request columns; hiding them keeps their data in
                    // the rows without showing them.
                    if (ci.InternalCode == "EPS" || ci.InternalCode == "RY")
                    {
                        dvgc.Visible = false;
                        ci.DefaultVisible = false;
                    }
                    this.dgvSimilar.Columns.Add(dvgc);
                    // Runs once for each added column and sets gradients on the metadata columns,
                    // not on the grid.
                    ApplyColumnColors();

                }

                if (_needToRestoreSortBy)
                {
                    ColumnInfo found = null;

                    // An exact internal-code match wins and ends the loop; otherwise the last
                    // column whose filter wire name matches is used.
                    if (_importSortBy == "symbol")
                        _importSortBy = "D_Symbol";

                    foreach (ColumnInfo ci in columns)
                    {
                        if (ci.InternalCode == _importSortBy)
                        {
                            _selectedSortColumnInfo = ci;
                            break;
                        }
                        else if (CommonAlertFields.GetFilterWireName(ci.InternalCode) == _importSortBy)
                        {
                            found = ci;
                        }
                    }

                    _needToRestoreSortBy = false;

                    //if we break gracefully _selectedSortColumnInfo is not null
                    if (this._selectedSortColumnInfo == null)
                    {
                        _selectedSortColumnInfo = found;
                    }

                    // When no column matches, local sort falls back to server order.
                    if (this._selectedSortColumnInfo == null)
                    {
                        //no matching header, disable sort until the server returns something back.
                        _localSortEnabled = false;
                        _localSortType = TopListSortType.ServerSort;
                    }
                }

                _columnListState.SaveTo(dgvSimilar, "SINGLE_STOCK_WINDOW");
                // The rebuilt headers start unpressed, so the pressed state is drawn again for the
                // current sort.
                this.FixHeadersAfterSorting();

            }
        }

        /// <summary>
        /// Codes with no matching metadata column are skipped.
        /// </summary>
        private void ApplyColumnColors()
        {
            foreach (string code in _columnColors.Keys)
            {
                ColumnInfo ci = GetColumn(code);
                if (null != ci)
                {
                    ci.GradientInfo = _columnColors[code];
                }
            }

        }

        /// <summary>
        /// Linear search over the metadata columns; returns null when there is no metadata or no
        /// match.
        /// </summary>
        private ColumnInfo GetColumn(string internalCode)
        {
            if (_metaData != null && _metaData.Columns != null)
            {
                foreach (ColumnInfo ci in _metaData.Columns)
                {
                    if (ci.InternalCode == internalCode)
                    {
                        return ci;
                    }
                }
            }
            return null;
        }
       
        #endregion

        /// <summary>
        /// Ignored once the control is disposed, because recolouring and resending need a live
        /// grid.
        /// </summary>
        private void gradientColorChooser_OnChange()
        {
            if (!IsDisposed)
            {
                UpdateColors();
                VerifyColorData();
            }
        }

        /// <summary>
        /// Any colour change triggers a full resend of the current query.
        /// </summary>
        private void VerifyColorData()
        {
            ReRequestData();
        }

        /// <summary>
        /// Because SetConfiguration clears the bound list, the grid stays empty until fresh rows
        /// arrive.
        /// </summary>
        private void ReRequestData()
        {
            //sends off configuration again to request data with updated options
            SetConfiguration(this._config);
        }

        /// <summary>
        /// Stops streaming and empties the grid. The sector becomes an empty string rather than
        /// null, so a later BeginToplist builds from it and gets the default query unless a symbol
        /// list carries an empty name.
        /// </summary>
        public void ClearData()
        {
            SetConfiguration(null);
            this._boundList.Clear();
            this._currentSector = "";
        }

        /// <summary>
        /// Needs a parent control, since the tab text is written to Parent.Text.
        /// </summary>
        public void SetCurrentSymbol(string symbol)
        {
            this._currentSymbol = symbol;
            
            UpdateTabText();
        }

        /// <summary>
        /// For symbol XYZ the text reads "Similar Pattern to XYZ" in PriceAction mode and "XYZ
        /// Competitors" otherwise.
        /// </summary>
        public void UpdateTabText()
        {
            if (_currentViewMode == ViewMode.PriceAction)
                this.Parent.Text = "Similar Pattern to " + this._currentSymbol;
            else
                this.Parent.Text = this._currentSymbol + " Competitors";

        }


        /// <summary>
        /// Read by both click handlers at the moment of the click.
        /// </summary>
        public void SetSymbolLinking(bool symbolLinkingEnabled)
        {
            this._symbolLinkingEnabled = symbolLinkingEnabled;
        }


        /// <summary>
        /// Takes effect at the next UpdateColumnListState for price-action mode, and only while no
        /// focus snapshot exists.
        /// </summary>
        public void SetPriceActionNode(XmlNode node)
        {
            this._priceActionNode = node;
        }

        /// <summary>
        /// Takes effect at the next UpdateColumnListState for competitor mode, and only while no
        /// focus snapshot exists.
        /// </summary>
        public void SetCompetitorNode(XmlNode node)
        {
            this._competitorNode = node;
        }

        /// <summary>
        /// unload events that are required prior to a form being disposed
        /// </summary> 
        public void UnLoadEventHandlers()
        {

            ((EnhancedSingleStockDockWindow)(object)_parentForm).subIndustryReceivedEvent -= MainWindow_subIndustryReceivedEvent;

            ((EnhancedSingleStockDockWindow)(object)_parentForm).onPriceActionDataReceived -= MainWindow_onPriceActionDataReceived;

            // Removing a handler that is not attached has no effect, so the repeated removals in
            // StopTopListData below do no harm.
            subIndustryDataReceivedEvent -= TopListPanel_subIndustryReceivedEvent;
            onMarketHoursChangedEvent -= TopListPanel_onMarketHoursChangedEvent;
            this.dgvSimilar.CellMouseEnter -= dgView_CellMouseEnter;
            this.dgvSimilar.CellMouseLeave -= dgView_CellMouseLeave;
            this._gradientColorChooser.OnChange -= gradientColorChooser_OnChange;
            this.dgvSimilar.ColumnWidthChanged -= dgView_ColumnWidthChanged; //col resize event listener
            this.dgvSimilar.CellDoubleClick -= this.dgView_CellDoubleClick;
            this.dgvSimilar.CellClick -= this.dgView_CellClick;
            // Also cancels the live request, so no callback reaches this control after unloading.
            StopTopListData();
        }

        /// <summary>
        /// Cancels the request without sending a new one and clears the grid. It detaches the
        /// market-hours and hover handlers but leaves the click, width and gradient handlers
        /// attached.
        /// </summary>
        public void StopTopListData()
        {
            SetConfiguration(null);
            this.onMarketHoursChangedEvent -= TopListPanel_onMarketHoursChangedEvent;
            this.dgvSimilar.CellMouseEnter -= dgView_CellMouseEnter;
            this.dgvSimilar.CellMouseLeave -= dgView_CellMouseLeave;
        }

        #region Save / Restore Operations

        /// <summary>
        /// Saves current ColumnListState to a XmlNode which is returned
        /// Mainly used for Windows Duplication
        /// </summary>
        /// <param name="description"></param>
        /// <returns></returns>
        public XmlNode SaveGridColumnForDuplication(XmlNode description)
        {
            // Captures the grid's current layout first, so the saved columns match what is on
            // screen.
            this._columnListState.LoadFrom(this.dgvSimilar);
            this._columnListState.SaveTo(description.NewNode("SIMILAR_COLUMNS"));
            return description;
        }

        /// <summary>
        /// May hold a price-action or a competitor query, depending on the last mode that built
        /// one.
        /// </summary>
        public string GetConfigString()
        {
            return this._config;
        }

        public ViewMode GetViewMode()
        {
            return this._currentViewMode;
        }

        /// <summary>
        /// Changing this alone does not reorder rows until the next batch or sort.
        /// </summary>
        public bool GetLocalSortEnabled()
        {
            return this._localSortEnabled;
        }

        public void SetLocalSortEnabled(bool value)
        {
            this._localSortEnabled = value;
        }

        /// <summary>
        /// Returns an empty string when no sort column is selected.
        /// </summary>
        public string GetLocalSortCode()
        {
            if (null != this._selectedSortColumnInfo)
            {
                return this._selectedSortColumnInfo.InternalCode;
            }
            return "";
        }

        /// <summary>
        /// Deferred: the code is matched against columns the next time RedrawColumns runs.
        /// </summary>
        public void SetLocalSortCode(string code)
        {
            this._importSortBy = code;
            this._needToRestoreSortBy = true;
        }

        /// <summary>
        /// Returns the enum member name, which SaveLayout also writes as LOCALSORTTYPE.
        /// </summary>
        public string GetLocalSortType()
        {
            return this._localSortType.ToString();
        }

        public void SetLocalSortType(TopListSortType t)
        {
            this._localSortType = t;
        }

        /// <summary>
        /// May be null, or an empty string after ClearData.
        /// </summary>
        public string GetSubindustryString()
        {
            return this._currentSector;
        }

        /// <summary>
        /// Stores the name without trimming or sending a request.
        /// </summary>
        public void SetSubindustryOnRestore(string currentSector)
        {
            this._currentSector = currentSector;
        }

        /// <summary>
        /// Saves this control into a throwaway XML document and passes the node to RestoreLayout,
        /// which builds a separate TopListForm from it.
        /// </summary>
        public void Duplicate()
        {
            //temporarily save to node and restore from the node, duplicates form
            XmlDocument tempDocument = new XmlDocument();
            XmlNode tempNode = tempDocument.CreateElement("TEMP");
            tempDocument.AppendChild(tempNode);
            XmlNode savedNode = this.SaveLayout(tempNode);
            this.RestoreLayout(savedNode);

        }

        /// <summary>
        /// Writes position and size into a BASE child of a new WINDOW element and returns the
        /// WINDOW element. On Windows 10 the saved size shrinks by the global increase values and
        /// Left moves right by half the width increase, unless windows open relative to the main
        /// window.
        /// </summary>
        private XmlNode SaveBase(XmlNode parent, SimilarControl toSave)
        {
            XmlElement element = parent.NewNode("WINDOW");
            XmlNode description = element.NewNode("BASE");
            description.SetProperty("Top", toSave.Top);
            description.SetProperty("Left", toSave.Left);
            description.SetProperty("Height", toSave.Height);
            description.SetProperty("Width", toSave.Width);

            if (GuiEnvironment.RunningWin10)
            {
                int currentHeight = description.Property("Height", 0) - GuiEnvironment.HEIGHT_INCREASE;
                int currentWidth = description.Property("Width", 0) - GuiEnvironment.WIDTH_INCREASE;
                int currentLeft = description.Property("Left", 0) + (GuiEnvironment.WIDTH_INCREASE / 2);

                description.SetProperty("Height", currentHeight);
                description.SetProperty("Width", currentWidth);

                if (!GuiEnvironment.openRelativeToMainWindow)
                {
                    description.SetProperty("Left", currentLeft);
                }

            }

            description.SetProperty("Visible", true);

            return element;
        }

        /// <summary>
        /// Writes every setting onto the WINDOW element from SaveBase. When no query exists yet,
        /// the default query for the current mode is saved in its place.
        /// </summary>
        private XmlNode SaveLayout(XmlNode parent)
        {
            XmlNode description = SaveBase(parent, this);

            if (this._config != null)
            {
                description.SetProperty("CONFIG", _config);
            }
            else
            {
                if (_currentViewMode == ViewMode.Competitor)
                    description.SetProperty("CONFIG", _defaultCompetitorConfig);
                else
                    description.SetProperty("CONFIG", _defaultPriceActionConfig);
            }

            this._gradientColorChooser.Save(description.NewNode("COLORS"));

            description.SetProperty("MAX_RECORD_COUNT", this._recordCount);

            // The connection name is what RestoreLayout later uses to find the connection.
            description.SetProperty("CONNECTION", GuiEnvironment.ConnectionName(_connectionMaster));
            description.SetProperty("LOCALSORTENABLED", _localSortEnabled);
            if (null != this._selectedSortColumnInfo)
            {
                description.SetProperty("LOCALSORTCODE", _selectedSortColumnInfo.InternalCode);
            }
            description.SetProperty("LOCALSORTTYPE", _localSortType.ToString());
            description.SetProperty("TEXTHEADERS", _textHeaders);
            description.SetProperty("OUTSIDE_MARKET_HOURS", _outsideMarketHours);

            this._columnListState.LoadFrom(this.dgvSimilar);
            this._columnListState.SaveTo(description.NewNode("COLUMNS"));

            XmlNode columnColorsNode = description.NewNode("COLUMN_COLORS");
            foreach (string code in _columnColors.Keys)
            {
                XmlNode colorNode = columnColorsNode.NewNode("COLUMN_COLOR");
                colorNode.SetProperty("COLUMN", code);
                _columnColors[code].Save(colorNode);
            }

            // Each extension writes into its own child node, named by its id.
            if(GuiEnvironment.RowDataExtensions.Count > 0)
            {
                XmlNode extensions = description.NewNode("ROWDATA_EXTENSIONS");
                foreach (IRowDataExtension ext in GuiEnvironment.RowDataExtensions)
                {
                    string nodeId = ext.GetId();

                    XmlNode currentNode = extensions.NewNode(nodeId);

                    ext.SaveToLayout(this, currentNode);
                }
            }

            return description;
        }
          

        /// <summary>
        /// Restores only when the saved connection name resolves. It builds a new TopListForm from
        /// the saved query, market-hours flag, history time and record count, then applies the full
        /// description to it, leaving this control unchanged.
        /// </summary>
        private void RestoreLayout(XmlNode description)
        {
            // Restore requires the Connector. If the connector is not found restore is not committed.
            IConnectionMaster connectionMaster = GuiEnvironment.FindConnectionMaster(description.Property("CONNECTION", ""));

            if (connectionMaster != null)
            {
                // Restore the form settings.
                string stringOfConfig = description.Property("CONFIG", null);
                bool? isOutsideMarketHours = XML.XmlHelper.PropertyBool(description, "OUTSIDE_MARKET_HOURS");

                //get values from old restore layout, not all tob's support this though...
                string history_time = description.Property("HISTORY_TIME", null);
                string count = description.Property("MAX_RECORD_COUNT", null);

                TopListForm temp = new TopListForm(connectionMaster, stringOfConfig, isOutsideMarketHours, history_time, count);

                temp.Restore(description, true, true, false, "", "", "");

                temp.RestoredLayout = description;
            }

        }

        /// <summary>
        /// Update the mode status on our current form status. Mainly used in restore operations
        /// and when transitioning between different modes.
        /// </summary>
        ///
        public void UpdateColumnListStateOnLostFocus()
        {
            // Captures the grid layout into the snapshot for the current mode, creating it on
            // first use; UpdateColumnListState then prefers it over the XML node.
            if (_currentViewMode == ViewMode.Competitor)
            {
                if (_focusColumnListStateCompetitor == null)
                {
                    _focusColumnListStateCompetitor = new ColumnListState();
                    _focusColumnListStateCompetitor.LoadFrom(this.dgvSimilar);
                }
                else
                {
                    _focusColumnListStateCompetitor.LoadFrom(this.dgvSimilar);
                }
            }
            else
            {
                if (_focusColumnListStatePriceAction == null)
                {
                    _focusColumnListStatePriceAction = new ColumnListState();
                    _focusColumnListStatePriceAction.LoadFrom(this.dgvSimilar);
                }
                else
                {
                    _focusColumnListStatePriceAction.LoadFrom(this.dgvSimilar);
                }
            }
        }

        #endregion

        /// <summary>
        /// Set after the first Enter, so later tab switches skip recolouring.
        /// </summary>
        private bool _updatedColors = false; //instead of applying colors everytime tab is changed 

        /// <summary>
        /// Event listener for switching over to a Tab
        /// This should make changing tab's a lot smoother
        /// </summary>
        /// <param name="sender">Param</param>
        /// <param name="e">Event args</param>
        private void SimilarControl_Enter(object sender, System.EventArgs e)
        {
            // Colours the rows only on the first entry, since OnRowData and sorting recolour them
            // after that.
            if (!this._updatedColors)
            {
                UpdateColors();
                this._updatedColors = true;
            }
        }
    }
}
