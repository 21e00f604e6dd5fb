/*
 * Provides the Charts form's window plumbing, screenshot sharing, designer layout, helper menu
 * item types, shared static state and theme colors, and settings objects for point clipping and
 * date labels. The WinForms chart is captured twice by cameraButton_Click: once at its current
 * size, then at a temporary height that gives a 2:1 shape, after which the height is restored. The
 * embedded Chromium browser is captured on a worker thread, once at full content size and once at
 * a fixed emulated size. The resulting dialog is shown back on the UI thread through Invoke.
 * SetDateLabelsSettings sets how dense the time-axis labels are from the number of hours the chart
 * spans.
 */
using CefSharp;
using CefSharp.WinForms;
using HtmlAgilityPack;
using Informacija;
using Newtonsoft.Json;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.Drawing.Text;
using System.IO;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using System.Timers;
using System.Windows.Forms;
using System.Windows.Forms.DataVisualization.Charting;
using System.Xml;
using CyleNia.ZenbeLio;
using static CyleNia.ZenbeLio.TopListRequest;
using CyleNia.TIProGUI.Charting;
using CyleNia.TIProSpeechManager;

namespace CyleNia.TIProGUI
{
    public partial class Charts : Form, IAcceptSymbolLinking, ISaveLayout, ISnapToGrid, IDemoMode, ICultureListener, IFont, IAccountStatusChanged, Listener, IHandlesAIData, IContextMenuStrip, ISymbolLinkingChannel
    {
        /// <summary>
        /// Hides both crosshair lines and both axis annotations. The heart is reset only when it is
        /// hovered, so SetHeartStatus runs only when that state actually changes.
        /// </summary>
        private void OnMouseLeftForm() {
            _crossHairsHorizontal.Visible = false;
            _crossHairsVertical.Visible = false;

            _yAxisAnnotation.Visible = false;
            _xAxisAnnotation.Visible = false;

            // Hide heart on mouse leave
            if (_heartIsHovered) {
                _heartIsHovered = false;
                SetHeartStatus();
            }
        }

        #region EVENTS
        /// <summary>
        /// In dock panel mode the form sits inside a parent Form, so its caption is copied to that
        /// parent. Outside that mode, or when the parent is not a Form, nothing happens.
        /// </summary>
        private void Charts_TextChanged(object sender, EventArgs e)
        {
            if (_dockPanelMode)
            {
                Form parentForm = Parent as Form;
                if (parentForm != null)
                {
                    parentForm.Text = this.Text;
                }
            }
        }
        #endregion

        private void Charts_Load(object sender, EventArgs e)
        {
        }

        /// <summary>
        /// Keeps the earnings notification sized to the menu container whenever the container's
        /// size changes.
        /// </summary>
        private void flowLayoutPanelMenuContainer_Resize(object sender, EventArgs e)
        {
            ResizeEarningsNotification();
        }

        /// <summary>
        /// Captures two bitmaps of tableLayoutPanel1. The first is the layout as shown. The second
        /// is taken after the form height is changed so the client area is half the width plus
        /// padding. Both go to the sharing dialog, and the file name is the symbol plus the current
        /// tick count.
        /// </summary>
        private void cameraButton_Click(object sender, EventArgs e)
        {
            Bitmap imgCapture = new Bitmap(tableLayoutPanel1.Width, tableLayoutPanel1.Height);
            tableLayoutPanel1.DrawToBitmap(imgCapture, tableLayoutPanel1.ClientRectangle);

            _savedFormHeight = Height;
            Rectangle ScreenArea = RectangleToScreen(this.ClientRectangle);
            // The title bar height is the screen-space client top minus the form's top. Adding it
            // back makes the client area, not the whole window, end up at half the width.
            int TitleBarHeight = ScreenArea.Top - this.Top;

            //dockpanel does not have form bar (the one with the defautl close) so no need for top height
            if (_dockPanelMode)
            {
                TitleBarHeight = 0;
            }

            // Example: Width 900, title bar 30, no padding gives Height = 450 + 30 = 480.
            Height = Convert.ToInt32(Width / 2d) + TitleBarHeight + Padding.Top + Padding.Bottom;
            Bitmap imgCapture2 = new Bitmap(tableLayoutPanel1.Width, tableLayoutPanel1.Height);
            tableLayoutPanel1.DrawToBitmap(imgCapture2, tableLayoutPanel1.ClientRectangle);

            // The original height is restored and Refresh repaints immediately, so the temporary
            // resize is visible only briefly.
            Height = _savedFormHeight;
            this.Refresh();

            // The camera menu stays disabled while the modal dialog is open, because ShowDialog
            // blocks until it closes. This prevents a second capture from being started.
            _MenuToolBar.CameraMenu.Enabled = false;
            Dictionary<string, string> metadata = new Dictionary<string, string>();
            metadata.Add("title", Text);
            metadata.Add("symbol", Symbol);
            metadata.Add("companyname", _companyName);
            metadata.Add("timeframe", GetTimeframeShort(ChartTimeframe));
            metadata.Add("source", "chart");
            ScreenshotSharingDialog.ShowDialog(imgCapture, imgCapture2, Symbol + '_' + DateTime.Now.Ticks, metadata, ScreenshotSharingDialog.ScreenSharingType.Chart);
            _MenuToolBar.CameraMenu.Enabled = true;
        }

