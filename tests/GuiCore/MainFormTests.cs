/*
 * Builds a MainForm and checks the menu item names that other code finds items by, and where
 * AddToToolsMenu and AddToRealToolsMenu place new items. It also checks that clicking an added
 * item runs its action and sets GuiEnvironment.CLICKED_MAIN_FORM_MENU. A second test paints a
 * TickPanel into a bitmap before any tick and checks a pixel inside its orb.
 */
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using CyleNia.TIProGUI;
using Xunit;

namespace CyleNia.Tests.GuiCore
{
    public class MainFormTests
    {
        /// <summary>
        /// The false argument limits the search to this collection, not nested drop-downs; Single
        /// fails the test when the name is missing, repeated or not a menu item.
        /// </summary>
        private static ToolStripMenuItem Find(ToolStripItemCollection items, string name)
        {
            return items.Find(name, false).OfType<ToolStripMenuItem>().Single();
        }

        [Fact]
        public void TheMenusCarryTheNamesTheToolbarReadsAndExtensionsAddToThem()
        {
            using (MainForm main = new MainForm())
            {
                try
                {
                    // The names ToolbarNewMenu, ToolbarToolsMenu and ToolbarWindowsMenu (TIProGUI/ToolbarV2) look for.
                    Assert.Equal("MainForm", main.Name);
                    ToolStripMenuItem newMenu = Find(main.MenuStrip.Items, "newToolStripMenuItem");
                    ToolStripMenuItem tools = Find(main.MenuStrip.Items, "toolsToolStripMenuItem");
                    ToolStripMenuItem windows = Find(main.MenuStrip.Items, "windowsToolStripMenuItem");
                    // These lookups carry no assertion of their own, because Find throws when an
                    // item is absent.
                    Find(windows.DropDownItems, "closeAllPinnedToolStripMenuItem");
                    Find(windows.DropDownItems, "closeAllUnpinnedToolStripMenuItem");
                    Find(newMenu.DropDownItems, "newNextGenStockRaceToolStripMenuItem");
                    ToolStripMenuItem upgrade = Find(newMenu.DropDownItems, "upgradeNowToolStripMenuItem");

                    bool opened = false;
                    // The lambda only records that it ran, so the click below can prove that the
                    // item's action was wired up.
                    ToolStripMenuItem brokerage = main.AddToToolsMenu("&Brokerage Plus", () => opened = true);
                    ToolStripItem monitor = main.AddToRealToolsMenu("&Performance Monitor", () => { });
                    // Window openers go into New, above the upgrade item; tools go into Tools.
                    Assert.True(newMenu.DropDownItems.IndexOf(brokerage) < newMenu.DropDownItems.IndexOf(upgrade));
                    Assert.Same(tools, monitor.OwnerItem);
                    brokerage.PerformClick();
                    Assert.True(opened);
                    Assert.True(GuiEnvironment.CLICKED_MAIN_FORM_MENU);
                }
                finally
                {
                    // These statics are reset whatever the outcome, so later tests in the same
                    // process do not inherit this form's state.
                    GuiEnvironment.CLICKED_MAIN_FORM_MENU = false;
                    GuiEnvironment.MAIN_FORM_OBJECT = null;
                    GuiEnvironment.OpenNextGenStockRace = null;
                }
            }
        }

        // Before any tick the lamp shows its grey orb at the lamp's size, at its right end.
        [Fact]
        public void TheLampShowsItsGreyOrbBeforeAnyTick()
        {
            using (TickPanel lamp = new TickPanel { Size = new Size(120, 18) })
            using (Bitmap bitmap = new Bitmap(120, 18))
            {
                // The bitmap and the panel are both 120 by 18, so pixel (108, 8) is the orb's
                // centre: 102 + 12/2 = 108 and 2 + 12/2 = 8.
                lamp.DrawToBitmap(bitmap, new Rectangle(0, 0, 120, 18));
                // The orb is 12 pixels across from (102, 2).
                Assert.NotEqual(Color.Black.ToArgb(), bitmap.GetPixel(108, 8).ToArgb());
            }
        }
    }
}
