using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;

namespace CyleNia.TIProGUI.ModernTheme
{
    /// A single-line search field with a watermark and a clear button.
    ///
    /// The template's clear button, when present, empties the box in one press
    /// and leaves the caret in it; Escape does the same.
    [TemplatePart(Name = "PART_Clear", Type = typeof(ButtonBase))]
    public class McSearchBox : TextBox
    {
        public McSearchBox()
        {
            // Pinned to its own key, not to the type it resolves as - derived
            // from TextBox, whose TargetType is TextBox, the same one any stray
            // TextBox anywhere in the tree would be rerouted to.
            Style = ModernControls.StyleOf("Mc.SearchBox");
        }

        /// The muted prompt the empty box shows behind the caret.
        public static readonly DependencyProperty WatermarkProperty =
            DependencyProperty.Register("Watermark", typeof(string), typeof(McSearchBox), new PropertyMetadata("Search"));

        public string Watermark
        {
            get { return (string)GetValue(WatermarkProperty); }
            set { SetValue(WatermarkProperty, value); }
        }

        /// Raised once the box has been wiped back to empty in one gesture.
        public static readonly RoutedEvent ClearedEvent =
            EventManager.RegisterRoutedEvent("Cleared", RoutingStrategy.Bubble, typeof(RoutedEventHandler), typeof(McSearchBox));

        public event RoutedEventHandler Cleared
        {
            add { AddHandler(ClearedEvent, value); }
            remove { RemoveHandler(ClearedEvent, value); }
        }

        private ButtonBase _clear;

        public override void OnApplyTemplate()
        {
            // Unhook the old template's button, so a re-templated box neither keeps the stale part
            // nor handles a click twice.
            if (_clear != null)
                _clear.Click -= Clear_Click;

            base.OnApplyTemplate();
            // If the part is missing or not a ButtonBase, there is simply no clear button.
            _clear = GetTemplateChild("PART_Clear") as ButtonBase;

            if (_clear != null)
                _clear.Click += Clear_Click;
        }

        private void Clear_Click(object sender, RoutedEventArgs e)
        {
            e.Handled = true;   // The press is for this box, not for beneath it.
            ClearSearch();
            // Focus comes after clearing, so the caret is left in the now-empty box.
            Focus();
        }

        /// Empties the box and raises Cleared; does nothing when it is already empty.
        public void ClearSearch()
        {
            // No Cleared event is raised when there is nothing to wipe.
            if (string.IsNullOrEmpty(Text))
                return;
            Text = "";
            RaiseEvent(new RoutedEventArgs(ClearedEvent, this));
        }

        protected override void OnPreviewKeyDown(KeyEventArgs e)
        {
            // Escape in an empty box is not handled here, so it goes on to the base class and
            // outer handlers.
            if (e.Key == Key.Escape && !string.IsNullOrEmpty(Text))
            {
                ClearSearch();
                e.Handled = true;
                return;
            }
            base.OnPreviewKeyDown(e);
        }
    }
}
