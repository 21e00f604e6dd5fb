/*
 * Shows one symbol in four tabs inside a dock panel (details, news, profile and similar) and keeps
 * them fed from several shared sources. Setting a symbol moves the quote subscription and asks the
 * profile and insider managers for fresh data. Through SetConfiguration it also replaces a
 * streaming one-row top list request, and OnRowData turns each row into the window title and the
 * events the tab controls listen to. Restore creates the tab controls, so most menu handlers and
 * setters only work after it has run. SaveLayout and Restore round-trip the settings through XML,
 * and a global mouse filter pauses and resumes surfing as the pointer enters and leaves. Several
 * static fields are shared by every window, including _instance, _mouseEntered, the symbol list
 * set and the default layout node.
 */
using System;
using System.ComponentModel;
using System.Drawing;
using System.Data;
using System.Windows.Forms;
using System.IO;
using System.Xml;
using System.Collections.Generic;
using CyleNia.XML;
using System.Runtime.InteropServices;
using System.Linq;
using CyleNia.ZenbeLio;
using CyleNia.MiscSupport;
using WeifenLuo.WinFormsUI.Docking;
using System.Text;
using DalneVia.Clients.MarketData;
using InsiderTransactionType = CyleNia.ZenbeLio.InsiderTrade.InsiderTransactionType;

