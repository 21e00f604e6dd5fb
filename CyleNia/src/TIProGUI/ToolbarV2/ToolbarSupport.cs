using System;
using System.Collections;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Media;

namespace CyleNia.TIProGUI.ToolbarV2
{
    // Separators get the separator style; every other entry, and anything that is
    // not an entry at all, gets the item style.
    public sealed class ToolbarStyleSelector : StyleSelector
    {
        public Style Item { get; set; }
        public Style Separator { get; set; }

        public override Style SelectStyle(object item, DependencyObject container)
        {
            ToolbarEntry entry = item as ToolbarEntry;
            // A non-entry, such as a placeholder item, falls through to the item style rather than
            // failing.
            return entry is null || !entry.IsSeparator ? Item : Separator;
        }
    }

    // Whether a key or a mouse release on a menu item should be ignored, as pure
    // data in and a boolean out.  A repeated Enter or Space never activates an item,
    // and a fresh one is ignored for a short while after a menu opened, except on a
    // top-level header.
    public static class ToolbarActivation
    {
        /// <summary>
        /// Window after any menu opens during which a fresh Enter or Space on a non-top-level item
        /// is dropped, so the press that opened the menu does not also pick an item in it.
        /// </summary>
        public static readonly TimeSpan KeyGuard = TimeSpan.FromMilliseconds(300);

        public static bool IgnoreKey(Key key, bool isRepeat, MenuItemRole role, TimeSpan sinceAMenuOpened)
        {
            switch (key)
            {
                case Key.Return:
                case Key.Space:
                    if (isRepeat) return true;
                    // A negative span counts as no menu opened recently, so it never suppresses
                    // the key.
                    return role != MenuItemRole.TopLevelHeader
                       && sinceAMenuOpened >= TimeSpan.Zero
                       && sinceAMenuOpened < KeyGuard;
                default:
                    return false;
            }
        }

        // A release is ignored unless it lands on the item that was pressed, or on a
        // top-level header.
        public static bool IgnoreRelease(MenuItemRole role, bool pressedOnTheSameItem)
            => role != MenuItemRole.TopLevelHeader && !pressedOnTheSameItem;
    }

    // Labelled buttons come ahead of icon-only ones; within each group the order of
    // the entries list is kept.
    public sealed class ToolbarButtonOrder : IComparer
    {
        private readonly IList<ToolbarEntry> _entries;
        public ToolbarButtonOrder(IList<ToolbarEntry> entries)
        {
            _entries = entries ?? throw new ArgumentNullException(nameof(entries));
        }

        public int Compare(object x, object y)
        {
            // Anything that is not an entry compares as equal, leaving its place to the sort.
            if (!(x is ToolbarEntry a) || !(y is ToolbarEntry b)) return 0;
            // false sorts before true, so labelled entries (ImageOnly false) come first.
            int byLook = a.ImageOnly.CompareTo(b.ImageOnly);
            // Ties fall back to position in the entries list; an entry missing from it has index
            // -1 and sorts ahead of the rest of its group.
            return byLook != 0 ? byLook : _entries.IndexOf(a).CompareTo(_entries.IndexOf(b));
        }
    }

    public static class ToolbarConverters
    {
        public static readonly IValueConverter IsNotNull = new NotNullConverter();
        public static readonly IValueConverter LabelIcon = new LabelIconConverter(false);
        public static readonly IValueConverter HasLabelIcon = new LabelIconConverter(true);

        private sealed class LabelIconConverter : IValueConverter
        {
            private readonly bool _whether;
            public LabelIconConverter(bool whether) { _whether = whether; }
            public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
            {
                Geometry icon = ToolbarIcons.LabelIconFor(value as string);
                // One converter class serves both bindings: the icon itself, or only whether one
                // exists.
                return _whether ? (icon != null) : (object)icon;
            }
            public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
                => throw new NotSupportedException();
        }

        private sealed class NotNullConverter : IValueConverter
        {
            public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
                => value != null;
            public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
                => throw new NotSupportedException();
        }
    }
}
