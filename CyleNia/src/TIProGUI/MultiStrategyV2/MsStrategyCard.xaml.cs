/*
 * Lets the user edit one strategy's name, on/off state, color and no-repeat time, writing each
 * change straight into the shown MsStrategy, while action buttons are passed up through
 * ActionRequested for the window to carry out. The swatches are built once in the constructor;
 * Show then checks the matching swatch, rebuilds the repeat pills and refreshes the notes. The
 * _filling flag is set while Show fills the controls, so the Checked and Changed handlers this
 * triggers do not write back into the strategy. The change handlers do nothing until Show has
 * given the card a strategy.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using CyleNia.TIProGUI.AlertV2;

namespace CyleNia.TIProGUI.MultiStrategyV2
{
    /// <summary>
    /// Everything about one strategy, opened by its name chip: which color its alerts show in, how
    /// long a symbol stays away after one, and the few things you can do with the strategy.
    /// </summary>
    public partial class MsStrategyCard : UserControl
    {
        private MsStrategy _strategy;

        public event Action Closed;

        /// <summary>
        /// The card's action buttons. The window carries them out; the card only passes on the
        /// strategy and the button's tag.
        /// </summary>
        public event Action<MsStrategy, string> ActionRequested;

        public MsStrategyCard()
        {
            InitializeComponent();
            // The swatches do not depend on any strategy, so they are built once here, and Show
            // only re-checks them.
            BuildSwatches();
        }

        /// <summary>The strategy this card is showing, or null before it has been shown.</summary>
        public MsStrategy Strategy
        {
            get { return _strategy; }
        }

        private bool _filling;

        private void BuildSwatches()
        {
            swatches.Children.Clear();
            // The same palette the picker above uses, so a color picked there is found here too.
            for (int i = 0; i < MsPalette.Colors.Count; i++)
                swatches.Children.Add(NewSwatch(MsBrushes.Solid(MsPalette.Colors[i]),
                    MsPalette.Colors[i], MsPalette.Names[i]));
            swatches.Children.Add(NewSwatch(MsBrushes.NoColor, System.Drawing.Color.Empty, "No color"));
        }

        private RadioButton NewSwatch(System.Windows.Media.Brush fill, System.Drawing.Color color, string name)
        {
            var button = new RadioButton
            {
                Style = (Style)FindResource("Mc.Swatch"),
                Background = fill,
                Tag = color,
                ToolTip = name,
                GroupName = "mscolor",
                Margin = new Thickness(0, 0, 0, 4)
            };
            // Checked also fires when Show sets IsChecked, which is why Swatch_Checked tests
            // _filling.
            button.Checked += Swatch_Checked;
            return button;
        }

        /// <summary>What this card shows for <paramref name="strategy"/> right now.</summary>
        public void Show(MsStrategy strategy)
        {
            _strategy = strategy;
            _filling = true;
            try
            {
                nameBox.Text = strategy.Name;
                chkOn.IsChecked = strategy.Enabled;

                // A swatch matches when the ARGB values are equal, so a named color and the same
                // value built from numbers both match. The No color swatch matches an empty
                // strategy color.
                foreach (var swatch in swatches.Children.OfType<RadioButton>())
                    swatch.IsChecked = ((System.Drawing.Color)swatch.Tag).ToArgb() == strategy.Color.ToArgb() ||
                                       (strategy.Color.IsEmpty && ((System.Drawing.Color)swatch.Tag).IsEmpty);

                // Unlike the swatches, the pills are rebuilt each time because AddPill reads
                // _strategy, which has to be set first.
                BuildRepeatPills();
            }
            finally
            {
                _filling = false;
            }
            UpdateNotes();
        }

        private void BuildRepeatPills()
        {
            repeatPills.Children.Clear();
            // The Repeats pill has a null tag and stands for a strategy with no RepeatMinutes
            // value.
            AddPill("Repeats", null);
            foreach (int minutes in AlertNoRepeat.Choices)
                AddPill(AlertNoRepeat.Label(minutes), minutes);
        }

        private void AddPill(string text, int? minutes)
        {
            var pill = new RadioButton
            {
                Content = text,
                Tag = minutes,
                GroupName = "msrepeat",
                Style = (Style)FindResource("Mc.PillSmall"),
                Margin = new Thickness(0, 0, 5, 5),
                IsChecked = _strategy.RepeatMinutes == minutes
            };
            // The handler is attached after IsChecked is set in the initializer, so building the
            // pills does not fire Pill_Checked.
            pill.Checked += Pill_Checked;
            repeatPills.Children.Add(pill);
        }

        private void UpdateNotes()
        {
            // The server's name comes first and the Config-derived name is the fallback;
            // CommitName uses the same rule, so the note and the saved label agree.
            string serverName = !string.IsNullOrWhiteSpace(_strategy.ServerName)
                ? _strategy.ServerName
                : MsStrategyConfig.NameOf(_strategy.Config);
            string from = string.IsNullOrEmpty(_strategy.Origin)
                ? ""
                : "Added from: " + _strategy.Origin + ". ";
            // The server-name note appears only when a custom Label is set and a server name
            // exists.
            nameNote.Text = from + (!string.IsNullOrEmpty(_strategy.Label) && serverName.Length > 0
                ? "Called " + serverName + " by the server. Clear the name to go back to it."
                : "The name is only for this window; the strategy itself is not renamed.");

            // Example: 0 shows each symbol once, 30 holds a symbol back for 30 minutes, and no
            // value shows every alert.
            repeatNote.Text = _strategy.RepeatMinutes.HasValue
                ? _strategy.RepeatMinutes.Value == 0
                    ? "Each symbol is shown once, then never again by this strategy."
                    : "A symbol this strategy has shown is left out until " +
                      _strategy.RepeatMinutes.Value + " minutes have passed."
                : "Every alert of this strategy is shown.";
        }

        private void NameBox_KeyDown(object sender, System.Windows.Input.KeyEventArgs e)
        {
            if (e.Key != System.Windows.Input.Key.Return) return;
            e.Handled = true;      // Enter must not also take the whole window.
            CommitName();
        }

        private void NameBox_LostFocus(object sender, RoutedEventArgs e)
        {
            CommitName();
        }

        private void CommitName()
        {
            if (_strategy == null || _filling) return;
            string text = (nameBox.Text ?? "").Trim();
            string serverName = !string.IsNullOrWhiteSpace(_strategy.ServerName)
                ? _strategy.ServerName
                : MsStrategyConfig.NameOf(_strategy.Config);
            // Clearing the box, or typing the server name back in, stores a null Label instead of
            // a copy of the name, so the strategy goes back to its server name.
            _strategy.Label = text.Length == 0 || text == serverName ? null : text;
            UpdateNotes();
        }

        private void On_Changed(object sender, RoutedEventArgs e)
        {
            if (_strategy == null || _filling) return;
            _strategy.Enabled = chkOn.IsChecked == true;
        }

        private void Swatch_Checked(object sender, RoutedEventArgs e)
        {
            if (_strategy == null || _filling) return;
            _strategy.Color = (System.Drawing.Color)((RadioButton)sender).Tag;
        }

        private void Pill_Checked(object sender, RoutedEventArgs e)
        {
            if (_strategy == null || _filling) return;
            // The tag holds a boxed int or null, and both unbox to int?. The Repeats pill
            // therefore clears RepeatMinutes.
            _strategy.RepeatMinutes = (int?)((RadioButton)sender).Tag;
            UpdateNotes();
        }

        private void Action_Click(object sender, RoutedEventArgs e)
        {
            ActionRequested?.Invoke(_strategy, (string)((FrameworkElement)sender).Tag);
        }

        private void Close_Click(object sender, RoutedEventArgs e)
        {
            // Commits first, so a name that was typed but not yet committed by Enter or by losing
            // focus is kept.
            CommitName();
            Closed?.Invoke();
        }
    }
}
