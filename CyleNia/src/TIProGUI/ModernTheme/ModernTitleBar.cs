using System;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Forms;
using System.Windows.Forms.Integration;
using System.Windows.Media;

namespace CyleNia.TIProGUI.ModernTheme
{
    /// <summary>
    /// Puts a form's system title bar in a palette's colors: dark or light caption, the
    /// palette's title-bar fill and text. A followed form is repainted whenever the theme,
    /// its own theme or its handle changes; Reset gives the bar back to the system's colors.
    /// Where the system cannot color a title bar nothing happens.
    /// </summary>
    public static class ModernTitleBar
    {
        const int DWMWA_USE_IMMERSIVE_DARK_MODE = 20;
        const int DWMWA_BORDER_COLOR = 34;
        const int DWMWA_CAPTION_COLOR = 35;
        const int DWMWA_TEXT_COLOR = 36;
        // Tells the system to use its own color for an attribute.
        const int DWMWA_COLOR_DEFAULT = unchecked((int)0xFFFFFFFF);

        [DllImport("dwmapi.dll", PreserveSig = true)]
        static extern int DwmSetWindowAttribute(IntPtr window, int attribute, ref int value, int size);

        // False once the system has shown it cannot color title bars.
        static bool _supported = true;

        sealed class Follower
        {
            public Form Form;
            public Func<ModernPalette> Palette;
            public EventHandler ThemeChanged;
            public Action<ResourceDictionary> OwnChanged;
            public EventHandler HandleCreated;
            public EventHandler WindowThemeChanged;
            public EventHandler Disposed;
            public Action Paint;
        }

        static readonly ConditionalWeakTable<Form, Follower> Followers = new ConditionalWeakTable<Form, Follower>();

        /// <summary>
        /// Follows the form's own theme: the name an IWindowTheme gives, else the colors of its
        /// WPF content, else the application's palette.
        /// </summary>
        public static Action Follow(Form form)
        {
            return Follow(form, () => PaletteOf(form));
        }

        /// <summary>
        /// Follows the palette the function gives; the returned action repaints the bar, for
        /// callers whose palette changes without a theme event.
        /// </summary>
        public static Action Follow(Form form, Func<ModernPalette> palette)
        {
            if (form == null)
                throw new ArgumentNullException("form");
            if (palette == null)
                throw new ArgumentNullException("palette");
            Follower follower;
            if (Followers.TryGetValue(form, out follower))
            {
                // Following again only changes where the palette comes from.
                follower.Palette = palette;
                follower.Paint();
                return follower.Paint;
            }
            follower = new Follower { Form = form, Palette = palette };
            follower.Paint = () => PaintOnThread(follower);
            follower.ThemeChanged = (s, e) => follower.Paint();
            follower.OwnChanged = resources => follower.Paint();
            follower.HandleCreated = (s, e) => follower.Paint();
            follower.WindowThemeChanged = (s, e) => follower.Paint();
            follower.Disposed = (s, e) => Release(follower);
            Followers.Add(form, follower);
            ModernThemeService.Changed += follower.ThemeChanged;
            ModernThemeService.OwnChanged += follower.OwnChanged;
            form.HandleCreated += follower.HandleCreated;
            form.Disposed += follower.Disposed;
            IWindowTheme skin = form as IWindowTheme;
            if (skin != null)
                skin.ThemeChanged += follower.WindowThemeChanged;
            follower.Paint();
            return follower.Paint;
        }

        /// <summary>Stops following and gives the title bar back to the system's colors.</summary>
        public static void Reset(Form form)
        {
            if (form == null)
                return;
            Follower follower;
            if (Followers.TryGetValue(form, out follower))
                Release(follower);
            if (form.IsHandleCreated && !form.IsDisposed)
            {
                Apply(form.Handle, DWMWA_USE_IMMERSIVE_DARK_MODE, 0);
                Apply(form.Handle, DWMWA_CAPTION_COLOR, DWMWA_COLOR_DEFAULT);
                Apply(form.Handle, DWMWA_TEXT_COLOR, DWMWA_COLOR_DEFAULT);
                Apply(form.Handle, DWMWA_BORDER_COLOR, DWMWA_COLOR_DEFAULT);
            }
        }

