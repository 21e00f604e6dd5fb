using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;
using System.Windows.Forms.DataVisualization.Charting;
using Informacija;

namespace CyleNia.TIProGUI
{
    partial class TopListForm
    {
        /// <summary>
        /// The window's controls: the strategy strip over the grid (the treemap is added beside
        /// the grid in code), the score cylinder under it, the demo panel, and the context menu.
        /// </summary>
        private void InitializeComponent()
        {
            components = new Container();
            dataGridView1 = new DataGridView();
            contextMenuStrip1 = new ContextMenuStrip(components);
            configureToolStripMenuItem = new ToolStripMenuItem();
            historyToolStripMenuItem = new ToolStripMenuItem();
            liveDuringMarketHoursToolStripMenuItem = new ToolStripMenuItem();
            liveAlwaysToolStripMenuItem = new ToolStripMenuItem();
            useHistoricalDateToolStripMenuItem = new ToolStripMenuItem();
            setRecordCountToolStripMenuItem = new ToolStripMenuItem();
            toolStripSeparator1 = new ToolStripSeparator();
            collaborateToolStripMenuItem = new ToolStripMenuItem();
            duplicateToolStripMenuItem = new ToolStripMenuItem();
            saveAsToolStripMenuItem = new ToolStripMenuItem();
            saveContentsToolStripMenuItem = new ToolStripMenuItem();
            saveAsDefaultToolStripMenuItem = new ToolStripMenuItem();
            saveToCloudToolStripMenuItem = new ToolStripMenuItem();
            toolStripSeparator2 = new ToolStripSeparator();
            sendSymbolToToolStripMenuItem = new ToolStripMenuItem();
            dummyToolStripMenuItem = new ToolStripMenuItem();
            symbolLinkingToolStripMenuItem = new ToolStripMenuItem();
            realTimeStockRaceToolStripMenuItem = new ToolStripMenuItem();
            toolStripSeparator3 = new ToolStripSeparator();
            propertiesToolStripMenuItem = new ToolStripMenuItem();
            resizeColumns = new ToolStripMenuItem();
            freezeToolStripMenuItem1 = new ToolStripMenuItem();
            textHeadersToolStripMenuItem = new ToolStripMenuItem();
            selectColorsToolStripMenuItem = new ToolStripMenuItem();
            graphicalIndicatorToolStripMenuItem = new ToolStripMenuItem();
            smallBordersToolStripMenuItem = new ToolStripMenuItem();
            showStrategiesStripMenuItem = new ToolStripMenuItem();
            showScoreCylinderToolStripMenuItem = new ToolStripMenuItem();
            showTreemapToolStripMenuItem = new ToolStripMenuItem();
            showTreemapSortMenu = new ToolStripMenuItem();
            pinnedToolStripMenuItem = new ToolStripMenuItem();
            showChromeDevToolsToolStripMenuItem = new ToolStripMenuItem();
            formSnapper1 = new FormSnapper(components);
            tableLayoutPanel1 = new TableLayoutPanel();
            tableLayoutPanelStrategies = new TableLayoutPanel();
            elementHost1 = ComboMenuHost.Create(out comboMenu);
            elementHost2 = ComboMenuHost.Create(out cbmColumns);
            pnlHider = new Panel();
            picBoxHide = new PictureBox();
            chart1 = new Chart();
            pnlMarketing = new CustomPanel();
            lblGoBack = new LinkLabel();
            linkLabel = new LinkLabel();
            lblMessage = new Label();
            ((ISupportInitialize)dataGridView1).BeginInit();
            contextMenuStrip1.SuspendLayout();
            tableLayoutPanel1.SuspendLayout();
            tableLayoutPanelStrategies.SuspendLayout();
            pnlHider.SuspendLayout();
            ((ISupportInitialize)picBoxHide).BeginInit();
            ((ISupportInitialize)chart1).BeginInit();
            pnlMarketing.SuspendLayout();
            SuspendLayout();
            //
            // dataGridView1
            //
            dataGridView1.AllowUserToAddRows = false;
            dataGridView1.AllowUserToDeleteRows = false;
            dataGridView1.AllowUserToOrderColumns = true;
            dataGridView1.AutoGenerateColumns = false;
            dataGridView1.BackgroundColor = Color.Black;
            dataGridView1.ColumnHeadersHeightSizeMode = DataGridViewColumnHeadersHeightSizeMode.AutoSize;
            dataGridView1.ContextMenuStrip = contextMenuStrip1;
            dataGridView1.Dock = DockStyle.Fill;
            dataGridView1.Margin = new Padding(0);
            dataGridView1.Name = "dataGridView1";
            dataGridView1.ReadOnly = true;
            dataGridView1.RowHeadersVisible = false;
            dataGridView1.RowTemplate.Height = DEFAULT_ROW_HEIGHT;
            dataGridView1.SelectionMode = DataGridViewSelectionMode.FullRowSelect;
            dataGridView1.TabIndex = 0;
            dataGridView1.ClientSizeChanged += dataGridView1_ClientSizeChanged;
            dataGridView1.ColumnDisplayIndexChanged += dataGridView1_ColumnDisplayIndexChanged;
            dataGridView1.Paint += dataGridView1_Paint;
            dataGridView1.Resize += dataGridView1_Resize;
            dataGridView1.RowEnter += dataGridView1_RowEnter;
            dataGridView1.RowPostPaint += dataGridView1_RowPostPaint;
            //
            // contextMenuStrip1
            //
            contextMenuStrip1.Items.AddRange(new ToolStripItem[] {
                configureToolStripMenuItem, historyToolStripMenuItem, toolStripSeparator1,
                collaborateToolStripMenuItem, duplicateToolStripMenuItem, saveAsToolStripMenuItem,
                saveContentsToolStripMenuItem, saveAsDefaultToolStripMenuItem, saveToCloudToolStripMenuItem,
                toolStripSeparator2, sendSymbolToToolStripMenuItem, symbolLinkingToolStripMenuItem,
                realTimeStockRaceToolStripMenuItem, toolStripSeparator3, propertiesToolStripMenuItem });
            contextMenuStrip1.Name = "contextMenuStrip1";
            //
            // the menu items
            //
            configureToolStripMenuItem.Name = "configureToolStripMenuItem";
            configureToolStripMenuItem.Text = "Configure...";
            configureToolStripMenuItem.Click += configureToolStripMenuItem_Click;
            historyToolStripMenuItem.DropDownItems.AddRange(new ToolStripItem[] {
                liveDuringMarketHoursToolStripMenuItem, liveAlwaysToolStripMenuItem,
                useHistoricalDateToolStripMenuItem, setRecordCountToolStripMenuItem });
            historyToolStripMenuItem.Name = "historyToolStripMenuItem";
            historyToolStripMenuItem.Text = "Time Frame";
            liveDuringMarketHoursToolStripMenuItem.Name = "liveDuringMarketHoursToolStripMenuItem";
            liveDuringMarketHoursToolStripMenuItem.Text = "Live during market hours";
            liveDuringMarketHoursToolStripMenuItem.Click += liveDuringMarketHoursToolStripMenuItem_Click;
            liveAlwaysToolStripMenuItem.Name = "liveAlwaysToolStripMenuItem";
            liveAlwaysToolStripMenuItem.Text = "Live always";
            liveAlwaysToolStripMenuItem.Click += liveAlwaysToolStripMenuItem_Click;
            useHistoricalDateToolStripMenuItem.Name = "useHistoricalDateToolStripMenuItem";
            useHistoricalDateToolStripMenuItem.Text = "Historical...";
            useHistoricalDateToolStripMenuItem.Click += useHistoricalDateToolStripMenuItem_Click;
            setRecordCountToolStripMenuItem.Name = "setRecordCountToolStripMenuItem";
            setRecordCountToolStripMenuItem.Text = "Number of rows...";
            setRecordCountToolStripMenuItem.Click += setRecordCountToolStripMenuItem_Click;
            collaborateToolStripMenuItem.Name = "collaborateToolStripMenuItem";
            collaborateToolStripMenuItem.Text = "Collaborate...";
            collaborateToolStripMenuItem.Click += collaborateToolStripMenuItem_Click;
            duplicateToolStripMenuItem.Name = "duplicateToolStripMenuItem";
            duplicateToolStripMenuItem.Text = "Duplicate";
            duplicateToolStripMenuItem.Click += duplicateToolStripMenuItem_Click;
            saveAsToolStripMenuItem.Name = "saveAsToolStripMenuItem";
            saveAsToolStripMenuItem.Text = "Save As...";
            saveAsToolStripMenuItem.Click += saveAsToolStripMenuItem_Click;
            saveContentsToolStripMenuItem.Name = "saveContentsToolStripMenuItem";
            saveContentsToolStripMenuItem.Text = "Save Contents...";
            saveContentsToolStripMenuItem.Click += saveContentsToolStripMenuItem_Click;
            saveAsDefaultToolStripMenuItem.Name = "saveAsDefaultToolStripMenuItem";
            saveAsDefaultToolStripMenuItem.Text = "Save As Default";
            saveAsDefaultToolStripMenuItem.Click += saveAsDefaultToolStripMenuItem_Click;
            saveToCloudToolStripMenuItem.Name = "saveToCloudToolStripMenuItem";
            saveToCloudToolStripMenuItem.Text = "Save to Cloud...";
            saveToCloudToolStripMenuItem.Click += saveToCloudToolStripMenuItem_Click;
            sendSymbolToToolStripMenuItem.DropDownItems.Add(dummyToolStripMenuItem);
            sendSymbolToToolStripMenuItem.Name = "sendSymbolToToolStripMenuItem";
            sendSymbolToToolStripMenuItem.Text = "Send Symbol To";
            sendSymbolToToolStripMenuItem.MouseEnter += sendSymbolToToolStripMenuItem_MouseEnter;
            dummyToolStripMenuItem.Name = "dummyToolStripMenuItem";
            dummyToolStripMenuItem.Text = "dummy";
            symbolLinkingToolStripMenuItem.Name = "symbolLinkingToolStripMenuItem";
            symbolLinkingToolStripMenuItem.Text = "Symbol Linking";
            realTimeStockRaceToolStripMenuItem.Name = "realTimeStockRaceToolStripMenuItem";
            realTimeStockRaceToolStripMenuItem.Text = "Real-Time Stock Race";
            realTimeStockRaceToolStripMenuItem.Click += realTimeStockRaceToolStripMenuItem_Click;
            propertiesToolStripMenuItem.DropDownItems.AddRange(new ToolStripItem[] {
                resizeColumns, freezeToolStripMenuItem1, textHeadersToolStripMenuItem, selectColorsToolStripMenuItem,
                graphicalIndicatorToolStripMenuItem, smallBordersToolStripMenuItem, showStrategiesStripMenuItem,
                showScoreCylinderToolStripMenuItem, showTreemapToolStripMenuItem, showTreemapSortMenu,
                pinnedToolStripMenuItem, showChromeDevToolsToolStripMenuItem });
            propertiesToolStripMenuItem.Name = "propertiesToolStripMenuItem";
            propertiesToolStripMenuItem.Text = "Properties";
            resizeColumns.Name = "resizeColumns";
            resizeColumns.Text = "Resize Columns";
            resizeColumns.Click += resizeColumns_Click;
            freezeToolStripMenuItem1.CheckOnClick = true;
            freezeToolStripMenuItem1.Name = "freezeToolStripMenuItem1";
            freezeToolStripMenuItem1.Text = "Freeze Symbol Column";
            freezeToolStripMenuItem1.Click += freezeToolStripMenuItem1_Click;
            textHeadersToolStripMenuItem.Checked = true;
            textHeadersToolStripMenuItem.Name = "textHeadersToolStripMenuItem";
            textHeadersToolStripMenuItem.Text = "Text Headers";
            textHeadersToolStripMenuItem.Click += textHeadersToolStripMenuItem_Click;
            selectColorsToolStripMenuItem.Name = "selectColorsToolStripMenuItem";
            selectColorsToolStripMenuItem.Text = "Select Colors...";
            graphicalIndicatorToolStripMenuItem.Name = "graphicalIndicatorToolStripMenuItem";
            graphicalIndicatorToolStripMenuItem.Text = "Graphical Indicator";
            smallBordersToolStripMenuItem.CheckOnClick = true;
            smallBordersToolStripMenuItem.Name = "smallBordersToolStripMenuItem";
            smallBordersToolStripMenuItem.Text = "Small Borders";
            smallBordersToolStripMenuItem.Click += smallBordersToolStripMenuItem_Click;
            showStrategiesStripMenuItem.Name = "showStrategiesStripMenuItem";
            showStrategiesStripMenuItem.Text = "Show Strategies";
            showStrategiesStripMenuItem.Click += showStrategiesStripMenuItem_Click;
            showScoreCylinderToolStripMenuItem.CheckOnClick = true;
            showScoreCylinderToolStripMenuItem.Name = "showScoreCylinderToolStripMenuItem";
            showScoreCylinderToolStripMenuItem.Text = "Show Score Cylinder";
            showScoreCylinderToolStripMenuItem.Click += showScoreCylinderToolStripMenuItem_Click;
            showTreemapToolStripMenuItem.Name = "showTreemapToolStripMenuItem";
            showTreemapToolStripMenuItem.Text = "Show Treemap";
            showTreemapToolStripMenuItem.Click += showTreemapToolStripMenuItem_Click;
            showTreemapSortMenu.Name = "showTreemapSortMenu";
            showTreemapSortMenu.Text = "Show Treemap Sort";
            pinnedToolStripMenuItem.CheckOnClick = true;
            pinnedToolStripMenuItem.Name = "pinnedToolStripMenuItem";
            pinnedToolStripMenuItem.Text = "Pinned";
            pinnedToolStripMenuItem.Click += pinnedToolStripMenuItem_Click;
            showChromeDevToolsToolStripMenuItem.Name = "showChromeDevToolsToolStripMenuItem";
            showChromeDevToolsToolStripMenuItem.Text = "Show Chrome Dev Tools";
            showChromeDevToolsToolStripMenuItem.Visible = false;
            showChromeDevToolsToolStripMenuItem.Click += showChromeDevToolsToolStripMenuItem_Click;
            //
            // formSnapper1
            //
            formSnapper1.ContainerControl = this;
            formSnapper1.Enabled = false;
            formSnapper1.FamilyName = "";
            formSnapper1.SnapDistance = 20;
            formSnapper1.Win10HeightAdjustment = 0;
            formSnapper1.Win10WidthAdjustment = 0;
            //
            // tableLayoutPanel1
            //
            tableLayoutPanel1.ColumnCount = 1;
            tableLayoutPanel1.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100F));
            tableLayoutPanel1.Controls.Add(tableLayoutPanelStrategies, 0, 0);
            tableLayoutPanel1.Controls.Add(dataGridView1, 0, 1);
            tableLayoutPanel1.Controls.Add(chart1, 0, 2);
            tableLayoutPanel1.Dock = DockStyle.Fill;
            tableLayoutPanel1.Margin = new Padding(0);
            tableLayoutPanel1.Name = "tableLayoutPanel1";
            tableLayoutPanel1.RowCount = 3;
            tableLayoutPanel1.RowStyles.Add(new RowStyle());
            tableLayoutPanel1.RowStyles.Add(new RowStyle(SizeType.Percent, 100F));
            tableLayoutPanel1.RowStyles.Add(new RowStyle());
            tableLayoutPanel1.TabIndex = 1;
            //
            // tableLayoutPanelStrategies
            //
            tableLayoutPanelStrategies.ColumnCount = 4;
            tableLayoutPanelStrategies.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 60F));
            tableLayoutPanelStrategies.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 40F));
            tableLayoutPanelStrategies.ColumnStyles.Add(new ColumnStyle());
            tableLayoutPanelStrategies.ColumnStyles.Add(new ColumnStyle());
            tableLayoutPanelStrategies.Controls.Add(elementHost1, 0, 0);
            tableLayoutPanelStrategies.Controls.Add(elementHost2, 1, 0);
            tableLayoutPanelStrategies.Controls.Add(pnlHider, 3, 0);
            tableLayoutPanelStrategies.Dock = DockStyle.Fill;
            tableLayoutPanelStrategies.Margin = new Padding(0);
            tableLayoutPanelStrategies.Name = "tableLayoutPanelStrategies";
            tableLayoutPanelStrategies.RowCount = 1;
            tableLayoutPanelStrategies.RowStyles.Add(new RowStyle(SizeType.Percent, 100F));
            tableLayoutPanelStrategies.Size = new Size(600, 26);
            tableLayoutPanelStrategies.TabIndex = 2;
            tableLayoutPanelStrategies.Visible = false;
            tableLayoutPanelStrategies.VisibleChanged += tableLayoutPanelStrategies_VisibleChanged;
            //
            // elementHost1, elementHost2: the strategy and column drop-downs
            //
            elementHost1.Dock = DockStyle.Fill;
            elementHost1.Margin = new Padding(0);
            elementHost1.Name = "elementHost1";
            elementHost1.TabIndex = 3;
            elementHost2.Dock = DockStyle.Fill;
            elementHost2.Margin = new Padding(0);
            elementHost2.Name = "elementHost2";
            elementHost2.TabIndex = 4;
            //
            // pnlHider, picBoxHide
            //
            pnlHider.Anchor = AnchorStyles.Top | AnchorStyles.Right;
            pnlHider.Controls.Add(picBoxHide);
            pnlHider.Name = "pnlHider";
            pnlHider.Size = new Size(29, 20);
            pnlHider.TabIndex = 5;
            picBoxHide.Cursor = Cursors.Hand;
            picBoxHide.Location = new Point(8, 4);
            picBoxHide.Name = "picBoxHide";
            picBoxHide.Size = new Size(14, 14);
            picBoxHide.TabStop = false;
            picBoxHide.Click += picBoxHide_Click;
            //
            // chart1: the score cylinder, one stacked bar of the share above and below the threshold
            //
            ChartArea cylinderArea = new ChartArea("Cylinder");
            cylinderArea.AxisX.Enabled = AxisEnabled.False;
            cylinderArea.AxisY.Enabled = AxisEnabled.False;
            cylinderArea.AxisY.Maximum = 100;
            cylinderArea.Position = new ElementPosition(0, 0, 100, 100);
            chart1.ChartAreas.Add(cylinderArea);
            Series above = new Series("Above") { ChartType = SeriesChartType.StackedBar100, ChartArea = "Cylinder", Color = Color.Green };
            above.Points.AddY(50.0);
            Series below = new Series("Below") { ChartType = SeriesChartType.StackedBar100, ChartArea = "Cylinder", Color = Color.Red };
            below.Points.AddY(50.0);
            chart1.Series.Add(above);
            chart1.Series.Add(below);
            chart1.Dock = DockStyle.Fill;
            chart1.Margin = new Padding(0);
            chart1.Name = "chart1";
            chart1.Size = new Size(600, 20);
            chart1.TabIndex = 6;
            chart1.Visible = false;
            chart1.VisibleChanged += chart1_VisibleChanged;
            //
            // pnlMarketing: shown over everything to demo users
            //
            pnlMarketing.Controls.Add(lblGoBack);
            pnlMarketing.Controls.Add(linkLabel);
            pnlMarketing.Controls.Add(lblMessage);
            pnlMarketing.BackColor = Color.Black;
            pnlMarketing.Dock = DockStyle.Fill;
            pnlMarketing.Name = "pnlMarketing";
            pnlMarketing.TabIndex = 7;
            pnlMarketing.Visible = false;
            lblGoBack.AutoSize = true;
            lblGoBack.BackColor = Color.Transparent;
            lblGoBack.Dock = DockStyle.Top;
            lblGoBack.LinkColor = Color.White;
            lblGoBack.Name = "lblGoBack";
            lblGoBack.TabStop = true;
            lblGoBack.LinkClicked += lblGoBack_LinkClicked;
            linkLabel.Anchor = AnchorStyles.Top;
            linkLabel.AutoSize = true;
            linkLabel.BackColor = Color.Transparent;
            linkLabel.Location = new Point(100, 120);
            linkLabel.Name = "linkLabel";
            linkLabel.TabStop = true;
            linkLabel.LinkClicked += linkLabel_LinkClicked;
            lblMessage.AutoSize = true;
            lblMessage.BackColor = Color.Transparent;
            lblMessage.ForeColor = Color.White;
            lblMessage.Location = new Point(60, 20);
            lblMessage.MaximumSize = new Size(350, 0);
            lblMessage.Name = "lblMessage";
            //
            // TopListForm
            //
            AutoScaleDimensions = new SizeF(6F, 13F);
            AutoScaleMode = AutoScaleMode.Font;
            ClientSize = new Size(600, 345);
            Controls.Add(tableLayoutPanel1);
            Controls.Add(pnlMarketing);
            Name = "TopListForm";
            Text = "Top List";
            FormClosed += TopListForm_FormClosed;
            Shown += TopListForm_Shown;
            TextChanged += TopListForm_TextChanged;
            VisibleChanged += TopListForm_VisibleChanged;
            ((ISupportInitialize)dataGridView1).EndInit();
            contextMenuStrip1.ResumeLayout(false);
            tableLayoutPanel1.ResumeLayout(false);
            tableLayoutPanelStrategies.ResumeLayout(false);
            pnlHider.ResumeLayout(false);
            ((ISupportInitialize)picBoxHide).EndInit();
            ((ISupportInitialize)chart1).EndInit();
            pnlMarketing.ResumeLayout(false);
            pnlMarketing.PerformLayout();
            ResumeLayout(false);
        }
    }
}
