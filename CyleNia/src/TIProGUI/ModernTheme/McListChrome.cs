using System;
using System.Windows;
using System.Windows.Controls;

namespace CyleNia.TIProGUI.ModernTheme
{
    /// Attached hint text for the list boxes: an explanation for the option
    /// it belongs to.
    public static class McHint
    {
        /// <summary>
        /// The default is an empty string, so GetText returns "" rather than null on an element
        /// never set.
        /// </summary>
        public static readonly DependencyProperty TextProperty =
            DependencyProperty.RegisterAttached("Text", typeof(string), typeof(McHint),
                new PropertyMetadata(""));

        public static string GetText(DependencyObject o) { return (string)o.GetValue(TextProperty); }
        public static void SetText(DependencyObject o, string value) { o.SetValue(TextProperty, value); }
    }

    /// Raised after a drag changes where an item sits.
    public sealed class McReorderedEventArgs : RoutedEventArgs
    {
        public int From { get; }
        public int To { get; }

        /// <summary>
        /// Registered against McListReorder.ReorderedEvent, so handlers of that event receive these
        /// arguments.
        /// </summary>
        public McReorderedEventArgs(int from, int to) : base(McListReorder.ReorderedEvent)
        {
            From = from;
            To = to;
        }

        /// <summary>
        /// Calls the handler directly with the typed arguments instead of through a dynamic invoke.
        /// </summary>
        protected override void InvokeEventHandler(Delegate genericHandler, object genericTarget)
        {
            ((McReorderedEventHandler)genericHandler)(genericTarget, this);
        }
    }
}
