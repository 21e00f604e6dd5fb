using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Windows.Forms;
using System.Xml;
using CefSharp;
using CefSharp.WinForms;
using CyleNia.MiscSupport;
using CyleNia.XML;
using CyleNia.ZenbeLio;

namespace CyleNia.TIProGUI.EnhancedSingleStockWindow
{
    /// <summary>
    /// The single-stock window's details as a web page: the page draws the header and the table,
    /// this control hands it the window's top list rows (one row of the chosen columns for the
    /// symbol) and the window's choices, and answers the page's questions through
    /// JavaScriptInteractionObj (symbol typed in the page, abbreviations, column descriptions).
    /// </summary>
    public class ChromiumDetailsControl : UserControl
    {
        private readonly EnhancedSingleStockDockWindow _parent;
        private readonly ChromiumWebBrowser _webBrowser;
        private string _detailsURL = "https://www.singlestock.example/single-stock/details.html";
        private readonly Dictionary<string, string> _headerAbbreviationRules = new Dictionary<string, string>();
        private TopListInfo _metaData;
        private RowData _rowData;
        private string _symbol = "";
        private string _shortWindowName = "";
        private bool _pageLoaded;
        private bool _eventsLoaded;

        /// <summary>Width the page gives one column of the table, for the config window's column count.</summary>
        private const int PAGE_COLUMN_WIDTH = 220;

        public ChromiumDetailsControl(EnhancedSingleStockDockWindow parent)
        {
            _parent = parent;
            Dock = DockStyle.Fill;
            _detailsURL = XmlHelper.Property(XmlHelper.Node(XmlHelper.Node(GuiEnvironment.GlobalSettings, "SINGLE_STOCK_WINDOW"),
                "SINGLE_STOCK_WINDOW_DETAILS"), "SOURCE", _detailsURL);
            GetHeaderAbbreviationRules();
            _webBrowser = BrowserManager.RequestChromiumWebBrowser(_detailsURL);
            // Without a browser the window puts the classic control in this one's place.
            if (_webBrowser.IsNotValidWebBrowser())
                return;
            _webBrowser.Dock = DockStyle.Fill;
            _webBrowser.JavascriptObjectRepository.Settings.LegacyBindingEnabled = true;
            _webBrowser.JavascriptObjectRepository.Register("winformObj", new JavaScriptInteractionObj(_webBrowser), isAsync: true, options: BindingOptions.DefaultBinder);
            _webBrowser.RequestHandler = new BrowserRequestHandler();
            _webBrowser.KeyboardHandler = new MyKeyboardHandler();
            _webBrowser.LoadingStateChanged += OnLoadingStateChanged;
            Controls.Add(_webBrowser);
            _parent.receiveTopListDataEvent += Parent_receiveTopListDataEvent;
            _eventsLoaded = true;
        }

        public bool IsValidWebBrowser()
        {
            return _webBrowser.IsValidWebBrowser();
        }

        /// <summary>Setting the symbol shows it at once, before its row arrives.</summary>
        public string Symbol
        {
            get { return _symbol; }
            set
            {
                _symbol = (value ?? "").ToUpper().Trim();
                RunScript("setSymbol(" + Quote(_symbol) + ");");
            }
        }

        /// <summary>Whether the page's symbol box sends its symbol to linked windows.</summary>
        public bool SymbolLinking
        {
            set { RunScript("setSymbolLinking(" + (value ? "true" : "false") + ");"); }
        }

        /// <summary>A symbol typed in the window: the window takes it and asks for its row.</summary>
        public void SetNewSymbol(string symbol)
        {
            ClearLabelData(false);
            symbol = (symbol ?? "").ToUpper().Trim();
            _parent.MainCurrentSymbol = symbol;
            _parent.SetConfiguration(_parent.MainConfig);
            Symbol = symbol;
        }

        /// <summary>A symbol typed in the page: linked windows get it, or else this window loads it.</summary>
        public void ReceiveSymbolFromLookupEvent(string symbol)
        {
            MiscHelper.BeginInvokeIfRequired(this, () =>
            {
                symbol = (symbol ?? "").ToUpper().Trim();
                if (symbol == "" || _parent.MainCurrentSymbol == symbol)
                    return;
                if (_parent.SymbolLinkingEnabled)
                {
                    _parent.MainCurrentSymbol = symbol;
                    _parent.SendToExternalLinking();
                }
                else
                    SetNewSymbol(symbol);
            });
        }

        public void SetValidSymbol(bool valid)
        {
            RunScript("setValidSymbol(" + (valid ? "true" : "false") + ");");
        }

        /// <summary>No data for the symbol: the page shows the symbol alone.</summary>
        public void ShowSymbolOnlyHeader(string symbol)
        {
            RunScript("showSymbolOnlyHeader(" + Quote(symbol ?? "") + ");");
        }

        public void SetLastPrice(double price)
        {
            RunScript("setLastPrice(" + price.ToString(System.Globalization.CultureInfo.InvariantCulture) + ");");
        }

        public void SetFontSize(FontSize fontSize, bool reload)
        {
            RunScript("setFontSize(" + Quote(fontSize.ToString().ToLowerInvariant()) + ");");
            if (reload && null != _metaData && null != _rowData)
                PushRow();
        }

        /// <summary>Clears the values shown; with reloadColumns the next row also redraws the table.</summary>
        public void ClearLabelData(bool reloadColumns)
        {
            if (reloadColumns)
                _metaData = null;
            _rowData = null;
            RunScript("clearLabelData(" + (reloadColumns ? "true" : "false") + ");");
        }

