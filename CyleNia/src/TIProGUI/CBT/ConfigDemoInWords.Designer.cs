using System.Windows.Forms;

namespace CyleNia.TIProGUI.CBT
{
    partial class ConfigDemoInWords
    {
        /// <summary> 
        /// Required designer variable.
        /// </summary>
        private System.ComponentModel.IContainer components = null;

        /// <summary> 
        /// Clean up any resources being used.
        /// </summary>
        /// <param name="disposing">true if managed resources should be disposed; otherwise, false.</param>
        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        #region Component Designer generated code

        /// <summary> 
        /// Required method for Designer support - do not modify 
        /// the contents of this method with the code editor.
        /// </summary>
        private void InitializeComponent()
        {
            this.inWordsResultRichTextBox = new System.Windows.Forms.RichTextBox();
            this.SuspendLayout();
            // 
            // inWordsResultRichTextBox
            // 
            this.inWordsResultRichTextBox.Dock = System.Windows.Forms.DockStyle.Fill;
            this.inWordsResultRichTextBox.Location = new System.Drawing.Point(0, 0);
            this.inWordsResultRichTextBox.Name = "inWordsResultRichTextBox";
            this.inWordsResultRichTextBox.Size = new System.Drawing.Size(150, 150);
            this.inWordsResultRichTextBox.TabIndex = 1;
            this.inWordsResultRichTextBox.Text = "";
            // 
            // ConfigDemoInWords
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.Controls.Add(this.inWordsResultRichTextBox);
            this.Name = "ConfigDemoInWords";
            this.ResumeLayout(false);

        }

        #endregion
        private System.Windows.Forms.RichTextBox inWordsResultRichTextBox;
    }
}