        /// <summary>
        /// Asks the page for its full content size and passes that as the viewport. The PNG
        /// therefore covers the whole page content, not just the visible part of the browser
        /// control.
        /// </summary>
        public async Task<byte[]> GetBrowserScreenshot()
        {
            CefSharp.Structs.DomRect size = await _webBrowser.GetContentSizeAsync();
            var viewPort = new CefSharp.DevTools.Page.Viewport()
            {
                Width = size.Width,
                Height = size.Height
            };

            var bytes = await _webBrowser.CaptureScreenshotAsync(CefSharp.DevTools.Page.CaptureScreenshotFormat.Png, null, viewPort, true, true);

            return bytes;
        }

        /// <summary>
        /// Temporarily overrides the browser's device metrics to the configured sharing width and
        /// height at scale 1, then captures that same rectangle. The override is cleared before
        /// returning, so the browser goes back to its normal size. The DevTools client is disposed
        /// when the using block ends.
        /// </summary>
        public async Task<byte[]> GetBrowserScreenshotForTwitter()
        {
            using (var devToolsClient = _webBrowser.GetDevToolsClient()) 
            {
                int twitterWidthAnd2X = ChartGlobalSettings.Charts.BrowserCharts.TWITTER_SHARING_WIDTH;
                int twitterHeightAnd2X = ChartGlobalSettings.Charts.BrowserCharts.TWITTER_SHARING_HEIGHT;
                double twitterResizeDelayMilliseconds = ChartGlobalSettings.Charts.BrowserCharts.TWITTER_SHARING_DELAY_MILLISECONDS;

                var twitterViewPort = new CefSharp.DevTools.Page.Viewport()
                {
                    X = 0,
                    Y = 0,
                    Width = twitterWidthAnd2X,
                    Height = twitterHeightAnd2X,
                    Scale = 1,
                };

                await devToolsClient.Emulation.SetDeviceMetricsOverrideAsync(twitterWidthAnd2X, twitterHeightAnd2X, 1, false);

                // Waits the configured delay so the page can re-lay out at the emulated size
                // before it is captured.
                await Task.Delay(TimeSpan.FromMilliseconds(twitterResizeDelayMilliseconds));

                var twitterScreenshotBytes = await _webBrowser.CaptureScreenshotAsync(CefSharp.DevTools.Page.CaptureScreenshotFormat.Png, null, twitterViewPort, true, true);

                await devToolsClient.Emulation.ClearDeviceMetricsOverrideAsync();
                return twitterScreenshotBytes;
            }
        }

