/*
 * Hosts a Chromium browser that loads an HTML treemap page and drives it from C# by building
 * JavaScript strings and running them with ExecuteScriptAsync. The owning ITreemapSource supplies
 * the rows (BoundList), the resize events, the context menu and the form used for the dock window
 * ID. Scripts run only after two flags are set: _webBrowserIsInitialized by
 * OnIsBrowserInitializedChanged and _pageLoaded by OnLoadingStateChanged, whose end of loading
 * calls NewChart; UpdateChart later sends fresh data. While the auto profit/loss manager is on,
 * building the data also opens and closes positions in the page's myAutoProfitLossManager, and
 * Cleanup unhooks events and hands the browser to BrowserManager for disposal.
 */
using CefSharp;
using CefSharp.Handler;
using CefSharp.WinForms;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Threading.Tasks;
using System.Linq;
using System.Windows.Forms;
using CyleNia.Logging;
using CyleNia.MiscSupport;
using CyleNia.ZenbeLio;
using static CyleNia.TIProGUI.GuiEnvironment;
using static CyleNia.TIProGUI.WelcomeScreen;
using static CyleNia.XML.XmlHelper;

namespace CyleNia.TIProGUI
{
    public class ChromiumTreemapControl : System.Windows.Forms.UserControl
    {
        /// <summary>
        /// Row field read for each tile's fcp value and used to pick its colour, separate from the
        /// field that sizes the tile.
        /// </summary>
        public string FCPCode { get; set; } = "c_FCP";

        /// <summary>
        /// Default page address, replaced in the constructor by the TREEMAP_SETTINGS/CHART_URL
        /// setting when one is present.
        /// </summary>
        private string _chartURL = "https://www.vendor.example/TIPro/treemap.html";
        /// <summary>
        /// Row field whose absolute value sizes each tile and whose sign places it under the
        /// gainers or losers parent.
        /// </summary>
        private string _filterCode = "c_FCP";
        private string _filterUnits = "%";
        private string _defaultFilterCode = "c_FCP";
        private string _defaultFilterUnits = "%";

        public string FilterCode
        {
            get { return _filterCode; }
            set
            {
                // Choosing the symbol column as the filter falls back to the default code and
                // units, because a symbol has no numeric value to size tiles by.
                if (value == "c_D_Symbol")
                {
                    _filterCode = _defaultFilterCode;
                    SetUnits(_defaultFilterUnits);
                }
                else
                    _filterCode = value;

                // filter value changed so clear existing positions first.
                ClearSymbolPositions();
            }
        }

        public string FilterUnits
        {
            get { return _filterUnits; }
            set { _filterUnits = value; }
        }

        /// <summary>
        /// Public constant with no reader in this class.
        /// </summary>
        public const string ShortConfigString = "sort=Min";

        private ITreemapSource _treemapSource;
        private ChromiumWebBrowser _webBrowser;
        /// <summary>
        /// Set in OnIsBrowserInitializedChanged; the script-sending methods return early until both
        /// this and _pageLoaded are true.
        /// </summary>
        private bool _webBrowserIsInitialized = false;
        /// <summary>
        /// Set once a load finishes in OnLoadingStateChanged and never reset, so a later reload
        /// keeps it true.
        /// </summary>
        private bool _pageLoaded = false;

        private bool _autoProfitLossManagerEnabled = false;
        /// <summary>
        /// Tracks whether the page holds a profit/loss element, so the element is not added twice
        /// and is cleared only if present.
        /// </summary>
        private bool _autoProfitLossElementAdded = false;
        private bool _createShortPositions = false;
        /// <summary>
        /// False until the first RemoveOpenSymbolPositionsNotInDataList call, which must declare
        /// the JavaScript symbols variable with var; later calls only reassign it.
        /// </summary>
        private bool _removedOpenPositions = false;

        private AutoProfitLossControl _autoProfitLossControl = null;

        /// <summary>
        /// Number of top rows, counted in list order, that receive an open position while the auto
        /// profit/loss manager is on.
        /// </summary>
        private int _autoProfitLossSymbolPositions = 3;
        /// <summary>
        /// Caps how many rows CreateTreeMapData turns into tiles and positions; it also keeps each
        /// index two digits wide (00 to 24) for the colour placeholders.
        /// </summary>
        private const int DATA_POINTS_TO_SHOW = 25;

