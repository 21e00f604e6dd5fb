/*
 * Shows a dialog whose panel acts as a dropdown. Clicking the color label or the arrow switches
 * the panel between a short and a tall height, and the tall height reveals the hexagon. When the
 * hexagon reports a color, it is stored in SelectedColor, painted on the label, and the panel
 * folds. The Done button carries DialogResult.OK, so a caller that shows the form modally can read
 * SelectedColor after it closes.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using CyleNia.TIProGUI.Charting.Controls.ColorHexagonPicker;

namespace CyleNia.TIProGUI.Charting.Controls.ColorHexagonPicker
{
    public partial class ColorHexagonPicker : Form
    {
        public ColorHexagonPicker()
        {
            InitializeComponent();
        }

        public Color SelectedColor { get; set; }

        /// <summary>
        /// Only the label shows the passed color; SelectedColor keeps its default until the hexagon
        /// raises ColorChanged.
        /// </summary>
        public ColorHexagonPicker(Color selectedColor)
        {
            InitializeComponent();
            this.ddlLabelSelectedColor.BackColor = selectedColor;
        }
        private void ddlLabelSelectedColor_Click(object sender, EventArgs e)
        {
            ddlColorPicker_ExpandOrCollapse();
        }

        private void ddlColorPicker_ExpandOrCollapse()
        {
            if (ddlColorPicker_IsExpanded)
            {
                ddlColorPicker_Collapse();
            }
            else
            {
                ddlColorPicker_Expand();
            }
        }

        private void ddlColorPicker_Collapse()
        {
            ddlColorPicker.Height = 30;
            ddlColorPicker_IsExpanded = false;
        }

        private void ddlColorPicker_Expand()
        {
            ddlColorPicker.Height = 294;
            ddlColorPicker_IsExpanded = true;
        }

        private void ddlArrowIcon_Click(object sender, EventArgs e)
        {
            ddlColorPicker_ExpandOrCollapse();
        }

        private void colorHexagon1_ColorChanged(object sender, ColorChangedEventArgs args)
        {
            this.SelectedColor = colorHexagon1.SelectedColor;
            this.ddlLabelSelectedColor.BackColor = colorHexagon1.SelectedColor;
            ddlColorPicker_Collapse();
        }

        private void ColorHexagonPicker_Load(object sender, EventArgs e)
        {
            // The starting height of 42 matches neither toggle height; IsExpanded is still false,
            // so the first click expands to 294.
            this.ddlColorPicker.Height = 42;
        }
    }
}
