using System;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Forms.Integration;
using System.Windows.Interop;

namespace CyleNia.TIProGUI.ModernTheme
{
    /// <summary>
    /// Readies a WPF window for a Windows Forms program: it wears the application's colors
    /// and font, stays above its Windows Forms owner and takes keyboard input while the
    /// Windows Forms message loop runs.
    /// </summary>
    public static class ModernWindowHost
    {
        // Windows already prepared; preparing again only changes the owner.
        static readonly ConditionalWeakTable<Window, object> Prepared = new ConditionalWeakTable<Window, object>();

        public static void Prepare(Window window, System.Windows.Forms.IWin32Window owner)
        {
            if (window == null)
                throw new ArgumentNullException("window");
            object seen;
            if (!Prepared.TryGetValue(window, out seen))
            {
                Prepared.Add(window, new object());
                ModernThemeService.Register(window.Resources);
                ModernFontService.Register(window.Resources);
                window.Closed += (s, e) =>
                {
                    ModernThemeService.Unregister(window.Resources);
                    ModernFontService.Unregister(window.Resources);
                };
                ElementHost.EnableModelessKeyboardInterop(window);
            }
            IntPtr handle = owner == null ? IntPtr.Zero : owner.Handle;
            if (handle != IntPtr.Zero)
                new WindowInteropHelper(window).Owner = handle;
        }

        public static void Show(Window window, System.Windows.Forms.IWin32Window owner)
        {
            Prepare(window, owner);
            window.Show();
        }

        public static bool? ShowDialog(Window window, System.Windows.Forms.IWin32Window owner)
        {
            Prepare(window, owner);
            return window.ShowDialog();
        }
    }
}
