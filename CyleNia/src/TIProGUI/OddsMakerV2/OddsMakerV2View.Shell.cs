using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using CyleNia.TIProGUI.AlertV2;
using CyleNia.TIProGUI.ModernTheme;

namespace CyleNia.TIProGUI.OddsMakerV2
{
    /// <summary>
    /// Construction: the named shell comes from OddsMakerV2View.xaml; the settings start at their
    /// defaults (the window hands its own in through ApplySettings), the clocks and the shared
    /// stores are wired, and the toolbar, More pop-up, layout bar, setup and progress pages are built.
    /// </summary>
    public partial class OddsMakerV2View
    {
        public OddsMakerV2View()
        {
            InitializeComponent();
            Resources.MergedDictionaries.Add(new ModernControlStyles());
            _s = OddsMakerV2Settings.Defaults();
            // No strategy yet; the texts the pieces read start empty rather than null.
            _config = _name = _exitAlertName = _symbolFilter = _progressNote = "";
            _autoLeft = _pastSearch = _linkError = _linkText = "";
            _scanState = new ScanState();
            _toastTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(4) };
            _toastTimer.Tick += ToastTimer_Tick;
            _progressTimer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(250) };

            // The link overlay covers the whole view, over the pages and the header.
            linkOverlay = new LinkChannelOverlay { Visibility = Visibility.Collapsed };
            Grid.SetRowSpan(linkOverlay, 3);
            ((Grid)Content).Children.Add(linkOverlay);
            DockCancelButton.Click += DockCancel_Click;

            Loaded += OnLoaded;
            Unloaded += OnUnloaded;
            // Dispose undoes these three.
            OmRecentStore.Changed += OnRecentChanged;
            ModernThemeService.Changed += OnThemeChanged;
            ModernFontService.Changed += OnFontChanged;

            BuildToolbar();
            BuildMore();
            BuildLayout();
            BuildSetup();
            BuildProgress();
            RefreshRecentMenu();
            ShowPage(OmPage.Setup);
        }
    }
}
