/*
 * Shows two clickable header strips, top and bottom; clicking either strip, its label or its arrow
 * moves the bottom strip. A click on the bottom one docks it to the top and passes true to
 * ShowSettingsSection; a click on the top one docks it back to the bottom and passes false. The
 * arrow glyphs are swapped so the expanded header shows "⌄" and the other ">".
 */
using System;
using System.Windows.Forms;

namespace CyleNia.TIProGUI
{
    public partial class SettingsControl : UserControl
    {  
        public delegate void ShowSettingsSectionDelegate(bool moveUp);
        /// <summary>
        /// Public delegate field; it may be left null, and MoveBottomPanel checks for that before
        /// calling it.
        /// </summary>
        public ShowSettingsSectionDelegate ShowSettingsSection;

        public SettingsControl()
        {
            this.InitializeComponent();
        }

        public string TopPanelLabel
        {
            get => this.labelTopPanel.Text;
            set => this.labelTopPanel.Text = value;
        }

        public string BottomPanelLabel
        {
            get => this.labelBottomPanel.Text;
            set => this.labelBottomPanel.Text = value;
        }

        private void MoveBottomPanel(bool moveUp)
        {
            if(moveUp)
            {
                // Re-docking, not moving coordinates, is what relocates the strip, so panel sizes
                // follow the control.
                this.roundedPanelBottom.Dock = DockStyle.Top;
                this.labelTopPanelArrow.Text = ">";
                this.labelBottomPanelArrow.Text = "⌄";
            }
            else
            {
                this.roundedPanelBottom.Dock = DockStyle.Bottom;
                this.labelTopPanelArrow.Text = "⌄";
                this.labelBottomPanelArrow.Text = ">";
            }


            // The arrows and docking are updated before the callback, so the handler sees the new
            // layout.
            if (this.ShowSettingsSection != null)
            {
                this.ShowSettingsSection(moveUp);
            }
        }

        private void roundedPanelTop_Click(object sender, EventArgs e)
        {
            this.MoveBottomPanel(false);
        }

        private void roundedPanelBottom_Click(object sender, EventArgs e)
        {
            this.MoveBottomPanel(true);
        }

        private void labelTopPanel_Click(object sender, EventArgs e)
        {
            this.MoveBottomPanel(false);
        }

        private void labelBottomPanel_Click(object sender, EventArgs e)
        {
            this.MoveBottomPanel(true);
        }

        private void labelTopPanelArrow_Click(object sender, EventArgs e)
        {
            this.MoveBottomPanel(false);
        }

        private void labelBottomPanelArrow_Click(object sender, EventArgs e)
        {
            this.MoveBottomPanel(true);
        }
    }

   
}
