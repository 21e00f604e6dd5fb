using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Drawing;
using System.Drawing.Imaging;
using System.Linq;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using CyleNia.ZenbeLio;
using CyleNia.ZenbeLio.Configuration;
using CyleNia.ZenbeLio.Interfaces;
using CyleNia.XML;
using static CyleNia.ZenbeLio.Configuration.SymbolList;
using static CyleNia.XML.XmlHelper;
using static CyleNia.TIProGUI.GuiEnvironment;  // Use no prefix when we used to write that it was a GuiEnvironment field.
using Newtonsoft.Json;

namespace CyleNia.TIProGUI {
  /// <summary>
  /// This is the user control that contains the entire configuration
  /// window. This also provides the parsing functions for loading configurations.
  /// </summary>
  public partial class ConfigWindow : Form {

    #region private fields

    private AlertStrategy _multiStrategyChanges = new AlertStrategy();
    Dictionary<MultiStrategy.DataWatcher, AlertStrategy> _loadedMultiStrategies = new Dictionary<MultiStrategy.DataWatcher, AlertStrategy>();
    Dictionary<MultiStrategy.DataWatcher, AlertStrategy> _loadedMultiStrategiesInitialSymbolList = new Dictionary<MultiStrategy.DataWatcher, AlertStrategy>();

    Dictionary<SymbolList, MultiSelectStatus> _symbolListMultiSelectStatus = new Dictionary<SymbolList, MultiSelectStatus>();
    List<MultiStrategy.DataWatcher> _multiStrategies = new List<MultiStrategy.DataWatcher>();
    private readonly string MULTIPLE_VALUES = "XXXXX";
    int _columnCount = 1;

    /// <summary>
    /// Helper data structure.  We can use this to speed up the "find the next word
    /// that starts with this letter" function.  (Key letter should be lower case.)
    /// </summary>
    private Dictionary<string, int> _dict = new Dictionary<string, int>();

    /// <summary>
    /// Cache the widths of the combo box choices that allow us to choose between all,
    /// only and exclude.
    /// </summary>
    List<int> _symbolListCombo = new List<int>();

    SymbolListTreeView _tvSymbolList = new SymbolListTreeView();
    SymbolListChooserPanel _panelCommonSymbolLists = new SymbolListChooserPanel();

    HashSet<SymbolList> _commonSymbolLists = new HashSet<SymbolList>();

    /// <summary>
    /// Our cache of images that we will display on the symbol panel.
    /// </summary>
    /// <remarks>
    /// This array is parallel to _imageType.
    /// </remarks>
    List<object> _images = new List<object>();

    /// <summary>
    /// Describe the images that we will display on the symbol panel.
    /// </summary>
    /// <remarks>
    /// This array is parallel to _images.
    /// </remarks>
    List<int> _imageType = new List<int>();

    /// <summary>
    /// Keep track of what has changed since the user pressed "Show me!"
    /// </summary>
    LinkedList<string> _recentChanges = new LinkedList<string>();

    /// <summary>
    /// To give the alert filters an ultra simple naming system. It maps the filterCompareFilternametogetherhere to the newuniquealertfiltername.
    /// </summary>
    Dictionary<String, String> _alertsFilterInQuestion = new Dictionary<String, String>();

    /// <summary>
    /// A way of remembering if we are currently setting a strategy to alert
    /// mode. Doesn't fit anywhere else since that's never called directly. Is turned off when making a TopList
    /// </summary>
    private bool _currentSettingAlertFlag = true;

    /// <summary>
    /// Whether we're in the process of setting a filter strategy
    /// </summary>
    private bool _currentSettingFilterFlag = true;

    List<Category> _categoryList = new List<Category>();

    List<Filter> _upDownFilterPlaceHolder = new List<Filter>();

    bool _firstLoadTopList = true;
    bool _needToInitializeSortPanel = true;
    bool _needToInitializeColumnsList = true;
    bool _firstFilterView = true;
    bool _firstAlertsView = true;
    bool _firstSearchView = true;
    bool _firstSortView = true;
    List<Object> _allAlertList = new List<Object>();
    List<Object> _allFilterList = new List<Object>();
    ContextMenuStrip _listBoxSearchContext = new ContextMenuStrip();
    String _windowPrefix = "";

    #endregion private fields

    #region MouseOver Tree Highlighting collections

