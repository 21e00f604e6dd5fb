/*
 * A dockable window that shows the performance monitor view for the service's reports. Open and
 * FindOpen keep one live instance, reusing it instead of creating another. The window subscribes
 * to PerformanceMonitorService.Updated while open, renders each report and sets a caption note
 * unless the level is Good. It saves and restores its layout under FORM_TYPE through the layout
 * manager. Symbol linking is implemented only as a disabled no-op.
 */
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using System.Xml;
using CyleNia.TIProGUI.AlertV2;
using CyleNia.TIProGUI.ModernTheme;

namespace CyleNia.TIProGUI.PerformanceMonitorV2
{
    public sealed class PerformanceMonitorWindowV2 : DockableWindowV2, IAcceptSymbolLinking
    {
        public const string FORM_TYPE = "PERFORMANCE_MONITOR_V2";

        public const string WindowTitle = "Performance Monitor";

        public static readonly WindowIconCache MonitorIcon = new WindowIconCache("PERFORMANCE_MONITOR");

        private readonly PerformanceMonitorView _view;

        private string _linkChannel = SymbolLinkChannels.DefaultLinkChannel;

        protected override Size DefaultClientSize => new Size(480, 760);

        protected override string LinkChannel
        {
            get => _linkChannel;
            set => _linkChannel = value;
        }

        protected override System.Windows.Media.Geometry FrameGlyph => ModernIcons.Get("Mc.Icon.Monitor");

        public PerformanceMonitorWindowV2()
        {
            Name = "PerformanceMonitorWindowV2";
            ClientSize = ScaledDefaultClientSize;
            MinimumSize = FloatingMinimumSize;
            _view = new PerformanceMonitorView();
            BackColor = _view.BackgroundColor;
            // Keeps the form background in step with the view when the view's colours change.
            _view.ColorsChanged += () => BackColor = _view.BackgroundColor;
            Controls.Add(HostInFrame(_view));
            MonitorIcon.SetIcon(this, false);
            SetOwnName(WindowTitle);
            SetSnapToGrid(GuiEnvironment.SnapToGrid);
            // The window subscribes first and then shows the latest report, so it starts with data
            // instead of waiting for the next update.
            PerformanceMonitorService.Updated += OnUpdated;
            ShowReport(PerformanceMonitorService.Latest);
        }

        /// <summary>
        /// Only the first open form of this type that is not disposed counts.
        /// </summary>
        public static PerformanceMonitorWindowV2 FindOpen()
        {
            return Application.OpenForms.OfType<PerformanceMonitorWindowV2>().FirstOrDefault(f => !f.IsDisposed);
        }

        /// <summary>
        /// A live window is brought forward instead of opened twice. A new window in dock mode is
        /// docked and not positioned; otherwise it gets the standard opening position.
        /// </summary>
        public static void Open(string dockName, string dockTitle)
        {
            var open = FindOpen();
            if (open != null)
            {
                open.ShowForUse();
                return;
            }
            var form = new PerformanceMonitorWindowV2();
            if (GuiEnvironment.openInDockWindow)
            {
                form.DockOnOpening(dockName, dockTitle);
                return;
            }
            GuiEnvironment.SetWindowOpeningPosition(form, null);
            form.Show();
        }

        /// <summary>
        /// Restores a minimized window before showing it, so the call works from any state except
        /// disposed.
        /// </summary>
        public void ShowForUse()
        {
            if (IsDisposed)
            {
                return;
            }
            if (WindowState == FormWindowState.Minimized)
            {
                WindowState = FormWindowState.Normal;
            }
            this.Visible = true;
            Show();
            BringToFront();
        }

        private void OnUpdated(PerformanceReport report)
        {
            if (IsDisposed || Disposing)
            {
                return;
            }
            ShowReport(report);
        }

        private void ShowReport(PerformanceReport report)
        {
            _view.Render(report);
            // A blank note for a missing or Good report clears the caption. Otherwise it shows the
            // word for the worst level.
            SetCaptionNote(report == null || report.Worst == PerformanceLevel.Good ? "" : PerformanceText.Word(report.Worst));
        }

        /// <summary>
        /// Unsubscribing from the static event here stops updates reaching a closed form.
        /// </summary>
        protected override void OnFormClosed(FormClosedEventArgs e)
        {
            PerformanceMonitorService.Updated -= OnUpdated;
            _view.Dispose();
            base.OnFormClosed(e);
        }

        /// <summary>
        /// Incoming symbols are ignored and the current symbol is always "", so this window neither
        /// drives nor follows links.
        /// </summary>
        void IAcceptSymbolLinking.ChangeSymbol(string symbol, CyleNia.MiscSupport.RowData rowData, string sourceWindow)
        {
        }

        string IAcceptSymbolLinking.CurrentSymbol()
        {
            return "";
        }

        string IAcceptSymbolLinking.LinkChannel
        {
            get => _linkChannel;
            set => _linkChannel = value;
        }

        /// <summary>
        /// Always reports false; assigned values are discarded.
        /// </summary>
        bool IAcceptSymbolLinking.LinkEnabled
        {
            get => false;
            set => _ = value;
        }

        public override WindowIconCache WindowIconCache => MonitorIcon;

        public override void SaveLayout(XmlNode parent)
        {
            LayoutManager.SaveBase(parent, this, FORM_TYPE, ActualSize, null);
        }

        public void Restore(XmlNode description, bool ignorePosition, bool cascadePosition, bool dockPanelMode = false, string mainDockPanelName = "", string mainDockPanelTitle = "", string dockPanelID = "")
        {
            LayoutManager.RestoreBase(description, this, ignorePosition, cascadePosition, null, false, dockPanelMode: dockPanelMode, mainDockPanelName: mainDockPanelName, mainDockPanelTitle: mainDockPanelTitle, dockPanelID: dockPanelID);
        }

        /// <summary>
        /// Registers the rule that rebuilds this window when a saved layout names FORM_TYPE.
        /// </summary>
        public static void RegisterLayout()
        {
            LayoutManager.Instance().AddRestoreRule(FORM_TYPE, delegate (XmlNode description, bool ignorePosition, bool cascadePosition, bool dockPanelMode, string mainDockPanelName, string mainDockPanelTitle, string dockPanelID)
            {
                var window = new PerformanceMonitorWindowV2();
                window.Restore(description, ignorePosition, cascadePosition, dockPanelMode, mainDockPanelName, mainDockPanelTitle, dockPanelID);
                // When the restore was started from the main menu, the one-shot flag is cleared
                // and the window is placed at the standard opening position instead of the saved
                // one.
                if (GuiEnvironment.CLICKED_MAIN_FORM_MENU)
                {
                    GuiEnvironment.CLICKED_MAIN_FORM_MENU = false;
                    GuiEnvironment.SetWindowOpeningPosition(window, null);
                }
            });
        }
    }
}
