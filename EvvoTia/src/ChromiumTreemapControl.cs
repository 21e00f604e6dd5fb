/*
 * Hosts a Chromium browser that loads a treemap chart page and drives it by running JavaScript
 * built from rows of data. The constructor gets the browser from BrowserManager, wires its
 * handlers and loads the chart URL. Two flags gate every later script call: one is set by the
 * browser-initialized event and one by the loading-finished event, so calls made before the page
 * is ready are dropped, and NewChart reports this by returning false. NewChart and UpdateChart
 * turn RowData lists into a JavaScript array through CreateTreeMapData, which sizes tiles by one
 * column and colors them by another. Right-clicks in the page open a WinForms context menu, and
 * Cleanup must be called to unhook and release the browser because Dispose only frees designer
 * components.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using System.Xml;
using CefSharp;
using CefSharp.WinForms;
using CefSharp.WinForms.Host;
using CyleNia.Logging;
using CyleNia.MiscSupport;
using CyleNia.ZenbeLio;
using CyleNia.TIProGUI;
using CyleNia.XML;

namespace EvvoTia
{
    /// <summary>
    /// Implements IRobotSaveable through Save and Restore, which persist only the pinned flag and
    /// account name, and ICleanup through Cleanup.
    /// </summary>
    public class ChromiumTreemapControl : UserControl, IRobotSaveable, ICleanup
    {
        private ChromiumWebBrowser _webBrowser;
        /// <summary>
        /// Set once Chromium reports initialization; together with _pageLoaded and a non-disposed
        /// browser it forms the readiness test repeated before each script call.
        /// </summary>
        private bool _webBrowserIsInitialized = false;
        /// <summary>
        /// Set to true when a load finishes and never set back to false, so a later navigation does
        /// not stop scripts from being sent while it loads.
        /// </summary>
        private bool _pageLoaded = false;
        private bool _usingPinnedMenuItem = false;
        private bool _pinned;
        /// <summary>
        /// Last rows handed to the page by NewChart or UpdateChart.
        /// </summary>
        private List<RowData> _mainRows = null;
        /// <summary>
        /// Robot form found at construction; NewChart asks it for the link channel and dock window
        /// ID.
        /// </summary>
        private Robot _theRobot;
        /// <summary>
        /// Added to a global list so this control's context menu can be hidden from outside;
        /// Cleanup removes it again.
        /// </summary>
        private WebBodyClickAction _webBodyClickAction;

        /// <summary>
        /// Only a fallback: the constructor reads CHART_URL from the TREEMAP_SETTINGS global node
        /// and passes this value as the default.
        /// </summary>
        private string _chartURL = "https://www.treemap-charts.example/EldeLio/treemap.html";
        private string _accountName = "";
        public const string ShortConfigString = "sort=Min";
        /// <summary>
        /// Column whose absolute value sizes each tile and whose sign puts the tile under gainers
        /// or losers; FCPCode names the column used for tile color.
        /// </summary>
        private string _filterCode = "c_FCP";
        private string _filterUnits = "%";
        private string _defaultFilterCode = "c_FCP";
        private string _defaultFilterUnits = "%";
        public string FCPCode { get; set; } = "c_FCP";
        private const string ControlTitle = "Money Machine Strategy Symbols";
        private const int DATA_POINTS_TO_SHOW = 25;

        private System.ComponentModel.IContainer components = null;
        private System.Windows.Forms.Timer resizeTimer;
        private ContextMenuStrip contextMenuStrip1;
        private ToolStripMenuItem pinnedToolStripMenuItem;
        private ToolStripMenuItem showChromeDevToolsToolStripMenuItem;

        public string FilterCode
        {
            get
            {
                return _filterCode;
            }
            set
            {
                // Choosing the symbol code falls back to the default column and also pushes the
                // default units to the page through SetUnits; any other code is stored without
                // changing units or redrawing.
                if (value == "c_D_Symbol")
                {
                    _filterCode = _defaultFilterCode;
                    SetUnits(_defaultFilterUnits);

                }
                else
                {
                    _filterCode = value;
                }
            }
        }
        public string FilterUnits
        {
            get
            {
                return _filterUnits;
            }
            set
            {
                _filterUnits = value;
            }
        }

        public List<RowData> MainRows
        {
            get
            {
                return _mainRows;
            }
            set
            {
                _mainRows = value;
            }
        }

        public bool Pinned
        {
            get
            {
                return _pinned;
            }
            set
            {
                _pinned = value;
                // Only sets the check mark; assigning false leaves the menu item's checked state
                // as it was.
                if (_pinned)
                {
                    pinnedToolStripMenuItem.Checked = true;
                }
            }
        }

        public bool UsingPinnedMenuItem
        {
            get
            {
                return _usingPinnedMenuItem;
            }
            set
            {
                _usingPinnedMenuItem = value;
                if (_usingPinnedMenuItem)
                {
                    pinnedToolStripMenuItem.Visible = true;
                }
                else
                {
                    pinnedToolStripMenuItem.Visible = false;
                }
            }
        }

        public string AccountName
        {
            get
            {
                return _accountName;
            }
            set
            {
                _accountName = value;
                // The caption is copied to the host tab only when the parent is a
                // TITabPageWithSingleControl; with no parent yet, only this control's Text
                // changes.
                this.Text = ControlTitle + " - " + _accountName;
                if (this.Parent is TITabPageWithSingleControl)
                {
                    this.Parent.Text = this.Text;
                }
            }
        }

        public ChromiumTreemapControl()
        {
            InitializeComponent();

            this.Text = ControlTitle;
            _chartURL = XmlHelper.Property(XmlHelper.Node(GuiEnvironment.GlobalSettings, "TREEMAP_SETTINGS"), "CHART_URL", _chartURL);

            _theRobot = RobotUtils.FindExistingRobotForm();
            // Reading this.Handle here forces the control's window handle to be created during
            // construction.
            _webBodyClickAction = new WebBodyClickAction { ClickAction = () => 
            {
                HideContextMenu();
            }, Handle = this.Handle};
            GuiEnvironment.TreemapWebBodyMouseClickActions.Add(_webBodyClickAction);
            // If InitializeChromium failed, _webBrowser stays null and Navigate does nothing.
            InitializeChromium();

            this.Controls.Add(_webBrowser);
            Navigate(_chartURL);
        }

        /// <summary>
        /// Blocks on CefSharp's screenshot task, then copies the decoded image so the returned
        /// Bitmap no longer depends on the MemoryStream, which GDI+ needs kept open for a
        /// stream-based Bitmap.
        /// </summary>
        public Bitmap GetBitmap()
        {
            Bitmap tempimage = null;
            var image = new byte[0];
            var screenshotTask = Task.Run<byte[]>(async () =>
            {
                return await _webBrowser.CaptureScreenshotAsync();
            });
            image = screenshotTask.Result;

            using (MemoryStream ms = new MemoryStream(image))
            using (Bitmap streamImage = new Bitmap(ms))
            {
                tempimage = new Bitmap(streamImage);
            }
            return tempimage;
        }

        /// <summary>
        /// Failures are logged and leave _webBrowser null or partly set up; the null checks in the
        /// other methods allow for this.
        /// </summary>
        private void InitializeChromium()
        {
            try
            {
                _webBrowser = BrowserManager.RequestChromiumWebBrowser(_chartURL);

                _webBrowser.Dock = DockStyle.Fill;

                // Allow object binding to the CefSharp browser control
                _webBrowser.JavascriptObjectRepository.Settings.LegacyBindingEnabled = true;
                // Exposes a JavaScriptInteractionObj to page scripts as winformObj; legacy binding
                // binds it automatically on each page load.
                _webBrowser.JavascriptObjectRepository.Register("winformObj", new JavaScriptInteractionObj(_webBrowser), true, BindingOptions.DefaultBinder);

                _webBrowser.RequestHandler = new BrowserRequestHandler();
                _webBrowser.KeyboardHandler = new MyKeyboardHandler();
                // These two events set the flags that gate script calls, and Cleanup unsubscribes
                // both.
                _webBrowser.LoadingStateChanged += OnLoadingStateChanged;
                _webBrowser.MenuHandler = new MenuHandler(this);

                _webBrowser.IsBrowserInitializedChanged += OnIsBrowserInitializedChanged;
            }
            catch (Exception e)
            {
                e.ToString();
                TILogger.Error(e.Message, e);
            }
        }

        public void LoadTreemapChartURL()
        {
            Navigate(_chartURL);
        }

        public void ShowDevTools()
        {
            if (_webBrowser != null && _webBrowser.IsDisposed == false)
            {
                _webBrowser.ShowDevTools();
            }
        }

        /// <summary>
        /// Sends the current .NET culture name, such as en-US, to the page's setLocaleLanguage.
        /// </summary>
        private void SetLocaleLanguage()
        {
            this.BeginInvokeIfRequired(() =>
            {
                if (_webBrowser != null && _webBrowserIsInitialized && _pageLoaded && _webBrowser.IsDisposed == false)
                {
                    var cult = System.Globalization.CultureInfo.CurrentCulture.ToString();
                    string script = "setLocaleLanguage(\"" + cult + "\");";
                    _webBrowser.ExecuteScriptAsync(script);
                }
            });
        }

        public void AddEditSymbolPosition(string symbol, double shares, bool open)
        {
            this.BeginInvokeIfRequired(() =>
            {
                if (_webBrowser != null && _webBrowserIsInitialized && _pageLoaded && _webBrowser.IsDisposed == false)
                {
                    // The symbol is escaped for a double-quoted literal, shares is formatted by
                    // ToJavascriptString, and open becomes 1 or 0.
                    string script = "myAutoProfitLossManager.addEditSymbolPosition(\"" + EncodeJsString(symbol) + "\", " + shares.ToJavascriptString() + ", " + (open ? "1" : "0") + ");";
                    _webBrowser.ExecuteScriptAsync(script);
                }
            });
        }

        public void ClearSymbolPositionList()
        {
            this.BeginInvokeIfRequired(() =>
            {
                if (_webBrowser != null && _webBrowserIsInitialized && _pageLoaded && _webBrowser.IsDisposed == false)
                {
                    try
                    {
                        var script = "myAutoProfitLossManager.clearSymbolPositionList();";
                        _webBrowser.ExecuteScriptAsync(script);
                    }
                    catch (Exception e)
                    {
                        e.ToString();
                    }
                }
            });
        }

        /// <summary>
        /// Unlike the other script senders, this checks _pageLoaded first and returns false so the
        /// caller knows nothing was drawn; true only means the script was sent if the rest of the
        /// readiness test also passed.
        /// </summary>
        public bool NewChart(List<RowData> rowDataList)
        {
            if (_pageLoaded)
            {
                this._mainRows = rowDataList;
                SetLocaleLanguage();
                string linkChannel = SymbolLinkChannels.DefaultLinkChannel;
                string dockWindowID = "";
                if (_theRobot is ISymbolLinkingChannel)
                {
                    linkChannel = ((ISymbolLinkingChannel)_theRobot).GetLinkChannel();
                }

                // Runs synchronously on the UI thread, so dockWindowID is filled in before the
                // script is built.
                this.InvokeIfRequired(() =>
                {
                    dockWindowID = GuiEnvironment.GetDockWindowID(_theRobot);


                    if (_webBrowser != null && _webBrowserIsInitialized && _pageLoaded && _webBrowser.IsDisposed == false)
                    {
                        // Arguments in order: the data array, the escaped link channel and dock
                        // window ID, a literal 1, the control height minus 3 pixels, the escaped
                        // units and a fixed chart identifier.
                        string script = String.Format("newTreeMap({0}, \"{1}\", \"{2}\", 1, {3}, \"{4}\", \"moneymachinetreemap\");", CreateTreeMapData(_mainRows), EncodeJsString(linkChannel), EncodeJsString(dockWindowID), this.Height - 3, EncodeJsString(_filterUnits));

                        _webBrowser.ExecuteScriptAsync(script);
                    }
                });

                return true;
            }
            return false;
        }

        /// <summary>
        /// Stores the units even when the page is not ready, so the next NewChart still passes
        /// them.
        /// </summary>
        public void SetUnits(string units)
        {
            _filterUnits = units;
            this.BeginInvokeIfRequired(() =>
            {
                if (_webBrowser != null && _webBrowserIsInitialized && _pageLoaded && _webBrowser.IsDisposed == false)
                {
                    string script = "setUnits(\"" + EncodeJsString(_filterUnits) + "\");";

                    _webBrowser.ExecuteScriptAsync(script);
                }
            });
        }

        /// <summary>
        /// Unlike NewChart, the rows are stored only when the page is ready; otherwise the call is
        /// dropped and _mainRows keeps its old value.
        /// </summary>
        public void UpdateChart(List<RowData> rowDataList)
        {
            this.BeginInvokeIfRequired(() =>
            {
                if (_webBrowser != null && _webBrowserIsInitialized && _pageLoaded && _webBrowser.IsDisposed == false)
                {

                    this._mainRows = rowDataList;
                    string script = "updateTreeMap(" + CreateTreeMapData(_mainRows) + ");";
                    _webBrowser.ExecuteScriptAsync(script);
                }
            });
        }

        /// <summary>
        /// Makes two passes. The first appends one object per row, with a placeholder color token
        /// numbered by row index, and tracks gainer and loser totals and the FCP extremes. The
        /// second replaces each placeholder with a hex color. Two parent entries holding the
        /// average gain and the average loss close the array. An exception stops the build, and the
        /// array is closed with whatever was already appended.
        /// </summary>
        private string CreateTreeMapData(List<RowData> rowDataList)
        {
            int count = 0;
            string treemapData = "[";
            double profitSum = 0;
            double gainerCount = 0;
            double lossSum = 0;
            double loserCount = 0;

            double fcpMin = 0;
            double fcpMax = 0;

            try
            {
                // Build data
                foreach (RowData row in rowDataList)
                {
                    string name = EncodeJsString(CommonAlertFields.GetSymbol(row, ""));
                    string val = Math.Abs(row.GetAsDouble(_filterCode, 0)).ToJavascriptString();
                    // A row whose filter value is not above 0, including exactly 0, is parented to
                    // losers.
                    treemapData += "{name: '" + name + "', value: " + val + ", color: 'color-code-" + count.ToString("D2") + "', parent: '" + (row.GetAsDouble(_filterCode) > 0 ? "gainers" : "losers") + "', fcp: " + row.GetAsDouble(FCPCode).ToJavascriptString() + "},";
                    if (row.GetAsDouble(_filterCode) > 0)
                    {
                        profitSum += row.GetAsDouble(_filterCode, 0);
                        gainerCount++;
                    }
                    else
                    {
                        lossSum += Math.Abs(row.GetAsDouble(_filterCode, 0));
                        loserCount++;
                    }

                    // Both extremes start at 0, so fcpMax is the largest positive FCP and fcpMin
                    // the most negative FCP, or 0 if there are none.
                    if (row.GetAsDouble(FCPCode) > 0)
                    {
                        fcpMax = Math.Max(fcpMax, row.GetAsDouble(FCPCode, 0));
                    }
                    else
                    {
                        fcpMin = Math.Min(fcpMin, row.GetAsDouble(FCPCode, 0));
                    }

                    count++;
                }

                // ------------- Color code
                count = 0;

                foreach (RowData row in rowDataList)
                {
                    if (row.GetAsDouble(FCPCode) > 0)
                    {
                        // The largest gainer gets percent 0 and the darkest green. For example,
                        // FCP 2 with fcpMax 4 gives percent 0.5 and green 100 + 155 × 0.5 = 177.5,
                        // which Math.Round takes to the even 178, giving #00B200.
                        double percent = 1 - (row.GetAsDouble(FCPCode, 0) / fcpMax);
                        treemapData = treemapData.Replace("color-code-" + count.ToString("D2"), generateColorCode(0, 0, 100, 255, 0, 0, 0, percent, 0));
                    }
                    else
                    {
                        // Red runs from 100 to 255 in the same way. For example, FCP -1 with
                        // fcpMin -4 gives percent 0.75 and red 216.25, rounded to 216, giving
                        // #D80000. If every non-positive FCP is 0, then fcpMin is 0, percent is
                        // NaN, and decimalToHex turns the red into 00, giving #000000.
                        double percent = 1 - (row.GetAsDouble(FCPCode, 0) / fcpMin);
                        treemapData = treemapData.Replace("color-code-" + count.ToString("D2"), generateColorCode(100, 255, 0, 0, 0, 0, percent, 0, 0));
                    }
                    count++;
                }

                // With no gainers, or no losers, the average is 0/0, which is NaN in double
                // arithmetic.
                treemapData += "{name: 'Gainers', id: 'gainers', value: " + (profitSum / gainerCount).ToJavascriptString() + "},";
                treemapData += "{name: 'Losers', id: 'losers', value: " + (lossSum / loserCount).ToJavascriptString() + "}";
            }
            catch (Exception e)
            {
                e.ToString();
            }

            treemapData += "]";

            return treemapData;
        }

        private static string EncodeJsString(string value)
        {
            if (string.IsNullOrEmpty(value))
            {
                return "";
            }
            var sb = new System.Text.StringBuilder(value.Length);
            foreach (char c in value)
            {
                if (c == '\\' || c == '\'' || c == '"' || c < 0x20 || c == '<' || c == '>' || c == '&' || c == '\u2028' || c == '\u2029')
                {
                    sb.Append("\\u").Append(((int)c).ToString("x4"));
                }
                else
                {
                    sb.Append(c);
                }
            }
            return sb.ToString();
        }

        /// <summary>
        /// Moves each channel linearly from its start to its end by its own percent, rounds it, and
        /// joins the three as #RRGGBB.
        /// </summary>
        private string generateColorCode(int startRed, int endRed, int startGreen, int endGreen, int startBlue, int endBlue, double redPercent, double greenPercent, double bluePercent)
        {
            double rval = Math.Round(startRed + (endRed - startRed) * redPercent);
            double gval = Math.Round(startGreen + (endGreen - startGreen) * greenPercent);
            double bval = Math.Round(startBlue + (endBlue - startBlue) * bluePercent);
            return "#" + decimalToHex(rval) + decimalToHex(gval) + decimalToHex(bval);
        }

        /// <summary>
        /// Gives two uppercase hex digits for values 0 to 255; a value that Convert.ToInt32
        /// rejects, such as NaN, gives 00.
        /// </summary>
        private string decimalToHex(double val)
        {
            try
            {
                string test = Convert.ToInt32(val).ToString("X").ToUpper();
                if (test.Length < 2)
                {
                    test = "0" + test;
                }
                return test;
            }
            catch
            {
                return "00";
            }
        }

        /// <summary>
        /// With onDelay, only starts resizeTimer. Setting Enabled on a timer that is already
        /// running does not restart it, so a burst of delayed calls resizes once, at the first
        /// tick. Without onDelay, it sends the current height to the chart when the page is ready.
        /// </summary>
        public void SetChartSize(bool onDelay = false)
        {
            if (onDelay)
            {
                resizeTimer.Enabled = true;
            }
            else
            {
                if (_webBrowser != null && _webBrowserIsInitialized && _pageLoaded && _webBrowser.IsDisposed == false)
                {
                    this.BeginInvokeIfRequired(() =>
                    {
                        try
                        {
                            var cult = System.Globalization.CultureInfo.CurrentCulture.ToString();
                            // Width is passed as null and only the height changes; the
                            // treeMapChart check makes the script do nothing before a chart
                            // exists.
                            string script = String.Format("if (treeMapChart) treeMapChart.setSize(null, {0});", this.Height);
                            _webBrowser.ExecuteScriptAsync(script);
                        }
                        catch { }
                    });
                }
            }
        }

        public void ClearChart()
        {
            if (_webBrowser != null && _webBrowserIsInitialized && _pageLoaded && _webBrowser.IsDisposed == false)
            {
                this.BeginInvokeIfRequired(() =>
                {
                    try
                    {

                        string script = "clearTreeMap();";

                        _webBrowser.ExecuteScriptAsync(script);
                    }
                    catch (Exception e)
                    {
                        e.ToString();
                    }
                });
            }
        }

        private void Navigate(string url)
        {
            if (_webBrowser != null)
            {
                _webBrowser.Load(url);
            }
        }

        /// <summary>
        /// Opens dev tools on every load completion when the global ShowDevTools setting is on.
        /// </summary>
        private void OnLoadingStateChanged(object sender, LoadingStateChangedEventArgs args)
        {
            try
            {
                // Wait for the Page to finish loading
                if (args.IsLoading == false)
                {
                    if (_webBrowser != null && GuiEnvironment.ShowDevTools)
                    {
                        _webBrowser.ShowDevTools();
                    }

                    _pageLoaded = true;
                }
            }
            catch (Exception e)
            {
                string stackTrace = e.StackTrace;

                TILogger.Error(e.Message, e);
            }
        }

        /// <summary>
        /// Loads the chart URL once the browser exists and only then marks it initialized.
        /// </summary>
        private void OnIsBrowserInitializedChanged(object sender, EventArgs e)
        {
            if (_webBrowser != null)
            {
                EnableShowChromeDevToolsMenuItem();
                _webBrowser.Load(_chartURL);
                _webBrowserIsInitialized = true;
            }
        }

        /// <summary>
        /// Always removes the click action, but tears down the browser only if it initialized:
        /// events are unhooked before the browser leaves Controls, and disposal is handed to
        /// BrowserManager instead of being done here.
        /// </summary>
        public void Cleanup()
        {
            GuiEnvironment.TreemapWebBodyMouseClickActions.Remove(_webBodyClickAction);
            // Browser teardown is skipped if the browser never initialized.
            if (_webBrowser != null && _webBrowserIsInitialized && _webBrowser.IsDisposed == false)
            {
                try
                {
                    this.Hide();
                    _webBrowser.Stop();
                    this.SuspendLayout();
                    _webBrowser.LoadingStateChanged -= OnLoadingStateChanged;
                    _webBrowser.IsBrowserInitializedChanged -= OnIsBrowserInitializedChanged;
                    if (this.Controls.Contains(_webBrowser))
                    {
                        this.Controls.Remove(_webBrowser);
                    }
                    this.ResumeLayout(false);
                    BrowserManager.RequestBrowserDisposal(_webBrowser);
                }
                catch (Exception e)
                {
                    e.ToString();
                    TILogger.Error(e.Message, e);
                }
            }
        }

        private void ChromiumTreemapControl_VisibleChanged(object sender, EventArgs e)
        {
        }

        /// <summary>
        /// Disables itself before resizing, so each started timer causes exactly one resize.
        /// </summary>
        private void resizeTimer_Tick(object sender, EventArgs e)
        {
            resizeTimer.Enabled = false;
            SetChartSize();
        }

        private void pinnedToolStripMenuItem_Click(object sender, EventArgs e)
        {
            // CheckOnClick has already toggled Checked when Click fires, so this reads the new
            // state and copies it onto a FormWithSingleControl parent.
            _pinned = pinnedToolStripMenuItem.Checked;
            if (this.Parent is FormWithSingleControl)
            {
                FormWithSingleControl form = (FormWithSingleControl)this.Parent;

                if (_pinned)
                {
                    form.Pinned = true;
                }
                else
                {
                    form.Pinned = false;
                }
            }

            contextMenuStrip1.Close();
        }

        private void showChromeDevToolsToolStripMenuItem_Click(object sender, EventArgs e)
        {
            _webBrowser.ShowDevTools();
            contextMenuStrip1.Close();
        }

        /// <summary>
        /// Replaces Chromium's right-click menu with this control's WinForms menu.
        /// </summary>
        internal class MenuHandler : IContextMenuHandler
        {
            private ChromiumTreemapControl _chromiumTreemapControl;

            public MenuHandler(ChromiumTreemapControl chromiumTreemapControl)
            {
                _chromiumTreemapControl = chromiumTreemapControl;
            }
            bool IContextMenuHandler.RunContextMenu(IWebBrowser browserControl, IBrowser browser, IFrame frame, IContextMenuParams parameters, IMenuModel model, IRunContextMenuCallback callback)
            {
                return false;
            }

            void IContextMenuHandler.OnBeforeContextMenu(IWebBrowser browserControl, IBrowser browser, IFrame frame, IContextMenuParams parameters, IMenuModel model)
            {
                // Clearing the model removes Chromium's own items, and the WinForms strip is shown
                // in their place.
                model.Clear();
                _chromiumTreemapControl.ShowContextMenu();
            }

            bool IContextMenuHandler.OnContextMenuCommand(IWebBrowser chromiumWebBrowser, IBrowser browser, IFrame frame, IContextMenuParams parameters, CefMenuCommand commandId, CefEventFlags eventFlags)
            {
                // Allow the command to be executed
                return false;
            }
            void IContextMenuHandler.OnContextMenuDismissed(IWebBrowser chromiumWebBrowser, IBrowser browser, IFrame frame)
            {
                // Do nothing
            }
        }

        /// <summary>
        /// Marshals to the UI thread because CefSharp calls OnBeforeContextMenu on its own thread;
        /// the menu opens at the cursor's screen position.
        /// </summary>
        public void ShowContextMenu()
        {
            this.InvokeIfRequired(() =>
            {
                contextMenuStrip1.Show(Cursor.Position);
            });
        }

        /// <summary>
        /// This is the action stored in _webBodyClickAction.
        /// </summary>
        public void HideContextMenu()
        {
            this.InvokeIfRequired(() =>
            {
                contextMenuStrip1.Hide();
            });
        }

        /// <summary>
        /// Only ever makes the item visible, and only in development mode.
        /// </summary>
        public void EnableShowChromeDevToolsMenuItem()
        {
            this.InvokeIfRequired(() =>
            {
                if (GuiEnvironment.DevelopmentMode)
                {
                    showChromeDevToolsToolStripMenuItem.Visible = true;
                }
            });
        }

        /// <summary>
        /// Goes through the property setters, so a true PINNED checks the menu item and
        /// ACCOUNT_NAME updates the caption.
        /// </summary>
        public void Restore(XmlNode description)
        {
            Pinned = XmlHelper.Property(description, "PINNED", false);
            AccountName = XmlHelper.Property(description, "ACCOUNT_NAME", "");
        }
        public void Save(XmlNode parent)
        {
            XmlHelper.SetProperty(parent, "PINNED", Pinned); 
            XmlHelper.SetProperty(parent, "ACCOUNT_NAME", AccountName); 
        }

        private void ChromiumTreemapControl_Resize(object sender, EventArgs e)
        {
            SetChartSize();
        }

        /// <summary>
        /// Frees only designer components; the browser is released through Cleanup.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// The timer drives delayed resizes, the menu holds Pinned and Show Chrome Dev Tools, and
        /// Resize triggers an immediate chart resize.
        /// </summary>
        private void InitializeComponent()
        {
            this.components = new System.ComponentModel.Container();
            this.resizeTimer = new System.Windows.Forms.Timer(this.components);
            this.contextMenuStrip1 = new System.Windows.Forms.ContextMenuStrip(this.components);
            this.pinnedToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.showChromeDevToolsToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.contextMenuStrip1.SuspendLayout();
            this.SuspendLayout();
            // 
            // resizeTimer
            // 
            this.resizeTimer.Tick += new System.EventHandler(this.resizeTimer_Tick);
            // 
            // contextMenuStrip1
            // 
            this.contextMenuStrip1.Items.AddRange(new System.Windows.Forms.ToolStripItem[] {
            this.pinnedToolStripMenuItem,
            this.showChromeDevToolsToolStripMenuItem});
            this.contextMenuStrip1.Name = "contextMenuStrip1";
            this.contextMenuStrip1.Size = new System.Drawing.Size(203, 48);
            // 
            // pinnedToolStripMenuItem
            // 
            this.pinnedToolStripMenuItem.CheckOnClick = true;
            this.pinnedToolStripMenuItem.Name = "pinnedToolStripMenuItem";
            this.pinnedToolStripMenuItem.Size = new System.Drawing.Size(202, 22);
            this.pinnedToolStripMenuItem.Text = "Pinned";
            this.pinnedToolStripMenuItem.Click += new System.EventHandler(this.pinnedToolStripMenuItem_Click);
            // 
            // showChromeDevToolsToolStripMenuItem
            // 
            this.showChromeDevToolsToolStripMenuItem.Name = "showChromeDevToolsToolStripMenuItem";
            this.showChromeDevToolsToolStripMenuItem.Size = new System.Drawing.Size(202, 22);
            this.showChromeDevToolsToolStripMenuItem.Text = "Show Chrome Dev Tools";
            this.showChromeDevToolsToolStripMenuItem.Click += new System.EventHandler(this.showChromeDevToolsToolStripMenuItem_Click);
            // 
            // ChromiumTreemapControl
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.Name = "ChromiumTreemapControl";
            this.Size = new System.Drawing.Size(496, 332);
            this.VisibleChanged += new System.EventHandler(this.ChromiumTreemapControl_VisibleChanged);
            this.Resize += new System.EventHandler(this.ChromiumTreemapControl_Resize);
            this.contextMenuStrip1.ResumeLayout(false);
            this.ResumeLayout(false);
        }
    }
}