    /// <summary>
    /// Collection for Mouse over tree highlighting.
    /// </summary>
    private List<Object> _itemSelectionsForBolding = new List<Object>();

    #endregion

    #region SymbolList Variables
    private Dictionary<SymbolListDisposition, String> _symbolListDispositions = new Dictionary<SymbolListDisposition, String>();
    private readonly Dictionary<TabPage, String> _tabPageTrackingCodes = new Dictionary<TabPage, String>();
    #endregion SymbolList Variables

    #region AI Variables

    /// <summary>
    /// Bring in the AI Config system
    /// </summary>
    String _AIConfig = "";

    /// <summary>
    /// All the Custom Columns
    /// </summary>
    List<ColumnInfo> _allCustomColumns = new List<ColumnInfo>();
    BindingSource _allCustomColumnsBindingSource = new BindingSource();
    /// <summary>
    /// The visible Custom Columns
    /// </summary>
    List<ColumnInfo> _visibleCustomColumns = new List<ColumnInfo>();
    BindingSource _visibleCustomColumnsBindingSource = new BindingSource();
    #endregion AI Variables

    #region Symbol Text Box Variables
    // Tool Tip Variable --- used in Symbol Lookup.
    ToolTip toolTip = new ToolTip();

    // Symbol Lookup Variables
    SymbolLookupB _symbolLookup = new SymbolLookupB();
    #endregion

    List<ListBox> _listBoxes = new List<ListBox>();

    Dictionary<Filter, String> _multiCombinedMaxFilters = new Dictionary<Filter, String>();
    Dictionary<Filter, String> _multiCombinedMinFilters = new Dictionary<Filter, String>();
    Dictionary<String, String> _multiFilterTooltipText = new Dictionary<String, String>();
    String _outsideInternalCode = "";
    Dictionary<Exchange, MultiSelectStatus> _exchangeMultiSelectStatus = new Dictionary<Exchange, MultiSelectStatus>();
    HashSet<Exchange> _multiExchangesToRemove = new HashSet<Exchange>();
    HashSet<Exchange> _multiExchangesToAdd = new HashSet<Exchange>();
    Dictionary<String, List<MultiStrategy.DataWatcher>> _configsToStrategy = new Dictionary<String, List<MultiStrategy.DataWatcher>>();
    Dictionary<Exchange, String> _multiExchangeToolTips = new Dictionary<Exchange, String>();

