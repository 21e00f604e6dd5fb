using System;
using System.Windows.Forms;
using CyleNia.ZenbeLio;

namespace CyleNia.TIProGUI
{
    /// <summary>
    /// form to enter new theme name
    /// </summary>
    public class AddThemeMessageBox : Form
    {
        /// <summary>
        /// Required designer variable.
        /// </summary>
        private System.ComponentModel.IContainer components;

        /// <summary>
        /// save button
        /// </summary>
        private Button btn_Save;

        /// <summary>
        /// cancel button
        /// </summary>
        private Button btn_Cancel;

        /// <summary>
        /// theme name label
        /// </summary>
        private Label lbl_ThemeName;

        /// <summary>
        /// text field to enter new theme name
        /// </summary>
        private TextBox txtBox_ThemeName;

        /// <summary>
        /// checkbox to indicate the theme is to be used as the default layout
        /// </summary>
        private CheckBox chkBox_UseAsDefaultLayout;

        /// <summary>
        /// gets the theme name
        /// </summary>
        public string ThemeName
        {
            get
            {
                // Trimmed so surrounding spaces accepted by the key filter never reach the stored
                // name.
                return this.txtBox_ThemeName.Text?.Trim();
            }
        }

        /// <summary>
        /// gets whether to use the theme as a default layout
        /// </summary>
        public bool UseAsDefaultLayout
        {
            get
            {
                return this.chkBox_UseAsDefaultLayout.Checked;
            }
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="AddThemeMessageBox"/> class.
        /// </summary>
        public AddThemeMessageBox()
        {
            this.InitializeComponent();
            this.Icon = GuiEnvironment.DefaultIcon.Icon;
            this.StartPosition = FormStartPosition.CenterParent;
            // Both calls give the name box input focus as the dialog opens, so typing starts
            // there.
            this.txtBox_ThemeName.Focus();
            this.txtBox_ThemeName.Select();
        }

        /// <summary>
        /// allow only control keys, whitespace, alphanumeric characters and special _ - ! @ # $ % ^ * ( )
        /// </summary>
        /// <param name="sender">sender object</param>
        /// <param name="e">key press event args</param>
        private void txtBoxThemeName_KeyPress(object sender, KeyPressEventArgs e)
        {
            // Whitespace and control keys such as backspace always pass, so editing is never
            // blocked.
            if (char.IsControl(e.KeyChar) || char.IsWhiteSpace(e.KeyChar) || e.KeyChar == 08)
            {
                return;
            }

            // Compared in lower case, so upper-case letters are allowed too; '&' and '+' are among
            // the rejected symbols.
            string allowAlphaNumericChars = "abcdefghijklmnopqrstuvwxyz0123456789_-!@#$%^*()";

            // Setting Handled drops the key; pasted text does not raise this event and is not
            // filtered here.
            if (!allowAlphaNumericChars.Contains(e.KeyChar.ToString().ToLower()))
            {
                e.Handled = true;
            }
        }

        /// <summary>
        /// Text Box key up event. also check if value is non empty value to enable 'Save' button
        /// </summary>
        /// <param name="sender">sender object</param>
        /// <param name="e">key press event args</param>
        private void txtBoxThemeName_KeyUp(object sender, KeyEventArgs e)
        {
            // Rechecked on every key release, so a name of only spaces keeps Save disabled.
            if (this.IsThemeNameValid())
            {
                this.btn_Save.Enabled = true;
            }
            else
            {
                this.btn_Save.Enabled = false;
            }

            // Enter closes with OK only when Save is enabled, matching a click on Save.
            if (e.KeyCode == Keys.Return && btn_Save.Enabled)
            {
                DialogResult = DialogResult.OK;
                Close();
            }
        }

        /// <summary>
        /// Indicates whether the theme name is empty or not.
        /// </summary>
        /// <returns>true if theme name is valid</returns>
        private bool IsThemeNameValid()
        {
            // Null text is mapped to empty before the value check, so this never throws on a
            // missing text.
            return (this.txtBox_ThemeName.Text?.Trim() ?? string.Empty).HasValue();
        }

        /// <summary>
        /// Clean up any resources being used.
        /// </summary>
        /// <param name="disposing">true if managed resources should be disposed; otherwise, false.</param>
        protected override void Dispose(bool disposing)
        {
            if (disposing && (this.components != null))
            {
                this.components.Dispose();
            }

            base.Dispose(disposing);
        }

        #region Windows Form Designer generated code

        /// <summary>
        /// Required method for Designer support - do not modify
        /// the contents of this method with the code editor.
        /// </summary>
        private void InitializeComponent()
        {
            this.btn_Save = new Button();
            this.btn_Cancel = new Button();
            this.lbl_ThemeName = new Label();
            this.txtBox_ThemeName = new TextBox();
            this.chkBox_UseAsDefaultLayout = new CheckBox();
            this.SuspendLayout();
            //
            // btn_Save
            //
            this.btn_Save.DialogResult = DialogResult.OK;
            this.btn_Save.Enabled = false;
            this.btn_Save.Location = new System.Drawing.Point(152, 44);
            this.btn_Save.Name = "btn_Save";
            this.btn_Save.Size = new System.Drawing.Size(51, 29);
            this.btn_Save.TabIndex = 0;
            this.btn_Save.Text = "Save";
            this.btn_Save.UseVisualStyleBackColor = true;
            //
            // btn_Cancel
            //
            this.btn_Cancel.DialogResult = DialogResult.Cancel;
            this.btn_Cancel.Location = new System.Drawing.Point(205, 44);
            this.btn_Cancel.Name = "btn_Cancel";
            this.btn_Cancel.Size = new System.Drawing.Size(51, 29);
            this.btn_Cancel.TabIndex = 1;
            this.btn_Cancel.Text = "Cancel";
            this.btn_Cancel.UseVisualStyleBackColor = true;
            //
            // lbl_ThemeName
            //
            this.lbl_ThemeName.AutoSize = true;
            this.lbl_ThemeName.Font = new System.Drawing.Font("Microsoft Sans Serif", 8F);
            this.lbl_ThemeName.Location = new System.Drawing.Point(3, 18);
            this.lbl_ThemeName.Name = "lbl_ThemeName";
            this.lbl_ThemeName.Size = new System.Drawing.Size(104, 20);
            this.lbl_ThemeName.TabIndex = 2;
            this.lbl_ThemeName.Text = "Theme Name";
            //
            // txtBox_ThemeName
            //
            this.txtBox_ThemeName.Font = new System.Drawing.Font("Microsoft Sans Serif", 8F);
            this.txtBox_ThemeName.Location = new System.Drawing.Point(126, 12);
            this.txtBox_ThemeName.Name = "txtBox_ThemeName";
            this.txtBox_ThemeName.Size = new System.Drawing.Size(130, 26);
            this.txtBox_ThemeName.TabIndex = 3;
            this.txtBox_ThemeName.MaxLength = 14;
            this.txtBox_ThemeName.KeyPress += this.txtBoxThemeName_KeyPress;
            this.txtBox_ThemeName.KeyUp += this.txtBoxThemeName_KeyUp;
            //
            // chkBox_UseAsDefaultLayout
            //
            this.chkBox_UseAsDefaultLayout.AutoSize = true;
            this.chkBox_UseAsDefaultLayout.Location = new System.Drawing.Point(7, 48);
            this.chkBox_UseAsDefaultLayout.Name = "chkBox_UseAsDefaultLayout";
            this.chkBox_UseAsDefaultLayout.Size = new System.Drawing.Size(193, 24);
            this.chkBox_UseAsDefaultLayout.TabIndex = 4;
            this.chkBox_UseAsDefaultLayout.Text = "Use as Default Layout";
            this.chkBox_UseAsDefaultLayout.UseVisualStyleBackColor = true;
            //
            // AddThemeMessageBox
            //
            this.ClientSize = new System.Drawing.Size(268, 82);
            this.Controls.Add(this.txtBox_ThemeName);
            this.Controls.Add(this.lbl_ThemeName);
            this.Controls.Add(this.btn_Cancel);
            this.Controls.Add(this.btn_Save);
            this.Controls.Add(this.chkBox_UseAsDefaultLayout);
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.Name = "AddThemeMessageBox";
            this.SizeGripStyle = SizeGripStyle.Hide;
            this.Text = "Add New Theme";
            this.ResumeLayout(false);
            this.PerformLayout();
        }
        #endregion
    }
}