        private System.ComponentModel.IContainer components = null;
        private System.Windows.Forms.Timer resizeTimer;

        public bool AutoProfitLossManagerEnabled
        {
            get { return _autoProfitLossManagerEnabled; }
            set
            {
                // If the page is not loaded yet, AddProfitLossElement returns without setting
                // _autoProfitLossElementAdded, so NewChart adds the element once loading ends.
                _autoProfitLossManagerEnabled = value;
                if(_autoProfitLossManagerEnabled)
                {
                    if (!_autoProfitLossElementAdded )
                        AddProfitLossElement();
                }
                else
                {
                    if (_autoProfitLossElementAdded)
                        ClearProfitLossElements();
                }
            }
        }

        public AutoProfitLossControl ProfitLossControl
        {
            get { return _autoProfitLossControl; }
            set { _autoProfitLossControl = value; }
        }

        public bool CreateShortPositions
        {
            get { return _createShortPositions; }
            set { _createShortPositions = value; }
        }

        public ChromiumTreemapControl(ITreemapSource treemapSource)
        {
            InitializeComponent();

            _treemapSource = treemapSource;
            // Removing the handler before adding it keeps the control from ever holding two
            // subscriptions to the same source event.
            _treemapSource.ResizeEnd -= toplistForm_ResizeEnd;
            _treemapSource.ResizeEnd += toplistForm_ResizeEnd;
            _treemapSource.Resize -= toplistForm_Resize;
            _treemapSource.Resize += toplistForm_Resize;

            _chartURL = GuiEnvironment.GlobalSettings.Node("TREEMAP_SETTINGS").Property("CHART_URL", _chartURL);

            // Creates the browser and wires its handlers before the URL is loaded, so the first
            // LoadingStateChanged event is caught.
            InitializeChromium();

            if (_webBrowser.IsValidWebBrowser())
            {
                // Public flag only; the script guards check the private _webBrowserIsInitialized,
                // which is set later by the browser's own event.
                IsWebBrowserInitialized = true;
                Controls.Add(_webBrowser);
            }

            // Does nothing if InitializeChromium left no valid browser.
            Navigate(_chartURL);
        }

        public bool IsWebBrowserInitialized { get; set; } = false;

        public bool IsWebBrowserNotInitialized { get { return !IsWebBrowserInitialized; } }

        private void toplistForm_Resize(object sender, EventArgs e)
        {
            SetChartSize();
        }

        private void toplistForm_ResizeEnd(object sender, EventArgs e)
        {
            SetChartSize();
        }

        public Bitmap GetBitmap()
        {
            Bitmap actualImg = null;

            // Blocks the calling thread until the screenshot bytes arrive; Task.Run moves the
            // await off the UI thread's synchronization context.
            byte[] data = Task.Run<byte[]>(async () => await _webBrowser?.CaptureScreenshotAsync()).Result;
            using (var stream = new System.IO.MemoryStream(data))
            using (var streamImage = new Bitmap(stream))
            {
                // Copying into a new Bitmap lets the stream and the first bitmap be disposed,
                // since a GDI+ bitmap built from a stream needs that stream open for its lifetime.
                actualImg = new Bitmap(streamImage);
            }

            return actualImg;
        }

        private void InitializeChromium()
        {
            try
            {
                // The browser comes from BrowserManager rather than being constructed here, and
                // Cleanup returns it there for disposal.
                _webBrowser = BrowserManager.RequestChromiumWebBrowser(_chartURL);
                if (_webBrowser.IsNotValidWebBrowser()) return;

                _webBrowser.Dock = DockStyle.Fill;

                // Allow communication between JS and C#.
                _webBrowser.JavascriptObjectRepository.Settings.LegacyBindingEnabled = true;
                // Exposes a JavaScriptInteractionObj to page scripts under the name winformObj;
                // legacy binding makes it available without the page calling
                // CefSharp.BindObjectAsync first.
                _webBrowser.JavascriptObjectRepository.Register("winformObj", new JavaScriptInteractionObj(_webBrowser), true, BindingOptions.DefaultBinder);

                _webBrowser.RequestHandler = new BrowserRequestHandler();
                _webBrowser.KeyboardHandler = new MyKeyboardHandler();
                _webBrowser.LoadingStateChanged += OnLoadingStateChanged;
                // The context menu handler hands right-clicks to the treemap source instead of
                // showing Chromium's menu.
                _webBrowser.MenuHandler = new MenuHandler(_treemapSource);
                _webBrowser.IsBrowserInitializedChanged += OnIsBrowserInitializedChanged;
            }
            catch (Exception ex)
            {
                TILogger.Error(ex.Message, ex);
            }
        }

