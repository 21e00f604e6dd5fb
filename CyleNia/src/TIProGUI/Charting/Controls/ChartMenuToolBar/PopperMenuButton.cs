/*
 * A MenuButton that, when clicked, opens a PopperContainer around its PoppedContainer. It owns a
 * list of SubMenuButtons that point back to it, so a click on any of them closes the popup.
 */
using System;
using System.Collections.Generic;

namespace CyleNia.TIProGUI.Charting.Controls.ChartMenuToolBar
{
	public class PopperMenuButton : MenuButton
    {
        public List<SubMenuButton> SubMenuButtons { get; }

        private PoppedContainer _popedContainer;
        public PoppedContainer PopedContainer
        {
            get
            {
                return _popedContainer;
            }
            set
            {
                _popedContainer = value;
                // Each assignment builds a new popup for the given content; until one is assigned,
                // Show and CloseSubmenu do nothing.
                _poperContainer = new PopperContainer(value);
            }
        }

        private PopperContainer _poperContainer;

	    internal void CloseSubmenu()
	    {
            if (_poperContainer == null) {
                return;
            }
	        _poperContainer.Close();
        }

        public PopperMenuButton(List<SubMenuButton> subMenuButtons)
        {
            SubMenuButtons = subMenuButtons;
            foreach (var subMenuButton in subMenuButtons) {
                subMenuButton.ParentControl = this;
            }

            Click += Show;
        }

        public void Show(object sender, EventArgs e)
        {
            if (_poperContainer == null) {
                return;
            }
            _poperContainer.Show(this);
        }

        public override void SetTheme(System.Drawing.Color backColor)
        {
            base.SetTheme(backColor);
            // PopedContainer must already be assigned here, because it is used without a null
            // check.
            PopedContainer.SetTheme(backColor);
        }
    }
}
