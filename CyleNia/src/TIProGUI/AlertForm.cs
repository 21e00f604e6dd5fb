/*
 * A Windows Forms window that lists alert rows in a DataGridView bound to a BindingList of RowData
 * and builds a context menu around that grid. The constructor sets up helper objects, cell styles,
 * localized labels, the grid binding, the configuration and the menus, in that order. Once the
 * form is first shown, a one-shot 500 ms timer applies the global font and places the strategy
 * panel above the grid. ExecuteHistory only stores a history request, and _initialHistoryLoaded
 * applies it later when a request is present. Extension menu items are kept in a dictionary so
 * that a later rebuild replaces them instead of adding copies.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using System.Data;
using System.Diagnostics;
using System.Drawing;
using System.Windows.Forms;
using CyleNia.MiscSupport;
using CyleNia.ServerConnection;
using CyleNia.ZenbeLio;
using CyleNia.ZenbeLio.Configuration;
using CyleNia.ZenbeLio.Interfaces;
using CyleNia.TIProGUI.OddsMaker;
using CyleNia.XML;
using DataCell = CyleNia.TIProGUI.DataCell;
using System.Linq;
using System.Xml;
using Path = System.IO.Path;

namespace CyleNia.TIProGUI
{
    public partial class AlertForm : Form, ISaveLayout, ICultureListener, IFont, IGrid, IRowSelect, IDemoMode, ICanConfigure, IChildable, IContextMenuStrip, ISnapToGrid, ISupportLimitedMode, IAccountStatusChanged, IClearData, OddsMaker.IHoldOddsMakerConfig, ICanRefreshNow, IHaveGrids, ISymbolLinkingChannel, IHandlesStrategies{
        
        private List<XmlNode> _phrases;
        public IActionsForOwner _actions;
        public ISymbolLinkingForOwner _symbolLinking;
        public IGroupSortByForOwner _groupSortBy;
        private List<ColumnInfo> _totalColumns = new  List<ColumnInfo>();
        private ColumnListState _columnListState = new ColumnListState();
        private OddsMakerConfiguration.OddsMakerConfigMemento _userOddsSettings = new OddsMakerConfiguration.OddsMakerConfigMemento();
        private LayoutManager _layoutManager = LayoutManager.Instance();
        /// <summary>
        /// The constructor makes this list the grid's DataSource, so rows added to or removed from
        /// it show up in dataGridView1 without further calls.
        /// </summary>
        private BindingList<RowData> _boundList = new BindingList<RowData>();
        private bool _useStandardSymbolLinking = true;
        private List<ColumnInfo> _additionalSymbolPlusColumns = new List<ColumnInfo>();
        private string _addedConfigFields = "";

        /// <summary>
        /// Changed only through SetLinkChannel, which also updates the form icon so the icon and
        /// the stored channel stay in step.
        /// </summary>
        private string _linkChannel = SymbolLinkChannels.DefaultLinkChannel;
        /// <summary>
        /// Holds dataGridView1 once the constructor has run and is exposed through DataGrids.
        /// </summary>
        private List<DataGridView> _dataGrids = new List<DataGridView>();
        private List<RowData> _selectedRowsList = new List<RowData>();
        private Dictionary<string, GradientInfo> _columnColors = new Dictionary<string, GradientInfo>();
        /// <summary>
        /// These four styles are cloned from the grid's default style in the constructor, after
        /// InitializeComponent. UpdateCellStyles writes to them, so it must not run before they are
        /// cloned.
        /// </summary>
        private DataGridViewCellStyle _bullishStyle;
        private DataGridViewCellStyle _bearishStyle;
        private DataGridViewCellStyle _neutralStyle;
        private DataGridViewCellStyle _highlightStyle;
        private StreamingAlerts _streamingAlerts;
        private History _history;
        private History _initialHistory;
        /// <summary>
        /// An empty string means no history request is pending; _initialHistoryLoaded compares
        /// against "" to decide whether to act.
        /// </summary>
        private string _historyConfig = "";
        private readonly IConnectionMaster _connectionMaster;
        private HistoryTimeFrame _timeframe;
        
        /// <summary>
        /// Starts as true, so selectTheFont hides the strategy panel, the hide picture and the
        /// hider panel until this flag is cleared.
        /// </summary>
        private bool _isTopPanelHidden = true;
        private const int MIN_COLUMN_WIDTH = 5;
        /// <summary>
        /// Used as the column header height in the constructor.
        /// </summary>
        private const int DEFAULT_ROW_HEIGHT = 20;
        private bool _dockPanelMode = true;

        private string _fileNameSaved;
        private string _fileNameSavedContents;
        private string _shortWindowName;
        private string _config;
        private bool _currentlyRestoring = true;
        private List<RowData> _emptyList = new List<RowData>();
        private bool _addedSymbolPlusColumns;
        private RowData _currentRowData;
        private RowData _mostRecentRowData;
        private int _mostRecentRowIndex;
        private SortType _selectedSortType = SortType.Ascending;
        public bool FormIsShown = false;
        private bool _streamingAlertsComplete = true;
        private DateTime? _historyStartTime;
        private DateTime? _historyEndTime;
        private bool _textHeaders = true;
        private bool _restoringLayout = false;
        private bool _historyErrorOnDemo;

        private List<string> _newlyProcessedList = new List<string>();
        private List<string> _notInRepeatList = new List<string>();
        private List<string> _newlyProcessedListText = new List<string>();
        private List<string> _notInRepeatListText = new List<string>();
        private List<ToolStripMenuItem> _speedItems = new List<ToolStripMenuItem>();
        private bool _symbolSpecificContextMenuOpen = false;
        private Dictionary<string, DateTime> _symbolDelayTable = new Dictionary<string,DateTime>();
        private int _repeatInterval = 5;
        public event AlertFormSymbolClickHandler onRowdataClicked;
        public event AlertFormConfigChanged onConfigChanged;
        private ColumnInfo _selectedSortColumnInfo = null;
        private GroupType _selectedGroupTypeBak;
        private SortType _selectedSortTypeBak;
        private ColumnInfo _selectedSortColumnInfoBak = null;
        private bool groupSortBySaved = false;
        private bool _wasSortingEnabled = false;
        private string _importSortBy;
        private bool _needToRestoreSortBy;
        private GroupType _selectedGroupType = GroupType.KeepAll;
        public event AlertFormWindowNameChanged onWindowNameChanged;
        private bool _sortingEnabled;
        private bool _initialSortDataAvailable = false;
        private bool ignoreCellDoubleClickSortRequest;
        private bool _isChild;
        private string _oddsMakerName;
        AlertColors AlertColors { get; set; }
        private const string FORM_TYPE = "ALERT_WINDOW";
        private const string _defaultFileName = "DEFAULT_ALERT.WTI";
        private bool _inNoRepeatMode;
        private bool _previousNoRepeatModeSetting;
        /// <summary>
        /// Maps each row-data extension to the menu item it currently has in the context menu. This
        /// lets AddExtensionMenuItems swap the old item for a new one when it runs again.
        /// </summary>
        private Dictionary<IRowDataExtension, ToolStripMenuItem> _extensionMenuItems = new Dictionary<IRowDataExtension, ToolStripMenuItem>();

        /// <summary>
        /// The separator placed before the extension items gets this name, and ToggleExtensionItems
        /// finds separators by it.
        /// </summary>
        private string separatorCSV_Name = "csv_separator";
        private ISendManager _sendManager;
        private makeSendToContextMenu _sendToContextMenu;

        private bool _pinned;
        private IList<ColumnInfo> Columns;
        private const string LAST_STRING = "zzzz";
        private DateTime QueueFinishTime;
        private int QueuePeriod;
        private int _lastContextMenuNeededColumnIndex;
        private DateTime _startTime;
        private DateTime _endTime;
        private bool _limitedMode;
        private Dictionary<ColumnInfo, bool> _originallyIcon = new Dictionary<ColumnInfo, bool>();
        /// <summary>
        /// Looks up VALUE under ALERT_WINDOW/MAX_ALERTS_BEFORE_DELETE in the global XML
        /// configuration and passes 1000 as the default argument.
        /// </summary>
        private readonly int MAX_ITEMS = XmlHelper.Property(XmlHelper.Node(XmlHelper.Node(GuiEnvironment.XmlConfig, "ALERT_WINDOW"), "MAX_ALERTS_BEFORE_DELETE"), "VALUE", 1000);
        private List<RowData> QueuedStreamingAlerts = new List<RowData>();

        private IContainer components;
        private System.Windows.Forms.Timer streamingAlertsTimer;
        private ToolStripMenuItem configureToolStripMenuItem;
        private ToolStripMenuItem collaborateToolStripMenuItem;
        private ToolStripMenuItem historyToolStripMenuItem;
        private ToolStripMenuItem liveToolStripMenuItem;
        private ToolStripMenuItem moreToolStripMenuItem;
        private ToolStripMenuItem timeFrameToolStripMenuItem;
        private ToolStripMenuItem duplicateToolStripMenuItem;
        private ToolStripMenuItem sendAlertToToolStripMenuItem;
        private ToolStripSeparator toolStripSeparator3;
        private ToolStripMenuItem clearToolStripMenuItem;
        private ToolStripMenuItem dontRepeatForToolStripMenuItem;
        private ToolStripMenuItem resizeColumns;
        private ToolStripMenuItem graphicalIndicatorToolStripMenuItem;
        private ToolStripMenuItem runOddsMakerToolStripMenuItem;
        private ToolStripSeparator toolStripSeparator1;
        private ToolStripMenuItem saveAsToolStripMenuItem;
        private ToolStripMenuItem saveContentsToolStripMenuItem;
        private ToolStripMenuItem saveAsDefaultToolStripMenuItem;
        private ContextMenuStrip contextMenuStrip1;
        private ToolStripMenuItem dummyToolStripMenuItem;
        private ToolStripMenuItem saveToCloudStripMenuItem;
        private ToolStripMenuItem loadFromCloudStripMenuItem;
        private Informacija.FormSnapper formSnapper1;
        private ToolStripMenuItem todayToolStripMenuItem;
        private ToolStripMenuItem yesterdayToolStripMenuItem;
        private ToolStripMenuItem getHelpAlertMenuItem;
        private ToolStripMenuItem pinnedToolStripMenuItem;
        private CustomPanel pnlMarketing;
        private Label lblMessage;
        private LinkLabel linkLabel;
        private LinkLabel lblGoBack;
        private ToolStripMenuItem propertiesToolStripMenuItem;
        private ToolStripMenuItem actionsToolStripMenuItem;
        private ToolStripMenuItem showStrategiesToolStripMenuItem;
        private ToolStripMenuItem textHeadersToolStripMenuItem;
        private ToolStripMenuItem viewModeToolStripMenuItem;
        private ToolStripMenuItem newestFirstToolStripMenuItem;
        private ToolStripMenuItem groupSortByToolStripMenuItem;
        private ToolStripMenuItem selectColorsToolStripMenuItem;
        private ToolStripMenuItem smallBordersToolStripMenuItem;
        private ToolStripMenuItem speedToolStripMenuItem;
        private ToolStripMenuItem slowestToolStripMenuItem;
        private ToolStripMenuItem slowToolStripMenuItem;
        private ToolStripMenuItem normalToolStripMenuItem;
        private ToolStripMenuItem fastToolStripMenuItem;
        private ToolStripMenuItem fasterToolStripMenuItem;
        private ToolStripMenuItem fastestToolStripMenuItem;
        private TableLayoutPanel tableLayoutPanel1;
        private TableLayoutPanel tableLayoutPanelStrategies;
        private System.Windows.Forms.Control elementHost1;
        private IComboMenu comboMenu;
        private Panel pnlHider;
        private PictureBox picBoxHide;
        private DataGridView dataGridView1;
        private ToolStripSeparator toolStripSeparator2;
        private ToolStripMenuItem allToolStripMenuItem;
        private ToolStripMenuItem symbolLinkingToolStripMenuItem;
        private ToolStripMenuItem missingSymbolChecktoolStripMenuItem;

        /// <summary>
        /// Keeps a reference to the caller's dictionary rather than copying its entries, then calls
        /// ApplyColumnColors straight away so the grid reflects the new map.
        /// </summary>
        public void ColumnColors(Dictionary<string, GradientInfo> columnColors)
        {
            _columnColors = columnColors;
            ApplyColumnColors();
        }

        public bool TextHeaders
        {
            get
            {
                return _textHeaders;
            }

            // The setter stores the flag and then calls UpdateTextHeadersMenuItem so the menu
            // check mark follows the value.
            set
            {
                _textHeaders = value;
                UpdateTextHeadersMenuItem();
            }
        }

        public bool IsChild
        {
            get
            {
                return _isChild;
            }

            set
            {
                _isChild = value;
            }
        }

        /// <summary>
        /// Does something only if ExecuteHistory stored a non-empty config. It sets
        /// CurrentlyUsingHistory first, then passes the stored config and start/end times to
        /// SetConfigHistory. _historyConfig is not cleared here, so a second call would apply the
        /// same request again.
        /// </summary>
        private void _initialHistoryLoaded()
        {
            if (_historyConfig != "")
            {
                CurrentlyUsingHistory = true;
                SetConfigHistory(_historyConfig, _historyStartTime, _historyEndTime);
            }
        }

        /// <summary>
        /// Always reports Alerts, whatever configuration is loaded.
        /// </summary>
        public TIFormType TIFormType
        {
            get
            {
                return TIFormType.Alerts;
            }
        }

        public Rectangle? ActualSize { get; set; }
        public Action<Form> PreSaveLayoutCode { get; set; }
        public Action<Form, XmlNode> SaveLayoutCode { get; set; }
        public XmlNode RestoredLayout { get; set; }
        private DataCell.SymbolPlusLayoutType _symbolPlusLayout;

        public string GetConfigString()
        {
            return _config;
        }

        public ContextMenuStrip MyContextMenuStrip
        {
            get
            {
                return contextMenuStrip1;
            }
        }

        public List<DataGridView> DataGrids
        {
            get
            {
                return _dataGrids;
            }
        }

        public int oddsLocation_X { get; set; }
        public int oddsLocation_Y { get; set; }

        public int historyLocation_X { get; set; }
        public int historyLocation_Y { get; set; }

        public Point ActionsLocation { get; set; }

        public bool CurrentlyUsingHistory { get; set; }

        /// <summary>
        /// Order matters here. InitializeComponent has to run before anything touches
        /// dataGridView1, elementHost1 or the menu items. SetConfiguration has to run before
        /// HistoryTimeFrame and comboMenu.loadTheCombo, because both are given _config.
        /// </summary>
        public AlertForm(IConnectionMaster connectionMaster, string config)
        {
            _limitedMode = GuiEnvironment.LimitedMode;
            Shown += new EventHandler(AlertForm_Shown);
            _actions = new Actions(this);
            _symbolLinking = new SymbolLinking(this);
            _groupSortBy = new GroupSortBy(this);
            AlertColors = AlertColors.Default;
            _connectionMaster = connectionMaster;
            InitializeComponent();
            _dataGrids.Add(dataGridView1);
            // With the global autosize option on, columns fill the grid width instead of keeping
            // their own widths.
            if (GuiEnvironment.autosizeColumns)
            {
                dataGridView1.AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill;
            }
            dataGridView1.DoubleBufferedDatagrid(true);
            try { PresentationTraceSources.DataBindingSource.Switch.Level = SourceLevels.Critical; }
            catch (NotImplementedException) { } // Mono's WindowsBase has no trace sources

            elementHost1.AutoSize = true;
            saveToCloudStripMenuItem.Image = SaveToCloud.WindowIconCache.MenuImage;
            loadFromCloudStripMenuItem.Image = LoadFromCloud.WindowIconCache.MenuImage;
            // Each clone can then be recolored on its own without changing the grid's
            // DefaultCellStyle.
            _bullishStyle = dataGridView1.DefaultCellStyle.Clone();
            _bearishStyle = dataGridView1.DefaultCellStyle.Clone();
           _neutralStyle = dataGridView1.DefaultCellStyle.Clone();
           _highlightStyle = dataGridView1.DefaultCellStyle.Clone();

            // Localized phrases come from ALERT_WINDOW/PHRASES in the global XML configuration,
            // and "***" is passed as the default text for each label.
            _phrases = XmlHelper.Node(XmlHelper.Node(GuiEnvironment.XmlConfig, FORM_TYPE), "PHRASES");
            lblMessage.Text = XmlHelper.PropertyForCulture(XmlHelper.Node(_phrases, "IN_DEMO"), "TEXT", "***");
            linkLabel.Text = "Click here to subscribe.";
            LinkLabel.Link link = new LinkLabel.Link();
            link.LinkData = "https://www.vendor.example/login/?newaccount=1";
            linkLabel.Links.Add(link);
            lblGoBack.Text = XmlHelper.PropertyForCulture(XmlHelper.Node(_phrases, "GO_BACK"), "TEXT", "***");

            // Forces the window handle into existence before the grid is bound and configured,
            // even though the form has not been shown yet.
            if (!IsHandleCreated)
                CreateHandle();

            // Attached before DataSource is set, so binding errors raised while rows are bound
            // already go to the handler that suppresses them.
            dataGridView1.DataError += dataGridView1_DataError;
             
            dataGridView1.DataSource = _boundList;
            dataGridView1.ColumnHeadersHeight = DEFAULT_ROW_HEIGHT;
            SetConfiguration(config);
            _timeframe = new HistoryTimeFrame(_connectionMaster, _config, this);

            
            // If any step in this block throws, ClearOldData runs before the exception leaves the
            // constructor.
            try
            {
                 
                CultureChanged();
                WindowIconCache.SetIcon(this, false);

                // Tell this menuItem to handle menuClick events for every created column
                graphicalIndicatorToolStripMenuItem.Click += Column.GraphicsMenuItemCallback;
                oddsLocation_X = 50;
                oddsLocation_Y = 50;
                _userOddsSettings.isNew = true;

                // Added from slowest to fastest, so an item's index in _speedItems follows its
                // speed order.
                _speedItems.Add(slowestToolStripMenuItem);
                _speedItems.Add(slowToolStripMenuItem);
                _speedItems.Add(normalToolStripMenuItem);
                _speedItems.Add(fastToolStripMenuItem);
                _speedItems.Add(fasterToolStripMenuItem);
                _speedItems.Add(fastestToolStripMenuItem);

                setGridLines();
                chooseRowSelect();
            }
            catch (Exception ex) 
            {
                ClearOldData();
                throw ex;
            }
            UpdateCellStyles();
            // Starting menu state: newest-first is checked, group/sort is unchecked and live data
            // is used rather than history.
            newestFirstToolStripMenuItem.Checked = true;
            groupSortByToolStripMenuItem.Checked = false;
            CurrentlyUsingHistory = false;
            
            _sendManager = _connectionMaster.SendManager;

            // Keeps only the globally registered extra items whose form type is All or Alerts and
            // adds them to the top level of the context menu.
            AddExtraMenuItems(
                (from x in GuiEnvironment.GetExtraMenuItems() where x.TIFormType == TIFormType.All || x.TIFormType == TIFormType.Alerts select x).ToList(), 
                contextMenuStrip1.Items);

            AddExtensionMenuItems();
            SetSnapToGrid(GuiEnvironment.SnapToGrid);
            comboMenu.loadTheCombo(ConfigurationType.Alert, _connectionMaster, _config, this);
        }

        /// <summary>
        /// The explicit interface member passes straight through to the private SetLinkChannel, so
        /// the icon update happens on both paths.
        /// </summary>
        void ISymbolLinkingChannel.SetLinkChannel(string linkChannel)
        {
            SetLinkChannel(linkChannel);
        }

        private void SetLinkChannel(string linkChannel)
        {
            _linkChannel = linkChannel;
            SymbolLinkingChannelsHelper.SetFormIcon(this, "A", linkChannel);
        }

        string ISymbolLinkingChannel.GetLinkChannel()
        {
            return _linkChannel;
        }

        /// <summary>
        /// Used as a one-shot timer: AlertForm_Shown starts it and RunEvent stops it on the first
        /// tick.
        /// </summary>
        private System.Windows.Forms.Timer wpfTimer = new System.Windows.Forms.Timer();
        /// <summary>
        /// Setting ThrowException to false means grid data errors are dropped without being raised
        /// or shown.
        /// </summary>
        private void dataGridView1_DataError(object sender, DataGridViewDataErrorEventArgs anError)
        {
            anError.ThrowException = false;
        }

        /// <summary>
        /// On a repeat call, an extension that already has an item gets its old item removed and a
        /// fresh one from GetMenuItem added at the end. A new extension is added only when it
        /// returns a non-null item. The named separator goes in before the first new item of each
        /// call. An extension that returned null is not recorded, so it is asked again the next
        /// time.
        /// </summary>
        private void AddExtensionMenuItems()
        {
            if (GuiEnvironment.RowDataExtensions != null && GuiEnvironment.RowDataExtensions.Count > 0)
            {
                bool addedSeparator = false;
                foreach (var extension in GuiEnvironment.RowDataExtensions)
                {   
                    ToolStripMenuItem newMenuItem = null;
                    if (_extensionMenuItems.ContainsKey(extension))
                    {
                        contextMenuStrip1.Items.Remove(_extensionMenuItems[extension]);
                        newMenuItem = extension.GetMenuItem(this);
                        contextMenuStrip1.Items.Add(newMenuItem);
                        _extensionMenuItems[extension] = newMenuItem;
                    }
                    else
                    {
                        newMenuItem = extension.GetMenuItem(this);
                        if (newMenuItem != null)
                        {
                            if (!addedSeparator)
                            {
                                ToolStripSeparator s = new ToolStripSeparator() { Name = separatorCSV_Name };
                                contextMenuStrip1.Items.Add(s);
                                addedSeparator = true;
                            }
                            contextMenuStrip1.Items.Add(newMenuItem);
                            _extensionMenuItems.Add(extension, newMenuItem);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Shows or hides every recorded extension item and every separator named
        /// separatorCSV_Name, so a separator added by a repeat call is toggled too.
        /// </summary>
        public void ToggleExtensionItems(bool toggle)
        {
            foreach(var item in _extensionMenuItems.Values)
            {
                item.Visible = toggle;
            }

            foreach (var ss in contextMenuStrip1.Items.OfType<ToolStripSeparator>())
            {
                if (ss.Name == separatorCSV_Name)
                {
                    ss.Visible = toggle;
                }
            }
        }

        private void AddExtraMenuItems(List<TIToolStripMenuItem> menuItems, ToolStripItemCollection into)
        {
            foreach (TIToolStripMenuItem mi in menuItems)
            {
                AddExtraMenuItem(mi, into);
            }
        }

        /// <summary>
        /// Adds a clone of the template rather than the template itself and sends its Click to
        /// menuItem_Click. It then recurses into the template's drop-down items. Cast throws
        /// InvalidCastException if any drop-down child is not a TIToolStripMenuItem.
        /// </summary>
        private void AddExtraMenuItem(TIToolStripMenuItem menuItemTemplate, ToolStripItemCollection into)
        {
            TIToolStripMenuItem newItem = menuItemTemplate.Clone();
            newItem.Click += new EventHandler(menuItem_Click);
            into.Add(newItem);
            if (menuItemTemplate.HasDropDownItems)
            {
                AddExtraMenuItems(menuItemTemplate.DropDownItems.Cast<TIToolStripMenuItem>().ToList(), newItem.DropDownItems);
            }
        }

        /// <summary>
        /// Runs the item's ClickedCode with this form as the target. Senders that are not
        /// TIToolStripMenuItem are ignored.
        /// </summary>
        void menuItem_Click(object sender, EventArgs e)
        {
            TIToolStripMenuItem tsmi = sender as TIToolStripMenuItem;
            if (tsmi != null)
            {
                tsmi.ClickedCode(tsmi, this);
            }
        }


        /// <summary>
        /// A null item is ignored. Other items are appended at the end of the context menu, after
        /// any extension items already there.
        /// </summary>
        public void AddContextMenuOption(ToolStripMenuItem menuItem)
        {
            if (menuItem != null)
            {
                contextMenuStrip1.Items.Add(menuItem);
            }
        }

        /// <summary>
        /// Looks only at top-level TIToolStripMenuItem entries marked IsSymbolSpecific. When symbol
        /// is "", the earlier Symbol and RowData on those items stay as they were and only their
        /// visibility changes.
        /// </summary>
        private void ToggleSymbolSpecificMenuItems(bool symbolSpecific, string symbol = "")
        {
            IEnumerable<TIToolStripMenuItem> tsmiList = contextMenuStrip1.Items.OfType<TIToolStripMenuItem>().Where(x => x.IsSymbolSpecific);
            foreach (TIToolStripMenuItem tsmi in tsmiList)
            {
                if (symbol != "")
                {
                    tsmi.Symbol = symbol;
                    tsmi.RowData = _currentRowData;
                }
                tsmi.Visible = symbolSpecific;
            }
        }

        /// <summary>
        /// Only stores the request. Nothing is queried until _initialHistoryLoaded sees a non-empty
        /// _historyConfig.
        /// </summary>
        public void ExecuteHistory(string config, DateTime? startTime, DateTime endTime)
        {
            _historyConfig = config;
            _historyStartTime = startTime;
            _historyEndTime = endTime;
        }

        /// <summary>
        /// After this call _useStandardSymbolLinking is false.
        /// </summary>
        public void TurnOffStandardSymbolClickHandling()
        {
            _useStandardSymbolLinking = false;
        }

        /// <summary>
        /// Font and layout are deferred for 500 ms after the form first appears, through wpfTimer
        /// rather than being done here.
        /// </summary>
        private void AlertForm_Shown(object sender, EventArgs e)
        {
            FormIsShown = true;
            wpfTimer.Interval = 500;
            wpfTimer.Tick += new EventHandler(RunEvent);
            wpfTimer.Start();
        }

        private void RunEvent(object sender, EventArgs e)
        {
            // Stopping the timer first makes the font work run once per start, not every 500 ms.
            wpfTimer.Stop();
            selectTheFont();
        }

        /// <summary>
        /// Applies the global font to the form, its context menu and the combo menu. It then sizes
        /// the host and the strategy panel from the new font and places the grid directly below
        /// that panel.
        /// </summary>
        public void selectTheFont()
        {
            Font = GuiEnvironment.FontSettings;
            contextMenuStrip1.Font = Font;
            comboMenu.selectTheFont(Font.FontFamily.Name, Font.SizeInPoints);
            elementHost1.Height = this.FontHeight;
            double actualHeight = comboMenu.getActualHeight();
            // The panel is one pixel taller than the truncated combo height; for example, 23.6
            // becomes 23 + 1 = 24.
            tableLayoutPanelStrategies.Height = (int)actualHeight + 1;
            dataGridView1.Top = tableLayoutPanelStrategies.Bottom;
            if (_isTopPanelHidden)
            {
                tableLayoutPanelStrategies.Visible = false;
                picBoxHide.Visible = false;
                pnlHider.Visible = false;
            }
            else
            {
                tableLayoutPanelStrategies.Visible = true;
                picBoxHide.Visible = true;
                pnlHider.Visible = true;
            }
            // Row height is reset for the current symbol-plus layout before RefreshColumns
            // rebuilds the columns with the new font.
            DataGridViewHelper.SetRowHeight(dataGridView1, _symbolPlusLayout);

            RefreshColumns();
        }

        /// <summary>
        /// Reads the global ShowGridLines setting each time it is called: single cell borders when
        /// it is on, none when it is off.
        /// </summary>
        public void setGridLines()
        {
            if (GuiEnvironment.ShowGridLines)
            {
                dataGridView1.CellBorderStyle = DataGridViewCellBorderStyle.Single;
            }
            else
            {
                dataGridView1.CellBorderStyle = DataGridViewCellBorderStyle.None;
            }
        }


        /// <summary>
        /// Reads the global HighlightGridRow setting each time it is called: whole-row selection
        /// when it is on, single-cell selection when it is off.
        /// </summary>
        public void chooseRowSelect()
        {
            if (GuiEnvironment.HighlightGridRow)
            {
                dataGridView1.SelectionMode = DataGridViewSelectionMode.FullRowSelect;
            }
            else
            {
                dataGridView1.SelectionMode = DataGridViewSelectionMode.CellSelect;
            }
        }

        /// <summary>
        /// A null Font and NotSet Alignment make these styles inherit font and alignment from the
        /// grid, so they change only colors. The bullish, bearish and neutral colors come from
        /// AlertColors, while the highlight style is always white on black.
        /// </summary>
        private void UpdateCellStyles()
        {
            _bullishStyle.Font = null;
            _bullishStyle.Alignment = DataGridViewContentAlignment.NotSet;
            _bullishStyle.ForeColor = AlertColors.BullishFg;
            _bullishStyle.BackColor = AlertColors.BullishBg;

            _bearishStyle.Font = null;
            _bearishStyle.Alignment = DataGridViewContentAlignment.NotSet;
            _bearishStyle.ForeColor = AlertColors.BearishFg;
            _bearishStyle.BackColor = AlertColors.BearishBg;

            _neutralStyle.Font = null;
            _neutralStyle.Alignment = DataGridViewContentAlignment.NotSet;
            _neutralStyle.ForeColor = AlertColors.NeutralFg;
            _neutralStyle.BackColor = AlertColors.NeutralBg;

            _highlightStyle.Font = null;
            _highlightStyle.Alignment = DataGridViewContentAlignment.NotSet;
            _highlightStyle.ForeColor = Color.White;
            _highlightStyle.BackColor = Color.Black;
        }

    }
}