        /// <summary>
        /// Runs on the thread pool so the awaited captures do not block the UI thread. The
        /// full-size capture is taken first, before the sharing-size capture resizes the page.
        /// </summary>
        public void BrowserScreenshotAndShowShareDialog()
        {
            Task.Run(async () =>
            {
                byte[] screenshotBytes = await GetBrowserScreenshot();
                byte[] twitterScreenshotBytes = await GetBrowserScreenshotForTwitter();
                using (var screenshotStream = new MemoryStream(screenshotBytes))
                using (var twitterScreenshotStream = new MemoryStream(twitterScreenshotBytes))
                {
                    Image screenshotBitmap = Image.FromStream(screenshotStream);
                    Image screenshotTwitterBitmap = Image.FromStream(twitterScreenshotStream);
                    // Image.FromStream needs its stream to stay open. Copying into new Bitmaps
                    // gives images that do not depend on the MemoryStreams disposed by the using
                    // blocks.
                    Bitmap originalBitmap = new Bitmap(screenshotBitmap);
                    Bitmap twitterBitmap = new Bitmap(screenshotTwitterBitmap);
                    Dictionary<string, string> metadata = new Dictionary<string, string>() {
                        { "title", Text },
                        { "symbol", Symbol },
                        { "companyname", _companyName },
                        { "timeframe", GetTimeframeShort(ChartTimeframe) },
                        { "source", "chart" }
                    };

                    var dialog = ScreenshotSharingDialog.GetDialog(
                        originalBitmap,
                        twitterBitmap,
                        Symbol + '_' + DateTime.Now.Ticks,
                        metadata,
                        ScreenshotSharingDialog.ScreenSharingType.Chart
                    );

                    // The dialog is shown through Invoke, so it runs on the form's UI thread,
                    // owned by this form and kept on top. Invoke blocks the worker until the
                    // dialog closes.
                    Invoke(new Action(() =>
                    {
                        dialog.TopMost = true;
                        dialog.ShowDialog(this);
                    }));
                }
            });
        }

        /// <summary>
        /// Returns a diagnostic description of a control's handle without creating one. Reading
        /// Handle on a control with no handle would create it, so null, disposed and
        /// not-yet-created are checked first.
        /// </summary>
        static string SafeHandleString(Control c)
        {
            if (c == null)
                return "null";
            if (c.IsDisposed || c.Disposing)
                return "Disposed";
            if (!c.IsHandleCreated)
                return "HandleNotCreated";

            // Safe to access Handle now
            return c.Handle.ToString();
        }

