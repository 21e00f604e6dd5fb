using System;
using System.Drawing;
using System.Windows;
using System.Windows.Controls;
using CyleNia.TIProGUI.ModernTheme;

namespace CyleNia.TIProGUI.ExternalLinkingV2
{
    /// <summary>
    /// A view that follows <see cref="ModernThemeService"/> and <see cref="ModernFontService"/>: it registers
    /// its resources while loaded and redraws its colors and fonts when either changes.
    /// </summary>
    public abstract class ThemedView : UserControl, IDisposable
    {
        private bool _disposed;

        protected ThemedView()
        {
            Loaded += (s, e) =>
            {
                // Unregistering first keeps a view that loads again without having unloaded from
                // being registered twice.
                ModernThemeService.Unregister(Resources);
                ModernThemeService.Register(Resources);
                ModernFontService.Unregister(Resources);
                ModernFontService.Register(Resources);
                // Colors and fonts are applied on each load, since changes made while unloaded
                // were heard but not drawn against registered resources.
                RaiseColorsChanged();
                ApplyFont(FontScale);
            };
            Unloaded += (s, e) =>
            {
                ModernThemeService.Unregister(Resources);
                ModernFontService.Unregister(Resources);
            };

            // These static events outlive the view; only Dispose takes it off them, so a view
            // never disposed stays reachable.
            ModernThemeService.Changed += OnThemeChanged;
            ModernFontService.Changed += OnFontChanged;
        }

        /// <summary>
        /// Redoes every point size the view wrote against <paramref name="scale"/>. Called when the view
        /// loads and whenever the font service changes.
        /// </summary>
        protected abstract void ApplyFont(double scale);

        /// <summary>Registers the view's resources with the theme and font services.</summary>
        protected void RegisterTokens()
        {
            ModernThemeService.Register(Resources);
            ModernFontService.Register(Resources);
        }

        /// <summary>Whether the view has been disposed.</summary>
        protected bool IsDisposed => _disposed;

        /// <summary>
        /// Raised, on the view's dispatcher, when the theme changes and when the view loads.
        /// </summary>
        public event Action ColorsChanged;

        /// <summary>
        /// The palette the theme service gives for the view's resources.
        /// </summary>
        public ModernPalette ThemePalette => ModernThemeService.PaletteFor(Resources);

        /// <summary>
        /// The palette's background color, or a near-black fallback when the palette has no background brush.
        /// </summary>
        public Color BackgroundColor
        {
            get
            {
                var brush = ThemePalette["BgBrush"] as System.Windows.Media.SolidColorBrush;
                if (brush != null)
                    return Color.FromArgb(brush.Color.R, brush.Color.G, brush.Color.B);

                return Color.FromArgb(5, 8, 11);
            }
        }

        /// <summary>
        /// The type scale in force, or 1.0 when the resources hold no positive one.
        /// </summary>
        protected double FontScale
        {
            get
            {
                var value = Resources["AppFontScale"];
                return value is double d && d > 0 ? d : 1;
            }
        }

        /// <summary>
        /// The services may raise from another thread, so the work is posted to the view's
        /// dispatcher and checked again for disposal there.
        /// </summary>
        private void OnThemeChanged(object sender, EventArgs e) => Dispatcher.BeginInvoke(new Action(() =>
        {
            if (_disposed) return;
            RaiseColorsChanged();
        }));

        private void OnFontChanged(object sender, EventArgs e) => Dispatcher.BeginInvoke(new Action(() =>
        {
            if (_disposed) return;
            ApplyFont(FontScale);
        }));

        private void RaiseColorsChanged() => ColorsChanged?.Invoke();

        /// <summary>
        /// Stops listening to the theme and font services and unregisters the view's resources.
        /// </summary>
        public virtual void Dispose()
        {
            if (_disposed) return;
            _disposed = true;
            ModernThemeService.Changed -= OnThemeChanged;
            // Unloaded may not run before Dispose, so the resources are unregistered here too.
            ModernThemeService.Unregister(Resources);
            ModernFontService.Changed -= OnFontChanged;
            ModernFontService.Unregister(Resources);
        }
    }
}
