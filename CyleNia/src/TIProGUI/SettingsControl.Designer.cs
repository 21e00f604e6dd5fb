namespace CyleNia.TIProGUI
{
    partial class SettingsControl
    {
        private System.ComponentModel.IContainer components = null;

        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        private void InitializeComponent()
        {
            this.roundedPanelMain = new RoundedPanel();
            this.roundedPanel1 = new RoundedPanel();
            this.roundedPanelBottom = new RoundedPanel();
            this.labelBottomPanelArrow = new System.Windows.Forms.Label();
            this.labelBottomPanel = new System.Windows.Forms.Label();
            this.roundedPanelTop = new RoundedPanel();
            this.labelTopPanelArrow = new System.Windows.Forms.Label();
            this.labelTopPanel = new System.Windows.Forms.Label();
            this.roundedPanelMain.SuspendLayout();
            this.roundedPanelBottom.SuspendLayout();
            this.roundedPanelTop.SuspendLayout();
            this.SuspendLayout();
            // 
            // roundedPanelMain
            // 
            this.roundedPanelMain.BorderColor = System.Drawing.SystemColors.ActiveBorder;
            this.roundedPanelMain.BorderFocusColor = System.Drawing.SystemColors.ActiveBorder;
            this.roundedPanelMain.BorderRadius = 5;
            this.roundedPanelMain.BorderSize = 1;
            this.roundedPanelMain.Controls.Add(this.roundedPanel1);
            this.roundedPanelMain.Controls.Add(this.roundedPanelBottom);
            this.roundedPanelMain.Controls.Add(this.roundedPanelTop);
            this.roundedPanelMain.Dock = System.Windows.Forms.DockStyle.Fill;
            this.roundedPanelMain.Location = new System.Drawing.Point(0, 0);
            this.roundedPanelMain.Name = "roundedPanelMain";
            this.roundedPanelMain.Size = new System.Drawing.Size(339, 329);
            this.roundedPanelMain.TabIndex = 0;
            this.roundedPanelMain.UnderlinedStyle = false;
            // 
            // roundedPanel1
            // 
            this.roundedPanel1.BorderColor = System.Drawing.SystemColors.ActiveBorder;
            this.roundedPanel1.BorderFocusColor = System.Drawing.SystemColors.ActiveBorder;
            this.roundedPanel1.BorderRadius = 5;
            this.roundedPanel1.BorderSize = 1;
            this.roundedPanel1.Dock = System.Windows.Forms.DockStyle.Fill;
            this.roundedPanel1.Location = new System.Drawing.Point(0, 35);
            this.roundedPanel1.Name = "roundedPanel1";
            this.roundedPanel1.Size = new System.Drawing.Size(339, 259);
            this.roundedPanel1.TabIndex = 2;
            this.roundedPanel1.UnderlinedStyle = false;
            // 
            // roundedPanelBottom
            // 
            this.roundedPanelBottom.BackColor = System.Drawing.SystemColors.Window;
            this.roundedPanelBottom.BorderColor = System.Drawing.SystemColors.ActiveBorder;
            this.roundedPanelBottom.BorderFocusColor = System.Drawing.SystemColors.ActiveBorder;
            this.roundedPanelBottom.BorderRadius = 5;
            this.roundedPanelBottom.BorderSize = 1;
            this.roundedPanelBottom.Controls.Add(this.labelBottomPanelArrow);
            this.roundedPanelBottom.Controls.Add(this.labelBottomPanel);
            this.roundedPanelBottom.Dock = System.Windows.Forms.DockStyle.Bottom;
            this.roundedPanelBottom.Location = new System.Drawing.Point(0, 294);
            this.roundedPanelBottom.Name = "roundedPanelBottom";
            this.roundedPanelBottom.Size = new System.Drawing.Size(339, 35);
            this.roundedPanelBottom.TabIndex = 1;
            this.roundedPanelBottom.UnderlinedStyle = false;
            this.roundedPanelBottom.Click += new System.EventHandler(this.roundedPanelBottom_Click);
            // 
            // labelBottomPanelArrow
            // 
            this.labelBottomPanelArrow.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Right)));
            this.labelBottomPanelArrow.AutoSize = true;
            this.labelBottomPanelArrow.Font = new System.Drawing.Font("Microsoft Sans Serif", 8.25F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.labelBottomPanelArrow.Location = new System.Drawing.Point(312, 11);
            this.labelBottomPanelArrow.Name = "labelBottomPanelArrow";
            this.labelBottomPanelArrow.Size = new System.Drawing.Size(14, 13);
            this.labelBottomPanelArrow.TabIndex = 2;
            this.labelBottomPanelArrow.Text = ">";
            this.labelBottomPanelArrow.UseMnemonic = false;
            this.labelBottomPanelArrow.Click += new System.EventHandler(this.labelBottomPanelArrow_Click);
            // 
            // labelBottomPanel
            // 
            this.labelBottomPanel.AutoSize = true;
            this.labelBottomPanel.Font = new System.Drawing.Font("Microsoft Sans Serif", 8.25F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.labelBottomPanel.Location = new System.Drawing.Point(15, 11);
            this.labelBottomPanel.Name = "labelBottomPanel";
            this.labelBottomPanel.Size = new System.Drawing.Size(105, 13);
            this.labelBottomPanel.TabIndex = 1;
            this.labelBottomPanel.Text = "labelBottomPanel";
            this.labelBottomPanel.UseMnemonic = false;
            this.labelBottomPanel.Click += new System.EventHandler(this.labelBottomPanel_Click);
            // 
            // roundedPanelTop
            // 
            this.roundedPanelTop.BackColor = System.Drawing.SystemColors.Window;
            this.roundedPanelTop.BorderColor = System.Drawing.SystemColors.ActiveBorder;
            this.roundedPanelTop.BorderFocusColor = System.Drawing.SystemColors.ActiveBorder;
            this.roundedPanelTop.BorderRadius = 5;
            this.roundedPanelTop.BorderSize = 1;
            this.roundedPanelTop.Controls.Add(this.labelTopPanelArrow);
            this.roundedPanelTop.Controls.Add(this.labelTopPanel);
            this.roundedPanelTop.Dock = System.Windows.Forms.DockStyle.Top;
            this.roundedPanelTop.Location = new System.Drawing.Point(0, 0);
            this.roundedPanelTop.Name = "roundedPanelTop";
            this.roundedPanelTop.Size = new System.Drawing.Size(339, 35);
            this.roundedPanelTop.TabIndex = 0;
            this.roundedPanelTop.UnderlinedStyle = false;
            this.roundedPanelTop.Click += new System.EventHandler(this.roundedPanelTop_Click);
            // 
            // labelTopPanelArrow
            // 
            this.labelTopPanelArrow.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Right)));
            this.labelTopPanelArrow.AutoSize = true;
            this.labelTopPanelArrow.Font = new System.Drawing.Font("Microsoft Sans Serif", 8.25F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.labelTopPanelArrow.Location = new System.Drawing.Point(312, 11);
            this.labelTopPanelArrow.Name = "labelTopPanelArrow";
            this.labelTopPanelArrow.Size = new System.Drawing.Size(16, 13);
            this.labelTopPanelArrow.TabIndex = 1;
            this.labelTopPanelArrow.Text = "⌄";
            this.labelTopPanelArrow.UseMnemonic = false;
            this.labelTopPanelArrow.Click += new System.EventHandler(this.labelTopPanelArrow_Click);
            // 
            // labelTopPanel
            // 
            this.labelTopPanel.AutoSize = true;
            this.labelTopPanel.Font = new System.Drawing.Font("Microsoft Sans Serif", 8.25F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.labelTopPanel.Location = new System.Drawing.Point(15, 11);
            this.labelTopPanel.Name = "labelTopPanel";
            this.labelTopPanel.Size = new System.Drawing.Size(88, 13);
            this.labelTopPanel.TabIndex = 0;
            this.labelTopPanel.Text = "labelTopPanel";
            this.labelTopPanel.UseMnemonic = false;
            this.labelTopPanel.Click += new System.EventHandler(this.labelTopPanel_Click);
            // 
            // SettingsControl
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.Controls.Add(this.roundedPanelMain);
            this.Name = "SettingsControl";
            this.Size = new System.Drawing.Size(339, 329);
            this.roundedPanelMain.ResumeLayout(false);
            this.roundedPanelBottom.ResumeLayout(false);
            this.roundedPanelBottom.PerformLayout();
            this.roundedPanelTop.ResumeLayout(false);
            this.roundedPanelTop.PerformLayout();
            this.ResumeLayout(false);
        }

        private RoundedPanel roundedPanelMain;
        private RoundedPanel roundedPanelTop;
        private RoundedPanel roundedPanelBottom;
        private System.Windows.Forms.Label labelBottomPanel;
        private System.Windows.Forms.Label labelTopPanel;
        private RoundedPanel roundedPanel1;
        private System.Windows.Forms.Label labelBottomPanelArrow;
        private System.Windows.Forms.Label labelTopPanelArrow;
    }
}
