using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;

namespace CyleNia.TIProGUI.MarketExplorerV2 {
    public partial class MeColumnsCard : UserControl {

        private readonly MeWindowSpec _spec;

        /// <summary>True while the "show all" loop is updating the checkboxes.</summary>
        private bool _batch;

        public MeColumnsCard(MeWindowSpec spec) {
            _spec = spec ?? throw new ArgumentNullException(nameof(spec));
            InitializeComponent();
            Build();
        }

        /// <summary>One per grid column, date first in its slot.</summary>
        public System.Collections.Generic.IReadOnlyList<MeColumnChoice> Choices => _choices;
        private readonly System.Collections.Generic.List<MeColumnChoice> _choices
            = new System.Collections.Generic.List<MeColumnChoice>();

        /// <summary>A choice was ticked or unticked - update the grid.</summary>
        public event Action Changed;

        /// <summary>The user is done with the list.</summary>
        public event Action Closed;

        // ----------------------------------------------------------------
        //  Building
        // ----------------------------------------------------------------

        private void Build() {
            _choices.Clear();

            // The date choice is always first and writes to the spec's ShowDate rather than a
            // column entry.
            _choices.Add(new MeColumnChoice(_spec.DateName, "Start of the bar",
                _spec.ShowDate, shown => { _spec.ShowDate = shown; Notify(); }));

            foreach (var spec in _spec.Columns) {
                // Each closure must capture its own column; the callback runs long after the loop
                // ends.
                var s = spec; // local copy for the closure
                string name = string.IsNullOrWhiteSpace(s.Column.DisplayName)
                    ? MeColumnMap.HeadingOf(s.Column) : s.Column.DisplayName.Trim();
                string detail = MeColumnMap.HeadingOf(s.Column);
                // The detail line is blank when the heading equals the shown name, so it is not
                // printed twice.
                _choices.Add(new MeColumnChoice(name,
                    detail != name ? detail : "",
                    s.Visible, shown => { s.Visible = shown; Notify(); }));
            }

            choices.ItemsSource = _choices;
            UpdateStatus();
        }

        private void Notify() {
            UpdateStatus();
            if (!_batch) Changed?.Invoke();
        }

        private void UpdateStatus() {
            int shown = _choices.Count(c => c.Visible), total = _choices.Count;
            status.Text = shown + " of " + total + " showing";
            // With every column showing there is nothing to restore, so the button is disabled.
            btnAll.IsEnabled = shown < total;
        }

        // ----------------------------------------------------------------
        //  Show all
        // ----------------------------------------------------------------

        /// <summary>
        /// Make every hidden column visible - including the date.
        /// <para>
        /// This is only ever ticking boxes back on. It never hides anything, so
        /// it cannot empty the window.
        /// </para>
        /// <para>
        /// Done as one pass with a single change notification, not one per column.
        /// </para>
        /// </summary>
        private void ShowAll_Click(object sender, RoutedEventArgs e) => ShowAll();

        public void ShowAll() {
            // Snapshot first: setting Visible runs callbacks that touch the list's state, so the
            // hidden set is fixed before any change.
            var hidden = _choices.Where(c => !c.Visible).ToList();
            if (hidden.Count == 0) return;

            // While set, each setter callback still refreshes the status line but skips Changed,
            // so the grid gets one refresh for the whole pass instead of one per column.
            _batch = true;
            try {
                foreach (var c in hidden) c.Visible = true;
            } finally {
                // Cleared in finally so a throwing callback cannot leave the card silent for every
                // later tick.
                _batch = false;
            }
            // Raised only after the flag is cleared, and only when something was hidden; an
            // all-visible list returns early with no event.
            Changed?.Invoke();
        }

        private void Close_Click(object sender, RoutedEventArgs e) => Closed?.Invoke();
    }
}