    /// <summary>
    /// Create a new configuration window.
    /// </summary>
    /// <param name="configurationType">
    /// Are we configuring alerts or topLists.  This determines the window title and
    /// some extra options inside the config window.
    /// </param>
    /// <param name="config">
    /// The configuration for this strategy.  We need to initialize the controls
    /// to match this configuration.
    /// </param>
    /// <param name="fromScratch">
    /// True if they clicked New instead of Show Me and if they watch all symbols.
    /// In that case we should enable OK right away.
    /// </param>
    public ConfigWindow(ConfigurationType configurationType, IConnectionMaster connectionMaster, String config, bool columnChooserMode = false, bool fromScratch = false, bool dontShowColumns = false, IList<IDisplayColumn> extraColumns = null, String useCaseName = null, bool notAWindow = false, List<MultiStrategy.DataWatcher> multiStrategies = null, bool isSingleStock = false, bool usingOddsMaker = false, double? setMinFilter = null, double? setMaxFilter = null, List<CyleNia.ZenbeLio.ColumnInfo> allCustomColumns = null, List<CyleNia.ZenbeLio.ColumnInfo> allVisibleCustomColumns = null, int columnCount = 1) {
      StartPosition = FormStartPosition.CenterParent;

      // Everything above the null check must stay before it: with no connection master the window
      // is built with its designer controls and nothing else, so no strategy, phrases or event
      // handlers are set up.
      InitializeComponent();
      MinimizeBox = false;
      StartPosition = FormStartPosition.CenterParent;
      if (connectionMaster == null) {
        return;
      }
      if (GuiEnvironment.BeforeConfiguringCode != null) {
        GuiEnvironment.BeforeConfiguringCode();
      }
      CBT.ConfigDemoUserControl.Init(connectionMaster.SendManager);
      _fromScratch = fromScratch;
      _columnChooserMode = columnChooserMode;
      _sendManager = connectionMaster.SendManager;
      _configurationType = configurationType;
      _imageCacheManager = connectionMaster.ImageCacheManager;
      _connectionMaster = connectionMaster;
      _dontShowColumns = dontShowColumns;
      _extraColumns = extraColumns;
      _notAWindow = notAWindow;
      _isSingleStock = isSingleStock;
      _usingOddsMaker = usingOddsMaker;
      _setFromOutsideMinFilter = setMinFilter;
      _setFromOutsideMaxFilter = setMaxFilter;
      MultiStrategies = multiStrategies;
      this._columnCount = columnCount;
      pnlWait.Visible = false;
      _symbolListsCacheManager = GuiEnvironment.GetSymbolListsCacheManager(connectionMaster);

      // Unsubscribing first keeps a single handler attached even if the cache manager already held
      // one from this method.
      _symbolListsCacheManager.SymbolListsReadyUpdate -= _symbolListsCacheManager_ReadyUpdate;
      _symbolListsCacheManager.SymbolListsReadyUpdate += _symbolListsCacheManager_ReadyUpdate;

      // Populate the common symbol lists box with what we already know.
      _symbolListsCacheManager_ReadyUpdate(_symbolListsCacheManager);
      _phrases = XmlHelper.Node(XmlHelper.Node(GuiEnvironment.XmlConfig, "CONFIG_WINDOW"), "PHRASES");
      _commonPhrases = XmlHelper.Node(GuiEnvironment.XmlConfig, "COMMON_PHRASES");
      _phrasesMultiStrat = XmlHelper.Node(XmlHelper.Node(GuiEnvironment.XmlConfig, "MULTI_STRATEGY_WINDOW"), "PHRASES");
      _begAlerts = XmlHelper.Node(XmlHelper.Node(GuiEnvironment.XmlConfig, "CONFIG_WINDOW"), "BEGINNER_ALERTS");
      _begFilters = XmlHelper.Node(XmlHelper.Node(GuiEnvironment.XmlConfig, "CONFIG_WINDOW"), "BEGINNER_FILTERS");
      _singleStockFilters = XmlHelper.Node(XmlHelper.Node(GuiEnvironment.XmlConfig, "CONFIG_WINDOW"), "SINGLE_STOCK_FILTERS");

      _currentLanguage = GuiEnvironment.CultureManager.Current.TwoLetterISOLanguageName;
      _panelCommonSymbolLists.setConFigurationType(configurationType);

      // Removing a tab page that was never added, or was already removed, leaves the collection
      // unchanged, so the later removals in the mode switch and the column chooser branch may
      // repeat ones done here.
      if (dontShowColumns) {
        tabStrategies.TabPages.Remove(tabColumns);
      }

      switch (configurationType) {
        case ConfigurationType.Alert:
          btnSortBy.Visible = false;
          this.Text = XmlHelper.PropertyForCulture(XmlHelper.Node(_phrases, "ALERT_CONFIG_WINDOW"), "TEXT", "***");
          if (useCaseName == null) {
            useCaseName = "Alert";
          }
          tabStrategies.TabPages.Remove(tabSort);
          tabStrategies.TabPages.Remove(tabColumnOrder);

          // SetStrategy must run before SetInitialConfig so the parsed configuration is applied to
          // a strategy of the right kind.
          SetStrategy(new AlertStrategy());
          SetInitialConfig(config);
          break;
        case ConfigurationType.TopList:
          if (_isSingleStock == false) {
            if (useCaseName == null) {
              useCaseName = "TopList";
            }
            btnSortBy.Visible = true;
            this.Text = XmlHelper.PropertyForCulture(XmlHelper.Node(_phrases, "TOP_LIST_CONFIG_WINDOW"), "TEXT", "***");
            tabStrategies.TabPages.Remove(tabAlerts);
            tabStrategies.TabPages.Remove(tabColumnOrder);
            // Top lists turn off the alert flag so that setting the strategy does not treat it as
            // alert mode.
            _currentSettingAlertFlag = false;

            SetStrategy(new TopListStrategy());
            SetInitialConfig(config);
          } else {
            if (useCaseName == null) {
              useCaseName = "SingleStock";
            }
            btnSortBy.Enabled = false;  //Single stock user shouldn't be trying to sort, is already presorted. Just disable.
            btnFind.Enabled = false;
            this.Text = XmlHelper.PropertyForCulture(XmlHelper.Node(_phrases, "SINGLE_STOCK_CONFIG_WINDOW"), "TEXT", "***");
            tabStrategies.TabPages.Remove(tabAlerts);
            tabStrategies.TabPages.Remove(tabStrategy);
            tabStrategies.TabPages.Remove(tabExchange);
            tabStrategies.TabPages.Remove(tabWindowName);
            tabStrategies.TabPages.Remove(tabSort);
            tabStrategies.TabPages.Remove(tabSymbolList);
            tabStrategies.TabPages.Remove(tabWindowsSpecificFilters);

            // The single-stock list boxes are created before the config is loaded, since loading
            // may fill them; their count comes from _columnCount, set from the constructor
            // argument.
            AddListBoxes();

            SetStrategy(new TopListStrategy());
            SetInitialConfig(config);   //For single stock we pass in the config from the last time.
          }
          break;
        case ConfigurationType.MultiStrategy:
          tabStrategies.TabPages.Remove(tabColumnOrder);
          break;
        case ConfigurationType.GuiToolsToBeCreatedFromColumns:
          // The AI column mode shows the two custom column lists through binding sources; the
          // lists are taken as given and can be null if the caller omits them.
          _allCustomColumns = allCustomColumns;
          _visibleCustomColumns = allVisibleCustomColumns;
          lstAllColumns.DisplayMember = "WireName";
          _allCustomColumnsBindingSource.DataSource = _allCustomColumns;
          _visibleCustomColumnsBindingSource.DataSource = _visibleCustomColumns;
          lstAllColumns.DataSource = _allCustomColumnsBindingSource;
          lstCurrentColumns.DisplayMember = "Description";
          lstCurrentColumns.DataSource = _visibleCustomColumnsBindingSource;
          tabStrategies.TabPages.Remove(tabSort);
          tabStrategies.TabPages.Remove(tabColumnOrder);
          tabStrategies.TabPages.Remove(tabAlerts);
          tabStrategies.TabPages.Remove(tabStrategy);
          tabStrategies.TabPages.Remove(tabExchange);
          tabStrategies.TabPages.Remove(tabWindowName);
          tabStrategies.TabPages.Remove(tabSearch);
          tabStrategies.TabPages.Remove(tabSymbolList);
          tabStrategies.TabPages.Remove(tabWindowsSpecificFilters);
          _AIConfig = config;
          break;
      }
      // Names the tracking codes below, e.g. "ConfigWindow.Alert.StrategiesTab" when no use case
      // name was passed for an alert window.
      _windowPrefix = "ConfigWindow." + useCaseName;

      // The symbol list tab is kept only for accounts whose status is Free; every other status
      // removes it here.
      bool _viewSymbolsTab = connectionMaster.LoginManager.AccountStatus == AccountStatus.Free;
      bool isDemoAccount = connectionMaster.LoginManager.IsDemo;
      if (!_viewSymbolsTab) {
        tabStrategies.TabPages.Remove(tabSymbolList);
      }

      // Forcing the handle now lets the font and measuring work below, and later cross-thread
      // callbacks, use the form before it is first shown.
      if (!this.IsHandleCreated) {   //The handle is only created when the window first is opened. Often not open until later. 
        this.CreateHandle();
      }

      // Unsubscribe then subscribe so only one image-ready handler is attached.
      _imageCacheManager.CachedImageAvailable -= _imageCacheManager_CachedImageAvailable;
      _imageCacheManager.CachedImageAvailable += _imageCacheManager_CachedImageAvailable;

      _fontManager = new FontManager(this, GuiEnvironment.DEFAULT_FONT_SIZE);

      _fontManager.selectTheFont();
      strategyTreeView.Font = this.Font;
      _tvSymbolList.Font = this.Font;
      btnFind.Font = btnHelp.Font;     //Don't want to have to declare another variable for these two buttons "MiddleFont For Buttons"

      if (_oldFont == null) {
        _oldFont = this.Font;
      }
      // The width comes from the widest expected filter name: twice that text width times 1.05,
      // rounded, plus 50 and then 132. A text 300 pixels wide gives 300 * 2.1 = 630, then 680,
      // then 812.
      this.Width = (int)(Math.Round(CreateGraphics().MeasureString("Distance from Inside Market Dollars/Share x Shares/Day", this.Font).Width * 2.1) + 50) + 132;   //Don't cut off symbol names list box.
      this.Icon = GuiEnvironment.Icon;

      // The saved size is reset on the first window of a session, when both values are still -1,
      // or after the font changed; otherwise the earlier saved size is kept.
      if (GuiEnvironment._configWindowHeight == -1 && GuiEnvironment._configWindowWidth == -1 || !_oldFont.Equals(this.Font)) {//If we started the app new or changed fonts while using the config window.
        GuiEnvironment._configWindowWidth = this.Width;
        GuiEnvironment._configWindowHeight = this.Height;
        _oldFont = this.Font;
      }

      PopulateStrings();

      // Column chooser mode leaves only the columns tab and whichever others the mode switch kept.
      if (_columnChooserMode == true) {//We only want to see the columns tab and no others
        tabStrategies.TabPages.Remove(tabAlerts);
        tabStrategies.TabPages.Remove(tabWindowsSpecificFilters);
        tabStrategies.TabPages.Remove(tabExchange);
        tabStrategies.TabPages.Remove(tabSymbolList);
        tabStrategies.TabPages.Remove(tabWindowName);
        tabStrategies.TabPages.Remove(tabStrategy);
        tabStrategies.SelectedTab = tabColumns;
        btnFlip.Enabled = false;
      } else if (_configurationType == ConfigurationType.MultiStrategy) {
        tabStrategies.TabPages.Remove(tabAlerts);
        tabStrategies.TabPages.Remove(tabWindowName);
        tabStrategies.TabPages.Remove(tabStrategy);
        tabStrategies.TabPages.Remove(tabColumns);
        tabStrategies.TabPages.Remove(tabSort);
        tabStrategies.TabPages.Remove(tabWindowName);
        tabStrategies.SelectedTab = tabWindowsSpecificFilters;
        btnShowColumn.Visible = false;
        btnFlip.Enabled = false;
      } else if (_configurationType == ConfigurationType.GuiToolsToBeCreatedFromColumns) {
        btnFlip.Visible = false;
        btnColumnsHideUnused.Visible = false;
        btnAddDefaultColumn.Visible = false;
        btnColumnSeek.Visible = false;
        btnColumnShowAll.Visible = false;
      }
      // The advanced check box shows the opposite of the small window setting.
      chkUseAdvancedConfig.Checked = !GuiEnvironment.SmallConfigWindow;

      // Widths of the All, Only and Exclude captions in the current font; the widest one sets the
      // width of the disposition combo box.
      _symbolListCombo.Add(TextRenderer.MeasureText(XmlHelper.PropertyForCulture(XmlHelper.Node(_phrases, "RADIO_ALL"), "TEXT", "***"), this.Font).Width);
      _symbolListCombo.Add(TextRenderer.MeasureText(XmlHelper.PropertyForCulture(XmlHelper.Node(_phrases, "RADIO_ONLY"), "TEXT", "***"), this.Font).Width);
      _symbolListCombo.Add(TextRenderer.MeasureText(XmlHelper.PropertyForCulture(XmlHelper.Node(_phrases, "RADIO_EXCLUDE"), "TEXT", "***"), this.Font).Width);

      _symbolListCombo.Add(TextRenderer.MeasureText(XmlHelper.PropertyForCulture(XmlHelper.Node(_phrases, "RADIO_EXCLUDE"), "TEXT", "***"), this.Font).Width);

      // Adding a tenth of the designer width leaves room past the widest caption. With a widest
      // caption of 80 and a combo 120 wide this gives 80 + 12 = 92.
      cboSelectionCombo.Width = _symbolListCombo.Max() + cboSelectionCombo.Width / 10;//Bug fix: need to make trailing space wider for whatever char you like to use.

      _tvSymbolList.SymbolListChosen -= _tvSymbolList_SymbolListChosen;  //Make sure there is only one event handler
      _tvSymbolList.SymbolListChosen += _tvSymbolList_SymbolListChosen;
      // Bottom of the newest symbol list + pad for a little space
      int symbolListBoxTop = tabSymbolList.Bottom - btnCreateNewList.Top + 25;
      // height from above. Width = Button Add List to common list's Right - the area that we label as Selection Combo Left.
      Size symbolListBoxSize = new Size(buttonAddListToCommon.Right - cboSelectionCombo.Left, tabSymbolList.Height - symbolListBoxTop);
      _panelCommonSymbolLists.Size = symbolListBoxSize;

      // The common lists panel sits 5 pixels under the disposition combo box, lined up with its
      // left edge.
      _panelCommonSymbolLists.Location = new Point(cboSelectionCombo.Left, cboSelectionCombo.Bottom + 5);
      _panelCommonSymbolLists.SymbolListEnableChanged += _panelCommonSymbolLists_SymbolListEnableChanged;
      _panelCommonSymbolLists.SymbolListRemoved += _panelCommonSymbolLists_SymbolListRemoved;
      tabSymbolList.Controls.Add(_panelCommonSymbolLists);

      // New windows skip the usual parse and OK check because the server has not yet sent symbol
      // list data, so OK is enabled here.
      if (fromScratch) {//We aren't going to go through the regular parsing + okIsAppropriate because we don't have the data from the server regarding symbol lists.
        btnOK.Enabled = true;
      }

      btnShowColumn.Text = XmlHelper.PropertyForCulture(XmlHelper.Node(_phrases, "SHOW_COLUMN"), "TEXT", "***");

      setAITheme();

      // Each tab page maps to its own tracking code built from the window prefix.
      _tabPageTrackingCodes[tabStrategy] = _windowPrefix + ".StrategiesTab";
      _tabPageTrackingCodes[tabSearch] = _windowPrefix + ".SearchTab";
      _tabPageTrackingCodes[tabAlerts] = _windowPrefix + ".SelectAlertsTab";
      _tabPageTrackingCodes[tabWindowsSpecificFilters] = _windowPrefix + ".WSFTab";
      _tabPageTrackingCodes[tabExchange] = _windowPrefix + ".ExchangesTab";
      _tabPageTrackingCodes[tabSymbolList] = _windowPrefix + ".SymbolListTab";
      _tabPageTrackingCodes[tabColumns] = _windowPrefix + ".ColumnsTab";
      _tabPageTrackingCodes[tabSort] = _windowPrefix + ".SortTab";
      _tabPageTrackingCodes[tabWindowName] = _windowPrefix + ".WindowNameTab";


      // GET THE INFO FOR SYMBOL LOOKUP

      String symbl_api = XmlHelper.Property(XmlHelper.Node(GuiEnvironment.AppConfig, "SYMBOL_LOOKUP"), "API_URL", "");

      // -1 stands in when the app config has no symbol lookup limit or pause; an empty API URL is
      // used when the URL is missing.
      Int32 symbl_limit = XmlHelper.Property(XmlHelper.Node(GuiEnvironment.AppConfig, "SYMBOL_LOOKUP"), "SYMBOL_LIMIT", -1);

      Int32 symbl_delay = XmlHelper.Property(XmlHelper.Node(GuiEnvironment.AppConfig, "SYMBOL_LOOKUP"), "KEYSTROKE_PAUSE", -1);

      // The plain single symbol text box is hidden and the lookup text box added below takes its
      // place.
      txtSingleSymbol.Enabled = false;
      txtSingleSymbol.Visible = false;

      _symbolLookup = new SymbolLookupTextBox() { ApiUrl = symbl_api,
                                                  SymbolLimit = symbl_limit,
                                                  KeyStrokePause = symbl_delay
      };
      _symbolLookup.TextBoxFont = this.Font;
      _symbolLookup.Visible = false;
      tabSymbolList.Controls.Add(_symbolLookup);

      // The lookup box is as wide as the tab minus a left margin on each side, and sits 7 pixels
      // under the combo box, stretching with the tab.
      _symbolLookup.Size = new Size(tabSymbolList.Width - cboSelectionCombo.Left * 2, 23);
      _symbolLookup.Location = new Point(cboSelectionCombo.Left, cboSelectionCombo.Bottom + 7);
      _symbolLookup.AutoSetHeight();
      this._symbolLookup.Anchor = ((AnchorStyles)(((AnchorStyles.Top | AnchorStyles.Left) | AnchorStyles.Right)));
      _symbolLookup.symbolSelected += SymbolUpdated;
      _symbolLookup.symbolTextValidated += SymbolValidated;

    }

