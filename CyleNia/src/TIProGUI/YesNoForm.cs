/*
 * Modal yes/no dialog: the constructor builds the controls, replaces the placeholder title and
 * question with its arguments, applies the application font and hides the control box. The two
 * buttons carry DialogResult.Yes and DialogResult.No, so clicking either one closes a form shown
 * with ShowDialog and returns that value.
 */
using System.Drawing;
using System.Windows.Forms;

namespace CyleNia.TIProGUI
{
    public class YesNoForm : Form, IFont
    {
        private System.ComponentModel.IContainer components;
        private Button btnYes;
        private Button btnNo;
        private Label lblQuestion;

        public YesNoForm (string title, string question)
        {
            // Must run first; the assignments after it overwrite the "Title" and "Question"
            // placeholders and the fixed label font that it sets.
            InitializeComponent();
            Text = title;
            lblQuestion.Text = question;
            selectTheFont ();
            // Without a control box the title bar shows no close button.
            ControlBox = false;
        }

        public void selectTheFont () {
            Font = GuiEnvironment.FontSettings;
            // The label is set explicitly as well because the designer gave it its own Font, which
            // would otherwise keep it from following the form's font.
            lblQuestion.Font = Font;
        }

        protected override void Dispose (bool disposing)
        {
            // Disposes the designer container only when called with disposing true and only when
            // one exists.
            if (disposing && components != null) {
                components.Dispose ();
            }
            base.Dispose (disposing);
        }

        private void InitializeComponent ()
        {
            btnYes = new Button ();
            btnNo = new Button ();
            lblQuestion = new Label ();
            SuspendLayout ();
            // 
            // btnYes
            // 
            btnYes.DialogResult = DialogResult.Yes;
            btnYes.Location = new Point (43, 70);
            btnYes.Name = "btnYes";
            btnYes.Size = new Size (96, 23);
            btnYes.TabIndex = 0;
            btnYes.Text = "Yes";
            btnYes.UseVisualStyleBackColor = true;
            // 
            // btnNo
            // 
            btnNo.DialogResult = DialogResult.No;
            btnNo.Location = new Point (167, 70);
            btnNo.Name = "btnNo";
            btnNo.Size = new Size (96, 23);
            btnNo.TabIndex = 1;
            btnNo.Text = "No";
            btnNo.UseVisualStyleBackColor = true;
            // 
            // lblQuestion
            // 
            lblQuestion.Font = new Font ("Microsoft Sans Serif", 8.25F, FontStyle.Regular, GraphicsUnit.Point, ((byte)(0)));
            lblQuestion.Location = new Point (12, 9);
            lblQuestion.Name = "lblQuestion";
            lblQuestion.Size = new Size (276, 45);
            lblQuestion.TabIndex = 2;
            lblQuestion.Text = "Question";
            lblQuestion.TextAlign = ContentAlignment.TopCenter;
            // 
            // YesNoForm
            // 
            AcceptButton = btnYes;
            AutoScaleDimensions = new SizeF (6F, 13F);
            AutoScaleMode = AutoScaleMode.Font;
            ClientSize = new Size (303, 105);
            Controls.Add (lblQuestion);
            Controls.Add (btnNo);
            Controls.Add (btnYes);
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = false;
            MinimizeBox = false;
            Name = "YesNoForm";
            // CenterParent places the dialog over its owner when it is shown with ShowDialog.
            StartPosition = FormStartPosition.CenterParent;
            Text = "Title";
            ResumeLayout (false);
        }
    }
}
