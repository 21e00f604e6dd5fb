/*
 * Shows a bound list of strategies in a WPF control and turns the user's clicks and drags on it
 * into events that the host window handles. SetStrategies hooks the given collection and each of
 * its items, so adding, removing or re-enabling a strategy reruns Refresh, which updates the count
 * text, the empty panel and the Remove all button. The row style radio buttons and the strategy
 * column checkbox can be set from code through properties that raise a guard flag while they run.
 * That flag keeps code-driven changes from raising the events meant for user choices. Dragging the
 * edge grip resizes the control within fixed bounds, and the final width is reported only when the
 * drag ends.
 */
using System;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;

namespace CyleNia.TIProGUI.MultiStrategyV2
{
    /// <summary>The strategy list beside an alert window: a dark strip down the edge
    /// of the window.</summary>
    public partial class MsBankView : UserControl
    {
        /// <summary>The default width is in the xaml; these bound what dragging the
        /// grip can ask for, so the panel never takes the window over and cannot
        /// be dragged away entirely.</summary>
        public const double MinPanelWidth = 220;
        public const double MaxPanelWidth = 520;

        /// <summary>
        /// The collection now shown, kept so that SetStrategies can unhook it and its items before
        /// switching to another one.
        /// </summary>
        private ObservableCollection<MsStrategy> _strategies;
        /// <summary>
        /// These two flags are true only while the RowStyle and StrategyColumnShown setters run, so
        /// the Checked and Changed handlers can tell a setter's change from a user's click.
        /// </summary>
        private bool _settingStyle;
        private bool _settingColumn;

        public MsBankView()
        {
            InitializeComponent();
            // Going through the setter means the guard flag is up, so choosing the starting style
            // raises no RowStyleChosen.
            RowStyle = MsRowStyle.WholeRow;
        }

        /// <summary>
        /// A null collection is allowed: the list empties and Refresh then shows the empty panel.
        /// </summary>
        public void SetStrategies(ObservableCollection<MsStrategy> strategies)
        {
            if (_strategies != null)
            {
                _strategies.CollectionChanged -= OnStrategiesChanged;
                // Each old item is unhooked too, otherwise Enabled changes on strategies no longer
                // shown would keep refreshing this view.
                foreach (var s in _strategies) s.PropertyChanged -= OnStrategyChanged;
            }
            _strategies = strategies;
            list.ItemsSource = strategies;
            if (_strategies != null)
            {
                _strategies.CollectionChanged += OnStrategiesChanged;
                foreach (var s in _strategies) s.PropertyChanged += OnStrategyChanged;
            }
            // Refresh runs once here because swapping the collection raises no change event of its
            // own.
            Refresh();
        }

        private void OnStrategiesChanged(object sender, NotifyCollectionChangedEventArgs e)
        {
            // Removed items are unhooked and added ones hooked, so exactly the current items
            // report Enabled changes.
            if (e.OldItems != null)
                foreach (MsStrategy s in e.OldItems) s.PropertyChanged -= OnStrategyChanged;
            if (e.NewItems != null)
                foreach (MsStrategy s in e.NewItems) s.PropertyChanged += OnStrategyChanged;
            // A Reset carries no item lists, so every current item is unhooked and then hooked
            // again; unhooking first keeps any item from getting a second subscription.
            if (e.Action == NotifyCollectionChangedAction.Reset && _strategies != null)
                foreach (var s in _strategies) { s.PropertyChanged -= OnStrategyChanged; s.PropertyChanged += OnStrategyChanged; }
            Refresh();
        }

        private void OnStrategyChanged(object sender, PropertyChangedEventArgs e)
        {
            // Only Enabled affects what Refresh shows, so other property changes are ignored.
            if (e.PropertyName == nameof(MsStrategy.Enabled)) Refresh();
        }

        private void Refresh()
        {
            int total = _strategies == null ? 0 : _strategies.Count;
            int on = 0;
            if (_strategies != null) foreach (var s in _strategies) if (s.Enabled) on++;
            // With 5 strategies and 3 enabled this reads "3 of 5 on"; with all 5 enabled it reads
            // "5"; with none listed it is blank.
            txtCount.Text = total == 0 ? "" : on == total ? total.ToString() : on + " of " + total + " on";
            emptyPanel.Visibility = total == 0 ? Visibility.Visible : Visibility.Collapsed;
            listScroll.Visibility = total == 0 ? Visibility.Collapsed : Visibility.Visible;
            btnRemoveAll.IsEnabled = total > 0;
        }

        // ---- row style ------------------------------------------------

