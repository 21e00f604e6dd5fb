/*
 * Registers a single attached boolean, IsActive, false by default, with a plain getter and setter;
 * nothing here reacts when it changes, so any effect comes from styles or code that read it.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Markup;


namespace CyleNia.TIProGUI.ModernTheme
{
    /// <summary>
    /// Attached flag marking an element as an active filter.
    /// </summary>
    public static class McFilter
    {
        public static readonly DependencyProperty IsActiveProperty = DependencyProperty.RegisterAttached(
            "IsActive", typeof(bool), typeof(McFilter), new PropertyMetadata(false));

        public static bool GetIsActive(DependencyObject o) => (bool)o.GetValue(IsActiveProperty);
        public static void SetIsActive(DependencyObject o, bool value) => o.SetValue(IsActiveProperty, value);
    }
}