    /// <summary>
    /// Clears every list box made by AddListBoxes; the boxes themselves stay in place.
    /// </summary>
    private void ClearListBoxes() {
      foreach (ListBox lb in _listBoxes) {
        lb.Items.Clear();
      }
    }

    /// <summary>
    /// Makes one owner-drawn list box per column, each 250 pixels wide with a 5 pixel gap: box i
    /// starts at x = 255 * i, so with three columns they start at 0, 255 and 510.
    /// </summary>
    private void AddListBoxes() {
      // Layout is suspended while the boxes are added so the panel arranges itself once.
      listBoxPanel1.SuspendLayout();
      for (int i = 0; i < _columnCount; i++) {

        ListBox lbx = new ListBox {
          Size = new Size(250, listBoxPanel1.Height - 20),
          Location = new Point(i * 250 + 5 * i, 0),
          BackColor = System.Drawing.SystemColors.Control,
          DrawMode = System.Windows.Forms.DrawMode.OwnerDrawVariable,
          FormattingEnabled = true,
          ItemHeight = 16,
          Name = ("lst-" + i),
          Tag = i
        };
        lbx.DrawItem += DrawItem;
        lbx.MeasureItem += MeasureItem;
        lbx.SelectedIndexChanged += lst_SelectedIndexChanged;
        listBoxPanel1.Controls.Add(lbx);
        _listBoxes.Add(lbx);
      }
      listBoxPanel1.ResumeLayout();
    }

