/*
 * Builds the WPF panel that edits Holly pop-up preferences in place: a check box for on and off,
 * one radio pill per interval, a note and a Done button. Each control writes straight into
 * context.Prefs and saves at once, so Done only calls close and nothing is held back for a cancel.
 */
using System.Linq;
using System.Windows;
using System.Windows.Controls;

namespace CyleNia.TIProGUI.Messaging.Holly
{
    /// <summary>The Holly pop-ups card: on/off and how often the "since P/L" update shows.</summary>
    public static class HollyMessageSettingsCard
    {
        public const string Heading = "Holly pop-ups";
        public const string SwitchText = "Tell me when Holly gets in or out";
        public const string IntervalText = "P/L update every";
        public const string Note = "Pop-ups only show when Holly AI Signals is not on your screen.";

        public static FrameworkElement Make(IMessageContext context, System.Action close)
        {
            var p = context.Prefs;
            var panel = new StackPanel();
            var heading = new TextBlock
            {
                Text = Heading,
                FontSize = 14,
                FontWeight = FontWeights.SemiBold,
                Margin = new Thickness(0, 0, 0, 8),
            };
            // Brushes and styles are set by resource key as dynamic references, so they follow
            // whichever resource dictionary is loaded.
            heading.SetResourceReference(TextBlock.ForegroundProperty, "TextBrush");
            panel.Children.Add(heading);
            var on = new CheckBox
            {
                Content = SwitchText,
                IsChecked = p.On,
                Focusable = false,
                Margin = new Thickness(0, 0, 0, 10),
            };
            on.SetResourceReference(FrameworkElement.StyleProperty, "Mc.Check");
            panel.Children.Add(on);
            var interval = new TextBlock
            {
                Text = IntervalText,
                FontSize = 12,
                Margin = new Thickness(0, 0, 0, 4),
            };
            interval.SetResourceReference(TextBlock.ForegroundProperty, "TextMutedBrush");
            panel.Children.Add(interval);
            var pills = new WrapPanel { Margin = new Thickness(0, 0, 0, 10) };
            int current = HollyMessageRules.IntervalOf(p);
            // The current interval is merged in, de-duplicated and sorted, so a saved value
            // outside IntervalChoices still gets a checked pill. Example: if the choices were 5,
            // 15 and 30 and current were 10, the pills would be 5, 10, 15, 30.
            foreach (int n in HollyMessageRules.IntervalChoices.Concat(new[] { current }).Distinct().OrderBy(n => n))
            {
                int chosen = n;
                // Pills start disabled when pop-ups are off; the check box handler enables them
                // again.
                var radio = new RadioButton
                {
                    Content = n + " min",
                    GroupName = "HollyInterval",
                    IsChecked = n == current,
                    Focusable = false,
                    Margin = new Thickness(0, 0, 4, 4),
                    IsEnabled = p.On,
                };
                radio.SetResourceReference(FrameworkElement.StyleProperty, "Mc.PillSmall");
                // Attached after IsChecked is set, so building the card neither writes nor saves
                // the preference.
                radio.Checked += (s, e) =>
                {
                    context.Prefs.SetOption("intervalMin", chosen);
                    context.SavePrefs();
                };
                pills.Children.Add(radio);
            }
            panel.Children.Add(pills);
            // Handled on Click, which the initial IsChecked assignment does not raise; each toggle
            // enables or disables every pill to match, then saves.
            on.Click += (s, e) =>
            {
                context.Prefs.On = on.IsChecked == true;
                foreach (UIElement child in pills.Children)
                    child.IsEnabled = context.Prefs.On;
                context.SavePrefs();
            };
            var note = new TextBlock
            {
                Text = Note,
                FontSize = 11.5,
                TextWrapping = TextWrapping.Wrap,
                Margin = new Thickness(0, 0, 0, 10),
            };
            note.SetResourceReference(TextBlock.ForegroundProperty, "TextMutedBrush");
            panel.Children.Add(note);
            var done = new Button
            {
                Content = "Done",
                HorizontalAlignment = HorizontalAlignment.Right,
                Focusable = false,
                IsDefault = true,
            };
            done.SetResourceReference(FrameworkElement.StyleProperty, "Mc.PrimaryButton");
            // Preferences are already saved by the control handlers, so Done only closes.
            done.Click += (s, e) => close();
            panel.Children.Add(done);
            return panel;
        }
    }
}
