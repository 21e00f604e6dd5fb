using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using System.Xml;
using CyleNia.TIProGUI.AlertV2;
using CyleNia.TIProGUI.EocV2;
using CyleNia.TIProGUI.MarketExplorerV2;
using CyleNia.TIProGUI.MultiStrategyV2;
using CyleNia.TIProGUI.PriceAlertsV2;
using CyleNia.TIProGUI.SingleStockV2;
using CyleNia.TIProGUI.SymbolListEditorV2;
using CyleNia.TIProGUI.TopListV2;
using CyleNia.TIProGUI.WatchlistV2;
using CyleNia.XML;

namespace CyleNia.TIProGUI
{
    /// <summary>
    /// The main window in layouts (FORM_TYPE MAIN_FORM, restored before every other window),
    /// its New menu of every registered window type, and the Windows menu's close commands.
    /// </summary>
    public partial class MainForm : ISaveLayout
    {
        public const string FORM_TYPE = "MAIN_FORM";
        private const string DOCK_PANEL_FORM = "DOCK_PANEL_FORM";

        private static readonly WindowIconCache _windowIconCache = new WindowIconCache(FORM_TYPE);
        public WindowIconCache WindowIconCache { get { return _windowIconCache; } }

        /// <summary>The main window is never closed by Close All.</summary>
        public bool Pinned { get { return true; } set { } }

        public void SaveLayout(XmlNode parent)
        {
            LayoutManager.SaveBase(parent, this, FORM_TYPE);
        }

        /// <summary>
        /// A layout moves the one main window back to where it was saved; windows restored
        /// after it keep their place relative to it.
        /// </summary>
        public static void RegisterLayout()
        {
            LayoutManager.Instance().AddRestoreRule(FORM_TYPE, (XmlNode description, bool ignorePosition, bool cascadePosition, bool dockPanelMode, string mainDockPanelName, string mainDockPanelTitle, string dockPanelID) =>
            {
                MainForm mainForm = GuiEnvironment.MAIN_FORM_OBJECT as MainForm;
                if (null == mainForm || mainForm.IsDisposed)
                    return;
                XmlNode baseNode = XmlHelper.Node(description, "BASE");
                GuiEnvironment.newMainWindowLeft = XmlHelper.Property(baseNode, "Left", mainForm.Left);
                GuiEnvironment.newMainWindowTop = XmlHelper.Property(baseNode, "Top", mainForm.Top);
                if (GuiEnvironment.openRelativeToMainWindow)
                    return;
                LayoutManager.RestoreBase(description, mainForm, ignorePosition, false);
            });
        }

        /// <summary>
        /// One item per registered window type: "ALERT_WINDOW_V2" is "Alert Window v2". Classic
        /// types go under Classic. The Next-Gen race and the Welcome screen have items of their
        /// own.
        /// </summary>
        partial void FillNewMenu()
        {
            ToolStripMenuItem classic = new ToolStripMenuItem(ToolbarV2.ToolbarNewMenu.ClassicGroupText) { Name = "classicToolStripMenuItem" };
            int at = newToolStripMenuItem.DropDownItems.IndexOf(upgradeNowSeperatorToolStripMenuItem);
            foreach (string formType in LayoutManager.Instance().RestoreRuleTypes.OrderBy(t => t).ToList())
            {
                // LIMIT_ALERTS is no window: its rule imports shared price alerts from a layout.
                if (formType == FORM_TYPE || formType == DOCK_PANEL_FORM || formType == "LIMIT_ALERTS")
                    continue;
                ToolStripMenuItem item;
                if (formType == "NEXTGEN_STOCK_RACE_WINDOW")
                    item = newNextGenStockRaceToolStripMenuItem;
                else if (formType == "WELCOME_SCREEN_V2")
                    item = welcomeScreenToolStripMenuItem;
                else
                {
                    item = new ToolStripMenuItem(MenuText(formType));
                    if (formType.EndsWith("_V2"))
                        newToolStripMenuItem.DropDownItems.Insert(at++, item);
                    else
                        classic.DropDownItems.Add(item);
                }
                item.Visible = true;
                string type = formType;
                item.Click += delegate { OpenNew(type); };
            }
            // Dock windows have no restore rule of their own: a new one is an empty dock group.
            ToolStripMenuItem dock = new ToolStripMenuItem("New Docked Window v2") { Name = "newDockedWindowV2ToolStripMenuItem" };
            dock.Click += delegate { NewDock(DockLook.Modern); };
            newToolStripMenuItem.DropDownItems.Insert(at++, dock);
            ToolStripMenuItem classicDock = new ToolStripMenuItem("New Docked Window") { Name = "newDockedWindowToolStripMenuItem" };
            classicDock.Click += delegate { NewDock(DockLook.Classic); };
            classic.DropDownItems.Add(classicDock);
            if (classic.DropDownItems.Count > 0)
                newToolStripMenuItem.DropDownItems.Insert(at, classic);
        }

        public static string MenuText(string formType)
        {
            string words = CultureInfo.InvariantCulture.TextInfo.ToTitleCase(formType.ToLowerInvariant().Replace('_', ' '));
            return words.EndsWith(" V2") ? words.Substring(0, words.Length - 3) + " v2" : words;
        }