    /// <summary>
    /// Colors only the AI column tools mode; other modes keep their designer colors.
    /// </summary>
    private void setAITheme() {
      if (_configurationType == ConfigurationType.GuiToolsToBeCreatedFromColumns) {
        BackColor = Color.FromArgb(1, 53, 79);
        tabColumns.BackColor = Color.FromArgb(1, 53, 79);
        tabColumns.Margin = Padding.Empty;
        lblSelectedColumns.ForeColor = Color.White;
        lstAllColumns.BackColor = Color.Black;
        lstCurrentColumns.BackColor = Color.Black;
        Text = "AI Column Config";
      }
    }

    public void showWaitPanel() {
      // Brought to the front first so the wait panel covers any controls added after it.
      pnlWait.BringToFront();
      pnlWait.Visible = true;
    }

    public void hideWaitPanel() {
      pnlWait.Visible = false;
    }

    /// <summary>
    /// Takes the list out of the global common codes, unhighlights it in the tree, and turns it off
    /// in the current strategy if it was used there.
    /// </summary>
    void _panelCommonSymbolLists_SymbolListRemoved(SymbolList symbolList) {
      if (GuiEnvironment.CommonSymbolListCodes.Contains(symbolList.InternalCode)) {
        GuiEnvironment.CommonSymbolListCodes.Remove(symbolList.InternalCode);
      }

      _tvSymbolList.UnhighlightNode(symbolList);    //We remove that it is common. Also remove it from general symbol list for this alert. Previously common symbol lists could not be un-enabled in the _tvSymbolList but should be excluded elsewhere.
      // The current strategy is the alert strategy, else the top list strategy, else the general
      // one; here all three may not be null, or the SymbolLists check will fail.
      PrepairedStrategy currentStrategy = _alertStrategy;
      if (currentStrategy == null) {
        currentStrategy = _topListStrategy;
      }
      if (currentStrategy == null) {
        currentStrategy = _strategy;
      }
      if (currentStrategy.SymbolLists.Contains(symbolList)) {
        _panelCommonSymbolLists_SymbolListEnableChanged(symbolList, false);
      }
      _multiEditSymbolListChanges = true;
    }