namespace CyleNia.TIProGUI.EnhancedSingleStockWindow
{
    /// <summary>
    /// Implements TopListRequest.Listener, so a sent top list request calls back OnRowData,
    /// OnMetaData and OnDisconnect on this window. The other interfaces let shared code link
    /// symbols, save layouts, change fonts, switch demo and limited modes, and reach the grids and
    /// the context menu.
    /// </summary>
    public class EnhancedSingleStockDockWindow : Form,
        IDemoMode, ISnapToGrid, IAcceptSymbolLinking, ISupportLimitedMode, ISaveLayout, IContextMenuStrip, IFont, IRowSelect, TopListRequest.Listener, IHaveGrids, ISymbolLinkingChannel, IInsiderFilterHost
    {
        #region Definitions

        /// <summary>
        /// Set once in the constructor to a new GUID string and never changed afterwards. It keys
        /// this window's market data subscriptions, is passed with insider data to listeners, and
        /// is what getId returns.
        /// </summary>
        private string _id = "";

        /// <summary>
        /// Added as extra columns to every top list request that SetConfiguration builds. OnRowData
        /// reads them back under a c_ prefix, for example D_SubIndustry as c_D_SubIndustry and RY
        /// as c_RY.
        /// </summary>
        private static readonly string[] EXTRA_FIELDS = {
        "D_Name", "D_SubSector", "D_SubIndustry", "D_Exch","D_Sector", "D_Industry", "D_IndGrp",   //columns for "related" tabs
                 "Price", "FCP", "FCD", "RV", "TV", "RY","R10D", "R3MO", "R6MO",  "FOP"             //columns for Price Action tab
        };

        /// <summary>
        /// The PHRASES node of the SINGLE_SYMBOL_WINDOW config, read in the constructor. Menu
        /// captions, the save dialog filter and the file name prefix are looked up in it, and "***"
        /// is shown when a phrase is missing.
        /// </summary>
        private List<XmlNode> _phrases;
        /// <summary>
        /// Appended to the title on demo logins, both by WindowNameUpdate and by OnDemoModeChanged.
        /// </summary>
        private string _demoDisclaimer = "";

        public delegate void OnSubindustryReceived(string subIndustry, string industry, string industryGroup, string subSector, string sector);

        public delegate void ReceiveWindowNameData(string windowName);

        public delegate void ReceiveTopListData(TopListInfo metaData, RowData rowData, DateTime? start, DateTime? end, bool validDataReceived);

        public delegate void ReceiveInsiderSelectedTransactions(List<InsiderTransactionType> selectedItems);

        public delegate void onCurrentSymbolUpdate(string symbol);

        /// <summary>
        /// These events fan the window's data out to the tab controls. Each one is raised only when
        /// it has a subscriber, and all of them are raised from OnRowData or from the manager
        /// callbacks.
        /// </summary>
        public event ReceiveInsiderSelectedTransactions onTransactionSelectedUpdate;
        /// <summary>
        /// Raised with the metadata and the row when a row is valid. For any other response it is
        /// raised with nulls and validDataReceived set to false.
        /// </summary>
        public event ReceiveTopListData receiveTopListDataEvent;
        public event ReceiveWindowNameData onWindowNameUpdate;
        public event OnSubindustryReceived subIndustryReceivedEvent;
        public event onCurrentSymbolUpdate onSymbolUpdate;
        public event ReceivedCompanyProfileInfo onCompanyProfileInfo;
        /// <summary>
        /// Insider data is raised together with this window's _id, which tells listeners which
        /// window it belongs to.
        /// </summary>
        public event ReceivedInsidersInfo onInsiderDataReceived;
        public event ReceivedPriceActionData onPriceActionDataReceived;

        public delegate void ReceivedCompanyProfileInfo(CompanyProfileInfo profile);
        public delegate void ReceivedInsidersInfo(List<InsiderTrade> insiderData, string id);
        public delegate void ReceivedPriceActionData(double ry, double rv, double fcp, double r10D, double r3mo, double r6mo);

        /// <summary>
        /// New windows start linked. Restore overwrites this with SYMBOL_LINKING_ENABLED.
        /// </summary>
        private bool _symbolLinkingEnabled = true;
        private bool _pinned = false;
        private LayoutManager _layoutManager = LayoutManager.Instance();
        /// <summary>
        /// The selected insider transaction types. Restore fills it with each type at most once,
        /// and receiveCheckedFilters replaces it with a copy. The trade filters menu item shows a
        /// check whenever the list is not empty.
        /// </summary>
        private List<InsiderTransactionType> _selectedFilters = new List<InsiderTransactionType>();
        private bool _limitedMode;

        /// <summary>
        /// True until Restore copies its argument here. While it is true, titles are copied to the
        /// parent form and Restore skips setBorders.
        /// </summary>
        private bool _dockPanelMode = true;
        VS2015BlueTheme _theme = new VS2015BlueTheme();

        /// <summary>
        /// The connection's send manager, used when recording menu use cases.
        /// </summary>
        private CyleNia.ZenbeLio.Interfaces.ISendManager _sendManager;

        /// <summary>
        /// Null until the first Save As. After that it holds the file name without its directory,
        /// and that name is offered as the default the next time.
        /// </summary>
        private string _fileNameSaved = null;
        /// <summary>
        /// Starts true. Restore sets it to false for good when the browser control cannot be used,
        /// and from then on every branch uses the classic details control.
        /// </summary>
        private bool _useBrowserInterface = true;

        /// <summary>
        /// Empty until a symbol is set. Trade and profile callbacks compare against it to drop data
        /// for other symbols, and an empty value makes SetConfiguration clear the tabs.
        /// </summary>
        private string _currentSymbol = "";
        /// <summary>
        /// The last title built from a valid row. OnDemoModeChanged rebuilds the caption from it.
        /// </summary>
        private string _windowNameString = "";

        /// <summary>
        /// Both type names are registered as restore rules, but SaveLayout always writes FORM_TYPE.
        /// </summary>
        private const string NEW_FORM_TYPE = "SINGLE_STOCK_DOCK_WINDOW";
        private const string FORM_TYPE = "SINGLE_STOCK_WINDOW";
        /// <summary>
        /// Save as Default writes this file name in the layout directory, and
        /// OpenNewSingleStockWindow looks for it there before anywhere else.
        /// </summary>
        private const string _defaultFileName = "DEFAULT_SINGLE_STOCK.WTI";
        /// <summary>
        /// Shared by all windows. It holds the WINDOW node of the last default file read by
        /// OpenNewSingleStockWindow, or null if none has been read.
        /// </summary>
        private static XmlNode _defaultSingleStockSettings = null;
        /// <summary>
        /// Restore adds the similar tab's grid to this list, and DataGrids returns it.
        /// </summary>
        private List<DataGridView> _dataGrids = new List<DataGridView>();
        private FontSize _selectedFontSize = FontSize.NORMAL;
        /// <summary>
        /// The channel name used for outgoing links and for the form icon colour.
        /// </summary>
        private string _linkChannel = SymbolLinkChannels.DefaultLinkChannel;
        /// <summary>
        /// The token of the one live top list request, or null. OnRowData and OnDisconnect ignore
        /// callbacks whose token differs from it, and SetConfiguration cancels it before replacing
        /// it.
        /// </summary>
        private TopListRequest.Token _topList;

        /// <summary>
        /// One parsed COLUMNS entry from a saved layout, keyed by its header in Restore.
        /// </summary>
        private struct ColumnSetting
        {
            public int dIndex;
            public int width;
        }

        #endregion Definitions

        #region Constructor

        /// <summary>
        /// Builds only the frame, the menus and the manager subscriptions; the tab controls do not
        /// exist until Restore runs. Both callers shown here call Restore right after construction,
        /// and methods that touch _similarControl or _newsControl rely on that order.
        /// </summary>
        public EnhancedSingleStockDockWindow()
        {
            // Static field used by the mouse filter callbacks. It always points to the most
            // recently constructed window.
            EnhancedSingleStockDockWindow._instance = this;
            // Designer setup must run first, because the following lines read the menu items and
            // the dock panel it creates.
            InitializeComponent();
            // Registers the trade callbacks before any subscription exists; the subscriptions
            // themselves are made later by the symbol setters.
            InitializeMarketDataClient();

            // The View Mode submenu is hidden from the start. Restore still keeps the check marks
            // of its two items in step with the saved view mode.
            viewModeToolStripMenuItem.Visible = false;

            // The symbol lists are static and shared by all windows. They are loaded from the
            // server only while the set is empty.
            if (_listsForSingleStock.Count == 0)
            {
                if (_configurationWindowManager != null)
                    _configurationWindowManager.Abandon();
                // Each window constructed while the shared set is still empty starts its own load,
                // and every load that completes adds into the same static set.
                _configurationWindowManager = new CyleNia.ZenbeLio.Configuration.ConfigurationWindowManager();
                _configurationWindowManager.LoadFromServer(GuiEnvironment.FindConnectionMaster(""),
                    CyleNia.ZenbeLio.Configuration.ConfigurationType.SINGLE_STOCK, OnLoaded);
            }
            // Competitor is the default view mode until Restore reads VIEW_MODE.
            competitorsToolStripMenuItem.Checked = true;
            priceActionToolStripMenuItem.Checked = false;

            Guid g = Guid.NewGuid();
            _id = g.ToString();

            // Copied from the global setting at construction. Later changes arrive through
            // LimitedMode.
            _limitedMode = GuiEnvironment.LimitedMode;
            SetSnapToGrid(GuiEnvironment.SnapToGrid);
            // A missing phrase node yields "***" as the disclaimer text.
            _demoDisclaimer = XmlHelper.PropertyForCulture(XmlHelper.Node(XmlHelper.Node(GuiEnvironment.XmlConfig, "COMMON_PHRASES"), "DEMO_DISCLAIMER"), "TEXT", "***");
            _phrases = XmlHelper.Node(XmlHelper.Node(GuiEnvironment.XmlConfig, "SINGLE_SYMBOL_WINDOW"), "PHRASES");
            // Every valid row raises onSymbolUpdate, and this handler passes the symbol on to the
            // similar tab.
            this.onSymbolUpdate += SimilarControl_onSymbolUpdate;
            this.VisibleChanged += EnhancedSingleStockDockWindow_VisibleChanged;

            saveToCloudToolStripMenuItem.Image = SaveToCloud.WindowIconCache.MenuImage;
            WindowIconCache.SetIcon(this, false);


            _sendManager = GuiEnvironment.FindConnectionMaster("").SendManager;
            populateStrings();

            UpdateSymbolLinkingCheckboxStatus();
            // The title stays blank until the first valid row names the company.
            this.Text = "";

            // Kept for sending top list requests in SetConfiguration and OnDisconnect.
            _connectionMaster = GuiEnvironment.FindConnectionMaster("");
            _companyProfileManager = _connectionMaster.CompanyProfileManager;
            // Both managers are shared by every window, so their callbacks must filter or tag data
            // per window. FormClosing detaches both handlers.
            _companyProfileManager.ProfileReceived += new CompanyProfileReceived(CompanyProfileManager_ProfileReceived);

            _insidersManager = _connectionMaster.InsidersManager;
            _insidersManager.InsidersReceived += new InsidersReceived(InsidersManager_InsidersReceived);

            dockPanel.Theme = _theme;


            // Created before Restore, which may call LoadDockPanelLayoutFromString and needs this
            // deserializer.
            _deserializeDockContent = new DeserializeDockContent(GetContentFromPersistString);
            
            // Must exist before AddChildControl runs, because that method appends every tab
            // control to this list.
            _childControls = new List<Control>();

            // Every title change goes through WindowNameUpdate, so the demo disclaimer and the
            // parent's caption stay in step.
            onWindowNameUpdate += WindowNameUpdate;
        }
        #endregion Constructor

        #region Surf fix implementation
        private void EnhancedSingleStockDockWindow_Activated(object sender, EventArgs e)
        {
        }
        #endregion Surf fix implementation


        #region Single Stock Symbol Data Request

        /// <summary>
        /// Moves the quote subscription and the profile and insider requests to the new symbol, and
        /// tells the news and similar tabs. It does not call SetConfiguration, so the top list
        /// request keeps the symbol it was built with until something replaces it.
        /// </summary>
        public string MainCurrentSymbol
        {
            get
            {
                return _currentSymbol;
            }
            set
            {
                // Unsubscribe with the old symbol, change it, then resubscribe. Reordering these
                // steps would leak the old symbol's subscription.
                UnsubscribeMarketDataClient();
                _currentSymbol = value;

                _companyProfileManager.RequestNow(_currentSymbol);
                _insidersManager.RequestNow(_currentSymbol);
                // Assumes Restore has already created the news control.
                _newsControl.SymbolChange(_currentSymbol);
                // Resets the count of successful top list rows so that the similar control treats
                // the next row as the first for this symbol.
                _startSymbolTally = 0;
                if(_similarControl != null)
                {
                    _similarControl.SetCurrentSymbol(_currentSymbol);
                }
                SubscribeMarketDataClient();
            }
        }

        public void ShowContextMenu()
        {
            // InvokeIfRequired marshals the call to the UI thread when it comes from another
            // thread, so callers may use this from any thread.
            MiscHelper.InvokeIfRequired(this, delegate ()
            {
                contextMenuStrip1.Show(Cursor.Position);
            });
        }

        public void HideContextMenu()
        {
            MiscHelper.InvokeIfRequired(this, delegate ()
            {
                contextMenuStrip1.Hide();
            });
        }
        #region ISymbolLinkingChannel Members

        void ISymbolLinkingChannel.SetLinkChannel(string linkChannel)
        {
            SetLinkChannel(linkChannel);
        }

        /// <summary>
        /// The icon is recoloured even when linking is off. Only the SymbolLinkingEnabled setter
        /// sets the grey icon.
        /// </summary>
        private void SetLinkChannel(string linkChannel)
        {
            _linkChannel = linkChannel;
            SymbolLinkingChannelsHelper.SetFormIcon(this, "S", linkChannel);
        }

        string ISymbolLinkingChannel.GetLinkChannel()
        {
            return _linkChannel;
        }

        #endregion

        /// <summary>
        /// Gives plain access to _config. Setting it does not restart the top list request;
        /// SetConfiguration does that.
        /// </summary>
        public string MainConfig
        {
            get
            {
                return _config;
            }
            set
            {
                _config = value;
            }
        }

        /// <summary>
        /// Changes only the field. The menu check, the similar tab and the config string are
        /// updated by setMarketHours instead.
        /// </summary>
        public bool OutSideMarketHours { get => _outsideMarketHours; set => _outsideMarketHours = value; }

        public List<DataGridView> DataGrids => _dataGrids;

        private void SimilarControl_onSymbolUpdate(string symbol)
        {
            if (_similarControl != null)
            {
                _similarControl.SetCurrentSymbol(symbol);
            }
        }
        void EnhancedSingleStockDockWindow_VisibleChanged(object sender, EventArgs e)
        {
            if (Visible)
            {
                Invalidate();
            }
        }

        /// <summary>
        /// Keeps every list whose internal code contains neither "SL_0_" nor "SL_1_". The set is
        /// never cleared here, so repeated loads only add lists.
        /// </summary>
        private void OnLoaded(CyleNia.ZenbeLio.Configuration.ConfigurationWindowManager configurationWindowManager)
        {
            foreach (CyleNia.ZenbeLio.Configuration.SymbolList sl
                 in _configurationWindowManager.SymbolListsInOrder)
            {
                if (!sl.InternalCode.Contains("SL_0_") &&
                    !sl.InternalCode.Contains("SL_1_"))
                {
                    _listsForSingleStock.Add(sl);
                }
            }
        }
        #endregion Single Stock Symbol Data Request

        #region Overrides
        /// <summary>
        /// Each window installs its own global message filter here, so with several windows open
        /// each filter sees every message. OnClosed removes this window's filter.
        /// </summary>
        protected override void OnLoad(EventArgs e)
        {
            base.OnLoad(e);
            mouseMessageFilter = new MouseMoveMessageFilter();
            mouseMessageFilter.TargetForm = this;
            Application.AddMessageFilter(mouseMessageFilter);
        }
        #endregion Overrides

        #region Mouse recognition for Surf Fix
        /// <summary>
        /// _filterPopupInUse stops TradeFiltersStripMenuItem_Click from opening a second dialog.
        /// Only this setter and Restore clear it.
        /// </summary>
        public void setFilterPopupInUse(bool value)
        {
            _filterPopupInUse = value;
        }
        public bool getFilterPopupInUse()
        {
            return _filterPopupInUse;
        }
        public void setViewModePopupInUse(bool value)
        {
            _viewModePopupInUse = value;
        }
        public bool getViewModePopupInUse()
        {
            return _viewModePopupInUse;
        }
        public string getId()
        {
            return _id;
        }
        /// <summary>
        /// Global message filter. WM_MOUSEMOVE values are 512 (0x200) and WM_MOUSELEAVE 675
        /// (0x2A3). Returning false means no message is ever consumed.
        /// </summary>
        private class MouseMoveMessageFilter : IMessageFilter
        {
            public Form TargetForm { get; set; }
            private const int WM_MOUSEMOVE = 512; //Windows WM_MOUSE-MOVE event code
            private const int WM_MOUSELEAVE = 675;
            /// <summary>
            /// Runs for every message posted to the application's message loop, not only for
            /// messages meant for this form.
            /// </summary>
            public bool PreFilterMessage(ref Message m)
            {
                switch (m.Msg)
                {
                    case WM_MOUSEMOVE:
                        try
                        {
                            // _mouseEntered is static, so a single entered state is shared by
                            // every window's filter.
                            if (!_mouseEntered)
                                if (TargetForm != null)
                                    if (TargetForm.ClientRectangle.Contains(TargetForm.PointToClient(Cursor.Position)))
                                    {
                                        _mouseEntered = true;
                                        // Pauses surfing when the pointer enters the client area.
                                        // The try block swallows failures such as PointToClient on
                                        // a disposed form.
                                        EnhancedSingleStockDockWindow.MainMouseEnter();
                                    }
                        }
                        catch
                        {
                        }
                        break;
                    case WM_MOUSELEAVE:
                        // The leave branch checks neither TargetForm nor the cursor position, so a
                        // WM_MOUSELEAVE for any control in the application ends the shared entered
                        // state.
                        if (_mouseEntered)
                        {
                            _mouseEntered = false;
                            EnhancedSingleStockDockWindow.MainMouseLeave();
                        }
                        break;
                }
                return false;
            }
        }
        #endregion Mouse recognition for Surf Fix

        #region Management (SurfManager, Configuration, TransactionsManager)
        /// <summary>
        /// Stops the shared surf manager only when it is running, and passes true to Stop.
        /// UnPauseSurfing later restarts it with Start(false).
        /// </summary>
        public void PauseSurfing()
        {
            CyleNia.TIProGUI.Surfer.SurfManager surfManager = CyleNia.TIProGUI.Surfer.SurfManager.Instance();
            if (surfManager != null && surfManager.IsRunning)
            {
                surfManager.Stop(true);
            }
        }

        /// <summary>
        /// Resumes surfing only when paused and not held by a dialog or menu. The first branch adds
        /// a check on the autocomplete list, but the second accepts the same state anyway.
        /// </summary>
        public void UnPauseSurfing()
        {
            CyleNia.TIProGUI.Surfer.SurfManager surfManager = CyleNia.TIProGUI.Surfer.SurfManager.Instance();
            if (surfManager != null)
            {
                // AutoCompleteShown is only consulted when the classic details control exists.
                // With the browser control, _detailsControl is null and the next branch decides.
                if (surfManager.Paused && !_remainPaused && _detailsControl != null && (_detailsControl.AutoCompleteShown == false))
                {
                    surfManager.Start(false);
                }
                else if (surfManager.Paused && _remainPaused == false)
                {
                    surfManager.Start(false);
                }
            }
        }

        /// <summary>
        /// _remainPaused is held for the whole modal dialog so that mouse leave cannot resume
        /// surfing underneath it.
        /// </summary>
        private void ConfigureToolStripMenuItem_Click(object sender, EventArgs e)
        {
            _remainPaused = true;
            doConfiguration();
            _remainPaused = false;
            // After the dialog closes, surfing resumes if the manager is paused and nothing else
            // holds it.
            UnPauseSurfing();
        }

        /// <summary>
        /// The chosen strategy is pinned to this window's current symbol and outside-market-hours
        /// flag before it becomes the new config.
        /// </summary>
        private void doConfiguration()
        {
            // The dialog is seeded with the current config and the active details control's column
            // count. AllowOkayImmediately lets the user accept the config unchanged.
            ConfigWindowWrapper configWindowWrapper = ConfigWindowWrapper.DefaultFactory(CyleNia.ZenbeLio.Configuration.ConfigurationType.SINGLE_STOCK, GuiEnvironment.FindConnectionMaster(""));
            configWindowWrapper.InitialConfig = _config;
            configWindowWrapper.AllowOkayImmediately = true;
            configWindowWrapper.IsSingleStock = true;

            // Only one details control exists after Restore, chosen by _useBrowserInterface, so
            // the count is read from whichever one was created.
            if (_useBrowserInterface)
            {
                configWindowWrapper.ColumnCount = _chromiumDetailsControl.GetColumnCount();
            }
            else
            {
                configWindowWrapper.ColumnCount = _detailsControl.GetColumnsCount();
            }

            configWindowWrapper.ShowIt();

            // A cancelled dialog leaves the config and the running request untouched.
            if (!configWindowWrapper.Canceled)
            {
                CyleNia.ZenbeLio.Configuration.TopListStrategy strategy = (CyleNia.ZenbeLio.Configuration.TopListStrategy)configWindowWrapper.Strategy;
                strategy.SingleSymbol = _currentSymbol;
                strategy.SymbolListDisposition = CyleNia.ZenbeLio.Configuration.SymbolListDisposition.CURRENT_SYMBOL;
                strategy.OutsideMarketHours = _outsideMarketHours;

                if (_useBrowserInterface)
                {
                    if (_chromiumDetailsControl != null)
                    {
                        // Labels are cleared before the new request, so values from the old config
                        // do not linger until the first row arrives.
                        _chromiumDetailsControl.ClearLabelData(true);
                    }
                }
                else
                {
                    if (_detailsControl != null)
                    {
                        _detailsControl.ClearLabelData();
                    }
                }
                // MakeConfigString renders the adjusted strategy, and SetConfiguration stores it
                // and sends a new request.
                SetConfiguration(strategy.MakeConfigString());
            }
        }

        private void OutsideMarketHoursToolStripMenuItem_Click(object sender, EventArgs e)
        {
            // The item has CheckOnClick, so its check mark already shows the new state when
            // setMarketHours reads it.
            setMarketHours();
        }

        private void DoSymbolLinkingToolStripMenuItem_Click(object sender, EventArgs e)
        {
            // The setter also pushes the new value into the tab controls and the form icon.
            SymbolLinkingEnabled = !SymbolLinkingEnabled;
            UpdateSymbolLinkingCheckboxStatus();
        }

        private void UpdateSymbolLinkingCheckboxStatus()
        {
            doSymbolLinkingToolStripMenuItem.Checked = SymbolLinkingEnabled;
        }
        #endregion Management (SurfManager, Configuration, TransactionsManager)

        #region Duplicate, Clipboard Data
        private void DuplicateToolStripMenuItem_Click(object sender, EventArgs e)
        {
            _layoutManager.Duplicate(this);
        }

        private void CopyToClipboardToolStripMenuItem_Click(object sender, EventArgs e)
        {
            CopyProfileDataToClipboard();
        }

        private void CopyProfileDataToClipboard()
        {
            // Uses the WPF clipboard class. The profile text replaces whatever the clipboard held.
            System.Windows.Clipboard.Clear();
            System.Windows.Clipboard.SetText(_profileControl.profileData());
        }
        #endregion Duplicate, Clipboard Data

        #region Fonts 
        private void SmallBordersToolStripMenuItem_Click(object sender, EventArgs e)
        {
            setBorders();
        }

        private void SetFontSize(FontSize fontSize)
        {
            // Stored first, so that selectTheFont and SaveLayout use the same size.
            _selectedFontSize = fontSize;
            // The size items have CheckOnClick, so a click on the item that is already checked
            // unchecks it. Clearing all of them first and then re-checking keeps exactly one item
            // checked.
            UncheckAllSizes();

            // A value other than these three cases, for example one cast from a saved FONT_SIZE,
            // leaves every size item unchecked.
            switch (_selectedFontSize)
            {
                case FontSize.SMALL:
                    fontSmallToolStripMenuItem.Checked = true;
                    break;
                case FontSize.NORMAL:
                    fontNormalToolStripMenuItem.Checked = true;
                    break;
                case FontSize.LARGE:
                    fontLargeToolStripMenuItem.Checked = true;
                    break;
            }

            // The browser control gets true here; selectTheFont passes false.
            if (_useBrowserInterface)
            {
                if (_chromiumDetailsControl != null)
                {
                    _chromiumDetailsControl.SetFontSize(_selectedFontSize, true);
                }
            }
            else
            {
                // The classic control is assumed to exist here. That holds after Restore whenever
                // the browser flag is false.
                _detailsControl.SetFontSize(_selectedFontSize);
            }
            _newsControl.SetFontSize(_selectedFontSize);
            _profileControl.SetFontSize(_selectedFontSize);
        }

        private void SmallToolStripMenuItem_Click(object sender, EventArgs e)
        {
            // Each menu choice is recorded as a use case before the size changes.
            GuiEnvironment.RecordUseCase("SingleStockWindow.RightClick.FontSize.Small", _sendManager);
            SetFontSize(FontSize.SMALL);
        }

        private void NormalToolStripMenuItem_Click(object sender, EventArgs e)
        {
            GuiEnvironment.RecordUseCase("SingleStockWindow.RightClick.FontSize.Normal", _sendManager);
            SetFontSize(FontSize.NORMAL);
        }

        private void LargeToolStripMenuItem_Click(object sender, EventArgs e)
        {
            GuiEnvironment.RecordUseCase("SingleStockWindow.RightClick.FontSize.Large", _sendManager);
            SetFontSize(FontSize.LARGE);
        }

        private void UncheckAllSizes()
        {
            foreach (var item in fontSizeToolStripMenuItem.DropDownItems)
            {
                ToolStripMenuItem menuItem = item as ToolStripMenuItem;
                if (menuItem != null)
                {
                    menuItem.Checked = false;
                }
            }
        }

        #endregion Fonts

        #region More Context Menu Actions (Pin, Save, Hash Channel Selection)
        private void PinnedToolStripMenuItem_Click(object sender, EventArgs e)
        {
            // CheckOnClick has already toggled the item, so the field copies its new state.
            _pinned = pinnedToolStripMenuItem.Checked;
        }


        private void SaveToCloudToolStripMenuItem_Click(object sender, EventArgs e)
        {
            // Held for the whole dialog, so a mouse leave cannot restart surfing while the dialog
            // is open.
            _remainPaused = true;
            SaveToCloud.DoIt(_sendManager, this);
            _remainPaused = false;
            UnPauseSurfing();
        }

        private void SaveAsToolStripMenuItem_Click(object sender, EventArgs e)
        {
            _remainPaused = true;
            GuiEnvironment.RecordUseCase("SingleStockWindow.RightClick.SaveAs", _sendManager);
            LayoutManager layoutManager = LayoutManager.Instance();
            SaveFileDialog saveFileDialog = new SaveFileDialog();
            // The dialog opens in the layout directory when one is set.
            if (layoutManager.Directory != null)
                saveFileDialog.InitialDirectory = layoutManager.Directory;
            saveFileDialog.Filter = XmlHelper.PropertyForCulture(XmlHelper.Node(_phrases, "WINDOW_FILTER"), "TEXT", "***");
            saveFileDialog.DefaultExt = "WTI";
            string name = "";
            // The first Save As proposes the phrase prefix plus the details control's short name;
            // later saves reuse the last saved file name. If no details control exists, the
            // proposed name stays empty.
            if (_fileNameSaved == null)
            {
                if (_useBrowserInterface)
                {
                    if (_chromiumDetailsControl != null)
                    {
                        name = XmlHelper.PropertyForCulture(XmlHelper.Node(_phrases, "FILE_PREFIX"), "TEXT", "***") + _chromiumDetailsControl.GetShortWindowName();
                    }
                }
                else 
                {
                    if (_detailsControl != null)
                    {
                        name = XmlHelper.PropertyForCulture(XmlHelper.Node(_phrases, "FILE_PREFIX"), "TEXT", "***") + _detailsControl.GetShortWindowName();
                    }
                }
            }
            else
                name = _fileNameSaved;
            // QuoteFileName prepares the proposed name before the dialog shows it.
            saveFileDialog.FileName = FileNameMethod.QuoteFileName(name);
            if (saveFileDialog.ShowDialog() == DialogResult.OK)
            {
                layoutManager.SaveOne(this, saveFileDialog.FileName);
                // Only the name part is kept, so the next Save As proposes the same name in the
                // dialog's starting directory.
                _fileNameSaved = Path.GetFileName(saveFileDialog.FileName);
            }
            saveFileDialog.Dispose();
            _remainPaused = false;
            UnPauseSurfing();
        }

        private void SaveAsDefaultToolStripMenuItem_Click(object sender, EventArgs e)
        {
            GuiEnvironment.RecordUseCase("SingleStockWindow.RightClick.SaveAsDefault", _sendManager);
            // Writes to the same local path that OpenNewSingleStockWindow checks first, so new
            // windows pick up this layout.
            string localMacFile = _layoutManager.Directory + "\\" + _defaultFileName;
            _layoutManager.SaveOne(this, localMacFile);
        }

        /// <summary>
        /// Small borders use a sizable tool window frame.
        /// </summary>
        private void setBorders()
        {
            if (smallBordersToolStripMenuItem.Checked)
                this.FormBorderStyle = FormBorderStyle.SizableToolWindow;
            else
                this.FormBorderStyle = FormBorderStyle.Sizable;
        }

        private void setMarketHours()
        {
            // The menu check is the source of truth, and the field, the similar tab and the config
            // are all set from it. Example: a config holding "omh=0" with the item checked becomes
            // "omh=1" and is sent again.
            _outsideMarketHours = outsideMarketHoursToolStripMenuItem.Checked;
            _similarControl.SetOutsideMarkeHours(_outsideMarketHours);
            string config;
            config = _config;
            // If PutOutSideMarketHours returns "", no request is left running after
            // SetConfiguration.
            config = PutOutSideMarketHours(config, outsideMarketHoursToolStripMenuItem.Checked);
            SetConfiguration(config);
        }

        /// <summary>
        /// Sends the symbol to linked windows together with its cached exchange, or "" when none is
        /// cached. An empty symbol clears all tabs instead.
        /// </summary>
        public void SendToExternalLinking()
        {
            if (SymbolLinkingEnabled && String.IsNullOrEmpty(_currentSymbol) == false)
            {
                RecordExternalLinkUseCase(_currentSymbol);
                SymbolDetailsCacheManager.Info symbolDetails = GuiEnvironment.FindConnectionMaster("").SymbolDetailsCacheManager.Request(_currentSymbol);
                // A symbol with no cached entry yields null here, and the link then goes out with
                // an empty exchange.
                string exchange = symbolDetails == null ? "" : symbolDetails.Exchange;
                // The link goes out on _linkChannel and carries this window's dock window ID.
                GuiEnvironment.sendSymbolToExternalConnector(_currentSymbol, exchange, "", this, null, false, "", false, _linkChannel, GuiEnvironment.GetDockWindowID(this));
            }
            else if (String.IsNullOrEmpty(_currentSymbol))
            {
                ClearAllTabData();
            }
        }
        private void RecordExternalLinkUseCase(string symbol)
        {
            GuiEnvironment.RecordExternalLinkingUseCase(symbol, "SS", GuiEnvironment.FindConnectionMaster("").SendManager);
        }

        #endregion More Context Menu Actions (Pin, Save, Hash Channel Selection)

        #region ISaveLayout Members

        /// <summary>
        /// SaveLayout passes ActualSize to SaveBase.
        /// </summary>
        public Rectangle? ActualSize { get; set; }

        /// <summary>
        /// Called on this form at the start of SaveLayout, before anything is written.
        /// </summary>
        public Action<Form> PreSaveLayoutCode { get; set; }

        /// <summary>
        /// The restore rules set this to the node the window was built from.
        /// </summary>
        public XmlNode RestoredLayout { get; set; }

        WindowIconCache ISaveLayout.WindowIconCache
        {
            get { return WindowIconCache; }
        }

        /// <summary>
        /// Called with the base node right after SaveBase, before the window's own properties are
        /// written.
        /// </summary>
        public Action<Form, XmlNode> SaveLayoutCode { get; set; }
        #endregion ISaveLayout Members

        private void populateStrings()
        {
            // Only these seven captions are localized; the other items keep their designer text.
            configureToolStripMenuItem.Text = XmlHelper.PropertyForCulture(XmlHelper.Node(_phrases, "CONFIGURE"), "TEXT", "***");
            duplicateToolStripMenuItem.Text = XmlHelper.PropertyForCulture(XmlHelper.Node(_phrases, "DUPLICATE"), "TEXT", "***");
            smallBordersToolStripMenuItem.Text = XmlHelper.PropertyForCulture(XmlHelper.Node(_phrases, "SMALL_BORDERS"), "TEXT", "***");
            saveAsDefaultToolStripMenuItem.Text = XmlHelper.PropertyForCulture(XmlHelper.Node(_phrases, "SAVE_AS_DEFAULT"), "TEXT", "***");
            saveAsToolStripMenuItem.Text = XmlHelper.PropertyForCulture(XmlHelper.Node(_phrases, "SAVE_AS"), "TEXT", "***");
            outsideMarketHoursToolStripMenuItem.Text = XmlHelper.PropertyForCulture(XmlHelper.Node(_phrases, "OUTSIDE_HOURS"), "TEXT", "***");
            doSymbolLinkingToolStripMenuItem.Text = XmlHelper.PropertyForCulture(XmlHelper.Node(_phrases, "SYMBOL_LINKING"), "TEXT", "***");
        }

        #region IFontRelated Members
        /// <summary>
        /// Applies the global font to the menu and the similar grid, and the size setting to the
        /// other tabs. It dereferences the tab controls, so it only works after Restore has created
        /// them.
        /// </summary>
        public void selectTheFont()
        {
            contextMenuStrip1.Font = GuiEnvironment.FontSettings;


            _similarControl.Font = GuiEnvironment.FontSettings;
            _newsControl.selectTheFont();
            _profileControl.SetFontSize(_selectedFontSize);
            if (_useBrowserInterface)
            {
                if (_chromiumDetailsControl != null)
                {
                    _chromiumDetailsControl.SetFontSize(_selectedFontSize, false);
                }
            }
            else
            {
                _detailsControl.SetFontSize(_selectedFontSize);
            }
            // Row height is recomputed after the font change, so rows fit the new text.
            DataGridViewHelper.SetRowHeight(_similarControl.GetDataGridView(), _similarControl.SymbolPlusLayout);
        }
        #endregion IFontRelated Members

        #region ISnapToGrid Members
        public void SetSnapToGrid(bool enabled)
        {
            formSnapper1.Enabled = enabled;
            // The non-short-circuit & evaluates both operands. The adjustments are only set when
            // snapping is enabled, and they keep their earlier values when it is disabled.
            if (GuiEnvironment.RunningWin10 & enabled)
            {
                formSnapper1.Win10HeightAdjustment = GuiEnvironment.HEIGHT_INCREASE;
                formSnapper1.Win10WidthAdjustment = GuiEnvironment.WIDTH_INCREASE;
            }
        }
        #endregion ISnapToGrid Members

        #region ISingleStock
        /// <summary>
        /// Used by Restore and OpenNewSingleStockWindow. Unlike MainCurrentSymbol, it restarts the
        /// top list with the given config but does not call the news or similar controls directly.
        /// </summary>
        public void setNewSymbol(string initialSymbol, string singleStockConfig, bool? omh = false)
        {
            // Same unsubscribe, change, resubscribe order as MainCurrentSymbol. This version also
            // restarts the top list through SetConfiguration. The omh argument is not used here;
            // outside-market-hours state comes from _outsideMarketHours.
            UnsubscribeMarketDataClient();
            _currentSymbol = initialSymbol;

            _companyProfileManager.RequestNow(_currentSymbol);
            _insidersManager.RequestNow(_currentSymbol);

            // Restarts the valid-row count for the new symbol.
            _startSymbolTally = 0;
            // SetConfiguration must run after _currentSymbol is set, because the request it builds
            // carries the current symbol.
            SetConfiguration(singleStockConfig);
            SubscribeMarketDataClient();
        }

        /// <summary>
        /// Also mirrors the title onto the parent form when hosted in a dock panel.
        /// </summary>
        private void WindowNameUpdate(string nameUpdate)
        {
            this.Text = nameUpdate;
            // Demo logins get the disclaimer suffix on the caption.
            if (GuiEnvironment.FindConnectionMaster("").LoginManager.IsDemo)
            {
                this.Text = nameUpdate + _demoDisclaimer;
            }
            else
            {
                this.Text = nameUpdate;
            }

            // When the window is hosted in a dock panel, the parent form shows the same caption.
            if (_dockPanelMode)
            {
                var parent = (Form)this.Parent;
                if (parent != null)
                {
                    parent.Text = this.Text;
                }
            }

            
        }

        #endregion ISingleStock

        #region IDemoMode Members

        /// <summary>
        /// Adds the disclaimer only in demo mode and leaves the caption alone otherwise. The
        /// caption is rebuilt from _windowNameString, the last name taken from a valid row.
        /// </summary>
        public void OnDemoModeChanged()
        {
            if (GuiEnvironment.FindConnectionMaster("").LoginManager.IsDemo)
            {
                this.Text = _windowNameString + _demoDisclaimer;
            }
        }

        #endregion IDemoMode Members

        #region Utility Methods
        /// <summary>
        /// True only when the parent form is a WindowDocumentDock.
        /// </summary>
        public bool IsWindowDocked()  //check if this window is docked into another form
        {
            bool ret = false;
            if (this.ParentForm != null)
            {
                if (this.ParentForm is WindowDocumentDock)
                {
                    ret = true;
                }
            }
            return ret;
        }

        /// <summary>
        /// Shared by every window and filled by OnLoaded. Because it is a HashSet, adding the same
        /// list object twice keeps one entry.
        /// </summary>
        public static HashSet<CyleNia.ZenbeLio.Configuration.SymbolList> _listsForSingleStock = new HashSet<CyleNia.ZenbeLio.Configuration.SymbolList>();


        /// <summary>
        /// Static, so a single entered state is shared by every window and its filter.
        /// </summary>
        private static bool _mouseEntered = false;

        /// <summary>
        /// Shared icon cache used for the form icon and for the save-to-cloud menu image.
        /// </summary>
        public static readonly WindowIconCache WindowIconCache = new WindowIconCache("SINGLE_SYMBOL_WINDOW");

        /// <summary>
        /// Restores the base layout from the local default file if present, otherwise from the
        /// shared one in CommonApplicationData. The symbol falls back to the SYMBOL in that file,
        /// then to "SPY" when no file exists.
        /// </summary>
        public static void OpenNewSingleStockWindow(string initialSymbol, Form parentForm, bool dockPanelMode = false, string mainDockPanelName = "",
        string mainDockPanelTitle = "", string dockPanelID = "")
        {
            var newSingleStockCommonPhrases = XmlHelper.Node(XmlHelper.Node(GuiEnvironment.XmlConfig, "SINGLE_SYMBOL_WINDOW"), "PHRASES");

            string defaultFileName = _defaultFileName;
            LayoutManager layoutManager = LayoutManager.Instance();
            // The local default file in the layout directory takes precedence over the shared one.
            string localMacFile = layoutManager.Directory + "\\" + defaultFileName;
            string pathToShare = System.Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData);
            string foldertoFind = pathToShare + "\\" + GuiEnvironment.AppNameInternal + "\\" + defaultFileName;
            // This phrase default is used only when no file is found. The file branch replaces it
            // with the file's CONFIG.
            string config = XmlHelper.Property(XmlHelper.Node(newSingleStockCommonPhrases, "NEW_SINGLE_STOCK_WINDOW_DEFAULT"), "TEXT", "");

            XmlNode DefaultOrMacXml = null;
            if (File.Exists(localMacFile))
            {
                DefaultOrMacXml = layoutManager.GetXmlFromFile(localMacFile);

            }
            else if (File.Exists(foldertoFind))
            {
                DefaultOrMacXml = layoutManager.GetXmlFromFile(foldertoFind);
            }
            EnhancedSingleStockDockWindow singleStockWindow;
            // In this branch the window is not shown here, and initialSymbol can still be null if
            // the file has no SYMBOL.
            if (DefaultOrMacXml != null)
            {
                // Restore reads the static default set here. Without a file, the default from an
                // earlier call is reused, or null if there was none.
                SetDefaultSingleStockSettings(DefaultOrMacXml);
                config = XmlHelper.Property(XmlHelper.Node(DefaultOrMacXml, "WINDOW"), "CONFIG", "");
                if (initialSymbol == null)
                    initialSymbol = XmlHelper.Property(XmlHelper.Node(DefaultOrMacXml, "WINDOW"), "SYMBOL", null);

                singleStockWindow = new EnhancedSingleStockDockWindow();
                singleStockWindow.Restore(_defaultSingleStockSettings, false, false, dockPanelMode, mainDockPanelName, mainDockPanelTitle, dockPanelID);
                // Restore already called setNewSymbol. This call overrides it with the caller's
                // symbol and the file's CONFIG, so the request is sent twice.
                singleStockWindow.setNewSymbol(initialSymbol, config, omh: false);

            }
            else
            {
                singleStockWindow = new EnhancedSingleStockDockWindow();
                singleStockWindow.Restore(_defaultSingleStockSettings, false, false, dockPanelMode, mainDockPanelName, mainDockPanelTitle, dockPanelID);

                if (initialSymbol != null)
                    singleStockWindow.setNewSymbol(initialSymbol, config, omh: false);
                else
                    singleStockWindow.setNewSymbol("SPY", config, omh: false);
                singleStockWindow.Show();
            }

            // Runs in both branches and positions the new window relative to parentForm.
            GuiEnvironment.SetWindowOpeningPosition(singleStockWindow, parentForm);
        }

