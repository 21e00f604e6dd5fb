using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;

namespace CyleNia.TIProGUI.ModernTheme
{
    /// <summary>
    /// The padlock of a window's colors: closed while the window wears colors of its own,
    /// open while it follows the application's.
    /// </summary>
    public sealed class ColorLockButton : ToggleButton
    {
        public ColorLockButton()
        {
            Width = 24;
            Height = 22;
            Padding = new Thickness(0);
            Cursor = System.Windows.Input.Cursors.Hand;
            FontFamily = new System.Windows.Media.FontFamily("Segoe MDL2 Assets");
            FontSize = 12;
            SetResourceReference(ForegroundProperty, "TextMutedBrush");
            SetResourceReference(StyleProperty, "Mc.QuietButton");
            Show(false);
        }

        /// <summary>Shows the padlock closed or open, without raising a click.</summary>
        internal void Show(bool locked)
        {
            IsChecked = locked;
            Content = ColorLock.Glyph(locked);
            ToolTip = ColorLock.Description(locked);
            System.Windows.Automation.AutomationProperties.SetName(this, ColorLock.Label(locked));
        }
    }

    /// <summary>
    /// Ties a padlock to a window's resources: the padlock shows whether the window has its
    /// own colors, and pressing it asks the window to take them or to give them back.
    /// </summary>
    public static class ColorLock
    {
        public static bool IsLocked(ResourceDictionary resources)
        {
            return ModernThemeService.HasOwn(resources);
        }

        public static string Label(bool locked)
        {
            return locked ? "Colors locked" : "Colors follow the app";
        }

        // Segoe MDL2 Assets: a closed and an open padlock.
        public static string Glyph(bool locked)
        {
            return locked ? "\uE72E" : "\uE785";
        }

        public static string Description(bool locked)
        {
            return locked
                ? "This window keeps its own colors. Unlock to follow the app's colors."
                : "This window follows the app's colors. Lock to give it colors of its own.";
        }

        /// <summary>
        /// Calls changed whenever the window's own colors are set or cleared, until disposed.
        /// </summary>
        public static IDisposable Watch(ResourceDictionary resources, Action changed)
        {
            if (resources == null) throw new ArgumentNullException("resources");
            if (changed == null) throw new ArgumentNullException("changed");
            Action<ResourceDictionary> handler = moved =>
            {
                if (ReferenceEquals(moved, resources))
                    changed();
            };
            ModernThemeService.OwnChanged += handler;
            return new Unhook(() => ModernThemeService.OwnChanged -= handler);
        }

        /// <summary>
        /// The padlock follows the window; pressing it calls setScope with whether the window
        /// should now wear its own colors.
        /// </summary>
        public static IDisposable Attach(ToggleButton button, ResourceDictionary resources, Action<bool> setScope)
        {
            return AttachCard(button, resources, setScope, null);
        }

        /// <summary>As Attach; afterChange also runs whenever the padlock changed.</summary>
        public static IDisposable AttachCard(ToggleButton button, ResourceDictionary resources, Action<bool> setScope,
            Action afterChange)
        {
            if (button == null) throw new ArgumentNullException("button");
            if (resources == null) throw new ArgumentNullException("resources");
            Action sync = () =>
            {
                if (button.Dispatcher.CheckAccess())
                {
                    Show(button, IsLocked(resources));
                    if (afterChange != null) afterChange();
                }
                else
                    button.Dispatcher.BeginInvoke(new Action(() =>
                    {
                        Show(button, IsLocked(resources));
                        if (afterChange != null) afterChange();
                    }));
            };
            RoutedEventHandler click = (s, e) =>
            {
                bool wanted = !IsLocked(resources);
                if (setScope != null) setScope(wanted);
                sync();
            };
            Show(button, IsLocked(resources));
            button.Click += click;
            IDisposable watch = Watch(resources, sync);
            return new Unhook(() =>
            {
                button.Click -= click;
                watch.Dispose();
            });
        }

        /// <summary>
        /// Shows a padlock closed or open without raising a click; a plain toggle from a view's
        /// own markup gets the same glyph, tip and name as the ColorLockButton.
        /// </summary>
        static void Show(ToggleButton button, bool locked)
        {
            ColorLockButton own = button as ColorLockButton;
            if (own != null)
            {
                own.Show(locked);
                return;
            }
            button.IsChecked = locked;
            button.Content = Glyph(locked);
            button.ToolTip = Description(locked);
            System.Windows.Automation.AutomationProperties.SetName(button, Label(locked));
        }

        sealed class Unhook : IDisposable
        {
            Action _undo;

            public Unhook(Action undo)
            {
                _undo = undo;
            }

            public void Dispose()
            {
                Action undo = _undo;
                _undo = null;
                if (undo != null) undo();
            }
        }
    }
}
