/*
 * A toolbar panel that shows a row of annotation labels and toggles between two states. Expanded,
 * the labels sit on a strip inside a coloured border; collapsed, the panel is 18 pixels wide and
 * shows only the menu picture. Labels come from an AnnotationsMenuCollection at construction, and
 * every text or width change re-runs UpdateWidth, which lines the labels up end to end and derives
 * the expanded width. Theme and background methods pick the label and border colours from the
 * background's brightness. The border colour is kept in a field so each repaint of the strip
 * restores it.
 */
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;

namespace CyleNia.TIProGUI.Charting.Controls.ChartMenuToolBar
{
    [DesignerCategory("")] // Prevents designer from displaying it in the toolbox
    public class ResizableAnnotationsMenu : Panel
    {
		public MenuPictureBox MenuPictureBox { get; set; }
		public List<Label> LabelInformation{ get; set; }
		public int CollapsedWidth { get; private set; }
		public int ExpandedWidth { get; private set; }
		/// <summary>
		/// Both inner panels must be visible. A WinForms child reads as not visible while this
		/// panel is hidden, so the result also depends on this panel's own visibility.
		/// </summary>
		public bool IsExpanded => borderPanel.Visible && labelContainer.Visible;
		public bool IsCollapsed => !IsExpanded;
		public int MenuItemPadding = 1;

		// ToolBar
		public ChartMenuToolBar ParentMenuToolbar { get; set; }

		private Panel borderPanel;
		private Panel labelContainer;

        public ResizableAnnotationsMenu(AnnotationsMenuCollection collection) : base()
        {
	        Visible = false;
	        LabelInformation = new List<Label>();
	        MenuPictureBox = collection.MainMenuPicture;

			// Initialize must run first, because it creates the inner panels that the
			// SuspendLayout and ResumeLayout overrides touch.
			Initialize();
            SuspendLayout();
            for (var i = 0; i < collection.ListLabels.Count; i++) {
                var label = collection.ListLabels[i];
                AddLabel(label, i);
            }
            CollapsedWidth = 18;

            UpdateWidth();
            ResumeLayout();
        }

        public void UpdateText(string labelName, string text)
        {
            var label = LabelInformation.Find(item => item.Name == labelName );

	        if (label == null) {
		        return;
	        }

	        label.Text = text;
			UpdateWidth();
        }

        private void AddLabel(Label label, int i)
        {
            label.AutoSize = true;
	        label.BackColor = Color.Transparent;
			label.TextAlign = ContentAlignment.TopLeft;

            // Labels at even positions (0, 2, and so on) get Segoe UI Semibold, and odd ones get
            // Segoe UI; both are 8-point bold.
            label.Font = i % 2 == 0 ? new System.Drawing.Font("Segoe UI Semibold", 8F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((byte) (0))) :
				new System.Drawing.Font("Segoe UI", 8F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((byte) (0)));
            // Each new label is placed after the first label only. UpdateWidth later moves every
            // label after the first to the previous label's right edge.
            var nearestLable = LabelInformation.FirstOrDefault();
            if (nearestLable == null)
            {
                label.Location = new Point(0, -2);
            }
            else
            {
                label.Location = new Point(nearestLable.Right, -2);
            }
            LabelInformation.Add(label);
            labelContainer.Controls.Add(label);
        }

        private void UpdateWidth()
        {
            SuspendLayout();
            // Each label adds its width plus MenuItemPadding. For example, labels 40 and 30 pixels
            // wide give 41 + 31 = 72, so the strip is 67 pixels and the border panel 77.
            var width = 0;
            Label previousLabel = null;
            foreach (var label in LabelInformation) {
                width += (label.Width + MenuItemPadding);
                if (previousLabel != null) {
                    label.Location = new Point(previousLabel.Right, -2);
                }
                previousLabel = label;
            }

            ExpandedWidth = width;
            labelContainer.Width = ExpandedWidth - 5; // subtract padding
            borderPanel.Width = ExpandedWidth + 5; // add left padding

            ResumeLayout();
        }

        public void Initialize()
        {
            //Size
            Height = 17;

            borderPanel = new Panel();
            labelContainer = new Panel();

            SuspendLayout();
            Controls.Add(MenuPictureBox);

            MenuPictureBox.SetTheme(IsDarkTheme ? Color.Black : Color.White);
            MenuPictureBox.Location = new System.Drawing.Point(2, 2); // 1 pixel top & left Padding to match bottom & right
            MenuPictureBox.Visible = false;

            Name = "basePanel";
            Padding = new Padding(1);

            borderPanel.Location = new Point(1, 2); //  1 pixel top & left Padding to match bottom & right
            borderPanel.Name = "borderPanel";
            borderPanel.Height = 17;
            Controls.Add(borderPanel);

            labelContainer.BackColor = Color.White;
            labelContainer.Location = new Point(2, 2); //  1 pixel top & left Padding created by parent container (Border)
            labelContainer.Height = 11;// Background is 11 px    borderpanel is 17 px height ((17-11)/2)  =3
            labelContainer.Name = "labelContainer";
            labelContainer.Margin = new Padding(0);
            borderPanel.Controls.Add(labelContainer);
            ResumeLayout();

            //Events
            labelContainer.Paint += ContainerPainted;
        }
        private void ContainerPainted(object sender, PaintEventArgs e)
        {
            // The stored border colour is reapplied on every strip paint, which keeps the border
            // in step with the latest theme or background call.
            borderPanel.BackColor = _borderColor;
        }

