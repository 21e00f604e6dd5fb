using System;
using System.Windows;
using System.Windows.Forms;
using System.Windows.Forms.Integration;
using System.Windows.Interop;

namespace CyleNia.TIProGUI.ModernTheme
{
    /// <summary>
    /// An ElementHost that fills the form and holds the frame made by
    /// <see cref="ModernFrameChrome.Attach"/>. Points on the bar are answered as transparent,
    /// both by the host's window and by the frame's source, so they reach the form's own
    /// non-client test.
    /// </summary>
    public sealed class ModernFrameHost : ElementHost
    {
        private readonly ModernFrameChrome _chrome;
        private HwndSource _source;

        public ModernFrame Frame { get; }

        public ModernFrameHost(ModernFrameChrome chrome)
        {
            _chrome = chrome ?? throw new ArgumentNullException(nameof(chrome));
            Dock = DockStyle.Fill;
            Child = chrome.Frame;
            Frame = chrome.Frame;
            chrome.Frame.Loaded += (s, e) => HookSource();
        }

        /// <summary>
        /// Hooks the source the frame is presented in, moving the hook when the source changes.
        /// </summary>
        private void HookSource()
        {
            // A source that has not changed is not hooked again, so SourceHook is never added
            // twice.
            var source = PresentationSource.FromVisual(_chrome.Frame) as HwndSource;
            if (source == _source) return;

            _source?.RemoveHook(SourceHook);
            _source = source;
            _source?.AddHook(SourceHook);
        }

        private IntPtr SourceHook(IntPtr hwnd, int msg, IntPtr wParam, IntPtr lParam, ref bool handled)
        {
            if (msg == ModernFrameChrome.WM_NCHITTEST && FallsThrough(lParam))
            {
                handled = true;
                return (IntPtr)ModernFrameChrome.HTTRANSPARENT;
            }
            return IntPtr.Zero;
        }

        protected override void WndProc(ref Message m)
        {
            if (m.Msg == ModernFrameChrome.WM_NCHITTEST && FallsThrough(m.LParam))
            {
                m.Result = (IntPtr)ModernFrameChrome.HTTRANSPARENT;
                return;
            }
            base.WndProc(ref m);
        }

        /// <summary>
        /// The bar's parts are handed to the form only while the chrome is on; when it is docked or
        /// has no border, every point stays with the host.
        /// </summary>
        private bool FallsThrough(IntPtr point) =>
            _chrome.On &&
            _chrome.Frame.PartAtScreen(
                ModernFrameChrome.LowWord(point), ModernFrameChrome.HighWord(point)) !=
                FramePart.Client;

        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                // The hook is removed so the source no longer keeps this disposed host alive
                // through its delegate.
                _source?.RemoveHook(SourceHook);
                _source = null;
            }
            base.Dispose(disposing);
        }
    }
}