    /// <summary>
    /// Adds or removes the list from the current strategy and, in multi-strategy mode (Configure All),
    /// from every loaded strategy too.
    /// </summary>
    void _panelCommonSymbolLists_SymbolListEnableChanged(SymbolList symbolList, bool listEnabled) {
      btnOK.Enabled = true;
      PrepairedStrategy currentStrategy = _alertStrategy;
      if (currentStrategy == null) {
        currentStrategy = _topListStrategy;
      }
      if (currentStrategy == null && _strategy != null) {
        currentStrategy = _strategy;
      }
      _multiEditSymbolListChanges = true;
      // The disposition is read before any change because turning on a list while All is chosen
      // must switch the strategy and the combo box to Only.
      SymbolListDisposition currentDisposition = (SymbolListDisposition)cboSelectionCombo.SelectedValue;  //We need this to force common lists to change to "include". even though it is not actually showing up for some reason.   When we add a common list for the first time cboSelectinoCombo.SelectedValue is 0-->ALL when we need it to be switched to accomdate the new combobox where we exclude/include just one.
      if (listEnabled == true && currentStrategy.SymbolLists.Contains(symbolList) == false) {
        currentStrategy.SymbolLists.Add(symbolList);
      } else if (listEnabled == false && currentStrategy.SymbolLists.Contains(symbolList) == true) {
        currentStrategy.SymbolLists.Remove(symbolList);
      }

      //do it for all of them in the dropdown, whether checked or not
      if (_configurationType == ConfigurationType.MultiStrategy) {
        // Only lists already tracked for multi-select get their status set to All or None and the
        // change copied to every loaded strategy.
        if (_symbolListMultiSelectStatus.ContainsKey(symbolList)) {
          if (listEnabled == true) {
            _symbolListMultiSelectStatus[symbolList] = MultiSelectStatus.All;
            foreach (var strat in _loadedMultiStrategies) {
              if (strat.Value.SymbolLists.Contains(symbolList) == false) {  //Don't need to add this cuz already added.
                strat.Value.SymbolLists.Add(symbolList);
              }
            }
          } else {
            _symbolListMultiSelectStatus[symbolList] = MultiSelectStatus.None;
            foreach (var strat in _loadedMultiStrategies) {
              if (strat.Value.SymbolLists.Contains(symbolList) == true) {
                strat.Value.SymbolLists.Remove(symbolList);
              }
            }
          }
        }
      }
      if (listEnabled == true && currentDisposition == SymbolListDisposition.ALL) {
        currentStrategy.SymbolListDisposition = SymbolListDisposition.ONLY;
        cboSelectionCombo.SelectedValue = SymbolListDisposition.ONLY;
      }
      if (listEnabled == true) {
        // A newly enabled list is moved to the top of the tree, so it is selected too; a disabled
        // one is only highlighted.
        _tvSymbolList.HighlightAndSelectNode(symbolList);   //"Select" is because it just got moved to the top.
      } else {
        _tvSymbolList.HighlightNode(symbolList);
      }
    }

