using System;
using System.Windows.Forms;
using CyleNia.TIProGUI.AlertV2;
using CyleNia.TIProGUI.ModernTheme;

namespace CyleNia.TIProGUI.IdeaSurfV2
{
    /// <summary>
    /// The one window Idea Surfing is surfing at the moment, so that it can say
    /// so on its frame, and so the sign is removed only from the window that has it.
    /// </summary>
    public static class SurfedWindows
    {
        /// <summary>The one window Idea Surfing is surfing now, or none.</summary>
        private static Form _window;

        public static bool IsSurfed(Form window)
        {
            return window != null && !window.IsDisposed && ReferenceEquals(window, _window);
        }

        /// <summary>Raised for each window whose surfed sign was put on or taken off.</summary>
        public static event Action<Form> Changed;

        /// <summary>Raised when the surfed window is cleared.</summary>
        public static event Action ChipChanged;

        /// <summary>
        /// Marks the window a stock is being brought up in now, and takes the
        /// mark off the window before.
        /// </summary>
        internal static void Show(Form window)
        {
            // Showing the same window again does nothing, so Changed is not raised for it.
            if (ReferenceEquals(window, _window))
            {
                return;
            }
            Form previous = _window;
            _window = window;
            // The old window is turned off before the new one is turned on.
            Apply(previous, false);
            Apply(window, true);
        }

        internal static void Clear()
        {
            // Clears the sign off the current window; ChipChanged follows even when nothing was
            // surfed.
            Show(null);
            try
            {
                ChipChanged?.Invoke();
            }
            catch (Exception)
            {
                // A window that is part way through being made must not unwind this.
            }
        }

        /// <summary>
        /// A window is going away: it is no longer the surfed window.
        /// </summary>
        internal static void Forget(Form window)
        {
            if (window != null && ReferenceEquals(window, _window))
            {
                // Only the field is dropped; no sign is taken off a window that is going away.
                _window = null;
            }
        }

        private static void Apply(Form window, bool on)
        {
            if (window == null || window.IsDisposed)
            {
                return;
            }
            try
            {
                // Only windows of this type carry a frame sign, but Changed is raised for any
                // window.
                ModernFrame frame = (window as AlertV2.DockableWindowV2)?.Frame;
                if (frame != null)
                {
                    frame.Surfed = on;
                }
                Changed?.Invoke(window);
            }
            catch (Exception)
            {
                // A window that is somehow already going away must not unwind this one.
            }
        }
    }
}
