// Stand-in for CefSharp's WebBrowserExtensions and DevToolsExtensions: the extension methods the
// program calls on a browser. Scripts are recorded by the stand-in control; nothing runs.
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Threading.Tasks;
using CefSharp.DevTools;
using CefSharp.DevTools.Page;
using CefSharp.WinForms;

namespace CefSharp
{
    public static class WebBrowserExtensions
    {
        public static void ExecuteScriptAsync(this IWebBrowser browser, string script)
        {
            browser.GetBrowser().MainFrame.ExecuteJavaScriptAsync(script);
        }

        /// <summary>Runs a script once the page has loaded; the stand-in's pages load as soon as the control has a window.</summary>
        public static void ExecuteScriptAsyncWhenPageLoaded(this ChromiumWebBrowser browser, string script, bool oneTime = true)
        {
            browser.RunWhenLoaded(script);
        }

        public static Task<JavascriptResponse> EvaluateScriptAsync(this IWebBrowser browser, string script)
        {
            return browser.GetBrowser().MainFrame.EvaluateScriptAsync(script);
        }

        public static IFrame GetMainFrame(this IWebBrowser browser)
        {
            return browser.GetBrowser().MainFrame;
        }

        /// <summary>
        /// A picture of the page: the stand-in draws none, so it is blank, the size of the control
        /// (or of the viewport asked for).
        /// </summary>
        public static Task<byte[]> CaptureScreenshotAsync(this ChromiumWebBrowser browser,
            CaptureScreenshotFormat format = CaptureScreenshotFormat.Png, int? quality = null,
            Viewport viewport = null, bool fromSurface = true, bool captureBeyondViewport = false)
        {
            int width = Math.Max(1, viewport != null ? (int)viewport.Width : browser.Width);
            int height = Math.Max(1, viewport != null ? (int)viewport.Height : browser.Height);
            using (Bitmap bitmap = new Bitmap(width, height))
            using (MemoryStream stream = new MemoryStream())
            {
                using (Graphics graphics = Graphics.FromImage(bitmap)) graphics.Clear(Color.White);
                bitmap.Save(stream, format == CaptureScreenshotFormat.Jpeg ? ImageFormat.Jpeg : ImageFormat.Png);
                return Task.FromResult(stream.ToArray());
            }
        }

        /// <summary>The size of the page's content: the stand-in's empty page fills the control.</summary>
        public static Task<CefSharp.Structs.DomRect> GetContentSizeAsync(this ChromiumWebBrowser browser)
        {
            return Task.FromResult(new CefSharp.Structs.DomRect(0, 0, Math.Max(1, browser.Width), Math.Max(1, browser.Height)));
        }

        public static DevToolsClient GetDevToolsClient(this ChromiumWebBrowser browser)
        {
            return new DevToolsClient();
        }
    }
}
