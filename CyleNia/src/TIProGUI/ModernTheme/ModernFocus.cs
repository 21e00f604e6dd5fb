using System.Windows;
using System.Windows.Controls;

namespace CyleNia.TIProGUI.ModernTheme
{
    /// <summary>
    /// The keyboard focus ring of the modern windows: a rounded line in the accent color,
    /// just outside the focused control.
    /// </summary>
    public static class ModernFocus
    {
        // Per thread, since a style belongs to the thread that sealed it.
        [System.ThreadStatic]
        static Style _ring;

        public static Style Ring()
        {
            if (_ring != null)
                return _ring;
            FrameworkElementFactory line = new FrameworkElementFactory(typeof(Border));
            line.SetValue(Border.CornerRadiusProperty, new CornerRadius(6));
            line.SetValue(Border.BorderThicknessProperty, new Thickness(2));
            line.SetValue(FrameworkElement.MarginProperty, new Thickness(-3));
            line.SetValue(UIElement.SnapsToDevicePixelsProperty, true);
            line.SetResourceReference(Border.BorderBrushProperty, "AccentBrush");
            Style style = new Style(typeof(Control));
            style.Setters.Add(new Setter(Control.TemplateProperty, new ControlTemplate(typeof(Control)) { VisualTree = line }));
            style.Seal();
            _ring = style;
            return style;
        }
    }
}
