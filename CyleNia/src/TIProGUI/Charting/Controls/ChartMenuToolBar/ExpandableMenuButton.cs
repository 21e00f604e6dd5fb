/*
 * Button types that live inside an ExpandableMenu: the main button opens or shuts its menu on a
 * mouse click, while sub buttons collapse the menu on click. ExpandableMenuButtonCollection
 * carries the buttons into the ExpandableMenu constructor, which sets each button's ParentMenu.
 */
using System.Windows.Forms;

namespace CyleNia.TIProGUI.Charting.Controls.ChartMenuToolBar
{
    public class ExpandableMenuButton : MenuButton
    {

        // Properties
        public ExpandableMenu ParentMenu { get; set; }
    }

    public class ExpandableMainMenuButton : ExpandableMenuButton
    {
        public ExpandableMainMenuButton()
        {
            MouseClick += MainMenuClickEvent;
            FlatAppearance.MouseOverBackColor = System.Drawing.Color.Transparent;

        }

        public void UnsubscribeExpandableMainMenuButtonClick()
        {
            MouseClick -= MainMenuClickEvent;
        }
        /// <summary>
        /// ParentMenu is null until the button is added to an ExpandableMenu, so a click before
        /// that throws.
        /// </summary>
        private void MainMenuClickEvent(object sender, System.EventArgs e)
        {
            ParentMenu.ToggleExpandOrCollapse();
        }
    }

    public class ExpandableSubMenuButton : ExpandableMenuButton
    {
        public ExpandableSubMenuButton()
        {
            Click += SubMenuClickEvent;
        }

        private void SubMenuClickEvent(object sender, System.EventArgs e)
        {
            ParentMenu.ToggleCollapse();
        }

        public void UnsubscribeExpandableSubMenuButtonClick()
        {
            Click -= SubMenuClickEvent;

        }

        /// <summary>
        /// Switches the image and the hover color to match the theme; the main button has no
        /// override here.
        /// </summary>
        public override void SetTheme(bool isDarkTheme)
        {
            IsDarkTheme = isDarkTheme;
            Image = IsDarkTheme ? DarkImage : LightImage;
            FlatAppearance.MouseOverBackColor = IsDarkTheme ? System.Drawing.ColorTranslator.FromHtml("#616161") : System.Drawing.ColorTranslator.FromHtml("#efefef");
        }
    }

    public class ExpandableMenuButtonCollection
    {
        // Properties
        public ExpandableMainMenuButton MainMenuButton { get; set; }
        /// <summary>
        /// Must not be null, since the ExpandableMenu constructor reads its Count.
        /// </summary>
        public System.Collections.Generic.List<ExpandableSubMenuButton> SubMenuButtons { get; set; }
    }
}
