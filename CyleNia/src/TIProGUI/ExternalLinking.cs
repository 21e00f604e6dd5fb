using System;
using System.Runtime.InteropServices;
using System.Text;

namespace CyleNia.TIProGUI
{
    /// <summary>
    /// Window helpers of the external linking screens.
    /// </summary>
    public static class ExternalLinking
    {
        [DllImport("user32.dll", CharSet = CharSet.Unicode)]
        private static extern int GetWindowTextLength(IntPtr hWnd);

        [DllImport("user32.dll", CharSet = CharSet.Unicode)]
        private static extern int GetWindowText(IntPtr hWnd, StringBuilder text, int maxCount);

        /// <summary>
        /// The title of another program's window; "" when it has none or cannot be read.
        /// </summary>
        public static string GetWindowText(IntPtr handle)
        {
            try
            {
                int length = GetWindowTextLength(handle);
                if (length <= 0)
                    return "";
                StringBuilder text = new StringBuilder(length + 1);
                GetWindowText(handle, text, text.Capacity);
                return text.ToString();
            }
            catch (Exception)
            {   // No user32 (Mono on Linux).
                return "";
            }
        }
    }
}
