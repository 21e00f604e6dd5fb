using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using CyleNia.TIProGUI.ModernTheme;

namespace CyleNia.TIProGUI.EocV2
{
    /// <summary>
    /// Entry for the little card the Filter button opens: seven limit
    /// boxes (any box left blank stays open) and the name box.
    /// </summary>
    public partial class EocFiltersCard : UserControl
    {
        private readonly TextBox[] _limits;

        public EocFiltersCard()
        {
            InitializeComponent();
            // The order here is the order ClearLimits empties; the name box is left out on purpose
            // so Clear limits keeps the name.
            _limits = new[] { minPrice, maxPrice, minVolume, minAverage, minPercent, minRange, maxRange };
            foreach (var box in _limits)
                SelectAllOnFocus(box);
            SelectAllOnFocus(nameBox);
        }

        /// <summary>Apply, with the limits and the name that travel together.
        /// The name is null when its box was left blank.</summary>
        public event Action<EocFilters, string> Applied;

        /// <summary>Raised on Cancel and after Apply.</summary>
        public event Action Closed;

        /// <param name="current">The window's live limits, shown in the
        /// boxes.</param>
        /// <param name="name">The window's current title; the box opens on
        /// it, so Apply without touching the name keeps it.</param>
        /// <param name="defaultName">What the title falls back to when left
        /// blank; also the box's placeholder.
        /// </param>
        /// <param name="showRange">False hides the two range boxes and their
        /// label.</param>
        public void Show(EocFilters current, string name, string defaultName, bool showRange)
        {
            note.Text = "Show only the signals that meet every limit that is filled in; leave a box empty for no limit. "
                + "The name shows in the title bar and on a dock tab; leave it empty to go back to \"" + defaultName + "\".";
            // The placeholder shows the default name whenever the box is empty, matching what
            // Apply with a blank name falls back to.
            McHint.SetText(nameBox, defaultName);
            // A null name opens the box empty, so the placeholder shows.
            nameBox.Text = name ?? "";
            minPrice.Text = EocFilters.Show(current.MinPrice);
            maxPrice.Text = EocFilters.Show(current.MaxPrice);
            minVolume.Text = EocFilters.Show(current.MinVolumeToday);
            minAverage.Text = EocFilters.Show(current.MinAverageDailyVolume);
            minPercent.Text = EocFilters.Show(current.MinVolumePercent);
            minRange.Text = EocFilters.Show(current.MinPositionInRange);
            maxRange.Text = EocFilters.Show(current.MaxPositionInRange);
            // Hiding the range boxes does not clear them; whatever they hold still goes into
            // ReadLimits on Apply.
            var rangeVis = showRange ? Visibility.Visible : Visibility.Collapsed;
            rangeLabel.Visibility = rangeVis;
            minRange.Visibility = rangeVis;
            maxRange.Visibility = rangeVis;
            // Focus the first box with its contents selected once the card is laid out.
            Dispatcher.BeginInvoke(new Action(() => { minPrice.Focus(); minPrice.SelectAll(); }),
                System.Windows.Threading.DispatcherPriority.Background);
        }

        /// <summary>The boxes as typed, for the window to remember.</summary>
        public EocFilters ReadLimits()
        {
            return new EocFilters
            {
                MinPrice = EocFilters.Parse(minPrice.Text),
                MaxPrice = EocFilters.Parse(maxPrice.Text),
                MinVolumeToday = EocFilters.Parse(minVolume.Text),
                MinAverageDailyVolume = EocFilters.Parse(minAverage.Text),
                MinVolumePercent = EocFilters.Parse(minPercent.Text),
                MinPositionInRange = EocFilters.Parse(minRange.Text),
                MaxPositionInRange = EocFilters.Parse(maxRange.Text),
            };
        }

        /// <summary>The name as typed: null when the box is blank, trimmed
        /// otherwise.</summary>
        public string ReadName()
        {
            // Whitespace-only input counts as blank and yields null, e.g. "  " gives null and "
            // Tech " gives "Tech".
            var text = (nameBox.Text ?? "").Trim();
            return text.Length == 0 ? null : text;
        }

        /// <summary>Every box selects its whole contents when the caret lands
        /// in it. A click into a box that already holds the caret is left
        /// alone, so text can still be selected where it sits.</summary>
        private static void SelectAllOnFocus(TextBox box)
        {
            box.GotKeyboardFocus += (s, e) => box.SelectAll();
            box.PreviewMouseLeftButtonDown += (s, e) =>
            {
                // A click into a box that already has the caret goes through untouched, so
                // dragging to select still works.
                if (box.IsKeyboardFocusWithin) return;
                // Swallowing the first click stops the mouse from placing the caret and undoing
                // the SelectAll that GotKeyboardFocus does.
                e.Handled = true;
                box.Focus();
            };
        }

        /// <summary>Enter in any box applies.</summary>
        private void Field_KeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key != Key.Return) return;
            // Marking Enter handled keeps it from reaching any default button or parent handler a
            // second time.
            e.Handled = true;
            Apply_Click(sender, e);
        }

        private void Apply_Click(object sender, RoutedEventArgs e)
        {
            // Applied is raised before Closed, so listeners read the limits while the card is
            // still up.
            Applied?.Invoke(ReadLimits(), ReadName());
            Closed?.Invoke();
        }

        private void ClearLimits_Click(object sender, RoutedEventArgs e)
        {
            foreach (var box in _limits) box.Text = "";
        }

        private void Cancel_Click(object sender, RoutedEventArgs e)
        {
            Closed?.Invoke();
        }
    }
}
