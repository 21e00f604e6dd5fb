/*
 * Groups the chart toolbar's menu controls as optional properties that are assigned after
 * construction. MenuControlItems gathers them in toolbar order so CollapseAll can walk one list
 * and close each menu in the way its type allows, while SetTheme passes a background color to each
 * assigned menu separately.
 */
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;

namespace CyleNia.TIProGUI.Charting.Controls.ChartMenuToolBar
{
    public class ChartMenuToolBar
    {
        //Main Menu Buttons
        public SelectableMenuButton HeartMenu { get; set; }
		/// <summary>
		/// Popper menus are closed by CollapseAll through CloseSubmenu rather than by toggling.
		/// </summary>
		public PopperMenuButton ClockMenu { get; set; }
		public PopperMenuButton ChartTypeMenu { get; set; }
		public PopperMenuButton PencilMenu { get; set; }
        public MenuButton ChartMenu { get; set; }
		public MenuButton PriceAlertMenu { get; set; }
        public MenuButton CameraMenu { get; set; }
		public MenuDefinableButton BuyMenu { get; set; }
		public MenuDefinableButton ShortMenu { get; set; }
		public ResizableAnnotationsMenu EarningsMenu { get; set; }
        public ResizableAnnotationsMenu StatusMenu { get; set; }

        /// <summary>
        /// A new list each call, in toolbar order; unset menus appear as null entries.
        /// </summary>
        public List<Control> MenuControlItems => new List<Control>()
        {
            HeartMenu,
            ClockMenu,
            ChartTypeMenu,
            PencilMenu,
            ChartMenu,
            PriceAlertMenu,
            CameraMenu,
            BuyMenu,
            ShortMenu,
            EarningsMenu,
            StatusMenu,
        };

        /// <summary>
        /// Builds no menus; callers set the properties they need, and any left unset stays null.
        /// </summary>
        public ChartMenuToolBar() { }

        /// <summary>
        /// Closes every open menu of the toolbar, so the one about to open is the only one.
        /// </summary>
        public void CollapseAll()
        {
            foreach (Control control in MenuControlItems)
            {
                // The type tests run in order and the first match wins, so a control matching more
                // than one pattern is handled once; null entries match no pattern and are skipped
                // without a check.
                if (control is ResizableAnnotationsMenu resizable)
                    resizable.ToggleCollapse();
                else if (control is ExpandableMenu expandable)
                    expandable.ToggleCollapse();
                else if (control is PopperMenuButton popper)
                    popper.CloseSubmenu();
            }
        }

        /// <summary>
        /// Every listed menu is optional, so null ones are skipped.
        /// </summary>
        public void SetTheme(Color backColor)
        {
            // Only eight menus are themed here: BuyMenu, ShortMenu and StatusMenu are not passed
            // the color, so their look changes only if set elsewhere.
            if (HeartMenu != null )
            {
                HeartMenu.SetTheme(backColor);
            }

            if (ClockMenu != null)
            {
                ClockMenu.SetTheme(backColor);
            }

            if (ChartTypeMenu != null)
            {
                ChartTypeMenu.SetTheme(backColor);
            }

            if (PencilMenu != null)
            {
                PencilMenu.SetTheme(backColor);
            }

            if (ChartMenu != null)
            {
                ChartMenu.SetTheme(backColor);
            }

            if (CameraMenu != null)
            {
                CameraMenu.SetTheme(backColor);
            }

            if (PriceAlertMenu != null)
            {
                PriceAlertMenu.SetTheme(backColor);
            }

            if (EarningsMenu != null)
            {
                EarningsMenu.SetTheme(backColor);
            }
        }
    }
}
