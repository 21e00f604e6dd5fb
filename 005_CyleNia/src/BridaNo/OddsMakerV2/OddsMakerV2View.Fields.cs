using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Threading;
using CyleNia.TIProGUI.AlertV2;

namespace CyleNia.TIProGUI.OddsMakerV2
{
    /// <summary>
    /// The view's state and its code-built named parts: the field block the other pieces of this
    /// partial class use, the same fields the classic re-skin (OddsMakerClassicView) keeps.
    /// </summary>
    public partial class OddsMakerV2View
    {
        private OddsMakerV2Settings _s;
        private OmRunResult _run;
        private bool _syncing;
        private OmEquityResult _equity;
        private string _config;
        private string _resultTab;
        private OmQuantResult _quant;
        private OmPage _page;
        private bool _disposed;
        private WrapPanel _sizingBar;
        private BreakdownState _breakdown;
        private ScanState _scanState;
        private OmScanResult _scan;
        private ScrollViewer _resultScroll;
        internal Grid ResultsPage;
        private readonly List<Action> _syncers = new List<Action>();
        private StackPanel _statHost;
        private string _name;
        private string _symbolFilter;
        private DateTime? _dayFilter;
        internal StackPanel ProgressHost;
        private StackPanel _resultTabBar;
        internal StackPanel SetupHost;
        private string _progressNote;
        private Button _buyButton;
        private bool _buildingBody;
        internal TextBlock StatusText;
        private string _tab;
        private Button _sellButton;
        private DispatcherTimer _progressTimer;
        private readonly List<RadioButton> _pageButtons = new List<RadioButton>();
        private TextBlock _modeNote;
        private Button _changeStrategyButton;
        private StackPanel _tabBar;
        private readonly HashSet<int> _sliceRunning = new HashSet<int>();
        private TextBlock _scanStatusText;
        private readonly List<KeyValuePair<DependencyObject, OmFontScaler>> _scalers = new List<KeyValuePair<DependencyObject, OmFontScaler>>();
        private TextBlock _progressStats;
        private TextBlock _progressPercent;
        private readonly List<RadioButton> _modeButtons = new List<RadioButton>();
        private DispatcherTimer _toastTimer;
        private Border _tabBody;
        private TextBlock _strategyNameText;
        private TextBox _slippageBox;
        private TextBlock _sentenceText;
        private RadioButton _scopeOwn;
        private RadioButton _scopeAll;
        private double _scanProgress;
        private readonly HashSet<string> _replicationRunning = new HashSet<string>();
        private OmChart _progressChart;
        private TextBox _commissionBox;
        private Button _cancelButton;
        internal Grid DockLayer;
        private ColumnDefinition _winnersColumn;
        private readonly List<RadioButton> _themeButtons = new List<RadioButton>();
        private TextBlock _strategyNoteText;
        private readonly Dictionary<int, string> _sliceNotes = new Dictionary<int, string>();
        private readonly Dictionary<int, OmSliceCheck> _sliceChecks = new Dictionary<int, OmSliceCheck>();
        private readonly List<RadioButton> _sizingButtons = new List<RadioButton>();
        private bool _scopeOwnChoice;
        private bool _scanRunning;
        private ColumnDefinition _restColumn;
        private readonly Dictionary<string, string> _replicationFiles = new Dictionary<string, string>();
        private TextBlock _progressTitle;
        private double _progressEquity;
        private readonly List<OmFilterPicker> _pickers = new List<OmFilterPicker>();
        private ColumnDefinition _losersColumn;
        private List<OmFilterChoice> _filters;
        private string _exitAlertName;
        private readonly List<RadioButton> _basisButtons = new List<RadioButton>();
        internal StackPanel ThemeScopeBar;
        internal ScrollViewer SetupPage;
        internal StackPanel DockChoices;
        internal LinkChannelOverlay linkOverlay;
        private TextBox _sizeBox;
        private object _scanRun;
        private string _scanKey;
        private object _scanEquity;
        private System.Threading.CancellationTokenSource _scanCancel;
        private readonly Dictionary<string, OmReplication> _replications = new Dictionary<string, OmReplication>();
        private bool _progressDirty;
        private readonly List<double> _progressCurve = new List<double>();
        private TextBox _equityBox;
        internal Border ToastBorder;
        internal Grid ProgressPage;
        internal Button MoreSaveCsvButton;
        internal Button MoreCopyButton;
        internal TextBlock ToastText;
        internal TextBlock ThemeHint;
        internal StackPanel ThemeBar;
        internal StackPanel PageBar;
        internal Button MoreSaveDefaultButton;
        internal Button MoreSaveAsButton;
        internal Button MoreLoadButton;
        internal Button MoreLinkButton;
        internal Button MoreDuplicateButton;
        internal Button MoreDockButton;
        internal Button MoreButton;
        internal StackPanel ModeBar;
        internal TextBlock DockStatus;
    }
}
