using System;
using System.Diagnostics;
using System.Windows.Forms;
using CefSharp;

namespace CyleNia.TIProGUI
{
    /// <summary>
    /// The classic welcome screen's browser handlers, which the program's other embedded pages
    /// (the treemap, user notifications) share: links the user clicks open in the system browser,
    /// and keys go to the page first, then to the window's own shortcuts.
    /// </summary>
    public partial class WelcomeScreen
    {
        /// <summary>
        /// Keeps an embedded page on its own content: a link the user clicks to a web address
        /// opens in the system's browser instead of inside the control. The page's own loads go
        /// ahead.
        /// </summary>
        public class BrowserRequestHandler : CefSharp.Handler.RequestHandler
        {
            protected override bool OnBeforeBrowse(IWebBrowser chromiumWebBrowser, IBrowser browser, IFrame frame, IRequest request, bool userGesture, bool isRedirect)
            {
                if (request == null || string.IsNullOrEmpty(request.Url))
                    return true;
                if (!userGesture || request.TransitionType != TransitionType.LinkClicked)
                    return false;
                Uri uri;
                if (!Uri.TryCreate(request.Url, UriKind.Absolute, out uri) || (uri.Scheme != Uri.UriSchemeHttp && uri.Scheme != Uri.UriSchemeHttps))
                    return false;
                try
                {
                    Process.Start(uri.ToString());
                }
                catch (Exception e)
                {
                    GuiEnvironment.LogMessage("Opening " + uri + " failed: " + e.Message);
                }
                return true;
            }
        }

        /// <summary>
        /// Hands the browser's keys to WinForms before the page, so the program's shortcut keys
        /// work while an embedded page has focus. Tab and the arrow keys stay with the page.
        /// </summary>
        public class MyKeyboardHandler : IKeyboardHandler
        {
            private const int WM_KEYDOWN = 0x0100;
            private const int WM_KEYUP = 0x0101;
            private const int WM_CHAR = 0x0102;
            private const int WM_SYSKEYDOWN = 0x0104;
            private const int WM_SYSKEYUP = 0x0105;
            private const int WM_SYSCHAR = 0x0106;

            public bool OnPreKeyEvent(IWebBrowser browserControl, IBrowser browser, KeyType type, int windowsKeyCode, int nativeKeyCode, CefEventFlags modifiers, bool isSystemKey, ref bool isKeyboardShortcut)
            {
                if (windowsKeyCode == 0x9 || (windowsKeyCode >= 0x25 && windowsKeyCode <= 0x28))
                    return false;
                Control control = browserControl as Control;
                if (control == null || control.IsDisposed)
                    return false;
                int msgType;
                switch (type)
                {
                    case KeyType.KeyUp:
                        msgType = isSystemKey ? WM_SYSKEYUP : WM_KEYUP;
                        break;
                    case KeyType.RawKeyDown:
                        msgType = isSystemKey ? WM_SYSKEYDOWN : WM_KEYDOWN;
                        break;
                    case KeyType.Char:
                        msgType = isSystemKey ? WM_SYSCHAR : WM_CHAR;
                        break;
                    default:
                        return false;
                }
                PreProcessControlState state = PreProcessControlState.MessageNotNeeded;
                // Invoke, not BeginInvoke: the browser needs the answer before the page gets the key.
                control.Invoke(new Action(() =>
                {
                    Message msg = new Message { HWnd = control.Handle, Msg = msgType, WParam = new IntPtr(windowsKeyCode), LParam = new IntPtr(nativeKeyCode) };
                    if (Application.FilterMessage(ref msg))
                    {
                        state = PreProcessControlState.MessageProcessed;
                        return;
                    }
                    state = control.PreProcessControlMessage(ref msg);
                }));
                if (state == PreProcessControlState.MessageNeeded)
                    isKeyboardShortcut = true;
                return state == PreProcessControlState.MessageProcessed;
            }

            public bool OnKeyEvent(IWebBrowser browserControl, IBrowser browser, KeyType type, int windowsKeyCode, int nativeKeyCode, CefEventFlags modifiers, bool isSystemKey)
            {
                return false;
            }
        }
    }
}
