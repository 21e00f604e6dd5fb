using System;
using System.Diagnostics;
using System.Drawing;
using System.Windows.Forms;
using CyleNia.Extensions;
using CyleNia.ZenbeLio.Interfaces;

namespace CyleNia.TIProGUI
{
    /// <summary>
    /// The main window: a menu bar across the top of the screen (New, Tools, Windows, Help) and a
    /// status strip with the connection lamp and the index tiles. Every other window opens from
    /// its New menu or from a layout. Extensions reach it as their IMainProgram.
    ///
    /// The parts that need the layout manager, the connection lamp and the index tiles are in
    /// partial files of their own (MainForm.Layout.cs, MainForm.Panels.cs).
    /// </summary>
    public partial class MainForm : Form, IMainProgram
    {
        public const string FORM_NAME = "MainForm";
        public const string DEFAULT_DOCK_NAME = "MainDockForm";
        public const string DEFAULT_DOCK_TITLE = "CyleNia Pro Dock";

        private MenuStrip menuStrip1;
        private ToolStripMenuItem fileToolStripMenuItem;
        private ToolStripMenuItem loadFromCloudToolStripMenuItem;
        private ToolStripMenuItem newToolStripMenuItem;
        private ToolStripMenuItem newNextGenStockRaceToolStripMenuItem;
        private ToolStripMenuItem welcomeScreenToolStripMenuItem;
        private ToolStripSeparator upgradeNowSeperatorToolStripMenuItem;
        private ToolStripMenuItem upgradeNowToolStripMenuItem;
        private ToolStripMenuItem toolsToolStripMenuItem;
        private ToolStripMenuItem optionsToolStripMenuItem;
        private ToolStripMenuItem windowsToolStripMenuItem;
        private ToolStripMenuItem closeAllUnpinnedToolStripMenuItem;
        private ToolStripMenuItem closeAllPinnedToolStripMenuItem;
        private ToolStripMenuItem helpToolStripMenuItem;
        private ToolStripMenuItem exitToolStripMenuItem;
        private StatusStrip statusStrip1;

        public MainForm()
        {
            InitializeComponent();
            Icon = GuiEnvironment.Icon;
            Text = GuiEnvironment.AppNameInternal;
            GuiEnvironment.MAIN_FORM_OBJECT = this;
            LocationChanged += delegate { KeepPositionCurrent(); };
            GuiEnvironment.OpenNextGenStockRace = () => newNextGenStockRaceToolStripMenuItem.PerformClick();
            AddTickPanel();
            AddIndexPanels();
            SetUpWindowsMenu();
            // The window types register their layout rules after this window exists, so the
            // New menu is filled when it is first shown.
            Load += delegate { FillNewMenu(); };
        }

