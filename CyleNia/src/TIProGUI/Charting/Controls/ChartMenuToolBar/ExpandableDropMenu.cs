using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;

namespace CyleNia.TIProGUI.Charting.Controls.ChartMenuToolBar
{
    /// <summary>
    /// The drop-down of a toolbar button: its sub-buttons in one column, in the chart's colours.
    /// </summary>
    public class ExpandableDropMenu : PoppedContainer
    {
        private readonly FlowLayoutPanel _panel;
        private readonly List<SubMenuButton> _subMenuButtons;

        public ExpandableDropMenu(List<SubMenuButton> subMenuButtons, Color backColor)
        {
            _subMenuButtons = subMenuButtons ?? new List<SubMenuButton>();
            _panel = new FlowLayoutPanel
            {
                FlowDirection = FlowDirection.TopDown,
                WrapContents = false,
                AutoSize = true,
                AutoSizeMode = AutoSizeMode.GrowAndShrink,
                Margin = Padding.Empty,
                Padding = new Padding(2)
            };
            foreach (var button in _subMenuButtons)
                _panel.Controls.Add(button);
            Controls.Add(_panel);
            AutoSize = true;
            AutoSizeMode = AutoSizeMode.GrowAndShrink;
            SetTheme(backColor);
        }

        public override void SetTheme(Color backColor)
        {
            base.SetTheme(backColor);
            BackColor = backColor;
            _panel.BackColor = backColor;
            Color foreColor = IsDarkTheme ? Color.White : Color.Black;
            foreach (var button in _subMenuButtons)
            {
                button.ForeColor = foreColor;
                button.SetTheme(backColor);
            }
        }
    }
}
