/*
 * Shows a fixed-size dialog with a title, a message and one OK button. Enter and Escape both close
 * it with DialogResult.OK. It opens centred on its parent, stays out of the taskbar and takes the
 * user's font from GuiEnvironment.
 */
using System.Drawing;
using System.Windows.Forms;

namespace CyleNia.TIProGUI
{
    /// <summary>
    /// Modal notice with one OK button, in the user's font: the message box of the race and
    /// launcher windows.
    /// </summary>
    public class OkForm : Form, IFont
    {
        private Button btnOk;
        private Label lblMessage;

        public OkForm(string title, string message)
        {
            InitializeComponent();
            Text = title;
            lblMessage.Text = message;
            // After InitializeComponent, so the designer font does not overwrite the user's.
            selectTheFont();
        }

        public void selectTheFont()
        {
            Font = GuiEnvironment.FontSettings;
            lblMessage.Font = Font;
        }

        private void InitializeComponent()
        {
            btnOk = new Button();
            lblMessage = new Label();
            SuspendLayout();
            // 
            // btnOk
            // 
            btnOk.DialogResult = DialogResult.OK;
            btnOk.Location = new Point(105, 70);
            btnOk.Name = "btnOk";
            btnOk.Size = new Size(96, 23);
            btnOk.TabIndex = 0;
            btnOk.Text = "OK";
            btnOk.UseVisualStyleBackColor = true;
            // 
            // lblMessage
            // 
            lblMessage.Location = new Point(12, 9);
            lblMessage.Name = "lblMessage";
            lblMessage.Size = new Size(276, 45);
            lblMessage.TabIndex = 1;
            lblMessage.TextAlign = ContentAlignment.TopCenter;
            // 
            // OkForm
            // 
            AcceptButton = btnOk;
            CancelButton = btnOk;
            ClientSize = new Size(300, 105);
            Controls.Add(btnOk);
            Controls.Add(lblMessage);
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = false;
            MinimizeBox = false;
            Name = "OkForm";
            ShowInTaskbar = false;
            StartPosition = FormStartPosition.CenterParent;
            ResumeLayout(false);
        }
    }
}
