/*
 * Builds a vertical drop-down panel from one main button and a list of sub buttons, stacking them
 * and switching between a collapsed height (main button only) and an expanded height (all
 * buttons). The open or closed state is not stored anywhere; it is read from the current Height.
 * Expanding first asks the owning toolbar to collapse all menus and then paints a theme-dependent
 * background, while collapsing restores a transparent background. SetTheme passes the theme flag
 * down to every button.
 */
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;

namespace CyleNia.TIProGUI.Charting.Controls.ChartMenuToolBar {
    [System.ComponentModel.DesignerCategory("")]
    public class ExpandableMenu : Panel {
        public ExpandableMainMenuButton MainMenuButton          { get; private set; }
        public List<ExpandableSubMenuButton> SubMenuButtons     { get; private set; }
        public int MenuItemHeight                               { get; private set; }
        public int MenuItemWidth                                { get; private set; }
        public int CollapsedHeight                              { get; private set; }
        public int ExpandedHeight                               { get; private set; }
        /// <summary>
        /// Only an exact match counts as expanded, so any other Height, including a manual resize,
        /// reads as collapsed.
        /// </summary>
        public bool IsExpanded                                  { get { return Height == ExpandedHeight; } }
        public bool IsCollapsed                                 { get { return !IsExpanded; } }
        public ChartMenuToolBar ParentMenuToolbar               { get; set; }
        //Need spacing between buttons
        public int MenuItemPadding = 1;

        /// <summary>
        /// Height starts at 0 and each AddMenuButton call grows it, so the size is worked out while
        /// buttons are added, and the menu then ends up collapsed. With three 30-pixel buttons,
        /// Height reaches 90 and ExpandedHeight 91.
        /// </summary>
        public ExpandableMenu(ExpandableMenuButtonCollection buttonList)
        {
            // BUTTONS
            //================================================================================================================
            MainMenuButton = buttonList.MainMenuButton;
            Location = new Point(MenuItemPadding, MenuItemPadding);
            MainMenuButton.ParentMenu = this;

            SubMenuButtons = buttonList.SubMenuButtons;
            MenuItemHeight = MainMenuButton.Height;
            MenuItemWidth = MainMenuButton.Width;
            CollapsedHeight = MainMenuButton.Height;

            BackColor = Color.Transparent;
            Width = MenuItemWidth + MenuItemPadding + MenuItemPadding;
            Height = 0;

            // BUTTONS
            //================================================================================================================
            MainMenuButton.Location = new Point(MenuItemPadding, MenuItemPadding);
            AddMenuButton(MainMenuButton);

            for (int i = 0; i < SubMenuButtons.Count; i++)
            {
                ExpandableSubMenuButton button = SubMenuButtons[i];
                // Sub buttons are placed at multiples of the main button height, so with a height
                // of 30 the first sits at y 30 and the second at y 60.
                var y = (i + 1) * MenuItemHeight;
                button.Location = new Point(MenuItemPadding, y);
                AddMenuButton(button);
            }
            // The constructor collapses rather than expands, so it never touches
            // ParentMenuToolbar, which may still be null at this point.
            ToggleCollapse();
        }

        private void AddMenuButton(ExpandableMenuButton menuButton)
        {
            Controls.Add(menuButton);
            var h = Height += menuButton.Height;
            // Recomputed on every add, so after the last button it holds the summed button heights
            // plus one padding.
            ExpandedHeight = h + MenuItemPadding;
            menuButton.ParentMenu = this;
        }

        public void ToggleExpandOrCollapse()
        {
            if (IsExpanded)
            {
                ToggleCollapse();
            }
            else
            {
                ToggleExpand();
            }
        }

        public void ToggleExpand()
        {
            // ParentMenuToolbar must be set before this runs, or this call throws.
            ParentMenuToolbar.CollapseAll();
            BackColor = IsDarkTheme
                            ? ColorTranslator.FromHtml("#474747")
                            : ColorTranslator.FromHtml("#ffffff");
            Height = ExpandedHeight;
        }

        public void ToggleCollapse()
        {
            Height = CollapsedHeight;
            BackColor = Color.Transparent;
        }

        public bool IsDarkTheme { get; set; }

        public void SetTheme(bool isDarkTheme)
        {
            IsDarkTheme = isDarkTheme;

            foreach (var subMenuButton in SubMenuButtons)
            {
                subMenuButton.SetTheme(isDarkTheme);
            }

            MainMenuButton.SetTheme(isDarkTheme);
        }
    }
}