        /// <summary>How the listed strategies are colored in the alerts below.</summary>
        public MsRowStyle RowStyle
        {
            get
            {
                // The style is read back from the radio buttons; if neither None nor BarOnly is
                // checked, it is WholeRow.
                if (styleNone.IsChecked == true) return MsRowStyle.None;
                if (styleBar.IsChecked == true)  return MsRowStyle.BarOnly;
                return MsRowStyle.WholeRow;
            }
            set
            {
                // Setting IsChecked below fires RowStyle_Checked, which sees this flag and stays
                // quiet; the finally clears the flag even if setting fails.
                _settingStyle = true;
                try
                {
                    switch (value)
                    {
                        case MsRowStyle.None:    styleNone.IsChecked = true;  break;
                        case MsRowStyle.BarOnly: styleBar.IsChecked = true;   break;
                        // Any value other than None or BarOnly selects the whole row button.
                        default:                 styleWhole.IsChecked = true; break;
                    }
                }
                finally { _settingStyle = false; }
            }
        }

        private void RowStyle_Checked(object sender, RoutedEventArgs e)
        {
            // Checks made by the setter are skipped; for a user's check, the style reported is the
            // one read back from the buttons.
            if (_settingStyle) return;
            RowStyleChosen?.Invoke(RowStyle);
        }

        public event Action<MsRowStyle> RowStyleChosen;

        /// <summary>Setting this does not count as the user choosing it.</summary>
        public bool StrategyColumnShown
        {
            get { return chkStrategyColumn.IsChecked == true; }
            set
            {
                _settingColumn = true;
                try { chkStrategyColumn.IsChecked = value; }
                finally { _settingColumn = false; }
            }
        }

        private void StrategyColumn_Changed(object sender, RoutedEventArgs e)
        {
            // The field check guards against the handler running while the xaml is still loading,
            // before chkStrategyColumn has been assigned.
            if (_settingColumn || chkStrategyColumn == null) return;
            StrategyColumnToggled?.Invoke(StrategyColumnShown);
        }

        public event Action<bool> StrategyColumnToggled;

        // ---- gestures -------------------------------------------------

        private void Add_Click(object sender, RoutedEventArgs e)
            => AddRequested?.Invoke("windows");

        /// <summary>The empty panel's buttons each name their way to add in their Tag.</summary>
        private void AddWays_Click(object sender, RoutedEventArgs e)
            => AddRequested?.Invoke((string)((FrameworkElement)sender).Tag);

        public event Action<string> AddRequested;

        /// <summary>The action named in the Tag of a button on a drawn row.</summary>
        private void RowAction_Click(object sender, RoutedEventArgs e)
        {
            var element = (FrameworkElement)sender;
            // The row's DataContext is its strategy; a button whose context is anything else
            // raises nothing.
            if (element.DataContext is MsStrategy strategy)
                StrategyAction?.Invoke(strategy, (string)element.Tag);
        }

        /// <summary>Clicking a row's color swatch asks for a new color.</summary>
        private void ColorBar_Click(object sender, MouseButtonEventArgs e)
        {
            var strategy = (sender as FrameworkElement)?.DataContext as MsStrategy;
            if (strategy == null) return;
            // The click is marked handled only when it hit a strategy's swatch, so it does not go
            // on to the row beneath.
            e.Handled = true;
            StrategyAction?.Invoke(strategy, "color");
        }

        public event Action<MsStrategy, string> StrategyAction;

        private void CollaborateAll_Click(object sender, RoutedEventArgs e)
            => CollaborateAllRequested?.Invoke();

        public event Action CollaborateAllRequested;

        private void RemoveAll_Click(object sender, RoutedEventArgs e)
            => RemoveAllRequested?.Invoke();

        public event Action RemoveAllRequested;

        private void Collapse_Click(object sender, RoutedEventArgs e)
            => CollapseRequested?.Invoke();

        public event Action CollapseRequested;

        // ---- resizing -------------------------------------------------

        private void Edge_DragDelta(object sender, DragDeltaEventArgs e)
        {
            // For example, a width of 500 dragged +40 clamps to 520, and a width of 230 dragged
            // -30 clamps to 220.
            Width = Math.Max(MinPanelWidth, Math.Min(MaxPanelWidth, Width + e.HorizontalChange));
        }

        private void Edge_DragCompleted(object sender, DragCompletedEventArgs e)
        {
            // The width is reported once, at the end of the drag, not on every move.
            PanelWidthChanged?.Invoke(Width);
        }

        /// <summary>Fires when the dragged grip lets go, with the width it settled on,
        /// so the window can remember it for next time.</summary>
        public event Action<double> PanelWidthChanged;
    }
}