        public static void SetDefaultSingleStockSettings(XmlNode description)
        {
            // Stores the WINDOW child of the given document. Restore is later handed this node.
            _defaultSingleStockSettings = XmlHelper.Node(description, "WINDOW");
        }
        #endregion Utility Methods

        #region IAcceptSymbolLinking Members
        /// <summary>
        /// Only the details control receives the linked symbol here. _currentSymbol is unchanged at
        /// this point, so the unsubscribe and resubscribe pair acts on the existing symbol.
        /// </summary>
        public void ChangeSymbol(string symbol, RowData rowData, string sourceWindow)
        {
            try
            {
                // When linking is off the call does nothing, and the subscription is not touched.
                if (SymbolLinkingEnabled)
                {
                    UnsubscribeMarketDataClient();
                    // These public fields record the foreground window and this window's handle at
                    // the moment a link arrives.
                    focusWindowHandle = GuiEnvironment.GetForegroundWindow();
                    thisWindowHandle = this.Handle;
                    checkFocus = true;

                    if (_useBrowserInterface)
                    {
                        if (_chromiumDetailsControl != null)
                        {
                            _chromiumDetailsControl.SetNewSymbol(symbol);
                        }
                    }
                    else
                    {
                        if (_detailsControl != null)
                        {
                            _detailsControl.SetNewSymbol(symbol);
                        }
                    }
                    SubscribeMarketDataClient();
                }
            }
            catch (Exception ex)
            {
                // Failures are logged and swallowed, so the sender of the link never sees them.
                CyleNia.Logging.TILogger.Error("Exception when calling ChangeSymbol in the Single Stock window: " + ex.Message, ex);
            }
        }

        /// <summary>
        /// Returns the same value as MainCurrentSymbol.
        /// </summary>
        public string CurrentSymbol()
        {
            return _currentSymbol;
        }
        #endregion IAcceptSymbolLinking Members

