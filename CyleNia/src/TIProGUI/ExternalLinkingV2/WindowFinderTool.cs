using System;
using System.Diagnostics;
using System.Drawing;
using System.Runtime.InteropServices;

namespace CyleNia.TIProGUI.ExternalLinkingV2
{
    /// <summary>
    /// The window-finding half of the drag picker: while a pick runs it tells which top-level
    /// window is under a screen point. Windows of this program never count, so the picker cannot
    /// link the program to itself. Points are in screen coordinates.
    /// </summary>
    public sealed class WindowFinderTool : IDisposable
    {
        /// <summary>Raised on each move with the window under the cursor, zero for none.</summary>
        public event Action<IntPtr, Point> Picking;

        /// <summary>Raised when the pick ends, with the window under the cursor, zero for none.</summary>
        public event Action<IntPtr, Point> Picked;

        public event Action Canceled;

        public bool IsPicking { get; private set; }

        public void BeginPick()
        {
            IsPicking = true;
        }

        public void MovePick(Point screen)
        {
            if (!IsPicking) return;
            Picking?.Invoke(WindowAt(screen), screen);
        }

        public void EndPick(Point screen)
        {
            if (!IsPicking) return;
            IsPicking = false;
            Picked?.Invoke(WindowAt(screen), screen);
        }

        public void CancelPick()
        {
            if (!IsPicking) return;
            IsPicking = false;
            Canceled?.Invoke();
        }

        /// <summary>The top-level window at a screen point, or zero when there is none or it is one of ours.</summary>
        public static IntPtr WindowAt(Point screen)
        {
            IntPtr window = WindowFromPoint(new POINT { X = screen.X, Y = screen.Y });
            if (window == IntPtr.Zero) return IntPtr.Zero;
            IntPtr root = GetAncestor(window, GA_ROOT);
            if (root != IntPtr.Zero) window = root;
            uint process;
            GetWindowThreadProcessId(window, out process);
            if (process == (uint)Process.GetCurrentProcess().Id) return IntPtr.Zero;
            return window;
        }

        /// <summary>A screen point relative to the window's client area.</summary>
        public static Point ToClient(IntPtr window, Point screen)
        {
            POINT point = new POINT { X = screen.X, Y = screen.Y };
            if (window != IntPtr.Zero) ScreenToClient(window, ref point);
            return new Point(point.X, point.Y);
        }

        public void Dispose()
        {
            // A pick still running ends as a cancel.
            CancelPick();
        }

        private const uint GA_ROOT = 2;

        [StructLayout(LayoutKind.Sequential)]
        private struct POINT
        {
            public int X;
            public int Y;
        }

        [DllImport("user32.dll")]
        private static extern IntPtr WindowFromPoint(POINT point);

        [DllImport("user32.dll")]
        private static extern IntPtr GetAncestor(IntPtr window, uint flags);

        [DllImport("user32.dll")]
        private static extern uint GetWindowThreadProcessId(IntPtr window, out uint processId);

        [DllImport("user32.dll")]
        private static extern bool ScreenToClient(IntPtr window, ref POINT point);
    }
}
