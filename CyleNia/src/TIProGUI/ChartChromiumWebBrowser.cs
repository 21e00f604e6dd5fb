/*
 * A ChromiumWebBrowser subclass that passes resizes to the base only when width and height are
 * both positive, so a zero or negative size leaves the browser's last size in place.
 */
using CefSharp;
using CefSharp.WinForms;

namespace CyleNia.TIProGUI {
    public class ChartChromiumWebBrowser : ChromiumWebBrowser {
        public ChartChromiumWebBrowser(string address, IRequestContext requestContext = null) : base(address, requestContext) { }

        protected override void ResizeBrowser(int width, int height) {
            if (width > 0 && height > 0) {
                base.ResizeBrowser(width, height);
            }
        }
    }
}