        #region IContextMenuStrip Members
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
        /// Setting this pushes the value into the similar and details controls and greys the form
        /// icon when linking is off. It dereferences _similarControl, so it is only valid after
        /// Restore.
        /// </summary>
        public bool SymbolLinkingEnabled
        {
            get
            {
                return _symbolLinkingEnabled;
            }
            set
            {
                _symbolLinkingEnabled = value;
                // Dereferences the similar control without a null check.
                _similarControl.SetSymbolLinking(value);

                if (_useBrowserInterface)
                {
                    if (_chromiumDetailsControl != null)
                    {
                        _chromiumDetailsControl.SymbolLinking = value;
                    }
                }
                else
                {
                    if (_detailsControl != null)
                    {
                        _detailsControl.SymbolLookupLinking = value;
                    }
                }

                UpdateSymbolLinkingCheckboxStatus();
                // Linked windows show the channel colour with the "S" prefix; unlinked windows
                // show grey.
                if (_symbolLinkingEnabled)
                {
                    SymbolLinkingChannelsHelper.SetFormIcon(this, "S", _linkChannel);
                }
                else
                {
                    SymbolLinkingChannelsHelper.SetFormIcon(this, "S", "GREY");
                }
            }
        }
        /// <summary>
        /// Unlike SetLinkChannel, this setter does not recolour the icon.
        /// </summary>
        public string LinkChannel
        {
            get { return _linkChannel; }
            set { _linkChannel = value; }
        }
        /// <summary>
        /// Routes through SymbolLinkingEnabled, so the same side effects run.
        /// </summary>
        public bool LinkEnabled
        {
            get { return SymbolLinkingEnabled; }
            set { SymbolLinkingEnabled = value; }
        }
        /// <summary>
        /// Only the stored flag changes here.
        /// </summary>
        public bool LimitedMode
        {
            get
            {
                return _limitedMode;
            }
            set
            {
                _limitedMode = value;
            }
        }
        public System.Windows.Forms.ContextMenuStrip MyContextMenuStrip
        {
            get
            {
                return contextMenuStrip1;
            }
        }
        /// <summary>
        /// Parses the ID of the selected tab to determine which menu items to show on the context menu.
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void ContextMenuStrip1_Opening(object sender, CancelEventArgs e)
        {
            // Item visibility is set from the active tab on every opening. Example: with tab "1"
            // active, Configure and Outside Market Hours are hidden and Single Column is shown.
            // With no active document the ID is "", so Configure is hidden and Outside Market
            // Hours keeps the visibility it had last time.
            copyToClipboardToolStripMenuItem.Visible = false;
            string tabID = GetDocumentFocusID();
            if (tabID == "0")
            {
                configureToolStripMenuItem.Visible = true;
                outsideMarketHoursToolStripMenuItem.Visible = true;
            }
            else
            {
                configureToolStripMenuItem.Visible = false;
            }
            if (tabID == "1")
            {
                outsideMarketHoursToolStripMenuItem.Visible = false;
                singleColumnToolStripMenuItem.Visible = true;
            }
            else
            {
                singleColumnToolStripMenuItem.Visible = false;
            }
            // Copy to Clipboard is only offered on the profile tab and only in development mode.
            // It is hidden again at the top of every opening.
            if (tabID == "2")
            {
                outsideMarketHoursToolStripMenuItem.Visible = false;
                if (GuiEnvironment.DevelopmentMode)
                {
                    copyToClipboardToolStripMenuItem.Visible = true;
                }
            }
            // The filters item shows a check whenever at least one transaction type is selected.
            if (tabID == "3")
            {
                tradeFiltersStripMenuItem.Visible = true;
                tradeFiltersStripMenuItem.Checked = (_selectedFilters.Count > 0) ? true : false;
                outsideMarketHoursToolStripMenuItem.Visible = false;
            }
            else
            {
                tradeFiltersStripMenuItem.Visible = false;
            }
            // Tab "4" is the similar tab, the only one that offers Pop Out and the view mode
            // choices.
            if (tabID == "4")
            {
                popOutToolStripMenuItem.Visible = true;
                outsideMarketHoursToolStripMenuItem.Visible = true;
                priceActionToolStripMenuItem1.Visible = true;
                competitorsToolStripMenuItem1.Visible = true;
            }
            else
            {
                popOutToolStripMenuItem.Visible = false;
                priceActionToolStripMenuItem1.Visible = false;
                competitorsToolStripMenuItem1.Visible = false;
            }
            // The optional robot strategy hook can add its own items for the current symbol.
            if (GuiEnvironment.RobotStrategyMenuCode != null)
            {
                GuiEnvironment.RobotStrategyMenuCode(contextMenuStrip1, _currentSymbol, "SS", null);
            }
            // Applied after this method's own visibility choices, so these global rules have the
            // last word.
            GuiEnvironment.HideMenuItems(contextMenuStrip1.Items);
            GuiEnvironment.EnforceLimitedMode(contextMenuStrip1);
            // The channel submenu is rebuilt on every opening, so the check mark always matches
            // _linkChannel.
            doSymbolLinkingToolStripMenuItem.DropDown.Items.Clear();

            // True when the window has no dock window ID. In that case the dock window channel is
            // not offered.
            bool isDock = String.IsNullOrEmpty(GuiEnvironment.GetDockWindowID(this));
            // Each channel becomes a coloured item whose click calls SetLinkChannel, and the
            // current channel is checked.
            foreach (KeyValuePair<string, Color> channel in SymbolLinkChannels.Channels)
            {
                //Do not display dock window channel color
                if (channel.Key == SymbolLinkChannels.DockWindowChannel && isDock)
                    continue;

                // The foreach variable is fresh on each iteration, so each lambda keeps its own
                // channel.
                var item = new ToolStripMenuItem(channel.Key, null, (a, b) =>
                {
                    SetLinkChannel(channel.Key);
                });

                item.BackColor = channel.Value;
                // AltColor picks the text colour from the channel colour, so the label stays
                // readable on that background.
                Color textColor = CyleNia.ZenbeLio.GradientInfo.AltColor(channel.Value);
                item.ForeColor = textColor;
                item.Checked = _linkChannel == channel.Key;
                doSymbolLinkingToolStripMenuItem.DropDown.Items.Add(item);
            }
        }
        /// <summary>
        /// Releases the hold from the Opened handler. This does not resume surfing by itself.
        /// </summary>
        private void ContextMenuStrip1_Closed(object sender, ToolStripDropDownClosedEventArgs e)
        {
            _remainPaused = false;
        }
        #endregion IContextMenuStrip Members

        #region Layout
        /// <summary>
        /// Both type names restore through the same code. A layout is only recreated when its
        /// CONNECTION resolves to a connection master; otherwise it is silently skipped.
        /// </summary>
        public static void RegisterLayout()
        {
            LayoutManager.Instance().AddRestoreRule(FORM_TYPE,
                delegate (XmlNode description, bool ignorePosition, bool cascadePosition, bool dockPanelMode, string mainDockPanelName, string mainDockPanelTitle, string dockPanelID)
                {
                    // An empty CONNECTION is passed as "", the same argument the
                    // FindConnectionMaster calls elsewhere in this class use.
                    CyleNia.ZenbeLio.Interfaces.IConnectionMaster cm = GuiEnvironment.FindConnectionMaster(XmlHelper.Property(description, "CONNECTION", ""));
                    if (cm != null)
                    {
                        EnhancedSingleStockDockWindow result = new EnhancedSingleStockDockWindow();
                        result.Restore(description, ignorePosition, cascadePosition, dockPanelMode, mainDockPanelName, mainDockPanelTitle, dockPanelID);
                        // Set after Restore, so it records the node the window was built from.
                        result.RestoredLayout = description;
                    }
                });

            LayoutManager.Instance().AddRestoreRule(NEW_FORM_TYPE,
               delegate (XmlNode description, bool ignorePosition, bool cascadePosition, bool dockPanelMode, string mainDockPanelName, string mainDockPanelTitle, string dockPanelID)
               {
                   CyleNia.ZenbeLio.Interfaces.IConnectionMaster cm = GuiEnvironment.FindConnectionMaster(XmlHelper.Property(description, "CONNECTION", ""));
                   if (cm != null)
                   {
                       EnhancedSingleStockDockWindow result = new EnhancedSingleStockDockWindow();
                       result.Restore(description, ignorePosition, cascadePosition, dockPanelMode, mainDockPanelName, mainDockPanelTitle, dockPanelID);
                       result.RestoredLayout = description;
                   }
               });
        }

        /// <summary>
        /// Writes this window into the layout under FORM_TYPE, not NEW_FORM_TYPE. Both types
        /// restore through the same code, so either works when read back.
        /// </summary>
        public void SaveLayout(XmlNode parent)
        {
            // The hook runs before any node exists, so it can adjust the form before it is saved.
            if (PreSaveLayoutCode != null)
                PreSaveLayoutCode(this);

            // The dock layout is captured before SaveBase, which stores it as the DockPanelLayout
            // that Restore reads back from the BASE node.
            string dockPanelLayout = SaveDockPanelLayout();
            XmlNode xmlNode = LayoutManager.SaveBase(parent, this, FORM_TYPE, ActualSize, dockPanelLayout);
            if (SaveLayoutCode != null)
                SaveLayoutCode(this, xmlNode);
            // An empty or whitespace config is not written, and Restore then falls back to the
            // default configs.
            if (!String.IsNullOrWhiteSpace(_config))
                XmlHelper.SetProperty(xmlNode, "CONFIG", _config);

            // The similar control may return a different node. Later properties are written to
            // whatever node it returns.
            xmlNode = _similarControl.SaveGridColumnForDuplication(xmlNode);
            // Restore reads SUB_INDUSTRY and SYMBOL back, and a saved SYMBOL takes priority over
            // the SingleSymbol inside CONFIG.
            XmlHelper.SetProperty(xmlNode, "SUB_INDUSTRY", _similarControl.GetSubindustryString());
            XmlHelper.SetProperty(xmlNode, "SYMBOL", _currentSymbol);
            XmlHelper.SetProperty(xmlNode, "SIMILAR_TAB_CONFIG", _similarControl.GetConfigString());
            XmlHelper.SetProperty(xmlNode, "SMALL_BORDERS", smallBordersToolStripMenuItem.Checked.ToString());
            XmlHelper.SetProperty(xmlNode, "OUTSIDE_MARKET_HOURS", outsideMarketHoursToolStripMenuItem.Checked);
            // Restore parses the three local sort settings, reading LOCALSORTENABLED as a bool and
            // LOCALSORTTYPE as a TopListSortType name.
            XmlHelper.SetProperty(xmlNode, "LOCALSORTENABLED", _similarControl.GetLocalSortEnabled());
            XmlHelper.SetProperty(xmlNode, "LOCALSORTCODE", _similarControl.GetLocalSortCode());
            XmlHelper.SetProperty(xmlNode, "LOCALSORTTYPE", _similarControl.GetLocalSortType());
            XmlHelper.SetProperty(xmlNode, "SYMBOL_LINKING_ENABLED", SymbolLinkingEnabled);
            // Written as true on every save.
            XmlHelper.SetProperty(xmlNode, "SAVED_WINDOW", true);
            XmlHelper.SetProperty(xmlNode, "PINNED", _pinned);
            // Always saved as false. Restore does not read it.
            XmlHelper.SetProperty(xmlNode, "IN_BLANK_MODE", false);
            string tabID = GetDocumentFocusID();
            // The ID of the active document, or "" when none is active. Restore activates the
            // matching tab, so "" leaves the details tab active.
            XmlHelper.SetProperty(xmlNode, "ACTIVE_TAB", tabID);
            XmlHelper.SetProperty(xmlNode, "VIEW_MODE", _similarControl.GetViewMode().ToString());
            XmlHelper.SetProperty(xmlNode, "NEWS_SINGLE_COLUMN", _newsControl.SingleColumn);
            XmlHelper.SetProperty(xmlNode, "PROFILE_COLLAPSED", _profileControl.Collapsed);
            // Stored as the enum's integer value and cast back in Restore.
            XmlHelper.SetProperty(xmlNode, "FONT_SIZE", (int)_selectedFontSize);

            // Written empty. Restore skips a COLUMNS node with no children.
            var columnsNode = XmlHelper.NewNode(xmlNode, "COLUMNS");

            // One FILTER child per selected type, holding the enum name that Restore parses back.
            var filtersNode = XmlHelper.NewNode(xmlNode, "FILTERS");
            foreach (InsiderTransactionType ity in _selectedFilters)
            {
                var filterNode = XmlHelper.NewNode(filtersNode, "FILTER");
                XmlHelper.SetProperty(filterNode, "TRANSACTION", ity.ToString());
            }



        }
        /// <summary>
        /// Builds the whole window from a saved layout node. Base position and dock layout are
        /// restored first. Then the tab controls are created and attached to documents by ID: "0"
        /// for details, "1" for news, "2" for profile and "4" for similar. Only after that are the
        /// symbol and the settings that touch those controls applied.
        /// </summary>
        public void Restore(XmlNode description, bool ignorePosition, bool cascadePosition, bool dockPanelMode = false, string mainDockPanelName = "", string mainDockPanelTitle = "", string dockPanelID = "")
        {
            // The configuration falls back in this order: the CONFIG property of the layout, then
            // the global settings default, then the XML config default. A whitespace-only CONFIG
            // also falls back.
            string defaultSingleStockConfig = XmlHelper.Property(XmlHelper.Node(XmlHelper.Node(GuiEnvironment.XmlConfig, "SINGLE_SYMBOL_WINDOW"), "NEW_SINGLE_STOCK_WINDOW_DEFAULT"), "TEXT", "");

            // A non-blank global settings value replaces the XML config default.
            var globalSettingsConfig = XmlHelper.Property(XmlHelper.Node(XmlHelper.Node(GuiEnvironment.GlobalSettings, "SINGLE_SYMBOL_WINDOW"), "NEW_SINGLE_STOCK_WINDOW_DEFAULT"), "TEXT", "");

            if (!string.IsNullOrWhiteSpace(globalSettingsConfig))
            {
                defaultSingleStockConfig = globalSettingsConfig;
            }

            // Example: a CONFIG of "   " is whitespace, so the default config is used instead.
            string mainConfig = XmlHelper.Property(description, "CONFIG", defaultSingleStockConfig);
            if (string.IsNullOrWhiteSpace(mainConfig))
            {
                mainConfig = defaultSingleStockConfig;
            }

            // With no saved symbol, the SingleSymbol key inside the config is used. That value can
            // be null, and an empty or null symbol later clears all tabs.
            string record = XmlHelper.Property(description, "SYMBOL", null);
            if (string.IsNullOrWhiteSpace(record))
            {
                record = SingleString(mainConfig);
            }

            // FONT_SIZE defaults to 1. The value is cast straight to FontSize at the end of
            // Restore.
            int fontSize = XmlHelper.Property(description, "FONT_SIZE", 1);
            // A missing or unreadable flag becomes false through GetValueOrDefault.
            bool omh = XmlHelper.PropertyBool(description, "OUTSIDE_MARKET_HOURS").GetValueOrDefault();

            // Widths come from the XML config, with fallbacks of 450 and 50 for news articles and
            // 200, 150 and 250 for details columns.
            int standardArticleWidth = XmlHelper.Property(XmlHelper.Node(XmlHelper.Node(GuiEnvironment.XmlConfig, "SINGLE_SYMBOL_WINDOW"), "NEWS_TAB"), "STANDARD_ARTICLE_WIDTH", 450);
            int minArticleWidth = XmlHelper.Property(XmlHelper.Node(XmlHelper.Node(GuiEnvironment.XmlConfig, "SINGLE_SYMBOL_WINDOW"), "NEWS_TAB"), "MINIMUM_ARTICLE_WIDTH", 50);
            int columnWidth = XmlHelper.Property(XmlHelper.Node(XmlHelper.Node(GuiEnvironment.XmlConfig, "SINGLE_SYMBOL_WINDOW"), "DETAILS_TAB"), "COLUMN_WIDTH", 200);
            int columnWidthSmall = XmlHelper.Property(XmlHelper.Node(XmlHelper.Node(GuiEnvironment.XmlConfig, "SINGLE_SYMBOL_WINDOW"), "DETAILS_TAB"), "COLUMN_WIDTH_SMALL", 150);
            int columnWidthLarge = XmlHelper.Property(XmlHelper.Node(XmlHelper.Node(GuiEnvironment.XmlConfig, "SINGLE_SYMBOL_WINDOW"), "DETAILS_TAB"), "COLUMN_WIDTH_LARGE", 250);

            // The base position and size are restored before any child control is added.
            LayoutManager.RestoreBase(description, this, ignorePosition, cascadePosition, null, false, dockPanelMode, mainDockPanelName, mainDockPanelTitle, dockPanelID);

            // Recorded before setBorders and WindowNameUpdate read it.
            _dockPanelMode = dockPanelMode;
            // Loading the saved dock layout before the controls are added lets AddChildControl
            // find the restored documents by ID and reuse them instead of opening new tabs.
            string strDockPanelLayout = XmlHelper.Property(XmlHelper.Node(description, "BASE"), "DockPanelLayout", "");
            if (!String.IsNullOrEmpty(strDockPanelLayout))
                LoadDockPanelLayoutFromString(strDockPanelLayout);

            // Both menu checks are set before setBorders and setMarketHours read them.
            smallBordersToolStripMenuItem.Checked = XmlHelper.Property(description, "SMALL_BORDERS", false);
            outsideMarketHoursToolStripMenuItem.Checked = omh;

            // Borders are only changed when the window is not hosted in a dock panel.
            if (!_dockPanelMode)
            {
                setBorders();
            }

            if (_useBrowserInterface)
            {
                // The browser control is tried first and added as document "0".
                _chromiumDetailsControl = new ChromiumDetailsControl(this);
                AddChildControl(_chromiumDetailsControl, "Details", "0");

                // When the browser cannot run, the window falls back to the classic control for
                // the rest of its life. Every later branch on _useBrowserInterface follows this
                // choice.
                if (!_chromiumDetailsControl.IsValidWebBrowser())
                {
                    _useBrowserInterface = false;
                    _chromiumDetailsControl.Dispose();
                    _chromiumDetailsControl = null;

                    _detailsControl = new DetailsControl(this, columnWidth, columnWidthSmall, columnWidthLarge);
                    
                    if (_detailsControl != null)
                    {
                        AddChildControl(_detailsControl, "Details", "0");
                    }
                }
            }
            else
            {
                _detailsControl = new DetailsControl(this, columnWidth, columnWidthSmall, columnWidthLarge);

                if (_detailsControl != null)
                {
                    AddChildControl(_detailsControl, "Details", "0");
                }
            }

            

            

            // The news, profile and similar tabs take IDs "1", "2" and "4", and AddChildControl
            // reuses restored documents with those IDs.
            _newsControl = new NewsControl(this, standardArticleWidth, minArticleWidth);
            AddChildControl(_newsControl, "News", "1");
                

            _profileControl = new ProfileControl(this);
            AddChildControl(_profileControl, "Profile", "2");

            // Created before its grid is registered and before any later step that dereferences
            // it.
            _similarControl = new SimilarControl(this);
            AddChildControl(_similarControl, "Similar", "4");
            // The similar grid is registered in _dataGrids, which is exposed through IHaveGrids.
            _similarControl.BeginToplist();

            _dataGrids.Add(_similarControl.GetDataGridView());

            // Runs with _selectedFontSize still at its default; the saved size is applied at the
            // end of Restore.
            selectTheFont();

            // Document "0" was just added, so this lookup is expected to succeed. The saved
            // ACTIVE_TAB is applied later and can override it.
            var myDocument = FindDocumentByID("0");
            myDocument.Activate();

            Dictionary<string, ColumnSetting> childColumnData = new Dictionary<string, ColumnSetting>();
            // Column entries need a header, a display index other than -1 and a width. A repeated
            // header makes Dictionary.Add throw. The collected settings are not applied in the
            // code shown here.
            foreach (XmlElement k in XmlHelper.Enum(XmlHelper.Node(description, "COLUMNS")))
            {
                string s = XmlHelper.Property(k, "HEADER", "");
                int? dIndex = XmlHelper.PropertyInt32(k, "DISPLAY_INDEX");
                int? w = XmlHelper.PropertyInt32(k, "WIDTH");
                if (s != "" && dIndex.HasValue && dIndex.Value != -1 && w.HasValue)
                {
                    ColumnSetting cs;
                    cs.dIndex = dIndex.Value;
                    cs.width = w.Value;
                    childColumnData.Add(s, cs);
                }
            }

            // Cleared first, so a repeated Restore does not add to the previous filters.
            _selectedFilters.Clear();
            if (XmlHelper.Node(description, "FILTERS") != null && XmlHelper.Node(description, "FILTERS").HasChildNodes)
            {
                foreach (XmlNode item in XmlHelper.Node(description, "FILTERS").ChildNodes)
                {
                    // Unreadable TRANSACTION values default to HIGHLIGHT. Duplicates are dropped,
                    // so the list holds each type at most once.
                    InsiderTransactionType val = XmlHelper.PropertyEnum<InsiderTransactionType>(item, "TRANSACTION", InsiderTransactionType.HIGHLIGHT);
                    if (!_selectedFilters.Contains(val))
                    {
                        _selectedFilters.Add(val);
                    }
                }
            }

            // Both popup guards start out released.
            _filterPopupInUse = false;
            _viewModePopupInUse = false;

            int columnSize = childColumnData.Count;
            

            // The symbol and config are applied before symbol linking is set. This starts the top
            // list request and the profile and insider requests.
            setNewSymbol(record, mainConfig, omh);
            // SYMBOL_LINKING_ENABLED defaults to false here, while a new window defaults to true.
            // A layout without the key restores unlinked.
            SymbolLinkingEnabled = XmlHelper.Property(description, "SYMBOL_LINKING_ENABLED", false);
            // The pinned flag and its menu check are restored together.
            _pinned = XmlHelper.Property(description, "PINNED", false);
            pinnedToolStripMenuItem.Checked = _pinned;


            // Only the exact text "Competitor", which is also the default, selects competitor
            // mode; any other value selects price action.
            string viewMode = XmlHelper.Property(description, "VIEW_MODE", "Competitor");

            string similarTabConfig = XmlHelper.Property(description, "SIMILAR_TAB_CONFIG", "");

            // A missing SUB_INDUSTRY is passed on as null.
            string subindustry = XmlHelper.Property(description, "SUB_INDUSTRY", null);
            _similarControl.SetSubindustryOnRestore(subindustry);
            SimilarControl.ViewMode vm;
            if (viewMode == "Competitor")
            {
                competitorsToolStripMenuItem.Checked = true;
                priceActionToolStripMenuItem.Checked = false;
                priceActionToolStripMenuItem1.Checked = false;
                competitorsToolStripMenuItem1.Checked = true;
                vm = SimilarControl.ViewMode.Competitor;
                // The same SIMILAR_COLUMNS node goes to whichever view mode was chosen.
                if (XmlHelper.Node(description, "SIMILAR_COLUMNS") != null)
                {
                    _similarControl.SetCompetitorNode(XmlHelper.Node(description, "SIMILAR_COLUMNS"));
                }
            }
            else
            {
                competitorsToolStripMenuItem.Checked = false;
                priceActionToolStripMenuItem.Checked = true;
                priceActionToolStripMenuItem1.Checked = true;
                competitorsToolStripMenuItem1.Checked = false;
                vm = SimilarControl.ViewMode.PriceAction;
                if (XmlHelper.Node(description, "SIMILAR_COLUMNS") != null)
                {
                    _similarControl.SetPriceActionNode(XmlHelper.Node(description, "SIMILAR_COLUMNS"));
                }
            }

            // XmlHelper.Property is given "" as its default, so this test only fails if the helper
            // returns null. Boolean.Parse throws on any stored text other than true or false.
            if (XmlHelper.Property(description, "LOCALSORTENABLED", "") != null)
            {
                _similarControl.SetLocalSortEnabled(Boolean.Parse(XmlHelper.Property(description, "LOCALSORTENABLED", "False")));
            }

            if (XmlHelper.Property(description, "LOCALSORTTYPE", "") != null)
            {
                // Enum.Parse throws if the stored sort type is not a TopListSortType name.
                TopListSortType newValue = (TopListSortType)Enum.Parse(typeof(TopListSortType), XmlHelper.Property(description, "LOCALSORTTYPE", "ServerSort"));
                _similarControl.SetLocalSortType(newValue);
            }

            // A sort code is only applied when the saved text is not empty.
            if ("" != XmlHelper.Property(description, "LOCALSORTCODE", ""))
            {
                _similarControl.SetLocalSortCode(XmlHelper.Property(description, "LOCALSORTCODE", ""));
            }

            // The view mode is applied after the sort settings and the column nodes are in place.
            _similarControl.SetViewModeOnRestore(vm);

            // The news layout and its menu check are restored together.
            bool isSingle = XmlHelper.Property(description, "NEWS_SINGLE_COLUMN", false);
            singleColumnToolStripMenuItem.Checked = isSingle;
            _newsControl.SingleColumn = isSingle;

            bool profileCollapsed = XmlHelper.Property(description, "PROFILE_COLLAPSED", false);
            _profileControl.Collapsed = profileCollapsed;

            // Defaults to the details tab. An ID with no matching document leaves the current
            // active tab.
            string setActive = XmlHelper.Property(description, "ACTIVE_TAB", "0");
            SetDocumentFocus(setActive);

            // Called last, so the restored menu check is written back into _outsideMarketHours,
            // the similar control and the config. This issues a second SetConfiguration.
            setMarketHours();
            // Re-applied last so that every created control, including the fallback details
            // control, gets the saved size.
            SetFontSize((FontSize)fontSize);
        }

