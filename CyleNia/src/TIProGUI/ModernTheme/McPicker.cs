using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Threading;

namespace CyleNia.TIProGUI.ModernTheme
{
    /// <summary>
    /// A drop-down picker. It is a Selector, so ItemsSource, SelectedItem,
    /// SelectedIndex, DisplayMemberPath and ItemTemplate are the WPF ones, and
    /// ordinary two-way binding of SelectedItem needs nothing from this class.
    /// 
    /// Template part: PART_Chip (the reading, clicked to open and close the list).
    /// </summary>
    public class McPicker : Selector
    {
        public static readonly DependencyProperty IsDropDownOpenProperty = DependencyProperty.Register(
            "IsDropDownOpen", typeof(bool), typeof(McPicker), new FrameworkPropertyMetadata(
                false, FrameworkPropertyMetadataOptions.BindsTwoWayByDefault,
                (d, e) => ((McPicker)d).OnIsDropDownOpenChanged((bool)e.NewValue)));

        public static readonly DependencyProperty CaptionProperty = DependencyProperty.Register(
            "Caption", typeof(string), typeof(McPicker), new PropertyMetadata(null));

        public static readonly DependencyProperty PlaceholderProperty = DependencyProperty.Register(
            "Placeholder", typeof(string), typeof(McPicker), new PropertyMetadata("Choose",
                (d, e) => ((McPicker)d).UpdateSelectedText()));

        public static readonly DependencyProperty SubtitleMemberPathProperty = DependencyProperty.Register(
            "SubtitleMemberPath", typeof(string), typeof(McPicker), new PropertyMetadata(null));

        /// <summary>
        /// The default matches Placeholder's default so that the reading is right before any
        /// selection change. If Placeholder is changed, UpdateSelectedText copies the new value
        /// into SelectedText.
        /// </summary>
        private static readonly DependencyPropertyKey SelectedTextPropertyKey =
            DependencyProperty.RegisterReadOnly("SelectedText", typeof(string), typeof(McPicker),
                new PropertyMetadata("Choose"));
        public static readonly DependencyProperty SelectedTextProperty = SelectedTextPropertyKey.DependencyProperty;

        private FrameworkElement _chip;

        public McPicker()
        {
            Style = ModernControls.StyleOf("Mc.Picker");
        }

        public bool IsDropDownOpen { get => (bool)GetValue(IsDropDownOpenProperty); set => SetValue(IsDropDownOpenProperty, value); }
        public string Caption { get => (string)GetValue(CaptionProperty); set => SetValue(CaptionProperty, value); }
        public string Placeholder { get => (string)GetValue(PlaceholderProperty); set => SetValue(PlaceholderProperty, value); }

        /// <summary>
        /// Which property of each item carries the second line of its row. When set,
        /// it is read from the item as its row is generated; otherwise a McPickerItem's
        /// own Subtitle is used.
        /// </summary>
        public string SubtitleMemberPath { get => (string)GetValue(SubtitleMemberPathProperty); set => SetValue(SubtitleMemberPathProperty, value); }

        /// <summary>
        /// What the reading is showing right now: the selected item's display member
        /// (or its text when there is no DisplayMemberPath), or the Placeholder when
        /// nothing is selected or the text is empty.
        /// </summary>
        public string SelectedText => (string)GetValue(SelectedTextProperty);

        public override void OnApplyTemplate()
        {
            if (_chip != null) _chip.MouseLeftButtonDown -= Chip_MouseLeftButtonDown;
            base.OnApplyTemplate();
            _chip = GetTemplateChild("PART_Chip") as FrameworkElement;
            if (_chip != null) _chip.MouseLeftButtonDown += Chip_MouseLeftButtonDown;
        }

        private void Chip_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            // Focus is taken first so the keyboard handling in OnKeyDown applies to the drop-down
            // the click just opened.
            Focus();
            IsDropDownOpen = !IsDropDownOpen;
            e.Handled = true;
        }