        public void LoadTreemapChartURL()
        {
            Navigate(_chartURL);
        }

        public void ShowDevTools()
        {
            if (_webBrowser.IsValidWebBrowser())
                _webBrowser.ShowDevTools();
        }

        private void SetLocaleLanguage()
        {
            // Runs only from NewChart; the culture name, for example en-US, goes to the page's
            // setLocaleLanguage.
            if (_webBrowser.IsNotValidWebBrowser() || !_webBrowserIsInitialized || !_pageLoaded) return;

            string locale = System.Globalization.CultureInfo.CurrentCulture.ToString();
            string js = "setLocaleLanguage(\"" + locale + "\");";

            _webBrowser.ExecuteScriptAsync(js);
        }

        private void AddProfitLossElement()
        {
            if (_webBrowser == null || !_webBrowserIsInitialized || !_pageLoaded || _webBrowser.IsDisposed) return;

            // Registers one profit/loss element under the page's treemapProfitLossId with a fresh
            // GUID on every call; callers check _autoProfitLossElementAdded first to avoid
            // duplicates.
            string js = "myAutoProfitLossManager.addProfitLossElement(treemapProfitLossId, \"" + Guid.NewGuid().ToString() + "\", null, \"Treemap\", null, 1);";
            _webBrowser.ExecuteScriptAsync(js);

            _autoProfitLossElementAdded = true;
        }

        private void ClearProfitLossElements()
        {
            if (_webBrowser == null || !_webBrowserIsInitialized || !_pageLoaded || _webBrowser.IsDisposed) return;

            string js = "myAutoProfitLossManager.clearProfitLossElements();";
            _webBrowser.ExecuteScriptAsync(js);

            _autoProfitLossElementAdded = false;
        }

        private void AddSymbolPosition(string symbol, double lastPrice, bool longPosition)
        {
            if (_webBrowser == null || !_webBrowserIsInitialized || !_pageLoaded || _webBrowser.IsDisposed) return;

            // The last argument is 1 for a long position and 0 for a short one; the price is
            // formatted by ToJavascriptString.
            string js = "myAutoProfitLossManager.addSymbolPosition(treemapProfitLossId, \"" + symbol + "\", " + lastPrice.ToJavascriptString() + ", " + (longPosition ? "1" : "0") + ");";
            _webBrowser.ExecuteScriptAsync(js);
        }

        public void UpdateProfitValue(decimal profit)
        {
            if (_autoProfitLossControl != null)
                _autoProfitLossControl.UpdateProfitValue(profit);
        }

        public void ShowTradeAlert(string message)
        {
            if (_autoProfitLossControl != null)
                _autoProfitLossControl.ShowTradeAlert(message);
        }

        private void RemoveSymbolPosition(string symbol, double lastPrice)
        {
            if (_webBrowser == null || !_webBrowserIsInitialized || !_pageLoaded || _webBrowser.IsDisposed) return;

            // The JavaScript first checks that the symbol has an open position, so removing a
            // symbol with no position does nothing in the page.
            string js = "if (myAutoProfitLossManager.getOpenSymbolPositions(treemapProfitLossId).find(x => x.symbol == \"" + symbol + "\")) ";
            js += "myAutoProfitLossManager.removeSymbolPosition(treemapProfitLossId, \"" + symbol + "\", " + lastPrice.ToJavascriptString() + ");";
            _webBrowser.ExecuteScriptAsync(js);
        }