        /// <summary>
        /// The file each window's Save As Default writes in the layout directory, by window type.
        /// </summary>
        private static readonly Dictionary<string, string> DefaultFiles = new Dictionary<string, string>
        {
            { "ALERT_WINDOW", "DEFAULT_ALERT.WTI" },
            { "TOP_LIST_WINDOW", "DEFAULT_TOPLIST.WTI" },
            { "MULTI_STRATEGY_WINDOW", "DEFAULT_MULTI.WTI" },
            { "REAL_TIME_STOCK_RACE_WINDOW", "DEFAULT_REAL_TIME_STOCK_RACE.WTI" },
            { "LIMIT_ALERTS_FORM", "DEFAULT_LIMITALERTS.WTI" },
            { "CHART", "DEFAULT_CHART.WTI" },
            { "COMPARE_COUNT_WINDOW", "DEFAULT_CompareCount.WTI" },
            { "SINGLE_STOCK_WINDOW", "DEFAULT_SINGLE_STOCK.WTI" },
            { AlertWindowV2.FORM_TYPE, AlertWindowV2.DefaultFileName },
            { TopListWindowV2.FORM_TYPE, TopListWindowV2.DefaultFileName },
            { MultiStrategyWindowV2.FORM_TYPE, MultiStrategyWindowV2.DefaultFileName },
            { PriceAlertsWindowV2.FORM_TYPE, PriceAlertsWindowV2.DefaultFileName },
            { SymbolListEditorWindowV2.FORM_TYPE, SymbolListEditorWindowV2.DefaultFileName },
            { EocWindowV2.FORM_TYPE, EocWindowV2.DefaultFileName },
            { MarketExplorerWindowV2.FORM_TYPE, MarketExplorerWindowV2.DefaultFileName },
            { WatchlistWindowV2.FORM_TYPE, WatchlistWindowV2.DefaultFileName },
            { "SINGLE_STOCK_WINDOW_V2", SingleStockWindowV2.DefaultFileName }
        };

        /// <summary>
        /// Opens a new window of the type as the windows open new ones: from the user's default file
        /// in the layout directory, else the shared default under ProductIdentity.SharedDefaultsRoot,
        /// else from a description with only its FORM_TYPE; its rule places it where new windows open.
        /// </summary>
        public void OpenNew(string formType)
        {
            LayoutManager layoutManager = LayoutManager.Instance();
            XmlNode all = null;
            string fileName;
            if (DefaultFiles.TryGetValue(formType, out fileName))
            {
                string mine = layoutManager.Directory + "\\" + fileName;
                string shared = ProductIdentity.Current.SharedDefaultsRoot + "\\" + GuiEnvironment.AppNameInternal + "\\" + fileName;
                if (File.Exists(mine))
                    all = layoutManager.GetXmlFromFile(mine);
                else if (File.Exists(shared))
                    all = layoutManager.GetXmlFromFile(shared);
            }
            if (null == all)
            {
                XmlDocument document = new XmlDocument();
                all = document.CreateElement("LAYOUT");
                document.AppendChild(all);
                XmlHelper.SetProperty(XmlHelper.NewNode(all, "WINDOW"), LayoutManager.FORM_TYPE, formType);
            }
            GuiEnvironment.CLICKED_MAIN_FORM_MENU = true;
            try
            {
                layoutManager.Restore(all, false, false, GuiEnvironment.openInDockWindow, MainDockPanelName, MainDockPanelTitle, -200);
            }
            catch (Exception e)
            {
                GuiEnvironment.LogMessage("MainForm: a new " + formType + " could not be opened: " + e.Message);
            }
            finally
            {
                GuiEnvironment.CLICKED_MAIN_FORM_MENU = false;
            }
        }

        private void NewDock(DockLook look)
        {
            try
            {
                LayoutManager.Instance().CreateDockPanelForm(MainDockPanelName, MainDockPanelTitle, look);
            }
            catch (Exception e)
            {
                GuiEnvironment.LogMessage("MainForm: a new dock window could not be opened: " + e);
            }
        }

        partial void SetUpWindowsMenu()
        {
            closeAllUnpinnedToolStripMenuItem.Click += delegate { CloseAll(false); };
            closeAllPinnedToolStripMenuItem.Click += delegate { CloseAll(true); };
        }

        /// <summary>
        /// Closes the saved windows that are (or are not) pinned, docks included (by their own
        /// Pinned, with the windows docked in them); a docked window closes with its tab. The main
        /// window stays.
        /// </summary>
        private void CloseAll(bool pinned)
        {
            foreach (Form form in Application.OpenForms.Cast<Form>().ToList())
            {
                bool? formPinned = form is ISaveLayout ? ((ISaveLayout)form).Pinned : (form as MainDockForm)?.Pinned;
                if (form == this || form.IsDisposed || formPinned != pinned)
                    continue;
                WindowDocumentDock tab = form.ParentForm as WindowDocumentDock;
                if (null != tab)
                    tab.DockHandler.Close();
                else
                    form.Close();
            }
        }
    }
}
