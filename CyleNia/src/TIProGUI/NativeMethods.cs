using System;
using System.Runtime.InteropServices;

namespace CyleNia.TIProGUI
{
    /// <summary>
    /// The Win32 window calls the GUI makes itself: redraw suppression while many child controls
    /// are rebuilt, and composited painting.
    /// </summary>
    internal static class NativeMethods
    {
        /// <summary>Paints a window and all its children double-buffered, bottom to top.</summary>
        public const int WS_EX_COMPOSITED = 0x02000000;

        /// <summary>wParam 0 stops a window repainting, 1 lets it repaint again.</summary>
        public const int WM_SETREDRAW = 0x000B;

        [DllImport("user32.dll", EntryPoint = "SendMessage", CharSet = CharSet.Auto)]
        private static extern IntPtr SendMessageWin32(IntPtr hWnd, int msg, IntPtr wParam, IntPtr lParam);

        /// <summary>
        /// Sends a window message. Without user32 (Mono on Linux) nothing is sent: redraw
        /// suppression only saves flicker, so the window simply paints as it goes.
        /// </summary>
        public static IntPtr SendMessage(IntPtr hWnd, int msg, IntPtr wParam, IntPtr lParam)
        {
            if (Environment.OSVersion.Platform != PlatformID.Win32NT) return IntPtr.Zero;
            return SendMessageWin32(hWnd, msg, wParam, lParam);
        }
    }
}
