/*
 * A MenuButton that toggles a selected state on each mouse click. It shows one of four images,
 * chosen by selection and theme, in place of the base light and dark images.
 */
using System;
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;

namespace CyleNia.TIProGUI.Charting.Controls.ChartMenuToolBar
{
    [DesignerCategory("")] // Prevents designer from displaying it in the toolbox
    public class SelectableMenuButton : MenuButton
    {
        public Image SelectedImageDark { get; set; }
        public Image SelectedImageLight { get; set; }
        public Image NotSelectedImageDark { get; set; }
        public Image NotSelectedImageLight { get; set; }
		public bool IsSelected { get; set; }
		public bool IsNotSelected => !IsSelected;

		public SelectableMenuButton() : base()
        {
            MouseClick += ClickEvent;
        }

        //Methods
        public void SetSelected(bool isSelected)
        {
            IsSelected = isSelected;
            if (isSelected)
            {
                Image = IsDarkTheme ? SelectedImageDark : SelectedImageLight;
            }
            else
            {
                Image = IsDarkTheme ? NotSelectedImageDark : NotSelectedImageLight;
            }
        }

        /// <summary>
        /// Unlike the base version, this re-derives the theme and then reapplies the current
        /// selection, so the selected or unselected image for that theme replaces the plain one.
        /// </summary>
        public override void SetTheme(Color backColor)
        {
            IsDarkTheme = backColor.IsDark(0.5f);
            SetSelected(IsSelected);
        }

        private void ClickEvent(object sender, EventArgs e)
        {
       		SetSelected(!IsSelected);
        }
    }
}