        private string SingleString(string config)
        {
            string symbol;
            // Reads the SingleSymbol value out of an '&'-separated config string. Example:
            // "form=1&SingleSymbol=AAPL&omh=0" gives "AAPL". Every part must contain '=' and every
            // key must be unique, or the Split and ToDictionary chain throws. When the key is
            // absent, symbol stays null and null is returned.
            config.Split(new[] { '&' }, StringSplitOptions.RemoveEmptyEntries)
                .Select(part => part.Split('='))
                .ToDictionary(split => split[0], split => split[1])
                .TryGetValue("SingleSymbol", out symbol);
            return symbol;
        }


        #endregion  Layout

        #region Docking

        /// <summary>
        /// Returns the stored list itself, so callers see later changes; fetchSelectedFilters hands
        /// out copies instead.
        /// </summary>
        public List<InsiderTransactionType> getSelectedFIlterList()
        {
            return _selectedFilters;
        }

        public void receiveCheckedFilters(List<InsiderTransactionType> chosenFilters)
        {
            // The list is copied so that later changes to the caller's list cannot alter the
            // stored filters.
            _selectedFilters = new List<InsiderTransactionType>(chosenFilters);
            fetchSelectedFilters();
        }

        /// <summary>
        /// Listeners get a copy, so changes they make do not reach _selectedFilters.
        /// </summary>
        public void fetchSelectedFilters()
        {
            List<InsiderTransactionType> filterList = new List<InsiderTransactionType>(this._selectedFilters);
            if (onTransactionSelectedUpdate != null)
            {
                onTransactionSelectedUpdate(filterList);
            }
        }

        private void TradeFiltersStripMenuItem_Click(object sender, EventArgs e)
        {
            // The flag stays set after the modal dialog closes. Only setFilterPopupInUse(false) or
            // Restore clears it, and until then this click does nothing.
            if (_filterPopupInUse == false)
            {
                _filterPopupInUse = true;
                // The dialog gets this window as its filter host. It is kept in _tWindow so
                // FormClosing can close it.
                _tWindow = new TransactionsWindow(this);
                _tWindow.ShowDialog();
            }
        }


        private TransactionsWindow _tWindow;
        private bool _filterPopupInUse;
        private bool _viewModePopupInUse;
        /// <summary>
        /// True while a dialog or the context menu holds surfing paused; UnPauseSurfing does
        /// nothing while it is set.
        /// </summary>
        private bool _remainPaused = false;
        #endregion Docking

        /// <summary>
        /// A per-window manager, assigned only in the constructor when the shared set of lists is
        /// empty. OnLoaded reads its lists in order.
        /// </summary>
        private CyleNia.ZenbeLio.Configuration.ConfigurationWindowManager _configurationWindowManager;
        /// <summary>
        /// Detaches from the shared managers and singletons so they stop calling into the closed
        /// form. Errors are logged, not rethrown, so the close is never blocked.
        /// </summary>
        private void EnhancedSingleStockDockWindow_FormClosing(object sender, FormClosingEventArgs e)
        {
            try
            {

                // An open filters dialog is closed together with the window.
                if (_tWindow != null)
                {
                    _tWindow.Close();
                }

                onWindowNameUpdate -= WindowNameUpdate;

                this.VisibleChanged -= EnhancedSingleStockDockWindow_VisibleChanged;
                contextMenuStrip1.Opening -= LayoutManager.Instance().contextMenuStrip_Opening;
                // Drops every subscription under this window's source key and detaches the trade
                // callback.
                UnsubscribeMarketDataClientOnFormClose();

                onSymbolUpdate -= SimilarControl_onSymbolUpdate;

                // Detaching from the shared managers stops their callbacks from reaching the
                // closing form.
                _companyProfileManager.ProfileReceived -= CompanyProfileManager_ProfileReceived;
                _insidersManager.InsidersReceived -= InsidersManager_InsidersReceived;

                // Only the details control that Restore kept exists, so only that one is unhooked,
                // and the browser control is also cleaned up.
                if (_useBrowserInterface)
                {
                    if (_chromiumDetailsControl != null)
                    {
                        _chromiumDetailsControl.UnLoadEventHandlers();
                        _chromiumDetailsControl.Cleanup();
                    }
                }
                else
                {
                    if (_detailsControl != null)
                    {
                        _detailsControl.UnLoadEventHandlers();
                    }
                }

                if (_profileControl != null)
                {
                    _profileControl.UnLoadEventHandlers();
                }

                if (_newsControl != null)
                {
                    _newsControl.UnLoadEventHandlers();
                }

                if (_similarControl != null)
                {
                    _similarControl.UnLoadEventHandlers();
                }

                // Cancels the live top list token; with an empty symbol this also clears the tabs.
                SetConfiguration(null);
                if (_childControls != null)
                {
                    _childControls.Clear();
                }
                // Documents are closed last, after the controls inside them have released their
                // handlers.
                CloseAllDocuments();
            }
            catch (Exception ex)
            {
                CyleNia.Logging.TILogger.Error("Exception when closing Single Stock window: " + ex.Message, ex);
            }
        }

        #region Enhanced Details
        /// <summary>
        /// Counts valid rows since the last symbol change. Each valid row increments it and passes
        /// it to the similar tab; for example, the third row after setNewSymbol passes 3.
        /// </summary>
        private int _startSymbolTally = 0;
        /// <summary>
        /// The current config string. SetConfiguration keeps it even when no request is sent, and
        /// it becomes null on close.
        /// </summary>
        private string _config;
        CyleNia.ZenbeLio.Interfaces.IConnectionMaster _connectionMaster;
        /// <summary>
        /// Set from the menu check by setMarketHours. It is copied into each top list request and
        /// decides whether pre-market and post-market trades are shown.
        /// </summary>
        private bool _outsideMarketHours;

        #endregion Enhanced Details

        public IntPtr focusWindowHandle;
        public IntPtr thisWindowHandle;
        public bool checkFocus = false;

        private static EnhancedSingleStockDockWindow _instance;

        private void EnhancedSingleStockDockWindow_Move(object sender, EventArgs e)
        {
        }

        private void EnhancedSingleStockDockWindow_Deactivate(object sender, EventArgs e)
        {
        }

        /// <summary>
        /// Acts on _instance, not on the window that raised the message.
        /// </summary>
        private static void MainMouseLeave()
        {
            // _instance is assigned in the constructor, before OnLoad installs any filter, so it
            // is set whenever this runs. Surfing is only paused or resumed when that window has
            // linking on.
            if (EnhancedSingleStockDockWindow._instance.SymbolLinkingEnabled)
            {
                EnhancedSingleStockDockWindow._instance.UnPauseSurfing();
            }
        }

        private static void MainMouseEnter()
        {
            if (EnhancedSingleStockDockWindow._instance.SymbolLinkingEnabled)
            {
                EnhancedSingleStockDockWindow._instance.PauseSurfing();
            }
        }
        /// <summary>
        /// Created and installed in OnLoad and removed in OnClosed.
        /// </summary>
        private MouseMoveMessageFilter mouseMessageFilter;

        /// <summary>
        /// Removes the global filter. TargetForm is cleared first so that a message already queued
        /// does not touch this form.
        /// </summary>
        protected override void OnClosed(EventArgs e)
        {
            base.OnClosed(e);
            mouseMessageFilter.TargetForm = null;
            Application.RemoveMessageFilter(mouseMessageFilter);
        }


        /// <summary>
        /// Returns true when any document is no wider than 75 or no taller than 5. The scan stops
        /// at the first such document.
        /// </summary>
        private bool DockedWindowsTooSmall(out bool widthTooSmall, out bool heightTooSmall)
        {
            // Example: a document 60 wide and 100 tall sets tooSmall and widthTooSmall and stops
            // the scan; one 80 wide and 5 tall sets tooSmall and heightTooSmall.
            widthTooSmall = false;
            heightTooSmall = false;

            bool tooSmall = false;

            foreach (WindowDocumentDock document in dockPanel.Contents)
            {
                if (document.Width <= _minDockWindowWidth || document.Height <= _minDockWindowHeight)
                {
                    tooSmall = true;
                    if (document.Width <= _minDockWindowWidth)
                    {
                        widthTooSmall = true;
                    }
                    if (document.Height > _minDockWindowHeight)
                    {
                        break;
                    }
                    else
                    {
                        heightTooSmall = true;
                        break;
                    }
                }
            }
            return tooSmall;
        }

        private void EnhancedSingleStockDockWindow_Resize(object sender, EventArgs e)
        {
        }

        #region Market Data Client