        private void RemoveOpenSymbolPositionsNotInDataList(List<RowData> rowDataList)
        {
            if (_webBrowser == null || !_webBrowserIsInitialized || !_pageLoaded || _webBrowser.IsDisposed) return;

            // Builds a JavaScript array of the given rows' symbols; for symbols A and B the script
            // starts with symbols = ["A","B"]; and then closes every open position whose symbol is
            // not in that array.
            string js = (_removedOpenPositions ? "" : "var ") + "symbols = [";
            bool addComma = false;
            foreach (RowData rowData in rowDataList)
            {
                if (addComma)
                    js += ",";

                string symbol = CommonAlertFields.GetSymbol(rowData);

                js += "\"" + symbol + "\"";

                addComma = true;
            }
            js += "];";

            string js1 = js + "myAutoProfitLossManager.getOpenSymbolPositions(treemapProfitLossId).forEach((openPosition) => {";
            js1 += "if (!symbols.includes(openPosition.symbol)) {";
            js1 += "myAutoProfitLossManager.removeSymbolPosition(treemapProfitLossId, openPosition.symbol);";
            js1 += "}";
            js1 += "});";
            _webBrowser.ExecuteScriptAsync(js1);

            _removedOpenPositions = true;
        }

        private void ClearSymbolPositions()
        {
            if (_webBrowser == null || !_webBrowserIsInitialized || !_pageLoaded || _webBrowser.IsDisposed) return;

            // Called from the FilterCode setter, because positions opened under the old filter no
            // longer match the new ranking.
            string js = "myAutoProfitLossManager.clearSymbolPositions(treemapProfitLossId);";
            _webBrowser.ExecuteScriptAsync(js);
        }

        private void SetPositionSizing(int positionSize, MMPositionSizing positionSizingMode)
        {
            if (_webBrowser == null || !_webBrowserIsInitialized || !_pageLoaded || _webBrowser.IsDisposed) return;

            // Dollars is both the default and the Dollars case, so any mode other than Shares is
            // sent as position-dollars.
            string strPositionSizingMode = "position-dollars";
            switch(positionSizingMode)
            {
                case MMPositionSizing.Dollars: strPositionSizingMode = "position-dollars"; break;
                case MMPositionSizing.Shares: strPositionSizingMode = "position-shares"; break;
            }

            string js = "myAutoProfitLossManager.positionSizingMode = \"" + strPositionSizingMode + "\";";
            // The size is sent to the page as a quoted string, not as a number.
            js += "myAutoProfitLossManager.positionSize = \"" + positionSize.ToString() + "\";";
            _webBrowser.ExecuteScriptAsync(js);
        }

        /// <summary>
        /// Runs after every completed page load and sends the full chart; it sets the locale and
        /// sizing and adds the profit/loss element before the data, because building the data may
        /// add positions to that element.
        /// </summary>
        public void NewChart()
        {
            SetLocaleLanguage();

            if (_autoProfitLossManagerEnabled && !_autoProfitLossElementAdded)
            {
                SetPositionSizing(GuiEnvironment.MMPositionSize, GuiEnvironment.MMPositionSizingMode);
                AddProfitLossElement();
            }

            // The default link channel is used unless the source implements ISymbolLinkingChannel.
            string channel = SymbolLinkChannels.DefaultLinkChannel;

            string dockWindowID = "";

            ISymbolLinkingChannel linkingChannel = _treemapSource as ISymbolLinkingChannel;

            if (linkingChannel != null)
                channel = linkingChannel.GetLinkChannel();

            // The dock window ID is read on the control's thread via InvokeIfRequired, since the
            // source form is a UI object.
            MiscHelper.InvokeIfRequired(this, () => { dockWindowID = GuiEnvironment.GetDockWindowID(_treemapSource.GetAsForm()); });

            if (_webBrowser.IsValidWebBrowser() && _webBrowserIsInitialized && _pageLoaded)
            {
                // newTreeMap receives the data, link channel, dock window ID, a constant 1, the
                // chart height (control height minus 3) and the units.
                string js = $"newTreeMap({CreateTreeMapData(_treemapSource.BoundList)}, \"{channel}\", \"{dockWindowID}\", 1, {this.Height - 3}, \"{ _filterUnits}\");";
                _webBrowser.ExecuteScriptAsync(js);
            }
        }

