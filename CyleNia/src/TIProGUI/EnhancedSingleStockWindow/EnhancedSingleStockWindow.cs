/*
 * Hosts a WPF single-stock view inside a WinForms window and handles the window's context menu,
 * its symbol linking and saving and restoring its layout as XML. The constructor subscribes to
 * events from the hosted WPF control and caches its tabs. While the shared symbol-list set is
 * still empty, it also starts a server load that fills that set. Symbol linking pauses the shared
 * surf manager while the mouse is over the control or a menu or dialog is open, and restarts it
 * afterwards unless _remainPaused holds it. SaveLayout writes the symbol, config, grid columns,
 * filters and menu states as properties of a WINDOW node, and Restore reads them back in a fixed
 * order. Restore ends by selecting the saved tab and then calling setMarketHours, which rewrites
 * the outside-hours flag into the config already applied.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using System.Xml;
using System.IO;

using CyleNia.XML;
using CyleNia.TIProGUI.Surfer;
using CyleNia.MiscSupport;
using CyleNia.ZenbeLio.Configuration;
using CyleNia.ZenbeLio;
using CyleNia.ZenbeLio.Interfaces;
using CyleNia.ServerConnection;
using Informacija;
using System.Windows.Media;
using System.Windows.Media.Effects;
using System.Windows.Forms.Integration;
using System.Windows.Controls;
using System.Collections.ObjectModel;
using InsiderTransactionType = CyleNia.ZenbeLio.InsiderTrade.InsiderTransactionType;

namespace CyleNia.TIProGUI.EnhancedSingleStockWindow
{
    public partial class EnhancedSingleStockWindow : System.Windows.Forms.Form, IDemoMode, ISnapToGrid, IAcceptSymbolLinking, ISupportLimitedMode, ISaveLayout, IContextMenuStrip, IFont, IRowSelect, IInsiderFilterHost
    {
        /// <summary>
        /// Phrase nodes from the SINGLE_SYMBOL_WINDOW/PHRASES section of the XML config, read for
        /// the menu texts, the save dialog filter and the file name prefix.
        /// </summary>
        private List<XmlNode> _phrases;
        /// <summary>
        /// Gets a new GUID in the constructor, and the same value is handed to the WPF control and
        /// the insiders tab through setId.
        /// </summary>
        private String _id = "";
        private bool _pinned;
        private String _demoDisclaimer = "";
        private bool _limitedMode;

        /// <summary>
        /// Shared by all windows: SetDefaultSingleStockSettings stores the WINDOW child of the
        /// default layout file here, and OpenNewSingleStockWindow restores new windows from it.
        /// </summary>
        private static XmlNode _defaultSingleStockSettings = null;
        /// <summary>
        /// Filled by OnLoaded once the server load finishes; every window constructed while the set
        /// is still empty starts its own load.
        /// </summary>
        public static HashSet<SymbolList> _listsForSingleStock = new HashSet<SymbolList>();

        public static readonly WindowIconCache WindowIconCache = new WindowIconCache("SINGLE_SYMBOL_WINDOW");

        /// <summary>
        /// Handlers receive a copy of the selected insider filters when fetchSelectedFilters runs.
        /// </summary>
        public delegate void ReceiveInsiderSelectedTransactions(List<InsiderTransactionType> selectedItems);

        public event ReceiveInsiderSelectedTransactions onTransactionSelectedUpdate;
        private ISendManager _sendManager;
        private ConfigurationWindowManager _configurationWindowManager;

        #region Save Layout Fields
        private string _fileNameSaved;
        /// <summary>
        /// Starts as true, but Restore overwrites it with SYMBOL_LINKING_ENABLED and falls back to
        /// false when that property is missing.
        /// </summary>
        private bool _symbolLinkingEnabled = true;
        private LayoutManager _layoutManager = LayoutManager.Instance();
        private const string FORM_TYPE = "SINGLE_STOCK_WINDOW";
        /// <summary>
        /// Insider transaction types chosen in the filter dialog. SaveLayout writes them under
        /// FILTERS, Restore rebuilds them without duplicates, and the filters menu item shows a
        /// check while the list has any entries.
        /// </summary>
        private List<InsiderTransactionType> _selectedFilters = new List<InsiderTransactionType>();
        /// <summary>
        /// Looked up in the layout directory and then in common application data by
        /// OpenNewSingleStockWindow; SaveAsDefault writes it to the layout directory only.
        /// </summary>
        private const string _defaultFileName = "DEFAULT_SINGLE_STOCK.WTI";
        private System.Windows.Controls.DataGrid _insidersGrid;
        private DetailsTab _detailsTab;
        private InsidersTab _insidersTab;
        private SimilarTab _similarTab;
        /// <summary>
        /// Holds the most recently opened filter dialog so FormClosing can close it.
        /// </summary>
        private TransactionsWindow _tWindow;
        /// <summary>
        /// Stops TradeFiltersStripMenuItem_Click from opening a second dialog. That handler never
        /// clears it; only setFilterPopupInUse or Restore does.
        /// </summary>
        private bool _filterPopupInUse = false;
        private bool _viewModePopupInUse = false;
        #endregion

        /// <summary>
        /// Restore replaces this with its dockPanelMode argument. When it is true, title updates
        /// are also copied to the parent form and setBorders is skipped during restore.
        /// </summary>
        bool _dockPanelMode = true;

        public EnhancedSingleStockWindow()
        {
            // Must run first, because everything below uses the designer-created WPF control and
            // menu items.
            InitializeComponent();
            // The view mode submenu is hidden from the context menu, but its two items are still
            // kept mutually checked by Restore and the click handlers.
            viewModeToolStripMenuItem.Visible = false;

            // configurationType for ESSW should always be TopListStrategy
            if (_listsForSingleStock.Count == 0)
            {
                if (_configurationWindowManager != null)
                {
                    _configurationWindowManager.Abandon();
                }
                // Loads TopListStrategy configuration from the server; OnLoaded is the callback
                // that copies the symbol lists into the shared set.
                _configurationWindowManager = new ConfigurationWindowManager();
                _configurationWindowManager.LoadFromServer(GuiEnvironment.FindConnectionMaster(""), ConfigurationType.TopListStrategy, OnLoaded, "", null, false);
            }

            // Competitor is the default view, which matches the VIEW_MODE fallback used in
            // Restore.
            competitorsToolStripMenuItem.Checked = true;
            priceActionToolStripMenuItem.Checked = false;            

            Guid g = Guid.NewGuid();
            _id = g.ToString();
            // Taken once at construction; after that only the LimitedMode setter changes it.
            _limitedMode = GuiEnvironment.LimitedMode;

            SetSnapToGrid(GuiEnvironment.SnapToGrid);

            // Suffix appended to the title during demo logins; "***" is used when the phrase is
            // missing.
            _demoDisclaimer = XmlHelper.PropertyForCulture(XmlHelper.Node(XmlHelper.Node(GuiEnvironment.XmlConfig, "COMMON_PHRASES"), "DEMO_DISCLAIMER"), "TEXT", "***");

            _phrases = XmlHelper.Node(XmlHelper.Node(GuiEnvironment.XmlConfig, "SINGLE_SYMBOL_WINDOW"), "PHRASES");

            // These five subscriptions are removed again in EnhancedSingleStockWindow_FormClosing,
            // so any handler added here needs a matching removal there.
            wpF_SingleStock1.onWindowNameUpdate += wpf_onWindowNameUpdate;
            wpF_SingleStock1.receiveSymbolFromComboEvent += WpF_SingleStock1_receiveSymbolFromComboEvent;

            // Mouse enter and leave pause and resume the surf manager, but only while symbol
            // linking is enabled.
            wpF_SingleStock1.MouseEnter += Wpf_SingleStock1_MouseEnter;
            wpF_SingleStock1.MouseLeave += Wpf_SingleStock1_MouseLeave;

            wpF_SingleStock1.onSymbolUpdate += WpF_SingleStock1_onSymbolUpdate;

            VisibleChanged += EnhancedSingleStockWindow_VisibleChanged;
            saveToCloudToolStripMenuItem.Image = SaveToCloud.WindowIconCache.MenuImage;

            // The SymbolLinkingEnabled setter dereferences _similarTab, so that property must not
            // be assigned before this point in the constructor.
            _detailsTab = wpF_SingleStock1.detailsTab;
            _insidersTab = wpF_SingleStock1.insidersTab;
            _insidersTab.setId(_id);
            _similarTab = wpF_SingleStock1.similarTab;
            WindowIconCache.SetIcon(this, false);

            wpF_SingleStock1.setId(_id);
            // The Tag gives code that holds only the WPF control a way back to this form.
            wpF_SingleStock1.Tag = this;

            _insidersGrid = wpF_SingleStock1.insidersDataGrid;

            // Used when recording use cases and for the cloud save.
            _sendManager = GuiEnvironment.FindConnectionMaster("").SendManager;

            // Replaces the designer texts with localized phrases; the check state of the linking
            // item is then synced from the field's default.
            populateStrings();
            UpdateSymbolLinkingCheckboxStatus();

            // The title stays empty until the WPF control raises its window name update.
            this.Text = "";
        }

        /// <summary>
        /// Keeps the similar tab on the same symbol as the main view.
        /// </summary>
        private void WpF_SingleStock1_onSymbolUpdate(string symbol)
        {
            _similarTab.setCurrentSymbol(symbol);
        }

        private void EnhancedSingleStockWindow_VisibleChanged(object sender, EventArgs e)
        {
            // Runs only when the window becomes visible: it repaints and refreshes the details
            // tab, and does nothing on hide.
            if (Visible)
            {
                Invalidate();
                wpF_SingleStock1.refreshDetailsTab();
            }
        }

        private void OnLoaded(ConfigurationWindowManager configurationWindowManager)
        {
            // Reads the manager held in the field rather than the callback argument, and adds
            // every list whose InternalCode contains neither "SL_0_" nor "SL_1_".
            foreach (var item in _configurationWindowManager.SymbolListsInOrder)
            {
                if (!item.InternalCode.Contains("SL_0_") && !item.InternalCode.Contains("SL_1_"))
                {
                    _listsForSingleStock.Add(item);
                }
            }
        }

        /// <summary>
        /// Together with its getter, lets other code clear or test the guard that blocks a second
        /// filter dialog.
        /// </summary>
        public void setFilterPopupInUse(bool value)
        {
            _filterPopupInUse = value;
        }

        public bool getFilterPopupInUse()
        {
            return _filterPopupInUse;
        }

        /// <summary>
        /// Flag for the view mode popup; this file only resets it, in Restore.
        /// </summary>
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
        /// The symbol argument is not used; SendToExternalLinking reads the current symbol from the
        /// control itself.
        /// </summary>
        private void WpF_SingleStock1_receiveSymbolFromComboEvent(string symbol)
        {
            if (SymbolLinkingEnabled)
            {
                SendToExternalLinking();
            }
        }

        private void Wpf_SingleStock1_MouseLeave(object sender, EventArgs e)
        {
            if(SymbolLinkingEnabled)
            {
                UnPauseSurfing();
            }
        }

        private void Wpf_SingleStock1_MouseEnter(object sender, EventArgs e)
        {
            if (SymbolLinkingEnabled)
            {
                PauseSurfing();
            }
        }

        /// <summary>
        /// Stops the surf manager only if it is running, so repeated mouse entries do not issue
        /// repeated stops.
        /// </summary>
        private void PauseSurfing()
        {
            CyleNia.TIProGUI.Surfer.SurfManager sm = TIProGUI.Surfer.SurfManager.Instance();
            if (null != sm)
            {
                if (sm.IsRunning)
                {
                    sm.Stop(true);
                }
            }
        }

        /// <summary>
        /// Set while a dialog or the context menu is open. MouseLeave fires when the pointer moves
        /// onto those popups, and this flag stops that event from restarting surfing. The dialog
        /// handlers clear it and then call UnPauseSurfing themselves.
        /// </summary>
        private bool _remainPaused = false;
        private void UnPauseSurfing()
        {
            CyleNia.TIProGUI.Surfer.SurfManager sm = TIProGUI.Surfer.SurfManager.Instance();
            if (null != sm)
            {
                // Restarts only a manager that is paused, and only while no dialog or menu holds
                // the pause.
                if (sm.Paused)
                {
                    if(!_remainPaused)
                    {
                        sm.Start(false);
                    }
                }
            }
        }

        #region Outside Settings

        /// <summary>
        /// Builds a new window from the saved default layout when one exists, otherwise from the
        /// default config phrase. An explicit symbol wins; without one the saved SYMBOL is used, or
        /// "SPY" when there is no layout file. The window is positioned relative to parentForm in
        /// both cases.
        /// </summary>
        public static void OpenNewSingleStockWindow(string initialSymbol, Form parentForm, bool dockPanelMode = false, string mainDockPanelName = "", string mainDockPanelTitle = "", string dockPanelID = "")
        {
            List<XmlNode> phrases = XmlHelper.Node(XmlHelper.Node(GuiEnvironment.XmlConfig, "SINGLE_SYMBOL_WINDOW"), "PHRASES");
            string defaultFileName = _defaultFileName;
            var layoutManager = LayoutManager.Instance();
            // For example, a layout directory X gives X\DEFAULT_SINGLE_STOCK.WTI. The user's
            // layout directory is tried before the common application data copy.
            string fullName = layoutManager.Directory + "\\" + defaultFileName;
            string dataDir = System.Environment.GetFolderPath(System.Environment.SpecialFolder.CommonApplicationData);
            string dataFullName = dataDir + "\\" + GuiEnvironment.AppNameInternal + "\\" + defaultFileName;
            // Fallback config from the PHRASES section; it is replaced by the file's CONFIG when a
            // layout file is found.
            string singleStockConfig = XmlHelper.Property(XmlHelper.Node(phrases, "NEW_SINGLE_STOCK_WINDOW_DEFAULT"), "TEXT", "");
            XmlNode morphed = null;

            if (File.Exists(fullName))
            {
                morphed = layoutManager.GetXmlFromFile(fullName);
            }
            else if (File.Exists(dataFullName))
            {
                morphed = layoutManager.GetXmlFromFile(dataFullName);
            }

            EnhancedSingleStockWindow singleStockWindow;
            if (morphed != null)
            {
                SetDefaultSingleStockSettings(morphed);

                // try to restore from sav file first, if not present, then use existing method
                singleStockConfig = XmlHelper.Property(XmlHelper.Node(morphed, "WINDOW"), "CONFIG", "");

                // A null symbol means the caller left the choice to the saved layout; it stays
                // null if SYMBOL is also missing.
                if (initialSymbol == null)
                {
                    initialSymbol = XmlHelper.Property(XmlHelper.Node(morphed, "WINDOW"), "SYMBOL", null);
                }

                // Restore from default settings.
                singleStockWindow = new EnhancedSingleStockWindow();
                // Restores from the node that SetDefaultSingleStockSettings has just stored, then
                // setNewSymbol reapplies the symbol and config chosen above. Only the branch
                // without a layout file calls Show here.
                singleStockWindow.Restore(_defaultSingleStockSettings, false, false, dockPanelMode, mainDockPanelName, mainDockPanelTitle, dockPanelID);
                singleStockWindow.setNewSymbol(initialSymbol, singleStockConfig);
            }
            else
            {
                singleStockWindow = new EnhancedSingleStockWindow();
                if (initialSymbol != null)
                {
                    singleStockWindow.setNewSymbol(initialSymbol, singleStockConfig);
                }
                else
                {
                    singleStockWindow.setNewSymbol("SPY", singleStockConfig);
                }
                singleStockWindow.Show();
            }
            // Runs in both branches, after the window has been restored or shown.
            GuiEnvironment.SetWindowOpeningPosition(singleStockWindow, parentForm);
        }

        public static void SetDefaultSingleStockSettings(XmlNode description)
        {
            // Save the default settings.
            _defaultSingleStockSettings = XmlHelper.Node(description, "WINDOW");
        }

        #endregion Outside Settings

        //Get the current symbol and send it to the external system
        private void SendToExternalLinking()
        {
            // Sends nothing when the symbol is null or empty. The exchange comes from the symbol
            // details cache, or is empty when the cache has no entry.
            string symbol = wpF_SingleStock1.getCurrentSymbol();
            if (SymbolLinkingEnabled && symbol != null && "" != symbol)
            {
                RecordExternalLinkUseCase(symbol);
                CyleNia.ZenbeLio.SymbolDetailsCacheManager.Info info = GuiEnvironment.FindConnectionMaster("").SymbolDetailsCacheManager.Request(symbol);
                string exchange = (info == null) ? "" : info.Exchange;

                GuiEnvironment.sendSymbolToExternalConnector(symbol, exchange, "", this, null, false, "", false, null, null);
            }
        }

        /// <summary>
        /// Records the linking use case under the source tag "SS".
        /// </summary>
        private void RecordExternalLinkUseCase(String symbol)
        {
            GuiEnvironment.RecordExternalLinkingUseCase(symbol, "SS", GuiEnvironment.FindConnectionMaster("").SendManager);
        }
        #region Layout
        /// <summary>
        /// Set by other code. SaveLayout passes ActualSize to SaveBase, calls PreSaveLayoutCode
        /// before the base node is written and calls SaveLayoutCode with that node afterwards.
        /// </summary>
        public System.Drawing.Rectangle? ActualSize { get; set; }
        public Action<Form> PreSaveLayoutCode { get; set; }
        public System.Xml.XmlNode RestoredLayout { get; set; }

        /// <summary>
        /// Explicit interface member that exposes the static icon cache through ISaveLayout.
        /// </summary>
        WindowIconCache ISaveLayout.WindowIconCache
        {
            get
            {
                return WindowIconCache;
            }
        }

        public Action<Form, XmlNode> SaveLayoutCode { get; set; }

        #endregion Layout
        
        /// <summary>
        /// Any phrase missing from the config shows as "***". Items not listed here keep their
        /// designer text.
        /// </summary>
        private void populateStrings()
        {
            configureToolStripMenuItem.Text = XmlHelper.PropertyForCulture(XmlHelper.Node(_phrases, "CONFIGURE"), "TEXT", "***");
            duplicateToolStripMenuItem.Text = XmlHelper.PropertyForCulture(XmlHelper.Node(_phrases, "DUPLICATE"), "TEXT", "***");
            smallBordersToolStripMenuItem.Text = XmlHelper.PropertyForCulture(XmlHelper.Node(_phrases, "SMALL_BORDERS"), "TEXT", "***");
            saveAsDefaultToolStripMenuItem.Text = XmlHelper.PropertyForCulture(XmlHelper.Node(_phrases, "SAVE_AS_DEFAULT"), "TEXT", "***");
            saveAsToolStripMenuItem.Text = XmlHelper.PropertyForCulture(XmlHelper.Node(_phrases, "SAVE_AS"), "TEXT", "***");
            outsideMarketHoursToolStripMenuItem.Text = XmlHelper.PropertyForCulture(XmlHelper.Node(_phrases, "OUTSIDE_HOURS"), "TEXT", "***");
            doSymbolLinkingToolStripMenuItem.Text = XmlHelper.PropertyForCulture(XmlHelper.Node(_phrases, "SYMBOL_LINKING"), "TEXT", "***");
        }

        /// <summary>
        /// The Windows 10 size adjustments are written only when snapping is turned on; turning it
        /// off leaves the earlier adjustment values in place.
        /// </summary>
        public void SetSnapToGrid(bool enabled)
        {
            formSnapper1.Enabled = enabled;
            if (GuiEnvironment.RunningWin10 & enabled)
            {
                formSnapper1.Win10HeightAdjustment = GuiEnvironment.HEIGHT_INCREASE;
                formSnapper1.Win10WidthAdjustment = GuiEnvironment.WIDTH_INCREASE;
            }
        }

        /// <summary>
        /// Configures the control with the connection, config string, symbol and outside-hours
        /// flag, then switches it to the symbol. omh defaults to false.
        /// </summary>
        public void setNewSymbol(string initialSymbol, string singleStockConfig, bool? omh = false)
        {
            wpF_SingleStock1.setSingleStockWindowParameters(GuiEnvironment.FindConnectionMaster(""), singleStockConfig, true, initialSymbol, omh);
            wpF_SingleStock1.setNewSymbol(initialSymbol);
        }

        /// <summary>
        /// Demo logins get the disclaimer suffix. In dock panel mode the finished title is also
        /// copied to the parent, which is cast to Form.
        /// </summary>
        private void wpf_onWindowNameUpdate(string nameUpdate)
        {
            Text = nameUpdate;

            if (GuiEnvironment.FindConnectionMaster("").LoginManager.IsDemo)
            {
                Text = nameUpdate + _demoDisclaimer;
            }
            else
            {
                Text = nameUpdate;
            }

            if (_dockPanelMode)
            {
                Form panel = (Form)Parent;
                if (panel != null)
                {
                    panel.Text = Text;
                }
            }
        }
        
        /// <summary>
        /// Adds the disclaimer only when the login is a demo; otherwise the title is left as it
        /// was.
        /// </summary>
        public void OnDemoModeChanged()
        {
            if (GuiEnvironment.FindConnectionMaster("").LoginManager.IsDemo)
            {
                Text = wpF_SingleStock1.getWindowName() + _demoDisclaimer;
            }
        }

        #region Strip Menu
        /// <summary>
        /// Holds the pause while the modal configuration dialog is open, then releases it and
        /// restarts surfing if the manager is paused.
        /// </summary>
        private void ConfigureToolStripMenuItem_Click(object sender, EventArgs e)
        {
            _remainPaused = true;
            doConfiguration();
            _remainPaused = false;
            UnPauseSurfing();
        }

        private void doConfiguration()
        {
            // Opens the configuration dialog with the current config. When the user accepts, the
            // dialog's strategy is forced back to single-symbol mode for the current symbol before
            // it is applied.
            ConfigWindowWrapper form = ConfigWindowWrapper.DefaultFactory(ConfigurationType.TopListStrategy, GuiEnvironment.FindConnectionMaster(""));
            form.InitialConfig = wpF_SingleStock1.getCurrentConfigString();
            form.AllowOkayImmediately = true;
            form.IsSingleStock = true;

            //Handling order of left/right and singleColInfo of side indicator with respect to the way things are being done currently.
            int leftInfoNum = wpF_SingleStock1.getLeftSideColInfoCount();
            int rightInfoNum = wpF_SingleStock1.getRightSideColInfoCount();
            int sideIndicator = wpF_SingleStock1.getSideRightLeftIndicator();

            // Normalizes the side indicator before the dialog reads it. For example, with 3
            // columns on the left, 3 on the right and indicator 1, the indicator becomes 0;
            // unequal counts leave it as it is.
            if (leftInfoNum == rightInfoNum)
            {
                if (sideIndicator == 1)
                    wpF_SingleStock1.setSideRightLeftIndicator(0);
            }

            //populating left/right/both singlecolinfo setting.
            form.SingleStockWindowValue = wpF_SingleStock1.getDisplayBeginPopulate();

            form.ShowIt();
            // Canceling leaves the settings alone, apart from any indicator reset above. Accepting
            // writes the side and populate values, copies the symbol and outside-hours state into
            // the strategy, clears the details panel and applies the new config string.
            if (!form.Canceled)
            {
                //Handling order of left/right and singleColInfo of side indicator.
                wpF_SingleStock1.setSideRightLeftIndicator(form.SingleStockWindowValue);
                wpF_SingleStock1.setDisplayBeginPopulate(form.SingleStockWindowValue);

                TopListStrategy tls = (TopListStrategy)form.Strategy;
                tls.SingleSymbol = wpF_SingleStock1.getCurrentSymbol();
                tls.SymbolListDisposition = SymbolListDisposition.SingleSymbol;
                tls.OutsideMarketHours = wpF_SingleStock1.getOutSideMarkeHours();
                wpF_SingleStock1.clearChildrenFromDetailsPanel();
                wpF_SingleStock1.SetConfiguration(tls.MakeConfigString());
            }
        }

        /// <summary>
        /// CheckOnClick flips the check before Click fires, so setMarketHours already sees the new
        /// state.
        /// </summary>
        private void OutsideMarketHoursToolStripMenuItem_Click(object sender, EventArgs e)
        {
            setMarketHours();
        }

        /// <summary>
        /// The setter also passes the new value to the similar tab.
        /// </summary>
        private void DoSymbolLinkingToolStripMenuItem_Click(object sender, EventArgs e)
        {
            SymbolLinkingEnabled = !SymbolLinkingEnabled;
            UpdateSymbolLinkingCheckboxStatus();
        }

        private void UpdateSymbolLinkingCheckboxStatus()
        {
            doSymbolLinkingToolStripMenuItem.Checked = SymbolLinkingEnabled;
        }

        private void DuplicateToolStripMenuItem_Click(object sender, EventArgs e)
        {
            // Delegates copying this window to the shared layout manager.
            _layoutManager.Duplicate(this, false, "", "", "");
        }

        private void CopyToClipboardToolStripMenuItem_Click(object sender, EventArgs e)
        {
            CopyProfileDataToClipboard();
        }       

        /// <summary>
        /// Replaces the clipboard contents with the control's profile data. The menu item is shown
        /// only on tab 2 in development mode.
        /// </summary>
        private void CopyProfileDataToClipboard()
        {
            System.Windows.Clipboard.Clear();
            System.Windows.Clipboard.SetText(wpF_SingleStock1.getProfileData());
        }

        private void SmallBordersToolStripMenuItem_Click(object sender, EventArgs e)
        {
            setBorders();
        }

        /// <summary>
        /// The three font size handlers change only checkmarks, keeping exactly one size checked;
        /// none of them changes a font.
        /// </summary>
        private void SmallToolStripMenuItem_Click(object sender, EventArgs e)
        {
            UncheckAllSizes();
            fontSmallToolStripMenuItem.Checked = true;
        }

        private void NormalToolStripMenuItem_Click(object sender, EventArgs e)
        {
            UncheckAllSizes();
            fontNormalToolStripMenuItem.Checked = true;
        }

        private void LargeToolStripMenuItem_Click(object sender, EventArgs e)
        {
            UncheckAllSizes();
            fontLargeToolStripMenuItem.Checked = true;
        }

        /// <summary>
        /// The pattern match skips any dropdown entry that is not a menu item.
        /// </summary>
        private void UncheckAllSizes()
        {
            foreach (var nextItem in fontSizeToolStripMenuItem.DropDownItems)
            {
                if (nextItem is System.Windows.Forms.ToolStripMenuItem tsm)
                {
                    tsm.Checked = false;
                }
            }
        }

        /// <summary>
        /// CheckOnClick has already flipped the check, so the field just copies it.
        /// </summary>
        private void PinnedToolStripMenuItem_Click(object sender, EventArgs e)
        {
            _pinned = pinnedToolStripMenuItem.Checked;
        }

        /// <summary>
        /// Holds the pause while the cloud save runs, then releases it and restarts surfing if the
        /// manager is paused.
        /// </summary>
        private void SaveToCloudToolStripMenuItem_Click(object sender, EventArgs e)
        {
            _remainPaused = true;
            SaveToCloud.DoIt(_sendManager, this);
            _remainPaused = false;
            UnPauseSurfing();
        }

        /// <summary>
        /// Suggests the last saved file name, or the prefix phrase followed by the short window
        /// name. Only the file name part is kept after a successful save, so the next dialog opens
        /// in the layout directory again.
        /// </summary>
        private void SaveAsToolStripMenuItem_Click(object sender, EventArgs e)
        {
            _remainPaused = true;
            GuiEnvironment.RecordUseCase("SingleStockWindow.RightClick.SaveAs", _sendManager);
            LayoutManager lm = LayoutManager.Instance();

            SaveFileDialog saveFileDialog = new SaveFileDialog();
            if (lm.Directory != null)
            {
                saveFileDialog.InitialDirectory = lm.Directory;
            }
            saveFileDialog.Filter = XmlHelper.PropertyForCulture(XmlHelper.Node(_phrases, "WINDOW_FILTER"), "TEXT", "***");
            saveFileDialog.DefaultExt = "WTI";

            string fileName = "";
            if (_fileNameSaved == null)
            {
                fileName = XmlHelper.PropertyForCulture(XmlHelper.Node(_phrases, "FILE_PREFIX"), "TEXT", "***") + _detailsTab.getShortWindowName();
            }
            else
            {
                fileName = _fileNameSaved;
            }
            saveFileDialog.FileName = FileNameMethod.QuoteFileName(fileName);
            if (saveFileDialog.ShowDialog() == DialogResult.OK)
            {
                lm.SaveOne(this, saveFileDialog.FileName);
                _fileNameSaved = Path.GetFileName(saveFileDialog.FileName);
            }
            saveFileDialog.Dispose();
            _remainPaused = false;
            UnPauseSurfing();
        }

        /// <summary>
        /// Writes to the layout directory, which OpenNewSingleStockWindow checks first, so new
        /// windows pick this file up next.
        /// </summary>
        private void SaveAsDefaultToolStripMenuItem_Click(object sender, EventArgs e)
        {
            GuiEnvironment.RecordUseCase("SingleStockWindow.RightClick.SaveAsDefault", _sendManager);
            var fileName = _layoutManager.Directory + "\\" + _defaultFileName;
            _layoutManager.SaveOne(this, fileName);
        }

        /// <summary>
        /// The small borders check picks a tool-window frame; unchecked gives a normal sizable
        /// frame.
        /// </summary>
        private void setBorders()
        {
            if (smallBordersToolStripMenuItem.Checked)
            {
                FormBorderStyle = System.Windows.Forms.FormBorderStyle.SizableToolWindow;
            } 
            else
            {
                FormBorderStyle = System.Windows.Forms.FormBorderStyle.Sizable;
            }
        }

        /// <summary>
        /// Sets the flag on the control, rewrites the omh token in its current config and reapplies
        /// the config. This runs from the menu click and at the end of Restore.
        /// </summary>
        private void setMarketHours()
        {
            wpF_SingleStock1.setOutSideMarkeHours(outsideMarketHoursToolStripMenuItem.Checked);
            String configString = wpF_SingleStock1.getCurrentConfigString();
            configString = putOutSideMarketHours(configString, outsideMarketHoursToolStripMenuItem.Checked);
            wpF_SingleStock1.SetConfiguration(configString);            
        }

        #endregion Strip Menu

        /// <summary>
        /// Incoming linked symbols are ignored while linking is off. rowData and sourceWindow are
        /// not used.
        /// </summary>
        public void ChangeSymbol(string symbol, RowData rowData, string sourceWindow)
        {
            if (SymbolLinkingEnabled)
            {
                wpF_SingleStock1.clearChildrenFromDetailsPanel();
                wpF_SingleStock1.setNewSymbol(symbol);
            }
        }

        public string CurrentSymbol()
        {
            return wpF_SingleStock1.getCurrentSymbol();
        }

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
        /// Besides storing the value, the setter informs the similar tab and syncs the menu
        /// checkmark.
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
                _similarTab.setSymbolLinking(value);
                UpdateSymbolLinkingCheckboxStatus();
            }
        }

        /// <summary>
        /// Only stored here.
        /// </summary>
        public string LinkChannel { get; set; }

        /// <summary>
        /// Another name for SymbolLinkingEnabled, so writes also go through its setter.
        /// </summary>
        public bool LinkEnabled
        {
            get
            {
                return SymbolLinkingEnabled;
            }
            set
            {
                SymbolLinkingEnabled = value;
            }
        }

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

        /// <summary>
        /// Gives other code access to this window's context menu.
        /// </summary>
        public ContextMenuStrip MyContextMenuStrip
        {
            get
            {
                return this.contextMenuStrip1;
            }
        }

        #region Layout work

        /// <summary>
        /// Sets item visibility by selected tab. Tab 0 shows Configure and Outside Market Hours.
        /// Tabs 1 to 3 hide both. Tab 2 shows Copy to Clipboard in development mode only. Tab 3
        /// shows the filters item, checked when filters are chosen. Tab 4 shows Pop Out and Outside
        /// Market Hours. Any other index hides Configure, Filters and Pop Out and leaves Outside
        /// Market Hours as it was.
        /// </summary>
        private void ContextMenuStrip1_Opening(object sender, CancelEventArgs e)
        {            
            string symbol = wpF_SingleStock1.getCurrentSymbol();
            copyToClipboardToolStripMenuItem.Visible = false;
            if (wpF_SingleStock1.getSelectedTabIndex() == 0)
            {
                configureToolStripMenuItem.Visible = true;
                outsideMarketHoursToolStripMenuItem.Visible = true;
            }
            else
            {
                configureToolStripMenuItem.Visible = false;
            }

            if (wpF_SingleStock1.getSelectedTabIndex() == 1)
            {
                outsideMarketHoursToolStripMenuItem.Visible = false;
            }

            if (wpF_SingleStock1.getSelectedTabIndex() == 2)
            {
                outsideMarketHoursToolStripMenuItem.Visible = false;
                if (GuiEnvironment.DevelopmentMode)
                {
                    copyToClipboardToolStripMenuItem.Visible = true;
                }
            }

            if (wpF_SingleStock1.getSelectedTabIndex() == 3)
            {
                tradeFiltersStripMenuItem.Visible = true;
                tradeFiltersStripMenuItem.Checked = (_selectedFilters.Count > 0);
                outsideMarketHoursToolStripMenuItem.Visible = false;
            }
            else
            {
                tradeFiltersStripMenuItem.Visible = false;
            }

            if (wpF_SingleStock1.getSelectedTabIndex() == 4)
            {
                popOutToolStripMenuItem.Visible = true;
                outsideMarketHoursToolStripMenuItem.Visible = true;
            }
            else
            {
                popOutToolStripMenuItem.Visible = false;
            }

            // Optional hook that may change the menu for the current symbol, with source tag "SS".
            if (GuiEnvironment.RobotStrategyMenuCode != null)
            {
                GuiEnvironment.RobotStrategyMenuCode(contextMenuStrip1, symbol, "SS", null);
            }

            // Global hiding and limited mode run last, so they override the per-tab choices above.
            GuiEnvironment.HideMenuItems(contextMenuStrip1.Items);
            GuiEnvironment.EnforceLimitedMode(contextMenuStrip1);
        }

        /// <summary>
        /// Releases the hold only; surfing restarts later through MouseLeave or a dialog handler.
        /// </summary>
        private void ContextMenuStrip1_Closed(object sender, ToolStripDropDownClosedEventArgs e)
        {
            _remainPaused = false;
        }

        /// <summary>
        /// Registers a rule under FORM_TYPE that rebuilds a window from a saved node. No window is
        /// created when no connection is found for the node's CONNECTION value. RestoredLayout is
        /// set after Restore returns.
        /// </summary>
        public static void RegisterLayout()
        {
            LayoutManager.Instance().AddRestoreRule(FORM_TYPE, delegate (XmlNode description, bool ignorePosition, bool cascadePosition, bool dockPanelMode, string mainDockPanelName, string mainDockPanelTitle, string dockPanelID)
            {
                IConnectionMaster connection = GuiEnvironment.FindConnectionMaster(XmlHelper.Property(description, "CONNECTION", ""));
                if (null != connection)
                {
                    EnhancedSingleStockWindow october = new EnhancedSingleStockWindow();
                    october.Restore(description, ignorePosition, cascadePosition, dockPanelMode, mainDockPanelName, mainDockPanelTitle, dockPanelID);
                    october.RestoredLayout = description;
                }
            });
        }
        public void SaveLayout(XmlNode parent)
        {
            String symbol = wpF_SingleStock1.getCurrentSymbol();
            String config = wpF_SingleStock1.getCurrentConfigString();

            if (PreSaveLayoutCode != null)
            {
                PreSaveLayoutCode(this);
            }

            // Base window properties are written first; everything below is added to the node this
            // returns.
            XmlNode window = LayoutManager.SaveBase(parent, this, FORM_TYPE, ActualSize);

            if (SaveLayoutCode != null)
            {
                SaveLayoutCode(this, window);
            }
            // CONFIG is left out when the control has no config string.
            if (config != null)
            {
                XmlHelper.SetProperty(window, "CONFIG", config);
            }
            // Later properties go on the node the similar tab returns, which may not be the one
            // SaveBase created.
            window = _similarTab.saveGridColumnForDuplication(window);
            XmlHelper.SetProperty(window, "SUB_INDUSTRY", _similarTab.getSubindustryString());
            XmlHelper.SetProperty(window, "SYMBOL", wpF_SingleStock1.getCurrentSymbol());
            XmlHelper.SetProperty(window, "SIMILAR_TAB_CONFIG", _similarTab.getConfigString());
            XmlHelper.SetProperty(window, "SMALL_BORDERS", smallBordersToolStripMenuItem.Checked.ToString());
            XmlHelper.SetProperty(window, "OUTSIDE_MARKET_HOURS", outsideMarketHoursToolStripMenuItem.Checked);
            XmlHelper.SetProperty(window, "LOCALSORTENABLED", _similarTab.getLocalSortEnabled());
            XmlHelper.SetProperty(window, "LOCALSORTCODE", _similarTab.getLocalSortCode());
            XmlHelper.SetProperty(window, "LOCALSORTTYPE", _similarTab.getLocalSortType());

            XmlHelper.SetProperty(window, "SIDE_RIGHT_LEFT", wpF_SingleStock1.getSideRightLeftIndicator());
            XmlHelper.SetProperty(window, "DISPLAY_BEGIN_POPULATE", wpF_SingleStock1.getDisplayBeginPopulate());
            XmlHelper.SetProperty(window, "SYMBOL_LINKING_ENABLED", SymbolLinkingEnabled);
            // Always written as SAVED_WINDOW true and IN_BLANK_MODE false.
            XmlHelper.SetProperty(window, "SAVED_WINDOW", true);
            XmlHelper.SetProperty(window, "PINNED", _pinned);
            XmlHelper.SetProperty(window, "IN_BLANK_MODE", false);
            int tabIndex = wpF_SingleStock1.getSelectedTabIndex();
            XmlHelper.SetProperty(window, "ACTIVE_TAB", tabIndex);
            XmlHelper.SetProperty(window, "VIEW_MODE", _similarTab.getViewMode().ToString());

            XmlNode columns = XmlHelper.NewNode(window, "COLUMNS");
            // Saves each insider grid column's header, display index and width. Restore matches
            // columns by header text.
            foreach (DataGridColumn col in _insidersGrid.Columns)
            {
                XmlElement newElem = XmlHelper.NewNode(columns, "COLUMN");
                XmlHelper.SetProperty(newElem, "HEADER", col.Header);
                XmlHelper.SetProperty(newElem, "DISPLAY_INDEX", col.DisplayIndex);
                // Only the numeric width is written. Restore rebuilds every width as a star
                // length, so a saved 120 comes back as 120*.
                XmlHelper.SetProperty(newElem, "WIDTH", col.Width.Value);
            }

            // One FILTER child per selected transaction type, stored by enum name.
            XmlNode filtersNode = XmlHelper.NewNode(window, "FILTERS");
            foreach (InsiderTransactionType selectedFilter in _selectedFilters)
            {
                XmlHelper.SetProperty(XmlHelper.NewNode(filtersNode, "FILTER"), "TRANSACTION", selectedFilter.ToString());
            }
        }

        /// <summary>
        /// Reads the layout node back in order: base position, borders and outside-hours state,
        /// grid columns and filters, then symbol and config. After that come linking, pinned state,
        /// similar tab settings, view mode, the selected tab and finally the outside-hours rewrite
        /// of the config.
        /// </summary>
        public void Restore(XmlNode description, bool ignorePosition, bool cascadePosition, bool dockPanelMode = false, string mainDockPanelName = "", string mainDockPanelTitle = "", string dockPanelID = "")
        {
            // Without CONFIG, falls back to the default config text under SINGLE_SYMBOL_WINDOW in
            // the XML config.
            string singleStockConfig = XmlHelper.Property(description, "CONFIG", XmlHelper.Property(XmlHelper.Node(XmlHelper.Node(GuiEnvironment.XmlConfig, "SINGLE_SYMBOL_WINDOW"), "NEW_SINGLE_STOCK_WINDOW_DEFAULT"), "TEXT", ""));
            string initialSymbol = XmlHelper.Property(description, "SYMBOL", null);
            // A missing OUTSIDE_MARKET_HOURS counts as false.
            bool? omh = XmlHelper.PropertyBool(description, "OUTSIDE_MARKET_HOURS") ?? false;
            LayoutManager.RestoreBase(description, this, ignorePosition, cascadePosition, null, false, dockPanelMode, mainDockPanelName, mainDockPanelTitle, dockPanelID);

            _dockPanelMode = dockPanelMode;
            smallBordersToolStripMenuItem.Checked = XmlHelper.Property(description, "SMALL_BORDERS", false);
            outsideMarketHoursToolStripMenuItem.Checked = omh.Value;

            // Frame style is left to the dock panel when in dock panel mode.
            if (!_dockPanelMode)
            {
                setBorders();
            }
            
            Dictionary<String, ColumnSetting> colSettings = new Dictionary<string, ColumnSetting>();

            foreach (XmlElement item in XmlHelper.Enum(XmlHelper.Node(description, "COLUMNS")))
            {
                String header = XmlHelper.Property(item, "HEADER", "");
                int? displayIndex = XmlHelper.PropertyInt32(item, "DISPLAY_INDEX");
                double? width = XmlHelper.PropertyDouble(item, "WIDTH");
                // An entry is used only with a non-empty header, a display index other than -1 and
                // a width.
                if (header != "" && displayIndex != null && displayIndex != -1 && width != null)
                {
                    DataGridLength length = new DataGridLength(width.Value, DataGridLengthUnitType.Star);
                    ColumnSetting column = new ColumnSetting
                    {
                        dIndex = displayIndex.Value,
                        width = length
                    };
                    colSettings.Add(header, column);
                }
            }

            // Starts from an empty list so filters do not carry over from before. A FILTER without
            // a TRANSACTION value becomes OpenMarketBuy, and repeats are dropped.
            _selectedFilters.Clear();

            if (XmlHelper.Node(description, "FILTERS") != null && XmlHelper.Node(description, "FILTERS").HasChildNodes)
            {
                foreach (var node in XmlHelper.Node(description, "FILTERS").ChildNodes)
                {
                    InsiderTransactionType transaction = XmlHelper.PropertyEnum<InsiderTransactionType>(((XmlNode)node), "TRANSACTION", InsiderTransactionType.OpenMarketBuy);
                    if (!_selectedFilters.Contains(transaction))
                    {
                        _selectedFilters.Add(transaction);
                    }
                }
            }
            
            // A restored window starts with both popup guards released.
            _filterPopupInUse = false;
            _viewModePopupInUse = false;

            // Columns are rebuilt only when exactly seven valid entries were read. The grid's
            // columns are copied out, cleared, updated by header match and added back.
            if (colSettings.Count == 7)
            {
                var cols = new ObservableCollection<DataGridColumn>(_insidersGrid.Columns);
                _insidersGrid.Columns.Clear();

                foreach (var col in cols)
                {
                    string key = col.Header.ToString();
                    ColumnSetting colSetting;
                    colSettings.TryGetValue(key, out colSetting);
                    col.DisplayIndex = colSetting.dIndex;
                    col.Width = colSetting.width;
                    _insidersGrid.Columns.Add(col);
                }
            }

            // The symbol and config must be applied before the settings below, which act on the
            // configured control.
            setNewSymbol(initialSymbol, singleStockConfig, omh);
            wpF_SingleStock1.setSideRightLeftIndicator(XmlHelper.Property(description, "SIDE_RIGHT_LEFT", 0));
            wpF_SingleStock1.setDisplayBeginPopulate(XmlHelper.Property(description, "DISPLAY_BEGIN_POPULATE", 0));
            // Assigning through the property also updates the similar tab and the menu check.
            SymbolLinkingEnabled = XmlHelper.Property(description, "SYMBOL_LINKING_ENABLED", false);
            _pinned = XmlHelper.Property(description, "PINNED", false);
            pinnedToolStripMenuItem.Checked = _pinned;

            // VIEW_MODE defaults to Competitor; any other stored name is treated as PriceAction.
            // SIMILAR_COLUMNS goes to the setter for whichever mode was chosen.
            String viewModeName = XmlHelper.Property(description, "VIEW_MODE", TopListPanel.ViewMode.Competitor.ToString());
            String similarTabConfig = XmlHelper.Property(description, "SIMILAR_TAB_CONFIG", "");
            String subindColumns = XmlHelper.Property(description, "SUB_INDUSTRY", null);
            _similarTab.setSubindustryOnRestore(subindColumns);

            TopListPanel.ViewMode viewMode;
            if (viewModeName.Equals(TopListPanel.ViewMode.Competitor.ToString()))
            {
                competitorsToolStripMenuItem.Checked = true;
                priceActionToolStripMenuItem.Checked = false;
                viewMode = TopListPanel.ViewMode.Competitor;

                if (XmlHelper.Node(description, "SIMILAR_COLUMNS") != null)
                {
                    _similarTab.setCompetitorNode(XmlHelper.Node(description, "SIMILAR_COLUMNS"));
                }
            }
            else
            {
                competitorsToolStripMenuItem.Checked = false;
                priceActionToolStripMenuItem.Checked = true;
                viewMode = TopListPanel.ViewMode.PriceAction;

                if (XmlHelper.Node(description, "SIMILAR_COLUMNS") != null)
                {
                    _similarTab.setPriceActionNode(XmlHelper.Node(description, "SIMILAR_COLUMNS"));
                }
            }

            if (XmlHelper.Property(description, "LOCALSORTENABLED", "") != null)
            {
                _similarTab.setLocalSortEnabled(Boolean.Parse(XmlHelper.Property(description, "LOCALSORTENABLED", "False")));
            }
            if (XmlHelper.Property(description, "LOCALSORTTYPE", "") != null)
            {
                // Enum.Parse throws on a name that is not a TopListSortType member.
                TopListSortType mySavedValue = (TopListSortType)Enum.Parse(typeof(TopListSortType), XmlHelper.Property(description, "LOCALSORTTYPE", TopListSortType.ServerSort.ToString()));
                _similarTab.setLocalSortType(mySavedValue);
            }
            // An empty or missing sort code leaves the similar tab's code unchanged.
            if ("" != XmlHelper.Property(description, "LOCALSORTCODE", ""))
            {
                _similarTab.setLocalSortCode(XmlHelper.Property(description, "LOCALSORTCODE", ""));
            }
            
           _similarTab.setViewModeOnRestore(viewMode);
            wpF_SingleStock1.updateToggleText(viewMode);
            int activeTab = XmlHelper.Property(description, "ACTIVE_TAB", 0);
            // Selects the saved tab, 0 when missing. The setMarketHours call after it writes the
            // restored outside-hours check into the config set above.
            wpF_SingleStock1.setTabControlSelectedIndex(activeTab);
            setMarketHours();
        }

        #endregion Layout work

        /// <summary>
        /// Saved display index and width for one insider grid column, keyed by header during
        /// Restore.
        /// </summary>
        private struct ColumnSetting
        {
            public int dIndex;
            public DataGridLength width;
        }

        private void EnhancedSingleStockWindow_Activated(object sender, EventArgs e)
        {
            wpF_SingleStock1.mainWindowActivated();
        }

        /// <summary>
        /// Returns the live list. receiveCheckedFilters swaps in a new list, so a reference taken
        /// earlier stops tracking later changes.
        /// </summary>
        public List<InsiderTransactionType> getSelectedFIlterList()
        {
            return _selectedFilters;
        }

        /// <summary>
        /// Stores a copy of the chosen filters, then notifies subscribers.
        /// </summary>
        public void receiveCheckedFilters(List<InsiderTransactionType> chosenFilters)
        {
            _selectedFilters = new List<InsiderTransactionType>(chosenFilters);
            fetchSelectedFilters();             
        }

        public void fetchSelectedFilters()
        {
            // Subscribers get their own copy, so changing it does not touch the stored filters.
            List<InsiderTransactionType> selectedItems = new List<InsiderTransactionType>(_selectedFilters);
            onTransactionSelectedUpdate?.Invoke(selectedItems);
        }

        private void TradeFiltersStripMenuItem_Click(object sender, EventArgs e)
        {
            // The flag is set before the modal dialog opens and is not cleared here, so reopening
            // depends on other code calling setFilterPopupInUse(false).
            if (!_filterPopupInUse)
            {
                _filterPopupInUse = true;
                _tWindow = new TransactionsWindow(this);
                _tWindow.ShowDialog();
            }
        }

        /// <summary>
        /// Closes any open filter dialog and removes the five handlers added in the constructor.
        /// </summary>
        private void EnhancedSingleStockWindow_FormClosing(object sender, FormClosingEventArgs e)
        {
            if (_tWindow != null)
            {
                _tWindow.Close();
            }
            wpF_SingleStock1.onWindowNameUpdate -= wpf_onWindowNameUpdate;
            wpF_SingleStock1.receiveSymbolFromComboEvent -= WpF_SingleStock1_receiveSymbolFromComboEvent;

            wpF_SingleStock1.MouseEnter -= Wpf_SingleStock1_MouseEnter;
            wpF_SingleStock1.MouseLeave -= Wpf_SingleStock1_MouseLeave;

            wpF_SingleStock1.onSymbolUpdate -= WpF_SingleStock1_onSymbolUpdate;
        }

        /// <summary>
        /// While linking is on, an open menu pauses surfing and holds it until Closed clears the
        /// hold.
        /// </summary>
        private void contextMenuStrip1_Opened(object sender, EventArgs e)
        {
            if(SymbolLinkingEnabled)
            {
                _remainPaused = true;
                PauseSurfing();
            }
        }

        public WPF_SingleStock getWPF_SingleStock()
        {
            return wpF_SingleStock1;
        }

        /// <summary>
        /// Asks the similar tab to duplicate itself; this item is shown only on tab 4.
        /// </summary>
        private void popOutToolStripMenuItem_Click(object sender, EventArgs e)
        {
            _similarTab.duplicate();
        }

        /// <summary>
        /// Sets the omh token in a config string. For example, "a&amp;omh=1&amp;b" with false
        /// becomes "a&amp;omh=0&amp;b", and "x&amp;col_ver=1" with true becomes
        /// "x&amp;omh=1&amp;col_ver=1". A string with neither omh nor "col_ver=1" comes back
        /// unchanged. Replace changes every occurrence of the matched text.
        /// </summary>
        public static String putOutSideMarketHours(String cfg,
            bool inOutsideMarketHours)
        {
            String retval = "";
            if (cfg.Contains("omh=1"))
            {
                if (inOutsideMarketHours)
                {
                    retval = cfg;
                }
                else
                {
                    retval = cfg.Replace("omh=1", "omh=0");
                }
            }
            else if (cfg.Contains("omh=0"))
            {
                if (inOutsideMarketHours)
                {
                    retval = cfg.Replace("omh=0", "omh=1");
                }
                else
                {
                    retval = cfg;
                }
            } 
            else if (!cfg.Contains("omh"))
            {
                if (inOutsideMarketHours)
                {
                    retval = cfg.Replace("col_ver=1","omh=1&col_ver=1");
                }
                else
                {
                    retval = cfg.Replace("col_ver=1", "omh=0&col_ver=1");
                }                
            }
            return retval;
        }

        /// <summary>
        /// These items lack CheckOnClick, so Checked still holds the old state here. Clicking the
        /// already selected mode does nothing; otherwise the checks swap and the top list panel
        /// changes mode.
        /// </summary>
        private void competitorsToolStripMenuItem_Click(object sender, EventArgs e)
        {
            if (competitorsToolStripMenuItem.Checked){
                return;
            }

            priceActionToolStripMenuItem.Checked = false;
            competitorsToolStripMenuItem.Checked = true;
            _similarTab.getTopListPanel().setViewMode(TopListPanel.ViewMode.Competitor);            
        }

        private void priceActionToolStripMenuItem_Click(object sender, EventArgs e)
        {
            if (priceActionToolStripMenuItem.Checked){
                return;
            }

            competitorsToolStripMenuItem.Checked = false;
            priceActionToolStripMenuItem.Checked = true;
            _similarTab.getTopListPanel().setViewMode(TopListPanel.ViewMode.PriceAction);
        }

        #region Font Handlers
        /// <summary>
        /// Applies the global font to both the form and its context menu.
        /// </summary>
        public void selectTheFont()
        {
            this.Font = GuiEnvironment.FontSettings;
            this.contextMenuStrip1.Font = this.Font;
        }
        #endregion Font Handlers

        #region Row Select Handlers
        /// <summary>
        /// Row selection is handled entirely by the similar tab's top list panel.
        /// </summary>
        public void chooseRowSelect()
        {
            _similarTab.getTopListPanel().chooseRowSelect();
        }
        #endregion Row Select Handlers
    }
}
