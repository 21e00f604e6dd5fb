/*
 * Merges alerts from several strategies into one grid. Each DataWatcher owns one strategy config
 * and its streaming subscription. Its callbacks move to the GUI thread, tag each row with the
 * watcher and pass the batch to NewStreamingStrategies, which either inserts it at once through
 * StreamingAlertsData or queues it for the timer to release at the chosen speed. _boundList, the
 * grid's data source, is kept newest first by alert time and trimmed to MAX_ITEMS. Repeat
 * filtering works window-wide or per strategy. History mode swaps in a list gathered from every
 * enabled strategy, and SaveLayout and Restore round-trip all settings through XML.
 */
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.ComponentModel;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Web;
using System.Windows.Forms;
using System.Windows.Input;
using System.Xml;
using CyleNia.MiscSupport;
using CyleNia.ZenbeLio;
using CyleNia.ZenbeLio.Configuration;
using CyleNia.ZenbeLio.Interfaces;
using CyleNia.TIProGUI.OddsMaker;
using CyleNia.XML;

namespace CyleNia.TIProGUI
{
    public partial class MultiStrategy : Form, ISaveLayout, ICultureListener, IFont, IGrid, IRowSelect, IDemoMode,
                                              IChildable, IContextMenuStrip, ISnapToGrid,
                                              ISupportLimitedMode, ICanConfigure, IAccountStatusChanged, IClearData,
                                              IHaveGrids, ICanRefreshNow, ISymbolLinkingChannel, IHandlesStrategies
    {
        /// <summary>
        /// The columns we can display.
        /// </summary>
        IList<ColumnInfo> Columns;

        /// <summary>
        /// Both helpers are created in the constructor with this window as owner. They write their
        /// own settings into the layout XML in SaveLayout and read them back in Restore.
        /// </summary>
        private IActionsForOwner _actions;
        private ISymbolLinkingForOwner _symbolLinking;

        /// <summary>
        /// Config of the strategy behind the hovered row. It is captured each time the main context
        /// menu opens and handed to the Send To menu, so that menu knows which strategy the row
        /// came from.
        /// </summary>
        string _individualStrategyConfig = "";
        private readonly IConnectionMaster _connectionMaster;
        private ISendManager _sendManager;
        private const string FORM_TYPE = "MULTI_STRATEGY_WINDOW";
        private List<XmlNode> _phrases;
        /// <summary>
        /// Row cap for the grid, read from the alert window's MAX_ALERTS_BEFORE_DELETE setting, or
        /// 1000 when absent. After each batch, StreamingAlertsData drops rows from the end of
        /// _boundList, where the oldest ones are, until the count is back at this value.
        /// </summary>
        private readonly int MAX_ITEMS = XmlHelper.Property(XmlHelper.Node(XmlHelper.Node(GuiEnvironment.XmlConfig, "ALERT_WINDOW"), "MAX_ALERTS_BEFORE_DELETE"), "VALUE", 1000);
        /// <summary>
        /// A column this narrow or narrower counts as collapsed. dataGridView1_ColumnWidthChanged
        /// then fixes row heights, and isVerboseColumnWidthMinimum uses it to decide whether rows
        /// may auto-size.
        /// </summary>
        private const int MIN_COLUMN_WIDTH = 5;
        /// <summary>
        /// Fixed height for the column header row, and for every row whenever a headed column is
        /// collapsed.
        /// </summary>
        private const int DEFAULT_ROW_HEIGHT = 20;
        public static readonly WindowIconCache WindowIconCache = new WindowIconCache("MULTI_STRATEGY");
        /// <summary>
        /// Splitting _config.Columns on this key counts its entries, which gives the number for the
        /// next key. Each append writes a column code and then opens the next key, so the code
        /// fills the value of the key left open at the end. For example,
        /// '&amp;show0=D_Time&amp;show1=' splits into two pieces, and appending
        /// 'D_Symbol&amp;show2=' gives '&amp;show0=D_Time&amp;show1=D_Symbol&amp;show2='.
        /// </summary>
        private static readonly string[] COLUMNS_NUMBERSSPLIT_ON = { "&show" };
        /// <summary>
        /// Header text of the description column. isVerboseColumnWidthMinimum looks for it by
        /// header, and columnCode turns it into the D_Desc code.
        /// </summary>
        private const string VERBOSE_COLUMN_HEADER = "Description";

        /// <summary>
        /// The six speed items in menu order, filled in the constructor. mutualExcludeSpeed walks
        /// them so that only the chosen one stays checked.
        /// </summary>
        private List<ToolStripMenuItem> _speedItems = new List<ToolStripMenuItem>();

        /// <summary>
        /// Last names used by Save As and Save Contents, offered again as the default the next
        /// time. Both are null until the first save.
        /// </summary>
        private string _fileNameSaved = null;
        private string _fileNameSavedContents = null;
        /// <summary>
        /// File name that Save as Default writes into the layout manager's directory.
        /// </summary>
        private const string _defaultFileName = "DEFAULT_MULTI.WTI";

        private List<ColumnInfo> _totalColumns = new List<ColumnInfo>();
        /// <summary>
        /// Column order, widths and visibility. RefreshColumns reads it from the grid before
        /// clearing the columns and passes it back afterwards. It is also saved under COLUMNS and
        /// loaded again by Restore.
        /// </summary>
        private readonly ColumnListState _columnListState = new ColumnListState();

        /// <summary>
        /// Gradient colors per column InternalCode. They are set through a header menu, saved under
        /// COLUMN_COLORS and restored from it, pushed onto the matching ColumnInfo by
        /// ApplyColumnColors, and copied into alert windows opened from a strategy.
        /// </summary>
        private Dictionary<string, GradientInfo> _columnColors = new Dictionary<string, GradientInfo>();
        /// <summary>
        /// TextHeader value each column had before text headers were forced on. Switching text
        /// headers off puts each column back the way it was.
        /// </summary>
        private Dictionary<ColumnInfo, bool> _originallyIcon = new Dictionary<ColumnInfo, bool>();

        /// <summary>
        /// Grid data source, newest alert first. HistoryStatus replaces the instance, so code must
        /// read this field each time rather than keep its own reference.
        /// </summary>
        private BindingList<RowData> _boundList = new BindingList<RowData>();

        /// <summary>
        /// _currentRowData follows the mouse and is cleared when the pointer leaves a cell, so null
        /// at menu opening means the menu was not opened on a row. _mostRecentRowData and
        /// _mostRecentRowIndex keep the last hovered or entered row for the click, key and menu
        /// handlers.
        /// </summary>
        private RowData _currentRowData;
        private RowData _mostRecentRowData;
        private int _mostRecentRowIndex;
        /// <summary>
        /// Distinct rows behind the selected cells. It is rebuilt on each menu opening and filled
        /// only when more than one cell is selected; the Send To menu then works on all of those
        /// rows.
        /// </summary>
        private List<RowData> _selectedRowsList = new List<RowData>();
        private makeSendToContextMenu _sendToContextMenu;
        LayoutManager _layoutManager = LayoutManager.Instance();
        /// <summary>
        /// True while the main menu is open on a row. During that time CellMouseEnter stops
        /// updating the row fields, so menu commands act on the row the menu was opened for. The
        /// Mono scroll step in StreamingAlertsData is also skipped while it is true.
        /// </summary>
        bool symbolSpecificContextMenuOpen = false;
        /// <summary>
        /// Rows waiting while a speed other than Normal is chosen. NewStreamingStrategies fills the
        /// queue and sets QueueFinishTime and QueuePeriod; streamingStrategiesTimer_Tick releases
        /// rows from its front.
        /// </summary>
        private List<RowData> QueuedStreamingStrategies = new List<RowData>();
        private DateTime QueueFinishTime;
        private int QueuePeriod;
        /// <summary>
        /// History rows keyed by alert ID. SortedDictionary keeps IDs in ascending order, a
        /// repeated ID keeps the first row, and HistoryStatus reverses the values so the highest ID
        /// ends up on top.
        /// </summary>
        private SortedDictionary<long, RowData> _historySortedList = new SortedDictionary<long, RowData>();
        HistoryTimeFrame _timeframe;
        /// <summary>
        /// History blocks received but not yet shown. A non-empty list means a display pass is
        /// already posted, which is how HistoryData avoids posting a second one.
        /// </summary>
        private List<List<RowData>> _historyTempList =
            new List<List<RowData>>();
        /// <summary>
        /// Per-batch lists cleared at the start of StreamingAlertsData. They hold the symbols and
        /// spoken texts of rows that passed a repeat filter, and of rows that met no filter. Each
        /// text list goes to _actions.Perform once the batch is inserted.
        /// </summary>
        private List<string>
            _newlyPrecessedList = new List<string>();
        private List<string> _notInRepeatList = new List<string>();

        private List<string> _newlyProcessedListText = new List<string>();
        private List<string> _notInRepeatListText = new List<string>();

        /// <summary>
        /// Window-wide repeat table. The key is the strategy config and symbol, and the value is
        /// the time of the last alert shown. The lookups processNewlyArrivedData uses match on the
        /// symbol alone, so a symbol shown by one strategy is held back for every strategy.
        /// </summary>
        private Dictionary<StrategyStruct, DateTime> _strategyDelayTable =
            new Dictionary<StrategyStruct, DateTime>();

        /// <summary>
        /// Title and menus depend on this mode. The setter rebuilds the title only when the value
        /// actually changes.
        /// </summary>
        private HistoryModeEnum _historyMode = HistoryModeEnum.Live;
        private HistoryModeEnum HistoryMode
        {
            get
            {
                return _historyMode;
            }
            set
            {
                if (_historyMode != value)
                {
                    _historyMode = value;
                    RefreshWindowName();
                }
            }
        }
        /// <summary>
        /// _selectedStrategies is the number of strategies asked for history. HistoryStatus counts
        /// Done reports in Finished and builds the final list when the two are equal.
        /// </summary>
        private int _selectedStrategies = 0;
        public int Finished = 0;
        /// <summary>
        /// Set when history is tried on a demo login. On a demo login, onAccountStatusChanged shows
        /// the marketing panel when either this flag or _currentlyUsingHistory is set.
        /// </summary>
        bool _historyErrorOnDemo = false;
        private bool _currentlyUsingHistory = false;
        /// <summary>
        /// Set when a history block arrives while a display pass is still pending.
        /// DisplayTempHistoryData then waits one more round and shows a larger batch.
        /// </summary>
        bool _historyUpdatedRecently;
        /// <summary>
        /// Window-wide repeat gap in minutes. With 0, any second alert of a stored symbol is held
        /// back until the table is cleared.
        /// </summary>
        int _repeatInterval = 5;
        bool _inNoRepeatMode = false;
        /// <summary>
        /// Window-wide repeat choice kept while history mode forces repeat filtering off. Going
        /// back to Real Time restores it.
        /// </summary>
        bool _previousNoRepeatModeSetting = false;
        bool _textHeaders = false;
        /// <summary>
        /// True until Restore sets it from its argument. While it is true, title changes are copied
        /// to the parent form.
        /// </summary>
        bool _dockPanelMode = true;
        private DataCell.SymbolPlusLayoutType _symbolPlusLayout = DataCell.SymbolPlusLayoutType.Off;

        /// <summary>
        /// Symbol linking channel used when sending symbols out. It is set from the Symbol Linking
        /// submenu and through ISymbolLinkingChannel.
        /// </summary>
        private string _linkChannel = SymbolLinkChannels.DefaultLinkChannel;
        /// <summary>
        /// Setting this only records the value and updates the menu check. The columns pick it up
        /// on the next RefreshColumns.
        /// </summary>
        public bool TextHeaders
        {
            get
            {
                return _textHeaders;
            }
            set
            {
                _textHeaders = value;
                UpdateTextHeadersMenuItem();
            }
        }

        public bool InNoRepeatMode
        {
            get { return _inNoRepeatMode; }
            set { _inNoRepeatMode = value; }
        }

        /// <summary>
        /// Set by Restore so that the first RefreshColumns that finds a symbolplus column uses the
        /// saved width instead of the minimum. That refresh clears the flag again.
        /// </summary>
        bool _restoringLayout = false;

        public ContextMenuStrip MyContextMenuStrip
        {
            get { return contextMenuStrip1; }
        }

        private List<DataGridView> _dataGrids = new List<DataGridView>();
        public List<DataGridView> DataGrids { get { return _dataGrids; } }

        private MultiStrategyConfiguration _config;

        public MultiStrategyConfiguration MultiStrategyConfiguration
        {
            get { return _config; }
            set { _config = value; }
        }

        private bool _isChild;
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

        public Rectangle? ActualSize { get; set; }

        public TIFormType TIFormType
        {
            get { return TIFormType.MultiStrategy; }
        }

        public Action<Form> PreSaveLayoutCode { get; set; }
        public Action<Form, XmlNode> SaveLayoutCode { get; set; }
        public XmlNode RestoredLayout { get; set; }

        /// <summary>
        /// Returns the collaboration string built by the window configuration.
        /// </summary>
        public string GetConfigString()
        {
            return _config.GetCollaborationString();
        }

        private ColumnInfo _strategyNameColumnInfo;

        private string _requestedWindowName;
        public string RequestedWindowName
        {
            get
            {
                return _requestedWindowName;
            }
            set
            {
                // A whitespace-only name becomes null here, so BaseWindowName falls back to the
                // TITLE phrase.
                if (value != null && value.Trim() == "")
                {
                    //  Keep the code and data as simple as possible.
                    value = null;
                }
                // Only a real change rebuilds the title. A rebuilt title also reaches a docked
                // parent's caption through TextChanged.
                if (value != _requestedWindowName)
                {
                    _requestedWindowName = value;
                    RefreshWindowName();
                }
            }
        }

        /// <summary>
        /// The most important part of our current window name.
        /// This does not include the HistoryMode or DemoMode tags.
        /// </summary>
        public string BaseWindowName
        {
            get
            {
                return RequestedWindowName ??
                    XmlHelper.PropertyForCulture(XmlHelper.Node(_phrases, "TITLE"), "TEXT", "***");
            }
        }

        /// <summary>
        /// Builds the title from BaseWindowName plus a mode tag. Live adds the demo disclaimer on a
        /// demo login; loading and done put the HISTORY phrase in front. With HISTORY phrase H,
        /// base name B and LOADING phrase L, loading gives 'H:  B L' and done gives 'H:  B'.
        /// </summary>
        private void RefreshWindowName()
        {
            string newValue = BaseWindowName;
            switch (HistoryMode)
            {
                case HistoryModeEnum.Live:
                    if (_connectionMaster.LoginManager.IsDemo)
                    {
                        newValue += XmlHelper.PropertyForCulture(XmlHelper.Node(XmlHelper.Node(GuiEnvironment.XmlConfig, "COMMON_PHRASES"), "DEMO_DISCLAIMER"), "TEXT", "***");
                    }
                    break;
                case HistoryModeEnum.HistoryLoading:
                    newValue = XmlHelper.PropertyForCulture(XmlHelper.Node(_phrases, "HISTORY"), "TEXT", "***") + ":  " + newValue
                        + " " + XmlHelper.PropertyForCulture(XmlHelper.Node(_phrases, "LOADING"), "TEXT", "***");
                    break;
                case HistoryModeEnum.HistoryDone:
                    newValue = XmlHelper.PropertyForCulture(XmlHelper.Node(_phrases, "HISTORY"), "TEXT", "***") + ":  " + newValue;
                    break;
            }
            Text = newValue;
        }

        /// <summary>
        /// Repaints the grid without rebuilding its columns or rows.
        /// </summary>
        public void RedrawTable()
        {
            dataGridView1.Invalidate();
        }

        /// <summary>
        /// _config, _actions, _symbolLinking, the strategy name column and _phrases are set before
        /// InitializeComponent. The phrases are also needed before CultureChanged, which reads them
        /// for every menu text. _speedItems must be filled before any speed method runs, since
        /// mutualExcludeSpeed walks it. RegisterLayout calls Restore, which calls those methods,
        /// only after this constructor returns.
        /// </summary>
        public MultiStrategy(IConnectionMaster connectionMaster)
        {
            _limitedMode = GuiEnvironment.LimitedMode;

            _connectionMaster = connectionMaster;
            _sendManager = _connectionMaster.SendManager;

            _config = new MultiStrategyConfiguration(this, _connectionMaster);
            _actions = new Actions(this);
            _symbolLinking = new SymbolLinking(this);
            _strategyNameColumnInfo = new ColumnInfo(XmlHelper.Node(XmlHelper.Node(XmlHelper.Node(GuiEnvironment.XmlConfig, FORM_TYPE), "COLUMNS"), "STRATEGY_NAME"), FORM_TYPE);
            _phrases = XmlHelper.Node(XmlHelper.Node(GuiEnvironment.XmlConfig, FORM_TYPE), "PHRASES");
            InitializeComponent();

            _dataGrids.Add(dataGridView1);
            // With Fill sizing the grid spreads the columns itself, and
            // dataGridView1_ColumnWidthChanged then leaves row sizing alone.
            if (GuiEnvironment.autosizeColumns)
            {
                dataGridView1.AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill;
            }

            dataGridView1.DoubleBufferedDatagrid(true);
            saveToCloudToolStripMenuItem.Image = SaveToCloud.WindowIconCache.MenuImage;

            lblMessage.Text = XmlHelper.PropertyForCulture(XmlHelper.Node(_phrases, "IN_DEMO"), "TEXT", "***");
            linkLabel.Text = "Click here to subscribe.";
            // The link carries its target in LinkData; linkLabel_LinkClicked starts a process with
            // that string.
            LinkLabel.Link newLink = new LinkLabel.Link();
            newLink.LinkData = "https://www.vendor.example/login/?newaccount=1";
            linkLabel.Links.Add(newLink);
            lblGoBack.Text = XmlHelper.PropertyForCulture(XmlHelper.Node(_phrases, "GO_BACK"), "TEXT", "***");

            if (!IsHandleCreated)
            {
                // There are a lot of events that can only be triggered after this is called.
                // However, there are a couple of things that use Invoke before the form is
                // shown.  If I can remove those things, I can remove this.
                CreateHandle();
            }

            //We had a problem with the data grid when we were doing a lot of restores.
            //This fixed it.
            this.dataGridView1.DataError += new DataGridViewDataErrorEventHandler(dataGridView1_DataError);

            // The grid shows whatever list this field holds. HistoryStatus swaps in a new list,
            // and resetGrid, SetConfigHistory and SetConfigStreaming bind the field again.
            dataGridView1.DataSource = _boundList;
            // Mono raises no RowsAdded for the bound list's rows: a row takes its strategy's style when it is painted.
            dataGridView1.RowPrePaint += (sender, e) => { DataGridViewRow row = dataGridView1.Rows[e.RowIndex]; if ((row.DataBoundItem as RowData)?.GetAsObject(typeof(DataWatcher)) is DataWatcher watcher && row.DefaultCellStyle != watcher.Style) StyleRow(row); };
            dataGridView1.ColumnHeadersHeight = DEFAULT_ROW_HEIGHT;
            dataGridView1.ClearSelection();

            WindowIconCache.SetIcon(this, false);

            CultureChanged();
            // The time frame dialog gets this window as its owner.
            // timeFrameToolStripMenuItem_Click shows it, and RefreshNow asks it to load its
            // settings again.
            _timeframe = new HistoryTimeFrame(_connectionMaster, null, this);

            // Shared static handler. MultiStrategy_FormClosed detaches it when the window closes.
            graphicalIndicatorToolStripMenuItem.Click += Column.GraphicsMenuItemCallback;

            _speedItems.Add(slowestToolStripMenuItem);
            _speedItems.Add(slowToolStripMenuItem);
            _speedItems.Add(normalToolStripMenuItem);
            _speedItems.Add(fastToolStripMenuItem);
            _speedItems.Add(fasterToolStripMenuItem);
            _speedItems.Add(fastestToolStripMenuItem);

            ((IDemoMode)this).OnDemoModeChanged();
            _config.add();
            hideWelcomeLabel();
            setGridLines();
            chooseRowSelect();
            selectTheFont();
            // Extra items registered for every window type, or for this one, are cloned into the
            // main menu, along with their submenus.
            AddExtraMenuItems(GuiEnvironment.GetExtraMenuItems().Where(x => x.TIFormType == TIFormType.All || x.TIFormType == TIFormType.MultiStrategy).ToList(), contextMenuStrip1.Items);
            SetSnapToGrid(GuiEnvironment.SnapToGrid);
        }

        /// <summary>
        /// Handling the event keeps the grid from showing its default error dialog, and setting
        /// ThrowException to false keeps the exception from being rethrown.
        /// </summary>
        private void dataGridView1_DataError(object sender, DataGridViewDataErrorEventArgs anError)
        {
            anError.ThrowException = false;
        }

        private void AddExtraMenuItems(List<TIToolStripMenuItem> menuItems, ToolStripItemCollection into)
        {
            foreach (var menuItem in menuItems)
            {
                AddExtraMenuItem(menuItem, into);
            }
        }

        /// <summary>
        /// Clones the template so each window gets its own item and Click handler. It then repeats
        /// for each child of the template, adding the clones under the new item.
        /// </summary>
        private void AddExtraMenuItem(TIToolStripMenuItem menuItemTemplate, ToolStripItemCollection into)
        {
            TIToolStripMenuItem menuItem = menuItemTemplate.Clone();
            menuItem.Click += menuItem_Click;
            into.Add(menuItem);
            if (menuItemTemplate.HasDropDownItems)
            {
                AddExtraMenuItems(menuItemTemplate.DropDownItems.Cast<TIToolStripMenuItem>().ToList(), menuItem.DropDownItems);
            }
        }

        /// <summary>
        /// Extra items get the last hovered or entered row just before their own click code runs,
        /// so they act on the row the user pointed at.
        /// </summary>
        private void menuItem_Click(object sender, EventArgs e)
        {
            TIToolStripMenuItem menuItem = sender as TIToolStripMenuItem;
            if (menuItem != null)
            {
                menuItem.RowData = _mostRecentRowData;
                menuItem.ClickedCode(menuItem, this);
            }
        }

        /// <summary>
        /// Only top-level TIToolStripMenuItem entries marked IsSymbolSpecific are touched. An empty
        /// symbol changes only visibility and leaves the items' Symbol and RowData as they were.
        /// </summary>
        private void ToggleSymbolSpecificMenuItems(bool symbolSpecific, string symbol = "")
        {
            foreach (TIToolStripMenuItem menuItem in contextMenuStrip1.Items.OfType<TIToolStripMenuItem>().Where(x => x.IsSymbolSpecific))
            {
                if (symbol != "")
                {
                    menuItem.Symbol = symbol;
                    menuItem.RowData = _currentRowData;
                }
                menuItem.Visible = symbolSpecific;
            }
        }

        /// <summary>
        /// Row height depends on the symbol plus layout. RefreshColumns then rebuilds the columns
        /// so headers and cells take the new font.
        /// </summary>
        public void selectTheFont()
        {
            Font = GuiEnvironment.FontSettings;
            contextMenuStrip1.Font = GuiEnvironment.FontSettings;
            dataGridView1.SetRowHeight(_symbolPlusLayout);
            RefreshColumns();
        }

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

        void IDemoMode.OnDemoModeChanged()
        {
            saveToCloudToolStripMenuItem.Enabled = !_connectionMaster.LoginManager.IsDemo;
            RefreshWindowName();
        }

        /// <summary>
        /// Rebuilds culture-dependent texts. The strategy name column is recreated so its header
        /// follows the culture. A phrase of '---' hides its item instead of naming it, and these
        /// checks only ever set Visible to false. Columns and title are rebuilt last so they use
        /// the new texts.
        /// </summary>
        public void CultureChanged()
        {
            _strategyNameColumnInfo = new ColumnInfo(XmlHelper.Node(XmlHelper.Node(XmlHelper.Node(GuiEnvironment.XmlConfig, FORM_TYPE), "COLUMNS"), "STRATEGY_NAME"), FORM_TYPE);
            clearToolStripMenuItem.Text = XmlHelper.PropertyForCulture(XmlHelper.Node(_phrases, "CLEAR"), "TEXT", "***");
            columnsToolStripMenuItem.Text = XmlHelper.PropertyForCulture(XmlHelper.Node(_phrases, "COLUMNS"), "TEXT", "***");
            saveContentsToolStripMenuItem.Text = XmlHelper.PropertyForCulture(XmlHelper.Node(_phrases, "SAVE_CONTENTS"), "TEXT", "***");
            windowNameToolStripMenuItem.Text = XmlHelper.PropertyForCulture(XmlHelper.Node(_phrases, "WINDOW_NAME"), "TEXT", "***");
            saveDefaultToolStripMenuItem.Text = XmlHelper.PropertyForCulture(XmlHelper.Node(_phrases, "SAVE_AS_DEFAULT"), "TEXT", "***");
            actionsToollStripMenuItem.Text = XmlHelper.PropertyForCulture(XmlHelper.Node(_phrases, "ACTIONS"), "TEXT", "***");
            duplicateToolStripMenuItem.Text = XmlHelper.PropertyForCulture(XmlHelper.Node(_phrases, "DUPLICATE"), "TEXT", "***");
            saveAsToolStripMenuItem.Text = XmlHelper.PropertyForCulture(XmlHelper.Node(_phrases, "SAVE_AS"), "TEXT", "***");
            graphicalIndicatorToolStripMenuItem.Text = XmlHelper.PropertyForCulture(XmlHelper.Node(_phrases, "GRAPHICAL_INDICATOR"), "TEXT", "***");
            strategiesToolStripMenuItem.Text = XmlHelper.PropertyForCulture(XmlHelper.Node(_phrases, "STRATEGIES"), "TEXT", "***");
            deleteAllToolStripMenuItem.Text = XmlHelper.PropertyForCulture(XmlHelper.Node(_phrases, "DELETE_ALL"), "TEXT", "***");
            collaborateAllToolStripMenuItem.Text = XmlHelper.PropertyForCulture(XmlHelper.Node(_phrases, "COLLABORATE_ALL"), "TEXT", "***");
            historyToolStripMenuItem.Text = XmlHelper.PropertyForCulture(XmlHelper.Node(_phrases, "HISTORY"), "TEXT", "***");
            realTimeToolStripMenuItem.Text = XmlHelper.PropertyForCulture(XmlHelper.Node(_phrases, "REAL_TIME"), "TEXT", "***");
            timeFrameToolStripMenuItem.Text = XmlHelper.PropertyForCulture(XmlHelper.Node(_phrases, "TIME_FRAME"), "TEXT", "***");
            allToolStripMenuItem.Text = XmlHelper.PropertyForCulture(XmlHelper.Node(_phrases, "ALL"), "TEXT", "***");
            dontRepeatToolStripMenuItem.Text = XmlHelper.PropertyForCulture(XmlHelper.Node(_phrases, "NO_REPEAT"), "TEXT", "***");
            speedToolstripMenuItem.Text = XmlHelper.PropertyForCulture(XmlHelper.Node(_phrases, "SPEED"), "TEXT", "***");
            slowestToolStripMenuItem.Text = XmlHelper.PropertyForCulture(XmlHelper.Node(_phrases, "SLOWEST"), "TEXT", "***");
            slowToolStripMenuItem.Text = XmlHelper.PropertyForCulture(XmlHelper.Node(_phrases, "SLOW"), "TEXT", "***");
            normalToolStripMenuItem.Text = XmlHelper.PropertyForCulture(XmlHelper.Node(_phrases, "NORMAL"), "TEXT", "***");
            fastToolStripMenuItem.Text = XmlHelper.PropertyForCulture(XmlHelper.Node(_phrases, "FAST"), "TEXT", "***");
            fasterToolStripMenuItem.Text = XmlHelper.PropertyForCulture(XmlHelper.Node(_phrases, "FASTER"), "TEXT", "***");
            fastestToolStripMenuItem.Text = XmlHelper.PropertyForCulture(XmlHelper.Node(_phrases, "FASTEST"), "TEXT", "***");
            if (XmlHelper.PropertyForCulture(XmlHelper.Node(_phrases, "SAVE_TO_CLOUD"), "TEXT", "***") == "---")
            {
                //Hide "Save to Cloud" if there is no text for it.
                saveToCloudToolStripMenuItem.Visible = false;
            }
            else
            {
                saveToCloudToolStripMenuItem.Text = XmlHelper.PropertyForCulture(XmlHelper.Node(_phrases, "SAVE_TO_CLOUD"), "TEXT", "***");
            }
            if (XmlHelper.PropertyForCulture(XmlHelper.Node(_phrases, "SMALL_BORDERS"), "TEXT", "***") == "---")
            {
                smallBordersToolStripMenuItem.Visible = false;
            }
            else
            {
                smallBordersToolStripMenuItem.Text = XmlHelper.PropertyForCulture(XmlHelper.Node(_phrases, "SMALL_BORDERS"), "TEXT", "***");
            }
            getAlertHelpStripMenuItem.Visible = false;
            lblWelcome.Text = XmlHelper.PropertyForCulture(XmlHelper.Node(_phrases, "NO_STRATEGIES"), "TEXT", "***");

            RefreshColumns();
            dataGridView1.Invalidate();

            RefreshWindowName();
        }

        /// <summary>
        /// Rebuilds every grid column from Columns. Columns is null until a strategy's first config
        /// event, so nothing happens before then. The current column state is read first and passed
        /// back once the new columns exist, so order and widths survive the rebuild. Only columns
        /// whose InternalCode appears in _config.Columns are added, after an optional strategy name
        /// column at index 0. Column colors and row styles are applied at the end so they reach the
        /// new columns.
        /// </summary>
        public void RefreshColumns()
        {
            if (Columns != null)
            {
                int defaultWidth = 0;
                _columnListState.LoadFrom(dataGridView1);
                dataGridView1.RowTemplate.DefaultCellStyle.Padding = new Padding(0);
                dataGridView1.SetRowHeight(_symbolPlusLayout);
                dataGridView1.EnableHeadersVisualStyles = false;

                // Clear out the columns before creating new ones.
                dataGridView1.Columns.Clear();

                // Both checks are substring tests on the column string. Any 'D_' anywhere, as in
                // '&show0=D_Time', counts as configured; only a string with neither gets the three
                // default columns.
                if (!_config.Columns.Contains("D_") && !_config.Columns.Contains("StrategyName"))
                {
                    AddDefaultColumns();
                }

                //Add a column for STRATEGY_NAME if exists
                if (_config.Columns.Contains("StrategyName"))
                {
                    // Added before the loop so it sits at index 0, which is why the next lines can
                    // name and style Columns[0].
                    dataGridView1.Columns.Add(DataCell.GetColumn(
                        _strategyNameColumnInfo, _connectionMaster, this, new StrategyNameCell(), false, null, null, _symbolPlusLayout));
                    dataGridView1.Columns[0].Name = "Strategies";
                    dataGridView1.Columns[0].CellTemplate.Style.WrapMode = DataGridViewTriState.True;
                }

                foreach (ColumnInfo x in Columns)
                {
                    _totalColumns.Add(x);
                }
                _totalColumns.Add(_strategyNameColumnInfo);
                foreach (ColumnInfo x in Columns)
                {
                    x.UseEmptyColor = false;
                    DataGridViewCell cell = null;
                    // Alert quality, alert type and description columns get their own cell types,
                    // chosen by format or by code. Every other column passes a null cell to
                    // DataCell.GetColumn.
                    if (x.Format == "alert quality" || x.InternalCode == "D_Quality")
                    {
                        cell = new AlertQualityCell(x, _connectionMaster);
                    }
                    else if (x.Format == "i" || x.InternalCode == "D_Type")
                    {
                        cell = new AlertTypeCell();
                    }
                    //Set description column width to 75% of preferredWidth
                    else if (x.InternalCode == "D_Desc")
                    {
                        cell = new DescriptionCell(x, _connectionMaster, new DescriptionFormatter());
                        cell.Style.WrapMode = DataGridViewTriState.True;
                        // defaultWidth is later given to grid column 0, whatever that column is.
                        // With a PreferredWidth of 200 it becomes 150, and it stays 0 when no
                        // D_Desc column was seen.
                        defaultWidth = (int)(x.PreferredWidth * 0.75);
                    }
                    // When text headers are on, the column's own TextHeader value is stored once
                    // before being forced to true. When they are off, a stored value is put back,
                    // so toggling twice returns every column to its first state.
                    if (_textHeaders)
                    {
                        if (!_originallyIcon.ContainsKey(x))
                        {
                            _originallyIcon.Add(x, x.TextHeader);
                        }
                        x.TextHeader = true;
                    }
                    else if (_originallyIcon.ContainsKey(x))
                    {
                        x.TextHeader = _originallyIcon[x];
                    }
                    var options = DataCell.GetColumn(x, _connectionMaster, this, cell, false, null, null, _symbolPlusLayout);
                    if (_textHeaders)
                    {
                        options.HeaderCell.Style.WrapMode = DataGridViewTriState.True;
                    }
                    // Numeric columns get a header menu with a color chooser, and the symbolplus
                    // column gets a menu for its layout. Only numeric header menus get the Opening
                    // handler that applies the window font and limited mode.
                    if (x.IsNumeric() || x.Format == "symbolplus")
                    {
                        options.HeaderCell.ContextMenuStrip = BuildColumnContextMenu(x);
                        if (x.IsNumeric())
                        {
                            options.HeaderCell.ContextMenuStrip.Opening += ContextMenuStrip_Opening;
                        }
                    }
                    // Another substring test: a column is shown when its InternalCode occurs
                    // anywhere in _config.Columns.
                    if (_config.Columns.Contains(x.InternalCode))
                    {
                        dataGridView1.Columns.Add(options);
                    }
                }

                // SaveTo runs only when at least one column was added, right after the first
                // column's width is set.
                if (dataGridView1.ColumnCount > 0)
                {
                    dataGridView1.Columns[0].Width = defaultWidth;
                    _columnListState.SaveTo(dataGridView1, FORM_TYPE);
                }

                // Every grid column is cast to Column, so each must come from DataCell.GetColumn.
                // The symbolplus column's minimum width comes from a fresh template built with the
                // current layout.
                Column symbolColumn = dataGridView1.Columns.Cast<Column>().FirstOrDefault(gridColumn => gridColumn.ColumnInfo.Format == "symbolplus");
                if (symbolColumn != null)
                {
                    Column columnTemplate = DataCell.GetColumn(symbolColumn.ColumnInfo, _connectionMaster, this, null, false, null, null, _symbolPlusLayout);
                    dataGridView1.Columns[symbolColumn.Index].MinimumWidth = columnTemplate.MinimumWidth;
                    // Outside a restore, the column is set to its minimum width. During a restore,
                    // the saved width is used unless the state returns -1 for no entry, and the
                    // flag is cleared so later rebuilds go back to the minimum.
                    if (!_restoringLayout)
                    {
                        dataGridView1.Columns[symbolColumn.Index].Width = columnTemplate.MinimumWidth;
                    }
                    else
                    {
                        int stateWidth = _columnListState.GetColumnStateWidth(symbolColumn.ColumnInfo.InternalCode);
                        if (stateWidth != -1)
                        {
                            dataGridView1.Columns[symbolColumn.Index].Width = stateWidth;
                        }
                        _restoringLayout = false;
                    }
                }

                ApplyColumnColors();
                StyleAllRows();
            }
        }

        /// <summary>
        /// Header menus are built once per column rebuild, so the font is applied on each opening
        /// to follow later font changes.
        /// </summary>
        private void ContextMenuStrip_Opening(object sender, CancelEventArgs e)
        {
            ContextMenuStrip cms = sender as ContextMenuStrip;
            if (cms != null)
            {
                cms.Font = Font;
                GuiEnvironment.EnforceLimitedMode(cms);
            }
        }

        /// <summary>
        /// A symbolplus column gets a 'Symbol Plus' item whose submenu is filled on each opening.
        /// Any other column gets a color chooser item that carries the column's ColumnInfo for
        /// colorColumnMenuItem_Click.
        /// </summary>
        private ContextMenuStrip BuildColumnContextMenu(ColumnInfo columnInfo)
        {
            var contextMenu = new ContextMenuStrip();
            if (columnInfo.Format == "symbolplus")
            {
                var symbolPlusMenuItem = new ToolStripMenuItem("Symbol Plus");
                symbolPlusMenuItem.Font = GuiEnvironment.FontSettings;

                symbolPlusMenuItem.DropDownOpening += SymbolPlusMenuItem_DropDownOpening;
                symbolPlusMenuItem.Checked = _symbolPlusLayout != DataCell.SymbolPlusLayoutType.Off;
                // Clicking the parent item toggles the layout through its children. The 'is var'
                // tests always match, so the branch depends only on Checked. When it is checked,
                // the checked child is clicked, and that child's handler sets the layout to Off;
                // otherwise 'Normal' is clicked and becomes the layout. Children exist only after
                // the submenu has opened once; before that, both lookups return null and nothing
                // happens.
                symbolPlusMenuItem.Click += (object sender, EventArgs e) =>
                {
                    if (symbolPlusMenuItem.Checked &&
                        symbolPlusMenuItem.DropDownItems.Cast<ToolStripMenuItem>().ToList().FirstOrDefault(item => item.Checked) is var layoutItem)
                    {
                        layoutItem?.PerformClick();
                    }
                    else if (symbolPlusMenuItem.DropDownItems.Cast<ToolStripMenuItem>().ToList().FirstOrDefault(item => item.Text == "Normal") is var defaultItem)
                    {
                        defaultItem?.PerformClick();
                    }
                };
                contextMenu.Items.Add(symbolPlusMenuItem);
            }
            else
            {
                TIContentMenuItem colorChooser = new TIContentMenuItem(columnInfo.InternalCode, "Custom Colors for " + columnInfo.Description, columnInfo);
                colorChooser.Click += colorColumnMenuItem_Click;
                colorChooser.Image = TopListColorChooser.WindowIconCache.MenuImage;
                contextMenu.Items.Add(colorChooser);
            }
            return contextMenu;
        }

        /// <summary>
        /// Rebuilds the four layout items on every opening, so the check mark follows
        /// _symbolPlusLayout even when code has changed it. Clicking an unchecked item selects its
        /// layout, and clicking the checked one sets Off. Either way, RefreshColumns rebuilds the
        /// columns and their header menus with the new layout.
        /// </summary>
        private void SymbolPlusMenuItem_DropDownOpening(object sender, EventArgs e)
        {
            if (sender is ToolStripMenuItem menuItem)
            {
                menuItem.DropDownItems.Clear();
                var normalItem = new ToolStripMenuItem("Normal");
                normalItem.Click += (object a, EventArgs b) =>
                {
                    if (!normalItem.Checked)
                    {
                        dataGridView1.SetSymbolPlusLayout(DataCell.SymbolPlusLayoutType.Normal);
                        _symbolPlusLayout = DataCell.SymbolPlusLayoutType.Normal;
                    }
                    else
                    {
                        dataGridView1.SetSymbolPlusLayout(DataCell.SymbolPlusLayoutType.Off);
                        _symbolPlusLayout = DataCell.SymbolPlusLayoutType.Off;
                    }
                    RefreshColumns();
                };
                var logoOnlyItem = new ToolStripMenuItem("Logo Only");
                logoOnlyItem.Click += (object a, EventArgs b) =>
                {
                    if (!logoOnlyItem.Checked)
                    {
                        dataGridView1.SetSymbolPlusLayout(DataCell.SymbolPlusLayoutType.LogoOnly);
                        _symbolPlusLayout = DataCell.SymbolPlusLayoutType.LogoOnly;
                    }
                    else
                    {
                        dataGridView1.SetSymbolPlusLayout(DataCell.SymbolPlusLayoutType.Off);
                        _symbolPlusLayout = DataCell.SymbolPlusLayoutType.Off;
                    }
                    RefreshColumns();
                };
                var noLogoItem = new ToolStripMenuItem("No Logo");
                noLogoItem.Click += (object a, EventArgs b) =>
                {
                    if (!noLogoItem.Checked)
                    {
                        dataGridView1.SetSymbolPlusLayout(DataCell.SymbolPlusLayoutType.NoLogo);
                        _symbolPlusLayout = DataCell.SymbolPlusLayoutType.NoLogo;
                    }
                    else
                    {
                        dataGridView1.SetSymbolPlusLayout(DataCell.SymbolPlusLayoutType.Off);
                        _symbolPlusLayout = DataCell.SymbolPlusLayoutType.Off;
                    }
                    RefreshColumns();
                };
                var symbolLogoItem = new ToolStripMenuItem("Symbol/Logo");
                symbolLogoItem.Click += (object a, EventArgs b) =>
                {
                    if (!symbolLogoItem.Checked)
                    {
                        dataGridView1.SetSymbolPlusLayout(DataCell.SymbolPlusLayoutType.SymbolLogo);
                        _symbolPlusLayout = DataCell.SymbolPlusLayoutType.SymbolLogo;
                    }
                    else
                    {
                        dataGridView1.SetSymbolPlusLayout(DataCell.SymbolPlusLayoutType.Off);
                        _symbolPlusLayout = DataCell.SymbolPlusLayoutType.Off;
                    }
                    RefreshColumns();
                };

                // setup menu item checked state in case selection via code
                if (_symbolPlusLayout == DataCell.SymbolPlusLayoutType.Normal)
                {
                    normalItem.Checked = true;
                }
                else if (_symbolPlusLayout == DataCell.SymbolPlusLayoutType.LogoOnly)
                {
                    logoOnlyItem.Checked = true;
                }
                else if (_symbolPlusLayout == DataCell.SymbolPlusLayoutType.NoLogo)
                {
                    noLogoItem.Checked = true;
                }
                else if (_symbolPlusLayout == DataCell.SymbolPlusLayoutType.SymbolLogo)
                {
                    symbolLogoItem.Checked = true;
                }

                menuItem.DropDownItems.Add(normalItem);
                menuItem.DropDownItems.Add(logoOnlyItem);
                menuItem.DropDownItems.Add(noLogoItem);
                menuItem.DropDownItems.Add(symbolLogoItem);
            }
        }

        /// <summary>
        /// Starts the chooser from this column's stored gradient, or from a new one if none is
        /// stored. Only OK stores the chosen gradient, writes it onto the column and restyles the
        /// rows. The chooser window is disposed either way.
        /// </summary>
        private void colorColumnMenuItem_Click(object sender, EventArgs e)
        {
            TIContentMenuItem columnMenuItem = sender as TIContentMenuItem;
            if (columnMenuItem != null)
            {
                ColumnInfo columnInfo = columnMenuItem.ColumnInfo;
                GradientColorChooser colorChooser = new GradientColorChooser();
                GradientInfo info = new GradientInfo();
                if (_columnColors.ContainsKey(columnInfo.InternalCode))
                {
                    info = _columnColors[columnInfo.InternalCode];
                }
                colorChooser.GradientInfo = info;
                TopListColorChooser columnColorChooser = new TopListColorChooser(_connectionMaster, false);
                columnColorChooser.LimitToColumn(columnInfo);
                columnColorChooser.GradientColorChooser = colorChooser;
                columnColorChooser.ShowDialog();
                if (columnColorChooser.DialogResult == DialogResult.OK)
                {
                    if (_columnColors.ContainsKey(columnInfo.InternalCode))
                    {
                        _columnColors[columnInfo.InternalCode] = colorChooser.GradientInfo;
                    }
                    else
                    {
                        _columnColors.Add(columnInfo.InternalCode, colorChooser.GradientInfo);
                    }
                    columnInfo.GradientInfo = colorChooser.GradientInfo;
                    StyleAllRows();
                }
                columnColorChooser.Dispose();
            }
        }

        /// <summary>
        /// Run during Restore. It adds to _config.Columns every column that the saved state shows
        /// as visible but the string lacks. The current state is written into a scratch XML node so
        /// each column's CODE and VISIBLE can be read. For example, with
        /// '&amp;show0=D_Time&amp;show1=' and a visible saved 'Symbol' entry, 'D_Symbol&amp;show2='
        /// is appended.
        /// </summary>
        public void AddSpecialColumns()
        {
            XmlDocument doc = new XmlDocument();
            doc.LoadXml("<temp></temp>");
            XmlNode tempNode = XmlHelper.NewNode(doc.SelectSingleNode("temp"), "COLUMNS");
            _columnListState.SaveTo(tempNode);
            XmlNode state = XmlHelper.Node(tempNode, "STATE");
            string columnList = _config.Columns;

            int currentCount = _config.Columns.Split(COLUMNS_NUMBERSSPLIT_ON, StringSplitOptions.RemoveEmptyEntries).Length;
            // Each saved entry is first checked by substring against the column string. The
            // description entry is skipped when D_Desc is present. Then the raw STATE XML text is
            // checked before its nodes are walked for an exact CODE match with VISIBLE set to '1'.
            foreach (string str in _columnListState._columnOrder)
            {
                if (!_config.Columns.Contains(str))
                {
                    if (!(str == VERBOSE_COLUMN_HEADER && _config.Columns.Contains(columnCode(str))))
                    {
                        if (state.InnerXml.Contains(str))
                        {
                            foreach (XmlNode node in state)
                            {
                                if (str == XmlHelper.Property(node, "CODE", "") &&
                                    XmlHelper.Property(node, "VISIBLE", "0") == "1")
                                {
                                    columnList = columnList + columnCode(str) + "&show" + currentCount.ToString() + "=";
                                    currentCount++;
                                    break;
                                }
                            }
                        }
                    }
                }
            }
            if (_columnListState._columnOrder.Count == 0)
            {
                //Include these defaults at least if the _columnListState.SaveTo didn't work as expected...
                columnList = columnList + "D_Symbol" + "&show" + currentCount.ToString() + "=";
                currentCount++;
                columnList = columnList + "D_Time" + "&show" + currentCount.ToString() + "=";
                currentCount++;
                columnList = columnList + "StrategyName" + "&show" + currentCount.ToString() + "=";
                currentCount++;
            }
            // The merged string replaces the old one; RefreshColumns reads it to decide which
            // columns to show.
            _config.Columns = columnList;
        }

        /// <summary>
        /// Appends symbol, time and strategy name, numbering the keys from the current entry count.
        /// From '&amp;show0=D_Desc&amp;show1=' the count is 2, which gives
        /// '&amp;show0=D_Desc&amp;show1=D_Symbol&amp;show2=D_Time&amp;show3=StrategyName&amp;show4='.
        /// </summary>
        private void AddDefaultColumns()
        {
            int i = _config.Columns.Split(COLUMNS_NUMBERSSPLIT_ON, StringSplitOptions.RemoveEmptyEntries).Length;
            _config.Columns += "D_Symbol&show" + i.ToString() + "=";
            i++;
            _config.Columns += "D_Time&show" + i.ToString() + "=";
            i++;
            _config.Columns += "StrategyName&show" + i.ToString() + "=";
        }

        /// <summary>
        /// Maps saved column names to column codes. Type, Time and Symbol gain the D_ prefix and
        /// the description header becomes D_Desc. Any other name, StrategyName and Quality
        /// included, comes back unchanged.
        /// </summary>
        private string columnCode(string col)
        {
            string code = col;
            if (col == "Type")
                code = "D_Type";
            else if (code == "Time")
                code = "D_Time";
            else if (code == "Symbol")
                code = "D_Symbol";
            else if (code == "StrategyName")
                code = "StrategyName";
            else if (code == VERBOSE_COLUMN_HEADER)
                code = "D_Desc";
            else if (code == "Quality")
                code = "Quality";
            return code;
        }

        /// <summary>
        /// Rebuilds the columns only when the list really differs, since every strategy's config
        /// event calls this with the server's columns.
        /// </summary>
        private void InstallNewColumns(IList<ColumnInfo> newColumns)
        {
            if (!ColumnInfo.Equal(newColumns, Columns))
            {
                Columns = newColumns;
                RefreshColumns();
            }
        }

        /// <summary>
        /// Row auto-sizing is turned off while styles are set, so each change does not trigger a
        /// resize. It comes back only when the description column is not collapsed and no symbol
        /// plus layout is active; for that layout, RefreshColumns sizes rows through SetRowHeight.
        /// </summary>
        private void StyleAllRows()
        {
            dataGridView1.AutoSizeRowsMode = DataGridViewAutoSizeRowsMode.None;
            foreach (DataGridViewRow row in dataGridView1.Rows)
            {
                StyleRow(row);
            }
            if (!isVerboseColumnWidthMinimum() && _symbolPlusLayout == DataCell.SymbolPlusLayoutType.Off)
            {
                dataGridView1.AutoSizeRowsMode = DataGridViewAutoSizeRowsMode.AllCells;
            }
        }

        /// <summary>
        /// Gives the row its strategy's style, the same object the RowPrePaint handler compares
        /// against. Clearing the alignment lets each cell take the alignment of its column. The row
        /// must be bound to a RowData that carries a DataWatcher.
        /// </summary>
        private void StyleRow(DataGridViewRow row)
        {
            RowData rowData = (RowData)row.DataBoundItem;
            row.DefaultCellStyle = (rowData.GetAsObject(typeof(DataWatcher)) as DataWatcher).Style;
            row.DefaultCellStyle.Alignment = DataGridViewContentAlignment.NotSet;
        }

        /// <summary>
        /// Sizes every column to fit its content once, without changing the sizing mode.
        /// </summary>
        private void resizeColumns_Click(object sender, EventArgs e)
        {
            GuiEnvironment.RecordUseCase("MultiStrat.RightClick.ResizeColumns", _sendManager);
            dataGridView1.AutoResizeColumns();
        }

        private void smallBordersToolStripMenuItem_Click(object sender, EventArgs e)
        {
            setBorders();
        }

        /// <summary>
        /// A checked Small Borders item gives the thinner tool-window frame; otherwise the window
        /// gets the normal sizable frame.
        /// </summary>
        private void setBorders()
        {
            if (smallBordersToolStripMenuItem.Checked)
            {
                FormBorderStyle = FormBorderStyle.SizableToolWindow;
            }
            else
            {
                FormBorderStyle = FormBorderStyle.Sizable;
            }
        }

        /// <summary>
        /// Window-wide repeat setting. On OK, every strategy's own repeat filter is switched off
        /// and emptied first, so the window and per-strategy settings do not both apply afterwards.
        /// The window mode and interval are then stored, and SetConfigStreaming clears the grid and
        /// restarts every strategy, so the filter starts from an empty table.
        /// </summary>
        private void dontRepeatToolStripMenuItem_Click(object sender, EventArgs e)
        {
            using (NoRepeat noRepeat = new NoRepeat(_inNoRepeatMode, _repeatInterval, 1))
            {
                if (noRepeat.ShowDialog() == DialogResult.OK)
                {
                    foreach (DataWatcher eachStrategy in _config.Strategies)
                    {
                        eachStrategy.InNoRepeatMode = false;
                        eachStrategy.StrategyDelayTable.Clear();
                        eachStrategy.PreviousNoRepeatModeSetting = false;
                    }

                    if (noRepeat.SymbolDelayOptionChecked)
                    {
                        dontRepeatToolStripMenuItem.Checked = true;
                        _inNoRepeatMode = true;
                        _previousNoRepeatModeSetting = true;
                        _strategyDelayTable.Clear();
                        _repeatInterval = noRepeat.TimeDelay;
                        SetConfigStreaming();
                    }
                    else
                    {
                        dontRepeatToolStripMenuItem.Checked = false;
                        _previousNoRepeatModeSetting = false;
                        _inNoRepeatMode = false;
                        _strategyDelayTable.Clear();
                        SetConfigStreaming();
                    }
                }
            }
        }

        /// <summary>
        /// Decides whether a row passes the repeat filter, and records it for the actions when it
        /// does. With the window filter on, the first alert of a symbol is stored with its time. A
        /// later one passes only when at least _repeatInterval whole minutes separate them, and it
        /// then replaces the stored entry. With interval 5, an alert shown at 10:00 holds back one
        /// at 10:04:59, since the cast truncates to 4, but passes one at 10:05. Otherwise the row's
        /// watcher applies the same rule with its own table and interval.
        /// </summary>
        private bool processNewlyArrivedData(RowData rowData)
        {
            string symbol = CommonAlertFields.GetSymbol(rowData, "");
            string strategy = (rowData.GetAsObject(typeof(DataWatcher)) as DataWatcher).Config;
            DateTime currentTime = (DateTime)CommonAlertFields.GetTime(rowData);
            if (_inNoRepeatMode)
            {
                if (!isSymbolPresent(symbol))
                {
                    _strategyDelayTable.Add(new StrategyStruct(strategy, symbol), currentTime);
                }
                else
                {
                    if (_repeatInterval == 0)
                    {
                        return false;
                    }
                    DateTime prevTime = fetchStoredDictionaryTime(symbol);
                    TimeSpan ts = currentTime.Subtract(prevTime);

                    // Math.Abs also lets an alert stamped earlier than the stored one pass once
                    // the gap is large enough.
                    if (Math.Abs((int)ts.TotalMinutes) >= _repeatInterval)
                    {
                        removeStrategyStruct(symbol);
                        _strategyDelayTable.Add(new StrategyStruct(strategy, symbol), currentTime);
                    }
                    else
                    {
                        return false;
                    }
                }
            }
            else
            {
                // Per-strategy path, reached when the window filter is off. A row without a
                // watcher is rejected.
                DataWatcher dataWatcher = rowData.GetAsObject(typeof(DataWatcher)) as DataWatcher;
                if (dataWatcher == null)
                {
                    return false;
                }
                if (dataWatcher.InNoRepeatMode == true)
                {
                    if (!dataWatcher.isSymbolPresent(symbol))
                    {
                        (rowData.GetAsObject(typeof(DataWatcher)) as DataWatcher).StrategyDelayTable.Add(symbol, currentTime);
                    }
                    else
                    {
                        if (dataWatcher.RepeatInterval == 0)
                        {
                            return false;
                        }
                        DateTime? prevTime = dataWatcher.fetchStoredDictionaryTime(symbol);
                        DateTime prevTime2 = (DateTime)prevTime;
                        if (prevTime == null)
                        {
                            return false;
                        }
                        TimeSpan ts = currentTime.Subtract(prevTime2);

                        if (Math.Abs((int)ts.TotalMinutes) >= dataWatcher.RepeatInterval)
                        {
                            dataWatcher.removeSymbol(symbol);
                            dataWatcher.StrategyDelayTable.Add(symbol, currentTime);
                        }
                        else
                        {
                            return false;
                        }
                    }
                }
            }
            // Only rows that pass reach this point. Their symbol and spoken text are queued for
            // _actions.Perform in StreamingAlertsData.
            _newlyPrecessedList.Add(symbol);
            _newlyProcessedListText.Add(_actions.GetTextToSpeak(GetAlertTemplate(), GetSubstitutionRules(rowData)));
            return true;
        }

        private bool areStrategyAndSymbolPresent(string strategy, string symbol)
        {
            foreach (StrategyStruct currentStruct in _strategyDelayTable.Keys)
            {
                if (currentStruct.StrategyConfig == strategy && currentStruct.StrategySymbol == symbol)
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Scans the keys by symbol alone, ignoring the strategy part, so the window filter treats
        /// a symbol the same whichever strategy sent it.
        /// </summary>
        private bool isSymbolPresent(string symbol)
        {
            foreach (StrategyStruct currentStruct in _strategyDelayTable.Keys)
            {
                if (currentStruct.StrategySymbol == symbol)
                {
                    return true;
                }
            }
            return false;
        }

        private void removeStrategyStruct(string strategy, string symbol)
        {
            foreach (StrategyStruct currentStruct in _strategyDelayTable.Keys)
            {
                if (currentStruct.StrategyConfig == strategy && currentStruct.StrategySymbol == symbol)
                {
                    _strategyDelayTable.Remove(currentStruct);
                    return;
                }
            }
        }

        /// <summary>
        /// Removes the first key with this symbol and returns at once. Returning right after Remove
        /// also keeps the foreach from moving on over a changed dictionary, which would throw.
        /// </summary>
        private void removeStrategyStruct(string symbol)
        {
            foreach (StrategyStruct currentStruct in _strategyDelayTable.Keys)
            {
                if (currentStruct.StrategySymbol == symbol)
                {
                    _strategyDelayTable.Remove(currentStruct);
                    return;
                }
            }
        }

        private DateTime fetchStoredDictionaryTime(string strategy, string symbol)
        {
            DateTime timeValue = new DateTime();
            foreach (StrategyStruct currentStruct in _strategyDelayTable.Keys)
            {
                if (currentStruct.StrategyConfig == strategy && currentStruct.StrategySymbol == symbol)
                {
                    timeValue = _strategyDelayTable[currentStruct];
                    return timeValue;
                }
            }
            return timeValue;
        }

        /// <summary>
        /// Returns the stored time of the first key with this symbol, or default(DateTime) when
        /// none matches. processNewlyArrivedData calls it only after isSymbolPresent has found the
        /// symbol.
        /// </summary>
        private DateTime fetchStoredDictionaryTime(string symbol)
        {
            DateTime timeValue = new DateTime();
            foreach (StrategyStruct currentStruct in _strategyDelayTable.Keys)
            {
                if (currentStruct.StrategySymbol == symbol)
                {
                    timeValue = _strategyDelayTable[currentStruct];
                    return timeValue;
                }
            }
            return timeValue;
        }

        /// <summary>
        /// True for every speed except Normal: new rows are queued and the timer releases them.
        /// </summary>
        public bool FakeStreaming { get; private set; }
        /// <summary>
        /// Tick interval of the release timer. The speed methods set it, and the designer starts it
        /// at 50 ms.
        /// </summary>
        public int StreamingStrategyIntervalMS
        {
            get { return streamingStrategyTimer.Interval; }
            set { streamingStrategyTimer.Interval = value; }
        }

        /// <summary>
        /// Values for the alert template. The description is cut at its first period, so 'Crossed
        /// resistance. Volume high' becomes 'Crossed resistance'; with no period, or one at index
        /// 0, it stays whole. WINDOW_NAME is the base name without history or demo tags. The row
        /// must carry its DataWatcher for STRATEGY_NAME.
        /// </summary>
        private Dictionary<string, string> GetSubstitutionRules(RowData data)
        {
            Dictionary<string, string> rules = new Dictionary<string, string>();
            string description = data.GetAsString("c_D_Desc", "");
            int cutIndex = description.IndexOf(".");
            if (cutIndex > 0)
                description = description.Substring(0, cutIndex);
            rules.Add("DESCRIPTION", description);
            rules.Add("SYMBOL", CommonAlertFields.GetSymbol(data, ""));
            rules.Add("PRICE", CommonAlertFields.GetPrice(data, 0.0).ToString());
            rules.Add("WINDOW_NAME", BaseWindowName);
            DataWatcher dataWatcher = (data.GetAsObject(typeof(DataWatcher))) as DataWatcher;
            rules.Add("STRATEGY_NAME", dataWatcher.Name);
            return rules;
        }

        /// <summary>
        /// Uses this window type's own template when one is set, else the shared default.
        /// </summary>
        private string GetAlertTemplate()
        {
            if (string.IsNullOrEmpty(GuiEnvironment.MultiStrategyWindowAlertTemplate))
                return GuiEnvironment.DefaultAlertTemplate;
            else
                return GuiEnvironment.MultiStrategyWindowAlertTemplate;
        }

        /// <summary>
        /// At any speed other than Normal, the batch joins the queue and the release plan is
        /// recomputed. The queue is spread over 1000 ms when the new batch has under 35 rows, else
        /// over 2000 ms, finishing 100 ms early. For example, 5 rows still queued plus 40 new give
        /// 2000 ms over 45 rows: a period of 44 ms and a finish 1900 ms from now. At Normal, rows
        /// left from an earlier speed go in first, so order is kept.
        /// </summary>
        private void NewStreamingStrategies(List<RowData> data)
        {
            if (FakeStreaming)
            {
                QueuedStreamingStrategies.AddRange(data);
                if (QueuedStreamingStrategies.Count > 0)
                {
                    var shortenedWaitTime = data.Count < 35 ? 1000 : 2000;
                    QueuePeriod = (int)(((double)(shortenedWaitTime) / (double)QueuedStreamingStrategies.Count));
                    QueueFinishTime = DateTime.Now.AddMilliseconds(shortenedWaitTime - 100);
                }
            }
            else
            {
                if (QueuedStreamingStrategies.Count > 0)
                {
                    StreamingAlertsData(QueuedStreamingStrategies);
                    QueuedStreamingStrategies.Clear();
                }
                StreamingAlertsData(data);
            }
        }

        /// <summary>
        /// Releases the rows that should already be out. The rows still due are the remaining time
        /// divided by QueuePeriod; everything beyond that count leaves from the front. With 10
        /// rows, a 100 ms period and a finish 900 ms after filling, a tick at 250 ms finds 650 ms
        /// left, expects 6 to remain and releases 4. A tick after the finish time expects 0 and
        /// releases the whole queue, so longer tick intervals deliver bigger, rarer bursts.
        /// </summary>
        private void streamingStrategiesTimer_Tick(object sender, EventArgs e)
        {
            if (QueuedStreamingStrategies.Count == 0)
                return;
            var timeNow = DateTime.Now;
            int alertsExpected =
                (int)((QueueFinishTime - timeNow).TotalMilliseconds / QueuePeriod);
            if (alertsExpected < 0)
                alertsExpected = 0;
            int indexOfRowCurrentlyWorkingOn =
                QueuedStreamingStrategies.Count - alertsExpected;
            if (indexOfRowCurrentlyWorkingOn <= 0)
                return;
            var newQueue =
                new List<RowData>(indexOfRowCurrentlyWorkingOn);
            for (int row = 0; row < indexOfRowCurrentlyWorkingOn; row++)
                newQueue.Add(QueuedStreamingStrategies[row]);
            QueuedStreamingStrategies.RemoveRange(0,
                indexOfRowCurrentlyWorkingOn);
            StreamingAlertsData(newQueue);
        }

        private void normalToolStripMenuItem_Click(object sender, EventArgs e)
        {
            GuiEnvironment.RecordUseCase("MultiStrat.RightClick.Speed.Normal", _sendManager);
            normal();
        }

        /// <summary>
        /// The speed setters are public so Restore can apply a saved speed without recording a use
        /// case. Normal turns queuing off; each other speed turns it on and sets its own timer
        /// interval.
        /// </summary>
        public void normal()
        {
            FakeStreaming = false;
            mutualExcludeSpeed(normalToolStripMenuItem);
        }

        private void slowestToolStripMenuItem_Click(object sender, EventArgs e)
        {
            GuiEnvironment.RecordUseCase("MultiStrat.RightClick.Speed.Slowest", _sendManager);
            slowest();
        }

        public void slowest()
        {
            FakeStreaming = true;
            StreamingStrategyIntervalMS = 7368;
            mutualExcludeSpeed(slowestToolStripMenuItem);
        }

        private void slowToolStripMenuItem_Click(object sender, EventArgs e)
        {
            GuiEnvironment.RecordUseCase("MultiStrat.RightClick.Speed.Slow", _sendManager);
            slow();
        }

        public void slow()
        {
            FakeStreaming = true;
            StreamingStrategyIntervalMS = 2714;
            mutualExcludeSpeed(slowToolStripMenuItem);
        }

        private void fastToolStripMenuItem_Click(object sender, EventArgs e)
        {
            GuiEnvironment.RecordUseCase("MultiStrat.RightClick.Speed.Fast", _sendManager);
            fast();
        }

        public void fast()
        {
            FakeStreaming = true;
            StreamingStrategyIntervalMS = 368;
            mutualExcludeSpeed(fastToolStripMenuItem);
        }

        private void fasterToolStripMenuItem_Click(object sender, EventArgs e)
        {
            GuiEnvironment.RecordUseCase("MultiStrat.RightClick.Speed.Faster", _sendManager);
            faster();
        }

        public void faster()
        {
            FakeStreaming = true;
            StreamingStrategyIntervalMS = 136;
            mutualExcludeSpeed(fasterToolStripMenuItem);
        }

        private void fastestToolStripMenuItem_Click(object sender, EventArgs e)
        {
            GuiEnvironment.RecordUseCase("MultiStrat.RightClick.Speed.Fastest", _sendManager);
            fastest();
        }

        /// <summary>
        /// Fastest uses the same 50 ms interval the designer starts the timer with.
        /// </summary>
        public void fastest()
        {
            FakeStreaming = true;
            StreamingStrategyIntervalMS = 50;
            mutualExcludeSpeed(fastestToolStripMenuItem);
        }

        /// <summary>
        /// Matches items by Text, so the six speed items must keep distinct texts.
        /// </summary>
        private void mutualExcludeSpeed(ToolStripMenuItem item)
        {
            foreach (ToolStripMenuItem eachSpeed in _speedItems)
            {
                if (eachSpeed.Text == item.Text)
                {
                    eachSpeed.Checked = true;
                }
                else
                {
                    eachSpeed.Checked = false;
                }
            }
        }

        /// <summary>
        /// Inserts one batch into the grid. For each row it applies the repeat filters, puts
        /// passing rows in time order and shifts the saved top row index to follow them. After the
        /// batch it runs the actions unless ignoreActions is set, which the one-row initial history
        /// uses. It then trims the list to MAX_ITEMS and scrolls back to the row the user was
        /// viewing. Columns are built first if none exist yet.
        /// </summary>
        private void StreamingAlertsData(List<RowData> data, bool ignoreActions = false)
        {
            _notInRepeatList.Clear();
            _newlyPrecessedList.Clear();
            _notInRepeatListText.Clear();
            _newlyProcessedListText.Clear();
            bool bumped = false;
            // Scroll position before any insert; these are -1 when no row or column is displayed.
            int topRowIndexBeforeRefresh = dataGridView1.FirstDisplayedScrollingRowIndex;
            int leftColumnIndexBeforeRefresh = dataGridView1.FirstDisplayedScrollingColumnIndex;
            bool downAlertPaintedBeforeBottomRow = false;
            if (dataGridView1.Columns.Count == 0)
                RefreshColumns();
            foreach (RowData row in data)
            {
                DataWatcher dataWatcher = row.GetAsObject(typeof(DataWatcher)) as DataWatcher;
                // Three cases. A strategy's own filter applies only while the window filter is
                // off, and rows it rejects are skipped entirely. Otherwise a row is inserted when
                // the window filter passes it, or when no window filter is on.
                if (
                    (!_inNoRepeatMode && dataWatcher.InNoRepeatMode == true && processNewlyArrivedData(row))
                    )
                {
                    doSorting(row);
                }
                else if (
                    (!_inNoRepeatMode && dataWatcher.InNoRepeatMode == true && processNewlyArrivedData(row) == false)
                    )
                {
                    continue;
                }
                else if (
                    (_inNoRepeatMode && processNewlyArrivedData(row))
                    ||
                    (!_inNoRepeatMode)
                    )
                {
                    doSorting(row);
                }
                if (topRowIndexBeforeRefresh > 0)
                {
                    //Because we added a row above us,
                    //Everything that was displayed is one lower.
                    //This tells us where to look when we try to undo the scroll down in a few lines.
                    topRowIndexBeforeRefresh++;
                }
                // With neither filter on, rows reaching this point are also collected for the
                // actions.
                if (!_inNoRepeatMode && dataWatcher.InNoRepeatMode != true)
                {
                    _notInRepeatList.Add(CommonAlertFields.GetSymbol(row, ""));
                    _notInRepeatListText.Add(_actions.GetTextToSpeak(GetAlertTemplate(), GetSubstitutionRules(row)));
                }
            }
            // When the configured symbol column uses the symbolplus format, its layout is applied
            // to the grid again after the new rows are in.
            if(GlobalDataSettings.GetDataGridColumnSetting("MULTI_STRATEGY_WINDOW", "D_Symbol").Format == "symbolplus")
            {
                dataGridView1.SetSymbolPlusLayout(_symbolPlusLayout);
            }
            // Each text list goes to the actions only when it has entries.
            if (!ignoreActions)
            {
                if (_newlyPrecessedList.Count > 0)
                {
                    _actions.Perform(_newlyProcessedListText);
                }
                if (_notInRepeatList.Count > 0)
                {
                    _actions.Perform(_notInRepeatListText);
                }
            }
            // The oldest rows are at the end, so trimming removes from there: with MAX_ITEMS at
            // 1000 and 1003 rows, the last 3 go. If a removed index equals the adjusted top row,
            // the row the user was viewing is gone, and the view jumps to the first row instead.
            while (_boundList.Count > MAX_ITEMS)
            {
                bumped = true;
                if (downAlertPaintedBeforeBottomRow == false &&
                    _boundList.Count - 1 == topRowIndexBeforeRefresh)
                {
                    downAlertPaintedBeforeBottomRow = true;
                }
                _boundList.RemoveAt(_boundList.Count - 1);
            }
            // Scrolling back keeps the user's view steady as rows are added above it.
            // FirstDisplayedCell is set only when the grid has more than 3 pixels of display width
            // and the saved row still exists with cells.
            if (bumped && downAlertPaintedBeforeBottomRow)
            {
                if (dataGridView1.DisplayRectangle.Width > 3)
                {
                    dataGridView1.FirstDisplayedCell = dataGridView1.Rows[0].Cells[leftColumnIndexBeforeRefresh];
                }
            }
            else if (topRowIndexBeforeRefresh >= 0 && topRowIndexBeforeRefresh <= dataGridView1.Rows.Count - 1 && dataGridView1.Rows[topRowIndexBeforeRefresh].Cells.Count != 0)
            {
                if (dataGridView1.DisplayRectangle.Width > 3)
                {
                    dataGridView1.FirstDisplayedCell = dataGridView1.Rows[topRowIndexBeforeRefresh].Cells[leftColumnIndexBeforeRefresh];
                }
            }
            // As in the alert window: Mono's grid ignores FirstDisplayedCell and follows the current
            // row down, so there the saved first cell is made current, which scrolls it into view
            // (not while a row's menu is open, which acts on the row it was opened for).
            if (Type.GetType("Mono.Runtime") != null && dataGridView1.FirstDisplayedCell != null && !symbolSpecificContextMenuOpen)
            {
                bool hasSelectedRow = dataGridView1.SelectedCells.Count > 0;
                dataGridView1.CurrentCell = dataGridView1.FirstDisplayedCell;
                if (!hasSelectedRow)
                    dataGridView1.ClearSelection();
            }
        }

        /// <summary>
        /// Column under the last right-click. contextMenuStrip1_Opening uses it to update the
        /// Graphical Indicator item.
        /// </summary>
        private int _lastContextMenuNeededColumnIndex;

        /// <summary>
        /// Records the column and updates the Graphical Indicator item for it before the menu
        /// appears.
        /// </summary>
        private void dataGridView1_CellContextMenuStripNeeded(object sender, DataGridViewCellContextMenuStripNeededEventArgs e)
        {
            _lastContextMenuNeededColumnIndex = e.ColumnIndex;
            Column.UpdateGraphicsMenuItem(graphicalIndicatorToolStripMenuItem, dataGridView1, e.ColumnIndex);
        }

        /// <summary>
        /// Report the result of a request for history.
        /// </summary>
        /// <param name="history"></param>
        private void HistoryStatus(History history)
        {
            // Set the columns.
            if (history.Columns != null)
            {
                // Columns from the history reply go through InstallNewColumns, which rebuilds only
                // when they differ.
                InstallNewColumns(history.Columns);
            }

            // Each Done status counts once toward Finished. When the count equals the number of
            // strategies asked, the sorted rows become the displayed list; with three strategies
            // asked, the third Done builds it. The rows are copied into a new BindingList in
            // descending ID order, bound to the grid and kept as _boundList. Any exception during
            // the swap is dropped, and the mode still becomes HistoryDone.
            if (history.HistoryDisposition == HistoryDisposition.Done ||
                history.HistoryDisposition == HistoryDisposition.Done)
            {
                Finished++;
            }
            if (Finished == _selectedStrategies)
            {
                _historyTempList.Clear();
                try
                {
                    _boundList.Clear();
                    var newList = new BindingList<RowData>();
                    dataGridView1.SuspendLayout();
                    foreach (RowData data in _historySortedList.Values.Reverse())
                    {
                        newList.Add(data);
                    }
                    dataGridView1.DataSource = newList;
                    _boundList = newList;
                    dataGridView1.ResumeLayout();
                }
                catch (Exception ex)
                {
                    _ = ex.Message;
                }
                HistoryMode = HistoryModeEnum.HistoryDone;
            }
        }

        /// <summary>
        /// Process a single block of history data.
        /// This will run in the GUI thread.
        /// </summary>
        /// <param name="alerts">The alerts to add to our results.</param>
        /// <param name="dataWatcher">The source for this that we can add to the row data.</param>
        private void HistoryData(List<RowData> alerts, DataWatcher dataWatcher)
        {
            // Blocks are used only once the grid has columns. Rows with an ID are tagged with
            // their watcher and kept in the sorted list, with the first copy of an ID winning. The
            // whole block, with or without IDs, also goes to the temporary list for an early,
            // unsorted display.
            if (dataGridView1.Columns.Count > 0)
            {
                foreach (RowData data in alerts)
                {
                    if (data.Data.ContainsKey("ID"))
                    {
                        long alertId = Convert.ToInt64(data.Data["ID"] as string);
                        data.Data.Add(typeof(DataWatcher), dataWatcher);
                        if (!_historySortedList.ContainsKey(alertId))
                        {
                            _historySortedList.Add(alertId, data);
                        }
                    }
                }
                // The first block posts a display pass. Blocks arriving before it runs set
                // _historyUpdatedRecently, so bursts are shown together.
                if (_historyTempList.Count == 0)
                {
                    DisplayTempHistoryDataSoon();
                }
                else
                {
                    _historyUpdatedRecently = true;
                }
                _historyTempList.Add(alerts);
            }
        }

        /// <summary>
        /// While blocks keep arriving, each pass posts another one and returns. Once a pass sees no
        /// new block, all pending blocks are appended to the grid in arrival order, unsorted, until
        /// HistoryStatus replaces them with the sorted list.
        /// </summary>
        private void DisplayTempHistoryData()
        {
            if (_historyUpdatedRecently)
            {
                _historyUpdatedRecently = false;
                DisplayTempHistoryDataSoon();
            }
            else
            {
                dataGridView1.SuspendLayout();
                foreach (List<RowData> eachList in _historyTempList)
                {
                    foreach (RowData eachAlert in eachList)
                    {
                        _boundList.Add(eachAlert);
                    }
                }
                dataGridView1.ResumeLayout();
                _historyTempList.Clear();
            }
        }

        /// <summary>
        /// BeginInvoke queues the pass on the window's message loop, so it runs after the current
        /// handler and after any messages already waiting.
        /// </summary>
        private void DisplayTempHistoryDataSoon()
        {
            BeginInvoke(new MethodInvoker(DisplayTempHistoryData));
        }

        /// <summary>
        /// Styles each new row where the grid raises this event; the RowPrePaint handler covers
        /// Mono.
        /// </summary>
        private void dataGridView1_RowsAdded(object sender, DataGridViewRowsAddedEventArgs e)
        {
            for (int i = 0; i < e.RowCount; i++)
            {
                DataGridViewRow row = dataGridView1.Rows[e.RowIndex + i];
                StyleRow(row);
            }
        }

        /// <summary>
        /// Inserts at the position SortIndex picks, appending when that position is past the end.
        /// </summary>
        public void doSorting(RowData rowData)
        {
            int index = SortIndex(rowData);
            if (index >= _boundList.Count)
            {
                _boundList.Add(rowData);
            }
            else
            {
                _boundList.Insert(index, rowData);
            }
        }

        /// <summary>
        /// Finds the insert index for newest-first order by time_t, and a row without a time goes
        /// to the end. Otherwise the scan moves past every row at least as new and stops at the
        /// first older one. With times [300, 200, 100], a new 200 gets index 2: after the existing
        /// 200 and before 100, so equal times keep arrival order.
        /// </summary>
        private int SortIndex(RowData rowData)
        {
            int index = 0;
            var list = _boundList.ToList();
            if (CommonAlertFields.GetTimeT(rowData) == 0)
                return list.Count;  //  add to end if missing time.
            if (list.Count > 0)
            {
                foreach (RowData eachRowData in list)
                {
                    long newRowDataTimeInLong = CommonAlertFields.GetTimeT(rowData);
                    if (newRowDataTimeInLong != 0)
                    {
                        long existingDataTimeInLong = CommonAlertFields.GetTimeT(eachRowData);
                        if (newRowDataTimeInLong <= existingDataTimeInLong)
                        {
                            index = list.IndexOf(eachRowData) + 1;
                        }
                        else
                        {
                            return index;
                        }
                    }
                }
            }
            return index;

        }

        /// <summary>
        /// Writes everything Restore reads back, under the same names. That covers the base layout
        /// through LayoutManager with the two hooks around it, window options, one node per
        /// strategy with colors, repeat and odds settings, speed flags, actions, symbol linking,
        /// window repeat settings, column state and colors, and the symbol plus layout. The Slow
        /// item is stored as SLOWER, the name Restore looks for.
        /// </summary>
        public void SaveLayout(System.Xml.XmlNode parent)
        {
            if (PreSaveLayoutCode != null)
            {
                PreSaveLayoutCode(this);
            }
            XmlNode description = LayoutManager.SaveBase(parent, this, FORM_TYPE, ActualSize, null);
            if (SaveLayoutCode != null)
            {
                SaveLayoutCode(this, description);
            }
            XmlNode strategiesXml = XmlHelper.NewNode(description, "STRATEGIES");
            XmlNode symbolRepeatXml = XmlHelper.NewNode(description, "SYMBOL_REPEAT");

            if (RequestedWindowName != null)
            {
                description.SetProperty("WINDOW_NAME", RequestedWindowName);
            }
            description.SetProperty("CONNECTION", GuiEnvironment.ConnectionName(_connectionMaster));
            description.SetProperty("COLUMN_CONFIG", _config.Columns);
            description.SetProperty("SMALL_BORDERS", smallBordersToolStripMenuItem.Checked.ToString());
            description.SetProperty("TEXTHEADERS", _textHeaders);
            description.SetProperty("PINNED", _pinned);
            XmlElement streamingXml = XmlHelper.NewNode(description, "STREAMING");
            streamingXml.SetProperty("SLOWEST", slowestToolStripMenuItem.Checked.ToString());
            streamingXml.SetProperty("SLOWER", slowToolStripMenuItem.Checked.ToString());
            streamingXml.SetProperty("NORMAL", normalToolStripMenuItem.Checked.ToString());
            streamingXml.SetProperty("FAST", fastToolStripMenuItem.Checked.ToString());
            streamingXml.SetProperty("FASTER", fasterToolStripMenuItem.Checked.ToString());
            streamingXml.SetProperty("FASTEST", fastestToolStripMenuItem.Checked.ToString());
            foreach (var strategy in _config.Strategies)
            {
                XmlNode strategyXml = XmlHelper.NewNode(strategiesXml, "STRATEGY");
                if (strategy.Name != null)
                {
                    strategyXml.SetProperty("NAME", strategy.Name);
                }
                strategyXml.SetProperty("CONFIG", strategy.Config);
                strategyXml.SetProperty("FORECOLOR", strategy.Style.ForeColor.ToArgb());
                strategyXml.SetProperty("BACKCOLOR", strategy.Style.BackColor.ToArgb());
                strategyXml.SetProperty("DISABLED", strategy.Disabled);
                strategyXml.SetProperty("IN_NO_REPEAT_MODE", strategy.InNoRepeatMode);
                strategyXml.SetProperty("REPEAT_INTERVAL", strategy.RepeatInterval);
                strategyXml.SetProperty("PREVIOUS_NO_REPEAT_MODE_SETTING", strategy.PreviousNoRepeatModeSetting);
                strategy._userOddsSettings.Save(strategyXml);
            }
            _actions.Save(description);
            _symbolLinking.Save(description);
            symbolRepeatXml.SetProperty("TIME_INTERVAL", _repeatInterval.ToString());
            symbolRepeatXml.SetProperty("IS_CHECKED", _inNoRepeatMode.ToString());

            // With a single strategy entry, the columns are rebuilt and the grid rebound before
            // the state is read. Otherwise the state is read from the grid as it stands.
            if (_config.Strategies.Count == 1)
            {
                RefreshColumns();
                _columnListState.LoadFrom(dataGridView1);
                resetGrid();
            }
            else
            {
                _columnListState.LoadFrom(dataGridView1);
            }

            _columnListState.SaveTo(XmlHelper.NewNode(description, "COLUMNS"));
            XmlNode columnColors = XmlHelper.NewNode(description, "COLUMN_COLORS");
            foreach (string columnname in _columnColors.Keys)
            {
                XmlNode colorNode = XmlHelper.NewNode(columnColors, "COLUMN_COLOR");
                colorNode.SetProperty("COLUMN", columnname);
                _columnColors[columnname].Save(colorNode);
            }
            description.SetProperty("SYMBOL_PLUS_LAYOUT", _symbolPlusLayout.ToString());
        }

        /// <summary>
        /// Colors whose column is not in Columns stay in the dictionary and are still saved.
        /// </summary>
        private void ApplyColumnColors()
        {
            foreach (string name in _columnColors.Keys)
            {
                ColumnInfo column = GetColumn(name);
                if (column != null)
                {
                    column.GradientInfo = _columnColors[name];
                }
            }
            StyleAllRows();
        }

        /// <summary>
        /// Returns the last column with this code, or null when Columns is null, empty or lacks the
        /// code.
        /// </summary>
        private ColumnInfo GetColumn(string internalCode)
        {
            ColumnInfo returnColumn = null;
            if (Columns != null && Columns.Count > 0)
            {
                foreach (ColumnInfo column in Columns)
                {
                    if (column.InternalCode == internalCode)
                    {
                        returnColumn = column;
                    }
                }
            }
            return returnColumn;
        }

        /// <summary>
        /// Registers how saved windows of this type are recreated. The saved CONNECTION name must
        /// match a live connection; otherwise no window is created. The new window restores itself,
        /// keeps the XML it came from and then runs the optional global hook.
        /// </summary>
        public static void RegisterLayout()
        {
            LayoutManager.Instance().AddRestoreRule(FORM_TYPE,
                delegate (XmlNode description, bool ignorePosition, bool cascadePosition,
                bool dockPanelMode, string mainDockPanelName, string mainDockPanelTitle, string dockPanelID)
                {
                    IConnectionMaster connectionMaster = GuiEnvironment.FindConnectionMaster(
                        XmlHelper.Property(description, "CONNECTION", ""));
                    if (connectionMaster != null)
                    {
                        MultiStrategy thisWindow = new MultiStrategy(connectionMaster);
                        thisWindow.Restore(description, ignorePosition, cascadePosition,
                            dockPanelMode, mainDockPanelName, mainDockPanelTitle, dockPanelID);
                        thisWindow.RestoredLayout = description;
                        if (GuiEnvironment.MultiStrategyRestoredCode != null)
                        {
                            GuiEnvironment.MultiStrategyRestoredCode(thisWindow);
                        }
                    }
                });
        }

        bool _pinned;
        public bool Pinned
        {
            get
            {
                return _pinned;
            }
            set
            {
                _pinned = value;
            }
        }

        /// <summary>
        /// Restores what SaveLayout wrote. _config.Columns is set before any strategy is created,
        /// because assigning a DataWatcher's Config merges in those columns and starts its data at
        /// once. Setting Disabled after Config stops that data again for disabled strategies.
        /// Strategies without a valid config are dropped. Speed, actions, symbol linking and column
        /// state follow, and AddSpecialColumns then adds the saved visible columns to the column
        /// string.
        /// </summary>
        public void Restore(XmlNode description, bool ignorePosition, bool cascadePosition,
            bool dockPanelMode = false, string mainDockPanelName = "", string mainDockPanelTitle = "", string dockPanelID = "")
        {
            _restoringLayout = true;
            LayoutManager.RestoreBase(description, this, ignorePosition, cascadePosition, null, false, dockPanelMode,
                mainDockPanelName, mainDockPanelTitle, dockPanelID);
            _dockPanelMode = dockPanelMode;
            int countAllDataWatchers = 0;
            // Borders are applied only outside dock panel mode.
            smallBordersToolStripMenuItem.Checked = description.Property("SMALL_BORDERS", false);
            if (!_dockPanelMode)
            {
                setBorders();
            }
            _pinned = XmlHelper.Property(description, "PINNED", false);
            pinnedToolStripMenuItem.Checked = _pinned;
            XmlNode symbolRepeatNode = XmlHelper.Node(description, "SYMBOL_REPEAT");

            // A repeat setting that fails to read leaves the window filter off.
            try
            {
                _repeatInterval = XmlHelper.Property(symbolRepeatNode, "TIME_INTERVAL", _repeatInterval);

                if (XmlHelper.Property(symbolRepeatNode, "IS_CHECKED", false))
                {
                    _inNoRepeatMode = true;
                    dontRepeatToolStripMenuItem.Checked = true;
                }
                else
                {
                    _inNoRepeatMode = false;
                    dontRepeatToolStripMenuItem.Checked = false;
                }
            }
            catch
            {
                _inNoRepeatMode = false;
                dontRepeatToolStripMenuItem.Checked = false;
            }

            RequestedWindowName = XmlHelper.Property(description, "WINDOW_NAME", null);
            _config.RemoveAllStrategies();
            _config.Columns = XmlHelper.Property(description, "COLUMN_CONFIG", "");
            foreach (XmlNode item in XmlHelper.Enum(XmlHelper.Node(description, "STRATEGIES")))
            {
                DataWatcher dw = new DataWatcher(this);
                dw.Name = XmlHelper.Property(item, "NAME", "");
                dw.Config = XmlHelper.Property(item, "CONFIG", "");
                dw.Style.ForeColor = Color.FromArgb(XmlHelper.Property(item, "FORECOLOR", Color.Black.ToArgb()));
                dw.Style.BackColor = Color.FromArgb(XmlHelper.Property(item, "BACKCOLOR", Color.White.ToArgb()));

                // Layouts without per-strategy repeat settings give each strategy the window
                // interval and leave its filter off.
                if (XmlHelper.Property(item, "IN_NO_REPEAT_MODE", "").ToLower() == "")
                {
                    dw.InNoRepeatMode = false;
                    dw.RepeatInterval = _repeatInterval;
                    dw.PreviousNoRepeatModeSetting = false;
                }
                else
                {
                    dw.InNoRepeatMode = XmlHelper.Property(item, "IN_NO_REPEAT_MODE", false);
                    dw.RepeatInterval = XmlHelper.Property(item, "REPEAT_INTERVAL", 5);
                    dw.PreviousNoRepeatModeSetting = XmlHelper.Property(item, "PREVIOUS_NO_REPEAT_MODE_SETTING", false);
                }

                dw.Disabled = XmlHelper.Property(item, "DISABLED", false);
                dw._userOddsSettings.Load(item);

                dw.Disabled = XmlHelper.Property(item, "DISABLED", false);

                dw._userOddsSettings.Load(item);

                if (dw.ConfigValid())
                {
                    _config.Strategies.Add(dw);
                    countAllDataWatchers++;
                }
            }
            // After addNewOdds, countAllDataWatchers is the number of valid strategies plus one,
            // so a value of 1 means no valid strategy was restored. History then gets the Tag
            // 'false', the same marker deleteAll and delete_Click set.
            _config.addNewOdds();
            countAllDataWatchers++;
            if (countAllDataWatchers == 1)
            {
                historyToolStripMenuItem.Tag = "false";
            }
            else
            {
                historyToolStripMenuItem.Tag = null;
            }
            XmlNode streamingNode = XmlHelper.Node(description, "STREAMING");

            // The first speed flag that is true wins; a layout with none set gets Normal.
            if (XmlHelper.Property(streamingNode, "SLOWEST", false))
            {
                slowest();
            }
            else if (XmlHelper.Property(streamingNode, "SLOWER", false))
            {
                slow();
            }
            else if (XmlHelper.Property(streamingNode, "NORMAL", false))
            {
                normal();
            }
            else if (XmlHelper.Property(streamingNode, "FAST", false))
            {
                fast();
            }
            else if (XmlHelper.Property(streamingNode, "FASTER", false))
            {
                faster();
            }
            else if (XmlHelper.Property(streamingNode, "FASTEST", false))
            {
                fastest();
            }
            else
            {
                normal();
            }

            _actions.Load(description);
            actionsToollStripMenuItem.Checked = _actions.InUse();
            _symbolLinking.Load(description);
            _columnListState.LoadFrom(XmlHelper.Node(description, "COLUMNS"));

            AddSpecialColumns();
            // Set through the property, so the menu check follows.
            TextHeaders = XmlHelper.Property(description, "TEXTHEADERS", false);
            _previousNoRepeatModeSetting = dontRepeatToolStripMenuItem.Checked;

            XmlNode columnColorNode = XmlHelper.Node(description, "COLUMN_COLORS");
            if (columnColorNode != null)
            {
                foreach (XmlElement colorNode in XmlHelper.Enum(columnColorNode))
                {
                    GradientInfo info = new GradientInfo(colorNode);
                    string column = XmlHelper.Property(colorNode, "COLUMN", "");
                    if (_columnColors.ContainsKey(column))
                    {
                        _columnColors[column] = info;
                    }
                    else
                    {
                        _columnColors.Add(column, info);
                    }
                }
                ApplyColumnColors();
            }

            // Read last. A value that does not parse makes TryParse write the enum's default
            // value.
            Enum.TryParse(XmlHelper.Property(description, "SYMBOL_PLUS_LAYOUT", "Off"), out _symbolPlusLayout);
        }

        #region welcome functions
        /// <summary>
        /// used when adding a strategy
        /// </summary>
        public void showWelcomeLabel()
        {
            lblWelcome.Visible = true;
        }

        /// <summary>
        /// used when receiving an alert
        /// </summary>
        public void hideWelcomeLabel()
        {
            lblWelcome.Visible = false;
        }
        #endregion

        /// <summary>
        /// With single-click integration on, a click sends the row behind _mostRecentRowData, the
        /// one last hovered or entered. Header clicks, row -1, are ignored.
        /// </summary>
        private void dataGridView1_CellClick(object sender, DataGridViewCellEventArgs e)
        {
            if (e.RowIndex != -1)
            {
                string symbol = (_mostRecentRowData.GetAsObject(typeof(DataWatcher)) as DataWatcher).Config;
                if (_boundList.Count > e.RowIndex && GuiEnvironment.IntegrationSupportSingleClick)
                {
                    SendToExternalLinking(_mostRecentRowData);
                }
            }
        }

        private void RecordExternalLinkUseCase(RowData rowData)
        {
            GuiEnvironment.RecordExternalLinkingUseCase(rowData, "MS", _sendManager);
        }

        /// <summary>
        /// The symbol, exchange and list name are read now, and the send itself is posted with
        /// BeginInvoke, so it runs after the current event handler returns. A null row sends
        /// nothing.
        /// </summary>
        public void SendToExternalLinking(RowData rowData, bool promptUserIfEmpty = false)
        {
            if (rowData == null)
            {
                return;
            }

            RecordExternalLinkUseCase(rowData);
            string columnValue = CommonAlertFields.GetSymbol(rowData, "");
            string exchangeValue = CommonAlertFields.GetExchange(rowData, "");
            string listName = _symbolLinking.SavedSymbolListName;
            BeginInvoke(new MethodInvoker(delegate
            {
                GuiEnvironment.sendSymbolToExternalConnector(columnValue,
                    exchangeValue,
                    listName, this, rowData,
                    false, "", promptUserIfEmpty, _linkChannel, GuiEnvironment.GetDockWindowID(this));
            }));
        }

        /// <summary>
        /// Double-click linking is used only when single-click integration is off.
        /// </summary>
        private void dataGridView1_CellDoubleClick(object sender, DataGridViewCellEventArgs e)
        {
            if (e.RowIndex != -1 && _boundList.Count > e.RowIndex)
            {
                string symbol = (_mostRecentRowData.GetAsObject(typeof(DataWatcher)) as DataWatcher).Config;
                if (!GuiEnvironment.IntegrationSupportSingleClick)
                {
                    SendToExternalLinking(_mostRecentRowData);
                }
            }
        }

        /// <summary>
        /// Clearing also empties the window repeat table, so every symbol can show again.
        /// Per-strategy tables keep their entries.
        /// </summary>
        private void clearToolStripMenuItem_Click(object sender, EventArgs e)
        {
            GuiEnvironment.RecordUseCase("MultiStrat.RightClick.Clear", _sendManager);
            _strategyDelayTable.Clear();
            _boundList.Clear();
        }

        /// <summary>
        /// The column dialog edits _config.Columns from the current state, and the grid is then
        /// rebuilt from it.
        /// </summary>
        private void columnsToolStripMenuItem_Click(object sender, EventArgs e)
        {
            GuiEnvironment.RecordUseCase("MultiStrat.RightClick.Columns", _sendManager);
            _config.setColumns(_columnListState);
            RefreshColumns();
        }

        /// <summary>
        /// The first save proposes the FILE_PREFIX_CONTENTS phrase plus the base window name. After
        /// that, the name returned by the saver is proposed again.
        /// </summary>
        private void saveContentsToolStripMenuItem_Click(object sender, EventArgs e)
        {
            GuiEnvironment.RecordUseCase("MultiStrat.RightClick.SaveContents", _sendManager);
            GridContentSaver saver = new GridContentSaver();

            string fileName = "";
            if (_fileNameSavedContents == null)
            {
                fileName = XmlHelper.PropertyForCulture(XmlHelper.Node(_phrases,
                    "FILE_PREFIX_CONTENTS"), "TEXT", "***") + BaseWindowName;

            }
            else
            {
                fileName = _fileNameSavedContents;
            }
            _fileNameSavedContents = saver.saveGridContents(dataGridView1, fileName);
        }

        /// <summary>
        /// OK assigns the new name through RequestedWindowName, which turns blank input into null
        /// and rebuilds the title.
        /// </summary>
        private void windowNameToolStripMenuItem_Click(object sender, EventArgs e)
        {
            GuiEnvironment.RecordUseCase("MultiStrat.RightClick.WindowName", _sendManager);
            using (MultiStrategyWindowName windowNameMaker = new MultiStrategyWindowName(RequestedWindowName))
            {
                windowNameMaker.StartPosition = FormStartPosition.CenterParent;
                windowNameMaker.Text = XmlHelper.PropertyForCulture(XmlHelper.Node(_phrases, "WINDOW_NAME"), "TEXT", "***");
                windowNameMaker.ShowDialog();
                if (windowNameMaker.DialogResult == DialogResult.OK)
                {
                    RequestedWindowName = windowNameMaker.NewName;
                }
                windowNameMaker.Dispose();
            }
        }

        private void duplicateToolStripMenuItem_Click(object sender, EventArgs e)
        {
            GuiEnvironment.RecordUseCase("MultiStrat.RightClick.Duplicate", _sendManager);
            LayoutManager.Instance().Duplicate(this);
        }

        /// <summary>
        /// Proposes the last saved name, or FILE_PREFIX plus the base name. Only the file part of
        /// the chosen path is kept for next time; the starting directory comes from the layout
        /// manager.
        /// </summary>
        private void saveAsToolStripMenuItem_Click(object sender, EventArgs e)
        {
            GuiEnvironment.RecordUseCase("MultiStrat.RightClick.SaveAs", _sendManager);
            SaveFileDialog dialog = new SaveFileDialog();
            if (_layoutManager.Directory != null)
            {
                dialog.InitialDirectory = _layoutManager.Directory;
            }
            dialog.Filter = XmlHelper.PropertyForCulture(XmlHelper.Node(_phrases, "WINDOW_FILTER"), "TEXT", "***");
            dialog.DefaultExt = "WTI";
            string fileName = "";
            if (_fileNameSaved == null)
            {
                fileName = XmlHelper.PropertyForCulture(XmlHelper.Node(_phrases, "FILE_PREFIX"), "TEXT", "***") + BaseWindowName;
            }
            else
            {
                fileName = _fileNameSaved;
            }
            dialog.FileName = FileNameMethod.QuoteFileName(fileName);
            if (dialog.ShowDialog() == DialogResult.OK)
            {
                _layoutManager.SaveOne(this, dialog.FileName);
                _fileNameSaved = Path.GetFileName(dialog.FileName);
            }
            dialog.Dispose();
        }

        private void saveDefaultToolStripMenuItem_Click(object sender, EventArgs e)
        {
            GuiEnvironment.RecordUseCase("MultiStrat.RightClick.SaveDefault", _sendManager);
            // The path is joined with a backslash, the Windows path separator.
            string thisFile = _layoutManager.Directory + "\\" + _defaultFileName;
            _layoutManager.SaveOne(this, thisFile);
        }

        /// <summary>
        /// After confirmation, every strategy is removed, the list cleared and the grid's columns
        /// dropped. addNewOdds then runs, and History is marked 'false', the same marker used when
        /// one entry remains.
        /// </summary>
        private void deleteAllToolStripMenuItem_Click(object sender, EventArgs e)
        {
            GuiEnvironment.RecordUseCase("MultiStrat.RightClick.DeleteAll", _sendManager);
            string message = XmlHelper.PropertyForCulture(XmlHelper.Node(_phrases, "DELETE_ALL_Q"), "TEXT", "***");
            string caption = XmlHelper.PropertyForCulture(XmlHelper.Node(_phrases, "DELETE_ALL_CAPTION"), "TEXT", "***");
            if (MessageBox.Show(message, caption, MessageBoxButtons.YesNo, MessageBoxIcon.Question) == DialogResult.Yes)
            {
                _config.RemoveAllStrategies();
                _boundList.Clear();
                resetGrid();
                _config.addNewOdds();
                historyToolStripMenuItem.Tag = "false";
            }
        }

        /// <summary>
        /// Unbinding before setting ColumnCount to 0 removes every column; the list is then bound
        /// again.
        /// </summary>
        public void resetGrid()
        {
            dataGridView1.DataSource = null;
            dataGridView1.ColumnCount = 0;
            dataGridView1.DataSource = _boundList;
        }

        /// <summary>
        /// Tracks the hovered row unless the row menu is open. Errors from indexing the list are
        /// swallowed and leave the previous values.
        /// </summary>
        private void dataGridView1_CellMouseEnter(object sender, DataGridViewCellEventArgs e)
        {
            int row = e.RowIndex;
            if (row != -1)
            {
                if (symbolSpecificContextMenuOpen == false)
                {
                    try
                    {
                        _currentRowData = _boundList[row];
                        _mostRecentRowData = _currentRowData;
                        _mostRecentRowIndex = row;
                    }
                    catch
                    {
                    }
                }
            }
        }

        /// <summary>
        /// Only the hover row is cleared; _mostRecentRowData stays for the click and key handlers.
        /// </summary>
        private void dataGridView1_CellMouseLeave(object sender, DataGridViewCellEventArgs e)
        {
            _currentRowData = null;
        }

        private void contextMenuStrip1_Closing(object sender, ToolStripDropDownClosingEventArgs e)
        {
            symbolSpecificContextMenuOpen = false;
        }

        /// <summary>
        /// Rebuilt on every opening. Disposing an item also removes it from its collection, which
        /// is what lets these loops end. Each strategy gets a checkable item whose check enables or
        /// disables it, a Tag holding its index in Strategies, and a submenu from
        /// populateStrategyOperations. A strategy without a Name, or one that is disabled, is
        /// labelled with the window name from its config. With no strategies, one disabled NONE
        /// item is shown.
        /// </summary>
        private void strategiesToolStripMenuItem_DropDownOpening(object sender, EventArgs e)
        {
            while (strategiesToolStripMenuItem.DropDownItems.Count > 0)
            {
                ToolStripMenuItem item = (ToolStripMenuItem)strategiesToolStripMenuItem.DropDown.Items[0];
                while (item.DropDownItems.Count > 0)
                {
                    item.DropDownItems[0].Dispose();
                }
                strategiesToolStripMenuItem.DropDownItems[0].Dispose();
            }
            var copy = _config.Strategies;
            if (_config.Strategies.Count == 0)
            {
                strategiesToolStripMenuItem.DropDown.Items.Clear();
                ToolStripMenuItem item = new ToolStripMenuItem();
                item.Text = XmlHelper.PropertyForCulture(
                    XmlHelper.Node(_phrases, "NONE"), "TEXT", "***");
                item.Enabled = false;
                strategiesToolStripMenuItem.DropDown.Items.Add(item);
            }
            else
            {
                strategiesToolStripMenuItem.DropDown.Items.Clear();
                int i = 0;

                foreach (DataWatcher datawatcher in copy)
                {
                    ToolStripMenuItem temp = new ToolStripMenuItem();
                    if (datawatcher.ConfigValid())
                    {
                        temp.CheckOnClick = true;
                        temp.Checked = !(datawatcher.Disabled);
                        temp.CheckedChanged += new System.EventHandler(item_CheckedChanged);
                        if (datawatcher.Name == null || datawatcher.Disabled)
                        {
                            temp.Text = getThatWindowName(datawatcher);
                        }
                        else
                        {
                            temp.Text = datawatcher.ToString();
                        }
                    }
                    else
                    {
                        temp.Text = datawatcher.ToString();
                    }

                    temp.Tag = i;
                    strategiesToolStripMenuItem.DropDown.Items.Add(temp);
                    i++;
                    populateStrategyOperations(temp, datawatcher);
                }
            }
            GuiEnvironment.HideMenuItems(strategiesToolStripMenuItem.DropDownItems);
        }

        /// <summary>
        /// Configure All gets the Tag 'false' with fewer than three strategy entries: two give
        /// 'false', three give null.
        /// </summary>
        private void SetConfigureAllStatus()
        {
            if (_config.Strategies.Count < 3)
            {
                configureAllToolStripMenuItem.Tag = "false";
            }
            else
            {
                configureAllToolStripMenuItem.Tag = null;
            }
        }

        /// <summary>
        /// Prepares the main menu each time it opens. It sets the Configure All marker, the
        /// multi-row selection and row-specific items when the pointer is on a row. It runs the
        /// optional robot hook, with a symbol only for a single row, then applies hidden and
        /// limited-mode items. The symbol linking submenu is rebuilt from the current channels.
        /// </summary>
        private void contextMenuStrip1_Opening(object sender, CancelEventArgs e)
        {
            SetConfigureAllStatus();
            _selectedRowsList = new List<RowData>();
            if (dataGridView1.SelectedCells.Count > 1)
            {
                // Several selected cells in one row count as one row.
                foreach (DataGridViewRow selectedRow in dataGridView1.SelectedCells.Cast<DataGridViewCell>().Select(cell => cell.OwningRow).Distinct().ToList())
                {
                    _selectedRowsList.Add(_boundList[selectedRow.Index]);
                }
            }
            if (_currentRowData != null)
            {
                _individualStrategyConfig = (_currentRowData.GetAsObject(typeof(DataWatcher)) as DataWatcher).Config;
                sendSymbolToToolStripMenuItem.Visible = true;
                ShowRowSpecificMenuItems(_currentRowData);
            }
            else
            {
                ToggleSymbolSpecificMenuItems(false, "");
                sendSymbolToToolStripMenuItem.Visible = false;
            }
            if (GuiEnvironment.RobotStrategyMenuCode != null)
            {
                string symbol = "";
                if (_currentRowData != null && _selectedRowsList.Count < 2)
                {
                    symbol = CommonAlertFields.GetSymbol(_currentRowData, "");
                }
                GuiEnvironment.RobotStrategyMenuCode(contextMenuStrip1,
                    symbol, "MS", _currentRowData);
            }
            GuiEnvironment.HideMenuItems(contextMenuStrip1.Items);
            GuiEnvironment.EnforceLimitedMode(contextMenuStrip1);

            // Missing Symbol Check needs more than one strategy entry.
            missingSymbolCheckToolStripMenuItem.Enabled = this.MultiStrategyConfiguration != null && this.MultiStrategyConfiguration.Strategies != null && this.MultiStrategyConfiguration.Strategies.Count > 1;
            Column.UpdateGraphicsMenuItem(graphicalIndicatorToolStripMenuItem, dataGridView1, _lastContextMenuNeededColumnIndex);

            symbolLinkingToolStripMenuItem.DropDown.Items.Clear();
            // The dock window channel is offered only when this window has a dock window ID, that
            // is, when it is docked.
            bool filterDockingWindows = string.IsNullOrEmpty(GuiEnvironment.GetDockWindowID(this));
            foreach (KeyValuePair<string, Color> channel in SymbolLinkChannels.Channels)
            {
                if (channel.Key == SymbolLinkChannels.DockWindowChannel && filterDockingWindows)
                {
                    continue;
                }
                var item = new ToolStripMenuItem(channel.Key, null, (object a, EventArgs b) =>
                {
                    SetLinkChannel(channel.Key);
                });
                item.BackColor = channel.Value;
                // AltColor picks a text color that reads against the channel color.
                Color fontColor = GradientInfo.AltColor(channel.Value);
                item.ForeColor = fontColor;
                item.Checked = _linkChannel == channel.Key;
                symbolLinkingToolStripMenuItem.DropDown.Items.Add(item);
            }
        }

        void ISymbolLinkingChannel.SetLinkChannel(string linkChannel)
        {
            SetLinkChannel(linkChannel);
        }

        /// <summary>
        /// Also sets the window icon to show the channel.
        /// </summary>
        private void SetLinkChannel(string linkChannel)
        {
            _linkChannel = linkChannel;
            SymbolLinkingChannelsHelper.SetFormIcon(this, "M", linkChannel);
        }

        string ISymbolLinkingChannel.GetLinkChannel()
        {
            return _linkChannel;
        }

        /// <summary>
        /// The Send To submenu is built on first hover, while it still holds only the designer's
        /// placeholder. Later hovers give the existing menu either the selected rows, or the
        /// current row with its symbol, exchange and strategy config.
        /// </summary>
        private void sendSymbolToToolStripMenuItem_MouseEnter(object sender, EventArgs e)
        {
            if (sendSymbolToToolStripMenuItem.DropDownItems.Count == 1)
            {
                sendSymbolToToolStripMenuItem.DropDownItems.Clear();
                _sendToContextMenu = new makeSendToContextMenu(this, this, sendSymbolToToolStripMenuItem, _mostRecentRowData, _sendManager,
                    _individualStrategyConfig, _connectionMaster);
                if (_selectedRowsList.Count > 1)
                {
                    _sendToContextMenu.setRowDataList(_selectedRowsList);
                }
            }
            else
            {
                if (_selectedRowsList.Count > 1)
                {
                    _sendToContextMenu.setRowDataList(_selectedRowsList);
                }
                else
                {
                    string exchange = CommonAlertFields.GetExchange(_mostRecentRowData, "");
                    string symbol = CommonAlertFields.GetSymbol(_mostRecentRowData, "");
                    _sendToContextMenu.setRowData(_mostRecentRowData, _individualStrategyConfig, symbol, exchange, _connectionMaster);
                }
            }
        }

        /// <summary>
        /// Opens help only when the last row has an alert type.
        /// </summary>
        private void getAlertHelpStripMenuItem_Click(object sender, EventArgs e)
        {
            string alert_type = CommonAlertFields.GetAlertType(_mostRecentRowData, "");
            if (alert_type != "")
            {
                GuiEnvironment.gotoHelpForAlert(alert_type);
            }
        }

        /// <summary>
        /// Selects only the row the menu is for and sets symbolSpecificContextMenuOpen, which
        /// freezes hover tracking until the menu closes. The Send To text comes from the
        /// SEND_SYMBOL_TO phrase, with '{symbol}' replaced by the row's symbol, or by nothing when
        /// several rows are selected. A phrase of '---' hides the item. Failures leave the menu as
        /// it is.
        /// </summary>
        private void ShowRowSpecificMenuItems(RowData alert)
        {
            try
            {
                if (_mostRecentRowIndex != -1 && _mostRecentRowIndex < dataGridView1.Rows.Count)
                {
                    symbolSpecificContextMenuOpen = true;
                    foreach (var selectedRow in dataGridView1.SelectedRows)
                    {
                        ((DataGridViewRow)selectedRow).Selected = false;
                    }
                    dataGridView1.Rows[_mostRecentRowIndex].Selected = true;
                    string text = XmlHelper.PropertyForCulture(XmlHelper.Node(_phrases, "SEND_SYMBOL_TO"), "TEXT", "***");
                    if (text == "---")
                    {
                        sendSymbolToToolStripMenuItem.Visible = false;
                    }
                    else
                    {
                        sendSymbolToToolStripMenuItem.Visible = true;
                    }
                    string symbol = CommonAlertFields.GetSymbol(alert, "");
                    if (_selectedRowsList.Count > 1)
                    {
                        symbol = "";
                    }
                    text = text.Replace("{symbol}", symbol);
                    sendSymbolToToolStripMenuItem.Text = text;
                    graphicalIndicatorToolStripMenuItem.Visible = true;
                    ToggleSymbolSpecificMenuItems(true, symbol);
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// Reads the WN value from a config: the text after '&amp;WN=' up to the next '&amp;',
        /// URL-decoded. For example, 'x=1&amp;WN=My%20List&amp;y=2' gives 'My List'. A config that
        /// splits into one piece gives the NO_NAME phrase.
        /// </summary>
        private string getThatWindowName(DataWatcher strategy)
        {
            string[] individualStrings = strategy.Config.Split(new string[] { "&WN=" },
                StringSplitOptions.RemoveEmptyEntries);
            if (individualStrings.Length == 1)
            {
                return XmlHelper.PropertyForCulture(XmlHelper.Node(_phrases, "NO_NAME"), "TEXT", "***");
            }
            else
            {
                return HttpUtility.UrlDecode(individualStrings[1].Split(new char[] { '&' })[0]);
            }
        }

        /// <summary>
        /// Shows the time frame dialog. On a demo login, an accepted dialog puts the checks back on
        /// Real Time and shows the marketing panel; otherwise an accepted dialog checks Time Frame.
        /// </summary>
        private void timeFrameToolStripMenuItem_Click(object sender, EventArgs e)
        {
            GuiEnvironment.RecordUseCase("MultiStrat.RightClick.History.TimeFrame", _sendManager);
            _timeframe.ShowDialog(this);
            _currentlyUsingHistory = true;
            if (_connectionMaster.LoginManager.IsDemo && _timeframe.ClickOK == true)
            {
                _historyErrorOnDemo = true;
                allToolStripMenuItem.Checked = false;
                realTimeToolStripMenuItem.Checked = true;
                timeFrameToolStripMenuItem.Checked = false;
                onAccountStatusChanged();
            }
            else if (_timeframe.ClickOK == true)
            {
                timeFrameToolStripMenuItem.Checked = true;
                realTimeToolStripMenuItem.Checked = false;
                allToolStripMenuItem.Checked = false;
            }
        }

        /// <summary>
        /// Switches back to live data when Real Time was not checked. History markers and flags are
        /// cleared, the window repeat table is emptied and every strategy restarts. If history mode
        /// had disabled Don't Repeat, the window and per-strategy repeat settings saved before
        /// history are put back and the item is enabled again.
        /// </summary>
        private void realTimeToolStripMenuItem_Click(object sender, EventArgs e)
        {
            GuiEnvironment.RecordUseCase("MultiStrat.RightClick.History.RealTime", _sendManager);
            if (realTimeToolStripMenuItem.Checked == false)
            {
                realTimeToolStripMenuItem.Checked = true;
                timeFrameToolStripMenuItem.Checked = false;
                allToolStripMenuItem.Checked = false;
                _historyErrorOnDemo = false;
                _currentlyUsingHistory = false;
                clearToolStripMenuItem.Tag = null;
                columnsToolStripMenuItem.Tag = null;
                actionsToollStripMenuItem.Tag = null;
                _strategyDelayTable.Clear();
                SetConfigStreaming();
                HistoryMode = HistoryModeEnum.Live;
                RefreshWindowName();
                columnsToolStripMenuItem.Enabled = true;
                clearToolStripMenuItem.Enabled = true;
                if (!dontRepeatToolStripMenuItem.Enabled)
                {
                    dontRepeatToolStripMenuItem.Tag = null;
                    _inNoRepeatMode = _previousNoRepeatModeSetting;
                    dontRepeatToolStripMenuItem.Checked = _previousNoRepeatModeSetting;
                    foreach (var datawatcher in _config.Strategies)
                    {
                        datawatcher.InNoRepeatMode = datawatcher.PreviousNoRepeatModeSetting;
                        datawatcher.NoRepeatMenuItemDisabled = false;
                    }
                    dontRepeatToolStripMenuItem.Enabled = true;
                }
            }
        }

        /// <summary>
        /// Runs only when the account status is OK. On a demo login, the marketing panel covers the
        /// grid once history has been tried; otherwise it is hidden.
        /// </summary>
        public void onAccountStatusChanged()
        {
            if (_connectionMaster.LoginManager.AccountStatus != AccountStatus.OK)
                return;
            if ((_connectionMaster.LoginManager.IsDemo && _historyErrorOnDemo) || (_connectionMaster.LoginManager.IsDemo && _currentlyUsingHistory))
            {
                showMarketingPanel();
            }
            else
            {
                hideMarketingPanel();
            }
        }

        /// <summary>
        /// Grid and panel both fill the window, so the panel must come to the front to hide the
        /// grid.
        /// </summary>
        private void showMarketingPanel()
        {
            pnlMarketing.BringToFront();
            pnlMarketing.Visible = true;
            linkLabel.Visible = true;
        }

        private void hideMarketingPanel()
        {
            pnlMarketing.Visible = false;
            pnlMarketing.SendToBack();
        }

        /// <summary>
        /// Hides the panel and sets the History checks back to Real Time.
        /// </summary>
        private void lblGoBack_LinkClicked(object sender, LinkLabelLinkClickedEventArgs e)
        {
            hideMarketingPanel();
            realTimeToolStripMenuItem.Checked = true;
            realTimeToolStripMenuItem_Click(null, new EventArgs());
            timeFrameToolStripMenuItem.Checked = false;
            allToolStripMenuItem.Checked = false;
        }

        /// <summary>
        /// Opens the link target stored in the constructor.
        /// </summary>
        private void linkLabel_LinkClicked(object sender, LinkLabelLinkClickedEventArgs e)
        {
            System.Diagnostics.Process.Start(e.Link.LinkData as string);
        }

        /// <summary>
        /// Resets the history collections and counts the enabled strategies with a non-null config,
        /// stopping each one's earlier history request. HistoryStatus compares Finished with this
        /// count.
        /// </summary>
        public void getNumberSelectedStrategies()
        {
            _selectedStrategies = 0;
            _historyTempList.Clear();
            _historySortedList.Clear();
            foreach (var strategy in _config.Strategies)
            {
                if (strategy.Config != null && strategy.Disabled == false)
                {
                    strategy.StopHistory();
                    _selectedStrategies++;
                }
            }
        }

        /// <summary>
        /// Counts enabled strategies with a valid config; StartHistory divides its row budget by
        /// this number.
        /// </summary>
        private int LiveStrategyCount()
        {
            int liveStrategies = 0;
            foreach (DataWatcher eachDataWatcher in _config.Strategies)
            {
                if (eachDataWatcher.ConfigValid() && !eachDataWatcher.Disabled)
                {
                    liveStrategies++;
                }
            }
            return liveStrategies;
        }

        /// <summary>
        /// Enters history mode. Columns, Don't Repeat and Clear are disabled, and they and Actions
        /// get the Tag 'false'. The window repeat filter is turned off, the mode becomes loading
        /// and the list is cleared. Each valid, enabled strategy is told whether the login is a
        /// demo, gets its repeat item disabled and requests history with the live count as divisor.
        /// With 3 strategies, each asks for up to 333 rows.
        /// </summary>
        public void SetConfigHistory(DateTime? StartTime, DateTime? EndTime)
        {
            _historyTempList.Clear();
            _inNoRepeatMode = false;
            columnsToolStripMenuItem.Enabled = false;
            dontRepeatToolStripMenuItem.Enabled = false;
            dontRepeatToolStripMenuItem.Checked = false;
            dataGridView1.DataSource = _boundList;
            realTimeToolStripMenuItem.Checked = false;
            clearToolStripMenuItem.Enabled = false;
            dontRepeatToolStripMenuItem.Tag = "false";
            actionsToollStripMenuItem.Tag = "false";
            clearToolStripMenuItem.Tag = "false";
            columnsToolStripMenuItem.Tag = "false";
            HistoryMode = HistoryModeEnum.HistoryLoading;

            int liveStrategies = LiveStrategyCount();
            _boundList.Clear();
            foreach (var eachDataWatcher in _config.Strategies)
            {
                if (eachDataWatcher.ConfigValid() && !eachDataWatcher.Disabled)
                {
                    eachDataWatcher.InDemoMode = _connectionMaster.LoginManager.IsDemo;
                    eachDataWatcher.NoRepeatMenuItemDisabled = true;
                    eachDataWatcher.StartHistory(StartTime, EndTime, eachDataWatcher, liveStrategies);
                }
            }
        }

        /// <summary>
        /// Back to live data: rebinds the list, sets Live, restarts every strategy's streaming and
        /// empties the list.
        /// </summary>
        public void SetConfigStreaming()
        {
            dataGridView1.DataSource = _boundList;
            HistoryMode = HistoryModeEnum.Live;
            foreach (var currentDataWatcher in _config.Strategies)
            {
                currentDataWatcher.SwitchToStreaming();
            }
            _boundList.Clear();
        }

        /// <summary>
        /// Builds one strategy's submenu. Every command carries the same Tag index as its parent,
        /// which getSpecificStrategy uses. The strategy's current repeat setting is recorded as its
        /// previous setting here. Its Don't Repeat item is enabled only for a valid config in live
        /// mode when history has not disabled it, and the Colors item shows the strategy's own
        /// colors.
        /// </summary>
        private void populateStrategyOperations(ToolStripMenuItem strategyMenu, DataWatcher strategy)
        {
            int tag = (int)strategyMenu.Tag;
            ToolStripMenuItem configure = new ToolStripMenuItem();
            configure.Click += strategyConfig_Click;
            configure.Text = XmlHelper.PropertyForCulture(XmlHelper.Node(_phrases, "CONFIGURE"), "TEXT", "***");
            configure.Tag = tag;
            strategyMenu.DropDownItems.Add(configure);
            ToolStripMenuItem collaborate = new ToolStripMenuItem();
            collaborate.Click += new System.EventHandler(collaborate_Click);
            collaborate.Text = XmlHelper.PropertyForCulture(XmlHelper.Node(_phrases, "COLLABORATE"), "TEXT", "***");
            collaborate.Tag = tag;
            strategyMenu.DropDownItems.Add(collaborate);

            ToolStripMenuItem duplicate = new ToolStripMenuItem();
            duplicate.Click += duplicate_Click;
            duplicate.Text = XmlHelper.PropertyForCulture(XmlHelper.Node(_phrases, "DUPLICATE"), "TEXT", "***");
            duplicate.Tag = tag;
            duplicate.Enabled = strategy.ConfigValid();
            strategyMenu.DropDownItems.Add(duplicate);

            ToolStripMenuItem dontRepeat = new ToolStripMenuItem();
            dontRepeat.Click += new System.EventHandler(dontRepeat_Click);
            dontRepeat.Checked = strategy.InNoRepeatMode;
            strategy.PreviousNoRepeatModeSetting = strategy.InNoRepeatMode;
            dontRepeat.Text = XmlHelper.PropertyForCulture(XmlHelper.Node(_phrases, "NO_REPEAT"), "TEXT", "***");
            dontRepeat.Tag = tag;
            dontRepeat.Enabled = strategy.ConfigValid() && !strategy.NoRepeatMenuItemDisabled && HistoryMode == HistoryModeEnum.Live;
            strategyMenu.DropDownItems.Add(dontRepeat);

            ToolStripMenuItem colors = new ToolStripMenuItem();
            colors.Click += strategyColors_Click;
            colors.Text = XmlHelper.PropertyForCulture(XmlHelper.Node(_phrases, "COLORS"), "TEXT", "***");
            colors.Tag = tag;
            colors.ForeColor = strategy.Style.ForeColor;
            colors.BackColor = strategy.Style.BackColor;
            strategyMenu.DropDownItems.Add(colors);

            ToolStripMenuItem delete = new ToolStripMenuItem();
            delete.Click += new System.EventHandler(delete_Click);
            delete.Text = XmlHelper.PropertyForCulture(XmlHelper.Node(_phrases, "DELETE"), "TEXT", "***");
            delete.Tag = tag;
            delete.Enabled = strategy.ConfigValid();
            strategyMenu.DropDownItems.Add(delete);
            strategyMenu.DropDownItems.Add(new ToolStripSeparator());

            ToolStripMenuItem runOddsmaker = new ToolStripMenuItem();
            runOddsmaker.Click += new System.EventHandler(oddsMaker_Click);
            runOddsmaker.Text = XmlHelper.PropertyForCulture(XmlHelper.Node(_phrases, "RUN_ODDSMAKER"), "TEXT", "***");
            runOddsmaker.Tag = tag;
            runOddsmaker.Enabled = strategy.ConfigValid();
            strategyMenu.DropDownItems.Add(runOddsmaker);

            ToolStripMenuItem openAlert = new ToolStripMenuItem();
            openAlert.Click += new System.EventHandler(openAlert_Click);
            openAlert.Text = XmlHelper.PropertyForCulture(XmlHelper.Node(_phrases, "OPEN_ALERT"), "TEXT", "***");
            openAlert.Tag = tag;
            openAlert.Enabled = strategy.ConfigValid();
            strategyMenu.DropDownItems.Add(openAlert);
        }

        /// <summary>
        /// Disabled restarts or stops the strategy's data when its value changes.
        /// </summary>
        private void item_CheckedChanged(Object sender, EventArgs e)
        {
            DataWatcher strategy = getSpecificStrategy(sender);
            bool isChecked = (sender as ToolStripMenuItem).Checked;
            strategy.Disabled = !isChecked;
        }

        /// <summary>
        /// After configuring, History's 'false' marker is removed once there is more than one
        /// strategy entry.
        /// </summary>
        private void strategyConfig_Click(Object sender, EventArgs e)
        {
            GuiEnvironment.RecordUseCase("MultiStrat.RightClick.Strategies.Config", _sendManager);
            DataWatcher strategy = getSpecificStrategy(sender);
            ((ToolStripMenuItem)sender).Text = strategy.Name;
            _config.configureStrategy(strategy);
            if (_config.Strategies.Count > 1)
            {
                historyToolStripMenuItem.Tag = null;
            }
        }

        /// <summary>
        /// The symbol list cache may be missing, in which case null is passed on.
        /// </summary>
        private void collaborate_Click(Object sender, EventArgs e)
        {
            GuiEnvironment.RecordUseCase("MultiStrat.RightClick.Strategies.Collaborate", _sendManager);
            DataWatcher strategy = getSpecificStrategy(sender);
            var symbolLists = GuiEnvironment.GetSymbolListsCacheManager(_connectionMaster)?.GetSymbolLists();
            var containsPrivateSymbolList = HandlesStrategyUtils.StrategyConfigContainsPrivateList(strategy.Config, symbolLists);
            _config.collaborate(strategy, containsPrivateSymbolList);
        }

        /// <summary>
        /// Checks all strategies for private symbol lists first. A true result from collaborateAll
        /// clears the data.
        /// </summary>
        private void collaborateAllToolStripMenuItem_Click(object sender, EventArgs e)
        {
            GuiEnvironment.RecordUseCase("MultiStrat.RightClick.CollaborateAll", _sendManager);
            var containsPrivateSymbolList = StrategyContainsPrivateList();
            if (_config.collaborateAll(containsPrivateSymbolList))
            {
                onClearData();
            }
            lblWelcome.Visible = false;
        }

        /// <summary>
        /// Applies a full configuration string and empties the list.
        /// </summary>
        public void SetConfiguration(string config)
        {
            _config.SetConfiguration(config);
            _boundList.Clear();
        }

        private void strategyColors_Click(Object sender, EventArgs e)
        {
            GuiEnvironment.RecordUseCase("MultiStrat.RightClick.Strategies.Colors", _sendManager);
            _config.setStrategyColors(getSpecificStrategy(sender));
        }

        /// <summary>
        /// After the dialog closes, the item's check shows whether any action is in use.
        /// </summary>
        private void actionsToollStripMenuItem_Click(object sender, EventArgs e)
        {
            GuiEnvironment.RecordUseCase("MultiStrat.RightClick.Actions", _sendManager);
            _actions.ShowDialog();
            if (_actions.InUse())
            {
                actionsToollStripMenuItem.Checked = true;
            }
            else
            {
                actionsToollStripMenuItem.Checked = false;
            }
        }

        private void duplicate_Click(Object sender, EventArgs e)
        {
            GuiEnvironment.RecordUseCase("MultiStrat.RightClick.Strategies.Duplicate", _sendManager);
            DataWatcher strategy = getSpecificStrategy(sender);
            _config.copy(strategy);
        }

        /// <summary>
        /// The Tag gives the position used by delete. When the list becomes empty, a new entry is
        /// added and the list cleared. History is marked 'false' whenever one entry remains.
        /// </summary>
        private void delete_Click(Object sender, EventArgs e)
        {
            GuiEnvironment.RecordUseCase("MultiStrat.RightClick.Strategies.Delete", _sendManager);
            DataWatcher strategy = getSpecificStrategy(sender);
            int i = (int)((ToolStripMenuItem)sender).Tag;
            _config.delete(strategy, i);
            if (_config.isStrategyListEmpty())
            {
                _boundList.Clear();
                _config.add();
                historyToolStripMenuItem.Tag = "false";
            }
            if (_config.Strategies.Count == 1)
            {
                historyToolStripMenuItem.Tag = "false";
            }
        }

        /// <summary>
        /// Per-strategy repeat setting. On OK the window filter is turned off, so only per-strategy
        /// filters apply. The strategy's table is emptied and only its data restarts; rows already
        /// in the grid stay.
        /// </summary>
        void dontRepeat_Click(Object sender, EventArgs e)
        {
            GuiEnvironment.RecordUseCase("MultiStrat.RightClick.Strategies.DontRepeat", _sendManager);
            DataWatcher eachDataWatcher = getSpecificStrategy(sender);
            ToolStripMenuItem indRepeat = ((ToolStripMenuItem)sender);
            using (NoRepeat noRepeat = new NoRepeat(eachDataWatcher.InNoRepeatMode, eachDataWatcher.RepeatInterval, 2))
            {
                if (noRepeat.ShowDialog() == DialogResult.OK)
                {
                    _inNoRepeatMode = false;
                    _previousNoRepeatModeSetting = false;
                    dontRepeatToolStripMenuItem.Checked = false;
                    if (noRepeat.SymbolDelayOptionChecked)
                    {
                        indRepeat.Checked = true;
                        eachDataWatcher.InNoRepeatMode = true;
                        eachDataWatcher.RepeatInterval = noRepeat.TimeDelay;
                        eachDataWatcher.PreviousNoRepeatModeSetting = true;
                        eachDataWatcher.StrategyDelayTable.Clear();
                        eachDataWatcher.SwitchToStreaming();
                    }
                    else
                    {
                        indRepeat.Checked = false;
                        eachDataWatcher.InNoRepeatMode = false;
                        eachDataWatcher.PreviousNoRepeatModeSetting = false;
                        eachDataWatcher.StrategyDelayTable.Clear();
                        eachDataWatcher.SwitchToStreaming();
                    }
                }
            }
        }

        /// <summary>
        /// Reuses an open alert window that shows the same config, passing it the odds settings and
        /// bringing it forward. Otherwise a new one is opened with this window's column colors,
        /// written as COLUMN_COLOR nodes the same way SaveLayout writes them, and placed relative
        /// to this window.
        /// </summary>
        private void openAlert_Click(object sender, EventArgs e)
        {
            DataWatcher chosenStrategy = getSpecificStrategy(sender);
            GuiEnvironment.RecordUseCase("MultiStrat.RightClick.Strategies.OpenAlert", _sendManager);
            var openAlerts = Application.OpenForms.OfType<AlertForm>().Where(x => !x.IsDisposed && x.GetConfigString() == chosenStrategy.Config).ToList();
            if (openAlerts.Count > 0)
            {
                AlertForm openAlert = openAlerts.First();
                openAlert.SetOddsMakerSettings(chosenStrategy._userOddsSettings);
                openAlert.WindowState = FormWindowState.Normal;
                openAlert.BringToFront();
                return;
            }

            chosenStrategy._alert = new AlertForm(_connectionMaster, chosenStrategy.Config);
            XmlDocument doc = new XmlDocument();
            XmlNode description = doc.CreateElement("NEWDOC");
            XmlNode columnColors = XmlHelper.NewNode(description, "COLUMN_COLORS");
            foreach (string columnname in _columnColors.Keys)
            {
                XmlNode colorNode = XmlHelper.NewNode(columnColors, "COLUMN_COLOR");
                colorNode.SetProperty("COLUMN", columnname);
                _columnColors[columnname].Save(colorNode);
            }
            chosenStrategy._alert.SetColumnColors(description);
            chosenStrategy._alert.SetOddsMakerSettings(chosenStrategy._userOddsSettings);
            GuiEnvironment.SetWindowOpeningPosition(chosenStrategy._alert, this);
            var contextMenuStrip = LayoutManager.GetContextMenu(chosenStrategy._alert);
            if (contextMenuStrip != null)
            {
                contextMenuStrip.Opening += LayoutManager.Instance().contextMenuStrip_Opening;
            }
            chosenStrategy._alert.Show();
        }

        /// <summary>
        /// Opens the odds window as a dialog. When windows open relative to the main window, it
        /// goes 50 pixels right and down from the main window's corner. If that spot leaves the
        /// working area, it goes 50 pixels from this screen's corner instead.
        /// </summary>
        private void oddsMaker_Click(Object sender, EventArgs e)
        {
            DataWatcher chosenStrategy = getSpecificStrategy(sender);
            GuiEnvironment.RecordUseCase("MultiStrat.RightClick.Strategies.Oddsmaker", _sendManager);
            chosenStrategy._alert = new AlertForm(_connectionMaster, chosenStrategy.Config);
            chosenStrategy._odds = new CyleNia.TIProGUI.OddsMaker.OddsMakerConfigWindow(chosenStrategy.Config, _connectionMaster, chosenStrategy.Name, chosenStrategy, chosenStrategy._userOddsSettings);
            if (GuiEnvironment.openRelativeToMainWindow)
            {
                Screen thisScreen = Screen.FromControl(this);
                Rectangle workingArea = thisScreen.WorkingArea;
                chosenStrategy._odds.Location = new Point(GuiEnvironment.currentMainWindowLeft + 50, GuiEnvironment.currentMainWindowTop + 50);
                if (!workingArea.Contains(chosenStrategy._odds.DesktopBounds))
                {
                    chosenStrategy._odds.Location = new Point(thisScreen.Bounds.X + 50, thisScreen.Bounds.Y + 50);
                }
            }
            chosenStrategy._odds.ShowDialog();
        }

        /// <summary>
        /// The Tag is the strategy's index when the menu was built. The menu is rebuilt on each
        /// opening, so the indices match the list while it is open.
        /// </summary>
        private DataWatcher getSpecificStrategy(object s)
        {
            int index = (int)((ToolStripMenuItem)s).Tag;
            return _config.Strategies[index];
        }

        /// <summary>
        /// Ignored in Fill mode. Setting a headed column, or the Strategies column, to
        /// MIN_COLUMN_WIDTH or less stops auto-sizing and sets every row to DEFAULT_ROW_HEIGHT.
        /// Otherwise auto-sizing comes back when a sector column changes, or when another column
        /// changes while the description column is collapsed.
        /// </summary>
        private void dataGridView1_ColumnWidthChanged(object sender, DataGridViewColumnEventArgs e)
        {
            string sectColumn;
            if (dataGridView1.AutoSizeColumnsMode != DataGridViewAutoSizeColumnsMode.Fill)
            {
                sectColumn = getSectColumn(e.Column);
                if (e.Column.Width <= MIN_COLUMN_WIDTH && (e.Column.HeaderText != "" || e.Column.Name == "Strategies"))
                {
                    //We need the rowdata to have at least as high a height as the single cell.
                    //It's not clear to me why this is the only important case or why we don't need to do this for
                    //the single cell.  It does keep the row data as big as we need.
                    dataGridView1.AutoSizeRowsMode = DataGridViewAutoSizeRowsMode.None;
                    foreach (DataGridViewRow row in dataGridView1.Rows)
                    {
                        row.Height = DEFAULT_ROW_HEIGHT;
                    }
                }
                else if (e.Column.HeaderText != sectColumn && isVerboseColumnWidthMinimum())
                {
                    dataGridView1.AutoSizeRowsMode = DataGridViewAutoSizeRowsMode.AllCells;
                }
                else if (e.Column.HeaderText == sectColumn)
                {
                    dataGridView1.AutoSizeRowsMode = DataGridViewAutoSizeRowsMode.AllCells;
                }
            }
        }

        /// <summary>
        /// Returns the header text when it names one of TopListForm's sector columns, else an empty
        /// string.
        /// </summary>
        private string getSectColumn(DataGridViewColumn column)
        {
            string sectColumn = "";
            string theColumnName = column.HeaderText;
            foreach (string col in TopListForm.sectorColumns)
            {
                if (theColumnName == col)
                {
                    sectColumn = col;
                    break;
                }
            }
            return sectColumn;
        }

        /// <summary>
        /// True when the Description column is at MIN_COLUMN_WIDTH or less.
        /// </summary>
        private bool isVerboseColumnWidthMinimum()
        {
            foreach (DataGridViewColumn column in dataGridView1.Columns)
            {
                if (column.HeaderText == VERBOSE_COLUMN_HEADER && column.Width <= MIN_COLUMN_WIDTH)
                {
                    return true;
                }
            }
            return false;
        }

        WindowIconCache ISaveLayout.WindowIconCache { get { return WindowIconCache; } }

        private void saveToCloudToolStripMenuItem_Click(object sender, EventArgs e)
        {
            SaveToCloud.DoIt(_sendManager, this, false);
        }

        /// <summary>
        /// Detaches the shared graphics handler and stops every strategy's history and streaming.
        /// It then removes the strategies and empties the grid.
        /// </summary>
        private void MultiStrategy_FormClosed(object sender, FormClosedEventArgs e)
        {
            graphicalIndicatorToolStripMenuItem.Click -= Column.GraphicsMenuItemCallback;
            foreach (var strategy in _config.Strategies)
            {
                strategy.StopHistory();
                strategy.stopStreaming();
            }
            _config.RemoveAllStrategies();
            dataGridView1.Columns.Clear();
            _boundList.Clear();
            contextMenuStrip1.Opening -= LayoutManager.Instance().contextMenuStrip_Opening;
        }

        private void configureAllToolStripMenuItem_Click(object sender, EventArgs e)
        {
            DoMultiConfig();
        }

        /// <summary>
        /// Popup the dialog windows, if appropriate, to configure every strategy in
        /// this MultiStrategy.
        /// </summary>
        private void DoMultiConfig()
        {
            using (MultiConfigStrategyChooser donor = new MultiConfigStrategyChooser())
            {
                donor.Strategies = MultiStrategyConfiguration.Strategies;
                donor.StartPosition = FormStartPosition.CenterParent;
                if (donor.ShowDialog() == DialogResult.OK)
                {
                    List<DataWatcher> strategiesToModify = donor.SelectedStrategies;
                    bool retryAsNormal = false;
                    // Delegate equality compares the methods called, so this tests whether the
                    // small window is the current default.
                    if (ConfigWindowWrapper.DefaultFactory == new ConfigWindowWrapper.Factory(SmallConfigWindowWrapper.Factory))
                    {
                        //  The small config window does not support multiple
                        //  strategies.  Just use the big config window!
                        retryAsNormal = true;
                        ConfigWindowWrapper.DefaultFactory = TraditionalConfigWindowWrapper.Factory;
                    }
                    var strategyManipulator = ConfigWindowWrapper.DefaultFactory(ConfigurationType.MultiStrategy, _connectionMaster);
                    strategyManipulator.MultiStrategies = strategiesToModify;
                    strategyManipulator.HideColumns = true;
                    strategyManipulator.ShowIt();
                    if (!strategyManipulator.Canceled)
                    {
                        // Changes are keyed by each strategy's config from before editing. Setting
                        // Config restarts that strategy with the new one.
                        var changes = strategyManipulator.StrategyChanges;
                        foreach (DataWatcher currentStrategy in strategiesToModify)
                        {
                            if (currentStrategy.Config != null)
                            {
                                string currentStrategyConfig = currentStrategy.Config;
                                if (changes.ContainsKey(currentStrategyConfig))
                                {
                                    currentStrategy.Config = changes[currentStrategyConfig];
                                    //  Note that config might not have changed, but the name might have changed.
                                }
                            }
                        }
                    }
                    // The small window is put back as the default after the edit.
                    if (retryAsNormal)
                    {
                        ConfigWindowWrapper.DefaultFactory = SmallConfigWindowWrapper.Factory;
                    }
                }
            }
        }

        /// <summary>
        /// The item does not check itself on click, so its current check is inverted, the columns
        /// are rebuilt and the check is updated.
        /// </summary>
        private void textHeadersToolStripMenuItem_Click(object sender, EventArgs e)
        {
            _textHeaders = !textHeadersToolStripMenuItem.Checked;
            RefreshColumns();
            UpdateTextHeadersMenuItem();
        }

        void UpdateTextHeadersMenuItem()
        {
            textHeadersToolStripMenuItem.Checked = _textHeaders;
        }

        /// <summary>
        /// Windows 10 size adjustments are set only when snapping is turned on; turning it off
        /// leaves them as they were.
        /// </summary>
        public void SetSnapToGrid(bool enabled)
        {
            formSnapper1.Enabled = enabled;
            if (GuiEnvironment.RunningWin10 && enabled)
            {
                formSnapper1.Win10HeightAdjustment = GuiEnvironment.HEIGHT_INCREASE;
                formSnapper1.Win10WidthAdjustment = GuiEnvironment.WIDTH_INCREASE;
            }
        }

        /// <summary>
        /// Keyboard linking: Return sends the selected row's symbol, and Space moves to the next
        /// row and sends it. Full-row selection and a cell selection within one row are handled
        /// alike. When the next row is hidden, the view scrolls two rows at a time until it shows;
        /// when only the row after it is hidden, it scrolls one row. On the last row, Space does
        /// nothing.
        /// </summary>
        private void dataGridView1_KeyUp(object sender, System.Windows.Forms.KeyEventArgs e)
        {
            string listName = _symbolLinking.SavedSymbolListName;
            int i = 0;
            if (dataGridView1.SelectedRows.Count == 1)
            {
                if (e.KeyCode == Keys.Return)//Go to the current symbol
                {
                    i = dataGridView1.SelectedRows[0].Index;
                    RowData rowData = _boundList[i];
                    string columnValue = CommonAlertFields.GetSymbol(rowData, "");
                    string exchangeValue = CommonAlertFields.GetExchange(rowData, "");
                    dataGridView1.PerformLayout();
                    SendToExternalLinking(rowData);
                }
                else if (e.KeyCode == Keys.Space)//Go to the next symbol
                {
                    int tempRow = dataGridView1.SelectedRows[0].Index;
                    i = tempRow + 1;
                    if (i <= _boundList.Count - 1)
                    {
                        SetCurrentCell(i);
                        dataGridView1.Rows[tempRow].Selected = false;
                        dataGridView1.Rows[i].Selected = true;
                        RowData rowData = _boundList[i];
                        string columnValue = CommonAlertFields.GetSymbol(rowData, "");
                        string exchangeValue = CommonAlertFields.GetExchange(rowData, "");
                        if (!dataGridView1.Rows[i].Displayed)//Scroll down a couple of rows when the user goes to the next row if the row
                        {//is not fully visible on the screen
                            try
                            {
                                while (!dataGridView1.Rows[i].Displayed)
                                {
                                    int rowToScrollTo = dataGridView1.FirstDisplayedScrollingRowIndex;
                                    dataGridView1.FirstDisplayedScrollingRowIndex = rowToScrollTo + 2;
                                }
                                dataGridView1.PerformLayout();
                            }
                            catch
                            {
                            }
                        }
                        else
                        {
                            if (i + 1 < _boundList.Count && !dataGridView1.Rows[i + 1].Displayed)
                            {
                                try
                                {
                                    int rowToScrollTo = dataGridView1.FirstDisplayedScrollingRowIndex;
                                    dataGridView1.FirstDisplayedScrollingRowIndex = rowToScrollTo + 1;
                                    dataGridView1.PerformLayout();
                                }
                                catch
                                {
                                }
                            }
                        }
                        SendToExternalLinking(rowData);
                    }
                }
            }
            else if (dataGridView1.SelectedCells.Count != 0 && !TopListForm.moreThanOneRowWithSelectedCells(dataGridView1))
            {
                if (e.KeyCode == Keys.Return)//Go to the current symbol with a cell selection
                {
                    i = dataGridView1.SelectedCells[0].RowIndex;
                    RowData rowData = _boundList[i];
                    string columnValue = CommonAlertFields.GetSymbol(rowData, "");
                    string exchangeValue = CommonAlertFields.GetExchange(rowData, "");
                    SendToExternalLinking(rowData);
                }
                else if (e.KeyCode == Keys.Space)
                {
                    int tempRow = dataGridView1.SelectedCells[0].RowIndex;
                    int col = dataGridView1.SelectedCells[0].ColumnIndex;
                    i = tempRow + 1;
                    if (i <= _boundList.Count - 1)
                    {
                        dataGridView1.CurrentCell = dataGridView1[col, i];
                        RowData rowData = _boundList[i];
                        string columnValue = CommonAlertFields.GetSymbol(rowData, "");
                        string exchangeValue = CommonAlertFields.GetExchange(rowData, "");
                        if (!dataGridView1.Rows[i].Displayed)
                        {
                            try
                            {
                                while (!dataGridView1.Rows[i].Displayed)
                                {
                                    int rowToScrollTo = dataGridView1.FirstDisplayedScrollingRowIndex;
                                    dataGridView1.FirstDisplayedScrollingRowIndex = rowToScrollTo + 2;
                                }
                                dataGridView1.PerformLayout();
                            }
                            catch
                            {
                            }
                        }
                        else
                        {
                            if (i + 1 < _boundList.Count && !dataGridView1.Rows[i + 1].Displayed)
                            {
                                try
                                {
                                    int rowToScrollTo = dataGridView1.FirstDisplayedScrollingRowIndex;
                                    dataGridView1.FirstDisplayedScrollingRowIndex = rowToScrollTo + 1;
                                    dataGridView1.PerformLayout();
                                }
                                catch
                                {
                                }
                            }
                        }
                        SendToExternalLinking(rowData);
                    }
                }
            }
        }

        /// <summary>
        /// Makes the first visible column of the row current, walking the column collection in
        /// index order.
        /// </summary>
        private void SetCurrentCell(int currentRow)
        {
            int cellCount = 0;
            foreach (var col in dataGridView1.Columns)
            {
                if (((Column)col).Visible == true)
                {
                    dataGridView1.CurrentCell = dataGridView1[cellCount, currentRow];
                    return;
                }
                cellCount++;
            }
        }

        private bool _limitedMode;
        public bool LimitedMode
        {
            get { return _limitedMode; }
            set { _limitedMode = value; }
        }

        public void ShowConfiguration()
        {
            DoMultiConfig();
        }

        /// <summary>
        /// Lists every strategy's config as an alert configuration, invalid ones included.
        /// </summary>
        public List<StrategyConfig> GetStrategyConfigs()
        {
            List<StrategyConfig> configs = new List<StrategyConfig>();
            foreach (DataWatcher currentStrategy in this.MultiStrategyConfiguration.Strategies)
            {
                StrategyConfig config;
                config.Config = currentStrategy.Config;
                config.ConfigurationType = ConfigurationType.Alerts;
                configs.Add(config);
            }
            return configs;
        }

        private void pinnedToolStripMenuItem_Click(object sender, EventArgs e)
        {
            _pinned = pinnedToolStripMenuItem.Checked;
        }

        /// <summary>
        /// Skipped while history is loading. Otherwise tracks the entered row and, with up/down
        /// integration on, sends it when the grid has focus and an arrow key is held.
        /// </summary>
        private void dataGridView1_RowEnter(object sender, DataGridViewCellEventArgs e)
        {
            if (HistoryMode != HistoryModeEnum.HistoryLoading)
            {
                int row = e.RowIndex;
                if (row != -1)
                {
                    if (row < _boundList.Count)
                    {
                        _mostRecentRowIndex = row;
                        _mostRecentRowData = _boundList[row];
                        if (GuiEnvironment.IntegrationSupportUpDownKeys)
                        {
                            if (dataGridView1.Focused)
                            {
                                if (UpDownKeys.IsHeld())
                                {
                                    SendToExternalLinking(_mostRecentRowData);
                                }
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// In live mode, streaming restarts with an empty repeat table. In history mode the Real
        /// Time item is clicked, and if history was still loading, streaming is restarted once
        /// more.
        /// </summary>
        public void onClearData()
        {
            bool inLoadingMode = false;
            if (realTimeToolStripMenuItem.Checked)
            {
                _strategyDelayTable.Clear();
                SetConfigStreaming();
            }
            else
            {
                if (HistoryMode == HistoryModeEnum.HistoryLoading)
                {
                    inLoadingMode = true;
                }
                realTimeToolStripMenuItem.PerformClick();
                if (inLoadingMode)
                {
                    SetConfigStreaming();
                }
            }
        }

        /// <summary>
        /// Requests all history when it is not already chosen. On a demo login the checks go back
        /// to Real Time and the marketing panel shows. Otherwise the Done count is reset,
        /// strategies are counted and history starts with no time limits.
        /// </summary>
        private void allToolStripMenuItem_Click(object sender, EventArgs e)
        {
            if (allToolStripMenuItem.Checked == false)
            {
                allToolStripMenuItem.Checked = true;
                realTimeToolStripMenuItem.Checked = false;
                timeFrameToolStripMenuItem.Checked = false;
                _currentlyUsingHistory = true;
                if (_connectionMaster.LoginManager.IsDemo)
                {
                    _historyErrorOnDemo = true;
                    allToolStripMenuItem.Checked = false;
                    realTimeToolStripMenuItem.Checked = true;
                    timeFrameToolStripMenuItem.Checked = false;
                    onAccountStatusChanged();
                    return;
                }
                Finished = 0;
                getNumberSelectedStrategies();
                SetConfigHistory(null, null);
            }
        }

        /// <summary>
        /// Docked windows copy their title to the parent form.
        /// </summary>
        private void MultiStrategy_TextChanged(object sender, EventArgs e)
        {
            if (_dockPanelMode)
            {
                Form form = this.Parent as Form;
                if (form != null)
                {
                    form.Text = this.Text;
                }
            }
        }

        /// <summary>
        /// Reloads the current mode. Live restarts streaming, All requests history again, and Time
        /// Frame has the dialog reload its settings. Nothing happens on a demo login.
        /// </summary>
        public void RefreshNow()
        {
            if (_connectionMaster.LoginManager.IsDemo)
            {
                // don't allow in demo.
                return;
            }

            if (realTimeToolStripMenuItem.Checked)
            {
                SetConfigStreaming();
            }
            else if (allToolStripMenuItem.Checked)
            {
                Finished = 0;
                getNumberSelectedStrategies();
                SetConfigHistory(null, null);
            }
            else
            {
                if (timeFrameToolStripMenuItem.Checked)
                {
                    _timeframe.LoadSettings();
                }
            }
        }

        /// <summary>
        /// Stops at the first strategy whose config uses a private symbol list.
        /// </summary>
        public bool StrategyContainsPrivateList()
        {
            bool containsPrivateSymbolList = false;
            int index = 0;
            var symbolLists = GuiEnvironment.GetSymbolListsCacheManager(_connectionMaster)?.GetSymbolLists();
            while (index < _config.Strategies.Count && !containsPrivateSymbolList)
            {
                containsPrivateSymbolList = HandlesStrategyUtils.StrategyConfigContainsPrivateList(_config.Strategies[index].Config, symbolLists);
                index++;
            }
            return containsPrivateSymbolList;
        }

        /// <summary>
        /// A WhyNoMatch for the chosen symbol, columns and times is created only when at least one
        /// strategy is selected.
        /// </summary>
        private void missingSymbolCheckToolStripMenuItem_Click(object sender, EventArgs e)
        {
            MissingSymbolCheckFormChooser symbolCheck = new MissingSymbolCheckFormChooser(this);
            if (symbolCheck.ShowDialog() == DialogResult.OK)
            {
                var strategiesToModify = symbolCheck.GetSelectedStrategies();
                if (strategiesToModify.Count > 0)
                    new WhyNoMatch(this,
                        strategiesToModify,
                        symbolCheck.Symbol,
                        symbolCheck.FilterToColumns,
                        symbolCheck.StartTime,
                        symbolCheck.EndTime);
            }
        }

        /// <summary>
        /// Live, waiting for history, or showing history; RefreshWindowName tags the title from
        /// this value.
        /// </summary>
        private enum HistoryModeEnum { Live, HistoryLoading, HistoryDone };

        /// <summary>
        /// Shows each row's strategy name. The cell value is ignored: the name is read from the
        /// bound list at the row index, and an index beyond the list gives an empty string.
        /// </summary>
        private class StrategyNameCell : DataGridViewTextBoxCell, IProvidesAlignment
        {
            public DataGridViewContentAlignment Alignment()
            {
                return DataGridViewContentAlignment.MiddleLeft;
            }

            protected override object GetFormattedValue(object value, int rowIndex, ref DataGridViewCellStyle cellStyle, TypeConverter valueTypeConverter, TypeConverter formattedValueTypeConverter, DataGridViewDataErrorContexts context)
            {
                BindingList<RowData> list = (BindingList<RowData>)DataGridView.DataSource;
                if (rowIndex >= list.Count)
                {
                    return "";
                }
                DataWatcher dw = list[rowIndex].GetAsObject(typeof(DataWatcher)) as DataWatcher;
                return dw.Name;
            }
        }

        /// <summary>
        /// One strategy in the window: its config, row style, repeat filter state and data
        /// subscriptions. Each callback moves to the window's thread and compares its source with
        /// the current subscription, so events from a replaced subscription are dropped.
        /// </summary>
        public class DataWatcher : IHoldOddsMakerConfig
        {
            public DataWatcher(MultiStrategy owner)
            {
                _owner = owner;
                // A copy of the grid's default style with no font, so the strategy's colors can
                // differ while the font comes from the grid.
                Style = _owner.dataGridView1.DefaultCellStyle.Clone();
                Style.Font = null;
                _phrases = XmlHelper.Node(
                    XmlHelper.Node(GuiEnvironment.XmlConfig, FORM_TYPE), "PHRASES");
            }

            public string Name { get; set; }
            public DataGridViewCellStyle Style { get; private set; }

            private string _config;
            /// <summary>
            /// Setting a non-empty config replaces its show columns with the window's column
            /// string. Every assignment, null included, clears the symbol plus flag and restarts
            /// the data, which first stops the old subscriptions.
            /// </summary>
            public string Config
            {
                get
                {
                    return _config;
                }
                set
                {
                    _config = value;
                    if (value != "" && value != null)
                    {
                        ReplaceColumnData();
                    }
                    _addedSymbolPlusColumns = false;
                    StartData();
                }
            }

            /// <summary>
            /// Repeat setting saved before history mode and restored on the return to Real Time.
            /// </summary>
            private bool _previousNoRepeatModeSetting;
            public bool PreviousNoRepeatModeSetting
            {
                get { return _previousNoRepeatModeSetting; }
                set { _previousNoRepeatModeSetting = value; }
            }

            private bool _inNoRepeatMode;
            public bool InNoRepeatMode
            {
                get { return _inNoRepeatMode; }
                set { _inNoRepeatMode = value; }
            }

            private int _repeatInterval = 5;
            public int RepeatInterval
            {
                get { return _repeatInterval; }
                set { _repeatInterval = value; }
            }

            bool _dontRepeatDisabled = false;
            public bool NoRepeatMenuItemDisabled
            {
                get { return _dontRepeatDisabled; }
                set { _dontRepeatDisabled = value; }
            }

            /// <summary>
            /// Per-strategy repeat table, mapping a symbol to the time of the last alert shown.
            /// </summary>
            private Dictionary<string, DateTime> _strategyDelayTable =
               new Dictionary<string, DateTime>();
            public Dictionary<string, DateTime> StrategyDelayTable
            {
                get { return _strategyDelayTable; }
                set { _strategyDelayTable = value; }
            }

            /// <summary>
            /// A config is valid when it is neither null nor empty.
            /// </summary>
            public bool ConfigValid()
            {
                return _config != "" && _config != null;
            }

            public AlertForm _alert;
            public OddsMakerConfigWindow _odds;
            private MultiStrategy _owner;
            private List<XmlNode> _phrases;
            BackgroundWorker backgroundWorker1 = new BackgroundWorker();
            StreamingAlerts _streamingAlerts;
            /// <summary>
            /// _history serves history mode; _initialHistory is the one-row request made whenever
            /// streaming starts.
            /// </summary>
            History _history;
            History _initialHistory;
            private bool _inDemoMode;
            /// <summary>
            /// _addedSymbolPlusColumns makes the missing-column check run once per config. The list
            /// holds the columns to add, and _addedConfigFields holds the text last added.
            /// </summary>
            private bool _addedSymbolPlusColumns;
            private List<ColumnInfo> _additionalSymbolPlusColumns = new List<ColumnInfo>();
            private string _addedConfigFields = "";
            public bool InDemoMode { get { return _inDemoMode; } set { _inDemoMode = value; } }
            public OddsMakerConfiguration.OddsMakerConfigMemento _userOddsSettings = new OddsMakerConfiguration.OddsMakerConfigMemento();
            private bool _disabled;
            /// <summary>
            /// Only a real change restarts or stops the data.
            /// </summary>
            public bool Disabled
            {
                get
                {
                    return _disabled;
                }
                set
                {
                    if (value != _disabled)
                    {
                        _disabled = value;
                        StartData();
                    }
                }
            }

            public bool isSymbolPresent(string symbol)
            {
                if (_strategyDelayTable.ContainsKey(symbol))
                {
                    return true;
                }
                else
                {
                    return false;
                }
            }

            public void removeSymbol(string symbol)
            {
                _strategyDelayTable.Remove(symbol);
            }

            /// <summary>
            /// Returns null when the symbol is not in the table.
            /// </summary>
            public DateTime? fetchStoredDictionaryTime(string symbol)
            {
                DateTime? dtToReturn = null;
                if (_strategyDelayTable.ContainsKey(symbol))
                {
                    var value = _strategyDelayTable[symbol];
                    dtToReturn = value;
                }
                return dtToReturn;
            }

            /// <summary>
            /// Swaps the config's column keys for the window's. For example,
            /// 'a=1&amp;show0=D_Symbol&amp;col_ver=2' with window columns
            /// '&amp;show0=D_Time&amp;show1=' becomes 'a=1&amp;show0=D_Time&amp;show1='.
            /// </summary>
            private void ReplaceColumnData()
            {
                string configWithoutShowColumns = RemoveShowColumns();
                _config = configWithoutShowColumns + _owner._config.Columns;
            }

            /// <summary>
            /// Parses the config as a query string, drops every key starting with 'show' and the
            /// 'col_ver' key, and turns the rest back into a query string.
            /// </summary>
            private string RemoveShowColumns()
            {
                string queryToParse = _config;
                queryToParse.Replace("https://www.vendor.example/Config.php?", "");
                NameValueCollection keyValuePairs = HttpUtility.ParseQueryString(queryToParse);
                List<string> keysToRemove = new List<string>();
                foreach (string key in keyValuePairs.Keys)
                {
                    if (key.StartsWith("show") || key == "col_ver")
                    {
                        keysToRemove.Add(key);
                    }
                }
                foreach (var key in keysToRemove)
                {
                    keyValuePairs.Remove(key);
                }
                return keyValuePairs.ToString();
            }

            /// <summary>
            /// Stops any history request and restarts the live subscription.
            /// </summary>
            public void SwitchToStreaming()
            {
                StopHistory();
                StartData();
            }

            /// <summary>
            /// Stops the current initial-history request and streaming subscription, then starts
            /// new ones only for an enabled strategy with a valid config. The config first gets the
            /// window's columns and any symbol plus fields, so the one-row history request and the
            /// streaming subscription both use it. A disabled strategy only gets its columns
            /// replaced, so its saved config still matches the window.
            /// </summary>
            private void StartData()
            {
                if (_initialHistory != null)
                {
                    _initialHistory.Stop();
                    _initialHistory.HistoryData -= _initialHistory_HistoryData;
                    _initialHistory = null;
                }

                if (_streamingAlerts != null)
                {
                    _streamingAlerts.Stop();
                    _streamingAlerts.StreamingAlertsConfig -= _streamingAlerts_StreamingAlertsConfig;
                    _streamingAlerts.StreamingAlertsData -= _streamingAlerts_StreamingAlertsData;
                    _streamingAlerts = null;
                }

                if (Disabled == false && ConfigValid())
                {
                    ReplaceColumnData();
                    _config = AddAdditionalFieldsToConfig(_config, _additionalSymbolPlusColumns);
                    _setConfigInitialHistory(_config, null, null);
                    _streamingAlerts = _owner._connectionMaster.StreamingAlertsManager.GetAlerts(_config, false);
                    // With no subscription returned, the strategy stays without live data.
                    if (_streamingAlerts == null)
                        return;
                    _streamingAlerts.StreamingAlertsConfig += _streamingAlerts_StreamingAlertsConfig;
                    _streamingAlerts.StreamingAlertsData += _streamingAlerts_StreamingAlertsData;
                    _streamingAlerts.Start();
                }
                if (Disabled == true && ConfigValid() == true)
                {
                    ReplaceColumnData();
                }
            }

            /// <summary>
            /// Drops batches from a replaced subscription. Others are tagged with this watcher and
            /// passed to the window.
            /// </summary>
            private void _streamingAlerts_StreamingAlertsData(List<RowData> data, StreamingAlerts source)
            {
                _owner.BeginInvokeIfRequired(
                    new MethodInvoker(() =>
                {
                    if (source == _streamingAlerts)
                    {
                        foreach (var row in data)
                        {
                            row.Data.Add(typeof(DataWatcher), this);
                        }
                        _owner.NewStreamingStrategies(data);
                    }
                }));
            }

            /// <summary>
            /// Handles the server's reply with the final config and columns. In symbolplus mode,
            /// the first reply checks for missing price columns. If any are missing, the
            /// subscription restarts with them added and this reply is otherwise ignored. The flag
            /// stays set, so the reply to the restarted subscription goes on to set the name and
            /// install the columns.
            /// </summary>
            private void _streamingAlerts_StreamingAlertsConfig(StreamingAlerts source)
            {
                _owner.BeginInvokeIfRequired(
                    new MethodInvoker(() =>
                    {
                        if (_streamingAlerts == source && source != null)
                        {
                            _config = source.Config;
                            if (GlobalDataSettings.GetDataGridColumnSetting("MULTI_STRATEGY_WINDOW", "D_Symbol").Format == "symbolplus" && !_addedSymbolPlusColumns)
                            {
                                CreateAdditionalSymbolPlusColumns(source);
                                _addedSymbolPlusColumns = true;
                                if (_additionalSymbolPlusColumns.Count > 0)
                                {
                                    StartData();
                                    return;
                                }
                            }
                            Name = source.WindowName;
                            _owner.InstallNewColumns(source.Columns);
                            _owner.dataGridView1.Invalidate();
                        }
                    }));
            }

            /// <summary>
            /// Asks for at most one alert, ending at the start of the current server day unless an
            /// end time is given. Nothing further happens on a demo login or when no request object
            /// comes back.
            /// </summary>
            public void _setConfigInitialHistory(String Config, DateTime? StartTime, DateTime? EndTime)
            {
                if (_owner._connectionMaster.LoginManager.IsDemo)
                {
                    return;
                }
                HistoryRequest request;
                request.Config = Config;
                request.StartTime = StartTime;
                if (!EndTime.HasValue)
                {
                    EndTime = ServerFormats.Now.Date;
                }
                request.EndTime = EndTime;
                request.MaxCount = 1;
                _initialHistory = _owner._connectionMaster.HistoryManager.GetHistory(request);
                if (_initialHistory == null)
                    return;
                _initialHistory.HistoryData += _initialHistory_HistoryData;
                _initialHistory.HistoryStatus += _initialHistory_HistoryStatus;
                _initialHistory.Start();
            }

            /// <summary>
            /// Adds the one-row history through StreamingAlertsData with actions suppressed, so an
            /// old alert runs no actions. On a demo login the request is stopped instead.
            /// </summary>
            void _initialHistory_HistoryData(List<RowData> data, History source)
            {
                _owner.BeginInvokeIfRequired(
                    new MethodInvoker(() =>
                    {
                        if (source == _initialHistory)
                        {
                            if (_owner._connectionMaster.LoginManager.IsDemo && _initialHistory != null)
                            {
                                _initialHistory.Stop();
                                return;
                            }
                            if (_owner.dataGridView1.FirstDisplayedScrollingColumnIndex == -1 && data.Count() > 0)
                            {
                                //restart history if history data arrived before columns were build
                                if (_initialHistory != null)
                                {
                                    _initialHistory.Stop();
                                    _initialHistory.HistoryData -= _initialHistory_HistoryData;
                                    _initialHistory.HistoryStatus -= _initialHistory_HistoryStatus;
                                    _initialHistory = null;
                                }
                                _setConfigInitialHistory(_config, null, null);
                            }
                            else
                            {
                                if (_owner.dataGridView1.Columns.Count > 0)
                                {
                                    foreach (var row in data)
                                    {
                                        row.Data.Add(typeof(DataWatcher), this);
                                    }
                                    _owner.StreamingAlertsData(data, true);
                                }
                            }
                        }
                    }));
            }

            /// <summary>
            /// Stops the request once it reports Done.
            /// </summary>
            private void _initialHistory_HistoryStatus(History sender)
            {
                _owner.BeginInvokeIfRequired(
                    new MethodInvoker(() =>
                    {
                        if (sender == _initialHistory && _initialHistory != null)
                        {
                            if (_initialHistory.HistoryDisposition == HistoryDisposition.Done || _initialHistory.HistoryDisposition == HistoryDisposition.Done)
                            {
                                _initialHistory.Stop();
                            }
                        }
                    }));
            }

            /// <summary>
            /// Clearing the config makes StartData stop both subscriptions without starting new
            /// ones.
            /// </summary>
            public void Stop()
            {
                Config = null;
            }

            public void StopHistory()
            {
                if (_history != null)
                {
                    _history.Stop();
                    _history.HistoryData -= _history_HistoryData;
                    _history.HistoryStatus -= _history_HistoryStatus;
                    _history = null;
                }
            }

            /// <summary>
            /// Stops both the one-row history request and the streaming subscription, and detaches
            /// their handlers.
            /// </summary>
            public void stopStreaming()
            {
                if (_initialHistory != null)
                {
                    _initialHistory.Stop();
                    _initialHistory.HistoryData -= _initialHistory_HistoryData;
                    _initialHistory.HistoryStatus -= _initialHistory_HistoryStatus;
                    _initialHistory = null;
                }

                if (_streamingAlerts != null)
                {
                    _streamingAlerts.Stop();
                    _streamingAlerts.StreamingAlertsConfig -= _streamingAlerts_StreamingAlertsConfig;
                    _streamingAlerts.StreamingAlertsData -= _streamingAlerts_StreamingAlertsData;
                    _streamingAlerts = null;
                }
            }

            /// <summary>
            /// Starts this strategy's history request after stopping its live data. The 1000-row
            /// budget is split evenly: 3 live strategies get 333 rows each, and 7 get 142.
            /// </summary>
            public void StartHistory(DateTime? StartTime, DateTime? EndTime, DataWatcher d, int divisor)
            {
                int maxCountPerRequest = (int)Math.Truncate(1000.0 / divisor);
                HistoryRequest request;
                request.Config = d.Config;
                request.StartTime = StartTime;
                request.EndTime = EndTime;
                request.MaxCount = maxCountPerRequest;
                d.stopStreaming();
                _history = _owner._connectionMaster.HistoryManager.GetHistory(request);
                _history.HistoryData += _history_HistoryData;
                _history.HistoryStatus += _history_HistoryStatus;
                _history.Start();
            }

            /// <summary>
            /// Moves status reports to the window's thread, where reports from a replaced request
            /// are ignored.
            /// </summary>
            void _history_HistoryStatus(History sender)
            {
                _owner.BeginInvokeIfRequired(
                    new MethodInvoker(() =>
                    {
                        HistoryStatusInGuiThread(sender);
                    }));
            }

            void HistoryStatusInGuiThread(History sender)
            {
                if (sender == _history)
                {
                    _owner.HistoryStatus(sender);
                }
            }

            /// <summary>
            /// Ignored in demo mode and for empty blocks. Other blocks go to the window's thread,
            /// where blocks from a replaced request are dropped.
            /// </summary>
            void _history_HistoryData(List<RowData> alerts, History sender)
            {
                if (InDemoMode)
                {
                    return;
                }
                if (alerts.Count > 0)
                {
                    _owner.BeginInvokeIfRequired(
                    new MethodInvoker(() =>
                    {
                        HistoryDataInGuiThread(alerts, sender);
                    }));
                }
            }


            void HistoryDataInGuiThread(List<RowData> alerts, History sender)
            {
                if (sender == _history)
                {
                    _owner.HistoryData(alerts, this);
                }
            }

            /// <summary>
            /// Menu label: NEW_STRATEGY without a config, UNKNOWN_NAME without a name, NO_NAME for
            /// a blank name, else the name itself.
            /// </summary>
            public override string ToString()
            {
                if (ConfigValid() == false)
                {
                    return XmlHelper.PropertyForCulture(XmlHelper.Node(_phrases, "NEW_STRATEGY"), "TEXT", "***");
                }
                else
                {
                    if (Name == null)
                    {
                        return XmlHelper.PropertyForCulture(XmlHelper.Node(_phrases, "UNKNOWN_NAME"), "TEXT", "***");
                    }
                    else
                    {
                        if (Name.Trim() == "")
                        {
                            return XmlHelper.PropertyForCulture(XmlHelper.Node(_phrases, "NO_NAME"), "TEXT", "***");
                        }
                        else
                        {
                            return Name;
                        }
                    }
                }
            }

            /// <summary>
            /// Keeps the given settings object; SaveLayout writes it out with the strategy.
            /// </summary>
            public void SetOddsMakerSettings(OddsMakerConfiguration.OddsMakerConfigMemento oddsMakerSettings)
            {
                _userOddsSettings = oddsMakerSettings;
            }

            /// <summary>
            /// Lists the codes Price, FCP and FCD, one for each wire name c_Price, c_FCP or c_FCD
            /// missing from the server's columns.
            /// </summary>
            private void CreateAdditionalSymbolPlusColumns(StreamingAlerts source)
            {
                _additionalSymbolPlusColumns.Clear();
                if (source.Columns.FirstOrDefault(x => x.WireName == "c_Price") == null)
                {
                    _additionalSymbolPlusColumns.Add(new ColumnInfo() { InternalCode = "Price" });
                }
                if (source.Columns.FirstOrDefault(x => x.WireName == "c_FCP") == null)
                {
                    _additionalSymbolPlusColumns.Add(new ColumnInfo() { InternalCode = "FCP" });
                }
                if (source.Columns.FirstOrDefault(x => x.WireName == "c_FCD") == null)
                {
                    _additionalSymbolPlusColumns.Add(new ColumnInfo() { InternalCode = "FCD" });
                }
            }

            /// <summary>
            /// Inserts the extra columns just before the last show key and renumbers that key after
            /// them. From 'x=1&amp;show0=D_Symbol&amp;show1=D_Time' with Price and FCP, the last
            /// key number is 1 and the added text is '&amp;show1=Price&amp;show2=FCP'.
            /// '&amp;show1=' becomes '&amp;show3=', giving
            /// 'x=1&amp;show0=D_Symbol&amp;show1=Price&amp;show2=FCP&amp;show3=D_Time'.
            /// </summary>
            private string AddAdditionalFieldsToConfig(string config, List<ColumnInfo> additionalColumns)
            {
                var replaceConfig = config;
                // A config with no show field gets the server's default columns, which any added
                // field would replace, so nothing is added to it.
                if (additionalColumns.Count > 0 && config.LastIndexOf("&show") >= 0)
                {
                    int previousAdditionalColumn = 0;
                    var lastParamIndex = config.LastIndexOf("&show");
                    if (lastParamIndex >= 0)
                    {
                        var valueStart = config.IndexOf('=', lastParamIndex);
                        if (valueStart >= 0)
                        {
                            // The digits start 5 characters after the key's '&', past '&show';
                            // text that is not a number counts as 0.
                            if (!int.TryParse(config.Substring(lastParamIndex + 5, valueStart - (lastParamIndex + 5)), out previousAdditionalColumn))
                            {
                                previousAdditionalColumn = 0;
                            }
                        }
                    }
                    int columnCount = previousAdditionalColumn;
                    _addedConfigFields = "";
                    foreach (var column in additionalColumns)
                    {
                        _addedConfigFields += $"&show{columnCount}={column.InternalCode}";
                        columnCount++;
                    }
                    replaceConfig = replaceConfig.Replace($"&show{previousAdditionalColumn}=", $"&show{columnCount}=");
                    replaceConfig = replaceConfig.Insert(lastParamIndex, _addedConfigFields);
                }
                return replaceConfig;
            }
        }
    }
}
