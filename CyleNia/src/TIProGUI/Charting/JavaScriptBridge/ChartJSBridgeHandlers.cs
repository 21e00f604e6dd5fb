using System;
using System.Windows.Forms;
using CefSharp;

namespace CyleNia.TIProGUI.Charting.JavaScriptBridge
{
    /// <summary>
    /// Follows the page's script context: scripts can run in the chart page only while
    /// ContextCreated is true.
    /// </summary>
    public class ChartJSBridgeRenderProcessMessageHandler : IRenderProcessMessageHandler
    {
        public bool ContextCreated { get; private set; }

        public void OnContextCreated(IWebBrowser browserControl, IBrowser browser, IFrame frame)
        {
            if (frame.IsMain)
                ContextCreated = true;
        }

        public void OnContextReleased(IWebBrowser browserControl, IBrowser browser, IFrame frame)
        {
            if (frame.IsMain)
                ContextCreated = false;
        }

        public void OnFocusedNodeChanged(IWebBrowser browserControl, IBrowser browser, IFrame frame, IDomNode node)
        {
        }

        public void OnUncaughtException(IWebBrowser browserControl, IBrowser browser, IFrame frame, JavascriptException exception)
        {
            GuiEnvironment.LogMessage("[Chart page] uncaught script error in " + frame?.Url);
        }
    }

    /// <summary>
    /// Hands the page's key presses to WinForms first, so the chart window's shortcuts work while
    /// the browser has the focus. Tab and the arrow keys go straight to the page. The embedded
    /// pages' handler does this.
    /// </summary>
    public class ChartJSBridgeKeyboardHandler : WelcomeScreen.MyKeyboardHandler
    {
    }

    /// <summary>
    /// Keeps the chart browser on its page: navigations without an address are refused and the
    /// page may not open new windows. A crashed page process is logged; the chart reloads it on
    /// its next symbol.
    /// </summary>
    public class ChartJSBridgeBrowserRequest : CefSharp.Handler.RequestHandler
    {
        protected override bool OnBeforeBrowse(IWebBrowser chromiumWebBrowser, IBrowser browser, IFrame frame, IRequest request, bool userGesture, bool isRedirect)
        {
            return request == null || string.IsNullOrEmpty(request.Url);
        }

        protected override void OnRenderProcessTerminated(IWebBrowser chromiumWebBrowser, IBrowser browser, CefTerminationStatus status, int errorCode, string errorMessage)
        {
            GuiEnvironment.LogMessage("[Chart page] render process ended: " + status + " " + errorCode + " " + errorMessage);
        }

        public bool OnOpenUrlFromTab(IWebBrowser browserControl, IBrowser browser, IFrame frame, string targetUrl, WindowOpenDisposition targetDisposition, bool userGesture)
        {
            return true;
        }
    }

    /// <summary>
    /// Replaces the browser's own context menu with the chart window's menu strip.
    /// </summary>
    public class ChartJSBridgeMenuHandler : IContextMenuHandler
    {
        private readonly Charts _charts;

        public ChartJSBridgeMenuHandler(Charts charts)
        {
            _charts = charts;
        }

        public void OnBeforeContextMenu(IWebBrowser browserControl, IBrowser browser, IFrame frame, IContextMenuParams parameters, IMenuModel model)
        {
            model.Clear();
            if (_charts == null || _charts.IsDisposed)
                return;
            _charts.BeginInvoke((MethodInvoker)(() =>
            {
                ContextMenuStrip menu = _charts.MyContextMenuStrip;
                if (menu != null && !_charts.IsDisposed)
                    menu.Show(Cursor.Position);
            }));
        }

        public bool OnContextMenuCommand(IWebBrowser browserControl, IBrowser browser, IFrame frame, IContextMenuParams parameters, CefMenuCommand commandId, CefEventFlags eventFlags)
        {
            return false;
        }

        public void OnContextMenuDismissed(IWebBrowser browserControl, IBrowser browser, IFrame frame)
        {
        }

        public bool RunContextMenu(IWebBrowser browserControl, IBrowser browser, IFrame frame, IContextMenuParams parameters, IMenuModel model, IRunContextMenuCallback callback)
        {
            return false;
        }
    }

    /// <summary>
    /// The chart page has nothing to download (screenshots are taken through the browser), so
    /// every download it starts is refused.
    /// </summary>
    public class ChartJSBridgeDownloadHandler : IDownloadHandler
    {
        public bool CanDownload(IWebBrowser chromiumWebBrowser, IBrowser browser, string url, string requestMethod)
        {
            return false;
        }
    }
}
