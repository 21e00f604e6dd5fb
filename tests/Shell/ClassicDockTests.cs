using System.Linq;
using System.Windows.Forms;
using CyleNia.Tests.Alerts;
using CyleNia.Tests.Lists;
using CyleNia.TIProGUI;
using Xunit;

namespace CyleNia.Tests.Shell
{
    [Collection("WinForms")]
    public class ClassicDockTests
    {
        private static ToolStripMenuItem Find(ToolStripItemCollection items, string name)
        {
            return items.Find(name, false).OfType<ToolStripMenuItem>().Single();
        }

        // Opens a dock from New > Classic > New Docked Window with an alert window docked in it
        // as a layout docks one, runs the check (handed the dock count from before the click) and
        // takes the dock out of the layout again.
        private static void WithANewClassicDockHoldingAnAlertWindow(System.Action<MainForm, MainDockForm, AlertForm, int> check)
        {
            LayoutManager layout = LayoutManager.Instance();
            MainDockForm dock = null;
            using (RunningStandIn standIn = new RunningStandIn())
            using (MainForm main = new MainForm())
            using (AlertForm alert = new AlertForm(standIn.Master, "form=1&show0=D_Symbol&col_ver=1&WN=Everything"))
            {
                try
                {
                    main.Show();
                    ToolStripMenuItem classic = Find(Find(main.MenuStrip.Items, "newToolStripMenuItem").DropDownItems, "classicToolStripMenuItem");
                    int before = layout.MainDockFormList.Count;
                    Find(classic.DropDownItems, "newDockedWindowToolStripMenuItem").PerformClick();
                    dock = layout.MainDockFormList.Last();
                    layout.DockPanelFormFocused = dock;
                    LayoutManager.AddFormToDockPanelForm(alert, alert.Name, dock.Name, dock.Text, "");
                    check(main, dock, alert, before);
                }
                finally
                {
                    layout.DockPanelFormFocused = null;
                    if (null != dock)
                    {
                        layout.MainDockFormList.Remove(dock);
                        dock.Dispose();
                    }
                    GuiEnvironment.MAIN_FORM_OBJECT = null;
                    GuiEnvironment.OpenNextGenStockRace = null;
                }
            }
        }

        // New > Classic > New Docked Window opens the classic dock under Mono (its Win32 system
        // menu is left to Windows), a classic window docks in it as a layout docks one, and the
        // dock's own commands (Pinned) go on working.
        [Fact]
        public void ClassicDockOpensFromTheNewMenuAndHoldsAClassicWindow()
        {
            WithANewClassicDockHoldingAnAlertWindow((main, dock, alert, before) =>
            {
                Assert.Equal(before + 1, LayoutManager.Instance().MainDockFormList.Count);
                Assert.Equal(DockLook.Classic, dock.Look);
                dock.Pinned = true;
                Pump.Until(() => false, 1);
                Assert.Contains(alert, dock.ChildForms);
                Assert.Same(dock, alert.TopLevelControl);
                Assert.True(dock.Visible && !dock.IsDisposed && alert.Visible);
            });
        }

        // Windows > Close All Unpinned closes an unpinned dock opened from the New menu, and the
        // window docked in it.
        [Fact]
        public void CloseAllUnpinnedClosesADockAndItsDockedWindow()
        {
            WithANewClassicDockHoldingAnAlertWindow((main, dock, alert, before) =>
            {
                Find(Find(main.MenuStrip.Items, "windowsToolStripMenuItem").DropDownItems, "closeAllUnpinnedToolStripMenuItem").PerformClick();
                Assert.True(dock.IsDisposed && alert.IsDisposed);
            });
        }
    }
}
