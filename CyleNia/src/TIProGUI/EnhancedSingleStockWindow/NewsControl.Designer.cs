namespace CyleNia.TIProGUI.EnhancedSingleStockWindow
{
    partial class NewsControl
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
            this.dataGridViewTextBoxColumn1 = new System.Windows.Forms.DataGridViewTextBoxColumn();
            this.dataGridViewTextBoxColumn2 = new System.Windows.Forms.DataGridViewTextBoxColumn();
            this.pnlArticles = new System.Windows.Forms.Panel();
            this.lblETP = new System.Windows.Forms.Label();
            this.pnlArticles.SuspendLayout();
            this.SuspendLayout();
            // 
            // dataGridViewTextBoxColumn1
            // 
            this.dataGridViewTextBoxColumn1.HeaderText = "Column1";
            this.dataGridViewTextBoxColumn1.MinimumWidth = 8;
            this.dataGridViewTextBoxColumn1.Name = "dataGridViewTextBoxColumn1";
            this.dataGridViewTextBoxColumn1.Width = 150;
            // 
            // dataGridViewTextBoxColumn2
            // 
            this.dataGridViewTextBoxColumn2.HeaderText = "Column1";
            this.dataGridViewTextBoxColumn2.MinimumWidth = 8;
            this.dataGridViewTextBoxColumn2.Name = "dataGridViewTextBoxColumn2";
            this.dataGridViewTextBoxColumn2.Width = 150;
            // 
            // pnlArticles
            // 
            this.pnlArticles.AutoScroll = true;
            this.pnlArticles.BackColor = System.Drawing.SystemColors.ControlDark;
            this.pnlArticles.Controls.Add(this.lblETP);
            this.pnlArticles.Dock = System.Windows.Forms.DockStyle.Fill;
            this.pnlArticles.Location = new System.Drawing.Point(0, 0);
            this.pnlArticles.Name = "pnlArticles";
            this.pnlArticles.Size = new System.Drawing.Size(670, 422);
            this.pnlArticles.TabIndex = 0;
            this.pnlArticles.Resize += new System.EventHandler(this.pnlArticles_Resize);
            // 
            // lblETP
            // 
            this.lblETP.Anchor = ((System.Windows.Forms.AnchorStyles)((((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Bottom) | System.Windows.Forms.AnchorStyles.Left) | System.Windows.Forms.AnchorStyles.Right)));
            this.lblETP.BackColor = System.Drawing.SystemColors.ControlDark;
            this.lblETP.Font = new System.Drawing.Font("Microsoft Sans Serif", 14F);
            this.lblETP.ForeColor = System.Drawing.Color.White;
            this.lblETP.Location = new System.Drawing.Point(0, 0);
            this.lblETP.Margin = new System.Windows.Forms.Padding(2, 0, 2, 0);
            this.lblETP.Name = "lblETP";
            this.lblETP.Size = new System.Drawing.Size(670, 422);
            this.lblETP.TabIndex = 0;
            this.lblETP.Text = "";
            this.lblETP.TextAlign = System.Drawing.ContentAlignment.MiddleCenter;
            this.lblETP.UseMnemonic = false;
            // 
            // NewsControl
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.Controls.Add(this.lblETP);
            this.Controls.Add(this.pnlArticles);
            this.Name = "NewsControl";
            this.Size = new System.Drawing.Size(670, 422);
            this.VisibleChanged += new System.EventHandler(this.NewsControl_VisibleChanged);
            this.pnlArticles.ResumeLayout(false);
            this.ResumeLayout(false);
        }

        private System.Windows.Forms.DataGridViewTextBoxColumn dataGridViewTextBoxColumn1;
        private System.Windows.Forms.DataGridViewTextBoxColumn dataGridViewTextBoxColumn2;
        private System.Windows.Forms.Panel pnlArticles;
        private System.Windows.Forms.Label lblETP;
    }
}
