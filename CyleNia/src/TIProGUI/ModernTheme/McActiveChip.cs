using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;

namespace CyleNia.TIProGUI.ModernTheme
{
    /// <summary>
    /// One entry in a list of things that are in play together. Content is
    /// whatever names it, Caption is what it means to whoever is looking at it,
    /// and the remove button raises Removed.
    /// 
    /// Entirely generic: what removing it does is the list's call, through a
    /// Removed handler.
    /// </summary>
    [TemplatePart(Name = "PART_Remove", Type = typeof(ButtonBase))]
    public class McActiveChip : ContentControl
    {
        public static readonly RoutedEvent RemovedEvent = EventManager.RegisterRoutedEvent(
            "Removed", RoutingStrategy.Bubble, typeof(RoutedEventHandler), typeof(McActiveChip));

        public static readonly DependencyProperty CaptionProperty = DependencyProperty.Register(
            "Caption", typeof(string), typeof(McActiveChip), new PropertyMetadata(null));

        private ButtonBase _remove;

        public McActiveChip()
        {
            // The style is set in code rather than through a default style key, so a Style set
            // later by the user replaces it completely.
            Style = ModernControls.StyleOf("Mc.ActiveChip");
        }

        /// <summary>
        /// Raised when the remove button is clicked, Delete or Backspace is pressed,
        /// or Remove is called. Removal itself is the list's business.
        /// </summary>
        public event RoutedEventHandler Removed
        {
            add    { AddHandler(RemovedEvent, value); }
            remove { RemoveHandler(RemovedEvent, value); }
        }

        public static void AddRemovedHandler(DependencyObject d, RoutedEventHandler handler)
        {
            if (d is UIElement ue) ue.AddHandler(RemovedEvent, handler);
        }

        public static void RemoveRemovedHandler(DependencyObject d, RoutedEventHandler handler)
        {
            if (d is UIElement ue) ue.RemoveHandler(RemovedEvent, handler);
        }

        public string Caption
        {
            get { return (string)GetValue(CaptionProperty); }
            set { SetValue(CaptionProperty, value); }
        }

        public override void OnApplyTemplate()
        {
            // A template can be applied more than once. Unhooking the old part first stops a
            // replaced button from raising Removed and keeps the handler from being attached
            // twice.
            if (_remove != null) _remove.Click -= Remove_Click;
            base.OnApplyTemplate();
            _remove = GetTemplateChild("PART_Remove") as ButtonBase;
            if (_remove != null) _remove.Click += Remove_Click;
        }

        private void Remove_Click(object sender, RoutedEventArgs e)
        {
            // The click is marked handled so it does not bubble on as a click to the chip's
            // container, such as a list that would select it.
            e.Handled = true;
            Remove();
        }

        public void Remove()
        {
            // The chip's own removal is not done here. It stays in place until a Removed handler
            // takes it out of its list.
            RaiseEvent(new RoutedEventArgs(RemovedEvent, this));
        }

        protected override void OnKeyDown(System.Windows.Input.KeyEventArgs e)
        {
            // Delete and Backspace work too, because keyboard has no X button to find.
            base.OnKeyDown(e);
            // Keys that the content or base class has already handled are left alone, so for
            // example Backspace inside an embedded text box keeps its usual meaning.
            if (!e.Handled && (e.Key == System.Windows.Input.Key.Delete || e.Key == System.Windows.Input.Key.Back))
            {
                Remove();
                e.Handled = true;
            }
        }
    }
}