    /// <summary>
    /// Rebuilds the common set from the global codes; a code that finds no symbol list adds
    /// whatever FindSymbolList returns, and duplicates collapse in the set.
    /// </summary>
    void LoadCommonSymbolLists() {
      _commonSymbolLists.Clear();

      // Work Code needed to select the Common Symbol Lists
      foreach (String code in GuiEnvironment.CommonSymbolListCodes) {
        SymbolList symbolList = _configurationWindowManager.FindSymbolList(code);
        _commonSymbolLists.Add(symbolList);
      }
    }

    /// <summary>
    /// Item order is fixed: Help, Add, Show as Column, Sort By, Show Me. Each disable right after
    /// an Add targets the item just added, or index 1 for Add.
    /// </summary>
    void populateSearchListBoxContextMenu() {
      _listBoxSearchContext.Items.Add(XmlHelper.PropertyForCulture(XmlHelper.Node(_phrases, "HELP"), "TEXT", "***"), null, searchPopup);
      _listBoxSearchContext.Items.Add(XmlHelper.PropertyForCulture(XmlHelper.Node(_phrases, "ADD"), "TEXT", "***"), null, searchPopup);
      if (_isSingleStock == true) {
        _listBoxSearchContext.Items[1].Enabled = false;
      }
      if (_columnChooserMode == true) {
        // In column chooser mode the Add item is disabled.
        _listBoxSearchContext.Items[_listBoxSearchContext.Items.Count - 1].Enabled = false;
      }
      _listBoxSearchContext.Items.Add(XmlHelper.PropertyForCulture(XmlHelper.Node(_phrases, "SHOW_AS_COLUMN"), "TEXT", "***"), null, searchPopup);
      if (_dontShowColumns == true) {
        _listBoxSearchContext.Items[_listBoxSearchContext.Items.Count - 1].Enabled = false;
      }
      _listBoxSearchContext.Items.Add(XmlHelper.PropertyForCulture(XmlHelper.Node(_phrases, "SORT_BY"), "TEXT", "***"), null, searchPopup);
      if (_isSingleStock == true) {
        _listBoxSearchContext.Items[_listBoxSearchContext.Items.Count - 1].Enabled = false;
      }
      _listBoxSearchContext.Items.Add(XmlHelper.PropertyForCulture(XmlHelper.Node(_phrases, "SHOW_ME"), "TEXT", "***"), null, searchPopup);
      // Only the Show Me item gets an icon, the first image in the list.
      _listBoxSearchContext.Items[_listBoxSearchContext.Items.Count - 1].Image = cbtImageList.Images[0];
    }
  }
}
