/*
 * Runs a top-list window: a DataGridView bound to a BindingList of RowData, with a treemap
 * control, a score chart and two combo menus above the grid. The constructor fixes the call order.
 * It builds the designer controls, then takes the time-frame keys out of the config string and
 * sets the live or history menu items from them. It then binds the grid, applies the remaining
 * config, installs a default color gradient, loads phrase XML, builds the extra context menu
 * entries and loads both combo menus. A gradient change restyles every grid row and requests the
 * data again. Extra menu items are cloned from shared templates, and each click hands them the row
 * that was right-clicked most recently.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using System.Xml;
using CyleNia.MiscSupport;
using CyleNia.ZenbeLio;
using CyleNia.TIProGUI;
using CyleNia.TIProGUI.Surfer;
using CyleNia.TIProSpeechManager;
using CyleNia.XML;
using CyleNia.ZenbeLio.Configuration;
using CyleNia.ZenbeLio.Interfaces;

namespace CyleNia.TIProGUI
{
    public partial class TopListForm : Form,
        ISaveLayout,
        ICultureListener,
        IFont,
        IGrid,
        IRowSelect,
        IDemoMode,
        ICanConfigure,
        IChildable,
        IContextMenuStrip,
        ISnapToGrid,
        ISupportLimitedMode,
        IAccountStatusChanged,
        TopListRequest.Listener,
        Surfer.Surfable,
        ICanRefreshNow,
        IHaveGrids,
        ISymbolLinkingChannel,
        IHandlesStrategies,
        ITreemapSource
    {
       
        /// <summary>
        /// Data source of dataGridView1. UpdateColors matches its entries to grid rows by index, so
        /// its order must stay the same as the displayed order.
        /// </summary>
        private BindingList<RowData> _boundList = new BindingList<RowData>();
        private bool _isFrozen = false;
        private ColumnInfo _selectedSortColumnInfo;
        private String _importSortBy;
        private bool _needToRestoreSortBy;
        private bool _localSortEnabled;
        private Color _frozenHeaderTextColor = Color.FromArgb(30, 62, 158);
        private List<RowData> _serverSortedList = new List<RowData>();
        private TopListSortType _localSortType = TopListSortType.ServerSort;
        /// <summary>
        /// Starts empty until a sort field is chosen.
        /// </summary>
        private String _serverSortField = "";
        //The FilterMenu structure contains all the filter settings that can be applied by the user using the secondary menu presented when a column header is right clicked
        private Dictionary<string, Dictionary<TopListSortType, TIContentSortMenuItem>> _filterMenuItems = new Dictionary<string, Dictionary<TopListSortType, TIContentSortMenuItem>>();//DataGridViewColumn.Name:<Filter,ToolStripMenuItem>
       
        private TopListRequest.Token _requestToken;
        private TopList _historyRequest;
        // contains all the tokens for the data feeds binded to this form
        private List<TopListRequest.Token> _tokenStoreList = new List<TopListRequest.Token>();
        /// <summary>
        /// Starts true, so the form counts as restoring from the moment it is built.
        /// </summary>
        private bool _currentlyRestoring = true;
        private string _config;
        private TopListInfo _metaData;
        private bool _addedSymbolPlusColumns = false;
        // to be used only for context menu operations, at all other times use BoundList
        private RowData _currentRowData;
        //To be used for checking what was selected last, populated when we right click to be used to see what was selected last (most recent)
        private RowData _mostRecentRowData;
        private int _mostRecentRowIndex;
        private List<ColumnInfo> _additionalSymbolPlusColumns = new List<ColumnInfo>();

        private List<RowData> _selectedRowsList = new List<RowData>();
        private GradientColorChooser _gradientColorChooser = new GradientColorChooser();

        private readonly IConnectionMaster _connectionMaster;
        private List<XmlNode> _phrases;
        private List<XmlNode> _sendTo;
        private bool _symbolSpecificContextMenuOpen = false;
        private string _fileNameSaved;
        private string _fileNameSavedContents;

        private ColumnListState _columnListState = new ColumnListState();
        private LayoutManager _layoutManager = LayoutManager.Instance();
        private string _shortWindowName;
        private const string FORM_TYPE = "TOP_LIST_WINDOW";
        private const string _defaultFileName = "DEFAULT_TOPLIST.WTI";
        private FontManager _fontManager;
        private const float DEFAULT_FONT_SIZE = 8.25f;
        private Dictionary<String, GradientInfo> _columnColors = new Dictionary<String, GradientInfo>();
        private bool _dockPanelMode = true;
        private bool _selectedLiveAlways;
        private ISymbolLinkingForOwner _symbolLinking;
        private String _linkChannel = SymbolLinkChannels.DefaultLinkChannel;
        private List<DataGridView> _dataGrids = new List<DataGridView>();
        private bool _isTopPanelHidden = true;
        private bool _gridVisible = false;
        private bool _formresizing = false;
        private bool _restoringLayout = false;
        private bool _adjustGridRowsHeight = false;     //adjust grid row height
        private bool _adjustSymbolPlus = false;
        private const int MIN_COLUMN_WIDTH = 5;
        private const int DEFAULT_ROW_HEIGHT = 20;
        private bool _lockMenuItemEnabled = true;
        private bool _columnLocked = false;
        private ToolStripMenuItem _lockColumnMenuItem;
        private bool _textHeaders = true;
        private bool _isChild;
        private ISendManager _sendManager;
        private makeSendToContextMenu _sendToContextMenu;
        private ContextMenu _contextMenuCylinder = new ContextMenu();
        private ColumnInfo _cylinderColumnInfo;
        private String _cylinderColumnCode = "";
        /// <summary>
        /// Maps each row data extension to the menu item it last supplied. This lets
        /// AddExtensionMenuItems replace an item instead of adding a second copy.
        /// </summary>
        private readonly Dictionary<IRowDataExtension, ToolStripMenuItem> _extensionMenuItems = new Dictionary<IRowDataExtension, ToolStripMenuItem>();
        /// <summary>
        /// Name given to the separator placed before the extension menu items. ToggleExtensionItems
        /// finds that separator by this name.
        /// </summary>
        private String separatorCSV_Name = "csv_separator";
        private bool _historyErrorOnDemo = false;
        private Dictionary<ColumnInfo, bool> _originallyIcon = new Dictionary<ColumnInfo, bool>();
        private DataCell.SymbolPlusLayoutType _symbolPlusLayout;
        private Nullable<double> _cylinderThreshold = 0;
        private ToolTip toolTipForChart = new ToolTip();
        private ChromiumTreemapControl _chromiumTreemapControl;
        private bool _useBrowserInterface = false;
        private AutoProfitLossControl _autoProfitLossControl;
        private bool _showAutoProfitLossControl;
        private ToolStripMenuItem showChromeDevToolsToolStripMenuItem;
        private bool _pinned;
        // store the previous columns hashtable each time we request new columns
        private IList<ColumnInfo> _previousColumns = null;
        private const String LAST_STRING = "zzzz";
        private int _lastContextMenuNeededColumnIndex = -1;
        private bool _needToUpDateTreemapSortOptions = true;
        private string _baseWindowTitle = "Top List";
        private bool _limitedMode;
        private DateTime? _lastHistoricalTime;
        private const int DEFAULT_MAX_RECORD_COUNT = 100;
        /// <summary>
        /// Starts at 100. InitializeTimeFrameSettings overwrites it only when a count is passed in
        /// or found in the config.
        /// </summary>
        private int _recordCount = DEFAULT_MAX_RECORD_COUNT;
        private System.Windows.Forms.Timer timer = new System.Windows.Forms.Timer();
        private SavedCellSelection _savedCellSelection;
        // refresh callbacks
        private List<Action<Surfer.Surfable>> _dataRefreshCallbacks = new List<Action<Surfer.Surfable>>();

        private IContainer components;
        private DataGridView dataGridView1;
        private ContextMenuStrip contextMenuStrip1;
        private ToolStripMenuItem configureToolStripMenuItem;
        private ToolStripMenuItem collaborateToolStripMenuItem;
        private ToolStripMenuItem duplicateToolStripMenuItem;
        private ToolStripMenuItem saveAsToolStripMenuItem;
        private ToolStripMenuItem saveContentsToolStripMenuItem;
        private ToolStripMenuItem saveAsDefaultToolStripMenuItem;
        private ToolStripSeparator toolStripSeparator1;
        private ToolStripSeparator toolStripSeparator2;
        private ToolStripMenuItem resizeColumns;
        private ToolStripMenuItem freezeToolStripMenuItem1;
        private ToolStripMenuItem saveToCloudToolStripMenuItem;
        private ToolStripMenuItem sendSymbolToToolStripMenuItem;
        private ToolStripMenuItem dummyToolStripMenuItem;
        private Informacija.FormSnapper formSnapper1;
        private System.Windows.Forms.Control elementHost1;
        private IComboMenu comboMenu;
        private Panel pnlHider;
        private PictureBox picBoxHide;
        private TableLayoutPanel tableLayoutPanel1;
        private TableLayoutPanel tableLayoutPanelStrategies;
        private System.Windows.Forms.DataVisualization.Charting.Chart chart1;
        private ToolStripMenuItem pinnedToolStripMenuItem;
        private ToolStripMenuItem historyToolStripMenuItem;
        private ToolStripMenuItem liveAlwaysToolStripMenuItem;
        private ToolStripMenuItem liveDuringMarketHoursToolStripMenuItem;
        private ToolStripMenuItem useHistoricalDateToolStripMenuItem;
        private ToolStripMenuItem setRecordCountToolStripMenuItem;
        private CustomPanel pnlMarketing;
        private Label lblMessage;
        private LinkLabel lblGoBack;
        private LinkLabel linkLabel;
        private ToolStripMenuItem propertiesToolStripMenuItem;
        private ToolStripMenuItem showStrategiesStripMenuItem;
        private ToolStripMenuItem showScoreCylinderToolStripMenuItem;
        private ToolStripMenuItem textHeadersToolStripMenuItem;
        private ToolStripMenuItem selectColorsToolStripMenuItem;
        private ToolStripMenuItem smallBordersToolStripMenuItem;
        private ToolStripMenuItem graphicalIndicatorToolStripMenuItem;
        private ToolStripMenuItem symbolLinkingToolStripMenuItem;
        private ToolStripMenuItem realTimeStockRaceToolStripMenuItem;
        private ToolStripSeparator toolStripSeparator3;
        private ToolStripMenuItem showTreemapToolStripMenuItem;
        private System.Windows.Forms.Control elementHost2;
        private IComboMenu cbmColumns;
        private ToolStripMenuItem showTreemapSortMenu;

        /// <summary>
        /// Copies out the gradient settings. The main gradient is returned through DeepCopy. The
        /// per-column dictionary is new, but its GradientInfo values are assigned directly without
        /// DeepCopy, so they are the same objects this form holds.
        /// </summary>
        public void GetColors(out GradientInfo main, out Dictionary<String, GradientInfo> columns)
        {
            main = _gradientColorChooser.GradientInfo.DeepCopy();
            columns = new Dictionary<string, GradientInfo>();
            foreach (KeyValuePair<string, GradientInfo> temp in _columnColors)
                columns[temp.Key] = temp.Value;
        }

        public bool TextHeaders
        {
            get { return _textHeaders; }
            // Setting the value also refreshes the matching menu item, so the menu check mark
            // follows the property.
            set
            {
                _textHeaders = value;
                UpdateTextHeadersMenuItem();
            }

        }

        public bool IsChild
        {
            get { return _isChild; }
            set { _isChild = value; }
        }

        public Rectangle? ActualSize { get; set; }

        public TIFormType TIFormType { get { return TIFormType.TopList; } }

        public Action<Form> PreSaveLayoutCode { get; set; }

        public Action<Form, XmlNode> SaveLayoutCode { get; set; }


        public XmlNode RestoredLayout { get; set; }


        public string GetConfigString()
        {
            return _config;
        }
        /// <summary>
        /// Passes a new ConnectionMaster and a null config to the main constructor.
        /// </summary>
        [Obsolete("This is required by the GUI designer sometimes.  Do not use it in real code.")]
        public TopListForm()
            : this(new ConnectionMaster(), null)
        {
        }

        /// <summary>
        /// Non-null initialOmh, initialHistoryTime and initialCount override the omh, history and
        /// count values that would otherwise be read from config.
        /// </summary>
        public TopListForm(IConnectionMaster connectionMaster, string config, bool? initialOmh = null, string initialHistoryTime = null, string initialCount = null)
        {
            _limitedMode = GuiEnvironment.LimitedMode;
            _connectionMaster = connectionMaster;
            _sendManager = _connectionMaster.SendManager;
            _symbolLinking = new SymbolLinking(this);

            // The designer controls must exist before any later line touches the grid, the menu
            // items or the combo menus.
            InitializeComponent();
            _dataGrids.Add(dataGridView1);
            if (GuiEnvironment.autosizeColumns)
                dataGridView1.AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill;

            // The treemap starts hidden in row 1 of tableLayoutPanel1, filling that cell, and is
            // given this form as its source.
            _chromiumTreemapControl = new ChromiumTreemapControl(this)
            {
                Location = new Point(0, 0),
                Dock = DockStyle.Fill,
                Visible = false
            };
            tableLayoutPanel1.Controls.Add(_chromiumTreemapControl, 0, 1);

            dataGridView1.DoubleBufferedDatagrid(true);
            // Lowers the WPF data-binding trace level to Critical. The catch keeps construction
            // going on Mono, where this throws NotImplementedException.
            try { PresentationTraceSources.DataBindingSource.Switch.Level = SourceLevels.Critical; }
            catch (NotImplementedException) { } // Mono's WindowsBase has no trace sources

            // Must run before SetConfiguration. It sets the live, market-hours and historical menu
            // checks, and returns the config with its time-frame and count keys removed.
            config = InitializeTimeFrameSettings(config, initialOmh, initialHistoryTime, initialCount);
            saveToCloudToolStripMenuItem.Image = SaveToCloud.WindowIconCache.MenuImage;

            // Makes sure the form has a window handle before the grid is bound and the
            // configuration applied.
            if (this.IsHandleCreated == false)
                this.CreateHandle();

            // The DataError handler is attached before DataSource is set, so errors raised by the
            // first bind are suppressed too.
            dataGridView1.DataError += dataGridView1_DataError;
            dataGridView1.DataSource = _boundList;
            SetConfiguration(config);
            WindowIconCache.SetIcon(this);

            // Default gradient with five stops from -3 to 3. GetColors in UpdateColors turns it
            // into each row's colors. The change handler is attached only after this default is
            // assigned.
            _gradientColorChooser.FieldInternalCode = "FCD";
            GradientInfo temp = new GradientInfo();
            temp.Add(3, Color.LightGreen);
            temp.Add(-3, Color.Pink);
            temp.Add(1, Color.Green);
            temp.Add(0, Color.Black);
            temp.Add(-1, Color.Red);
            _gradientColorChooser.GradientInfo = temp;
            _gradientColorChooser.OnChange += _gradientColorChooser_OnChange;

            //listen to menu items that are specific to this window
            graphicalIndicatorToolStripMenuItem.Click += Column.GraphicsMenuItemCallback;

            // Form phrases come from the MULTI_STRATEGY_WINDOW section. The send-to phrases come
            // from TOPLIST_WINDOW.
            _phrases = XmlHelper.Node(XmlHelper.Node(GuiEnvironment.XmlConfig, "MULTI_STRATEGY_WINDOW"), "PHRASES");
            _sendTo = XmlHelper.Node(XmlHelper.Node(GuiEnvironment.XmlConfig, "TOPLIST_WINDOW"), "PHRASES");

            // "***" is shown when the culture property is missing.
            lblMessage.Text = XmlHelper.PropertyForCulture(XmlHelper.Node(_phrases, "IN_DEMO"), "TEXT", "***");
            linkLabel.Text = "Click here to subscribe.";
            // Adds one link to linkLabel, holding its target in LinkData.
            LinkLabel.Link newLink = new LinkLabel.Link();
            newLink.LinkData = "https://www.vendor.example/login/?newaccount=1";
            linkLabel.Links.Add(newLink);
            lblGoBack.Text = XmlHelper.PropertyForCulture(XmlHelper.Node(_phrases, "GO_BACK"), "TEXT", "***");

            PopulateStrings();
            setGridLines();
            chooseRowSelect();

            _fontManager = new FontManager(this, DEFAULT_FONT_SIZE);

            //add any extra menu items
            AddExtraMenuItems(GuiEnvironment.GetExtraMenuItems().Where(x => x.TIFormType == TIFormType.TopList || x.TIFormType == TIFormType.All).ToList(), contextMenuStrip1.Items);

            AddExtensionMenuItems();

            SetSnapToGrid(GuiEnvironment.SnapToGrid);
            //selects the appropriate menu for this window
            comboMenu.loadTheCombo(ConfigurationType.TopList, _connectionMaster, _config, this);
            cbmColumns.IsColumns = true;
            cbmColumns.loadTheCombo(ConfigurationType.TopList, _connectionMaster, _config, this);

            chart1.ContextMenu = _contextMenuCylinder;
            // Makes the chart exactly one grid row high, using the row template height.
            chart1.Size = new System.Drawing.Size(chart1.Size.Width, dataGridView1.RowTemplate.Height);
            hideTopPanel();
            // Tells the surf manager that this window has data, once construction has finished.
            SurfManager.Instance().DataRefreshed(this);
        }

        /// <summary>
        /// Setting ThrowException to false swallows grid binding and formatting errors instead of
        /// raising them.
        /// </summary>
        private void dataGridView1_DataError(object sender, DataGridViewDataErrorEventArgs anError)
        {
            // Suppress the exception so that the program doesn't crash and cease to function.
            anError.ThrowException = false;
        }

        /// <summary>
        /// Decides between live and historical mode and the record count. Explicit arguments win
        /// over keys read from config. When any of the three is null, config is parsed as a query
        /// string. A present "omh" of "1" means live always, and anything else means market hours
        /// only. Returns config with those keys removed.
        /// </summary>
        private string InitializeTimeFrameSettings(string config, bool? initialOmh, string initialHistoryTime, string initialCount)
        {
            long historyT = 0;
            int count = 0;

            if (!initialOmh.HasValue || null == initialHistoryTime || null == initialCount)
            {
                System.Collections.Specialized.NameValueCollection arg = System.Web.HttpUtility.ParseQueryString(config);

                if (!initialOmh.HasValue)
                {
                    // Once config has been parsed, initialOmh always has a value, since a missing
                    // key compares unequal to "1".
                    initialOmh = "1" == arg.Get("omh");
                }


                try
                {
                    // A count that fails to parse sets initialCount to null, so _recordCount keeps
                    // its default of 100.
                    if (null == initialCount)
                    {
                        initialCount = arg.Get("count");
                        if (null != initialCount && "" != initialCount)
                            count = Convert.ToInt32(initialCount);
                    }
                }
                catch (Exception e)
                {
                    e.ToString();
                    initialCount = null;
                    // whatever
                }

                try
                {
                    // exact_time, in seconds, takes priority. If it is present but empty,
                    // initialHistoryTime stays "", so the h_ keys are skipped. The later
                    // Convert.ToInt64("") then throws and history is cleared.
                    if (null == initialHistoryTime)
                    {
                        initialHistoryTime = arg.Get("exact_time");
                        if (null != initialHistoryTime && "" != initialHistoryTime)
                            historyT = Convert.ToInt64(initialHistoryTime);
                    }
                    // Builds a time from parts: h_d is added as given, h_h counts 3600 each and
                    // h_m counts 60 each, then 10800 is taken off. Example: h_d=1000000, h_h=2,
                    // h_m=30 gives 1000000+7200+1800-10800 = 998200. A total of zero or less means
                    // no history.
                    if (null == initialHistoryTime)
                    {
                        string temp = arg.Get("h_d");
                        if (null != temp && "" != temp)
                            historyT = Convert.ToInt64(temp);
                        temp = arg.Get("h_h");
                        if (null != temp && "" != temp)
                            historyT += Convert.ToInt64(temp) * 3600;
                        temp = arg.Get("h_m");
                        if (null != temp && "" != temp)
                            historyT += Convert.ToInt64(temp) * 60;
                        // adjust from PST to UTC - not sure that this is the right thing
                        // to do but it seems to be the least confusing.
                        if (0 != historyT)
                            historyT -= 3 * 60 * 60;
                        initialHistoryTime = historyT.ToString();
                        if (historyT <= 0)
                            initialHistoryTime = null;
                    }
                    // These keys are removed so that the config passed on to SetConfiguration and
                    // the combo menus no longer holds them. The collection is then turned back
                    // into a query string.
                    arg.Remove("omh");
                    arg.Remove("hist");
                    arg.Remove("exact_time");
                    arg.Remove("h_d");
                    arg.Remove("h_h");
                    arg.Remove("h_m");
                    arg.Remove("count");
                    config = arg.ToString();
                }
                catch (Exception ex)
                {
                    ex.ToString();
                    initialHistoryTime = null;
                    // Whatever.
                }
            }

            // Covers history times passed in as arguments. Convert.ToInt64 of a null string gives
            // 0, and unparsable text clears initialHistoryTime, which leaves the window live.
            try
            {
                if (0 == historyT)
                    historyT = Convert.ToInt64(initialHistoryTime);
            }
            catch (Exception ex)
            {
                ex.ToString();
                initialHistoryTime = null;
                // Whatever.
            }
            // Convert.ToInt32(null) gives 0 here, but _recordCount is only assigned when
            // initialCount is non-null.
            try
            {
                if (0 == count)
                    count = Convert.ToInt32(initialCount);
            }
            catch (Exception ex)
            {
                ex.ToString();
                initialCount = null;
                // Whatever.
            }

            // With no history time the window is live. The always and market-hours items are kept
            // opposite each other, and the always choice is also stored in _selectedLiveAlways.
            if (null == initialHistoryTime)
            {
                _lastHistoricalTime = null;
                useHistoricalDateToolStripMenuItem.Checked = false;
                if (!initialOmh.HasValue)
                {
                    initialOmh = true;
                }
                liveAlwaysToolStripMenuItem.Checked = initialOmh.Value;
                _selectedLiveAlways = liveAlwaysToolStripMenuItem.Checked;
                liveDuringMarketHoursToolStripMenuItem.Checked = !liveAlwaysToolStripMenuItem.Checked;
            }
            else
            {
                // Historical mode unchecks both live items and turns the seconds value into a
                // DateTime through ServerFormats.FromTimeT.
                useHistoricalDateToolStripMenuItem.Checked = true;
                liveAlwaysToolStripMenuItem.Checked = false;
                liveDuringMarketHoursToolStripMenuItem.Checked = false;
                _lastHistoricalTime = ServerFormats.FromTimeT(historyT);
            }

            if (null != initialCount)
            {
                _recordCount = count;
            }

            return config;
        }

        /// <summary>
        /// populates the menu item with the available row data extensions
        /// </summary>
        private void AddExtensionMenuItems()
        {
            // Nothing happens when there are no row data extensions.
            if (GuiEnvironment.RowDataExtensions != null && GuiEnvironment.RowDataExtensions.Count > 0)
            {
                bool addedSeparator = false;
                foreach (IRowDataExtension extension in GuiEnvironment.RowDataExtensions)
                {
                    ToolStripMenuItem menuItem = null;

                    //if we have already added this row data extension
                    if (_extensionMenuItems.ContainsKey(extension))
                    {
                        // An extension already known is asked for a new menu item. The old item is
                        // removed and the new one is added at the end of the menu.
                        contextMenuStrip1.Items.Remove(_extensionMenuItems[extension]);
                        menuItem = extension.GetMenuItem(this);
                        contextMenuStrip1.Items.Add(menuItem);
                        _extensionMenuItems[extension] = menuItem;
                    }
                    else
                    {
                        menuItem = extension.GetMenuItem(this);
                        // Extensions that return null for a new entry get no menu item and no
                        // dictionary entry.
                        if (menuItem != null)
                        {
                            // The named separator is added only once per call, right before the
                            // first new extension item.
                            if (!addedSeparator)
                            {
                                ToolStripSeparator csvSeparator = new ToolStripSeparator()
                                {
                                    Name = separatorCSV_Name
                                };
                                contextMenuStrip1.Items.Add(csvSeparator);
                                addedSeparator = true;
                            }
                            contextMenuStrip1.Items.Add(menuItem);
                            _extensionMenuItems.Add(extension, menuItem);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Shows or hides the extension menu items and their separator based on <paramref name="toggle"/>
        /// </summary>
        /// <param name="toggle">Determines what to do to the extension items</param>
        public void ToggleExtensionItems(bool toggle)
        {
            // Shows or hides every tracked extension item and each separator named
            // separatorCSV_Name. The ones found are set the same way.
            foreach (var item in _extensionMenuItems.Values) {
                item.Visible = toggle;
            }
            foreach (var valueSeparator in contextMenuStrip1.Items.OfType<ToolStripSeparator>())
            {
                if (valueSeparator.Name == separatorCSV_Name)
                {
                    valueSeparator.Visible = toggle;
                }
            }
        }

        /// <summary>
        /// This recursively adds (using AddExtraMenuItem) all the items in the list of menu items passed in to the collection of menu items
        /// </summary>
        /// <param name="menuItems"></param>
        /// <param name="into"></param>
        private void AddExtraMenuItems(List<TIToolStripMenuItem> menuItems, ToolStripItemCollection into)
        {
            // Each template is cloned on its own, so this form's menu owns its copies and the
            // templates stay unchanged.
            foreach (var extraMenuItem in menuItems)
            {
                AddExtraMenuItem(extraMenuItem, into);
            }
        }

        /// <summary>
        /// Creates a copy of the template ToolStripMenuItem, and hooks up the wrapped event from the template
        /// The passed in ToolStripItem is used to create proper menu behavior by binding the events from one to the other
        /// </summary>
        /// <param name="menuItemTemplate"></param>
        /// <param name="into"></param>
        private void AddExtraMenuItem(TIToolStripMenuItem menuItemTemplate, ToolStripItemCollection into)
        {
            // The clone's Click is routed through menuItem_Click, which attaches the current row
            // before the template's callback runs.
            TIToolStripMenuItem extraMenuItem = menuItemTemplate.Clone();
            extraMenuItem.Click += menuItem_Click;
            into.Add(extraMenuItem);
            if (menuItemTemplate.HasDropDownItems)
            {
                // Recurses into sub-menus. Every drop-down item of a template must be a
                // TIToolStripMenuItem, because Cast throws otherwise.
                AddExtraMenuItems(menuItemTemplate.DropDownItems.Cast<TIToolStripMenuItem>().ToList(), extraMenuItem.DropDownItems);
            }

        }

        /// <summary>
        /// This fires the ClickedCode method of the TIToolStripMenuItem, which will fire whatever callback was created at time of creation for the TIToolStripMenuItem
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void menuItem_Click(object sender, EventArgs e)
        {
            // Senders that are not a TIToolStripMenuItem are ignored.
            TIToolStripMenuItem parsedItem = sender as TIToolStripMenuItem;
            if (parsedItem != null)
            {
                // The callback gets the row from the latest right-click through parsedItem, not
                // the current grid selection.
                parsedItem.RowData = _mostRecentRowData;
                parsedItem.ClickedCode(parsedItem, this);
            }
        }

        /// <summary>
        /// Does a check to toggle the default and symbol specific menu options and re-initializes the menuitems that are symbol specific with the most recently right clicked symbol
        /// before making them visible.
        /// </summary>
        /// <param name="symbolSpecific"></param>
        /// <param name="symbol"></param>
        private void ToggleSymbolSpecificMenuItems(bool symbolSpecific, string symbol = "")
        {
            // Only top-level context menu items are checked. Nested symbol-specific items are not
            // reached. An empty symbol leaves each item's existing Symbol as it is and only
            // changes visibility.
            foreach (TIToolStripMenuItem item in contextMenuStrip1.Items.OfType<TIToolStripMenuItem>().Where(x => x.IsSymbolSpecific))
            {
                if (symbol != "")
                    item.Symbol = symbol;
                item.Visible = symbolSpecific;
            }
        }

        public void selectTheFont()
        {
            // Read before the font is replaced, so RedrawColumns runs at the end only when the
            // global font differs from the current one.
            bool ANewSize = GuiEnvironment.FontSettings != this.Font;
            this.Font = GuiEnvironment.FontSettings;
            this.contextMenuStrip1.Font = this.Font;
            this.comboMenu.selectTheFont(this.Font.FontFamily.Name, this.Font.SizeInPoints);
            this.cbmColumns.selectTheFont(this.Font.FontFamily.Name, this.Font.SizeInPoints);
            elementHost1.Height = this.FontHeight;
            // The strategy panel is sized to the taller of the two combo menus plus 6 pixels, and
            // the grid is moved to sit directly below it.
            double maxComboHeight = Math.Max(comboMenu.getActualHeight(),cbmColumns.getActualHeight());
            tableLayoutPanelStrategies.Height = (int)maxComboHeight + 6;

            dataGridView1.Top = tableLayoutPanelStrategies.Bottom; 
            // A hidden top panel hides the strategy panel, the hide picture and the hider panel.
            // The panel is shown when strategies are checked without the treemap, or when the
            // treemap and its sort menu are both checked. In any other case visibility is left
            // unchanged.
            if(_isTopPanelHidden){
                tableLayoutPanelStrategies.Visible = false;
                picBoxHide.Visible = false;
                pnlHider.Visible = false;
            }
            else if ((showStrategiesStripMenuItem.Checked && !showTreemapToolStripMenuItem.Checked) || (showTreemapSortMenu.Checked && showTreemapToolStripMenuItem.Checked))
            {
                tableLayoutPanelStrategies.Visible = true; picBoxHide.Visible = true; pnlHider.Visible = true;
            }
            // Row height is reset for the current font and symbol-plus layout before any columns
            // are redrawn.
            DataGridViewHelper.SetRowHeight(dataGridView1, _symbolPlusLayout);
            if (ANewSize)
                RedrawColumns();
        }

        public void setGridLines()
        {
            // Follows the global grid-line setting: single cell borders when it is on, none when
            // it is off.
            if (GuiEnvironment.ShowGridLines == true)
            {
                dataGridView1.CellBorderStyle = DataGridViewCellBorderStyle.Single;
            }
            else
            {
                dataGridView1.CellBorderStyle = DataGridViewCellBorderStyle.None;
            }
        }

        public void chooseRowSelect()
        {
            // Follows the global row-highlight setting: full-row selection when it is on,
            // single-cell selection when it is off.
            if (GuiEnvironment.HighlightGridRow == true)
            {
                dataGridView1.SelectionMode = DataGridViewSelectionMode.FullRowSelect;
            }
            else
            {
                dataGridView1.SelectionMode = DataGridViewSelectionMode.CellSelect;
            }
        }

        public List<DataGridView> DataGrids { get { return _dataGrids; } }

        public void ShowContextMenu()
        {
            // Marshals onto the UI thread when needed and opens the menu at the current cursor
            // position.
            this.InvokeIfRequired(() => { contextMenuStrip1.Show(Cursor.Position); });
        }

        public void HideContextMenu()
        {
            this.InvokeIfRequired(() => { contextMenuStrip1.Hide(); });
        }

        public void EnableShowChromeDevToolsMenuItem()
        {
            // Only makes the item visible, and only in development mode. It never hides it.
            this.InvokeIfRequired(() => {
                if (GuiEnvironment.DevelopmentMode)
                    showChromeDevToolsToolStripMenuItem.Visible = true;
            });
        }

        private void VerifyColorData()
        {
            ReRequestData();
        }

        /// <summary>
        /// Ignores gradient changes that arrive after the form is disposed. Otherwise it restyles
        /// the rows first and then requests the data again.
        /// </summary>
        private void _gradientColorChooser_OnChange()
        {
            if (this.IsDisposed == false)
            {
                UpdateColors();
                VerifyColorData();
            }
        }

        private void UpdateColors()
        {
            // Rows are matched to _boundList by position. If the grid and the list differ in
            // length, no row is restyled.
            if (dataGridView1.Rows.Count != _boundList.Count)
                return;
            Int32 TT = 0;
            foreach (RowData RD in _boundList)
            {
                GradientColorChooser.ColorPair? CP = _gradientColorChooser.GetColors(RD);
                // Each row gets a clone of the grid's default style. Alignment NotSet and Font
                // null let those two settings inherit from the grid and column styles. Rows for
                // which the chooser gives no color pair keep the default colors.
                DataGridViewCellStyle dataGridViewCellStyle = dataGridView1.DefaultCellStyle.Clone();
                dataGridViewCellStyle.Alignment = DataGridViewContentAlignment.NotSet;
                if (CP.HasValue)
                {
                    dataGridViewCellStyle.BackColor = CP.Value.BackGround;
                    dataGridViewCellStyle.ForeColor = CP.Value.ForeGround;
                }
                dataGridViewCellStyle.Font = null;
                dataGridView1.Rows[TT].DefaultCellStyle = dataGridViewCellStyle;
                TT++;
            }
        }

        /// <summary>
        /// The same list the grid is bound to, so changes to it show in the grid.
        /// </summary>
        public BindingList<RowData> BoundList { get { return _boundList; } }

        public Form GetAsForm()
        {
            return this;
        }

        public ContextMenuStrip MyContextMenuStrip
        {
            get { return contextMenuStrip1; }
        }
    }
}
