using System.Windows.Forms;

namespace EvvoTia
{
    partial class Robot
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

        private void InitializeComponent()
        {
            this.components = new System.ComponentModel.Container();
            this.menuStrip = new System.Windows.Forms.MenuStrip();
            this.brokersToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.widgetsToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.positionsToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.ordersToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.executionsToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.accountsToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.strategiesToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.messagesToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.summaryToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.calendarToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.performanceToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.profitLossSummaryToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.profitLossDetailToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.hollyToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.moneyMachineToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.moneyMachineMessagesToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.moneyMachineTreemapToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.toolsToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.tableLayoutPanel2 = new System.Windows.Forms.TableLayoutPanel();
            this._profitContinuum = new EvvoTia.ProfitContinuum();
            this._tabControl = new WeifenLuo.WinFormsUI.Docking.DockPanel();
            this.tabControl1 = new System.Windows.Forms.TabControl();
            this.statusStrip = new System.Windows.Forms.StatusStrip();
            this.connectionStatusLabel = new System.Windows.Forms.ToolStripStatusLabel();
            this.statusLabel = new System.Windows.Forms.ToolStripStatusLabel();
            this.linkLabel = new System.Windows.Forms.LinkLabel();
            this.formSnapper1 = new Informacija.FormSnapper(this.components);
            this.menuStrip.SuspendLayout();
            this.tableLayoutPanel2.SuspendLayout();
            this.statusStrip.SuspendLayout();
            this.SuspendLayout();
            //
            // menuStrip
            //
            this.menuStrip.Items.AddRange(new System.Windows.Forms.ToolStripItem[] {
            this.brokersToolStripMenuItem,
            this.widgetsToolStripMenuItem,
            this.moneyMachineToolStripMenuItem,
            this.toolsToolStripMenuItem});
            this.menuStrip.Location = new System.Drawing.Point(0, 0);
            this.menuStrip.Name = "menuStrip";
            this.menuStrip.Size = new System.Drawing.Size(884, 24);
            this.menuStrip.TabIndex = 0;
            //
            // brokersToolStripMenuItem
            //
            this.brokersToolStripMenuItem.Name = "brokersToolStripMenuItem";
            this.brokersToolStripMenuItem.Text = "&Brokers";
            //
            // widgetsToolStripMenuItem
            //
            this.widgetsToolStripMenuItem.DropDownItems.AddRange(new System.Windows.Forms.ToolStripItem[] {
            this.positionsToolStripMenuItem,
            this.ordersToolStripMenuItem,
            this.executionsToolStripMenuItem,
            this.accountsToolStripMenuItem,
            this.strategiesToolStripMenuItem,
            this.messagesToolStripMenuItem,
            this.summaryToolStripMenuItem,
            this.calendarToolStripMenuItem,
            this.performanceToolStripMenuItem,
            this.profitLossSummaryToolStripMenuItem,
            this.profitLossDetailToolStripMenuItem,
            this.hollyToolStripMenuItem});
            this.widgetsToolStripMenuItem.Name = "widgetsToolStripMenuItem";
            this.widgetsToolStripMenuItem.Text = "&Windows";
            this.positionsToolStripMenuItem.Name = "positionsToolStripMenuItem";
            this.positionsToolStripMenuItem.Text = "&Positions";
            this.positionsToolStripMenuItem.Tag = BrokerManagerWidget.Positions;
            this.ordersToolStripMenuItem.Name = "ordersToolStripMenuItem";
            this.ordersToolStripMenuItem.Text = "&Orders";
            this.ordersToolStripMenuItem.Tag = BrokerManagerWidget.Orders;
            this.executionsToolStripMenuItem.Name = "executionsToolStripMenuItem";
            this.executionsToolStripMenuItem.Text = "&Executions";
            this.executionsToolStripMenuItem.Tag = BrokerManagerWidget.Executions;
            this.accountsToolStripMenuItem.Name = "accountsToolStripMenuItem";
            this.accountsToolStripMenuItem.Text = "&Accounts";
            this.accountsToolStripMenuItem.Tag = BrokerManagerWidget.Accounts;
            this.strategiesToolStripMenuItem.Name = "strategiesToolStripMenuItem";
            this.strategiesToolStripMenuItem.Text = "&Strategies";
            this.strategiesToolStripMenuItem.Tag = BrokerManagerWidget.Strategies;
            this.messagesToolStripMenuItem.Name = "messagesToolStripMenuItem";
            this.messagesToolStripMenuItem.Text = "&Messages";
            this.messagesToolStripMenuItem.Tag = BrokerManagerWidget.Messages;
            this.summaryToolStripMenuItem.Name = "summaryToolStripMenuItem";
            this.summaryToolStripMenuItem.Text = "S&ummary";
            this.summaryToolStripMenuItem.Tag = BrokerManagerWidget.Summary;
            this.calendarToolStripMenuItem.Name = "calendarToolStripMenuItem";
            this.calendarToolStripMenuItem.Text = "&Calendar";
            this.calendarToolStripMenuItem.Tag = BrokerManagerWidget.Calendar;
            this.performanceToolStripMenuItem.Name = "performanceToolStripMenuItem";
            this.performanceToolStripMenuItem.Text = "Pe&rformance";
            this.performanceToolStripMenuItem.Tag = BrokerManagerWidget.Performance;
            this.profitLossSummaryToolStripMenuItem.Name = "profitLossSummaryToolStripMenuItem";
            this.profitLossSummaryToolStripMenuItem.Text = "Daily Profit/Loss Summary Chart";
            this.profitLossSummaryToolStripMenuItem.Tag = BrokerManagerWidget.DailyProfitLossSummaryChart;
            this.profitLossDetailToolStripMenuItem.Name = "profitLossDetailToolStripMenuItem";
            this.profitLossDetailToolStripMenuItem.Text = "Daily Profit/Loss Detail Chart";
            this.profitLossDetailToolStripMenuItem.Tag = BrokerManagerWidget.DailyProfitLossDetailChart;
            this.hollyToolStripMenuItem.Name = "hollyToolStripMenuItem";
            this.hollyToolStripMenuItem.Text = "&Holly AI";
            this.hollyToolStripMenuItem.Tag = BrokerManagerWidget.Holly;
            this.widgetsToolStripMenuItem.DropDownItemClicked += new System.Windows.Forms.ToolStripItemClickedEventHandler(this.widgetsToolStripMenuItem_DropDownItemClicked);
            //
            // moneyMachineToolStripMenuItem
            //
            this.moneyMachineToolStripMenuItem.DropDownItems.AddRange(new System.Windows.Forms.ToolStripItem[] {
            this.moneyMachineMessagesToolStripMenuItem,
            this.moneyMachineTreemapToolStripMenuItem});
            this.moneyMachineToolStripMenuItem.Name = "moneyMachineToolStripMenuItem";
            this.moneyMachineToolStripMenuItem.Text = "&Money Machine";
            this.moneyMachineMessagesToolStripMenuItem.Name = "moneyMachineMessagesToolStripMenuItem";
            this.moneyMachineMessagesToolStripMenuItem.Text = "Money Machine &Messages";
            this.moneyMachineMessagesToolStripMenuItem.Tag = BrokerManagerWidget.MoneyMachineMessages;
            this.moneyMachineTreemapToolStripMenuItem.Name = "moneyMachineTreemapToolStripMenuItem";
            this.moneyMachineTreemapToolStripMenuItem.Text = "Money Machine &Treemap";
            this.moneyMachineTreemapToolStripMenuItem.Tag = BrokerManagerWidget.MoneyMachineTreemapChart;
            this.moneyMachineToolStripMenuItem.DropDownItemClicked += new System.Windows.Forms.ToolStripItemClickedEventHandler(this.widgetsToolStripMenuItem_DropDownItemClicked);
            //
            // toolsToolStripMenuItem
            //
            this.toolsToolStripMenuItem.Name = "toolsToolStripMenuItem";
            this.toolsToolStripMenuItem.Text = "&Tools";
            //
            // tableLayoutPanel2
            //
            this.tableLayoutPanel2.ColumnCount = 1;
            this.tableLayoutPanel2.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle(System.Windows.Forms.SizeType.Percent, 100F));
            this.tableLayoutPanel2.Controls.Add(this._profitContinuum, 0, 0);
            this.tableLayoutPanel2.Controls.Add(this._tabControl, 0, 1);
            this.tableLayoutPanel2.Dock = System.Windows.Forms.DockStyle.Fill;
            this.tableLayoutPanel2.Name = "tableLayoutPanel2";
            this.tableLayoutPanel2.RowCount = 2;
            this.tableLayoutPanel2.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.Absolute, 60F));
            this.tableLayoutPanel2.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.Percent, 100F));
            this.tableLayoutPanel2.TabIndex = 1;
            this.tableLayoutPanel2.Paint += new System.Windows.Forms.PaintEventHandler(this.tableLayoutPanel2_Paint);
            //
            // _profitContinuum
            //
            this._profitContinuum.Dock = System.Windows.Forms.DockStyle.Fill;
            this._profitContinuum.Name = "_profitContinuum";
            //
            // _tabControl
            //
            this._tabControl.Dock = System.Windows.Forms.DockStyle.Fill;
            this._tabControl.DocumentStyle = WeifenLuo.WinFormsUI.Docking.DocumentStyle.DockingWindow;
            this._tabControl.Name = "_tabControl";
            this._tabControl.Theme = new WeifenLuo.WinFormsUI.Docking.VS2015BlueTheme();
            //
            // tabControl1 (the tabs of TabPageWithSingleControl widgets; hidden until one is added)
            //
            this.tabControl1.Dock = System.Windows.Forms.DockStyle.Bottom;
            this.tabControl1.Name = "tabControl1";
            this.tabControl1.Height = 200;
            this.tabControl1.Visible = false;
            //
            // statusStrip
            //
            this.statusStrip.Items.AddRange(new System.Windows.Forms.ToolStripItem[] {
            this.connectionStatusLabel,
            this.statusLabel});
            this.statusStrip.Name = "statusStrip";
            this.connectionStatusLabel.Name = "connectionStatusLabel";
            this.connectionStatusLabel.Text = "Not connected";
            this.statusLabel.Name = "statusLabel";
            this.statusLabel.Spring = true;
            this.statusLabel.TextAlign = System.Drawing.ContentAlignment.MiddleLeft;
            //
            // linkLabel (its one link, _link, gets the marketing address when clicked)
            //
            this.linkLabel.Dock = System.Windows.Forms.DockStyle.Top;
            this.linkLabel.Name = "linkLabel";
            this.linkLabel.Text = "Learn about Holly AI and the Money Machine";
            this.linkLabel.TextAlign = System.Drawing.ContentAlignment.MiddleCenter;
            this.linkLabel.Height = 20;
            this.linkLabel.Visible = false;
            this.linkLabel.Links.Clear();
            this._link = new System.Windows.Forms.LinkLabel.Link(0, this.linkLabel.Text.Length);
            this.linkLabel.Links.Add(this._link);
            this.linkLabel.LinkClicked += new System.Windows.Forms.LinkLabelLinkClickedEventHandler(this.linkLabel_LinkClicked);
            //
            // formSnapper1
            //
            this.formSnapper1.ContainerControl = this;
            //
            // Robot
            //
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.ClientSize = new System.Drawing.Size(884, 561);
            this.Controls.Add(this.tableLayoutPanel2);
            this.Controls.Add(this.tabControl1);
            this.Controls.Add(this.linkLabel);
            this.Controls.Add(this.statusStrip);
            this.Controls.Add(this.menuStrip);
            this.MainMenuStrip = this.menuStrip;
            this.Name = "Robot";
            this.Text = "Brokerage Plus";
            this.menuStrip.ResumeLayout(false);
            this.menuStrip.PerformLayout();
            this.tableLayoutPanel2.ResumeLayout(false);
            this.statusStrip.ResumeLayout(false);
            this.statusStrip.PerformLayout();
            this.ResumeLayout(false);
            this.PerformLayout();
        }

        #endregion

        private System.Windows.Forms.MenuStrip menuStrip;
        private System.Windows.Forms.ToolStripMenuItem brokersToolStripMenuItem;
        private System.Windows.Forms.ToolStripMenuItem widgetsToolStripMenuItem;
        private System.Windows.Forms.ToolStripMenuItem positionsToolStripMenuItem;
        private System.Windows.Forms.ToolStripMenuItem ordersToolStripMenuItem;
        private System.Windows.Forms.ToolStripMenuItem executionsToolStripMenuItem;
        private System.Windows.Forms.ToolStripMenuItem accountsToolStripMenuItem;
        private System.Windows.Forms.ToolStripMenuItem strategiesToolStripMenuItem;
        private System.Windows.Forms.ToolStripMenuItem messagesToolStripMenuItem;
        private System.Windows.Forms.ToolStripMenuItem summaryToolStripMenuItem;
        private System.Windows.Forms.ToolStripMenuItem calendarToolStripMenuItem;
        private System.Windows.Forms.ToolStripMenuItem performanceToolStripMenuItem;
        private System.Windows.Forms.ToolStripMenuItem profitLossSummaryToolStripMenuItem;
        private System.Windows.Forms.ToolStripMenuItem profitLossDetailToolStripMenuItem;
        private System.Windows.Forms.ToolStripMenuItem hollyToolStripMenuItem;
        private System.Windows.Forms.ToolStripMenuItem moneyMachineToolStripMenuItem;
        private System.Windows.Forms.ToolStripMenuItem moneyMachineMessagesToolStripMenuItem;
        private System.Windows.Forms.ToolStripMenuItem moneyMachineTreemapToolStripMenuItem;
        private System.Windows.Forms.ToolStripMenuItem toolsToolStripMenuItem;
        private System.Windows.Forms.TableLayoutPanel tableLayoutPanel2;
        private EvvoTia.ProfitContinuum _profitContinuum;
        private WeifenLuo.WinFormsUI.Docking.DockPanel _tabControl;
        private System.Windows.Forms.TabControl tabControl1;
        private System.Windows.Forms.StatusStrip statusStrip;
        private System.Windows.Forms.ToolStripStatusLabel connectionStatusLabel;
        private System.Windows.Forms.ToolStripStatusLabel statusLabel;
        private System.Windows.Forms.LinkLabel linkLabel;
        private System.Windows.Forms.LinkLabel.Link _link;
        private Informacija.FormSnapper formSnapper1;
    }
}