        private void InitializeComponent()
        {
            menuStrip1 = new MenuStrip { Name = "menuStrip1", Dock = DockStyle.Top };
            newToolStripMenuItem = new ToolStripMenuItem("&New") { Name = "newToolStripMenuItem" };
            newNextGenStockRaceToolStripMenuItem = new ToolStripMenuItem("Real-time Stockrace v2") { Name = "newNextGenStockRaceToolStripMenuItem", Visible = false };
            welcomeScreenToolStripMenuItem = new ToolStripMenuItem("Welcome Screen...") { Name = "welcomeScreenToolStripMenuItem", Visible = false };
            upgradeNowSeperatorToolStripMenuItem = new ToolStripSeparator { Name = "upgradeNowSeperatorToolStripMenuItem" };
            upgradeNowToolStripMenuItem = new ToolStripMenuItem("Upgrade Now!") { Name = "upgradeNowToolStripMenuItem" };
            upgradeNowToolStripMenuItem.Click += delegate { OpenLink(GuiEnvironment.PricingLink); };
            newToolStripMenuItem.DropDownItems.AddRange(new ToolStripItem[] {
                welcomeScreenToolStripMenuItem, newNextGenStockRaceToolStripMenuItem,
                upgradeNowSeperatorToolStripMenuItem, upgradeNowToolStripMenuItem });

            toolsToolStripMenuItem = new ToolStripMenuItem("&Tools") { Name = "toolsToolStripMenuItem" };
            optionsToolStripMenuItem = new ToolStripMenuItem("Options...") { Name = "optionsToolStripMenuItem" };
            optionsToolStripMenuItem.Click += delegate { OpenOptions(); };
            toolsToolStripMenuItem.DropDownItems.Add(optionsToolStripMenuItem);

            windowsToolStripMenuItem = new ToolStripMenuItem("&Windows") { Name = "windowsToolStripMenuItem" };
            closeAllUnpinnedToolStripMenuItem = new ToolStripMenuItem("Close All Unpinned Windows") { Name = "closeAllUnpinnedToolStripMenuItem" };
            closeAllPinnedToolStripMenuItem = new ToolStripMenuItem("Close All Pinned Windows") { Name = "closeAllPinnedToolStripMenuItem" };
            windowsToolStripMenuItem.DropDownItems.AddRange(new ToolStripItem[] { closeAllUnpinnedToolStripMenuItem, closeAllPinnedToolStripMenuItem });

            helpToolStripMenuItem = new ToolStripMenuItem("&Help") { Name = "helpToolStripMenuItem" };
            exitToolStripMenuItem = new ToolStripMenuItem("E&xit") { Name = "exitToolStripMenuItem" };
            exitToolStripMenuItem.Click += delegate { Close(); };
            helpToolStripMenuItem.DropDownItems.Add(exitToolStripMenuItem);

            // File > Load from Cloud, where the collaborate card sends a cloud link.
            fileToolStripMenuItem = new ToolStripMenuItem("&File") { Name = "fileToolStripMenuItem" };
            loadFromCloudToolStripMenuItem = new ToolStripMenuItem("Load from Cloud...") { Name = "loadFromCloudToolStripMenuItem" };
            loadFromCloudToolStripMenuItem.Click += delegate { LoadFromCloud(); };
            fileToolStripMenuItem.DropDownItems.Add(loadFromCloudToolStripMenuItem);

            menuStrip1.Items.AddRange(new ToolStripItem[] { fileToolStripMenuItem, newToolStripMenuItem, toolsToolStripMenuItem, windowsToolStripMenuItem, helpToolStripMenuItem });

            statusStrip1 = new StatusStrip { Name = "statusStrip1", Dock = DockStyle.Bottom, SizingGrip = false };

            SuspendLayout();
            Name = FORM_NAME;
            AutoScaleMode = AutoScaleMode.Font;
            StartPosition = FormStartPosition.Manual;
            Rectangle area = Screen.PrimaryScreen.WorkingArea;
            Bounds = new Rectangle(area.Left, area.Top, Math.Min(area.Width, 1100), 90);
            MainMenuStrip = menuStrip1;
            Controls.Add(statusStrip1);
            Controls.Add(menuStrip1);
            ResumeLayout(false);
            PerformLayout();
        }

        /// <summary>The menu bar, for the toolbar that can be laid over it.</summary>
        public MenuStrip MenuStrip { get { return menuStrip1; } }
        public ToolStripMenuItem ToolsMenu { get { return toolsToolStripMenuItem; } }
        public StatusStrip StatusStrip { get { return statusStrip1; } }

        /// <summary>
        /// LayoutManager moves restored windows by how far the main window moved since the
        /// layout was saved.
        /// </summary>
        private void KeepPositionCurrent()
        {
            if (WindowState != FormWindowState.Normal)
                return;
            GuiEnvironment.currentMainWindowLeft = Left;
            GuiEnvironment.currentMainWindowTop = Top;
        }

        /// <summary>The v2 Load from Cloud window (WPF: where WPF is missing, this is logged).</summary>
        internal void LoadFromCloud()
        {
            try
            {
                ShowLoadFromCloud();
            }
            catch (Exception e)
            {
                GuiEnvironment.LogMessage("MainForm: Load from Cloud could not be opened: " + e.Message);
            }
        }

        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        private void ShowLoadFromCloud()
        {
            LoadFromCloudV2.LoadFromCloudWindowV2.DoIt(ConnectionMaster.SendManager, owner: this);
        }