        //Methods
        public string ToolTip => LabelInformation.Select(label => label.Text).Aggregate((i, j)=> i + " " + j);

	    public void ToggleExpandOrCollapse()
	    {
		    if (IsExpanded) {
			    ToggleCollapse();
			    return;
		    }
		    ToggleExpand();
		}
        
        public void ToggleExpand()
        {
	        MenuPictureBox.Visible = false;
	        labelContainer.Visible = true;
	        borderPanel.Visible = true;

	        Width = ExpandedWidth;
        }

        public void ToggleCollapse()
        {
	        Width = CollapsedWidth;
	        BackColor = Color.Transparent;
	        labelContainer.Visible = false;
	        borderPanel.Visible = false;
            MenuPictureBox.Visible = true;
        }

        public new void Hide()
        {
            Visible = false;
            // Width drops to 0 while hidden; Show restores the width of whichever state was last
            // set.
            Width = 0;
            base.Hide();
        }

	    public new void Show()
	    {
            // Visible is set before IsExpanded is read; otherwise the inner panels would still
            // read as hidden.
            Visible = true;
            Width = IsExpanded ? ExpandedWidth : CollapsedWidth;
            base.Show();
        }

        public new void SuspendLayout()
        {
            labelContainer.SuspendLayout();
            borderPanel.SuspendLayout();
            base.SuspendLayout();
        }

        public new void ResumeLayout()
        {
            labelContainer.ResumeLayout();
            borderPanel.ResumeLayout();
            base.ResumeLayout();
        }

		//Theme
		public bool IsDarkTheme { get; set; }
		private Color _borderColor = Color.Yellow;
		public void SetTheme(Color backColor)
		{
			IsDarkTheme = backColor.IsDark(0.5f);
			if (IsDarkTheme)
			{
				SetBackgroundColor(Color.FromArgb(23, 23, 23));
			}
			else
			{
				SetBackgroundColor(Color.White);
			}
			// The border ends up yellow here, whatever SetBackgroundColor chose from the
			// luminance.
			_borderColor = Color.Yellow;
			borderPanel.BackColor = _borderColor;
			MenuPictureBox.SetTheme(backColor);
		}

		public void SetBackgroundColor(Color backColor)
        {
            labelContainer.BackColor = backColor;
            //Determine luminance of the color
            double luminance = (backColor.R * 0.299 + backColor.G * 0.587 + backColor.B * 0.114);
            // Luminance is weighted 0.299, 0.587 and 0.114. White gives 255, so labels turn black;
            // the dark theme's 23,23,23 gives 23, so labels turn white. Only controls whose exact
            // type is Label are recoloured.
            foreach (var label in labelContainer.Controls.Cast<Control>().Where(c => c.GetType() == typeof(Label)))
            {
                label.ForeColor = luminance < 150 ? Color.White : Color.Black;
            }
            // A luminance above 214 and below 232, for example from 220,220,220, switches the
            // border to an olive tone instead of yellow.
            _borderColor = (luminance > 214 && luminance < 232) ? Color.FromArgb(189, 189, 19) : Color.Yellow;
            borderPanel.BackColor = _borderColor;
        }

        public void SetDynamicBackgroundColor(Color backColor, Color desiredBackColor, Color desiredForeColor, 
            Color alternativeBackColor, Color alternativeForeColor)
        {
            // When the background is within the closeness threshold of the desired colour, the
            // alternative back and fore pair is used instead.
            if (ColorsAreClose(backColor, desiredBackColor))
            {
                desiredBackColor = alternativeBackColor;
                desiredForeColor = alternativeForeColor;
            }

            foreach (var label in labelContainer.Controls.OfType<Label>())
            {
                label.ForeColor = desiredForeColor;
            }

            _borderColor = desiredBackColor;
            borderPanel.BackColor = desiredBackColor;
            labelContainer.BackColor = desiredBackColor;
        }

        private bool ColorsAreClose(Color a, Color z, int threshold = 65)
        {
            int r = (int)a.R - z.R,
                g = (int)a.G - z.G,
                b = (int)a.B - z.B;
            // Compares the squared RGB distance with 65 squared (4225). For example, 255,255,255
            // against 220,220,220 gives 3 × 35² = 3675, which counts as close.
            return (r * r + g * g + b * b) <= threshold * threshold;
        }

        public void SetLabelWidth(string _labelName, int _width)
        {
            var labelToAdjust = LabelInformation.Where(p => p.Name == _labelName).FirstOrDefault();
            if (labelToAdjust != null)
            {
                // Turning AutoSize off lets the fixed width hold; the text is then centred in it
                // and the row is laid out again.
                labelToAdjust.AutoSize = false;
                labelToAdjust.Width = _width;
                labelToAdjust.TextAlign = ContentAlignment.TopCenter;
                UpdateWidth();
            }
        }
    }

    /// <summary>
    /// Input for the ResizableAnnotationsMenu constructor: the picture shown when collapsed and the
    /// labels in display order. Both must be set, because the constructor uses them directly.
    /// </summary>
    public class AnnotationsMenuCollection
    {
        public AnnotationsMenuCollection()
        {
        }

        public MenuPictureBox MainMenuPicture { get; set; }
        public List<Label> ListLabels { get; set; }
    }
}
