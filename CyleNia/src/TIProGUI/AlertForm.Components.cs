/*
 * Builds the alert window in code: a read-only grid under a strategy bar, a hidden marketing panel
 * over the same area, a shared context menu, and a 50 ms timer.
 */
using System;
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;
using System.Windows.Forms.Integration;

using Informacija;

namespace CyleNia.TIProGUI
{
    public partial class AlertForm : Form, ISaveLayout, ICultureListener, IFont, IGrid, IRowSelect,
        IDemoMode, ICanConfigure, IChildable, IContextMenuStrip, ISnapToGrid, ISupportLimitedMode, IAccountStatusChanged,
        IClearData, OddsMaker.IHoldOddsMakerConfig, ICanRefreshNow, IHaveGrids, ISymbolLinkingChannel, IHandlesStrategies
    {
        /// <summary>
        /// Layout stays suspended while properties are set and resumes only at the end, so the form
        /// lays out once.
        /// </summary>
        private void InitializeComponent()
        {
            components = new Container();
            ComponentResourceManager resources = new ComponentResourceManager(typeof(AlertForm));
            DataGridViewCellStyle alternatingRowStyle = new DataGridViewCellStyle();
            contextMenuStrip1 = new ContextMenuStrip(components);
            configureToolStripMenuItem = new ToolStripMenuItem();
            historyToolStripMenuItem = new ToolStripMenuItem();
            liveToolStripMenuItem = new ToolStripMenuItem();
            todayToolStripMenuItem = new ToolStripMenuItem();
            yesterdayToolStripMenuItem = new ToolStripMenuItem();
            allToolStripMenuItem = new ToolStripMenuItem();
            timeFrameToolStripMenuItem = new ToolStripMenuItem();
            toolStripSeparator2 = new ToolStripSeparator();
            moreToolStripMenuItem = new ToolStripMenuItem();
            sendAlertToToolStripMenuItem = new ToolStripMenuItem();
            dummyToolStripMenuItem = new ToolStripMenuItem();
            symbolLinkingToolStripMenuItem = new ToolStripMenuItem();
            missingSymbolChecktoolStripMenuItem = new ToolStripMenuItem();
            clearToolStripMenuItem = new ToolStripMenuItem();
            duplicateToolStripMenuItem = new ToolStripMenuItem();
            runOddsMakerToolStripMenuItem = new ToolStripMenuItem();
            getHelpAlertMenuItem = new ToolStripMenuItem();
            toolStripSeparator3 = new ToolStripSeparator();
            propertiesToolStripMenuItem = new ToolStripMenuItem();
            actionsToolStripMenuItem = new ToolStripMenuItem();
            showStrategiesToolStripMenuItem = new ToolStripMenuItem();
            textHeadersToolStripMenuItem = new ToolStripMenuItem();
            viewModeToolStripMenuItem = new ToolStripMenuItem();
            newestFirstToolStripMenuItem = new ToolStripMenuItem();
            groupSortByToolStripMenuItem = new ToolStripMenuItem();
            dontRepeatForToolStripMenuItem = new ToolStripMenuItem();
            selectColorsToolStripMenuItem = new ToolStripMenuItem();
            smallBordersToolStripMenuItem = new ToolStripMenuItem();
            speedToolStripMenuItem = new ToolStripMenuItem();
            slowestToolStripMenuItem = new ToolStripMenuItem();
            slowToolStripMenuItem = new ToolStripMenuItem();
            normalToolStripMenuItem = new ToolStripMenuItem();
            fastToolStripMenuItem = new ToolStripMenuItem();
            fasterToolStripMenuItem = new ToolStripMenuItem();
            fastestToolStripMenuItem = new ToolStripMenuItem();
            resizeColumns = new ToolStripMenuItem();
            pinnedToolStripMenuItem = new ToolStripMenuItem();
            graphicalIndicatorToolStripMenuItem = new ToolStripMenuItem();
            toolStripSeparator1 = new ToolStripSeparator();
            saveToCloudStripMenuItem = new ToolStripMenuItem();
            collaborateToolStripMenuItem = new ToolStripMenuItem();
            saveAsToolStripMenuItem = new ToolStripMenuItem();
            loadFromCloudStripMenuItem = new ToolStripMenuItem();
            saveContentsToolStripMenuItem = new ToolStripMenuItem();
            saveAsDefaultToolStripMenuItem = new ToolStripMenuItem();
            streamingAlertsTimer = new System.Windows.Forms.Timer(components);
            formSnapper1 = new FormSnapper(components);
            pnlMarketing = new CustomPanel();
            lblGoBack = new LinkLabel();
            linkLabel = new LinkLabel();
            lblMessage = new Label();
            tableLayoutPanel1 = new TableLayoutPanel();
            tableLayoutPanelStrategies = new TableLayoutPanel();
            elementHost1 = ComboMenuHost.Create(out comboMenu);
            pnlHider = new Panel();
            picBoxHide = new PictureBox();
            dataGridView1 = new DataGridView();
            contextMenuStrip1.SuspendLayout();
            pnlMarketing.SuspendLayout();
            tableLayoutPanel1.SuspendLayout();
            tableLayoutPanelStrategies.SuspendLayout();
            pnlHider.SuspendLayout();
            ((ISupportInitialize)picBoxHide).BeginInit();
            ((ISupportInitialize)dataGridView1).BeginInit();
            SuspendLayout();
            //
            // contextMenuStrip1
            //
            contextMenuStrip1.ImageScalingSize = new Size(20, 20);
            contextMenuStrip1.Items.AddRange(new ToolStripItem[] {
                configureToolStripMenuItem,
                historyToolStripMenuItem,
                sendAlertToToolStripMenuItem,
                symbolLinkingToolStripMenuItem,
                missingSymbolChecktoolStripMenuItem,
                clearToolStripMenuItem,
                duplicateToolStripMenuItem,
                runOddsMakerToolStripMenuItem,
                getHelpAlertMenuItem,
                toolStripSeparator3,
                propertiesToolStripMenuItem,
                resizeColumns,
                pinnedToolStripMenuItem,
                graphicalIndicatorToolStripMenuItem,
                toolStripSeparator1,
                saveToCloudStripMenuItem,
                collaborateToolStripMenuItem,
                saveAsToolStripMenuItem,
                loadFromCloudStripMenuItem,
                saveContentsToolStripMenuItem,
                saveAsDefaultToolStripMenuItem });
            contextMenuStrip1.Name = "contextMenuStrip1";
            contextMenuStrip1.Size = new Size(207, 434);
            contextMenuStrip1.Closing += contextMenuStrip1_Closing;
            contextMenuStrip1.Opening += contextMenuStrip1_Opening;
            //
            // configureToolStripMenuItem
            //
            configureToolStripMenuItem.Name = "configureToolStripMenuItem";
            configureToolStripMenuItem.Size = new Size(206, 22);
            configureToolStripMenuItem.Text = "Configure...";
            configureToolStripMenuItem.Click += configureToolStripMenuItem_Click;
            //
            // historyToolStripMenuItem
            //
            historyToolStripMenuItem.DropDownItems.AddRange(new ToolStripItem[] {
                liveToolStripMenuItem,
                todayToolStripMenuItem,
                yesterdayToolStripMenuItem,
                allToolStripMenuItem,
                timeFrameToolStripMenuItem,
                toolStripSeparator2,
                moreToolStripMenuItem });
            historyToolStripMenuItem.Name = "historyToolStripMenuItem";
            historyToolStripMenuItem.Size = new Size(206, 22);
            historyToolStripMenuItem.Text = "History";
            //
            // liveToolStripMenuItem
            //
            liveToolStripMenuItem.Checked = true;
            liveToolStripMenuItem.CheckState = CheckState.Checked;
            liveToolStripMenuItem.Name = "liveToolStripMenuItem";
            liveToolStripMenuItem.Size = new Size(146, 22);
            liveToolStripMenuItem.Text = "Live";
            liveToolStripMenuItem.Click += liveToolStripMenuItem_Click;
            //
            // todayToolStripMenuItem
            //
            todayToolStripMenuItem.Name = "todayToolStripMenuItem";
            todayToolStripMenuItem.Size = new Size(146, 22);
            todayToolStripMenuItem.Text = "Today";
            todayToolStripMenuItem.Click += todayToolStripMenuItem_Click;
            //
            // yesterdayToolStripMenuItem
            //
            yesterdayToolStripMenuItem.Name = "yesterdayToolStripMenuItem";
            yesterdayToolStripMenuItem.Size = new Size(146, 22);
            yesterdayToolStripMenuItem.Text = "Yesterday";
            yesterdayToolStripMenuItem.Click += yesterdayToolStripMenuItem_Click;
            //
            // allToolStripMenuItem
            //
            allToolStripMenuItem.Name = "allToolStripMenuItem";
            allToolStripMenuItem.Size = new Size(146, 22);
            allToolStripMenuItem.Text = "All";
            allToolStripMenuItem.Click += allToolStripMenuItem_Click;
            //
            // timeFrameToolStripMenuItem
            //
            timeFrameToolStripMenuItem.Name = "timeFrameToolStripMenuItem";
            timeFrameToolStripMenuItem.Size = new Size(146, 22);
            timeFrameToolStripMenuItem.Text = "Time Frame...";
            timeFrameToolStripMenuItem.Click += timeFrameToolStripMenuItem_Click;
            //
            // toolStripSeparator2
            //
            toolStripSeparator2.Name = "toolStripSeparator2";
            toolStripSeparator2.Size = new Size(143, 6);
            //
            // moreToolStripMenuItem
            //
            moreToolStripMenuItem.Name = "moreToolStripMenuItem";
            moreToolStripMenuItem.Size = new Size(146, 22);
            moreToolStripMenuItem.Text = "More";
            moreToolStripMenuItem.Click += moreToolStripMenuItem_Click;
            //
            // sendAlertToToolStripMenuItem
            //
            sendAlertToToolStripMenuItem.DropDownItems.AddRange(new ToolStripItem[] {
                dummyToolStripMenuItem });
            sendAlertToToolStripMenuItem.Name = "sendAlertToToolStripMenuItem";
            sendAlertToToolStripMenuItem.Size = new Size(206, 22);
            sendAlertToToolStripMenuItem.Text = "Send To";
            sendAlertToToolStripMenuItem.Visible = false;
            sendAlertToToolStripMenuItem.MouseEnter += sendAlertToToolStripMenuItem_MouseEnter;
            //
            // dummyToolStripMenuItem
            //
            dummyToolStripMenuItem.Name = "dummyToolStripMenuItem";
            dummyToolStripMenuItem.Size = new Size(116, 22);
            dummyToolStripMenuItem.Text = "dummy";
            //
            // symbolLinkingToolStripMenuItem
            //
            symbolLinkingToolStripMenuItem.Name = "symbolLinkingToolStripMenuItem";
            symbolLinkingToolStripMenuItem.Size = new Size(206, 22);
            symbolLinkingToolStripMenuItem.Text = "Symbol Linking";
            //
            // missingSymbolChecktoolStripMenuItem
            //
            missingSymbolChecktoolStripMenuItem.Name = "missingSymbolChecktoolStripMenuItem";
            missingSymbolChecktoolStripMenuItem.Size = new Size(206, 22);
            missingSymbolChecktoolStripMenuItem.Text = "Missing Symbol Check...";
            missingSymbolChecktoolStripMenuItem.Click += missingSymbolChecktoolStripMenuItem1_Click;
            //
            // clearToolStripMenuItem
            //
            clearToolStripMenuItem.Name = "clearToolStripMenuItem";
            clearToolStripMenuItem.Size = new Size(206, 22);
            clearToolStripMenuItem.Text = "Clear";
            clearToolStripMenuItem.Click += clearToolStripMenuItem_Click;
            //
            // duplicateToolStripMenuItem
            //
            duplicateToolStripMenuItem.Name = "duplicateToolStripMenuItem";
            duplicateToolStripMenuItem.Size = new Size(206, 22);
            duplicateToolStripMenuItem.Text = "Duplicate";
            duplicateToolStripMenuItem.Click += duplicateToolStripMenuItem_Click;
            //
            // runOddsMakerToolStripMenuItem
            //
            runOddsMakerToolStripMenuItem.Name = "runOddsMakerToolStripMenuItem";
            runOddsMakerToolStripMenuItem.Size = new Size(206, 22);
            runOddsMakerToolStripMenuItem.Text = "Run OddsMaker...";
            runOddsMakerToolStripMenuItem.Click += runOddsMakerToolStripMenuItem_Click;
            //
            // getHelpAlertMenuItem
            //
            getHelpAlertMenuItem.Name = "getHelpAlertMenuItem";
            getHelpAlertMenuItem.Size = new Size(206, 22);
            getHelpAlertMenuItem.Text = "Go to Help for Alert";
            getHelpAlertMenuItem.Visible = false;
            getHelpAlertMenuItem.Click += getHelpAlertMenuItem_Click;
            //
            // toolStripSeparator3
            //
            toolStripSeparator3.Name = "toolStripSeparator3";
            toolStripSeparator3.Size = new Size(203, 6);
            //
            // propertiesToolStripMenuItem
            //
            propertiesToolStripMenuItem.DropDownItems.AddRange(new ToolStripItem[] {
                actionsToolStripMenuItem,
                showStrategiesToolStripMenuItem,
                textHeadersToolStripMenuItem,
                viewModeToolStripMenuItem,
                dontRepeatForToolStripMenuItem,
                selectColorsToolStripMenuItem,
                smallBordersToolStripMenuItem,
                speedToolStripMenuItem });
            propertiesToolStripMenuItem.Name = "propertiesToolStripMenuItem";
            propertiesToolStripMenuItem.Size = new Size(206, 22);
            propertiesToolStripMenuItem.Text = "Properties...";
            //
            // actionsToolStripMenuItem
            //
            actionsToolStripMenuItem.Name = "actionsToolStripMenuItem";
            actionsToolStripMenuItem.Size = new Size(183, 22);
            actionsToolStripMenuItem.Text = "Actions...";
            actionsToolStripMenuItem.Click += actionsToolStripMenuItem_Click;
            //
            // showStrategiesToolStripMenuItem
            //
            showStrategiesToolStripMenuItem.Name = "showStrategiesToolStripMenuItem";
            showStrategiesToolStripMenuItem.Size = new Size(183, 22);
            showStrategiesToolStripMenuItem.Text = "Show Strategy Menu";
            showStrategiesToolStripMenuItem.Click += showStrategiesToolStripMenuItem_Click;
            //
            // textHeadersToolStripMenuItem
            //
            textHeadersToolStripMenuItem.Name = "textHeadersToolStripMenuItem";
            textHeadersToolStripMenuItem.Size = new Size(183, 22);
            textHeadersToolStripMenuItem.Text = "Text Headers";
            textHeadersToolStripMenuItem.Click += textHeadersToolStripMenuItem_Click;
            //
            // viewModeToolStripMenuItem
            //
            viewModeToolStripMenuItem.DropDownItems.AddRange(new ToolStripItem[] {
                newestFirstToolStripMenuItem,
                groupSortByToolStripMenuItem });
            viewModeToolStripMenuItem.Name = "viewModeToolStripMenuItem";
            viewModeToolStripMenuItem.Size = new Size(183, 22);
            viewModeToolStripMenuItem.Text = "View Mode";
            //
            // newestFirstToolStripMenuItem
            //
            newestFirstToolStripMenuItem.Name = "newestFirstToolStripMenuItem";
            newestFirstToolStripMenuItem.Size = new Size(170, 22);
            newestFirstToolStripMenuItem.Text = "Newest First";
            newestFirstToolStripMenuItem.Click += newestFirstToolStripMenuItem_Click;
            //
            // groupSortByToolStripMenuItem
            //
            groupSortByToolStripMenuItem.Name = "groupSortByToolStripMenuItem";
            groupSortByToolStripMenuItem.Size = new Size(170, 22);
            groupSortByToolStripMenuItem.Text = "Group and Sort By";
            groupSortByToolStripMenuItem.Click += groupSortByToolStripMenuItem_Click;
            //
            // dontRepeatForToolStripMenuItem
            //
            dontRepeatForToolStripMenuItem.Name = "dontRepeatForToolStripMenuItem";
            dontRepeatForToolStripMenuItem.Size = new Size(183, 22);
            dontRepeatForToolStripMenuItem.Text = "Don't Repeat For...";
            dontRepeatForToolStripMenuItem.Click += dontRepeatForToolStripMenuItem_Click;
            //
            // selectColorsToolStripMenuItem
            //
            selectColorsToolStripMenuItem.Name = "selectColorsToolStripMenuItem";
            selectColorsToolStripMenuItem.Size = new Size(183, 22);
            selectColorsToolStripMenuItem.Text = "Select Colors...";
            selectColorsToolStripMenuItem.Click += selectColorsToolStripMenuItem_Click;
            //
            // smallBordersToolStripMenuItem
            //
            smallBordersToolStripMenuItem.CheckOnClick = true;
            smallBordersToolStripMenuItem.Name = "smallBordersToolStripMenuItem";
            smallBordersToolStripMenuItem.Size = new Size(183, 22);
            smallBordersToolStripMenuItem.Text = "Small Borders";
            smallBordersToolStripMenuItem.Click += SmallBordersToolStripMenuItem_Click;
            //
            // speedToolStripMenuItem
            //
            speedToolStripMenuItem.DropDownItems.AddRange(new ToolStripItem[] {
                slowestToolStripMenuItem,
                slowToolStripMenuItem,
                normalToolStripMenuItem,
                fastToolStripMenuItem,
                fasterToolStripMenuItem,
                fastestToolStripMenuItem });
            speedToolStripMenuItem.Name = "speedToolStripMenuItem";
            speedToolStripMenuItem.Size = new Size(183, 22);
            speedToolStripMenuItem.Text = "Speed";
            //
            // slowestToolStripMenuItem
            //
            slowestToolStripMenuItem.Name = "slowestToolStripMenuItem";
            slowestToolStripMenuItem.Size = new Size(114, 22);
            slowestToolStripMenuItem.Text = "Slowest";
            slowestToolStripMenuItem.Click += slowestToolStripMenuItem_Click;
            //
            // slowToolStripMenuItem
            //
            slowToolStripMenuItem.Name = "slowToolStripMenuItem";
            slowToolStripMenuItem.Size = new Size(114, 22);
            slowToolStripMenuItem.Text = "Slow";
            slowToolStripMenuItem.Click += slowToolStripMenuItem_Click;
            //
            // normalToolStripMenuItem
            //
            normalToolStripMenuItem.Checked = true;
            normalToolStripMenuItem.CheckState = CheckState.Checked;
            normalToolStripMenuItem.Name = "normalToolStripMenuItem";
            normalToolStripMenuItem.Size = new Size(114, 22);
            normalToolStripMenuItem.Text = "Normal";
            normalToolStripMenuItem.Click += normalToolStripMenuItem_Click;
            //
            // fastToolStripMenuItem
            //
            fastToolStripMenuItem.Name = "fastToolStripMenuItem";
            fastToolStripMenuItem.Size = new Size(114, 22);
            fastToolStripMenuItem.Text = "Fast";
            fastToolStripMenuItem.Click += fastToolStripMenuItem_Click;
            //
            // fasterToolStripMenuItem
            //
            fasterToolStripMenuItem.Name = "fasterToolStripMenuItem";
            fasterToolStripMenuItem.Size = new Size(114, 22);
            fasterToolStripMenuItem.Text = "Faster";
            fasterToolStripMenuItem.Click += fasterToolStripMenuItem_Click;
            //
            // fastestToolStripMenuItem
            //
            fastestToolStripMenuItem.Name = "fastestToolStripMenuItem";
            fastestToolStripMenuItem.Size = new Size(114, 22);
            fastestToolStripMenuItem.Text = "Fastest";
            fastestToolStripMenuItem.Click += fastestToolStripMenuItem_Click;
            //
            // resizeColumns
            //
            resizeColumns.Name = "resizeColumns";
            resizeColumns.Size = new Size(206, 22);
            resizeColumns.Text = "Resize Columns";
            resizeColumns.Visible = false;
            resizeColumns.Click += resizeColumns_Click;
            //
            // pinnedToolStripMenuItem
            //
            pinnedToolStripMenuItem.CheckOnClick = true;
            pinnedToolStripMenuItem.Name = "pinnedToolStripMenuItem";
            pinnedToolStripMenuItem.Size = new Size(206, 22);
            pinnedToolStripMenuItem.Text = "Pinned";
            pinnedToolStripMenuItem.Click += pinnedToolStripMenuItem_Click;
            //
            // graphicalIndicatorToolStripMenuItem
            //
            graphicalIndicatorToolStripMenuItem.CheckOnClick = true;
            graphicalIndicatorToolStripMenuItem.Name = "graphicalIndicatorToolStripMenuItem";
            graphicalIndicatorToolStripMenuItem.Size = new Size(206, 22);
            graphicalIndicatorToolStripMenuItem.Text = "Graphical Indicator";
            //
            // toolStripSeparator1
            //
            toolStripSeparator1.Name = "toolStripSeparator1";
            toolStripSeparator1.Size = new Size(203, 6);
            //
            // saveToCloudStripMenuItem
            //
            saveToCloudStripMenuItem.Name = "saveToCloudStripMenuItem";
            saveToCloudStripMenuItem.Size = new Size(206, 22);
            saveToCloudStripMenuItem.Tag = "SaveToCloud";
            saveToCloudStripMenuItem.Text = "Save Or Share To Cloud...";
            saveToCloudStripMenuItem.Click += saveToCloudStripMenuItem_Click;
            //
            // collaborateToolStripMenuItem
            //
            collaborateToolStripMenuItem.Name = "collaborateToolStripMenuItem";
            collaborateToolStripMenuItem.Size = new Size(206, 22);
            collaborateToolStripMenuItem.Text = "Collaborate...";
            collaborateToolStripMenuItem.Click += collaborateToolStripMenuItem_Click;
            //
            // saveAsToolStripMenuItem
            //
            saveAsToolStripMenuItem.Name = "saveAsToolStripMenuItem";
            saveAsToolStripMenuItem.Size = new Size(206, 22);
            saveAsToolStripMenuItem.Text = "Save As...";
            saveAsToolStripMenuItem.Click += saveAsToolStripMenuItem_Click;
            //
            // loadFromCloudStripMenuItem
            //
            loadFromCloudStripMenuItem.Name = "loadFromCloudStripMenuItem";
            loadFromCloudStripMenuItem.Size = new Size(206, 22);
            loadFromCloudStripMenuItem.Text = "Load From Cloud...";
            loadFromCloudStripMenuItem.Click += loadFromCloudStripMenuItem_Click;
            //
            // saveContentsToolStripMenuItem
            //
            saveContentsToolStripMenuItem.Name = "saveContentsToolStripMenuItem";
            saveContentsToolStripMenuItem.Size = new Size(206, 22);
            saveContentsToolStripMenuItem.Text = "Save Contents...";
            saveContentsToolStripMenuItem.Click += saveContentsToolStripMenuItem_Click;
            //
            // saveAsDefaultToolStripMenuItem
            //
            saveAsDefaultToolStripMenuItem.Name = "saveAsDefaultToolStripMenuItem";
            saveAsDefaultToolStripMenuItem.Size = new Size(206, 22);
            saveAsDefaultToolStripMenuItem.Text = "Save as Default";
            saveAsDefaultToolStripMenuItem.Click += saveAsDefaultToolStripMenuItem_Click;
            //
            // streamingAlertsTimer
            //
            streamingAlertsTimer.Enabled = true;
            streamingAlertsTimer.Interval = 50;
            streamingAlertsTimer.Tick += streamingAlertsTimer_Tick;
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
            // pnlMarketing
            //
            pnlMarketing.BackgroundImage = (Image)resources.GetObject("pnlMarketing.BackgroundImage");
            pnlMarketing.BackgroundImageLayout = ImageLayout.Stretch;
            pnlMarketing.Controls.Add(lblGoBack);
            pnlMarketing.Controls.Add(linkLabel);
            pnlMarketing.Controls.Add(lblMessage);
            pnlMarketing.Cursor = Cursors.Default;
            pnlMarketing.Dock = DockStyle.Fill;
            pnlMarketing.Location = new Point(0, 0);
            pnlMarketing.Name = "pnlMarketing";
            pnlMarketing.Size = new Size(1039, 345);
            pnlMarketing.TabIndex = 4;
            pnlMarketing.Visible = false;
            //
            // lblGoBack
            //
            lblGoBack.AutoSize = true;
            lblGoBack.BackColor = Color.Transparent;
            lblGoBack.Dock = DockStyle.Top;
            lblGoBack.Font = new Font("Microsoft Sans Serif", 12F, FontStyle.Regular, GraphicsUnit.Point, 0);
            lblGoBack.LinkColor = Color.White;
            lblGoBack.Location = new Point(0, 0);
            lblGoBack.Name = "lblGoBack";
            lblGoBack.Size = new Size(80, 20);
            lblGoBack.TabIndex = 2;
            lblGoBack.TabStop = true;
            lblGoBack.Text = "linkLabel1";
            lblGoBack.LinkClicked += lblGoBack_LinkClicked;
            //
            // linkLabel
            //
            linkLabel.Anchor = AnchorStyles.Top | AnchorStyles.Bottom;
            linkLabel.AutoSize = true;
            linkLabel.BackColor = Color.Transparent;
            linkLabel.Font = new Font("Microsoft Sans Serif", 15.75F, FontStyle.Regular, GraphicsUnit.Point, 0);
            linkLabel.Location = new Point(370, 116);
            linkLabel.Name = "linkLabel";
            linkLabel.Size = new Size(110, 25);
            linkLabel.TabIndex = 1;
            linkLabel.TabStop = true;
            linkLabel.Text = "linkLabel1";
            linkLabel.LinkClicked += linkLabel_LinkClicked;
            //
            // lblMessage
            //
            lblMessage.Anchor = AnchorStyles.Top | AnchorStyles.Bottom;
            lblMessage.AutoSize = true;
            lblMessage.BackColor = Color.Transparent;
            lblMessage.Font = new Font("Microsoft Sans Serif", 15.75F, FontStyle.Regular, GraphicsUnit.Point, 0);
            lblMessage.ForeColor = Color.White;
            lblMessage.Location = new Point(330, 31);
            lblMessage.MaximumSize = new Size(400, 0);
            lblMessage.Name = "lblMessage";
            lblMessage.Size = new Size(70, 25);
            lblMessage.TabIndex = 0;
            lblMessage.Text = "label1";
            //
            // tableLayoutPanel1
            //
            tableLayoutPanel1.BackColor = SystemColors.Control;
            tableLayoutPanel1.ColumnCount = 1;
            tableLayoutPanel1.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100F));
            tableLayoutPanel1.Controls.Add(tableLayoutPanelStrategies, 0, 0);
            tableLayoutPanel1.Controls.Add(dataGridView1, 0, 1);
            tableLayoutPanel1.Dock = DockStyle.Fill;
            tableLayoutPanel1.Location = new Point(0, 0);
            tableLayoutPanel1.Margin = new Padding(0);
            tableLayoutPanel1.Name = "tableLayoutPanel1";
            tableLayoutPanel1.RowCount = 2;
            tableLayoutPanel1.RowStyles.Add(new RowStyle());
            tableLayoutPanel1.RowStyles.Add(new RowStyle(SizeType.Percent, 100F));
            tableLayoutPanel1.Size = new Size(1039, 345);
            tableLayoutPanel1.TabIndex = 3;
            //
            // tableLayoutPanelStrategies
            //
            tableLayoutPanelStrategies.ColumnCount = 2;
            tableLayoutPanelStrategies.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100F));
            tableLayoutPanelStrategies.ColumnStyles.Add(new ColumnStyle());
            tableLayoutPanelStrategies.Controls.Add(elementHost1, 0, 0);
            tableLayoutPanelStrategies.Controls.Add(pnlHider, 1, 0);
            tableLayoutPanelStrategies.Dock = DockStyle.Fill;
            tableLayoutPanelStrategies.Location = new Point(0, 0);
            tableLayoutPanelStrategies.Margin = new Padding(0);
            tableLayoutPanelStrategies.Name = "tableLayoutPanelStrategies";
            tableLayoutPanelStrategies.RowCount = 1;
            tableLayoutPanelStrategies.RowStyles.Add(new RowStyle(SizeType.Percent, 100F));
            tableLayoutPanelStrategies.Size = new Size(1039, 26);
            tableLayoutPanelStrategies.TabIndex = 5;
            //
            // elementHost1
            //
            elementHost1.Dock = DockStyle.Fill;
            elementHost1.Location = new Point(0, 0);
            elementHost1.Margin = new Padding(0);
            elementHost1.Name = "elementHost1";
            elementHost1.Size = new Size(1004, 26);
            elementHost1.TabIndex = 3;
            elementHost1.Text = "elementHost1";
            //
            // pnlHider
            //
            pnlHider.Anchor = AnchorStyles.Top | AnchorStyles.Right;
            pnlHider.Controls.Add(picBoxHide);
            pnlHider.Location = new Point(1007, 3);
            pnlHider.Name = "pnlHider";
            pnlHider.Size = new Size(29, 20);
            pnlHider.TabIndex = 4;
            //
            // picBoxHide
            //
            picBoxHide.Anchor = AnchorStyles.Top | AnchorStyles.Right;
            picBoxHide.Image = (Image)resources.GetObject("picBoxHide.Image");
            picBoxHide.Location = new Point(16, 8);
            picBoxHide.Name = "picBoxHide";
            picBoxHide.Size = new Size(14, 23);
            picBoxHide.TabIndex = 4;
            picBoxHide.TabStop = false;
            picBoxHide.Click += picBoxHide_Click;
            //
            // dataGridView1
            //
            dataGridView1.AllowUserToAddRows = false;
            dataGridView1.AllowUserToDeleteRows = false;
            dataGridView1.AllowUserToOrderColumns = true;
            dataGridView1.AllowUserToResizeRows = false;
            alternatingRowStyle.BackColor = Color.Gainsboro;
            dataGridView1.AlternatingRowsDefaultCellStyle = alternatingRowStyle;
            dataGridView1.AutoSizeRowsMode = DataGridViewAutoSizeRowsMode.AllCells;
            dataGridView1.ColumnHeadersBorderStyle = DataGridViewHeaderBorderStyle.Single;
            dataGridView1.ColumnHeadersHeightSizeMode = DataGridViewColumnHeadersHeightSizeMode.AutoSize;
            dataGridView1.ContextMenuStrip = contextMenuStrip1;
            dataGridView1.Dock = DockStyle.Fill;
            dataGridView1.Location = new Point(0, 26);
            dataGridView1.Margin = new Padding(0);
            dataGridView1.Name = "dataGridView1";
            dataGridView1.ReadOnly = true;
            dataGridView1.RowHeadersVisible = false;
            dataGridView1.RowHeadersWidth = 51;
            dataGridView1.SelectionMode = DataGridViewSelectionMode.FullRowSelect;
            dataGridView1.ShowRowErrors = false;
            dataGridView1.Size = new Size(1039, 319);
            dataGridView1.TabIndex = 6;
            dataGridView1.CellClick += dataGridView1_CellClick;
            dataGridView1.CellContextMenuStripNeeded += dataGridView1_CellContextMenuStripNeeded;
            dataGridView1.CellDoubleClick += dataGridView1_CellDoubleClick;
            dataGridView1.CellMouseEnter += dataGridView1_CellMouseEnter;
            dataGridView1.CellMouseLeave += dataGridView1_CellMouseLeave;
            dataGridView1.ColumnWidthChanged += dataGridView1_ColumnWidthChanged;
            dataGridView1.RowEnter += dataGridView1_RowEnter;
            dataGridView1.RowsAdded += dataGridView1_RowsAdded;
            dataGridView1.KeyUp += dataGridView1_KeyUp;
            //
            // AlertForm
            //
            AutoScaleMode = AutoScaleMode.None;
            ClientSize = new Size(1039, 345);
            Controls.Add(tableLayoutPanel1);
            Controls.Add(pnlMarketing);
            Icon = (Icon)resources.GetObject("$this.Icon");
            Name = "AlertForm";
            Text = "Alerts";
            FormClosed += AlertForm_FormClosed;
            TextChanged += AlertForm_TextChanged;
            VisibleChanged += AlertForm_VisibleChanged;
            contextMenuStrip1.ResumeLayout(false);
            pnlMarketing.ResumeLayout(false);
            pnlMarketing.PerformLayout();
            tableLayoutPanel1.ResumeLayout(false);
            tableLayoutPanelStrategies.ResumeLayout(false);
            pnlHider.ResumeLayout(false);
            ((ISupportInitialize)picBoxHide).EndInit();
            ((ISupportInitialize)dataGridView1).EndInit();
            ResumeLayout(false);
        }
    }
}