        /// <summary>The v2 Options dialog over the program's settings (WPF: where WPF is missing, this is logged).</summary>
        private void OpenOptions()
        {
            try
            {
                ShowOptions();
            }
            catch (Exception e)
            {
                GuiEnvironment.LogMessage("MainForm: Options could not be opened: " + e.Message);
            }
        }

        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        private void ShowOptions()
        {
            OptionsV2.OptionsWindowV2.DoIt(new OptionsV2.OptionsWorld(), this);
        }

        private static void OpenLink(string link)
        {
            if (string.IsNullOrEmpty(link))
                return;
            try { Process.Start(link); }
            catch (Exception e) { GuiEnvironment.LogMessage("MainForm: could not open " + link + ": " + e.Message); }
        }

        partial void AddTickPanel();
        partial void AddIndexPanels();
        partial void FillNewMenu();
        partial void SetUpWindowsMenu();

        #region IMainProgram
        /// <summary>
        /// Extension windows (Brokerage Plus, the Money Machine) go into the New menu, above
        /// the upgrade item.
        /// </summary>
        public ToolStripMenuItem AddToToolsMenu(string text, Action action)
        {
            ToolStripMenuItem item = new ToolStripMenuItem(text);
            item.Click += delegate { GuiEnvironment.CLICKED_MAIN_FORM_MENU = true; action(); };
            newToolStripMenuItem.DropDownItems.Insert(newToolStripMenuItem.DropDownItems.IndexOf(upgradeNowSeperatorToolStripMenuItem), item);
            return item;
        }

        public ToolStripItem AddToRealToolsMenu(string text, Action action)
        {
            ToolStripMenuItem item = new ToolStripMenuItem(text);
            item.Click += delegate { action(); };
            toolsToolStripMenuItem.DropDownItems.Add(item);
            return item;
        }

        /// <summary>
        /// The Brokerage Plus panel on the menu bar (open Brokerage Plus, or connect it to
        /// simulated trading); the New menu's Brokerage Panel item shows or hides it.
        /// </summary>
        public void AddPanelToToolBar(Action showBrokerage, Action connectSimulated)
        {
            // In the bar's colour: Mono draws a transparent panel over a copy of the bar's items.
            // In the bar's font, which the host would give it only later: measured in the default
            // font the panel and its fixed-size host came out too narrow for Sim, and Mono's strip
            // placed the host by that width but drew it wider, past the bar's right end.
            BrokeragePlusStartPanel panel = new BrokeragePlusStartPanel(showBrokerage, connectSimulated) { BackColor = menuStrip1.BackColor, Font = menuStrip1.Font };
            ToolStripControlHost host = new ToolStripControlHost(panel) { Name = "brokeragePlusStartPanelHost", Alignment = ToolStripItemAlignment.Right, AutoSize = false, Size = panel.PreferredSize };
            menuStrip1.Items.Add(host);
            ToolStripMenuItem toggle = new ToolStripMenuItem(ToolbarV2.ToolbarNewMenu.BrokeragePanelText) { Name = "brokeragePanelToolStripMenuItem", Checked = true, CheckOnClick = true };
            toggle.CheckedChanged += delegate { host.Visible = toggle.Checked; };
            newToolStripMenuItem.DropDownItems.Insert(newToolStripMenuItem.DropDownItems.IndexOf(upgradeNowSeperatorToolStripMenuItem), toggle);
        }

        public void AddMonitorControl(Control control)
        {
            if (null == control)
                return;
            // Sized by hand as the read-out changes: Mono's strip does not size a hosted control.
            ToolStripControlHost host = new ToolStripControlHost(control) { Alignment = ToolStripItemAlignment.Right, AutoSize = false, Size = control.PreferredSize };
            control.TextChanged += delegate { host.Size = control.PreferredSize; };
            statusStrip1.Items.Add(host);
        }

        public string AppNameInternal { get { return GuiEnvironment.AppNameInternal; } }

        public IConnectionMaster ConnectionMaster { get { return GuiEnvironment.FindConnectionMaster(""); } }

        public string MainDockPanelName { get { return DEFAULT_DOCK_NAME; } }

        public string MainDockPanelTitle { get { return DEFAULT_DOCK_TITLE; } }
        #endregion
    }
}
