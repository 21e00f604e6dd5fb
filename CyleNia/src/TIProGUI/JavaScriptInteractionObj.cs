/*
 * Bridges JavaScript in an embedded Chromium page to the hosting WinForms window and to the
 * top-list data service. Page script calls the public methods. Most of them check the browser's
 * parent control (race, details or treemap control) and forward the call to that control or its
 * form, running UI work through InvokeIfRequired or BeginInvokeIfRequired. Two streaming feeds
 * push data back into the page with ExecuteScriptAsync. StartTopListDataFeed starts a
 * single-symbol feed that calls UpdateCompanyAndPrice, and StartTopList starts a top-list feed
 * that calls addSymbolData. Each feed keeps its own request and listener fields, and starting a
 * feed again cancels and detaches the earlier request.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.Web;
using System.Windows.Forms;
using CefSharp;
using CefSharp.WinForms;
using CyleNia.MiscSupport;
using CyleNia.ZenbeLio;
using CyleNia.ZenbeLio.Interfaces;
using CyleNia.TIProGUI.EnhancedSingleStockWindow;
using CyleNia.TIProGUI.RealTimeStockRace;

namespace CyleNia.TIProGUI
{
    /// <summary>
    /// Object exposed to JavaScript running in an embedded Chromium browser.
    /// </summary>
    public class JavaScriptInteractionObj
    {
        private readonly ChromiumWebBrowser _browser;
        /// <summary>
        /// Token of the running single-symbol request; cancelling it stops the stream. It is null
        /// when no feed is running.
        /// </summary>
        private TopListRequest.Token _symbolRequestToken;
        /// <summary>
        /// Listener the single-symbol request reports to. Its SymbolReceived event is attached to
        /// Listener_SymbolReceived only while it is the current listener.
        /// </summary>
        private SymbolRequest _symbolListener;
        /// <summary>
        /// Symbol of the latest StartTopListDataFeed call; rows for any other symbol are ignored.
        /// </summary>
        private string _symbol;
        private TLRequest _topListRequest;
        /// <summary>
        /// Query-style configuration passed unchanged to TLRequest, which stores it in the
        /// request's Collaborate property.
        /// </summary>
        private string _config = "form=1&sort=MaxPV&MinPrice=1&MinVol5D=150000&MaxPrice=500&X_NYSE=on&X_ARCA=on&X_AMEX=on&XN=on&WN=Volume+Leaders+&show0=D_Symbol&show1=Price&show2=FCD&show3=FCP&show4=TV&show5=PV&show6=RV&show7=RD&show8=&col_ver=1&omh=1&count=100";
        /// <summary>
        /// True until the first top-list batch has been sent. The first script declares symbols and
        /// prices with var, and later scripts reassign the same page variables.
        /// </summary>
        private bool _includeJSVar = true;

        public JavaScriptInteractionObj(ChromiumWebBrowser browser)
        {
            _browser = browser;
        }

        /// <summary>
        /// Returns the symbol's color from CompanyLogoManager as a CSS hex string with no alpha;
        /// for example R=255, G=0, B=16 gives "#FF0010".
        /// </summary>
        public string ColorFromSymbol(string symbol)
        {
            Color color = CompanyLogoManager.ColorFromSymbol(symbol);
            return "#" + color.R.ToString("X2") + color.G.ToString("X2") + color.B.ToString("X2");
        }

        /// <summary>
        /// Records the linking use, looks up the symbol's exchange and queues the send on the
        /// browser's thread. BeginInvokeIfRequired does not wait, so the method can return before
        /// the symbol is sent.
        /// </summary>
        public void SendToExternalLinking(string symbol, string linkChannel, string dockWindowID, RowData rowData = null)
        {
            RecordExternalLinkUseCase(symbol);
            SymbolDetailsCacheManager.Info info = GuiEnvironment.FindConnectionMaster("").SymbolDetailsCacheManager.Request(symbol);
            // A null info from the cache leaves the exchange as an empty string.
            string exchange = info == null ? "" : info.Exchange;
            MiscHelper.BeginInvokeIfRequired(_browser, new MethodInvoker(() =>
            {
                GuiEnvironment.sendSymbolToExternalConnector(symbol, exchange, "", null, rowData, false, "", false, linkChannel, dockWindowID);
            }));
        }

        private void RecordExternalLinkUseCase(string symbol)
        {
            GuiEnvironment.RecordExternalLinkingUseCase(symbol, "SS", GuiEnvironment.FindConnectionMaster("").SendManager);
        }

        /// <summary>
        /// Handles a click in the page body. It first hides the context menu of the host form by
        /// walking up ParentForm links; for the details control that is two levels, the document
        /// dock and then the single-stock dock window. If originPage is given, it then runs the
        /// matching body-click action for the parent's window handle.
        /// </summary>
        public void BodyMouseClick(string originPage = null)
        {
            if (_browser.Parent is ChromiumRaceControl)
            {
                ChromiumRaceControl raceControl = _browser.Parent as ChromiumRaceControl;
                if (raceControl != null)
                {
                    RealTimeStockRaceForm raceForm = raceControl.ParentForm as RealTimeStockRaceForm;
                    if (raceForm != null)
                        raceForm.HideContextMenu();
                }
            }

            if (_browser.Parent is ChromiumDetailsControl)
            {
                ChromiumDetailsControl detailsControl = _browser.Parent as ChromiumDetailsControl;
                if (detailsControl != null)
                {
                    WindowDocumentDock documentDock = detailsControl.ParentForm as WindowDocumentDock;
                    if (documentDock != null)
                    {
                        EnhancedSingleStockDockWindow dockWindow = documentDock.ParentForm as EnhancedSingleStockDockWindow;
                        if (dockWindow != null)
                            dockWindow.HideContextMenu();
                    }
                }
            }

            if (_browser.Parent is ChromiumTreemapControl)
            {
                ChromiumTreemapControl treemapControl = _browser.Parent as ChromiumTreemapControl;
                if (treemapControl != null)
                {
                    TopListForm topListForm = treemapControl.ParentForm as TopListForm;
                    if (topListForm != null)
                        topListForm.HideContextMenu();
                }
            }

            // The recognised page names are positions, the two daily profit-loss pages and
            // moneymachinetreemap; any other name does nothing.
            if (originPage != null)
            {
                Control parent = _browser.Parent;
                if (parent != null)
                {
                    // Runs synchronously on the parent's thread, so parent.Handle is read on the
                    // thread that owns the control.
                    MiscHelper.InvokeIfRequired(parent, new MethodInvoker(() =>
                    {
                        if (originPage == "positions")
                        {
                            GuiEnvironment.CallPositionsWebBodyClickAction(parent.Handle);
                            return;
                        }
                        if (originPage == "dailyprofitlosssummary" || originPage == "dailyprofitlossdetail")
                        {
                            GuiEnvironment.CallProfitLossWebBodyClickAction(parent.Handle);
                            return;
                        }
                        if (originPage == "moneymachinetreemap")
                            GuiEnvironment.CallTreemapWebBodyClickAction(parent.Handle);
                    }));
                }
            }
        }

        /// <summary>
        /// Passes a profit value from the page to the treemap or race control. Nothing happens when
        /// the parent is neither, or when it has no ProfitLossControl.
        /// </summary>
        public void UpdateProfitValue(string profit)
        {
            if (_browser.Parent is ChromiumTreemapControl)
            {
                ChromiumTreemapControl chromiumTreemapControl = _browser.Parent as ChromiumTreemapControl;
                if (chromiumTreemapControl != null && chromiumTreemapControl.ProfitLossControl != null)
                {
                    // The string is parsed before switching threads, so Convert.ToDecimal uses the
                    // calling thread's culture and a non-numeric value throws FormatException here
                    // rather than on the UI thread.
                    decimal profitAsDecimal = Convert.ToDecimal(profit);
                    MiscHelper.InvokeIfRequired(chromiumTreemapControl, new MethodInvoker(() =>
                    {
                        chromiumTreemapControl.UpdateProfitValue(profitAsDecimal);
                    }));
                }
            }

            if (_browser.Parent is ChromiumRaceControl)
            {
                ChromiumRaceControl chromiumRaceControl = _browser.Parent as ChromiumRaceControl;
                if (chromiumRaceControl != null && chromiumRaceControl.ProfitLossControl != null)
                {
                    decimal profitAsDecimal = Convert.ToDecimal(profit);
                    MiscHelper.InvokeIfRequired(chromiumRaceControl, new MethodInvoker(() =>
                    {
                        chromiumRaceControl.UpdateProfitValue(profitAsDecimal);
                    }));
                }
            }
        }

        /// <summary>
        /// Forwards a race winner's profit and trade count to the race control. Both numbers are
        /// parsed before the UI call, so bad input throws before anything is updated.
        /// </summary>
        public void AddUpdateRaceWinnerProfitLoss(string symbol, string profit, string numberTrades)
        {
            if (_browser.Parent is ChromiumRaceControl)
            {
                ChromiumRaceControl chromiumRaceControl = _browser.Parent as ChromiumRaceControl;
                if (chromiumRaceControl != null && chromiumRaceControl.ProfitLossControl != null)
                {
                    decimal profitAsDecimal = Convert.ToDecimal(profit);
                    int numberTradesAsInt = Convert.ToInt32(numberTrades);
                    MiscHelper.InvokeIfRequired(chromiumRaceControl, new MethodInvoker(() =>
                    {
                        chromiumRaceControl.AddUpdateRaceWinnerProfitLoss(symbol, profitAsDecimal, numberTradesAsInt);
                    }));
                }
            }
        }

        /// <summary>
        /// Shows a trade alert message on the treemap or race control, but only when that control
        /// has a ProfitLossControl.
        /// </summary>
        public void ShowTradeAlert(string message)
        {
            if (_browser.Parent is ChromiumTreemapControl)
            {
                ChromiumTreemapControl chromiumTreemapControl = _browser.Parent as ChromiumTreemapControl;
                if (chromiumTreemapControl != null && chromiumTreemapControl.ProfitLossControl != null)
                {
                    MiscHelper.InvokeIfRequired(chromiumTreemapControl, new MethodInvoker(() =>
                    {
                        chromiumTreemapControl.ShowTradeAlert(message);
                    }));
                }
            }

            if (_browser.Parent is ChromiumRaceControl)
            {
                ChromiumRaceControl chromiumRaceControl = _browser.Parent as ChromiumRaceControl;
                if (chromiumRaceControl != null && chromiumRaceControl.ProfitLossControl != null)
                {
                    MiscHelper.InvokeIfRequired(chromiumRaceControl, new MethodInvoker(() =>
                    {
                        chromiumRaceControl.ShowTradeAlert(message);
                    }));
                }
            }
        }

        /// <summary>
        /// Passes a symbol chosen in the page to the details control; in any other host the call is
        /// ignored.
        /// </summary>
        public void SymbolSelected(string symbol)
        {
            if (_browser.Parent is ChromiumDetailsControl)
            {
                ChromiumDetailsControl detailsControl = _browser.Parent as ChromiumDetailsControl;
                if (detailsControl != null)
                    detailsControl.ReceiveSymbolFromLookupEvent(symbol);
            }
        }

        /// <summary>
        /// Mouse enter and leave notifications are forwarded only to a details control host.
        /// </summary>
        public void WebpageMouseEnter()
        {
            if (_browser.Parent is ChromiumDetailsControl)
            {
                ChromiumDetailsControl detailsControl = _browser.Parent as ChromiumDetailsControl;
                if (detailsControl != null)
                    detailsControl.WebpageMouseEnter();
            }
        }

        public void WebpageMouseLeave()
        {
            if (_browser.Parent is ChromiumDetailsControl)
            {
                ChromiumDetailsControl detailsControl = _browser.Parent as ChromiumDetailsControl;
                if (detailsControl != null)
                    detailsControl.WebpageMouseLeave();
            }
        }

        /// <summary>
        /// Returns the details control's abbreviation of value, or value unchanged in any other
        /// host.
        /// </summary>
        public string GetAbbreviatedString(string value)
        {
            string result = value;
            if (_browser.Parent is ChromiumDetailsControl)
            {
                ChromiumDetailsControl detailsControl = _browser.Parent as ChromiumDetailsControl;
                if (detailsControl != null)
                    result = detailsControl.GetAbbreviatedString(value);
            }
            return result;
        }

        /// <summary>
        /// Returns the column description for a wire name from the details control, or an empty
        /// string in any other host.
        /// </summary>
        public string GetColumnDescriptionByWireName(string wireName)
        {
            string result = "";
            if (_browser.Parent is ChromiumDetailsControl)
            {
                ChromiumDetailsControl detailsControl = _browser.Parent as ChromiumDetailsControl;
                if (detailsControl != null)
                    result = detailsControl.GetColumnDescriptionByWireName(wireName);
            }
            return result;
        }

        /// <summary>
        /// Starts a streaming single-symbol request that asks for the name and price columns. Any
        /// earlier request is cancelled and its listener detached first, so only one feed at a time
        /// calls back into the page.
        /// </summary>
        public void StartTopListDataFeed(string symbol)
        {
            _symbol = symbol;
            if (_symbolRequestToken != null)
            {
                _symbolRequestToken.Cancel();
                _symbolRequestToken = null;
            }
            if (_symbolListener != null)
            {
                _symbolListener.SymbolReceived -= Listener_SymbolReceived;
                _symbolListener = null;
            }

            // A new listener is created on every call; the old one was detached above, so its late
            // rows cannot reach the handler.
            _symbolListener = new SymbolRequest(symbol);
            _symbolListener.SymbolReceived += Listener_SymbolReceived;

            TopListRequest request = new TopListRequest
            {
                SingleSymbol = symbol,
                Streaming = true,
                OutsideMarketHours = true
            };
            request.AddExtraColumn("D_Name");
            request.AddExtraColumn("Price");
            // The returned token is kept so that StopTopListDataFeed or the next start can cancel
            // the stream.
            _symbolRequestToken = request.Send(ConnectionMaster.First.SendManager, _symbolListener, _symbol);
        }

        /// <summary>
        /// Cancels and detaches the single-symbol feed; with no feed running it does nothing.
        /// </summary>
        public void StopTopListDataFeed()
        {
            if (_symbolRequestToken != null)
            {
                _symbolRequestToken.Cancel();
                _symbolRequestToken = null;
            }
            if (_symbolListener != null)
            {
                _symbolListener.SymbolReceived -= Listener_SymbolReceived;
                _symbolListener = null;
            }
        }

        /// <summary>
        /// Pushes the company name and price to the page's UpdateCompanyAndPrice function.
        /// </summary>
        private void Listener_SymbolReceived(string symbol, RowData rowData, DateTime? start, DateTime? end)
        {
            // Ignores rows whose symbol differs from the latest requested symbol.
            if (symbol == _symbol)
            {
                // The name is JavaScript-string-encoded because it sits inside single quotes in
                // the script, so an apostrophe in the name is escaped instead of ending the
                // literal.
                string companyName = HttpUtility.JavaScriptStringEncode(CommonAlertFields.GetCompanyName(rowData, ""));
                _browser.ExecuteScriptAsync(string.Format("UpdateCompanyAndPrice('{0}','{1}');", companyName, CommonAlertFields.GetPrice(rowData, 0d)));
            }
        }

        /// <summary>
        /// Replaces any running top-list request with a new TLRequest built from _config. The
        /// TLRequest constructor already sends the request, and the handler is attached right
        /// after.
        /// </summary>
        public void StartTopList()
        {
            // The old request is detached before it is stopped, so none of its rows reach
            // UpdateBrowserData.
            if (_topListRequest != null)
            {
                _topListRequest.RowsReceived -= Listener_RowsReceived;
                _topListRequest.StopTopList();
            }
            _topListRequest = new TLRequest(ConnectionMaster.First, _config);
            _topListRequest.RowsReceived -= Listener_RowsReceived;
            _topListRequest.RowsReceived += Listener_RowsReceived;
        }

        /// <summary>
        /// Detaches and cancels the top-list request. The TLRequest object stays in the field until
        /// a later StartTopList replaces it.
        /// </summary>
        public void StopTopList()
        {
            if (_topListRequest == null)
                return;
            _topListRequest.RowsReceived -= Listener_RowsReceived;
            _topListRequest.StopTopList();
        }

        private void Listener_RowsReceived(List<RowData> rows)
        {
            UpdateBrowserData(rows);
        }

        /// <summary>
        /// Builds one script holding two parallel arrays and a call to addSymbolData. For rows with
        /// symbols AAA and BBB priced 1.5 and 20, the first call produces var symbols =
        /// ["AAA","BBB"];var  prices = [1.5,20]; followed by addSymbolData with the current time.
        /// Later calls omit var.
        /// </summary>
        private void UpdateBrowserData(List<RowData> rows)
        {
            string script = (_includeJSVar ? "var " : "") + "symbols = [";
            // first suppresses the comma before the first element; an empty list would give [].
            bool first = true;
            foreach (RowData row in rows)
            {
                if (!first)
                    script += ",";
                else
                    first = false;
                script = script + "\"" + CommonAlertFields.GetSymbol(row, "") + "\"";
            }
            script += "];";

            script = script + (_includeJSVar ? "var " : "") + " prices = [";
            first = true;
            foreach (RowData row in rows)
            {
                if (!first)
                    script += ",";
                else
                    first = false;
                // Prices are formatted with the invariant culture so the decimal separator is
                // always a period inside the array literal.
                script += string.Format(CultureInfo.InvariantCulture, "{0}", CommonAlertFields.GetPrice(row, 0d));
            }
            script += "];";

            // The current local time is formatted with the current culture and passed to the page
            // as a quoted string.
            script += string.Format("addSymbolData(\"{0}\", symbols, prices);", DateTime.Now);
            _browser.ExecuteScriptAsync(script);
            // Cleared only after the first script is queued, so every later batch reuses the page
            // variables.
            _includeJSVar = false;
        }

        /// <summary>
        /// Listener for the single-symbol request. It ignores disconnect and metadata callbacks and
        /// raises SymbolReceived with the first row of each non-empty batch, tagged with the symbol
        /// it was created for.
        /// </summary>
        private class SymbolRequest : TopListRequest.Listener
        {
            public event SymbolReceivedHandler SymbolReceived;

            public string Symbol { get; set; }

            public SymbolRequest(string symbol)
            {
                Symbol = symbol;
            }

            public void OnDisconnect(TopListRequest.Token token)
            {
            }

            public void OnMetaData(TopListRequest.Token token)
            {
            }

            public void OnRowData(List<RowData> rows, DateTime? start, DateTime? end, TopListRequest.Token token)
            {
                if (rows.Count <= 0)
                    return;
                RowData rowData = rows[0];
                SymbolReceived?.Invoke(Symbol, rowData, start, end);
            }
        }

        /// <summary>
        /// Listener for the multi-row top list. It owns its request token and raises RowsReceived
        /// with each non-empty batch.
        /// </summary>
        private class TLRequest : TopListRequest.Listener
        {
            private IConnectionMaster _connectionMaster;
            private ISendManager _sendManager;
            private TopListRequest.Token _requestToken;

            public event RowsReceivedHandler RowsReceived;

            public TLRequest(IConnectionMaster connectionMaster, string config)
            {
                _connectionMaster = connectionMaster;
                _sendManager = _connectionMaster.SendManager;
                SetConfiguration(config);
            }

            /// <summary>
            /// Cancels any earlier request, then sends a streaming request that uses config as its
            /// Collaborate value. The request adds the standard row columns, includes
            /// outside-market-hours data, caps results at 10 rows and passes this object as the
            /// listener.
            /// </summary>
            private void SetConfiguration(string config)
            {
                if (_requestToken != null)
                {
                    _requestToken.Cancel();
                    _requestToken = null;
                }

                TopListRequest request = new TopListRequest();
                request.Collaborate = config;
                request.SaveToMru = true;
                request.Streaming = true;
                request.SkipMetaData = false;
                request.AddStandardRowDataColumns();
                request.OutsideMarketHours = true;
                request.ResultCount = 10;
                _requestToken = request.Send(_sendManager, this, null);
            }

            public void StopTopList()
            {
                if (_requestToken != null)
                {
                    _requestToken.Cancel();
                    _requestToken = null;
                }
            }

            public void OnDisconnect(TopListRequest.Token token)
            {
            }

            public void OnMetaData(TopListRequest.Token token)
            {
            }

            /// <summary>
            /// Empty batches are dropped, so UpdateBrowserData always gets at least one row.
            /// </summary>
            public void OnRowData(List<RowData> rows, DateTime? start, DateTime? end, TopListRequest.Token token)
            {
                if (rows.Count <= 0)
                    return;
                RowsReceived?.Invoke(rows);
            }
        }

        /// <summary>
        /// Signatures of the two listener events; they are private because only this class and its
        /// nested listeners use them.
        /// </summary>
        private delegate void RowsReceivedHandler(List<RowData> rowDataList);

        private delegate void SymbolReceivedHandler(string symbol, RowData rowData, DateTime? start, DateTime? end);
    }
}
