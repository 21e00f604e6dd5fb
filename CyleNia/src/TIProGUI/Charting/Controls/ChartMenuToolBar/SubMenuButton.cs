/*
 * A button inside a popped-up submenu. Each click asks its PopperMenuButton to close the popup,
 * and theming also sets a grey hover colour that is darker on dark themes.
 */
using System;
using System.Drawing;

namespace CyleNia.TIProGUI.Charting.Controls.ChartMenuToolBar
{
    public class SubMenuButton : MenuButton
    {
        public PopperMenuButton ParentControl { get; set; }

		public SubMenuButton()
        {
            Click += SubMenuItem_Click;
        }

        private void SubMenuItem_Click(object sender, EventArgs e)
        {
            if (ParentControl == null) {
                return;
            }

            ParentControl.CloseSubmenu();
        }

        public override void SetTheme(Color backColor)
        {
            IsDarkTheme = backColor.IsDark(0.5f);
            Image = IsDarkTheme ? DarkImage : LightImage;
            FlatAppearance.MouseOverBackColor = IsDarkTheme ? ColorTranslator.FromHtml("#616161") : ColorTranslator.FromHtml("#efefef");
        }
    }
}
