/*
 * Stacks two text blocks, the time above a smaller date, and keeps them filled from two string
 * dependency properties through one shared change callback, so the properties can be bound or set
 * in any order.
 */
using System.Windows;
using System.Windows.Controls;

namespace CyleNia.TIProGUI.PriceAlertsV2
{
    /// <summary>
    /// A time with its date under it, dimmer, for the grid's "time first" column.
    /// </summary>
    public sealed class PriceAlertTimeDateText : StackPanel
    {
        public static readonly DependencyProperty TimeProperty = DependencyProperty.Register(
            "Time", typeof(string), typeof(PriceAlertTimeDateText), new PropertyMetadata("", Changed));

        public static readonly DependencyProperty DateProperty = DependencyProperty.Register(
            "Date", typeof(string), typeof(PriceAlertTimeDateText), new PropertyMetadata("", Changed));

        private readonly TextBlock _time = new TextBlock();
        private readonly TextBlock _date = new TextBlock { FontSize = 10 };

        public PriceAlertTimeDateText()
        {
            // A resource reference, unlike a one-time lookup, follows the brush if the resource is
            // replaced, for example on a theme change.
            _date.SetResourceReference(TextBlock.ForegroundProperty, "TextDimBrush");
            // Added in this order so the time sits above the date in the panel's default vertical
            // stacking.
            Children.Add(_time);
            Children.Add(_date);
        }

        public string Time
        {
            get { return (string)GetValue(TimeProperty); }
            set { SetValue(TimeProperty, value); }
        }

        public string Date
        {
            get { return (string)GetValue(DateProperty); }
            set { SetValue(DateProperty, value); }
        }

        /// <summary>
        /// Reads both properties, not just the changed one, so a change to either refreshes both
        /// blocks; a null value shows as empty.
        /// </summary>
        private static void Changed(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            PriceAlertTimeDateText text = (PriceAlertTimeDateText)d;
            text._time.Text = text.Time ?? "";
            text._date.Text = text.Date ?? "";
            // A row with no date shows the time alone.
            text._date.Visibility = string.IsNullOrEmpty(text.Date) ? Visibility.Collapsed : Visibility.Visible;
        }
    }
}
