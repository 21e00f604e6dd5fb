/*
 * Geometry and foreground helpers for the coach tour. They turn a WPF element or a WinForms
 * control into a screen rectangle in pixels, then combine and clip such rectangles. They also
 * report and test which process owns the foreground window, and move one form beside another.
 * Rectangle results are null whenever nothing with area is visible, so callers can chain Union and
 * Within without special cases. The only shared state is the cached id of the current process.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.Runtime.InteropServices;
using System.Text;
using System.Windows;
using System.Windows.Forms;

namespace CyleNia.TIProGUI.FirstRunV2
{
    public static class CoachScreen
    {
        /// <summary>
        /// Id of the current process, fetched on first use by ForegroundIsOurs; 0 means it has not
        /// been fetched yet.
        /// </summary>
        private static uint _ownProcess;

        [DllImport("user32.dll")]
        private static extern IntPtr GetForegroundWindow();

        [DllImport("user32.dll")]
        private static extern uint GetWindowThreadProcessId(IntPtr window, out uint processId);

        [DllImport("user32.dll", CharSet = CharSet.Unicode)]
        private static extern int GetClassName(IntPtr window, StringBuilder name, int max);

        /// <summary>
        /// Returns null if the element is hidden, has no size, has no presentation source, or
        /// throws InvalidOperationException during the conversion.
        /// </summary>
        public static Rectangle? Of(FrameworkElement element)
        {
            try
            {
                if (element == null || !element.IsVisible)
                {
                    return null;
                }
                double width = element.ActualWidth;
                double height = element.ActualHeight;
                if (width <= 0 || height <= 0)
                {
                    return null;
                }
                PresentationSource source = PresentationSource.FromVisual(element);
                if (source == null || source.CompositionTarget == null)
                {
                    return null;
                }
                // PointToScreen gives the top-left corner in device pixels, and the size is scaled
                // separately with the device transform; for example, 200 by 100 units at 150%
                // scaling become 300 by 150 pixels.
                System.Windows.Point origin = element.PointToScreen(new System.Windows.Point(0, 0));
                System.Windows.Point corner = source.CompositionTarget.TransformToDevice.Transform(new System.Windows.Point(width, height));
                // The transformed point was built from the size alone, so its X and Y are used as
                // width and height.
                Rectangle rectangle = new Rectangle((int)Math.Round(origin.X), (int)Math.Round(origin.Y),
                    (int)Math.Round(corner.X), (int)Math.Round(corner.Y));
                return HasArea(rectangle) ? rectangle : (Rectangle?)null;
            }
            catch (InvalidOperationException)
            {
                return null;
            }
        }

        public static Rectangle? Of(Control control)
        {
            if (control == null || control.IsDisposed || !control.IsHandleCreated || !control.Visible)
            {
                return null;
            }
            // Uses the client area, so the borders and title bar are left out.
            Rectangle rectangle = control.RectangleToScreen(control.ClientRectangle);
            return HasArea(rectangle) ? rectangle : (Rectangle?)null;
        }

        /// <summary>
        /// Zero or negative width or height counts as empty, which is what Rectangle.Intersect
        /// gives for rectangles that do not overlap.
        /// </summary>
        public static bool HasArea(Rectangle rectangle)
        {
            return rectangle.Width > 0 && rectangle.Height > 0;
        }

        /// <summary>
        /// Null acts as the identity, so chained Unions give the bounding box of the rectangles
        /// that are present, or null if none are.
        /// </summary>
        public static Rectangle? Union(Rectangle? first, Rectangle? second)
        {
            if (!first.HasValue)
            {
                return second;
            }
            if (!second.HasValue)
            {
                return first;
            }
            return Rectangle.Union(first.Value, second.Value);
        }

        /// <summary>
        /// Example: (900,0,200,100) within (0,0,1000,800) gives (900,0,100,100); with no overlap
        /// the result is null.
        /// </summary>
        public static Rectangle? Within(Rectangle? rectangle, Rectangle room)
        {
            if (!rectangle.HasValue)
            {
                return null;
            }
            Rectangle visible = Rectangle.Intersect(rectangle.Value, room);
            return HasArea(visible) ? visible : (Rectangle?)null;
        }

        /// <summary>
        /// Builds a text such as "name (class)" for logs, and falls back to the bare process id
        /// when the process cannot be looked up.
        /// </summary>
        public static string ForegroundWho()
        {
            try
            {
                IntPtr window = GetForegroundWindow();
                if (window == IntPtr.Zero)
                {
                    return "no window (the front was changing hands)";
                }
                uint processId;
                GetWindowThreadProcessId(window, out processId);
                StringBuilder className = new StringBuilder(128);
                // A class name longer than the 128-character buffer is cut to fit.
                GetClassName(window, className, className.Capacity);
                string process;
                try
                {
                    process = Process.GetProcessById((int)processId).ProcessName;
                }
                catch (Exception)
                {
                    process = "process " + processId;
                }
                return process + " (" + className + ")";
            }
            catch (Exception e)
            {
                return "not known: " + e.Message;
            }
        }

        /// <summary>
        /// Answers false when no window is in front, but true when the check itself throws.
        /// </summary>
        public static bool ForegroundIsOurs()
        {
            try
            {
                IntPtr window = GetForegroundWindow();
                if (window == IntPtr.Zero)
                {
                    return false;
                }
                uint processId;
                GetWindowThreadProcessId(window, out processId);
                if (_ownProcess == 0)
                {
                    _ownProcess = (uint)Process.GetCurrentProcess().Id;
                }
                return processId == _ownProcess;
            }
            catch (Exception)
            {
                return true;
            }
        }

        /// <summary>
        /// Puts moving to the right of anchor with an 8-pixel gap, or else to its left, level with
        /// anchor's top and kept inside that screen's working area; if neither side fits, the form
        /// is not moved.
        /// </summary>
        public static void PlaceBeside(Form moving, Form anchor)
        {
            try
            {
                if (moving == null || anchor == null || moving.IsDisposed || anchor.IsDisposed)
                {
                    return;
                }
                if (!moving.TopLevel || !anchor.TopLevel || !moving.IsHandleCreated || !anchor.IsHandleCreated)
                {
                    return;
                }
                if (moving.WindowState != FormWindowState.Normal || anchor.WindowState != FormWindowState.Normal)
                {
                    return;
                }
                Rectangle anchored = anchor.Bounds;
                Rectangle area = Screen.FromRectangle(anchored).WorkingArea;
                System.Drawing.Size moved = moving.Size;
                int gap = 8;
                // Example: working area from 0 to 1040, anchor top 900 and moving height 300 give
                // min(900, 740) = 740, so the form is raised to stay on screen.
                int top = Math.Max(area.Top, Math.Min(anchored.Top, area.Bottom - moved.Height));
                // The right side wins when both fit; for example, anchor right 1500 plus 8 plus
                // width 400 is 1908, which fits a working area ending at 1920.
                if (anchored.Right + gap + moved.Width <= area.Right)
                {
                    moving.Location = new System.Drawing.Point(anchored.Right + gap, top);
                }
                else if (anchored.Left - gap - moved.Width >= area.Left)
                {
                    moving.Location = new System.Drawing.Point(anchored.Left - gap - moved.Width, top);
                }
            }
            catch (Exception)
            {
            }
        }
    }
}
