using System;
using System.Diagnostics;
using System.Drawing;
using System.Runtime.InteropServices;
using System.Windows;

namespace CyleNia.TIProGUI.FirstRunV2
{
    /// <summary>What a guide needs to know about the screen: whether this program is in front, and where a WPF element shows.</summary>
    public static class GuideScreen
    {
        [DllImport("user32.dll")]
        private static extern IntPtr GetForegroundWindow();

        [DllImport("user32.dll")]
        private static extern uint GetWindowThreadProcessId(IntPtr window, out uint processId);

        /// <summary>Whether the window in front belongs to this program; true where that cannot be told.</summary>
        public static bool OwnProgramIsInFront()
        {
            try
            {
                IntPtr front = GetForegroundWindow();
                if (front == IntPtr.Zero) return false;
                uint process;
                GetWindowThreadProcessId(front, out process);
                return process == (uint)Process.GetCurrentProcess().Id;
            }
            catch (DllNotFoundException) { return true; }
            catch (EntryPointNotFoundException) { return true; }
        }

        /// <summary>Where an element is on the screen in pixels, or empty when it is not showing.</summary>
        public static Rectangle VisibleBoundsOf(FrameworkElement element)
        {
            if (element == null || !element.IsVisible || element.ActualWidth <= 0 || element.ActualHeight <= 0)
                return Rectangle.Empty;
            if (PresentationSource.FromVisual(element) == null) return Rectangle.Empty;
            System.Windows.Point topLeft = element.PointToScreen(new System.Windows.Point(0, 0));
            System.Windows.Point bottomRight = element.PointToScreen(new System.Windows.Point(element.ActualWidth, element.ActualHeight));
            return Rectangle.FromLTRB((int)Math.Round(topLeft.X), (int)Math.Round(topLeft.Y),
                (int)Math.Round(bottomRight.X), (int)Math.Round(bottomRight.Y));
        }
    }

    /// <summary>
    /// The guide that points at the Holly item; only one guide runs at a time, so a new
    /// guide stops the one that is Current.
    /// </summary>
    public sealed class HollyGuide
    {
        private readonly IGuideView _view;

        /// <summary>The Holly guide running now, or null.</summary>
        public static HollyGuide Current { get; private set; }

        public HollyGuide(IGuideView view)
        {
            _view = view;
        }

        /// <summary>Shows the pointer at the Holly item and makes this the running guide.</summary>
        public void Show(Rectangle target, GuideMark mark, Rectangle workArea)
        {
            if (Current != null && !ReferenceEquals(Current, this)) Current.Stop();
            Current = this;
            if (_view != null) _view.Show(target, mark, workArea);
        }

        /// <summary>Puts the pointer away for good.</summary>
        public void Stop()
        {
            if (ReferenceEquals(Current, this)) Current = null;
            if (_view != null)
            {
                _view.Hide();
                _view.Dispose();
            }
        }
    }
}