        internal void Choose(McPickerRow row)
        {
            // The row's item is looked up through the generator. UnsetValue means the row has
            // already been detached from any item, in which case the list just closes.
            object item = ItemContainerGenerator.ItemFromContainer(row);
            if (item != DependencyProperty.UnsetValue)
                SelectedItem = item;
            IsDropDownOpen = false;
        }

        protected override DependencyObject GetContainerForItemOverride()
        {
            return new McPickerRow();
        }

        protected override bool IsItemItsOwnContainerOverride(object item)
        {
            return item is McPickerRow;
        }

        protected override void PrepareContainerForItemOverride(DependencyObject element, object item)
        {
            base.PrepareContainerForItemOverride(element, item);
            // A McPickerRow placed directly in Items is its own container. Its own Subtitle and
            // IsSelected are left as they are.
            if (element is McPickerRow row && !ReferenceEquals(element, item))
            {
                // The subtitle is read once, when the container is prepared, so later changes to
                // the item's property do not reach a row that already exists.
                row.Subtitle = string.IsNullOrEmpty(SubtitleMemberPath)
                    ? (item as McPickerItem)?.Subtitle
                    : Evaluate(item, SubtitleMemberPath)?.ToString();
                // Equals is used so that value-equal items also show as selected. This is set only
                // at preparation and is not recomputed when the selection changes.
                row.IsSelected = Equals(item, SelectedItem);
            }
        }

        protected override void OnSelectionChanged(SelectionChangedEventArgs e)
        {
            base.OnSelectionChanged(e);
            UpdateSelectedText();
        }

        protected override void OnDisplayMemberPathChanged(string oldDisplayMemberPath, string newDisplayMemberPath)
        {
            base.OnDisplayMemberPathChanged(oldDisplayMemberPath, newDisplayMemberPath);
            UpdateSelectedText();
        }

        private void UpdateSelectedText()
        {
            object item = SelectedItem;
            string text = item == null ? null
                : string.IsNullOrEmpty(DisplayMemberPath) ? item.ToString()
                : Evaluate(item, DisplayMemberPath)?.ToString();
            // A null selection, or a display text that is null or empty, falls back to
            // Placeholder. For example, an item whose ToString returns "" shows the placeholder.
            SetValue(SelectedTextPropertyKey, string.IsNullOrEmpty(text) ? Placeholder : text);
        }

        protected override void OnKeyDown(KeyEventArgs e)
        {
            base.OnKeyDown(e);
            if (e.Handled) return;
            // With Alt held, WPF reports Key.System and puts the real key in SystemKey. Without
            // this step, Alt+Down and Alt+Up would never match.
            Key key = e.Key == Key.System ? e.SystemKey : e.Key;

            if (IsDropDownOpen)
            {
                if (key == Key.Escape || key == Key.F4 || (key == Key.Up && Keyboard.Modifiers == ModifierKeys.Alt))
                {
                    IsDropDownOpen = false;
                    e.Handled = true;
                }
                // While the list is open all other keys are left for the focused row, so arrows
                // move between rows instead of changing the selection.
                return;
            }

            if (key == Key.Return || key == Key.Space || key == Key.F4 || (key == Key.Down && Keyboard.Modifiers == ModifierKeys.Alt))
            {
                IsDropDownOpen = true;
                e.Handled = true;
                return;
            }

            // Closed: arrows step the selection directly, Windows style.
            if (key == Key.Down || key == Key.Up)
            {
                if (Items.Count > 0)
                {
                    int step = key == Key.Down ? 1 : -1;
                    // The new index is clamped to 0 through Count-1. From SelectedIndex -1, both
                    // Down and Up select index 0.
                    SelectedIndex = Math.Max(0, Math.Min(Items.Count - 1, SelectedIndex + step));
                    e.Handled = true;
                }
            }
        }