        public void ClearDetails()
        {
            _metaData = null;
            _rowData = null;
            RunScript("clearDetails();");
        }

        /// <summary>How many columns of values fit across the control.</summary>
        public int GetColumnCount()
        {
            return Math.Max(1, Width / PAGE_COLUMN_WIDTH);
        }

        public string GetShortWindowName()
        {
            return _shortWindowName;
        }

        /// <summary>The column's long name from the last metadata, or "".</summary>
        public string GetColumnDescriptionByWireName(string wireName)
        {
            ColumnInfo column = null == _metaData ? null : _metaData.Columns.FirstOrDefault(c => c.WireName == wireName);
            return null == column ? "" : (column.Description ?? "");
        }

        /// <summary>The configured header abbreviations applied in turn, each to the result of the last.</summary>
        public string GetAbbreviatedString(string value)
        {
            foreach (KeyValuePair<string, string> rule in _headerAbbreviationRules)
            {
                if (Regex.IsMatch(value, rule.Key, RegexOptions.IgnoreCase))
                    value = Regex.Replace(value, rule.Key, rule.Value, RegexOptions.IgnoreCase);
            }
            return value;
        }

        public void WebpageMouseEnter()
        {
            MiscHelper.BeginInvokeIfRequired(this, () => Cursor = Cursors.Default);
        }

        public void WebpageMouseLeave()
        {
            MiscHelper.BeginInvokeIfRequired(this, () => Cursor = Cursors.Default);
        }

        public void ShowDevTools()
        {
            if (_webBrowser.IsValidWebBrowser())
                _webBrowser.ShowDevTools();
        }

        public void UnLoadEventHandlers()
        {
            if (!_eventsLoaded)
                return;
            _eventsLoaded = false;
            _parent.receiveTopListDataEvent -= Parent_receiveTopListDataEvent;
            if (_webBrowser.IsValidWebBrowser())
                _webBrowser.LoadingStateChanged -= OnLoadingStateChanged;
        }

        /// <summary>The browser is handed back for disposal when the window closes.</summary>
        public void Cleanup()
        {
            if (!_webBrowser.IsValidWebBrowser())
                return;
            Controls.Remove(_webBrowser);
            BrowserManager.RequestBrowserDisposal(_webBrowser);
        }

        private void Parent_receiveTopListDataEvent(TopListInfo metaData, RowData rowData, DateTime? start, DateTime? end, bool validDataReceived)
        {
            if (!validDataReceived || null == rowData)
                return;
            _metaData = metaData;
            _rowData = rowData;
            _shortWindowName = CommonAlertFields.GetSymbol(rowData, _symbol);
            PushRow();
        }

        /// <summary>The row goes to the page as one object: each column's wire name, label and value, in config order.</summary>
        private void PushRow()
        {
            if (null == _metaData || null == _rowData)
                return;
            StringBuilder json = new StringBuilder("[");
            bool first = true;
            foreach (ColumnInfo column in _metaData.Columns)
            {
                if (!first)
                    json.Append(',');
                first = false;
                json.Append("{\"wireName\":").Append(Quote(column.WireName))
                    .Append(",\"label\":").Append(Quote(GetAbbreviatedString(column.Description ?? "")))
                    .Append(",\"value\":").Append(Quote(_rowData.GetAsString(column.WireName, "")))
                    .Append('}');
            }
            json.Append(']');
            RunScript("updateDetails(" + Quote(CommonAlertFields.GetSymbol(_rowData, _symbol)) + "," + json + ");");
        }

        private void RunScript(string script)
        {
            // Before the page has loaded its functions do not exist yet; the page asks for the
            // current state itself once it is up.
            if (!_pageLoaded || !_webBrowser.IsValidWebBrowser() || _webBrowser.IsDisposed)
                return;
            _webBrowser.ExecuteScriptAsync(script);
        }

        private void OnLoadingStateChanged(object sender, LoadingStateChangedEventArgs e)
        {
            if (e.IsLoading)
                return;
            MiscHelper.BeginInvokeIfRequired(this, () =>
            {
                _pageLoaded = true;
                if (_symbol != "")
                    Symbol = _symbol;
                PushRow();
            });
        }

        private void GetHeaderAbbreviationRules()
        {
            foreach (XmlElement rule in XmlHelper.Enum(XmlHelper.Node(GuiEnvironment.XmlConfig, "HEADER_ABBREVIATION_RULES")))
            {
                string pattern = XmlHelper.Property(rule, "PATTERN", null);
                string replacement = XmlHelper.Property(rule, "REPLACEMENT", null);
                // The first rule for a pattern wins; incomplete rules are skipped.
                if (pattern != null && replacement != null && !_headerAbbreviationRules.ContainsKey(pattern))
                    _headerAbbreviationRules.Add(pattern, replacement);
            }
        }

        /// <summary>A JavaScript string literal.</summary>
        private static string Quote(string text)
        {
            StringBuilder quoted = new StringBuilder("\"");
            foreach (char c in text ?? "")
            {
                if (c == '"' || c == '\\')
                    quoted.Append('\\').Append(c);
                else if (c < ' ')
                    quoted.Append("\\u").Append(((int)c).ToString("x4"));
                else
                    quoted.Append(c);
            }
            return quoted.Append('"').ToString();
        }
    }
}
