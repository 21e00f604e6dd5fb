using System;
using System.Windows.Forms;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Collections.Generic;
using CyleNia.TIProSpeechManager;
using CefSharp;
using CefSharp.WinForms;
using LumenWorks.Framework.IO.Csv;
using CyleNia.ServerConnection;
using CyleNia.TIProSpeechManager;
using CyleNia.ZenbeLio;
using System.Speech.Synthesis;
using System.Speech.Synthesis.TtsEngine;
using PointF = System.Drawing.PointF;
using Size = System.Drawing.Size;
using Timer = System.Windows.Forms.Timer;

namespace CyleNia.TIProGUI.RealTimeStockRace
{
    public partial class RealTimeStockRaceForm : Form, CyleNia.ZenbeLio.TopListRequest.Listener, ISymbolLinkingChannel, ISaveLayout, IContextMenuStrip, ISnapToGrid, IFont, IHandlesStrategies
    {
        private void InitializeComponent() {
            this.components = new System.ComponentModel.Container();
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(RealTimeStockRaceForm));
            this.trckRaceProgress = new TrackBar();
            this.numFinishValue = new NumericUpDown();
            this.lblTargetValueTitle = new Label();
            this.label2 = new Label();
            this.cboBasedOn = new ComboBox();
            this.label3 = new Label();
            this.numRaceLanes = new NumericUpDown();
            this.raceTimer = new Timer(this.components);
            this.lblRaceStatus = new Label();
            this.lblRaceClock = new Label();
            this.finishFlagTimer = new Timer(this.components);
            this.cboSortOn = new ComboBox();
            this.label4 = new Label();
            this.radSortOnDescending = new RadioButton();
            this.radSortOnAscending = new RadioButton();
            this.cboGoal = new ComboBox();
            this.label5 = new Label();
            this.pnlSortOrder = new Panel();
            this.pnlDeltaTotal = new Panel();
            this.radBasedOnTotal = new RadioButton();
            this.radBasedOnDelta = new RadioButton();
            this.btnStartStop = new Button();
            this.chkReplaceCars = new CheckBox();
            this.contextMenuStrip1 = new ContextMenuStrip(this.components);
            this.raceSetupToolStripMenuItem = new ToolStripMenuItem();
            this.clearRaceWinnersToolStripMenuItem = new ToolStripMenuItem();
            this.showTopWinnersToolStripMenuItem = new ToolStripMenuItem();
            this.openTopListToolStripMenuItem = new ToolStripMenuItem();
            this.useBrowserInterfaceToolStripMenuItem = new ToolStripMenuItem();
            this.showChromeDevToolsToolStripMenuItem = new ToolStripMenuItem();
            this.restartAutoRunReplayToolStripMenuItem = new ToolStripMenuItem();
            this.toolStripSeparator1 = new ToolStripSeparator();
            this.configureToolStripMenuItem = new ToolStripMenuItem();
            this.symbolLinkingToolStripMenuItem = new ToolStripMenuItem();
            this.duplicateToolStripMenuItem = new ToolStripMenuItem();
            this.pinnedToolStripMenuItem = new ToolStripMenuItem();
            this.darkModeToolStripMenuItem = new ToolStripMenuItem();
            this.laneSizeToolStripMenuItem = new ToolStripMenuItem();
            this.smallToolStripMenuItem = new ToolStripMenuItem();
            this.normalToolStripMenuItem = new ToolStripMenuItem();
            this.largeToolStripMenuItem = new ToolStripMenuItem();
            this.canAttachToMoneyMachineToolStripMenuItem = new ToolStripMenuItem();
            this.toolStripSeparator2 = new ToolStripSeparator();
            this.saveOrShareToCloudToolStripMenuItem = new ToolStripMenuItem();
            this.saveAsToolStripMenuItem = new ToolStripMenuItem();
            this.saveAsDefaultToolStripMenuItem = new ToolStripMenuItem();
            this.pnlFinishLine = new Panel();
            this.picWinnersScrollDown = new PictureBox();
            this.picWinnersScrollUp = new PictureBox();
            this.pnlRaceWinnersHolder = new Panel();
            this.pnlRaceWinners = new Panel();
            this.pnlRaceTopWinners = new Panel();
            this.picFinishLine = new PictureBox();
            this.chkAutoReRun = new CheckBox();
            this.reRunTimer = new Timer(this.components);
            this.btnReplay = new Button();
            this.replayTimer = new Timer(this.components);
            this.pnlRaceSetup = new Panel();
            this.lblCustomReplayInstructions = new Label();
            this.timReplayStartTime = new DateTimePicker();
            this.chkAutoStartReplay = new CheckBox();
            this.cboReplayMode = new ComboBox();
            this.label9 = new Label();
            this.timStartTime = new DateTimePicker();
            this.chkAutoStartAtTime = new CheckBox();
            this.lblReplayTo = new Label();
            this.lblReplayFrom = new Label();
            this.datReplayTo = new DateTimePicker();
            this.datReplayFrom = new DateTimePicker();
            this.chkAutoStartOnLoad = new CheckBox();
            this.chkBiggestLoserWins = new CheckBox();
            this.btnAddEditSymbols = new Button();
            this.raceStartTimer = new Timer(this.components);
            this.lblRaceMinutes = new Label();
            this.pnlRaceStatus = new Panel();
            this.label6 = new Label();
            this.label1 = new Label();
            this.lblRaceBasedOn = new Label();
            this.raceAutoStartTimer = new Timer(this.components);
            this.toolTip1 = new ToolTip(this.components);
            this.btnConfigure = new Button();
            this.btnShare = new Button();
            this.btnLaunchMoneyMachine = new Button();
            this.lblReplayMode = new Label();
            this.replayAutoStartTimer = new Timer(this.components);
            this.formSnapper1 = new Informacija.FormSnapper(this.components);
            this.pnlMain = new Panel();
            this.realTimeStockRaceControl1 = new RealTimeStockRaceControl();
            ((System.ComponentModel.ISupportInitialize)(this.trckRaceProgress)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.numFinishValue)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.numRaceLanes)).BeginInit();
            this.pnlSortOrder.SuspendLayout();
            this.pnlDeltaTotal.SuspendLayout();
            this.contextMenuStrip1.SuspendLayout();
            this.pnlFinishLine.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)(this.picWinnersScrollDown)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.picWinnersScrollUp)).BeginInit();
            this.pnlRaceWinnersHolder.SuspendLayout();
            this.pnlRaceWinners.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)(this.picFinishLine)).BeginInit();
            this.pnlRaceSetup.SuspendLayout();
            this.pnlRaceStatus.SuspendLayout();
            this.pnlMain.SuspendLayout();
            this.SuspendLayout();
            // 
            // trckRaceProgress
            // 
            this.trckRaceProgress.Anchor = AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right;
            this.trckRaceProgress.Location = new Point(14, 290);
            this.trckRaceProgress.Maximum = 100;
            this.trckRaceProgress.Name = "trckRaceProgress";
            this.trckRaceProgress.Size = new Size(505, 45);
            this.trckRaceProgress.TabIndex = 1;
            this.trckRaceProgress.TickFrequency = 5;
            this.trckRaceProgress.Visible = false;
            this.trckRaceProgress.Scroll += new EventHandler(this.trckRaceProgress_Scroll);
            this.trckRaceProgress.ValueChanged += new EventHandler(this.trckRaceProgress_ValueChanged);
            // 
            // numFinishValue
            // 
            this.numFinishValue.Location = new Point(92, 34);
            this.numFinishValue.Maximum = new decimal(new int[] {
            1215752192,
            23,
            0,
            0});
            this.numFinishValue.Minimum = new decimal(new int[] {
            1,
            0,
            0,
            0});
            this.numFinishValue.Name = "numFinishValue";
            this.numFinishValue.Size = new Size(141, 20);
            this.numFinishValue.TabIndex = 3;
            this.numFinishValue.Value = new decimal(new int[] {
            1,
            0,
            0,
            0});
            this.numFinishValue.ValueChanged += new EventHandler(this.numFinishValue_ValueChanged);
            // 
            // lblTargetValueTitle
            // 
            this.lblTargetValueTitle.AutoSize = true;
            this.lblTargetValueTitle.Location = new Point(3, 36);
            this.lblTargetValueTitle.Name = "lblTargetValueTitle";
            this.lblTargetValueTitle.Size = new Size(82, 13);
            this.lblTargetValueTitle.TabIndex = 4;
            this.lblTargetValueTitle.Text = "Minutes to Run:";
            // 
            // label2
            // 
            this.label2.AutoSize = true;
            this.label2.Location = new Point(3, 63);
            this.label2.Name = "label2";
            this.label2.Size = new Size(57, 13);
            this.label2.TabIndex = 5;
            this.label2.Text = "Based On:";
            // 
            // cboBasedOn
            // 
            this.cboBasedOn.DropDownStyle = ComboBoxStyle.DropDownList;
            this.cboBasedOn.FormattingEnabled = true;
            this.cboBasedOn.Location = new Point(68, 60);
            this.cboBasedOn.Name = "cboBasedOn";
            this.cboBasedOn.Size = new Size(174, 21);
            this.cboBasedOn.TabIndex = 6;
            this.cboBasedOn.SelectedIndexChanged += new EventHandler(this.cboBasedOn_SelectedIndexChanged);
            // 
            // label3
            // 
            this.label3.AutoSize = true;
            this.label3.Location = new Point(165, 9);
            this.label3.Name = "label3";
            this.label3.Size = new Size(68, 13);
            this.label3.TabIndex = 8;
            this.label3.Text = "Race Lanes:";
            // 
            // numRaceLanes
            // 
            this.numRaceLanes.Location = new Point(239, 7);
            this.numRaceLanes.Maximum = new decimal(new int[] {
            5,
            0,
            0,
            0});
            this.numRaceLanes.Minimum = new decimal(new int[] {
            3,
            0,
            0,
            0});
            this.numRaceLanes.Name = "numRaceLanes";
            this.numRaceLanes.Size = new Size(52, 20);
            this.numRaceLanes.TabIndex = 7;
            this.numRaceLanes.Value = new decimal(new int[] {
            5,
            0,
            0,
            0});
            // 
            // raceTimer
            // 
            this.raceTimer.Interval = 1000;
            this.raceTimer.Tick += new EventHandler(this.raceTimer_Tick);
            // 
            // lblRaceStatus
            // 
            this.lblRaceStatus.Anchor = AnchorStyles.Bottom | AnchorStyles.Left;
            this.lblRaceStatus.AutoSize = true;
            this.lblRaceStatus.BackColor = Color.White;
            this.lblRaceStatus.Font = new Font("Microsoft Sans Serif", 9F, FontStyle.Bold, GraphicsUnit.Point, 0);
            this.lblRaceStatus.Location = new Point(65, 1);
            this.lblRaceStatus.Name = "lblRaceStatus";
            this.lblRaceStatus.Size = new Size(97, 15);
            this.lblRaceStatus.TabIndex = 10;
            this.lblRaceStatus.Text = "Ready to Start";
            this.lblRaceStatus.TextAlign = ContentAlignment.MiddleLeft;
            // 
            // lblRaceClock
            // 
            this.lblRaceClock.Anchor = AnchorStyles.Bottom | AnchorStyles.Right;
            this.lblRaceClock.Font = new Font("Microsoft Sans Serif", 12F, FontStyle.Bold, GraphicsUnit.Point, 0);
            this.lblRaceClock.Location = new Point(439, 268);
            this.lblRaceClock.Name = "lblRaceClock";
            this.lblRaceClock.Size = new Size(80, 20);
            this.lblRaceClock.TabIndex = 11;
            this.lblRaceClock.Text = "00:00:00";
            this.lblRaceClock.TextAlign = ContentAlignment.MiddleLeft;
            // 
            // finishFlagTimer
            // 
            this.finishFlagTimer.Interval = 2000;
            this.finishFlagTimer.Tick += new EventHandler(this.finishFlagTimer_Tick);
            // 
            // cboSortOn
            // 
            this.cboSortOn.DropDownStyle = ComboBoxStyle.DropDownList;
            this.cboSortOn.FormattingEnabled = true;
            this.cboSortOn.Location = new Point(68, 87);
            this.cboSortOn.Name = "cboSortOn";
            this.cboSortOn.Size = new Size(174, 21);
            this.cboSortOn.TabIndex = 14;
            this.cboSortOn.SelectedIndexChanged += new EventHandler(this.cboSortOn_SelectedIndexChanged);
            // 
            // label4
            // 
            this.label4.AutoSize = true;
            this.label4.Location = new Point(3, 90);
            this.label4.Name = "label4";
            this.label4.Size = new Size(46, 13);
            this.label4.TabIndex = 13;
            this.label4.Text = "Sort On:";
            // 
            // radSortOnDescending
            // 
            this.radSortOnDescending.AutoSize = true;
            this.radSortOnDescending.Checked = true;
            this.radSortOnDescending.Enabled = false;
            this.radSortOnDescending.Location = new Point(3, 3);
            this.radSortOnDescending.Name = "radSortOnDescending";
            this.radSortOnDescending.Size = new Size(82, 17);
            this.radSortOnDescending.TabIndex = 15;
            this.radSortOnDescending.TabStop = true;
            this.radSortOnDescending.Text = "Descending";
            this.radSortOnDescending.UseVisualStyleBackColor = true;
            this.radSortOnDescending.CheckedChanged += new EventHandler(this.radSortOnDescending_CheckedChanged);
            // 
            // radSortOnAscending
            // 
            this.radSortOnAscending.AutoSize = true;
            this.radSortOnAscending.Enabled = false;
            this.radSortOnAscending.Location = new Point(91, 3);
            this.radSortOnAscending.Name = "radSortOnAscending";
            this.radSortOnAscending.Size = new Size(75, 17);
            this.radSortOnAscending.TabIndex = 16;
            this.radSortOnAscending.Text = "Ascending";
            this.radSortOnAscending.UseVisualStyleBackColor = true;
            this.radSortOnAscending.CheckedChanged += new EventHandler(this.radSortOnAscending_CheckedChanged);
            // 
            // cboGoal
            // 
            this.cboGoal.DropDownStyle = ComboBoxStyle.DropDownList;
            this.cboGoal.FormattingEnabled = true;
            this.cboGoal.Items.AddRange(new object[] {
            "Time",
            "Based On Value"});
            this.cboGoal.Location = new Point(41, 6);
            this.cboGoal.Name = "cboGoal";
            this.cboGoal.Size = new Size(103, 21);
            this.cboGoal.TabIndex = 18;
            this.cboGoal.SelectedIndexChanged += new EventHandler(this.cboGoal_SelectedIndexChanged);
            // 
            // label5
            // 
            this.label5.AutoSize = true;
            this.label5.Location = new Point(3, 9);
            this.label5.Name = "label5";
            this.label5.Size = new Size(32, 13);
            this.label5.TabIndex = 17;
            this.label5.Text = "Goal:";
            // 
            // pnlSortOrder
            // 
            this.pnlSortOrder.BorderStyle = BorderStyle.FixedSingle;
            this.pnlSortOrder.Controls.Add(this.radSortOnAscending);
            this.pnlSortOrder.Controls.Add(this.radSortOnDescending);
            this.pnlSortOrder.Location = new Point(248, 85);
            this.pnlSortOrder.Name = "pnlSortOrder";
            this.pnlSortOrder.Size = new Size(172, 26);
            this.pnlSortOrder.TabIndex = 19;
            // 
            // pnlDeltaTotal
            // 
            this.pnlDeltaTotal.BorderStyle = BorderStyle.FixedSingle;
            this.pnlDeltaTotal.Controls.Add(this.radBasedOnTotal);
            this.pnlDeltaTotal.Controls.Add(this.radBasedOnDelta);
            this.pnlDeltaTotal.Location = new Point(248, 58);
            this.pnlDeltaTotal.Name = "pnlDeltaTotal";
            this.pnlDeltaTotal.Size = new Size(172, 25);
            this.pnlDeltaTotal.TabIndex = 20;
            // 
            // radBasedOnTotal
            // 
            this.radBasedOnTotal.AutoSize = true;
            this.radBasedOnTotal.Location = new Point(91, 3);
            this.radBasedOnTotal.Name = "radBasedOnTotal";
            this.radBasedOnTotal.Size = new Size(49, 17);
            this.radBasedOnTotal.TabIndex = 1;
            this.radBasedOnTotal.Text = "Total";
            this.radBasedOnTotal.UseVisualStyleBackColor = true;
            this.radBasedOnTotal.CheckedChanged += new EventHandler(this.radBasedOnTotal_CheckedChanged);
            // 
            // radBasedOnDelta
            // 
            this.radBasedOnDelta.AutoSize = true;
            this.radBasedOnDelta.Checked = true;
            this.radBasedOnDelta.Location = new Point(3, 3);
            this.radBasedOnDelta.Name = "radBasedOnDelta";
            this.radBasedOnDelta.Size = new Size(52, 17);
            this.radBasedOnDelta.TabIndex = 0;
            this.radBasedOnDelta.TabStop = true;
            this.radBasedOnDelta.Text = "Delta";
            this.radBasedOnDelta.UseVisualStyleBackColor = true;
            this.radBasedOnDelta.CheckedChanged += new EventHandler(this.radBasedOnDelta_CheckedChanged);
            // 
            // btnStartStop
            // 
            this.btnStartStop.Anchor = AnchorStyles.Bottom | AnchorStyles.Left;
            this.btnStartStop.BackgroundImage = global::CyleNia.TIProGUI.Properties.Resources.play_enabled;
            this.btnStartStop.BackgroundImageLayout = ImageLayout.Stretch;
            this.btnStartStop.FlatAppearance.BorderSize = 0;
            this.btnStartStop.FlatStyle = FlatStyle.Flat;
            this.btnStartStop.Location = new Point(7, 271);
            this.btnStartStop.Name = "btnStartStop";
            this.btnStartStop.Size = new Size(35, 35);
            this.btnStartStop.TabIndex = 2;
            this.toolTip1.SetToolTip(this.btnStartStop, "Start/Stop Live Race");
            this.btnStartStop.UseVisualStyleBackColor = true;
            this.btnStartStop.Click += new EventHandler(this.btnStartStop_Click);
            // 
            // chkReplaceCars
            // 
            this.chkReplaceCars.AutoSize = true;
            this.chkReplaceCars.Location = new Point(8, 118);
            this.chkReplaceCars.Name = "chkReplaceCars";
            this.chkReplaceCars.Size = new Size(108, 17);
            this.chkReplaceCars.TabIndex = 21;
            this.chkReplaceCars.Text = "Replace Symbols";
            this.chkReplaceCars.UseVisualStyleBackColor = true;
            // 
            // contextMenuStrip1
            // 
            this.contextMenuStrip1.Items.AddRange(new ToolStripItem[] {
            this.raceSetupToolStripMenuItem,
            this.clearRaceWinnersToolStripMenuItem,
            this.showTopWinnersToolStripMenuItem,
            this.openTopListToolStripMenuItem,
            this.useBrowserInterfaceToolStripMenuItem,
            this.showChromeDevToolsToolStripMenuItem,
            this.restartAutoRunReplayToolStripMenuItem,
            this.toolStripSeparator1,
            this.configureToolStripMenuItem,
            this.symbolLinkingToolStripMenuItem,
            this.duplicateToolStripMenuItem,
            this.pinnedToolStripMenuItem,
            this.darkModeToolStripMenuItem,
            this.laneSizeToolStripMenuItem,
            this.canAttachToMoneyMachineToolStripMenuItem,
            this.toolStripSeparator2,
            this.saveOrShareToCloudToolStripMenuItem,
            this.saveAsToolStripMenuItem,
            this.saveAsDefaultToolStripMenuItem});
            this.contextMenuStrip1.Name = "contextMenuStrip1";
            this.contextMenuStrip1.Size = new Size(239, 390);
            this.contextMenuStrip1.Opening += new System.ComponentModel.CancelEventHandler(this.contextMenuStrip1_Opening);
            // 
            // raceSetupToolStripMenuItem
            // 
            this.raceSetupToolStripMenuItem.Name = "raceSetupToolStripMenuItem";
            this.raceSetupToolStripMenuItem.Size = new Size(238, 22);
            this.raceSetupToolStripMenuItem.Text = "Show Race Setup";
            this.raceSetupToolStripMenuItem.Click += new EventHandler(this.raceSetupToolStripMenuItem_Click);
            // 
            // clearRaceWinnersToolStripMenuItem
            // 
            this.clearRaceWinnersToolStripMenuItem.Name = "clearRaceWinnersToolStripMenuItem";
            this.clearRaceWinnersToolStripMenuItem.Size = new Size(238, 22);
            this.clearRaceWinnersToolStripMenuItem.Text = "Clear Race Winners";
            this.clearRaceWinnersToolStripMenuItem.Click += new EventHandler(this.clearRaceWinnersToolStripMenuItem_Click);
            // 
            // showTopWinnersToolStripMenuItem
            // 
            this.showTopWinnersToolStripMenuItem.Name = "showTopWinnersToolStripMenuItem";
            this.showTopWinnersToolStripMenuItem.Size = new Size(238, 22);
            this.showTopWinnersToolStripMenuItem.Text = "Show Top Winners";
            this.showTopWinnersToolStripMenuItem.Click += new EventHandler(this.showTopWinnersToolStripMenuItem_Click);
            // 
            // openTopListToolStripMenuItem
            // 
            this.openTopListToolStripMenuItem.Name = "openTopListToolStripMenuItem";
            this.openTopListToolStripMenuItem.Size = new Size(238, 22);
            this.openTopListToolStripMenuItem.Text = "Open Top List";
            this.openTopListToolStripMenuItem.Click += new EventHandler(this.openTopListToolStripMenuItem_Click);
            // 
            // useBrowserInterfaceToolStripMenuItem
            // 
            this.useBrowserInterfaceToolStripMenuItem.CheckOnClick = true;
            this.useBrowserInterfaceToolStripMenuItem.Name = "useBrowserInterfaceToolStripMenuItem";
            this.useBrowserInterfaceToolStripMenuItem.Size = new Size(238, 22);
            this.useBrowserInterfaceToolStripMenuItem.Text = "Use Browser Interface";
            this.useBrowserInterfaceToolStripMenuItem.Click += new EventHandler(this.useBrowserInterfaceToolStripMenuItem_Click);
            // 
            // showChromeDevToolsToolStripMenuItem
            // 
            this.showChromeDevToolsToolStripMenuItem.Name = "showChromeDevToolsToolStripMenuItem";
            this.showChromeDevToolsToolStripMenuItem.Size = new Size(238, 22);
            this.showChromeDevToolsToolStripMenuItem.Text = "Show Chrome Dev Tools";
            this.showChromeDevToolsToolStripMenuItem.Visible = false;
            this.showChromeDevToolsToolStripMenuItem.Click += new EventHandler(this.showChromeDevToolsToolStripMenuItem_Click);
            // 
            // restartAutoRunReplayToolStripMenuItem
            // 
            this.restartAutoRunReplayToolStripMenuItem.Name = "restartAutoRunReplayToolStripMenuItem";
            this.restartAutoRunReplayToolStripMenuItem.Size = new Size(238, 22);
            this.restartAutoRunReplayToolStripMenuItem.Text = "Restart Auto Run/Replay";
            this.restartAutoRunReplayToolStripMenuItem.Visible = false;
            this.restartAutoRunReplayToolStripMenuItem.Click += new EventHandler(this.restartAutoRunReplayToolStripMenuItem_Click);
            // 
            // toolStripSeparator1
            // 
            this.toolStripSeparator1.Name = "toolStripSeparator1";
            this.toolStripSeparator1.Size = new Size(235, 6);
            // 
            // configureToolStripMenuItem
            // 
            this.configureToolStripMenuItem.Name = "configureToolStripMenuItem";
            this.configureToolStripMenuItem.Size = new Size(238, 22);
            this.configureToolStripMenuItem.Text = "Configure...";
            this.configureToolStripMenuItem.Click += new EventHandler(this.configureToolStripMenuItem_Click);
            // 
            // symbolLinkingToolStripMenuItem
            // 
            this.symbolLinkingToolStripMenuItem.Name = "symbolLinkingToolStripMenuItem";
            this.symbolLinkingToolStripMenuItem.Size = new Size(238, 22);
            this.symbolLinkingToolStripMenuItem.Text = "Symbol Linking";
            // 
            // duplicateToolStripMenuItem
            // 
            this.duplicateToolStripMenuItem.Name = "duplicateToolStripMenuItem";
            this.duplicateToolStripMenuItem.Size = new Size(238, 22);
            this.duplicateToolStripMenuItem.Text = "Duplicate";
            this.duplicateToolStripMenuItem.Click += new EventHandler(this.duplicateToolStripMenuItem_Click);
            // 
            // pinnedToolStripMenuItem
            // 
            this.pinnedToolStripMenuItem.Name = "pinnedToolStripMenuItem";
            this.pinnedToolStripMenuItem.Size = new Size(238, 22);
            this.pinnedToolStripMenuItem.Text = "Pinned";
            this.pinnedToolStripMenuItem.Click += new EventHandler(this.pinnedToolStripMenuItem_Click);
            // 
            // darkModeToolStripMenuItem
            // 
            this.darkModeToolStripMenuItem.CheckOnClick = true;
            this.darkModeToolStripMenuItem.Name = "darkModeToolStripMenuItem";
            this.darkModeToolStripMenuItem.Size = new Size(238, 22);
            this.darkModeToolStripMenuItem.Text = "Dark Mode";
            this.darkModeToolStripMenuItem.Click += new EventHandler(this.darkModeToolStripMenuItem_Click);
            // 
            // laneSizeToolStripMenuItem
            // 
            this.laneSizeToolStripMenuItem.DropDownItems.AddRange(new ToolStripItem[] {
            this.smallToolStripMenuItem,
            this.normalToolStripMenuItem,
            this.largeToolStripMenuItem});
            this.laneSizeToolStripMenuItem.Name = "laneSizeToolStripMenuItem";
            this.laneSizeToolStripMenuItem.Size = new Size(238, 22);
            this.laneSizeToolStripMenuItem.Text = "Lane Size";
            // 
            // smallToolStripMenuItem
            // 
            this.smallToolStripMenuItem.CheckOnClick = true;
            this.smallToolStripMenuItem.Name = "smallToolStripMenuItem";
            this.smallToolStripMenuItem.Size = new Size(114, 22);
            this.smallToolStripMenuItem.Text = "Small";
            this.smallToolStripMenuItem.Click += new EventHandler(this.smallToolStripMenuItem_Click);
            // 
            // normalToolStripMenuItem
            // 
            this.normalToolStripMenuItem.CheckOnClick = true;
            this.normalToolStripMenuItem.Name = "normalToolStripMenuItem";
            this.normalToolStripMenuItem.Size = new Size(114, 22);
            this.normalToolStripMenuItem.Text = "Normal";
            this.normalToolStripMenuItem.Click += new EventHandler(this.normalToolStripMenuItem_Click);
            // 
            // largeToolStripMenuItem
            // 
            this.largeToolStripMenuItem.CheckOnClick = true;
            this.largeToolStripMenuItem.Name = "largeToolStripMenuItem";
            this.largeToolStripMenuItem.Size = new Size(114, 22);
            this.largeToolStripMenuItem.Text = "Large";
            this.largeToolStripMenuItem.Click += new EventHandler(this.largeToolStripMenuItem_Click);
            // 
            // canAttachToMoneyMachineToolStripMenuItem
            // 
            this.canAttachToMoneyMachineToolStripMenuItem.CheckOnClick = true;
            this.canAttachToMoneyMachineToolStripMenuItem.Name = "canAttachToMoneyMachineToolStripMenuItem";
            this.canAttachToMoneyMachineToolStripMenuItem.Size = new Size(238, 22);
            this.canAttachToMoneyMachineToolStripMenuItem.Text = "Can Attach To Money Machine";
            this.canAttachToMoneyMachineToolStripMenuItem.Click += new EventHandler(this.canAttachToMoneyMachineToolStripMenuItem_Click);
            // 
            // toolStripSeparator2
            // 
            this.toolStripSeparator2.Name = "toolStripSeparator2";
            this.toolStripSeparator2.Size = new Size(235, 6);
            // 
            // saveOrShareToCloudToolStripMenuItem
            // 
            this.saveOrShareToCloudToolStripMenuItem.Name = "saveOrShareToCloudToolStripMenuItem";
            this.saveOrShareToCloudToolStripMenuItem.Size = new Size(238, 22);
            this.saveOrShareToCloudToolStripMenuItem.Text = "Save or Share to Cloud...";
            this.saveOrShareToCloudToolStripMenuItem.Click += new EventHandler(this.saveOrShareToCloudToolStripMenuItem_Click);
            // 
            // saveAsToolStripMenuItem
            // 
            this.saveAsToolStripMenuItem.Name = "saveAsToolStripMenuItem";
            this.saveAsToolStripMenuItem.Size = new Size(238, 22);
            this.saveAsToolStripMenuItem.Text = "Save As...";
            this.saveAsToolStripMenuItem.Click += new EventHandler(this.saveAsToolStripMenuItem_Click);
            // 
            // saveAsDefaultToolStripMenuItem
            // 
            this.saveAsDefaultToolStripMenuItem.Name = "saveAsDefaultToolStripMenuItem";
            this.saveAsDefaultToolStripMenuItem.Size = new Size(238, 22);
            this.saveAsDefaultToolStripMenuItem.Text = "Save as Default";
            this.saveAsDefaultToolStripMenuItem.Click += new EventHandler(this.saveAsDefaultToolStripMenuItem_Click);
            // 
            // pnlFinishLine
            // 
            this.pnlFinishLine.Anchor = AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Right;
            this.pnlFinishLine.Controls.Add(this.picWinnersScrollDown);
            this.pnlFinishLine.Controls.Add(this.picWinnersScrollUp);
            this.pnlFinishLine.Controls.Add(this.pnlRaceWinnersHolder);
            this.pnlFinishLine.Controls.Add(this.picFinishLine);
            this.pnlFinishLine.Location = new Point(437, 12);
            this.pnlFinishLine.Name = "pnlFinishLine";
            this.pnlFinishLine.Size = new Size(84, 252);
            this.pnlFinishLine.TabIndex = 22;
            this.pnlFinishLine.Resize += new EventHandler(this.pnlFinishLine_Resize);
            // 
            // picWinnersScrollDown
            // 
            this.picWinnersScrollDown.Anchor = AnchorStyles.Bottom | AnchorStyles.Left;
            this.picWinnersScrollDown.Image = global::CyleNia.TIProGUI.Properties.Resources.down;
            this.picWinnersScrollDown.Location = new Point(5, 227);
            this.picWinnersScrollDown.Name = "picWinnersScrollDown";
            this.picWinnersScrollDown.Size = new Size(75, 20);
            this.picWinnersScrollDown.TabIndex = 13;
            this.picWinnersScrollDown.TabStop = false;
            this.picWinnersScrollDown.Visible = false;
            this.picWinnersScrollDown.Click += new EventHandler(this.picWinnersScrollDown_Click);
            // 
            // picWinnersScrollUp
            // 
            this.picWinnersScrollUp.Image = global::CyleNia.TIProGUI.Properties.Resources.up;
            this.picWinnersScrollUp.Location = new Point(5, 5);
            this.picWinnersScrollUp.Name = "picWinnersScrollUp";
            this.picWinnersScrollUp.Size = new Size(75, 20);
            this.picWinnersScrollUp.TabIndex = 12;
            this.picWinnersScrollUp.TabStop = false;
            this.picWinnersScrollUp.Visible = false;
            this.picWinnersScrollUp.Click += new EventHandler(this.picWinnersScrollUp_Click);
            // 
            // pnlRaceWinnersHolder
            // 
            this.pnlRaceWinnersHolder.BackColor = Color.Black;
            this.pnlRaceWinnersHolder.Controls.Add(this.pnlRaceWinners);
            this.pnlRaceWinnersHolder.Location = new Point(5, 25);
            this.pnlRaceWinnersHolder.Name = "pnlRaceWinnersHolder";
            this.pnlRaceWinnersHolder.Size = new Size(75, 25);
            this.pnlRaceWinnersHolder.TabIndex = 11;
            this.pnlRaceWinnersHolder.Visible = false;
            // 
            // pnlRaceWinners
            // 
            this.pnlRaceWinners.BackColor = Color.Black;
            this.pnlRaceWinners.Controls.Add(this.pnlRaceTopWinners);
            this.pnlRaceWinners.Location = new Point(0, 0);
            this.pnlRaceWinners.Name = "pnlRaceWinners";
            this.pnlRaceWinners.Size = new Size(100, 25);
            this.pnlRaceWinners.TabIndex = 12;
            this.pnlRaceWinners.Visible = false;
            this.pnlRaceWinners.Resize += new EventHandler(this.pnlRaceWinners_Resize);
            // 
            // pnlRaceTopWinners
            // 
            this.pnlRaceTopWinners.BackColor = Color.White;
            this.pnlRaceTopWinners.Enabled = false;
            this.pnlRaceTopWinners.Location = new Point(0, 0);
            this.pnlRaceTopWinners.Name = "pnlRaceTopWinners";
            this.pnlRaceTopWinners.Size = new Size(100, 25);
            this.pnlRaceTopWinners.TabIndex = 0;
            this.pnlRaceTopWinners.Visible = false;
            this.pnlRaceTopWinners.Resize += new EventHandler(this.pnlRaceTopWinners_Resize);
            // 
            // picFinishLine
            // 
            this.picFinishLine.Image = ((Image)(resources.GetObject("picFinishLine.Image")));
            this.picFinishLine.Location = new Point(0, 0);
            this.picFinishLine.Name = "picFinishLine";
            this.picFinishLine.Size = new Size(84, 304);
            this.picFinishLine.SizeMode = PictureBoxSizeMode.StretchImage;
            this.picFinishLine.TabIndex = 10;
            this.picFinishLine.TabStop = false;
            this.picFinishLine.Click += new EventHandler(this.picFinishLine_Click);
            // 
            // chkAutoReRun
            // 
            this.chkAutoReRun.AutoSize = true;
            this.chkAutoReRun.Location = new Point(311, 118);
            this.chkAutoReRun.Name = "chkAutoReRun";
            this.chkAutoReRun.Size = new Size(88, 17);
            this.chkAutoReRun.TabIndex = 23;
            this.chkAutoReRun.Text = "Auto Re-Run";
            this.chkAutoReRun.UseVisualStyleBackColor = true;
            // 
            // reRunTimer
            // 
            this.reRunTimer.Interval = 2000;
            this.reRunTimer.Tick += new EventHandler(this.ReRunTimer_Tick);
            // 
            // btnReplay
            // 
            this.btnReplay.Anchor = AnchorStyles.Bottom | AnchorStyles.Left;
            this.btnReplay.BackgroundImage = global::CyleNia.TIProGUI.Properties.Resources.replay_enabled;
            this.btnReplay.BackgroundImageLayout = ImageLayout.Stretch;
            this.btnReplay.FlatAppearance.BorderSize = 0;
            this.btnReplay.FlatStyle = FlatStyle.Flat;
            this.btnReplay.Location = new Point(43, 271);
            this.btnReplay.Name = "btnReplay";
            this.btnReplay.Size = new Size(35, 35);
            this.btnReplay.TabIndex = 24;
            this.toolTip1.SetToolTip(this.btnReplay, "Start/Stop Replay");
            this.btnReplay.UseVisualStyleBackColor = true;
            this.btnReplay.Click += new EventHandler(this.btnReplay_Click);
            // 
            // replayTimer
            // 
            this.replayTimer.Tick += new EventHandler(this.replayTimer_Tick);
            // 
            // pnlRaceSetup
            // 
            this.pnlRaceSetup.Anchor = AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right;
            this.pnlRaceSetup.Controls.Add(this.lblCustomReplayInstructions);
            this.pnlRaceSetup.Controls.Add(this.timReplayStartTime);
            this.pnlRaceSetup.Controls.Add(this.chkAutoStartReplay);
            this.pnlRaceSetup.Controls.Add(this.cboReplayMode);
            this.pnlRaceSetup.Controls.Add(this.label9);
            this.pnlRaceSetup.Controls.Add(this.timStartTime);
            this.pnlRaceSetup.Controls.Add(this.chkAutoStartAtTime);
            this.pnlRaceSetup.Controls.Add(this.lblReplayTo);
            this.pnlRaceSetup.Controls.Add(this.lblReplayFrom);
            this.pnlRaceSetup.Controls.Add(this.datReplayTo);
            this.pnlRaceSetup.Controls.Add(this.datReplayFrom);
            this.pnlRaceSetup.Controls.Add(this.chkAutoStartOnLoad);
            this.pnlRaceSetup.Controls.Add(this.chkBiggestLoserWins);
            this.pnlRaceSetup.Controls.Add(this.numRaceLanes);
            this.pnlRaceSetup.Controls.Add(this.numFinishValue);
            this.pnlRaceSetup.Controls.Add(this.lblTargetValueTitle);
            this.pnlRaceSetup.Controls.Add(this.chkAutoReRun);
            this.pnlRaceSetup.Controls.Add(this.label3);
            this.pnlRaceSetup.Controls.Add(this.chkReplaceCars);
            this.pnlRaceSetup.Controls.Add(this.label5);
            this.pnlRaceSetup.Controls.Add(this.cboGoal);
            this.pnlRaceSetup.Controls.Add(this.pnlDeltaTotal);
            this.pnlRaceSetup.Controls.Add(this.pnlSortOrder);
            this.pnlRaceSetup.Controls.Add(this.cboBasedOn);
            this.pnlRaceSetup.Controls.Add(this.label2);
            this.pnlRaceSetup.Controls.Add(this.cboSortOn);
            this.pnlRaceSetup.Controls.Add(this.label4);
            this.pnlRaceSetup.Location = new Point(3, 3);
            this.pnlRaceSetup.Name = "pnlRaceSetup";
            this.pnlRaceSetup.Size = new Size(433, 261);
            this.pnlRaceSetup.TabIndex = 25;
            this.pnlRaceSetup.Visible = false;
            // 
            // lblCustomReplayInstructions
            // 
            this.lblCustomReplayInstructions.BorderStyle = BorderStyle.FixedSingle;
            this.lblCustomReplayInstructions.Location = new Point(253, 210);
            this.lblCustomReplayInstructions.Name = "lblCustomReplayInstructions";
            this.lblCustomReplayInstructions.Size = new Size(167, 44);
            this.lblCustomReplayInstructions.TabIndex = 38;
            this.lblCustomReplayInstructions.Text = " Set \"Minutes to Run\" and \"Replay From\" to determine the \"Replay To\" value.";
            this.toolTip1.SetToolTip(this.lblCustomReplayInstructions, "In Custom replay mode , 5 minutes of \r\ndata is shown every 5 seconds. So, one \r\nm" +
        "inute of run-time shows one hour of data. ");
            this.lblCustomReplayInstructions.Visible = false;
            // 
            // timReplayStartTime
            // 
            this.timReplayStartTime.CustomFormat = "HH:mm tt";
            this.timReplayStartTime.Format = DateTimePickerFormat.Custom;
            this.timReplayStartTime.Location = new Point(167, 159);
            this.timReplayStartTime.Margin = new Padding(2);
            this.timReplayStartTime.Name = "timReplayStartTime";
            this.timReplayStartTime.ShowUpDown = true;
            this.timReplayStartTime.Size = new Size(78, 20);
            this.timReplayStartTime.TabIndex = 37;
            this.timReplayStartTime.Validating += new System.ComponentModel.CancelEventHandler(this.timReplayStartTime_Validating);
            // 
            // chkAutoStartReplay
            // 
            this.chkAutoStartReplay.AutoSize = true;
            this.chkAutoStartReplay.Location = new Point(8, 161);
            this.chkAutoStartReplay.Name = "chkAutoStartReplay";
            this.chkAutoStartReplay.Size = new Size(154, 17);
            this.chkAutoStartReplay.TabIndex = 36;
            this.chkAutoStartReplay.Text = "Auto Start Last Day Replay";
            this.toolTip1.SetToolTip(this.chkAutoStartReplay, "This setting will automatically run a replay of the last full market day at the co" +
        "nfigured time.");
            this.chkAutoStartReplay.UseVisualStyleBackColor = true;
            this.chkAutoStartReplay.CheckedChanged += new EventHandler(this.chkAutoStartReplay_CheckedChanged);
            // 
            // cboReplayMode
            // 
            this.cboReplayMode.DropDownStyle = ComboBoxStyle.DropDownList;
            this.cboReplayMode.FormattingEnabled = true;
            this.cboReplayMode.Items.AddRange(new object[] {
            "Today",
            "Last Trading Day",
            "Custom"});
            this.cboReplayMode.Location = new Point(81, 184);
            this.cboReplayMode.Name = "cboReplayMode";
            this.cboReplayMode.Size = new Size(111, 21);
            this.cboReplayMode.TabIndex = 35;
            this.cboReplayMode.SelectedIndexChanged += new EventHandler(this.cboReplayMode_SelectedIndexChanged);
            // 
            // label9
            // 
            this.label9.AutoSize = true;
            this.label9.Location = new Point(6, 187);
            this.label9.Name = "label9";
            this.label9.Size = new Size(43, 13);
            this.label9.TabIndex = 34;
            this.label9.Text = "Replay:";
            // 
            // timStartTime
            // 
            this.timStartTime.CustomFormat = "HH:mm tt";
            this.timStartTime.Format = DateTimePickerFormat.Custom;
            this.timStartTime.Location = new Point(311, 136);
            this.timStartTime.Margin = new Padding(2);
            this.timStartTime.Name = "timStartTime";
            this.timStartTime.ShowUpDown = true;
            this.timStartTime.Size = new Size(78, 20);
            this.timStartTime.TabIndex = 32;
            // 
            // chkAutoStartAtTime
            // 
            this.chkAutoStartAtTime.AutoSize = true;
            this.chkAutoStartAtTime.Location = new Point(152, 139);
            this.chkAutoStartAtTime.Name = "chkAutoStartAtTime";
            this.chkAutoStartAtTime.Size = new Size(111, 17);
            this.chkAutoStartAtTime.TabIndex = 31;
            this.chkAutoStartAtTime.Text = "Auto Start at Time";
            this.chkAutoStartAtTime.UseVisualStyleBackColor = true;
            this.chkAutoStartAtTime.CheckedChanged += new EventHandler(this.chkAutoStartAtTime_CheckedChanged);
            // 
            // lblReplayTo
            // 
            this.lblReplayTo.AutoSize = true;
            this.lblReplayTo.Location = new Point(6, 237);
            this.lblReplayTo.Name = "lblReplayTo";
            this.lblReplayTo.Size = new Size(59, 13);
            this.lblReplayTo.TabIndex = 30;
            this.lblReplayTo.Text = "Replay To:";
            // 
            // lblReplayFrom
            // 
            this.lblReplayFrom.AutoSize = true;
            this.lblReplayFrom.Location = new Point(6, 213);
            this.lblReplayFrom.Name = "lblReplayFrom";
            this.lblReplayFrom.Size = new Size(69, 13);
            this.lblReplayFrom.TabIndex = 29;
            this.lblReplayFrom.Text = "Replay From:";
            // 
            // datReplayTo
            // 
            this.datReplayTo.CustomFormat = "MM/dd/yyyy hh:mm:ss tt";
            this.datReplayTo.Enabled = false;
            this.datReplayTo.Format = DateTimePickerFormat.Custom;
            this.datReplayTo.Location = new Point(81, 234);
            this.datReplayTo.Name = "datReplayTo";
            this.datReplayTo.Size = new Size(164, 20);
            this.datReplayTo.TabIndex = 28;
            this.datReplayTo.ValueChanged += new EventHandler(this.datReplayTo_ValueChanged);
            // 
            // datReplayFrom
            // 
            this.datReplayFrom.CustomFormat = "MM/dd/yyyy hh:mm:ss tt";
            this.datReplayFrom.Enabled = false;
            this.datReplayFrom.Format = DateTimePickerFormat.Custom;
            this.datReplayFrom.Location = new Point(81, 210);
            this.datReplayFrom.Name = "datReplayFrom";
            this.datReplayFrom.Size = new Size(164, 20);
            this.datReplayFrom.TabIndex = 27;
            this.datReplayFrom.ValueChanged += new EventHandler(this.datReplayFrom_ValueChanged);
            // 
            // chkAutoStartOnLoad
            // 
            this.chkAutoStartOnLoad.AutoSize = true;
            this.chkAutoStartOnLoad.Location = new Point(8, 139);
            this.chkAutoStartOnLoad.Name = "chkAutoStartOnLoad";
            this.chkAutoStartOnLoad.Size = new Size(115, 17);
            this.chkAutoStartOnLoad.TabIndex = 25;
            this.chkAutoStartOnLoad.Text = "Auto Start on Load";
            this.chkAutoStartOnLoad.UseVisualStyleBackColor = true;
            this.chkAutoStartOnLoad.CheckedChanged += new EventHandler(this.chkAutoStartOnLoad_CheckedChanged);
            // 
            // chkBiggestLoserWins
            // 
            this.chkBiggestLoserWins.AutoSize = true;
            this.chkBiggestLoserWins.Location = new Point(152, 118);
            this.chkBiggestLoserWins.Name = "chkBiggestLoserWins";
            this.chkBiggestLoserWins.Size = new Size(117, 17);
            this.chkBiggestLoserWins.TabIndex = 24;
            this.chkBiggestLoserWins.Text = "Biggest Loser Wins";
            this.chkBiggestLoserWins.UseVisualStyleBackColor = true;
            // 
            // btnAddEditSymbols
            // 
            this.btnAddEditSymbols.Anchor = AnchorStyles.Bottom | AnchorStyles.Right;
            this.btnAddEditSymbols.BackgroundImage = global::CyleNia.TIProGUI.Properties.Resources.add_remove_symbols;
            this.btnAddEditSymbols.BackgroundImageLayout = ImageLayout.Stretch;
            this.btnAddEditSymbols.FlatStyle = FlatStyle.Flat;
            this.btnAddEditSymbols.Location = new Point(353, 271);
            this.btnAddEditSymbols.Name = "btnAddEditSymbols";
            this.btnAddEditSymbols.Size = new Size(35, 35);
            this.btnAddEditSymbols.TabIndex = 39;
            this.toolTip1.SetToolTip(this.btnAddEditSymbols, "Add/Edit Symbols");
            this.btnAddEditSymbols.UseVisualStyleBackColor = true;
            this.btnAddEditSymbols.Click += new EventHandler(this.btnAddEditSymbols_Click);
            // 
            // raceStartTimer
            // 
            this.raceStartTimer.Interval = 1000;
            this.raceStartTimer.Tick += new EventHandler(this.raceStartTimer_Tick);
            // 
            // lblRaceMinutes
            // 
            this.lblRaceMinutes.Anchor = AnchorStyles.Bottom | AnchorStyles.Right;
            this.lblRaceMinutes.Font = new Font("Microsoft Sans Serif", 8F, FontStyle.Bold, GraphicsUnit.Point, 0);
            this.lblRaceMinutes.Location = new Point(425, 285);
            this.lblRaceMinutes.Name = "lblRaceMinutes";
            this.lblRaceMinutes.Size = new Size(102, 20);
            this.lblRaceMinutes.TabIndex = 26;
            this.lblRaceMinutes.Text = "10 MIN RACE";
            this.lblRaceMinutes.TextAlign = ContentAlignment.MiddleCenter;
            // 
            // pnlRaceStatus
            // 
            this.pnlRaceStatus.Anchor = AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right;
            this.pnlRaceStatus.BackColor = Color.White;
            this.pnlRaceStatus.BorderStyle = BorderStyle.FixedSingle;
            this.pnlRaceStatus.Controls.Add(this.label6);
            this.pnlRaceStatus.Controls.Add(this.label1);
            this.pnlRaceStatus.Controls.Add(this.lblRaceBasedOn);
            this.pnlRaceStatus.Controls.Add(this.lblRaceStatus);
            this.pnlRaceStatus.Location = new Point(82, 270);
            this.pnlRaceStatus.Margin = new Padding(2);
            this.pnlRaceStatus.Name = "pnlRaceStatus";
            this.pnlRaceStatus.Size = new Size(268, 37);
            this.pnlRaceStatus.TabIndex = 27;
            // 
            // label6
            // 
            this.label6.Anchor = AnchorStyles.Bottom | AnchorStyles.Left;
            this.label6.AutoSize = true;
            this.label6.BackColor = Color.White;
            this.label6.Font = new Font("Microsoft Sans Serif", 9F, FontStyle.Bold, GraphicsUnit.Point, 0);
            this.label6.ForeColor = Color.Black;
            this.label6.Location = new Point(3, 18);
            this.label6.Name = "label6";
            this.label6.Size = new Size(80, 15);
            this.label6.TabIndex = 13;
            this.label6.Text = "BASED ON:";
            this.label6.TextAlign = ContentAlignment.MiddleLeft;
            // 
            // label1
            // 
            this.label1.Anchor = AnchorStyles.Bottom | AnchorStyles.Left;
            this.label1.AutoSize = true;
            this.label1.BackColor = Color.White;
            this.label1.Font = new Font("Microsoft Sans Serif", 9F, FontStyle.Bold, GraphicsUnit.Point, 0);
            this.label1.ForeColor = Color.Black;
            this.label1.Location = new Point(3, 1);
            this.label1.Name = "label1";
            this.label1.Size = new Size(63, 15);
            this.label1.TabIndex = 12;
            this.label1.Text = "STATUS:";
            this.label1.TextAlign = ContentAlignment.MiddleLeft;
            // 
            // lblRaceBasedOn
            // 
            this.lblRaceBasedOn.Anchor = AnchorStyles.Bottom | AnchorStyles.Left;
            this.lblRaceBasedOn.AutoSize = true;
            this.lblRaceBasedOn.BackColor = Color.White;
            this.lblRaceBasedOn.Font = new Font("Microsoft Sans Serif", 9F, FontStyle.Bold, GraphicsUnit.Point, 0);
            this.lblRaceBasedOn.Location = new Point(82, 18);
            this.lblRaceBasedOn.Name = "lblRaceBasedOn";
            this.lblRaceBasedOn.Size = new Size(0, 15);
            this.lblRaceBasedOn.TabIndex = 11;
            this.lblRaceBasedOn.TextAlign = ContentAlignment.MiddleLeft;
            // 
            // raceAutoStartTimer
            // 
            this.raceAutoStartTimer.Interval = 1000;
            this.raceAutoStartTimer.Tick += new EventHandler(this.raceAutoStartTimer_Tick);
            // 
            // toolTip1
            // 
            this.toolTip1.AutoPopDelay = 10000;
            this.toolTip1.InitialDelay = 500;
            this.toolTip1.ReshowDelay = 100;
            // 
            // btnConfigure
            // 
            this.btnConfigure.Anchor = AnchorStyles.Bottom | AnchorStyles.Right;
            this.btnConfigure.BackgroundImage = global::CyleNia.TIProGUI.Properties.Resources.gear;
            this.btnConfigure.BackgroundImageLayout = ImageLayout.Stretch;
            this.btnConfigure.FlatStyle = FlatStyle.Flat;
            this.btnConfigure.Location = new Point(389, 271);
            this.btnConfigure.Name = "btnConfigure";
            this.btnConfigure.Size = new Size(35, 35);
            this.btnConfigure.TabIndex = 40;
            this.toolTip1.SetToolTip(this.btnConfigure, "Configure");
            this.btnConfigure.UseVisualStyleBackColor = true;
            this.btnConfigure.Click += new EventHandler(this.btnConfigure_Click);
            // 
            // btnShare
            // 
            this.btnShare.Anchor = AnchorStyles.Bottom | AnchorStyles.Right;
            this.btnShare.BackgroundImage = global::CyleNia.TIProGUI.Properties.Resources.chart_toolbar_camera_black;
            this.btnShare.BackgroundImageLayout = ImageLayout.Center;
            this.btnShare.FlatAppearance.BorderSize = 0;
            this.btnShare.FlatStyle = FlatStyle.Flat;
            this.btnShare.Location = new Point(506, 314);
            this.btnShare.Name = "btnShare";
            this.btnShare.Size = new Size(20, 20);
            this.btnShare.TabIndex = 41;
            this.toolTip1.SetToolTip(this.btnShare, "Share Race");
            this.btnShare.UseVisualStyleBackColor = false;
            this.btnShare.Click += new EventHandler(this.btnShare_Click);
            // 
            // btnLaunchMoneyMachine
            // 
            this.btnLaunchMoneyMachine.Anchor = AnchorStyles.Bottom | AnchorStyles.Right;
            this.btnLaunchMoneyMachine.BackColor = Color.White;
            this.btnLaunchMoneyMachine.BackgroundImageLayout = ImageLayout.Center;
            this.btnLaunchMoneyMachine.FlatAppearance.BorderSize = 0;
            this.btnLaunchMoneyMachine.ForeColor = Color.White;
            this.btnLaunchMoneyMachine.Image = global::CyleNia.TIProGUI.Properties.Resources.race_mm_button;
            this.btnLaunchMoneyMachine.Location = new Point(320, 312);
            this.btnLaunchMoneyMachine.Name = "btnLaunchMoneyMachine";
            this.btnLaunchMoneyMachine.Size = new Size(180, 28);
            this.btnLaunchMoneyMachine.TabIndex = 42;
            this.toolTip1.SetToolTip(this.btnLaunchMoneyMachine, "Launch Money Machine");
            this.btnLaunchMoneyMachine.UseVisualStyleBackColor = false;
            this.btnLaunchMoneyMachine.Click += new EventHandler(this.btnLaunchMoneyMachine_Click);
            // 
            // lblReplayMode
            // 
            this.lblReplayMode.Anchor = AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right;
            this.lblReplayMode.BackColor = Color.Transparent;
            this.lblReplayMode.Font = new Font("Microsoft Sans Serif", 15.75F, FontStyle.Bold, GraphicsUnit.Point, 0);
            this.lblReplayMode.Location = new Point(169, 308);
            this.lblReplayMode.Name = "lblReplayMode";
            this.lblReplayMode.Size = new Size(171, 25);
            this.lblReplayMode.TabIndex = 28;
            this.lblReplayMode.Text = "REPLAY MODE";
            this.lblReplayMode.TextAlign = ContentAlignment.MiddleCenter;
            this.lblReplayMode.Visible = false;
            // 
            // replayAutoStartTimer
            // 
            this.replayAutoStartTimer.Interval = 1000;
            this.replayAutoStartTimer.Tick += new EventHandler(this.replayAutoStartTimer_Tick);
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
            // pnlMain
            // 
            this.pnlMain.Controls.Add(this.btnLaunchMoneyMachine);
            this.pnlMain.Controls.Add(this.btnShare);
            this.pnlMain.Controls.Add(this.btnConfigure);
            this.pnlMain.Controls.Add(this.btnAddEditSymbols);
            this.pnlMain.Controls.Add(this.lblReplayMode);
            this.pnlMain.Controls.Add(this.pnlRaceStatus);
            this.pnlMain.Controls.Add(this.lblRaceMinutes);
            this.pnlMain.Controls.Add(this.pnlRaceSetup);
            this.pnlMain.Controls.Add(this.btnReplay);
            this.pnlMain.Controls.Add(this.pnlFinishLine);
            this.pnlMain.Controls.Add(this.lblRaceClock);
            this.pnlMain.Controls.Add(this.btnStartStop);
            this.pnlMain.Controls.Add(this.trckRaceProgress);
            this.pnlMain.Controls.Add(this.realTimeStockRaceControl1);
            this.pnlMain.Dock = DockStyle.Fill;
            this.pnlMain.Location = new Point(0, 0);
            this.pnlMain.Name = "pnlMain";
            this.pnlMain.Size = new Size(534, 343);
            this.pnlMain.TabIndex = 42;
            // 
            // realTimeStockRaceControl1
            // 
            this.realTimeStockRaceControl1.Anchor = AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right;
            this.realTimeStockRaceControl1.BackColor = Color.DarkGray;
            this.realTimeStockRaceControl1.BorderStyle = BorderStyle.FixedSingle;
            this.realTimeStockRaceControl1.LaneSize = LaneSizeMode.Small;
            this.realTimeStockRaceControl1.Location = new Point(12, 12);
            this.realTimeStockRaceControl1.Margin = new Padding(6);
            this.realTimeStockRaceControl1.Name = "realTimeStockRaceControl1";
            this.realTimeStockRaceControl1.Size = new Size(425, 252);
            this.realTimeStockRaceControl1.TabIndex = 0;
            // 
            // RealTimeStockRaceForm
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.BackColor = SystemColors.Control;
            this.ClientSize = new Size(534, 343);
            this.ContextMenuStrip = this.contextMenuStrip1;
            this.Controls.Add(this.pnlMain);
            this.DoubleBuffered = true;
            this.Icon = ((Icon)(resources.GetObject("$this.Icon")));
            this.Name = "RealTimeStockRaceForm";
            this.StartPosition = FormStartPosition.CenterParent;
            this.Text = "Real-Time Stock Race";
            this.FormClosing += new FormClosingEventHandler(this.RealTimeStockRaceForm_FormClosing);
            this.FormClosed += new FormClosedEventHandler(this.RealTimeStockRaceForm_FormClosed);
            this.Resize += new EventHandler(this.RealTimeStockRaceForm_Resize);
            ((System.ComponentModel.ISupportInitialize)(this.trckRaceProgress)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.numFinishValue)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.numRaceLanes)).EndInit();
            this.pnlSortOrder.ResumeLayout(false);
            this.pnlSortOrder.PerformLayout();
            this.pnlDeltaTotal.ResumeLayout(false);
            this.pnlDeltaTotal.PerformLayout();
            this.contextMenuStrip1.ResumeLayout(false);
            this.pnlFinishLine.ResumeLayout(false);
            ((System.ComponentModel.ISupportInitialize)(this.picWinnersScrollDown)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.picWinnersScrollUp)).EndInit();
            this.pnlRaceWinnersHolder.ResumeLayout(false);
            this.pnlRaceWinners.ResumeLayout(false);
            ((System.ComponentModel.ISupportInitialize)(this.picFinishLine)).EndInit();
            this.pnlRaceSetup.ResumeLayout(false);
            this.pnlRaceSetup.PerformLayout();
            this.pnlRaceStatus.ResumeLayout(false);
            this.pnlRaceStatus.PerformLayout();
            this.pnlMain.ResumeLayout(false);
            this.pnlMain.PerformLayout();
            this.ResumeLayout(false);

        }
    }
}