        public void SetUnits(string units)
        {
            // The units are stored even when the page is not ready, so the next NewChart sends
            // them.
            _filterUnits = units;

            if (_webBrowser.IsValidWebBrowser() && _webBrowserIsInitialized && _pageLoaded)
            {
                string js = $"setUnits(\"{ _filterUnits}\");";
                _webBrowser.ExecuteScriptAsync(js);
            }
        }

        public void UpdateChart()
        {
            if (_webBrowser.IsValidWebBrowser() && _webBrowserIsInitialized && _pageLoaded)
            {
                // Only the data is resent; channel, height and units stay as NewChart set them.
                string js = $"updateTreeMap({CreateTreeMapData(_treemapSource.BoundList)});";
                _webBrowser.ExecuteScriptAsync(js);
            }
        }

        /// <summary>
        /// Builds a JavaScript array literal in two passes over at most 25 rows: the first writes
        /// each tile with a placeholder colour and gathers totals and the FCP extremes, the second
        /// swaps each placeholder for a real colour, since colours need the extremes.
        /// </summary>
        private string CreateTreeMapData(BindingList<RowData> rowDataList)
        {
            int index = 0;
            string json = "[";
            double gainersTotal = 0;
            double gainersCount = 0;
            double losersTotal = 0;
            double losersCount = 0;
            // Both extremes start at zero, so maxFCP is never below 0 and minFCP is never above 0.
            double maxFCP = 0;
            double minFCP = 0;
            foreach (RowData rowData in rowDataList)
            {
                if (_autoProfitLossManagerEnabled)
                {
                    // With the default of 3, rows 0 to 2 get a position (long unless
                    // CreateShortPositions is set) and rows 3 to 24 have any open position closed.
                    if (index < _autoProfitLossSymbolPositions)
                        AddSymbolPosition(CommonAlertFields.GetSymbol(rowData), rowData.GetAsDouble("c_Price", 0), !CreateShortPositions);
                    else
                        RemoveSymbolPosition(CommonAlertFields.GetSymbol(rowData), rowData.GetAsDouble("c_Price", 0));
                }

                // Each entry ends with a comma, which the Gainers and Losers entries appended
                // after the loops follow. The index written as D2 gives placeholders such as
                // color-code-07, so no placeholder is a prefix of another.
                json += "{name: '" + CommonAlertFields.GetSymbol(rowData) + "', value: " + Math.Abs(rowData.GetAsDouble(_filterCode, 0)).ToJavascriptString() + ", color: 'color-code-" + index.ToString("D2") + "', parent: '" + (rowData.GetAsDouble(_filterCode, 0) > 0 ? "gainers" : "losers") + "', fcp: " + rowData.GetAsDouble(FCPCode, 0).ToJavascriptString() + "},";

                // A filter value of zero or below counts as a loser; losers add their absolute
                // value, so both totals are positive.
                if (rowData.GetAsDouble(_filterCode, 0) > 0)
                {
                    gainersTotal += rowData.GetAsDouble(_filterCode, 0);
                    gainersCount++;
                }
                else
                {
                    losersTotal += Math.Abs(rowData.GetAsDouble(_filterCode, 0));
                    losersCount++;
                }

                if (rowData.GetAsDouble(FCPCode, 0) > 0)
                    maxFCP = Math.Max(maxFCP, rowData.GetAsDouble(FCPCode, 0));
                else
                    minFCP = Math.Min(minFCP, rowData.GetAsDouble(FCPCode, 0));


                index++;
                if (index >= DATA_POINTS_TO_SHOW)
                    break;
            }

            if (_autoProfitLossManagerEnabled)
                RemoveOpenSymbolPositionsNotInDataList(rowDataList.ToList().GetRange(0, Math.Min(DATA_POINTS_TO_SHOW, rowDataList.Count)));

            index = 0;
            foreach (RowData rowData in rowDataList)
            {
                if (rowData.GetAsDouble(FCPCode, 0) > 0) // green
                {
                    // The share is 1 minus the ratio to the largest FCP: a row at maxFCP gets 0
                    // and dark green #006400, while a row at half of maxFCP gets 0.5, green
                    // Math.Round(177.5) = 178, which gives #00B200.
                    double greenPercent = 1 - rowData.GetAsDouble(FCPCode, 0) / maxFCP;
                    json = json.Replace("color-code-" + index.ToString("D2"), generateColorCode(0, 0, 100, 255, 0, 0, 0, greenPercent, 0));
                }
                else // red
                {
                    // Zero and negative FCP rows take this branch: a row at minFCP gets 0 and dark
                    // red #640000, and a row with FCP 0 gets 1 and #FF0000 when minFCP is below
                    // zero.
                    double redPercent = 1 - rowData.GetAsDouble(FCPCode, 0) / minFCP;
                    json = json.Replace("color-code-" + index.ToString("D2"), generateColorCode(100, 255, 0, 0, 0, 0, redPercent, 0, 0));
                }

                index++;
                if (index >= DATA_POINTS_TO_SHOW)
                    break;
            }

            // The parent nodes carry the average magnitude of their children; filter values 4, 2
            // and -3 give Gainers 3 and Losers 3.
            json += "{name: 'Gainers', id: 'gainers', value: " + (gainersTotal / gainersCount).ToJavascriptString() + "},";
            json += "{name: 'Losers', id: 'losers', value: " + (losersTotal / losersCount).ToJavascriptString() + "}";
            json += "]";

            return json;
        }

