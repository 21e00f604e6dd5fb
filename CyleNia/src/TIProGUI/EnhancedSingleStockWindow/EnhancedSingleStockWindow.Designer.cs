namespace CyleNia.TIProGUI.EnhancedSingleStockWindow
{
    partial class EnhancedSingleStockWindow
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

        #region Windows Form Designer generated code

        /// <summary>
        /// Required method for Designer support - do not modify
        /// the contents of this method with the code editor.
        /// </summary>
        private void InitializeComponent()
        {
            this.components = new System.ComponentModel.Container();
            this.contextMenuStrip1 = new System.Windows.Forms.ContextMenuStrip(this.components);
            this.configureToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.outsideMarketHoursToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.tradeFiltersStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.viewModeToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.competitorsToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.priceActionToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.popOutToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.doSymbolLinkingToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.duplicateToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.copyToClipboardToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.toolStripSeparator1 = new System.Windows.Forms.ToolStripSeparator();
            this.smallBordersToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.fontSmallToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.fontNormalToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.fontLargeToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.fontSizeToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.pinnedToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.toolStripSeparator2 = new System.Windows.Forms.ToolStripSeparator();
            this.saveToCloudToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.saveAsToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.saveAsDefaultToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.formSnapper1 = new Informacija.FormSnapper(this.components);
            this.elementHost1 = new System.Windows.Forms.Integration.ElementHost();
            this.wpF_SingleStock1 = new CyleNia.TIProGUI.EnhancedSingleStockWindow.WPF_SingleStock();
            this.contextMenuStrip1.SuspendLayout();
            this.SuspendLayout();
            // 
            // contextMenuStrip1
            // 
            this.contextMenuStrip1.Items.AddRange(new System.Windows.Forms.ToolStripItem[] {
            this.configureToolStripMenuItem,
            this.outsideMarketHoursToolStripMenuItem,
            this.tradeFiltersStripMenuItem,
            this.viewModeToolStripMenuItem,
            this.popOutToolStripMenuItem,
            this.doSymbolLinkingToolStripMenuItem,
            this.duplicateToolStripMenuItem,
            this.copyToClipboardToolStripMenuItem,
            this.toolStripSeparator1,
            this.smallBordersToolStripMenuItem,
            this.fontSizeToolStripMenuItem,
            this.pinnedToolStripMenuItem,
            this.toolStripSeparator2,
            this.saveToCloudToolStripMenuItem,
            this.saveAsToolStripMenuItem,
            this.saveAsDefaultToolStripMenuItem});
            this.contextMenuStrip1.Name = "contextMenuStrip1";
            this.contextMenuStrip1.Size = new System.Drawing.Size(207, 302);
            this.contextMenuStrip1.Closed += new System.Windows.Forms.ToolStripDropDownClosedEventHandler(this.ContextMenuStrip1_Closed);
            this.contextMenuStrip1.Opening += new System.ComponentModel.CancelEventHandler(this.ContextMenuStrip1_Opening);
            this.contextMenuStrip1.Opened += new System.EventHandler(this.contextMenuStrip1_Opened);
            // 
            // configureToolStripMenuItem
            // 
            this.configureToolStripMenuItem.Name = "configureToolStripMenuItem";
            this.configureToolStripMenuItem.Size = new System.Drawing.Size(206, 22);
            this.configureToolStripMenuItem.Text = "Configure...";
            this.configureToolStripMenuItem.Click += new System.EventHandler(this.ConfigureToolStripMenuItem_Click);
            // 
            // outsideMarketHoursToolStripMenuItem
            // 
            this.outsideMarketHoursToolStripMenuItem.CheckOnClick = true;
            this.outsideMarketHoursToolStripMenuItem.Name = "outsideMarketHoursToolStripMenuItem";
            this.outsideMarketHoursToolStripMenuItem.Size = new System.Drawing.Size(206, 22);
            this.outsideMarketHoursToolStripMenuItem.Text = "Outside Market Hours";
            this.outsideMarketHoursToolStripMenuItem.Click += new System.EventHandler(this.OutsideMarketHoursToolStripMenuItem_Click);
            // 
            // tradeFiltersStripMenuItem
            // 
            this.tradeFiltersStripMenuItem.Name = "tradeFiltersStripMenuItem";
            this.tradeFiltersStripMenuItem.Size = new System.Drawing.Size(206, 22);
            this.tradeFiltersStripMenuItem.Text = "Transaction Filters...";
            this.tradeFiltersStripMenuItem.Click += new System.EventHandler(this.TradeFiltersStripMenuItem_Click);
            // 
            // viewModeToolStripMenuItem
            // 
            this.viewModeToolStripMenuItem.DropDownItems.AddRange(new System.Windows.Forms.ToolStripItem[] {
            this.competitorsToolStripMenuItem,
            this.priceActionToolStripMenuItem});
            this.viewModeToolStripMenuItem.Name = "viewModeToolStripMenuItem";
            this.viewModeToolStripMenuItem.Size = new System.Drawing.Size(206, 22);
            this.viewModeToolStripMenuItem.Text = "View Mode";
            // 
            // competitorsToolStripMenuItem
            // 
            this.competitorsToolStripMenuItem.Name = "competitorsToolStripMenuItem";
            this.competitorsToolStripMenuItem.Size = new System.Drawing.Size(180, 22);
            this.competitorsToolStripMenuItem.Text = "Competitors";
            this.competitorsToolStripMenuItem.Click += new System.EventHandler(this.competitorsToolStripMenuItem_Click);
            // 
            // priceActionToolStripMenuItem
            // 
            this.priceActionToolStripMenuItem.Name = "priceActionToolStripMenuItem";
            this.priceActionToolStripMenuItem.Size = new System.Drawing.Size(180, 22);
            this.priceActionToolStripMenuItem.Text = "Price Action";
            this.priceActionToolStripMenuItem.Click += new System.EventHandler(this.priceActionToolStripMenuItem_Click);
            // 
            // popOutToolStripMenuItem
            // 
            this.popOutToolStripMenuItem.Name = "popOutToolStripMenuItem";
            this.popOutToolStripMenuItem.Size = new System.Drawing.Size(206, 22);
            this.popOutToolStripMenuItem.Text = "Pop Out...";
            this.popOutToolStripMenuItem.Click += new System.EventHandler(this.popOutToolStripMenuItem_Click);
            // 
            // doSymbolLinkingToolStripMenuItem
            // 
            this.doSymbolLinkingToolStripMenuItem.Name = "doSymbolLinkingToolStripMenuItem";
            this.doSymbolLinkingToolStripMenuItem.Size = new System.Drawing.Size(206, 22);
            this.doSymbolLinkingToolStripMenuItem.Text = "Use Symbol Linking";
            this.doSymbolLinkingToolStripMenuItem.Click += new System.EventHandler(this.DoSymbolLinkingToolStripMenuItem_Click);
            // 
            // duplicateToolStripMenuItem
            // 
            this.duplicateToolStripMenuItem.Name = "duplicateToolStripMenuItem";
            this.duplicateToolStripMenuItem.Size = new System.Drawing.Size(206, 22);
            this.duplicateToolStripMenuItem.Text = "Duplicate";
            this.duplicateToolStripMenuItem.Click += new System.EventHandler(this.DuplicateToolStripMenuItem_Click);
            // 
            // copyToClipboardToolStripMenuItem
            // 
            this.copyToClipboardToolStripMenuItem.Name = "duplicateToolStripMenuItem";
            this.copyToClipboardToolStripMenuItem.Size = new System.Drawing.Size(206, 22);
            this.copyToClipboardToolStripMenuItem.Text = "Copy to Clipboard";
            this.copyToClipboardToolStripMenuItem.Click += new System.EventHandler(this.CopyToClipboardToolStripMenuItem_Click);
            // 
            // toolStripSeparator1
            // 
            this.toolStripSeparator1.Name = "toolStripSeparator1";
            this.toolStripSeparator1.Size = new System.Drawing.Size(203, 6);
            // 
            // smallBordersToolStripMenuItem
            // 
            this.smallBordersToolStripMenuItem.CheckOnClick = true;
            this.smallBordersToolStripMenuItem.Name = "smallBordersToolStripMenuItem";
            this.smallBordersToolStripMenuItem.Size = new System.Drawing.Size(206, 22);
            this.smallBordersToolStripMenuItem.Text = "Small Borders";
            this.smallBordersToolStripMenuItem.Click += new System.EventHandler(this.SmallBordersToolStripMenuItem_Click);
            // 
            // fontSizeToolStripMenuItem
            // 
            this.fontSizeToolStripMenuItem.DropDownItems.AddRange(new System.Windows.Forms.ToolStripItem[] {
            this.fontSmallToolStripMenuItem,
            this.fontNormalToolStripMenuItem,
            this.fontLargeToolStripMenuItem});
            this.fontSizeToolStripMenuItem.Name = "fontSizeToolStripMenuItem";
            this.fontSizeToolStripMenuItem.Size = new System.Drawing.Size(205, 22);
            this.fontSizeToolStripMenuItem.Text = "Font Size";
            // 
            // pinnedToolStripMenuItem
            // 
            this.pinnedToolStripMenuItem.CheckOnClick = true;
            this.pinnedToolStripMenuItem.Name = "pinnedToolStripMenuItem";
            this.pinnedToolStripMenuItem.Size = new System.Drawing.Size(206, 22);
            this.pinnedToolStripMenuItem.Text = "Pinned";
            this.pinnedToolStripMenuItem.Click += new System.EventHandler(this.PinnedToolStripMenuItem_Click);
            // 
            // toolStripSeparator2
            // 
            this.toolStripSeparator2.Name = "toolStripSeparator2";
            this.toolStripSeparator2.Size = new System.Drawing.Size(203, 6);
            // 
            // saveToCloudToolStripMenuItem
            // 
            this.saveToCloudToolStripMenuItem.Name = "saveToCloudToolStripMenuItem";
            this.saveToCloudToolStripMenuItem.Size = new System.Drawing.Size(206, 22);
            this.saveToCloudToolStripMenuItem.Text = "Save Or Share To Cloud...";
            this.saveToCloudToolStripMenuItem.Click += new System.EventHandler(this.SaveToCloudToolStripMenuItem_Click);
            // 
            // saveAsToolStripMenuItem
            // 
            this.saveAsToolStripMenuItem.Name = "saveAsToolStripMenuItem";
            this.saveAsToolStripMenuItem.Size = new System.Drawing.Size(206, 22);
            this.saveAsToolStripMenuItem.Text = "Save As...";
            this.saveAsToolStripMenuItem.Click += new System.EventHandler(this.SaveAsToolStripMenuItem_Click);
            // 
            // saveAsDefaultToolStripMenuItem
            // 
            this.saveAsDefaultToolStripMenuItem.Name = "saveAsDefaultToolStripMenuItem";
            this.saveAsDefaultToolStripMenuItem.Size = new System.Drawing.Size(206, 22);
            this.saveAsDefaultToolStripMenuItem.Text = "Save as Default";
            this.saveAsDefaultToolStripMenuItem.Click += new System.EventHandler(this.SaveAsDefaultToolStripMenuItem_Click);
            // 
            // formSnapper1
            // 
            this.formSnapper1.ContainerControl = this;
            this.formSnapper1.Enabled = false;
            this.formSnapper1.FamilyName = "";
            this.formSnapper1.SnapDistance = 20;
            this.formSnapper1.Win10HeightAdjustment = 0;
            this.formSnapper1.Win10WidthAdjustment = 0;
            // 
            // fontSmallToolStripMenuItem
            // 
            this.fontSmallToolStripMenuItem.CheckOnClick = true;
            this.fontSmallToolStripMenuItem.Name = "fontSmallToolStripMenuItem";
            this.fontSmallToolStripMenuItem.Size = new System.Drawing.Size(180, 22);
            this.fontSmallToolStripMenuItem.Text = "Small";
            this.fontSmallToolStripMenuItem.Click += new System.EventHandler(this.SmallToolStripMenuItem_Click);
            // 
            // fontNormalToolStripMenuItem
            // 
            this.fontNormalToolStripMenuItem.CheckOnClick = true;
            this.fontNormalToolStripMenuItem.Name = "fontNormalToolStripMenuItem";
            this.fontNormalToolStripMenuItem.Size = new System.Drawing.Size(180, 22);
            this.fontNormalToolStripMenuItem.Text = "Normal";
            this.fontNormalToolStripMenuItem.Click += new System.EventHandler(this.NormalToolStripMenuItem_Click);
            // 
            // fontLargeToolStripMenuItem
            // 
            this.fontLargeToolStripMenuItem.CheckOnClick = true;
            this.fontLargeToolStripMenuItem.Name = "fontLargeToolStripMenuItem";
            this.fontLargeToolStripMenuItem.Size = new System.Drawing.Size(180, 22);
            this.fontLargeToolStripMenuItem.Text = "Large";
            this.fontLargeToolStripMenuItem.Click += new System.EventHandler(this.LargeToolStripMenuItem_Click);
            // 
            // elementHost1
            // 
            this.elementHost1.Anchor = ((System.Windows.Forms.AnchorStyles)((((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Bottom) 
            | System.Windows.Forms.AnchorStyles.Left) 
            | System.Windows.Forms.AnchorStyles.Right)));
            this.elementHost1.ContextMenuStrip = this.contextMenuStrip1;
            this.elementHost1.Location = new System.Drawing.Point(0, 0);
            this.elementHost1.Name = "elementHost1";
            this.elementHost1.Size = new System.Drawing.Size(548, 344);
            this.elementHost1.TabIndex = 0;
            this.elementHost1.Text = "elementHost1";
            this.elementHost1.Child = this.wpF_SingleStock1;
            // 
            // EnhancedSingleStockWindow
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.BackColor = System.Drawing.SystemColors.Control;
            this.ClientSize = new System.Drawing.Size(547, 344);
            this.Controls.Add(this.elementHost1);
            this.Name = "EnhancedSingleStockWindow";
            this.Text = "EnhancedSingleStockWindow";
            this.Activated += new System.EventHandler(this.EnhancedSingleStockWindow_Activated);
            this.FormClosing += new System.Windows.Forms.FormClosingEventHandler(this.EnhancedSingleStockWindow_FormClosing);
            this.contextMenuStrip1.ResumeLayout(false);
            this.ResumeLayout(false);

        }

        #endregion

        private Informacija.FormSnapper formSnapper1;
        private System.Windows.Forms.Integration.ElementHost elementHost1;
        private WPF_SingleStock wpF_SingleStock1;
        private System.Windows.Forms.ContextMenuStrip contextMenuStrip1;
        private System.Windows.Forms.ToolStripMenuItem configureToolStripMenuItem;
        private System.Windows.Forms.ToolStripMenuItem outsideMarketHoursToolStripMenuItem;
        private System.Windows.Forms.ToolStripMenuItem doSymbolLinkingToolStripMenuItem;
        private System.Windows.Forms.ToolStripMenuItem duplicateToolStripMenuItem;
        private System.Windows.Forms.ToolStripMenuItem copyToClipboardToolStripMenuItem;
        private System.Windows.Forms.ToolStripSeparator toolStripSeparator1;
        private System.Windows.Forms.ToolStripMenuItem smallBordersToolStripMenuItem;
        private System.Windows.Forms.ToolStripMenuItem fontSizeToolStripMenuItem;
        private System.Windows.Forms.ToolStripMenuItem pinnedToolStripMenuItem;
        private System.Windows.Forms.ToolStripSeparator toolStripSeparator2;
        private System.Windows.Forms.ToolStripMenuItem saveToCloudToolStripMenuItem;
        private System.Windows.Forms.ToolStripMenuItem saveAsToolStripMenuItem;
        private System.Windows.Forms.ToolStripMenuItem saveAsDefaultToolStripMenuItem;
        private System.Windows.Forms.ToolStripMenuItem tradeFiltersStripMenuItem;
        private System.Windows.Forms.ToolStripMenuItem viewModeToolStripMenuItem;
        private System.Windows.Forms.ToolStripMenuItem popOutToolStripMenuItem;
        private System.Windows.Forms.ToolStripMenuItem competitorsToolStripMenuItem;
        private System.Windows.Forms.ToolStripMenuItem priceActionToolStripMenuItem;
        private System.Windows.Forms.ToolStripMenuItem fontSmallToolStripMenuItem;
        private System.Windows.Forms.ToolStripMenuItem fontNormalToolStripMenuItem;
        private System.Windows.Forms.ToolStripMenuItem fontLargeToolStripMenuItem;
    }
}
