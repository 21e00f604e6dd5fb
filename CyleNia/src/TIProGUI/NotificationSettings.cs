using System.Windows;
using System.Windows.Media;
using CyleNia.TIProGUI.OptionsV2;

namespace CyleNia.TIProGUI
{
    /// <summary>
    /// Where the program's small notices (toasts) show: the screen corner chosen in Options,
    /// on the screen of the window they are about.
    /// </summary>
    public static class NotificationSettings
    {
        /// <summary>The chosen corner; bottom right until Options says otherwise.</summary>
        public static NotificationCorner Corner { get; set; } = NotificationCorner.BottomRight;

        /// <summary>
        /// Moves a shown toast into the chosen corner of the working area of the screen that
        /// holds near (the main screen without one), margin pixels in from the edges.
        /// </summary>
        public static void PlaceToast(Window toast, System.Windows.Forms.Form near, int margin)
        {
            if (toast == null) return;
            System.Windows.Forms.Screen screen = near != null && !near.IsDisposed
                ? System.Windows.Forms.Screen.FromControl(near)
                : System.Windows.Forms.Screen.PrimaryScreen;
            System.Drawing.Rectangle area = screen.WorkingArea;
            // Screen pixels to the toast's device-independent units.
            double scaleX = 1, scaleY = 1;
            PresentationSource source = PresentationSource.FromVisual(toast);
            if (source != null && source.CompositionTarget != null)
            {
                Matrix fromDevice = source.CompositionTarget.TransformFromDevice;
                scaleX = fromDevice.M11;
                scaleY = fromDevice.M22;
            }
            double left = area.Left * scaleX, top = area.Top * scaleY;
            double right = area.Right * scaleX, bottom = area.Bottom * scaleY;
            double width = toast.ActualWidth, height = toast.ActualHeight;
            bool onLeft = Corner == NotificationCorner.BottomLeft || Corner == NotificationCorner.TopLeft;
            bool onTop = Corner == NotificationCorner.TopLeft || Corner == NotificationCorner.TopRight;
            toast.Left = onLeft ? left + margin : right - width - margin;
            toast.Top = onTop ? top + margin : bottom - height - margin;
        }
    }
}