        /// <summary>
        /// Interpolates each channel from its start to its end value by its own fraction and
        /// rounds; fraction 0 gives the start value and 1 gives the end value.
        /// </summary>
        private string generateColorCode(int startRed, int endRed, int startGreen, 
                                         int endGreen, int startBlue, int endBlue,
                                         double redPercent, double greenPercent, double bluePercent)
        {
            double red = Math.Round(startRed + (endRed - startRed) * redPercent);
            double green = Math.Round(startGreen + (endGreen - startGreen) * greenPercent);
            double blue = Math.Round(startBlue + (endBlue - startBlue) * bluePercent);

            return "#" + decimalToHex(red) + decimalToHex(green) + decimalToHex(blue);
        }

        private string decimalToHex(double val)
        {
            try
            {
                // Values below 16 are padded to two digits, so 5 becomes 05 and 178 becomes B2.
                string hex = Convert.ToInt32(val).ToString("X").ToUpper();
                if (hex.Length < 2)
                    hex = "0" + hex;
                return hex;
            }
            catch
            {
                // Any value Convert.ToInt32 cannot convert, such as NaN, gives channel 00.
                return "00";
            }
        }

        public void SetChartSize(bool onDelay = false)
        {
            // With a delay, only the timer starts; its Tick turns it off and calls this method
            // again without the delay.
            if (onDelay)
            {
                resizeTimer.Enabled = true;
                return;
            }

            if (_webBrowser.IsNotValidWebBrowser() || !_webBrowserIsInitialized || !_pageLoaded) return;

            // The guard inside the script stops it from failing when the page has not created
            // treeMapChart yet; only the height is set, and null leaves the width alone.
            string js = string.Format("if (treeMapChart) treeMapChart.setSize(null, {0});", this.Height);
            _webBrowser.ExecuteScriptAsync(js);
        }

        private void Navigate(string url)
        {
            if (_webBrowser.IsValidWebBrowser())
                _webBrowser.Load(url);
        }

        private void OnLoadingStateChanged(object sender, LoadingStateChangedEventArgs args)
        {
            try
            {
                // Check to see if loading is complete - this event is called twice, one when loading starts
                // second time when it's finished
                if (!args.IsLoading)
                {
                    if (_webBrowser.IsValidWebBrowser() && GuiEnvironment.ShowDevTools)
                        _webBrowser.ShowDevTools();

                    _pageLoaded = true;
                    // A finished load means a fresh page with no profit/loss element, so the flag
                    // is reset and NewChart adds the element again when the manager is on.
                    _autoProfitLossElementAdded = false;

                    NewChart();
                }
            }
            catch (Exception ex)
            {
                TILogger.Error(ex.Message, ex);
            }
        }

