/*
 * Base panel for the content shown inside a PopperContainer drop-down. It is a bordered user
 * control with 9-pixel padding that handles Alt+F4 and Enter itself and records whether the theme
 * colour counts as dark.
 */
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;

namespace CyleNia.TIProGUI.Charting.Controls.ChartMenuToolBar
{
    public class PoppedContainer : UserControl
    {
        public bool IsDarkTheme; // will be set by derived classes as it intiializes their theme

		public PoppedContainer()
            : base()
        {
            InitializeComponent();
        }

        protected override bool ProcessDialogKey(Keys keyData)
        {
            // Alt+F4 hides the parent control instead of passing the key on, and the key is
            // reported as handled.
            if ((keyData & Keys.Alt) == Keys.Alt &&  // alt-F4 was pressed
                (keyData & Keys.F4) == Keys.F4)
            {
                Parent.Hide();
                return true;
            }

            // Sometimes Enter should click. (Per specification!)
            if ((keyData & Keys.KeyCode) == Keys.Enter &&
                ActiveControl is Button)
            {
                ((Button)ActiveControl).PerformClick();
                // Enter on a focused button clicks it, and returning true stops the key from being
                // processed any further.
                return true;
            }

            return base.ProcessDialogKey(keyData);
        }

        public virtual void SetTheme(Color backColor)
        {
            IsDarkTheme = backColor.IsDark(0.5f);
        }

        #region InitializeComponents
        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null)) {
                components.Dispose();
            }
            base.Dispose(disposing);
        }
        IContainer components;
        private void InitializeComponent() {
            SuspendLayout();
            AutoScaleMode = AutoScaleMode.Inherit;
            BorderStyle = BorderStyle.FixedSingle;
            Font = new Font(
                "Tahoma", 9F, FontStyle.Regular, GraphicsUnit.Point, 238);
            Margin = new Padding(0);
            Name = "PopedContainer";
            Padding = new Padding(9);
            Size = new Size(40, 32);
            ResumeLayout(false);
        }
        #endregion
    }
}