        /// <summary>
        /// Disposes the designer's components container, which holds the context menu, tooltip and
        /// form snapper, before the base form is disposed.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        //Required method for Designer support-Do not modify the contents of this method with the source code editor.
        private void InitializeComponent()
        {
            components = new System.ComponentModel.Container();
            ChartArea chartArea1 = new ChartArea();
            Series series1 = new Series();
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(Charts));
            contextMenuStrip1 = new ContextMenuStrip(components);
            tableLayoutPanel1 = new TableLayoutPanel();
            tableLayoutPanelWebBrowser = new TableLayoutPanel();
            chart1 = new Chart();
            tableLayoutPanelImageWithMenu = new TableLayoutPanel();
            tableLayoutPanelMenu = new TableLayoutPanel();
            flowLayoutPanelStatusLine = new FlowLayoutPanel();
            flowLayoutPanelComparison = new FlowLayoutPanel();
            flowLayoutPanelMenuContainer = new FlowLayoutPanel();
            picLogoCompany = new PictureBox();
            toolTip1 = new ToolTip(components);
            formSnapper1 = new FormSnapper(components);
            pnlMarket = new CustomPanel();
            linkLabel = new LinkLabel();
            lblMessage = new Label();
            tableLayoutPanel1.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)chart1).BeginInit();
            tableLayoutPanelImageWithMenu.SuspendLayout();
            tableLayoutPanelMenu.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)picLogoCompany).BeginInit();
            pnlMarket.SuspendLayout();
            SuspendLayout();
            // 
            // contextMenuStrip1
            // 
            contextMenuStrip1.Name = "contextMenuStrip1";
            contextMenuStrip1.Size = new Size(211, 32);
            contextMenuStrip1.Closed += contextMenuStrip1_Closed;
            contextMenuStrip1.Opened += contextMenuStrip1_Opened;
            // 
            // tableLayoutPanel1
            // 
            tableLayoutPanel1.ColumnCount = 1;
            tableLayoutPanel1.ColumnStyles.Add(new ColumnStyle(System.Windows.Forms.SizeType.Percent, 100F));
            tableLayoutPanel1.Controls.Add(chart1, 0, 1);
            tableLayoutPanel1.Controls.Add(tableLayoutPanelImageWithMenu, 0, 0);
            tableLayoutPanel1.Dock = DockStyle.Fill;
            tableLayoutPanel1.Location = new Point(0, 0);
            tableLayoutPanel1.Margin = new Padding(2);
            tableLayoutPanel1.Name = "tableLayoutPanel1";
            tableLayoutPanel1.RowCount = 2;
            tableLayoutPanel1.RowStyles.Add(new RowStyle());
            tableLayoutPanel1.RowStyles.Add(new RowStyle(System.Windows.Forms.SizeType.Percent, 100F));
            tableLayoutPanel1.Size = new Size(932, 656);
            tableLayoutPanel1.TabIndex = 2;
            // 
            // tableLayoutPanelWebBrowser
            // 
            tableLayoutPanelWebBrowser.ColumnCount = 1;
            tableLayoutPanelWebBrowser.Dock = DockStyle.Fill;
            tableLayoutPanelWebBrowser.Location = new Point(0, 0);
            tableLayoutPanelWebBrowser.Margin = new Padding(2);
            tableLayoutPanelWebBrowser.Name = "tableLayoutPanelWebBrowser";
            tableLayoutPanelWebBrowser.RowCount = 1;
            tableLayoutPanelWebBrowser.RowStyles.Add(new RowStyle(System.Windows.Forms.SizeType.Percent, 100F));
            tableLayoutPanelWebBrowser.Size = new Size(932, 656);
            tableLayoutPanelWebBrowser.TabIndex = 3;
            tableLayoutPanelWebBrowser.Visible = false;
            // 
            // chart1
            // 
            chartArea1.AxisX.MajorGrid.Enabled = false;
            chartArea1.AxisX.MajorTickMark.Enabled = false;
            chartArea1.AxisY.Enabled = AxisEnabled.False;
            chartArea1.AxisY.MajorGrid.LineColor = Color.Gainsboro;
            chartArea1.AxisY.MajorGrid.LineDashStyle = ChartDashStyle.Dash;
            chartArea1.AxisY2.Enabled = AxisEnabled.True;
            chartArea1.AxisY2.MajorGrid.LineColor = Color.Gainsboro;
            chartArea1.Name = "MainChartArea";
            chartArea1.Position.Auto = false;
            chartArea1.Position.Height = 100F;
            chartArea1.Position.Width = 100F;
            chart1.ChartAreas.Add(chartArea1);
            chart1.Dock = DockStyle.Fill;
            chart1.Location = new Point(0, 56);
            chart1.Margin = new Padding(0);
            chart1.MinimumSize = new Size(80, 0);
            chart1.Name = "chart1";
            series1.BorderColor = Color.Black;
            series1.ChartArea = "MainChartArea";
            series1.ChartType = SeriesChartType.Candlestick;
            series1.Color = Color.Black;
            series1.CustomProperties = "PriceDownColor=Red, PriceUpColor=Green";
            series1.Name = "Series1";
            series1.YValuesPerPoint = 4;
            chart1.Series.Add(series1);
            chart1.Size = new Size(932, 600);
            chart1.TabIndex = 0;
            chart1.Text = "chart1";
            chart1.PostPaint += Chart1_PostPaint;
            chart1.PrePaint += chart1_PrePaint;
            chart1.KeyPress += chart1_KeyPress;
            chart1.MouseMove += Chart1_MouseMove;
            chart1.Resize += chart1_Resize;
            // 
            // tableLayoutPanelImageWithMenu
            // 
            tableLayoutPanelImageWithMenu.AutoSize = true;
            tableLayoutPanelImageWithMenu.ColumnCount = 2;
            tableLayoutPanelImageWithMenu.ColumnStyles.Add(new ColumnStyle(System.Windows.Forms.SizeType.Absolute, 38F));
            tableLayoutPanelImageWithMenu.ColumnStyles.Add(new ColumnStyle(System.Windows.Forms.SizeType.Percent, 100F));
            tableLayoutPanelImageWithMenu.Controls.Add(tableLayoutPanelMenu, 1, 0);
            tableLayoutPanelImageWithMenu.Controls.Add(picLogoCompany, 0, 0);
            tableLayoutPanelImageWithMenu.Dock = DockStyle.Fill;
            tableLayoutPanelImageWithMenu.Location = new Point(2, 2);
            tableLayoutPanelImageWithMenu.Margin = new Padding(2);
            tableLayoutPanelImageWithMenu.Name = "tableLayoutPanelImageWithMenu";
            tableLayoutPanelImageWithMenu.RowCount = 1;
            tableLayoutPanelImageWithMenu.RowStyles.Add(new RowStyle(System.Windows.Forms.SizeType.Percent, 100F));
            tableLayoutPanelImageWithMenu.Size = new Size(0, 0);
            tableLayoutPanelImageWithMenu.TabIndex = 3;
            // 
            // tableLayoutPanelMenu
            // 
            tableLayoutPanelMenu.AutoSize = true;
            tableLayoutPanelMenu.ColumnCount = 1;
            tableLayoutPanelMenu.ColumnStyles.Add(new ColumnStyle(System.Windows.Forms.SizeType.Percent, 100F));
            tableLayoutPanelMenu.Controls.Add(flowLayoutPanelStatusLine, 0, 0);
            tableLayoutPanelMenu.Controls.Add(flowLayoutPanelComparison, 0, 1);
            tableLayoutPanelMenu.Controls.Add(flowLayoutPanelMenuContainer, 0, 2);
            tableLayoutPanelMenu.Dock = DockStyle.Fill;
            tableLayoutPanelMenu.Location = new Point(52, 2);
            tableLayoutPanelMenu.Margin = new Padding(2);
            tableLayoutPanelMenu.Name = "tableLayoutPanelMenu";
            tableLayoutPanelMenu.RowCount = 3;
            tableLayoutPanelMenu.Size = new Size(0, 0);
            tableLayoutPanelMenu.TabIndex = 4;
            // 
            // flowLayoutPanelStatusLine
            // 
            flowLayoutPanelStatusLine.AutoSize = true;
            flowLayoutPanelStatusLine.Dock = DockStyle.Fill;
            flowLayoutPanelStatusLine.Location = new Point(0, 0);
            flowLayoutPanelStatusLine.Margin = new Padding(4, 0, 0, 6);
            flowLayoutPanelStatusLine.Name = "flowLayoutPanelStatusLine";
            flowLayoutPanelStatusLine.Size = new Size(874, 0);
            flowLayoutPanelStatusLine.TabIndex = 1;
            flowLayoutPanelStatusLine.WrapContents = false;
            // 
            // flowLayoutPanelComparison
            // 
            flowLayoutPanelComparison.AutoSize = true;
            flowLayoutPanelComparison.Dock = DockStyle.Fill;
            flowLayoutPanelComparison.Location = new Point(0, 0);
            flowLayoutPanelComparison.Margin = new Padding(0);
            flowLayoutPanelComparison.Name = "flowLayoutPanelComparison";
            flowLayoutPanelComparison.Size = new Size(874, 0);
            flowLayoutPanelComparison.TabIndex = 3;
            // 
            // flowLayoutPanelMenuContainer
            // 
            flowLayoutPanelMenuContainer.Dock = DockStyle.Top;
            flowLayoutPanelMenuContainer.Location = new Point(0, 0);
            flowLayoutPanelMenuContainer.Margin = new Padding(0);
            flowLayoutPanelMenuContainer.Name = "flowLayoutPanelMenuContainer";
            flowLayoutPanelMenuContainer.Size = new Size(874, 24);
            flowLayoutPanelMenuContainer.TabIndex = 2;
            flowLayoutPanelMenuContainer.Resize += flowLayoutPanelMenuContainer_Resize;
            // 
            // picLogoCompany
            // 
            picLogoCompany.Location = new Point(2, 2);
            picLogoCompany.Padding = new Padding(0);
            picLogoCompany.Margin = new Padding(0, 2, 0, 2);
            picLogoCompany.Name = "picLogoSymbol";
            picLogoCompany.Size = new Size(40, 40);
            picLogoCompany.BorderStyle = BorderStyle.None;
            picLogoCompany.TabIndex = 6;
            picLogoCompany.TabStop = false;
            picLogoCompany.Visible = false;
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
            // pnlMarket
            // 
            pnlMarket.BackgroundImage = (Image)resources.GetObject("pnlMarket.BackgroundImage");
            pnlMarket.BackgroundImageLayout = ImageLayout.Stretch;
            pnlMarket.Controls.Add(linkLabel);
            pnlMarket.Controls.Add(lblMessage);
            pnlMarket.Dock = DockStyle.Fill;
            pnlMarket.Location = new Point(0, 0);
            pnlMarket.Name = "pnlMarket";
            pnlMarket.Size = new Size(932, 656);
            pnlMarket.TabIndex = 1;
            // 
            // linkLabel
            // 
            linkLabel.Anchor = AnchorStyles.None;
            linkLabel.AutoSize = true;
            linkLabel.BackColor = Color.Transparent;
            linkLabel.Font = new Font("Microsoft Sans Serif", 15.75F, FontStyle.Regular, GraphicsUnit.Point, 0);
            linkLabel.Location = new Point(357, 356);
            linkLabel.Name = "linkLabel";
            linkLabel.Size = new Size(110, 25);
            linkLabel.TabIndex = 1;
            linkLabel.TabStop = true;
            linkLabel.Text = "linkLabel1";
            linkLabel.LinkClicked += linkLabel_LinkClicked;
            // 
            // lblMessage
            // 
            lblMessage.Anchor = AnchorStyles.None;
            lblMessage.AutoSize = true;
            lblMessage.BackColor = Color.Transparent;
            lblMessage.Font = new Font("Microsoft Sans Serif", 15.75F, FontStyle.Regular, GraphicsUnit.Point, 0);
            lblMessage.ForeColor = Color.White;
            lblMessage.Location = new Point(270, 269);
            lblMessage.MaximumSize = new Size(400, 0);
            lblMessage.Name = "lblMessage";
            lblMessage.Size = new Size(70, 25);
            lblMessage.TabIndex = 0;
            lblMessage.Text = "label1";
            // 
            // Charts
            // 
            AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            AutoScaleMode = AutoScaleMode.Font;
            ClientSize = new Size(932, 656);
            Controls.Add(tableLayoutPanel1);
            Controls.Add(tableLayoutPanelWebBrowser);
            Controls.Add(pnlMarket);
            Icon = (Icon)resources.GetObject("$this.Icon");
            Name = "Charts";
            Text = "CyleNia Chart";
            FormClosing += Chart_FormClosing;
            Resize += Charts_Resize;
            Load += Charts_Load;
            TextChanged += Charts_TextChanged;
            VisibleChanged += Charts_VisibleChanged;
            tableLayoutPanel1.ResumeLayout(false);
            tableLayoutPanel1.PerformLayout();
            ((System.ComponentModel.ISupportInitialize)chart1).EndInit();
            tableLayoutPanelImageWithMenu.ResumeLayout(false);
            tableLayoutPanelImageWithMenu.PerformLayout();
            tableLayoutPanelMenu.ResumeLayout(false);
            tableLayoutPanelMenu.PerformLayout();
            tableLayoutPanelWebBrowser.ResumeLayout(false);
            tableLayoutPanelWebBrowser.PerformLayout();
            ((System.ComponentModel.ISupportInitialize)picLogoCompany).EndInit();
            pnlMarket.ResumeLayout(false);
            pnlMarket.PerformLayout();
            ResumeLayout(false);
        }

        #region CLASS OBJECTS

        /// <summary>
        /// Sets only the displayed text. The separate sealed type is its only other trait.
        /// </summary>
        private sealed class AutoBarTraderParentMenuItem : ToolStripMenuItem
        {
            public AutoBarTraderParentMenuItem(string name)
            {
                Text = name;
            }
        }

        /// <summary>
        /// Sets only the displayed text, like the menu item type above.
        /// </summary>
        private sealed class TradeCandleParentMenu : ToolStripMenuItem
        {
            public TradeCandleParentMenu(string name)
            {
                Text = name;
            }
        }

        /// <summary>
        /// Carries the candle data handler and data point the item was built for. Both are
        /// read-only after construction.
        /// </summary>
        private class CandleDataMenuItem : ToolStripMenuItem
        {
            public TIDataPoint Point { get; }
            public ICandleDataHandler CandleDataHandler { get; }

            public CandleDataMenuItem(ICandleDataHandler candleDataHandler, TIDataPoint point)
            {
                CandleDataHandler = candleDataHandler;
                Point = point;
            }

        }

        #endregion
        #region STATIC VARIABLES

        /// <summary>
        /// Must match the chart area name assigned in InitializeComponent. Lookups by name rely on
        /// the two staying equal.
        /// </summary>
        public static readonly string MAIN_CHARTAREA_NAME = "MainChartArea";
        public static List<TiqColumn> AllLibraryIndicators = new List<TiqColumn>();
        public static bool InDemoMode = false;
        public static double TemporaryBrowserStartTimeT = 0;
        /// <summary>
        /// Lazy creates the logger only on first use, with the given prefix and arguments.
        /// </summary>
        private static readonly Lazy<BufferedDebugLogger> _chartPerfLogger = new Lazy<BufferedDebugLogger>(() =>
        {
            return new BufferedDebugLogger("ChartPerf_", 1000, false);
        });

        /// <summary>
        /// Weak references let closed charts be collected even while they are still in the
        /// registry. ConcurrentBag lets charts be added from any thread.
        /// </summary>
        private static readonly ConcurrentBag<WeakReference<Charts>> _allChartsRegistry = new ConcurrentBag<WeakReference<Charts>>();

        public static readonly WindowIconCache WindowIconCache = new WindowIconCache("CHARTS");
        #endregion
        #region PRIVATE STATIC VARIABLES

        /// <summary>
        /// Read once when the type is initialized, so later changes to
        /// GuiEnvironment.MaxLimitCharts are not seen here.
        /// </summary>
        private static int maxCharts = GuiEnvironment.MaxLimitCharts;
        private static XmlNode _defaultChartSettings = null;

        /// <summary>
        /// Theme colors come in DARK/LIGHT pairs, and one member of each pair is chosen by whether
        /// the dark theme is active.
        /// </summary>
        private static readonly Color THEME_BACKGROUND_COLOR_DARK = Color.FromArgb(23, 23, 23);
        private static readonly Color THEME_BACKGROUND_COLOR_LIGHT = Color.FromArgb(255, 255, 255);
        private static readonly Color THEME_AXIS_COLOR_DARK = Color.FromArgb(50, 50, 50);
        private static readonly Color THEME_AXIS_COLOR_LIGHT = Color.Gray;
        private static readonly Color THEME_GRIDLINES_COLOR_DARK = Color.FromArgb(36, 36, 36);
        private static readonly Color THEME_GRIDLINES_COLOR_LIGHT = Color.Gray;
        private static readonly Color THEME_WATERMARK_COLOR_DARK = Color.FromArgb(31, 31, 31);
        private static readonly Color THEME_WATERMARK_COLOR_LIGHT = Color.FromArgb(230, 230, 230);
        private static readonly Color THEME_AXISLABEL_COLOR_DARK = Color.FromArgb(120, 120, 120);
        private static readonly Color THEME_AXISLABEL_COLOR_LIGHT = Color.Gray;
        private static readonly Color THEME_TEXTLABEL_COLOR_DARK = Color.Gray;
        private static readonly Color THEME_TEXTLABEL_COLOR_LIGHT = Color.Black;
        private static readonly Color THEME_WICK_COLOR_DARK = Color.FromArgb(115, 115, 117);
        private static readonly Color THEME_WICK_COLOR_LIGHT = Color.FromArgb(0, 0, 0);
        private static readonly Color THEME_VOLUMEUP_BAR_COLOR_DARK = Color.FromArgb(0, 102, 0);
        private static readonly Color THEME_VOLUMEUP_BAR_COLOR_LIGHT = Color.FromArgb(220, 238, 223);
        private static readonly Color THEME_VOLUMEUP_BORDER_COLOR_DARK = Color.FromArgb(0, 30, 4);
        private static readonly Color THEME_VOLUMEUP_BORDER_COLOR_LIGHT = Color.FromArgb(191, 223, 196);
        private static readonly Color THEME_VOLUMEDOWN_BAR_COLOR_DARK = Color.FromArgb(155, 19, 19);
        private static readonly Color THEME_VOLUMEDOWN_BAR_COLOR_LIGHT = Color.FromArgb(238, 226, 226);
        private static readonly Color THEME_VOLUMEDOWN_BORDER_COLOR_DARK = Color.FromArgb(32, 9, 9);
        private static readonly Color THEME_VOLUMEDOWN_BORDER_COLOR_LIGHT = Color.FromArgb(223, 202, 202);
        /// <summary>
        /// The first argument is alpha, so the volume average is drawn partly transparent: 200 of
        /// 255 in dark and 100 of 255 in light.
        /// </summary>
        private static readonly Color THEME_VOLUMEAVG_COLOR_DARK = Color.FromArgb(200, 1, 42, 76);
        private static readonly Color THEME_VOLUMEAVG_COLOR_LIGHT = Color.FromArgb(100, 120, 187, 253);
        private static readonly Color THEME_ARROW_COLOR_LIGHT = Color.Blue;
        private static readonly Color THEME_ARROW_COLOR_DARK = Color.White;
        #endregion

        /// <summary>
        /// Plain holder for a name, a height value and an integer height percentage.
        /// </summary>
        private class GwtHelper
        {
            public string Name;
            public double GWTHeight;
            public int HeightPercent;
        }

        /// <summary>
        /// Holds the edges of a chart rectangle in coordinates where Y grows upward. Example: X=10,
        /// Y=5, Width=20, Height=30 gives Top 35, Bottom 5, Right 30. PointsPartiallyHidden starts
        /// at 0.
        /// </summary>
        public class PointPartiallyHiddenSettings
        {
            public int PointsPartiallyHidden { get; set; }
            public double Top { get; set; }
            public double Right { get; set; }
            public double Bottom { get; set; }
            public PointPartiallyHiddenSettings(ChartRectangle rectangle)
            {
                Top = rectangle.Y + rectangle.Height;
                Bottom = rectangle.Y;
                Right = rectangle.X + rectangle.Width;
            }
        }

        public class SetDateLabelsSettings
        {
            public double PreviousRightEdge { get; set; }
            public bool ShowFiveMinuteLabels { get; set; }
            public bool ShowQuarterHours { get; set; }
            public bool ShowAllHours { get; set; }
            public bool ShowNoonAndThreePm { get; set; }
            public Color CurrentLabelColor { get; set; }
            public TIDataPoint PreviousPoint { get; set; }

            /// <summary>
            /// Picks the label color from the theme, and any color other than Color.FromArgb(0)
            /// replaces it. The hours the chart spans then decide which time labels are enabled.
            /// </summary>
            public SetDateLabelsSettings(bool isDarkTheme, Color selectedDateTextColor, double hoursInChart)
            {
                var currentLabelColor = isDarkTheme ? THEME_TEXTLABEL_COLOR_DARK : THEME_TEXTLABEL_COLOR_LIGHT;
                if (selectedDateTextColor != Color.FromArgb(0)) currentLabelColor = selectedDateTextColor;

                ShowNoonAndThreePm = true;
                // Starts below any real coordinate, so the first label's edge always compares
                // greater.
                PreviousRightEdge = double.MinValue;
                CurrentLabelColor = currentLabelColor;

                // Thresholds are checked in order. Under 2 hours enables five-minute, quarter-hour
                // and all-hour labels. Under 3 enables quarter-hour and all-hour. Under 8 or under
                // 48 enables all hours only, so 5 hours gives just ShowAllHours. At 48 or more the
                // three flags stay false, and ShowNoonAndThreePm is true in every case.
                if (hoursInChart < 2)
                {
                    ShowFiveMinuteLabels = true;
                    ShowQuarterHours = true;
                    ShowAllHours = true;
                }
                else if (hoursInChart < 3)
                {
                    ShowQuarterHours = true;
                    ShowAllHours = true;
                }
                else if (hoursInChart < 8)
                {
                    ShowAllHours = true;
                }
                else if (hoursInChart < 48)
                {
                    ShowAllHours = true;
                }
                else if (hoursInChart < 96)
                {
                    ShowNoonAndThreePm = true;
                }
            }
        }
    }
}