        private void OnIsDropDownOpenChanged(bool open)
        {
            if (open)
                Dispatcher.BeginInvoke(DispatcherPriority.Input, new Action(() =>
                {
                    if (!IsDropDownOpen) return;
                    UIElement target = SelectedItem != null
                        ? ItemContainerGenerator.ContainerFromItem(SelectedItem) as UIElement
                        : null;
                    if (target == null)
                        target = ItemContainerGenerator.ContainerFromIndex(0) as UIElement;
                    target?.Focus();
                }));
            else if (IsKeyboardFocusWithin)
                Focus();
        }

        /// <summary>
        /// The path is resolved through a one-time binding, so it supports the same path syntax as
        /// DisplayMemberPath. If the path cannot be resolved, the result is the property's default,
        /// null.
        /// </summary>
        internal static object Evaluate(object item, string path)
        {
            if (item == null || string.IsNullOrEmpty(path)) return null;
            PathProbe probe = new PathProbe();
            BindingOperations.SetBinding(probe, PathProbe.ValueProperty, new Binding(path) { Source = item, Mode = BindingMode.OneTime });
            object value = probe.GetValue(PathProbe.ValueProperty);
            BindingOperations.ClearBinding(probe, PathProbe.ValueProperty);
            return value;
        }

        private sealed class PathProbe : DependencyObject
        {
            public static readonly DependencyProperty ValueProperty =
                DependencyProperty.Register("Value", typeof(object), typeof(PathProbe));
        }
    }

    /// <summary>
    /// One row of the list. Content is whatever the item view produces; Subtitle
    /// is the optional second line. Releasing the left button on the row, or
    /// pressing Enter or Space, chooses it in the enclosing McPicker.
    /// 
    /// Subtitle is settable on the row itself because that is how generated
    /// containers get it: McPicker.PrepareContainerForItemOverride reads the
    /// McPicker's SubtitleMemberPath (or McPickerItem.Subtitle) and puts it here.
    /// </summary>
    public class McPickerRow : ListBoxItem
    {
        public static readonly DependencyProperty SubtitleProperty = DependencyProperty.Register(
            "Subtitle", typeof(string), typeof(McPickerRow), new PropertyMetadata(null));

        public McPickerRow()
        {
            Style = ModernControls.StyleOf("Mc.PickerRow");
        }

        public string Subtitle { get => (string)GetValue(SubtitleProperty); set => SetValue(SubtitleProperty, value); }

        private McPicker ParentPicker => ItemsControl.ItemsControlFromItemContainer(this) as McPicker;

        protected override void OnMouseLeftButtonDown(MouseButtonEventArgs e)
        {
            // Don't let the list start a selection drag on press.
            e.Handled = true;
        }

        protected override void OnMouseLeftButtonUp(MouseButtonEventArgs e)
        {
            // Release works even when the press began elsewhere, because the release alone chooses
            // the row.
            base.OnMouseLeftButtonUp(e);
            ParentPicker?.Choose(this);
            e.Handled = true;
        }

        protected override void OnKeyDown(KeyEventArgs e)
        {
            // Enter and Space are taken before the base class sees them, so ListBoxItem does not
            // handle them as selection keys.
            if (e.Key == Key.Return || e.Key == Key.Space)
            {
                ParentPicker?.Choose(this);
                e.Handled = true;
                return;
            }
            base.OnKeyDown(e);
        }
    }

    /// <summary>
    /// The item shape used whenever a plain list is enough: a display string
    /// and a value (the text itself when none is given), with an optional
    /// subtitle. ToString returns the text.
    /// </summary>
    public sealed class McPickerItem
    {
        public McPickerItem(string text, object value = null, string subtitle = null)
        {
            Text = text;
            // A null value falls back to the text, so Value is null only when the text is also
            // null.
            Value = value ?? text;
            Subtitle = subtitle;
        }

        public string Text { get; }
        public object Value { get; }
        public string Subtitle { get; }

        public override string ToString() => Text;
    }
}