        /// <summary>
        /// The resources of the WPF content a form hosts, or null when it hosts none.
        /// </summary>
        public static ResourceDictionary ContentResources(Form form)
        {
            if (form == null || form.IsDisposed)
                return null;
            ElementHost host = FindHost(form);
            FrameworkElement content = host == null ? null : host.Child as FrameworkElement;
            return content == null ? null : content.Resources;
        }

        static ElementHost FindHost(Control parent)
        {
            foreach (Control child in parent.Controls)
            {
                ElementHost host = child as ElementHost;
                if (host != null && host.Child != null)
                    return host;
            }
            // A host nested in panels is found after the direct children; other forms inside
            // (docked windows) are not searched.
            foreach (Control child in parent.Controls)
            {
                if (child is Form)
                    continue;
                ElementHost host = FindHost(child);
                if (host != null)
                    return host;
            }
            return null;
        }

        static ModernPalette PaletteOf(Form form)
        {
            IWindowTheme skin = form as IWindowTheme;
            if (skin != null && !string.IsNullOrEmpty(skin.ThemeName))
                return ModernPalette.FindByName(skin.ThemeName);
            ResourceDictionary resources = ContentResources(form);
            return resources != null ? ModernThemeService.PaletteFor(resources) : ModernThemeService.Current;
        }

        static void Release(Follower follower)
        {
            ModernThemeService.Changed -= follower.ThemeChanged;
            ModernThemeService.OwnChanged -= follower.OwnChanged;
            follower.Form.HandleCreated -= follower.HandleCreated;
            follower.Form.Disposed -= follower.Disposed;
            IWindowTheme skin = follower.Form as IWindowTheme;
            if (skin != null)
                skin.ThemeChanged -= follower.WindowThemeChanged;
            Followers.Remove(follower.Form);
        }

        // Theme events may come from any thread; the bar is painted on the form's.
        static void PaintOnThread(Follower follower)
        {
            Form form = follower.Form;
            if (form.IsDisposed || !form.IsHandleCreated)
                return;
            if (form.InvokeRequired)
            {
                try
                {
                    form.BeginInvoke(new Action(() => PaintOnThread(follower)));
                }
                catch (InvalidOperationException)
                {
                    // The handle went away in between.
                }
                return;
            }
            ModernPalette palette = follower.Palette() ?? ModernThemeService.Current;
            IntPtr handle = form.Handle;
            Apply(handle, DWMWA_USE_IMMERSIVE_DARK_MODE, palette.IsLight ? 0 : 1);
            Apply(handle, DWMWA_CAPTION_COLOR, ColorRef(palette["TitleBarBrush"]));
            Apply(handle, DWMWA_TEXT_COLOR, ColorRef(palette["TextBrush"]));
            Apply(handle, DWMWA_BORDER_COLOR, ColorRef(palette["LineBrush"]));
        }

        // A COLORREF is 0x00BBGGRR.
        static int ColorRef(Brush brush)
        {
            SolidColorBrush solid = brush as SolidColorBrush;
            if (solid == null)
                return DWMWA_COLOR_DEFAULT;
            Color c = solid.Color;
            return c.R | (c.G << 8) | (c.B << 16);
        }

        static void Apply(IntPtr handle, int attribute, int value)
        {
            if (!_supported)
                return;
            try
            {
                DwmSetWindowAttribute(handle, attribute, ref value, sizeof(int));
            }
            catch (DllNotFoundException)
            {
                _supported = false;
            }
            catch (EntryPointNotFoundException)
            {
                _supported = false;
            }
        }
    }
}
