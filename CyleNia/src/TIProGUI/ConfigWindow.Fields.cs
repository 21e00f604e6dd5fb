/*
 * Holds the working state and designer controls of a partial configuration form, and exposes the
 * results back to callers through properties. StrategyChanges is the merge point for a
 * multi-strategy edit: for each loaded strategy it writes the shared filter, exchange and
 * symbol-list changes into that strategy object and returns one config string per distinct config.
 * The MultiStrategies setter works the other way. It replaces the watcher list, drops every loaded
 * strategy and rebuilds them through LoadMultiStrategies, so assigning it resets any
 * multi-strategy work already loaded.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;
using CyleNia.ZenbeLio.Configuration;
using System.Xml;
using CyleNia.ZenbeLio;
using CyleNia.ZenbeLio.Interfaces;
using System.ComponentModel;
using System.Linq;

namespace CyleNia.TIProGUI
{
    public partial class ConfigWindow : Form
    {
        #region Fields
        private ConfigurationWindowManager _configurationWindowManager;
        private ConfigurationType _configurationType;
        private PrepairedStrategy _strategy;
        private AlertStrategy _alertStrategy;
        private TopListStrategy _topListStrategy;
        private bool _multiEditSymbolListChanges;
        private ImageCacheManager _imageCacheManager;
        private IConnectionMaster _connectionMaster;
        private int _displayBeginPopulate;
        private const int ICON_WIDTH = 40;
        private SymbolListsCacheManager _symbolListsCacheManager;
        private TreeNode _settingsNode;
        private ToolStripDropDown _symbolListTreeViewPopup;
        private int _nodeNameTally;
        private string _nodeName;
        private AlertStrategy _currentAlert;
        private TopListStrategy _currentTopList;
        private StrategyNode _selected;
        private List<XmlNode> _phrases;
        private List<XmlNode> _commonPhrases;
        private List<XmlNode> _phrasesMultiStrat;
        private List<XmlNode> _begAlerts;
        private List<XmlNode> _begFilters;
        private List<XmlNode> _singleStockFilters;
        private bool _needToInitializeFilterPanel;
        private bool _needToInitializeAlertPanel;
        private bool _needToInitializeSearchBox;
        private bool _configuringFromOutside;
        private bool _serverSortFromOutside;
        private string _outsideICode;
        /// <summary>
        /// Nullable so that "nothing was set from outside" stays distinct from an explicit 0; the
        /// min partner below works the same way.
        /// </summary>
        private double? _setFromOutsideMaxFilter;
        private double? _setFromOutsideMinFilter;
        private string _currentLanguage;
        private TreeNodeCollection _into;
        private const float DEFAULT_FONT_SIZE = 10f;
        private FontManager _fontManager;
        private string _selectedContextSearchItem;
        private ISendManager _sendManager;
        private bool _columnChooserMode;
        private bool _fromScratch;
        private bool _dontShowColumns;
        private bool _removeHeartBeatAlert;
        /// <summary>
        /// Static, so one value is shared by every ConfigWindow instance rather than held per
        /// window.
        /// </summary>
        private static Font _oldFont;
        private bool _loadingComplete;
        /// <summary>
        /// Readonly, so the reference is fixed once construction ends; the list's contents can
        /// still change.
        /// </summary>
        private readonly IList<IDisplayColumn> _extraColumns;
        private readonly bool _notAWindow;
        private bool _isSingleStock;
        private bool _usingOddsMaker;
        /// <summary>
        /// Volatile, so a write from one thread is seen by reads on another without a lock; it does
        /// not make a read-then-write step atomic.
        /// </summary>
        private volatile bool _imageUpdatePending;
        private TextBox _configureFromOutsideMinTextBox;
        private TextBox _configureFromOutsideMaxTextBox;
        private bool _strategiesLoaded;
        private FormWindowState _lastWindowsState;
        private ListBox _columnOrderListBoxSelected;
        #endregion Fields

        #region Controls
        private IContainer components;
        private Button btnOK;
        private Button btnCancel;
        private Button btnFlip;
        private ImageList strategyImageList;
        private ImageList columChooserImageList;
        private ImageList upDownImageList;
        private ImageList cbtImageList;
        private ToolTip toolTip1;
        private Panel pnlWait;
        private Label lblWait;
        private TabPage tabColumnOrder;
        private Button btnMoveLeftColumnOrder;
        private Button btnMoveRightColumnOrder;
        private Button btnMoveDownColumnOrder;
        private TabPage tabWindowName;
        private Label lblSummary;
        private Label lblWindowName;
        private Label lblChanges;
        private Panel pnlSummary;
        private FlowLayoutPanel pnlRecentChanges;
        private TextBox txtWindowName;
        private TabPage tabSort;
        private Button btnAddDefaultSort;
        private Button btnSortSeek;
        private ListBox lstSort;
        private Button btnSortShowAll;
        private Button btnSortHideUnused;
        private GroupBox groupRadio;
        private RadioButton rdoSmallest;
        private RadioButton rdoBiggest;
        private TabPage tabColumns;
        private TabPage tabSymbolList;
        private Button buttonAddListToCommon;
        private ComboBox cboSelectionCombo;
        private Button btnCreateNewList;
        private TextBox txtSingleSymbol;
        private TabPage tabExchange;
        private TabPage tabWindowsSpecificFilters;
        private Button btnAddDefaultFilter;
        private Button btnFilterSeek;
        private Button btnFilterShowAll;
        private Button btnFilterHideUnused;
        private Label lblMax;
        private Label lblMin;
        private Panel filtersPanel;
        private TabPage tabAlerts;
        private Button btnAddDefaultAlert;
        private Button btnSeek;
        private Button btnShowAll;
        private Button btnHideUnused;
        private Panel alertPanel;
        private TabPage tabSearch;
        private Button showMeButton;
        private Button btnSearchClearAll;
        private Button btnSortBy;
        private Button btnShowColumn;
        private Button btnFind;
        private Button btnHelp;
        private DelayTextBox txtSearchTerms;
        private ListBox lstSearchResults;
        private ComboBox cboSearchCategory;
        private TableLayoutPanel tableLayoutPanel1;
        private Label lblSearchCategory;
        private Label lblSearchTabTerms;
        private TabPage tabStrategy;
        private SplitContainer splitContainer1;
        private TreeView strategyTreeView;
        private CheckBox chkUseAdvancedConfig;
        private Button btnLoadSet;
        private RichTextBox testDescribeFiltersRichTextBox;
        private FlowLayoutPanel iconFlowLayoutPanel;
        private Label lblStrategyDescriptionLabel;
        private TabControl tabStrategies;
        private CheckBox chkSymbolListMultiChangeWarning;
        private Button btnAddDefaultColumn;
        private Button btnColumnSeek;
        private ListBox lstCurrentColumns;
        private ListBox lstAllColumns;
        private Button btnColumnShowAll;
        private Button btnColumnsHideUnused;
        private Label lblSelectedColumns;
        private Button btnDown;
        private Button btnUp;
        private Button btnAdd;
        private Button btnRemove;
        private Panel listBoxPanel1;
        private Button btnMoveUpColumnOrder;
        private Panel panelButtonContainer;
        private Button btnGPTHelp;
        #endregion Controls

        #region Properties
        public Dictionary<string, string> StrategyChanges
        {
            get
            {
                // A new dictionary is built on every read, but the strategy objects it is built
                // from are changed in place, so each read applies the shared changes to them
                // again.
                Dictionary<string, string> changedStrategies = new Dictionary<string, string>();
                
                // Each key carries its own Config string; that string, not the key object, becomes
                // the key of the returned dictionary.
                foreach (var key in _loadedMultiStrategies.Keys)
                {
                    string config = key.Config;

                    AlertStrategy strategy = _loadedMultiStrategies[key];

#region Filters
                    // Every min filter in the shared change set overwrites the same filter on each
                    // strategy (found by its code: each strategy was loaded with its own Filter
                    // objects); a filter left out of the change set keeps that strategy's own value.
                    var min_filters = _multiStrategyChanges.MinFilters;
                    foreach (KeyValuePair<Filter, string> min_filter in min_filters)
                    {
                        // When the strategy has no filter with a matching InternalCode, the change
                        // set's own Filter object becomes the key, so the filter is added to that
                        // strategy rather than skipped.
                        Filter filter = strategy.MinFilters.Keys.FirstOrDefault(f => f.InternalCode == min_filter.Key.InternalCode) ?? min_filter.Key;
                        string value = min_filter.Value;
                        strategy.MinFilters[filter] = value;
                    }
                    var max_filters = _multiStrategyChanges.MaxFilters;
                    foreach (KeyValuePair<Filter, string> max_filter in max_filters)
                    {
                        // Max filters follow the same rule as the min filters: they are matched by
                        // InternalCode, and the change set's Filter object is the fallback key.
                        Filter filter = strategy.MaxFilters.Keys.FirstOrDefault(f => f.InternalCode == max_filter.Key.InternalCode) ?? max_filter.Key;
                        string value = max_filter.Value;
                        strategy.MaxFilters[filter] = value;
                    }
#endregion Filters
#region Exchanges
                    // An exchange is added only if it is absent, so repeated reads or an exchange
                    // the strategy already has never create duplicates.
                    foreach (var addedExchanges in _multiExchangesToAdd)
                    {
                        if (!strategy.Exchanges.Contains(addedExchanges))
                        {
                            strategy.Exchanges.Add(addedExchanges);
                        }
                    }

                    // Removals run after additions, so an exchange listed in both sets ends up
                    // removed from the strategy.
                    foreach (var removedExchanges in _multiExchangesToRemove)
                    {
                        if (strategy.Exchanges.Contains(removedExchanges))
                        {
                            strategy.Exchanges.Remove(removedExchanges);
                        }
                    }
#endregion Exchanges
#region SymbolList
                    // With the multi-change box unchecked, the symbol-list settings are restored
                    // from the snapshot taken at load, which discards any symbol-list edit for
                    // every strategy.
                    if (!chkSymbolListMultiChangeWarning.Checked)
                    {
                        // The indexer throws if this key has no initial snapshot, so every loaded
                        // key needs a matching entry in the snapshot dictionary.
                        var orig_strategy = _loadedMultiStrategiesInitialSymbolList[key];
                        strategy.SingleSymbol = orig_strategy.SingleSymbol;
                        strategy.SymbolListDisposition = orig_strategy.SymbolListDisposition;
                        // This assigns the snapshot's SymbolLists reference itself, so the
                        // strategy and its snapshot then share that object.
                        strategy.SymbolLists = orig_strategy.SymbolLists;
                    }
                    else if (_multiEditSymbolListChanges)
                    {
                        // Only SingleSymbol and SymbolListDisposition are copied from the single
                        // edited strategy; each strategy keeps its own SymbolLists.
                        strategy.SingleSymbol = _strategy.SingleSymbol;
                        strategy.SymbolListDisposition = _strategy.SymbolListDisposition;
                    }
#endregion SymbolList

                    // The first key with a given Config wins. If two keys share config "A", both
                    // strategies are changed above, but only the first one's MakeConfigString
                    // result is returned.
                    if (!changedStrategies.ContainsKey(config))
                    {
                        changedStrategies.Add(config, strategy.MakeConfigString());
                    }
                }
                return changedStrategies;
            }
        }

        public AlertStrategy AlertStrategy => _alertStrategy;

        public TopListStrategy TopListStrategy => _topListStrategy;

        public PrepairedStrategy Strategy => this._strategy;

        /// <summary>
        /// The getter returns the live internal list, so a caller's changes to it act directly on
        /// this window's state.
        /// </summary>
        public List<MultiStrategy.DataWatcher> MultiStrategies
        {
            get
            {
                return this._multiStrategies;
            }
            set
            {
                // The list is cleared before anything is checked, so assigning null leaves it
                // empty rather than unchanged.
                List<MultiStrategy.DataWatcher> dataWatchers = value;
                this._multiStrategies.Clear();
                if (value != null)
                {
                    foreach (var dataWatcher in dataWatchers)
                    {
                        // Null watchers and watchers without a Config are dropped. For example,
                        // three entries where one has a null Config leave two in the list.
                        if (dataWatcher != null && dataWatcher.Config != null)
                        {
                            this._multiStrategies.Add(dataWatcher);
                        }
                    }
                }
                // Loaded strategies are always discarded, even for null, so strategies loaded
                // earlier never survive a reassignment.
                this._loadedMultiStrategies.Clear();
                if (value != null)
                {
                    // LoadMultiStrategies runs only for a non-null value, after the filtered list
                    // is in place, so it reads the watchers that passed the checks above.
                    LoadMultiStrategies();
                }
            }
        }

        /// <summary>
        /// Exposes the designer-created image list itself rather than a copy.
        /// </summary>
        public ImageList StrategyImageList
        {
            get
            {
                return strategyImageList;
            }
        }
        #endregion Properties

        /// <summary>
        /// Static, so a handler attaches at class level and is shared by every ConfigWindow
        /// instance rather than by one window.
        /// </summary>
        public static event ConfigWindow.ConfigEventHandler OnAdvancedConfigWinChanged;

    }
}