        /// <summary>
        /// Inclusive limits for DockedWindowsTooSmall: a width of 75 or less, or a height of 5 or
        /// less, counts as too small.
        /// </summary>
        private const int _minDockWindowWidth = 75;
        private const int _minDockWindowHeight = 5;

        private void InitializeMarketDataClient()
        {
            try
            {
                // The callbacks are added only if the singleton already exists. A window created
                // before the client was created never receives live trades.
                if (MarketDataClient.Created)
                {
                    MarketDataClient.Instance.AddCallbacks(UpdateFromRealTimeTrade, OnMarketDataClientConnectionFailed);
                }
            }
            catch (Exception ex)
            {
                CyleNia.Logging.TILogger.Error("Unable to start Market Data service: " + ex.Message, ex);
            }
        }
        /// <summary>
        /// This source key ties every subscription to this window instance through its GUID.
        /// Unsubscribing one window therefore does not cancel another window's quotes for the same
        /// symbol.
        /// </summary>
        private string _marketDataClientSource
        {
            get
            {
                return "single-stock-window-" + _id;
            }
        }

        /// <summary>
        /// MarketDataClient is a singleton -- unsubscribe to receive quotes from the specific window on close.
        /// </summary>
        private void UnsubscribeMarketDataClientOnFormClose()
        {
            if (MarketDataClient.Created)
            {
                // On close, the whole source is dropped and the trade callback detached. Otherwise
                // the shared singleton would keep calling into a disposed form.
                MarketDataClient.Instance.UnsubscribeSource(_marketDataClientSource);
                MarketDataClient.Instance.OnTradeQuoteRemove(UpdateFromRealTimeTrade);
            }
        }

        private void UnsubscribeMarketDataClient()
        {
            if (MarketDataClient.Created)
            {
                // Removes only the current symbol. It must run before _currentSymbol is
                // overwritten, or the old symbol's quotes keep streaming.
                MarketDataClient.Instance.UnSubscribeTradeQuote(_marketDataClientSource, new List<string> { _currentSymbol });
            }            
        }

        private void SubscribeMarketDataClient()
        {
            // Does nothing if the singleton was never created, the same condition under which the
            // callbacks were added.
            if (MarketDataClient.Created)
            {
                // Subscribes at the thirty-minute-delayed data type. This runs even when
                // _currentSymbol is empty.
                MarketDataClient.Instance.SubscribeTradeQuote(_marketDataClientSource, _currentSymbol, DalneVia.Models.MarketDataType.ThirtyMinuteDelayed);
            }
        }

        private void UpdateFromRealTimeTrade(TradeQuote realTimeTrade)
        {
            // Trades arrive on a client thread. BeginInvoke posts to the UI thread without
            // blocking the feed.
            MiscHelper.BeginInvokeIfRequired(this, delegate ()
            {
                // The market data client is shared by every window, so trades for other windows'
                // symbols arrive here too and must be dropped. The check runs on the UI thread, so
                // it compares against the symbol current at display time.
                if(realTimeTrade.Symbol != _currentSymbol)
                {
                    return;
                }

                // The hours test uses the clock at the moment the update is shown, not a time
                // carried by the trade.
                DateTime now = ServerFormats.Now;
                DateTime open = GuiEnvironment.GetMarketOpenLocalTime();
                DateTime close = GuiEnvironment.GetMarketCloseLocalTime();
                // Open and close are exclusive bounds, so a trade stamped exactly at the open or
                // close time is not shown unless the pre-market or post-market checks accept it.
                bool duringMarketHours = ((now > open) && (now < close));
                // Pre-market and post-market prices are only shown when the outside-market-hours
                // option is on.
                bool preMarketHours = _outsideMarketHours && GuiEnvironment.IsPreMarketWithTimeCheck(now);
                bool postMarketHours = _outsideMarketHours && GuiEnvironment.IsPostMarketWithTimeCheck(now);

                // The classic details control takes precedence. The Chromium control is only
                // updated when no classic control exists. Only one of them is normally created,
                // depending on _useBrowserInterface.
                if (_detailsControl != null && (duringMarketHours || preMarketHours || postMarketHours))
                {
                    // The trade price is converted to double for display.
                    _detailsControl.SetLastPriceOnDisplay((double)realTimeTrade.TradePrice);
                }
                else if(_chromiumDetailsControl != null && (duringMarketHours || preMarketHours || postMarketHours))
                {
                    _chromiumDetailsControl.SetLastPrice((double)realTimeTrade.TradePrice);
                }
            });
        }

        /// <summary>
        /// Connection failures are only logged, and the window keeps running without live prices.
        /// </summary>
        private void OnMarketDataClientConnectionFailed(string message)
        {
            CyleNia.Logging.TILogger.Error("Market Data service connection failed: " + message, null);
        }

        #endregion Market Data Client

        #region Event handlers
        /// <summary>
        /// Rows are accepted only from the token held in _topList. Late rows from a cancelled
        /// request are ignored after the marshal to the UI thread.
        /// </summary>
        public void OnRowData(List<RowData> rows, DateTime? start, DateTime? end, TopListRequest.Token token)
        {
            // Rows that arrive on another thread are marshalled to the UI thread before they are
            // handled.
            MiscHelper.InvokeIfRequired(this, delegate ()
            {
                // InvokeIfRequired runs the comparison on the UI thread, where _topList is
                // replaced, so the two cannot race.
                if (_topList == token)
                {
                    OnRowData(rows, start, end);
                }
            });
        }

        /// <summary>
        /// Nothing happens here; OnRowData reads the metadata from the token instead.
        /// </summary>
        public void OnMetaData(TopListRequest.Token token)
        {
        }

        /// <summary>
        /// Resends the same request on disconnect and keeps the new token. Tokens from replaced
        /// requests are ignored.
        /// </summary>
        public void OnDisconnect(TopListRequest.Token token)
        {
            if (_topList == token)
            {
                // GetRequest returns the request this token was sent from, so the resend keeps the
                // same config, symbol and extra columns.
                _topList = _topList.GetRequest().Send(_connectionMaster.SendManager, this, null);
            }
        }

        /// <summary>
        /// Exactly one row with metadata counts as a valid symbol. Zero rows, several rows, or
        /// missing metadata all go to the "No data available" branch, which clears the similar tab.
        /// </summary>
        private void OnRowData(List<RowData> rows, DateTime? start, DateTime? end)
        {
            // The metadata comes from the live token. SetConfiguration requests it by setting
            // SkipMetaData to false.
            TopListInfo metaData = _topList.GetMetaData();
            //Make sure TopList request returned 1 row of data and metadata is not null
            if (rows.Count == 1 && metaData != null)
            {
                if(_similarControl != null)
                {
                    _similarControl.SetValidSymbolStatus(true);
                }

                _startSymbolTally++;
                // Stamps the request with the local time of this row.
                _topList.GetRequest().LastUpdate = DateTime.Now;
                if (_similarControl != null)
                {
                    _similarControl.SetStartSymbolTally(_startSymbolTally);
                }
                if(_useBrowserInterface)
                {
                    if (_chromiumDetailsControl != null)
                    {
                        _chromiumDetailsControl.SetValidSymbol(true);
                    }
                }
                else
                {
                    if (_detailsControl != null)
                    {
                        _detailsControl.SetValidSymbol(true);
                    }
                }

                // Only this single row is used from here on.
                RowData rowData = rows[0];

                // The title suffix uses the first non-empty field in this order: sub-industry,
                // industry, industry group, sub-sector, sector. Example: empty sub-industry with
                // industry "Banks" gives "<company> - Banks". When all are empty, the sector
                // fallback yields "<company> - ".
                if (rowData.GetAsString("c_D_SubIndustry", "") != "")
                {
                    _windowNameString = CommonAlertFields.GetCompanyName(rowData) + " - " + rowData.GetAsString("c_D_SubIndustry", "");
                }
                else
                {
                    if(rowData.GetAsString("c_D_SubIndustry", "") == "" && rowData.GetAsString("c_D_Industry", "") != "")
                    {
                        _windowNameString = CommonAlertFields.GetCompanyName(rowData) + " - " + rowData.GetAsString("c_D_Industry", "");
                    }
                    else
                    {
                        if(rowData.GetAsString("c_D_SubIndustry", "") == "" && rowData.GetAsString("c_D_Industry", "") == ""
                            && rowData.GetAsString("c_D_IndGrp", "") != "")
                        {
                            _windowNameString = CommonAlertFields.GetCompanyName(rowData) + " - " + rowData.GetAsString("c_D_IndGrp", "");
                        }
                        else
                        {
                            if(rowData.GetAsString("c_D_SubIndustry", "") == "" && rowData.GetAsString("c_D_Industry", "") == ""
                                && rowData.GetAsString("c_D_IndGrp", "") == "" && rowData.GetAsString("c_D_SubSector", "") != "")
                            {
                                _windowNameString = CommonAlertFields.GetCompanyName(rowData) + " - " + rowData.GetAsString("c_D_SubSector", "");
                            }
                            else
                                _windowNameString = CommonAlertFields.GetCompanyName(rowData) + " - " + rowData.GetAsString("c_D_Sector", "");
                        }
                    }
                }


                // The title is set before the data events are raised, so listeners run with the
                // window already named.
                if (onWindowNameUpdate != null)
                {
                    onWindowNameUpdate(_windowNameString);
                }

                if (receiveTopListDataEvent != null)
                {
                    receiveTopListDataEvent(metaData, rowData, start, end, true);
                }

                // Arguments follow the delegate's order: sub-industry, industry, industry group,
                // sub-sector, sector. Missing fields are passed as "".
                if (subIndustryReceivedEvent != null)
                {
                    subIndustryReceivedEvent(rowData.GetAsString("c_D_SubIndustry", ""),
                    rowData.GetAsString("c_D_Industry", ""), rowData.GetAsString("c_D_IndGrp", ""),
                    rowData.GetAsString("c_D_SubSector", ""), rowData.GetAsString("c_D_Sector", ""));
                }

                if(onPriceActionDataReceived != null)
                {
                    // Missing values arrive as -1, except FCP, which arrives as NaN. Listeners
                    // must test for these sentinels.
                    onPriceActionDataReceived(rowData.GetAsDouble("c_RY", -1),
                        rowData.GetAsDouble("c_RV", -1),
                        rowData.GetAsDouble("c_FCP", Double.NaN),
                        rowData.GetAsDouble("c_R10D", -1),
                        rowData.GetAsDouble("c_R3MO", -1),
                        rowData.GetAsDouble("c_R6MO", -1));
                }

                // Raised on every valid row, not only the first, so the similar tab is sent the
                // symbol again each time.
                if(onSymbolUpdate != null)
                {
                    onSymbolUpdate(_currentSymbol);
                }
            }
            else
            {
                // This branch dereferences _similarControl without a null check, so it assumes
                // Restore has already created the control.
                _similarControl.SetValidSymbolStatus(false);
                if (_useBrowserInterface)
                {
                    if (_chromiumDetailsControl != null)
                    {
                        _chromiumDetailsControl.SetValidSymbol(false);
                        // The browser control still shows the symbol alone in its header.
                        _chromiumDetailsControl.ShowSymbolOnlyHeader(_currentSymbol);
                    }
                }
                else
                {
                    if (_detailsControl != null)
                    {
                        _detailsControl.SetValidSymbol(false);
                    }
                }

                if (onWindowNameUpdate != null)
                {
                    // The title passes through WindowNameUpdate, so demo logins still get the
                    // disclaimer.
                    onWindowNameUpdate("No data available");
                }

                if (receiveTopListDataEvent != null)
                {
                    receiveTopListDataEvent(null, null, start, end, false);
                }

                // The similar tab is emptied on every invalid response.
                _similarControl.ClearData();
            }
        }
        #endregion Event handlers

        /// <summary>
        /// Replaces the streaming top list request. Any previous request is cancelled first, so at
        /// most one token is live. A null or empty config, or an empty symbol, leaves no request
        /// running. Passing null on close relies on this.
        /// </summary>
        public void SetConfiguration(string config)
        {
            // Stored before any checks, so an empty symbol still keeps the config for a later
            // request.
            _config = config;
            if (_topList != null)
            {
                _topList.Cancel();
                _topList = null;
            }

            if (_useBrowserInterface)
            {
                // The details control gets the symbol before the request goes out.
                if (_chromiumDetailsControl != null && !String.IsNullOrEmpty(_currentSymbol))
                {
                    _chromiumDetailsControl.Symbol = _currentSymbol;
                }
            }
            else
            {
                if (_detailsControl != null && !String.IsNullOrEmpty(_currentSymbol))
                {
                    _detailsControl.Symbol = _currentSymbol;
                }
            }

            // A new request is sent only when both a config and a symbol exist.
            if (!String.IsNullOrEmpty(config) && !String.IsNullOrEmpty(_currentSymbol))  //indicates once symbol data has been received and grid is available for data population
            {
                TopListRequest topList = new TopListRequest();
                // EXTRA_FIELDS supplies the D_ columns used for the window title and the similar
                // tab, and the price fields used for the price action event.
                foreach (string s in EXTRA_FIELDS)
                {
                    topList.AddExtraColumn(s);
                }

                // The whole config string is passed as the Collaborate setting.
                topList.Collaborate = config;
                // The window's flag is copied here in addition to any omh value inside the config.
                topList.OutsideMarketHours=_outsideMarketHours;

                // The request is not saved to the recently-used list, and metadata is requested
                // because OnRowData needs it.
                topList.SaveToMru = false;
                topList.SkipMetaData = false;
                // Constant sort and where formulas of "1" combined with SingleSymbol make the
                // server return just the one row for this symbol.
                topList.SortFormula = "1";
                topList.Streaming = true;
                topList.WhereFormula = "1";
                topList.SingleSymbol = _currentSymbol;

                // Rows come back to this window through the Listener methods and are matched by
                // the returned token.
                _topList = topList.Send(_connectionMaster.SendManager, this, null);
            }

            // An empty symbol also wipes every tab and the title, because no request will arrive
            // to refresh them.
            if(string.IsNullOrWhiteSpace(_currentSymbol))
            {
                ClearAllTabData();
            }
        }

        /// <summary>
        /// Null-conditional calls let this run before Restore has created the controls.
        /// </summary>
        private void ClearAllTabData()
        {
            this.Text = "";

            if (_useBrowserInterface)
            {
                _chromiumDetailsControl?.ClearDetails();
            }
            else
            {
                _detailsControl?.ClearDetails();
            }
            _profileControl?.ClearLabelData();
            _newsControl?.ClearArticles();
            _similarControl?.ClearData();
        }

        private CyleNia.ZenbeLio.CompanyProfileManager _companyProfileManager;

        private void CompanyProfileManager_ProfileReceived(CompanyProfileInfo profileInfo)
        {
            if(onCompanyProfileInfo != null)
            {
                // Example: a window on "AAPL" ignores a profile whose Symbol is "MSFT". The match
                // is exact and case-sensitive.
                if(_currentSymbol == profileInfo.Symbol)
                {
                    onCompanyProfileInfo(profileInfo);
                }
            }
        }

        private CyleNia.ZenbeLio.InsidersManager _insidersManager;

        /// <summary>
        /// Insider data is forwarded with this window's ID and is not filtered by symbol, unlike
        /// profiles.
        /// </summary>
        private void InsidersManager_InsidersReceived(List<InsiderTrade> trades)
        {
            if(onInsiderDataReceived != null)
            {
                onInsiderDataReceived(trades, _id);
            }
        }

        #region More Docking
        private void contextMenuStrip1_Opened(object sender, EventArgs e)
        {
            // Only linked windows pause; ContextMenuStrip1_Closed releases the hold.
            if (SymbolLinkingEnabled)
            {
                _remainPaused = true;
                PauseSurfing();
            }
        }

        /// <summary>
        /// After Restore exactly one of the two details fields is non-null, chosen by
        /// _useBrowserInterface.
        /// </summary>
        private DetailsControl _detailsControl;
        private ChromiumDetailsControl _chromiumDetailsControl;
        private NewsControl _newsControl;
        private ProfileControl _profileControl;
        private SimilarControl _similarControl;

