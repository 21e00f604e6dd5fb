using System;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Forms;
using System.Windows.Interop;
using System.Windows.Media;

namespace CyleNia.TIProGUI.AlertV2 {
    /// <summary>Holds back drawing an alert screen while its window cannot be seen, and draws the last held draw once it can.

    /// <see cref="IsUnseen(Control)"/> and <see cref="IsUnseen(Visual)"/> are the checks for a Windows Forms control and a WPF visual.</summary>
    public sealed class UnseenHold : IDisposable {
        /// <summary>How often a held draw looks again whether the window can be seen.</summary>
        public const int LookEveryMs = 250;

        private readonly Func<bool> _unseen;
        private Action _pending;
        private System.Windows.Forms.Timer _look;

        /// <summary>Holds for a Windows Forms control.</summary>
        public UnseenHold(Control window) : this(() => IsUnseen(window)) { }

        public UnseenHold(Func<bool> unseen) => _unseen = unseen ?? throw new ArgumentNullException(nameof(unseen));

        /// <summary>Whether a draw is waiting on its window coming back.</summary>
        public bool Holding => _pending != null;

        /// <summary>Holds a draw while the window cannot be seen, replacing any draw held before, and returns true. When the window can be seen, whatever was held is drawn and false is returned. A null draw holds nothing.</summary>
        public bool Hold(Action draw) {
            if (draw == null)
                return false;
            // A window that can be seen draws straight away, also drawing any draw held before, so
            // a held draw is never lost behind a newer one.
            if (!_unseen()) {
                Release();
                return false;
            }
            // Only the latest draw is kept; earlier held draws are dropped, not queued.
            _pending = draw;
            if (_look == null) {
                // A Windows Forms timer ticks on the UI thread, so Look and the held draw run
                // there.
                _look = new System.Windows.Forms.Timer { Interval = LookEveryMs };
                _look.Tick += (s, e) => Look();
            }
            _look.Start();
            return true;
        }

        /// <summary>Draws once the screen can be seen; stops looking when nothing is held.</summary>
        public void Look() {
            // A tick after Drop or Release finds nothing held and stops the timer.
            if (_pending == null) {
                _look?.Stop();
                return;
            }
            if (_unseen())
                return;
            Release();
        }

        /// <summary>Stops looking and draws whatever was last held.</summary>
        public void Release() {
            _look?.Stop();
            Action rows = _pending;
            // Cleared before invoking, so a draw that calls Hold again does not run itself twice
            // or clear a new held draw.
            _pending = null;
            rows?.Invoke();
        }

        /// <summary>Stops looking and draws nothing.</summary>
        public void Drop() {
            _look?.Stop();
            _pending = null;
        }

        public void Dispose() {
            _pending = null;
            _look?.Dispose();
            _look = null;
        }

        private const uint GA_ROOT = 2;

        [DllImport("user32.dll")] private static extern IntPtr GetAncestor(IntPtr window, uint flags);
        [DllImport("user32.dll")] private static extern bool IsIconic(IntPtr window);
        [DllImport("user32.dll")] private static extern bool IsWindowVisible(IntPtr window);

        /// <summary>Whether a control is hidden, or its form or top-level window is minimized. A control without a handle counts as seen.</summary>
        public static bool IsUnseen(Control window) {
            // A control not yet created, or already disposed, counts as seen, so draws go ahead
            // rather than wait indefinitely.
            if (window == null || window.IsDisposed || !window.IsHandleCreated)
                return false;
            if (!window.Visible)
                return true;
            Form form = window as Form ?? window.FindForm();
            if (form != null && form.WindowState == FormWindowState.Minimized)
                return true;
            // Also catches a control hosted in a top-level window that is not its Form, such as a
            // docked or embedded window.
            IntPtr root = GetAncestor(window.Handle, GA_ROOT);
            return root != IntPtr.Zero && IsIconic(root);
        }

        /// <summary>Whether a WPF visual is not visible, its host window is not visible, or its top-level window is minimized. A visual without a host window counts as seen.</summary>
        public static bool IsUnseen(Visual view) {
            if (view == null)
                return false;
            if (view is UIElement element && !element.IsVisible)
                return true;
            // A visual with no window handle counts as seen.
            if (!(PresentationSource.FromVisual(view) is HwndSource host) || host.Handle == IntPtr.Zero)
                return false;
            if (!IsWindowVisible(host.Handle))
                return true;
            IntPtr root = GetAncestor(host.Handle, GA_ROOT);
            return root != IntPtr.Zero && IsIconic(root);
        }
    }
}
