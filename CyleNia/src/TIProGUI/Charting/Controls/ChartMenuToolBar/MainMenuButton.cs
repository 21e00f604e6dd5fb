/*
 * A plain toolbar button whose Click handler asks its ChartMenuToolBar to collapse all menus.
 */
using System.Windows.Forms;

namespace CyleNia.TIProGUI.Charting.Controls.ChartMenuToolBar
{
    [System.ComponentModel.DesignerCategory("")]
    public class MainMenuButton : MenuButton
    {
        // Properties
        public ChartMenuToolBar ParentMenuToolbar { get; set; }

        public MainMenuButton()
        {
            // Main Menu Button should collapse any open submenus
            Click += CollapseAll;
        }

        public void UnsubscribeMainMenuButtonClick()
        {
            Click -= CollapseAll;

        }

        /// <summary>
        /// Has an event-handler signature so it can be wired to Click; with no toolbar assigned,
        /// the click does nothing.
        /// </summary>
        public void CollapseAll(object sender, System.EventArgs e)
        {
            if (ParentMenuToolbar != null)
            {
                ParentMenuToolbar.CollapseAll();
            }
        }
    }
}