        private void OnIsBrowserInitializedChanged(object sender, System.EventArgs e)
        {
            if (_webBrowser.IsValidWebBrowser())
            {
                _treemapSource.EnableShowChromeDevToolsMenuItem();

                // The URL is loaded again once the underlying browser exists, in addition to the
                // load requested by the constructor.
                _webBrowser.Load(_chartURL);
                _webBrowserIsInitialized = true;
            }
        }

        public void Cleanup()
        {
            // Does nothing unless the browser was valid and had finished initializing, so an
            // uninitialized browser is not handed to BrowserManager here.
            if (_webBrowser.IsValidWebBrowser() && _webBrowserIsInitialized)
            {
                try
                {
                    _treemapSource.ResizeEnd -= toplistForm_ResizeEnd;
                    _treemapSource.Resize -= toplistForm_Resize;

                    this.Hide();
                    _webBrowser.Stop();
                    this.SuspendLayout();
                    // Handlers are removed before the browser is detached and disposed, so late
                    // load events do not reach this control.
                    _webBrowser.LoadingStateChanged -= OnLoadingStateChanged;
                    _webBrowser.IsBrowserInitializedChanged -= OnIsBrowserInitializedChanged;

                    if (Controls.Contains(_webBrowser))
                        this.Controls.Remove(_webBrowser);

                    this.ResumeLayout(false);

                    // Disposal is left to BrowserManager, the same manager that supplied the
                    // browser.
                    BrowserManager.RequestBrowserDisposal(_webBrowser);
                }
                catch (Exception ex)
                {
                    TILogger.Error(ex.Message, ex);
                }
            }
        }

        /// <summary>
        /// Replaces Chromium's right-click menu with the treemap source's own menu.
        /// </summary>
        internal class MenuHandler : IContextMenuHandler
        {
            private ITreemapSource _treeMapSource;
            bool IContextMenuHandler.RunContextMenu(IWebBrowser browserControl, IBrowser browser, IFrame frame, IContextMenuParams parameters, IMenuModel model, IRunContextMenuCallback callback)
            {
                // Returning false lets Chromium handle the menu itself, but OnBeforeContextMenu
                // has already emptied the model, so no items are left to show.
                return false;
            }

            public MenuHandler(ITreemapSource treeMapSource)
            {
                _treeMapSource = treeMapSource;
            }

            void IContextMenuHandler.OnBeforeContextMenu(IWebBrowser browserControl, IBrowser browser, IFrame frame, IContextMenuParams parameters, IMenuModel model)
            {
                // Clearing the model removes every default item before the source's menu is shown.
                model.Clear(); 

                _treeMapSource.ShowContextMenu();
            }

            bool IContextMenuHandler.OnContextMenuCommand(IWebBrowser chromiumWebBrowser, IBrowser browser, IFrame frame, IContextMenuParams parameters, CefMenuCommand commandId, CefEventFlags eventFlags)
            {
                return false;
            }

            void IContextMenuHandler.OnContextMenuDismissed(IWebBrowser chromiumWebBrowser, IBrowser browser, IFrame frame)
            {
            }
        }

        private void ChromiumTreemapControl_VisibleChanged(object sender, EventArgs e)
        {
        }

        /// <summary>
        /// Turning the timer off first makes each delayed SetChartSize request resize once.
        /// </summary>
        private void resizeTimer_Tick(object sender, EventArgs e)
        {
            resizeTimer.Enabled = false;
            SetChartSize();
        }

        protected override void Dispose(bool disposing)
        {
            // Disposes the resize timer held in components; the browser is released through
            // Cleanup, not here.
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// The timer's Interval is not set, so it uses the WinForms default of 100 ms, which is the
        /// delay used by SetChartSize(true).
        /// </summary>
        private void InitializeComponent()
        {
            this.components = new System.ComponentModel.Container();
            this.resizeTimer = new System.Windows.Forms.Timer(this.components);
            this.SuspendLayout();
            // 
            // resizeTimer
            // 
            this.resizeTimer.Tick += new System.EventHandler(this.resizeTimer_Tick);
            // 
            // ChromiumTreemapControl
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.Name = "ChromiumTreemapControl";
            this.Size = new System.Drawing.Size(496, 332);
            this.VisibleChanged += new System.EventHandler(this.ChromiumTreemapControl_VisibleChanged);
            this.ResumeLayout(false);
        }
    }
}