        private void singleColumnToolStripMenuItem_Click(object sender, EventArgs e)
        {
            // CheckOnClick has already flipped the item, so its state is the new setting.
            _newsControl.SingleColumn = (sender as ToolStripMenuItem).Checked;
        }

        private void popOutToolStripMenuItem_Click(object sender, EventArgs e)
        {
            _similarControl.Duplicate();
        }

        /// <summary>
        /// Forces the omh flag in a config string to match inOutsideMarketHours. Example:
        /// "x=1&amp;omh=0&amp;col_ver=1" with true gives "x=1&amp;omh=1&amp;col_ver=1". With no omh
        /// at all, the flag is inserted in front of "col_ver=1", so a config without col_ver=1
        /// comes back unchanged. A config that holds "omh" without "omh=0" or "omh=1" returns "".
        /// </summary>
        public static string PutOutSideMarketHours(string cfg, bool inOutsideMarketHours)
        {
            string ret = "";
            // Contains and Replace work on raw text, so every occurrence of "omh=1" is swapped,
            // not just a whole key.
            if (cfg.Contains("omh=1"))
            {
                // Example: "a&omh=1" with false gives "a&omh=0".
                if (inOutsideMarketHours)
                {
                    ret = cfg;
                }
                else
                {
                    ret = cfg.Replace("omh=1", "omh=0");
                }
            }
            else if (cfg.Contains("omh=0"))
            {
                // Reached only when no "omh=1" text appears, so a config holding both values is
                // decided by the first branch.
                if (inOutsideMarketHours)
                {
                    ret = cfg.Replace("omh=0", "omh=1");
                }
                else
                {
                    ret = cfg;
                }
            }
            else if (!cfg.Contains("omh"))
            {
                if (inOutsideMarketHours)
                {
                    // The flag is only ever added by rewriting the col_ver=1 pair. The resulting
                    // order is "omh=...&col_ver=1".
                    ret = cfg.Replace("col_ver=1", "omh=1&col_ver=1");
                }
                else
                {
                    ret = cfg.Replace("col_ver=1", "omh=0&col_ver=1");
                }

            }
            return ret;
        }

        /// <summary>
        /// These two items lack CheckOnClick, so the handler sets both marks itself; clicking the
        /// item that is already checked changes nothing.
        /// </summary>
        private void competitorsToolStripMenuItem_Click(object sender, EventArgs e)
        {
            if (competitorsToolStripMenuItem.Checked)
                return;
            priceActionToolStripMenuItem.Checked = false;
            competitorsToolStripMenuItem.Checked = true;
            _similarControl.SetViewMode(SimilarControl.ViewMode.Competitor);
        }

        private void priceActionToolStripMenuItem_Click(object sender, EventArgs e)
        {
            if (priceActionToolStripMenuItem.Checked)
                return;
            competitorsToolStripMenuItem.Checked = false;
            priceActionToolStripMenuItem.Checked = true;
            _similarControl.SetViewMode(SimilarControl.ViewMode.PriceAction);
        }

        /// <summary>
        /// CheckOnClick has already flipped the item when this runs. Checked therefore shows the
        /// new state.
        /// </summary>
        private void priceActionToolStripMenuItem1_Click(object sender, EventArgs e)
        {
            if ((sender as ToolStripMenuItem).Checked) // i.e. now Price Action
            {
                // The column state of the mode being left is captured before the switch.
                _similarControl.UpdateColumnListStateOnLostFocus();
                _similarControl.SetViewMode(SimilarControl.ViewMode.PriceAction);
                competitorsToolStripMenuItem1.Checked = false;
            }
            else
            {
                _similarControl.UpdateColumnListStateOnLostFocus();
                _similarControl.SetViewMode(SimilarControl.ViewMode.Competitor);
                competitorsToolStripMenuItem1.Checked = true;
            }
            // The tab caption is refreshed after either switch.
            _similarControl.UpdateTabText();
        }

        private void competitorsToolStripMenuItem1_Click(object sender, EventArgs e)
        {
            if ((sender as ToolStripMenuItem).Checked) // i.e. now Competitor
            {
                _similarControl.UpdateColumnListStateOnLostFocus();
                _similarControl.SetViewMode(SimilarControl.ViewMode.Competitor);
                priceActionToolStripMenuItem1.Checked = false;
            }
            else
            {
                _similarControl.UpdateColumnListStateOnLostFocus();
                _similarControl.SetViewMode(SimilarControl.ViewMode.PriceAction);
                priceActionToolStripMenuItem1.Checked = true;
            }
            _similarControl.UpdateTabText();
        }

        public void chooseRowSelect()
        {
            _similarControl.ChooseRowSelect();
        }

        /// <summary>
        /// Persist strings need exactly three comma-separated parts, with the first being the
        /// WindowDocumentDock type name. Anything else returns null, and that content is skipped on
        /// load.
        /// </summary>
        private WeifenLuo.WinFormsUI.Docking.IDockContent GetContentFromPersistString(string persistString)
        {
            string[] parsedStrings = persistString.Split(new char[] { ',' });

            // Example: "A,B" has only two parts, so null is returned.
            if (parsedStrings.Length != 3)
                return null;
            if (parsedStrings[0] == typeof(WindowDocumentDock).ToString())
                return new WindowDocumentDock(null, parsedStrings[1]) { DockAreas = DockAreas.DockLeft | DockAreas.Document };
            return null;
        }

        private WeifenLuo.WinFormsUI.Docking.DeserializeDockContent _deserializeDockContent;
        private List<Control> _childControls;

        public List<Control> ChildControls
        {
            get { return _childControls; }
            set { _childControls = value; }
        }
        /// <summary>
        /// A non-empty ID reuses an existing document from a restored layout and replaces its
        /// contents. An empty ID takes the highest numeric ID plus one.
        /// </summary>
        public void AddChildControl(Control childControl, string controlText, string id)
        {
            // The control is listed even when it replaces the contents of a restored document.
            _childControls.Add(childControl);

            WindowDocumentDock windowDockToEmbedControl = null;

            if (String.IsNullOrEmpty(id))
            {
                int lastID = GetLastID() + 1;
                id = lastID.ToString();
            }
            else if (!String.IsNullOrEmpty(id))
            {
                // Restored documents are found by ID. Null means a new document is created below.
                windowDockToEmbedControl = FindDocumentByID(id);
            }

            if (windowDockToEmbedControl != null)
            {
                childControl.Top = 0;
                childControl.Left = 0;

                // The restored document's previous contents are discarded.
                windowDockToEmbedControl.Controls.Clear();

                windowDockToEmbedControl.Controls.Add(childControl);
                windowDockToEmbedControl.ChildControl = childControl;
                windowDockToEmbedControl.Text = controlText;
                windowDockToEmbedControl.CloseButton = false;
                windowDockToEmbedControl.CloseButtonVisible = false;

                windowDockToEmbedControl.ForceResize();
            }
            else
            {
                // New documents cannot be closed by the user, because CreateNewDocument hides
                // their close buttons.
                WindowDocumentDock panelNote = CreateNewDocument(childControl, controlText, id);

                if (dockPanel.DocumentStyle == DocumentStyle.SystemMdi)
                {
                    // Under SystemMdi the document is shown as an MDI child of this form.
                    // Otherwise it is docked into the panel.
                    panelNote.MdiParent = this;
                    panelNote.Show();
                }
                else
                {
                    childControl.Top = 0;
                    childControl.Left = 0;

                    panelNote.Controls.Add(childControl);
                    panelNote.Show(dockPanel);
                }
            }
        }

        private WindowDocumentDock CreateNewDocument(Control childControl, string text, string id)
        {
            WindowDocumentDock windowDock = new WindowDocumentDock(childControl, id);
            windowDock.DockAreas = DockAreas.DockLeft | DockAreas.Document;
            windowDock.Text = text;
            windowDock.CloseButton = false;
            windowDock.CloseButtonVisible = false;
            return windowDock;
        }

        /// <summary>
        /// Searches Documents first, then all Contents, and returns the first match or null.
        /// </summary>
        private WindowDocumentDock FindDocumentByID(string id)
        {
            return dockPanel.Documents.OfType<WindowDocumentDock>()
                .Concat(dockPanel.Contents.OfType<WindowDocumentDock>())
                .FirstOrDefault(doc => doc.ID == id);
        }
        /// <summary>
        /// IDs that do not parse count as 0. The result starts at -1, so the first new ID is "0".
        /// </summary>
        private int GetLastID()
        {
            // Example: IDs "0", "1", "2" and "4" give 4, so the next new ID is "5". An ID of "abc"
            // counts as 0.
            int result = -1;
            foreach (WeifenLuo.WinFormsUI.Docking.IDockContent content in dockPanel.Contents)
            {
                if (content is WindowDocumentDock)
                {
                    string strID = ((WindowDocumentDock)content).ID;
                    int tryID = 0;
                    int.TryParse(strID, out tryID);
                    if (tryID > result)
                    {
                        result = tryID;
                    }
                }

            }
            return result;
        }

        /// <summary>
        /// Activates the first document with this ID; with no match nothing changes.
        /// </summary>
        private void SetDocumentFocus(string id)
        {
            foreach (WeifenLuo.WinFormsUI.Docking.IDockContent content in dockPanel.Contents)
            {
                if (content is WindowDocumentDock)
                {
                    string strID = ((WindowDocumentDock)content).ID;
                    if (strID == id)
                    {
                        content.DockHandler.Activate();
                        return;
                    }
                }
            }
        }

        /// <summary>
        /// Returns "" when no document is active or the active one is not a WindowDocumentDock.
        /// </summary>
        private string GetDocumentFocusID()
        {
            if ((dockPanel.ActiveDocument is WindowDocumentDock))
            {
                return ((WindowDocumentDock)dockPanel.ActiveDocument).ID;
            }
            else
            {
                return "";
            }
        }

        /// <summary>
        /// Saved as ASCII, so the loader must use the same encoding. The position reset is needed
        /// because SaveAsXml leaves the stream at its end.
        /// </summary>
        private string SaveDockPanelLayout()
        {
            string res = "";
            using (MemoryStream ms = new MemoryStream())
            {
                Encoding enc = new System.Text.ASCIIEncoding();
                dockPanel.SaveAsXml(ms, enc);

                using (StreamReader sr = new StreamReader(ms))
                {
                    ms.Position = 0;
                    sr.DiscardBufferedData();
                    res = sr.ReadToEnd();
                    return res;
                }
            }
        }

        public void LoadDockPanelLayoutFromString(string xmlLayout)
        {
            // Encoding.ASCII turns any non-ASCII character into "?", matching the ASCII encoding
            // used when saving.
            using (MemoryStream ms = new MemoryStream(System.Text.Encoding.ASCII.GetBytes(xmlLayout)))
                dockPanel.LoadFromXml(ms, _deserializeDockContent);
        }

        /// <summary>
        /// Copies Contents first, because closing a document changes the collection being
        /// enumerated.
        /// </summary>
        private void CloseAllDocuments()
        {
            // Under SystemMdi the documents are MDI children of this form, so closing those
            // children closes them.
            if (dockPanel.DocumentStyle == DocumentStyle.SystemMdi)
            {
                foreach (Form form in this.MdiChildren)
                    form.Close();
            }
            else
            {
                List<WeifenLuo.WinFormsUI.Docking.IDockContent> documents = new List<WeifenLuo.WinFormsUI.Docking.IDockContent>();
                foreach (WeifenLuo.WinFormsUI.Docking.IDockContent content in dockPanel.Contents)
                    documents.Add(content);

                foreach (WeifenLuo.WinFormsUI.Docking.IDockContent content in documents)
                {
                    // Each content is detached from the panel before it is closed.
                    content.DockHandler.DockPanel = null;
                    content.DockHandler.Close();
                }
            }
        }
        #endregion More Docking

        private void showChromeDevToolsToolStripMenuItem_Click(object sender, EventArgs e)
        {
            // Only the browser control has dev tools.
            if (_chromiumDetailsControl != null)
            {
                _chromiumDetailsControl.ShowDevTools();
            }
        }

        public void EnableShowChromeDevToolsMenuItem()
        {
            MiscHelper.InvokeIfRequired(this, delegate ()
            {
                // The item is only shown in development mode, and nothing here hides it again.
                if (GuiEnvironment.DevelopmentMode)
                {
                    showChromeDevToolsToolStripMenuItem.Visible = true;
                }
            });
        }

        #region Windows Form Designer generated code

        private System.ComponentModel.IContainer components = null;
        private Informacija.FormSnapper formSnapper1;
        private System.Windows.Forms.ContextMenuStrip contextMenuStrip1;
        private System.Windows.Forms.ToolStripMenuItem configureToolStripMenuItem;
        private System.Windows.Forms.ToolStripMenuItem outsideMarketHoursToolStripMenuItem;
        private System.Windows.Forms.ToolStripMenuItem doSymbolLinkingToolStripMenuItem;
        private System.Windows.Forms.ToolStripMenuItem duplicateToolStripMenuItem;
        private System.Windows.Forms.ToolStripMenuItem copyToClipboardToolStripMenuItem;
        private System.Windows.Forms.ToolStripSeparator toolStripSeparator1;
        private System.Windows.Forms.ToolStripMenuItem smallBordersToolStripMenuItem;
        private System.Windows.Forms.ToolStripMenuItem fontSizeToolStripMenuItem;
        private System.Windows.Forms.ToolStripMenuItem pinnedToolStripMenuItem;
        private System.Windows.Forms.ToolStripSeparator toolStripSeparator2;
        private System.Windows.Forms.ToolStripMenuItem saveToCloudToolStripMenuItem;
        private System.Windows.Forms.ToolStripMenuItem saveAsToolStripMenuItem;
        private System.Windows.Forms.ToolStripMenuItem saveAsDefaultToolStripMenuItem;
        private System.Windows.Forms.ToolStripMenuItem tradeFiltersStripMenuItem;
        private System.Windows.Forms.ToolStripMenuItem viewModeToolStripMenuItem;
        private System.Windows.Forms.ToolStripMenuItem popOutToolStripMenuItem;
        private System.Windows.Forms.ToolStripMenuItem competitorsToolStripMenuItem;
        private System.Windows.Forms.ToolStripMenuItem priceActionToolStripMenuItem;
        private WeifenLuo.WinFormsUI.Docking.DockPanel dockPanel;
        private System.Windows.Forms.ToolStripMenuItem singleColumnToolStripMenuItem;
        private System.Windows.Forms.ToolStripMenuItem priceActionToolStripMenuItem1;
        private System.Windows.Forms.ToolStripMenuItem competitorsToolStripMenuItem1;
        private System.Windows.Forms.ToolStripMenuItem fontSmallToolStripMenuItem;
        private System.Windows.Forms.ToolStripMenuItem fontNormalToolStripMenuItem;
        private System.Windows.Forms.ToolStripMenuItem fontLargeToolStripMenuItem;
        private System.Windows.Forms.ToolStripMenuItem showChromeDevToolsToolStripMenuItem;

        /// <summary>
        /// Disposing components also disposes the context menu and the snapper created with it.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// Items with CheckOnClick flip before their Click handlers run, so those handlers read
        /// Checked as the new state. These are outside market hours, the second competitor and
        /// price action pair, small borders, the font sizes, pinned and single column. The dock
        /// panel uses contextMenuStrip1 as its own menu.
        /// </summary>
        private void InitializeComponent()
        {
            this.components = new System.ComponentModel.Container();
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(EnhancedSingleStockDockWindow));
            this.contextMenuStrip1 = new System.Windows.Forms.ContextMenuStrip(this.components);
            this.configureToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.outsideMarketHoursToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.tradeFiltersStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.viewModeToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.competitorsToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.priceActionToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.popOutToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.doSymbolLinkingToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.duplicateToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.copyToClipboardToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.competitorsToolStripMenuItem1 = new System.Windows.Forms.ToolStripMenuItem();
            this.priceActionToolStripMenuItem1 = new System.Windows.Forms.ToolStripMenuItem();
            this.toolStripSeparator1 = new System.Windows.Forms.ToolStripSeparator();
            this.smallBordersToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.fontSizeToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.fontSmallToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.fontNormalToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.fontLargeToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.pinnedToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.singleColumnToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.toolStripSeparator2 = new System.Windows.Forms.ToolStripSeparator();
            this.saveToCloudToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.saveAsToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.saveAsDefaultToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.formSnapper1 = new Informacija.FormSnapper(this.components);
            this.dockPanel = new WeifenLuo.WinFormsUI.Docking.DockPanel();
            this.showChromeDevToolsToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.contextMenuStrip1.SuspendLayout();
            this.SuspendLayout();
            // 
            // contextMenuStrip1
            // 
            this.contextMenuStrip1.Items.AddRange(new System.Windows.Forms.ToolStripItem[] {
            this.configureToolStripMenuItem,
            this.outsideMarketHoursToolStripMenuItem,
            this.tradeFiltersStripMenuItem,
            this.viewModeToolStripMenuItem,
            this.popOutToolStripMenuItem,
            this.doSymbolLinkingToolStripMenuItem,
            this.duplicateToolStripMenuItem,
            this.copyToClipboardToolStripMenuItem,
            this.competitorsToolStripMenuItem1,
            this.priceActionToolStripMenuItem1,
            this.toolStripSeparator1,
            this.smallBordersToolStripMenuItem,
            this.fontSizeToolStripMenuItem,
            this.pinnedToolStripMenuItem,
            this.singleColumnToolStripMenuItem,
            this.toolStripSeparator2,
            this.saveToCloudToolStripMenuItem,
            this.saveAsToolStripMenuItem,
            this.saveAsDefaultToolStripMenuItem,
            this.showChromeDevToolsToolStripMenuItem});
            this.contextMenuStrip1.Name = "contextMenuStrip1";
            this.contextMenuStrip1.Size = new System.Drawing.Size(206, 434);
            this.contextMenuStrip1.Closed += new System.Windows.Forms.ToolStripDropDownClosedEventHandler(this.ContextMenuStrip1_Closed);
            this.contextMenuStrip1.Opening += new System.ComponentModel.CancelEventHandler(this.ContextMenuStrip1_Opening);
            this.contextMenuStrip1.Opened += new System.EventHandler(this.contextMenuStrip1_Opened);
            // 
            // configureToolStripMenuItem
            // 
            this.configureToolStripMenuItem.Name = "configureToolStripMenuItem";
            this.configureToolStripMenuItem.Size = new System.Drawing.Size(205, 22);
            this.configureToolStripMenuItem.Text = "Configure...";
            this.configureToolStripMenuItem.Click += new System.EventHandler(this.ConfigureToolStripMenuItem_Click);
            // 
            // outsideMarketHoursToolStripMenuItem
            // 
            this.outsideMarketHoursToolStripMenuItem.CheckOnClick = true;
            this.outsideMarketHoursToolStripMenuItem.Name = "outsideMarketHoursToolStripMenuItem";
            this.outsideMarketHoursToolStripMenuItem.Size = new System.Drawing.Size(205, 22);
            this.outsideMarketHoursToolStripMenuItem.Text = "Outside Market Hours";
            this.outsideMarketHoursToolStripMenuItem.Click += new System.EventHandler(this.OutsideMarketHoursToolStripMenuItem_Click);
            // 
            // tradeFiltersStripMenuItem
            // 
            this.tradeFiltersStripMenuItem.Name = "tradeFiltersStripMenuItem";
            this.tradeFiltersStripMenuItem.Size = new System.Drawing.Size(205, 22);
            this.tradeFiltersStripMenuItem.Text = "Transaction Filters...";
            this.tradeFiltersStripMenuItem.Click += new System.EventHandler(this.TradeFiltersStripMenuItem_Click);
            // 
            // viewModeToolStripMenuItem
            // 
            this.viewModeToolStripMenuItem.DropDownItems.AddRange(new System.Windows.Forms.ToolStripItem[] {
            this.competitorsToolStripMenuItem,
            this.priceActionToolStripMenuItem});
            this.viewModeToolStripMenuItem.Name = "viewModeToolStripMenuItem";
            this.viewModeToolStripMenuItem.Size = new System.Drawing.Size(205, 22);
            this.viewModeToolStripMenuItem.Text = "View Mode";
            // 
            // competitorsToolStripMenuItem
            // 
            this.competitorsToolStripMenuItem.Name = "competitorsToolStripMenuItem";
            this.competitorsToolStripMenuItem.Size = new System.Drawing.Size(140, 22);
            this.competitorsToolStripMenuItem.Text = "Competitors";
            this.competitorsToolStripMenuItem.Click += new System.EventHandler(this.competitorsToolStripMenuItem_Click);
            // 
            // priceActionToolStripMenuItem
            // 
            this.priceActionToolStripMenuItem.Name = "priceActionToolStripMenuItem";
            this.priceActionToolStripMenuItem.Size = new System.Drawing.Size(140, 22);
            this.priceActionToolStripMenuItem.Text = "Price Action";
            this.priceActionToolStripMenuItem.Click += new System.EventHandler(this.priceActionToolStripMenuItem_Click);
            // 
            // popOutToolStripMenuItem
            // 
            this.popOutToolStripMenuItem.Name = "popOutToolStripMenuItem";
            this.popOutToolStripMenuItem.Size = new System.Drawing.Size(205, 22);
            this.popOutToolStripMenuItem.Text = "Pop Out...";
            this.popOutToolStripMenuItem.Click += new System.EventHandler(this.popOutToolStripMenuItem_Click);
            // 
            // doSymbolLinkingToolStripMenuItem
            // 
            this.doSymbolLinkingToolStripMenuItem.Name = "doSymbolLinkingToolStripMenuItem";
            this.doSymbolLinkingToolStripMenuItem.Size = new System.Drawing.Size(205, 22);
            this.doSymbolLinkingToolStripMenuItem.Text = "Use Symbol Linking";
            this.doSymbolLinkingToolStripMenuItem.Click += new System.EventHandler(this.DoSymbolLinkingToolStripMenuItem_Click);
            // 
            // duplicateToolStripMenuItem
            // 
            this.duplicateToolStripMenuItem.Name = "duplicateToolStripMenuItem";
            this.duplicateToolStripMenuItem.Size = new System.Drawing.Size(205, 22);
            this.duplicateToolStripMenuItem.Text = "Duplicate";
            this.duplicateToolStripMenuItem.Click += new System.EventHandler(this.DuplicateToolStripMenuItem_Click);
            // 
            // copyToClipboardToolStripMenuItem
            // 
            this.copyToClipboardToolStripMenuItem.Name = "copyToClipboardToolStripMenuItem";
            this.copyToClipboardToolStripMenuItem.Size = new System.Drawing.Size(205, 22);
            this.copyToClipboardToolStripMenuItem.Text = "Copy to Clipboard";
            this.copyToClipboardToolStripMenuItem.Click += new System.EventHandler(this.CopyToClipboardToolStripMenuItem_Click);
            // 
            // competitorsToolStripMenuItem1
            // 
            this.competitorsToolStripMenuItem1.CheckOnClick = true;
            this.competitorsToolStripMenuItem1.Name = "competitorsToolStripMenuItem1";
            this.competitorsToolStripMenuItem1.Size = new System.Drawing.Size(205, 22);
            this.competitorsToolStripMenuItem1.Text = "Competitors";
            this.competitorsToolStripMenuItem1.Click += new System.EventHandler(this.competitorsToolStripMenuItem1_Click);
            // 
            // priceActionToolStripMenuItem1
            // 
            this.priceActionToolStripMenuItem1.CheckOnClick = true;
            this.priceActionToolStripMenuItem1.Name = "priceActionToolStripMenuItem1";
            this.priceActionToolStripMenuItem1.Size = new System.Drawing.Size(205, 22);
            this.priceActionToolStripMenuItem1.Text = "Price Action";
            this.priceActionToolStripMenuItem1.Click += new System.EventHandler(this.priceActionToolStripMenuItem1_Click);
            // 
            // toolStripSeparator1
            // 
            this.toolStripSeparator1.Name = "toolStripSeparator1";
            this.toolStripSeparator1.Size = new System.Drawing.Size(202, 6);
            // 
            // smallBordersToolStripMenuItem
            // 
            this.smallBordersToolStripMenuItem.CheckOnClick = true;
            this.smallBordersToolStripMenuItem.Name = "smallBordersToolStripMenuItem";
            this.smallBordersToolStripMenuItem.Size = new System.Drawing.Size(205, 22);
            this.smallBordersToolStripMenuItem.Text = "Small Borders";
            this.smallBordersToolStripMenuItem.Click += new System.EventHandler(this.SmallBordersToolStripMenuItem_Click);
            // 
            // fontSizeToolStripMenuItem
            // 
            this.fontSizeToolStripMenuItem.DropDownItems.AddRange(new System.Windows.Forms.ToolStripItem[] {
            this.fontSmallToolStripMenuItem,
            this.fontNormalToolStripMenuItem,
            this.fontLargeToolStripMenuItem});
            this.fontSizeToolStripMenuItem.Name = "fontSizeToolStripMenuItem";
            this.fontSizeToolStripMenuItem.Size = new System.Drawing.Size(205, 22);
            this.fontSizeToolStripMenuItem.Text = "Font Size";
            // 
            // fontSmallToolStripMenuItem
            // 
            this.fontSmallToolStripMenuItem.CheckOnClick = true;
            this.fontSmallToolStripMenuItem.Name = "fontSmallToolStripMenuItem";
            this.fontSmallToolStripMenuItem.Size = new System.Drawing.Size(114, 22);
            this.fontSmallToolStripMenuItem.Text = "Small";
            this.fontSmallToolStripMenuItem.Click += new System.EventHandler(this.SmallToolStripMenuItem_Click);
            // 
            // fontNormalToolStripMenuItem
            // 
            this.fontNormalToolStripMenuItem.CheckOnClick = true;
            this.fontNormalToolStripMenuItem.Name = "fontNormalToolStripMenuItem";
            this.fontNormalToolStripMenuItem.Size = new System.Drawing.Size(114, 22);
            this.fontNormalToolStripMenuItem.Text = "Normal";
            this.fontNormalToolStripMenuItem.Click += new System.EventHandler(this.NormalToolStripMenuItem_Click);
            // 
            // fontLargeToolStripMenuItem
            // 
            this.fontLargeToolStripMenuItem.CheckOnClick = true;
            this.fontLargeToolStripMenuItem.Name = "fontLargeToolStripMenuItem";
            this.fontLargeToolStripMenuItem.Size = new System.Drawing.Size(114, 22);
            this.fontLargeToolStripMenuItem.Text = "Large";
            this.fontLargeToolStripMenuItem.Click += new System.EventHandler(this.LargeToolStripMenuItem_Click);
            // 
            // pinnedToolStripMenuItem
            // 
            this.pinnedToolStripMenuItem.CheckOnClick = true;
            this.pinnedToolStripMenuItem.Name = "pinnedToolStripMenuItem";
            this.pinnedToolStripMenuItem.Size = new System.Drawing.Size(205, 22);
            this.pinnedToolStripMenuItem.Text = "Pinned";
            this.pinnedToolStripMenuItem.Click += new System.EventHandler(this.PinnedToolStripMenuItem_Click);
            // 
            // singleColumnToolStripMenuItem
            // 
            this.singleColumnToolStripMenuItem.CheckOnClick = true;
            this.singleColumnToolStripMenuItem.Name = "singleColumnToolStripMenuItem";
            this.singleColumnToolStripMenuItem.Size = new System.Drawing.Size(205, 22);
            this.singleColumnToolStripMenuItem.Text = "Single Column";
            this.singleColumnToolStripMenuItem.Click += new System.EventHandler(this.singleColumnToolStripMenuItem_Click);
            // 
            // toolStripSeparator2
            // 
            this.toolStripSeparator2.Name = "toolStripSeparator2";
            this.toolStripSeparator2.Size = new System.Drawing.Size(202, 6);
            // 
            // saveToCloudToolStripMenuItem
            // 
            this.saveToCloudToolStripMenuItem.Name = "saveToCloudToolStripMenuItem";
            this.saveToCloudToolStripMenuItem.Size = new System.Drawing.Size(205, 22);
            this.saveToCloudToolStripMenuItem.Text = "Save Or Share To Cloud...";
            this.saveToCloudToolStripMenuItem.Click += new System.EventHandler(this.SaveToCloudToolStripMenuItem_Click);
            // 
            // saveAsToolStripMenuItem
            // 
            this.saveAsToolStripMenuItem.Name = "saveAsToolStripMenuItem";
            this.saveAsToolStripMenuItem.Size = new System.Drawing.Size(205, 22);
            this.saveAsToolStripMenuItem.Text = "Save As...";
            this.saveAsToolStripMenuItem.Click += new System.EventHandler(this.SaveAsToolStripMenuItem_Click);
            // 
            // saveAsDefaultToolStripMenuItem
            // 
            this.saveAsDefaultToolStripMenuItem.Name = "saveAsDefaultToolStripMenuItem";
            this.saveAsDefaultToolStripMenuItem.Size = new System.Drawing.Size(205, 22);
            this.saveAsDefaultToolStripMenuItem.Text = "Save as Default";
            this.saveAsDefaultToolStripMenuItem.Click += new System.EventHandler(this.SaveAsDefaultToolStripMenuItem_Click);
            // 
            // formSnapper1
            // 
            this.formSnapper1.ContainerControl = this;
            this.formSnapper1.Enabled = false;
            this.formSnapper1.FamilyName = "";
            this.formSnapper1.SnapDistance = 20;
            this.formSnapper1.Win10HeightAdjustment = 0;
            this.formSnapper1.Win10WidthAdjustment = 0;
            // 
            // dockPanel
            // 
            this.dockPanel.ContextMenuStrip = this.contextMenuStrip1;
            this.dockPanel.Dock = System.Windows.Forms.DockStyle.Fill;
            this.dockPanel.Location = new System.Drawing.Point(0, 0);
            this.dockPanel.Name = "dockPanel";
            this.dockPanel.RightToLeftLayout = true;
            this.dockPanel.ShowAutoHideContentOnHover = false;
            this.dockPanel.Size = new System.Drawing.Size(547, 344);
            this.dockPanel.TabIndex = 6;
            // 
            // showChromeDevToolsToolStripMenuItem
            // 
            this.showChromeDevToolsToolStripMenuItem.Name = "showChromeDevToolsToolStripMenuItem";
            this.showChromeDevToolsToolStripMenuItem.Size = new System.Drawing.Size(205, 22);
            this.showChromeDevToolsToolStripMenuItem.Text = "Show Chrome Dev Tools";
            this.showChromeDevToolsToolStripMenuItem.Visible = false;
            this.showChromeDevToolsToolStripMenuItem.Click += new System.EventHandler(this.showChromeDevToolsToolStripMenuItem_Click);
            // 
            // EnhancedSingleStockDockWindow
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.BackColor = System.Drawing.SystemColors.Control;
            this.ClientSize = new System.Drawing.Size(547, 344);
            this.Controls.Add(this.dockPanel);
            this.Icon = ((System.Drawing.Icon)(resources.GetObject("$this.Icon")));
            this.MinimumSize = new System.Drawing.Size(100, 100);
            this.Name = "EnhancedSingleStockDockWindow";
            this.Text = "EnhancedSingleStockDockWindow";
            this.Activated += new System.EventHandler(this.EnhancedSingleStockDockWindow_Activated);
            this.Deactivate += new System.EventHandler(this.EnhancedSingleStockDockWindow_Deactivate);
            this.FormClosing += new System.Windows.Forms.FormClosingEventHandler(this.EnhancedSingleStockDockWindow_FormClosing);
            this.Move += new System.EventHandler(this.EnhancedSingleStockDockWindow_Move);
            this.Resize += new System.EventHandler(this.EnhancedSingleStockDockWindow_Resize);
            this.contextMenuStrip1.ResumeLayout(false);
            this.ResumeLayout(false);

        }

        #endregion Windows Form Designer generated code
    }
}
