/*
 * A WPF card that lists Market Explorer windows in expandable groups with a search box, and
 * reports a pick through Chosen, closing through Closed and a refresh request through
 * RefreshRequested. The host calls ShowLoading, then ShowCatalog or ShowProblem; ShowCatalog
 * rebuilds the rows from the catalogue, the set of open groups, the search text and the current
 * window id through MeWindowRows.Build. Clicks, Enter and the arrow keys all go through Activate
 * or Toggle, which either flip a group open or closed and rebuild, or raise Chosen for a window
 * row. Say swaps the list for a message whenever there is nothing to list.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Input;
using CyleNia.TIProGUI.ModernTheme;
using ListBoxItem = System.Windows.Controls.ListBoxItem;
using UserControl = System.Windows.Controls.UserControl;

namespace CyleNia.TIProGUI.MarketExplorerV2
{
    /// <summary>Indents a row by the number the converter is given.</summary>
    public sealed class IndentConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            // A null or non-double value gives no indent at all.
            double d = value is double ? (double)value : 0;
            return new Thickness(d, 0, 0, 0);
        }

        public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            throw new NotSupportedException();
        }
    }

    /// <summary>
    /// The window chooser as a card.
    ///
    /// Groups expand and collapse rather than sitting on tabs, and the open groups are kept by their key, so they survive a
    /// rebuild.  The window in use is marked and selected.
    /// </summary>
    public partial class MeWindowsCard : UserControl
    {
        private readonly ObservableCollection<MeCardRow> _rows = new ObservableCollection<MeCardRow>();
        private MeWindowCatalog _catalog = MeWindowCatalog.Empty;
        private int _currentId;
        /// <summary>
        /// Stays null until the first toggle, when it is seeded from MeWindowRows.DefaultOpen. That
        /// way, the first click flips one group relative to the defaults instead of starting from
        /// an empty set.
        /// </summary>
        private HashSet<string> _open;
        private string _guideLink = "";

        public MeWindowsCard()
        {
            InitializeComponent();
            list.ItemsSource = _rows;
            // The search box takes focus on load, so typing filters straight away.
            Loaded += delegate { search.Focus(); };
        }

        public event Action<MeWindowEntry> Chosen;
        public event Action Closed;
        public event Action RefreshRequested;

        /// <summary>The evidence page behind the info glyph.  Empty or not a web address: the glyph is not shown at all.</summary>
        public string GuideLink
        {
            get { return _guideLink; }
            set
            {
                // A value that is not an http or https address is stored as "", which hides the
                // glyph. TryOpen does nothing with "".
                _guideLink = MeText.WebAddress(value) ?? "";
                guide.Visibility = _guideLink.Length == 0 ? Visibility.Collapsed : Visibility.Visible;
            }
        }

        /// <summary>Opens the info glyph's address.  Null: the system browser.</summary>
        public Action<string> Opener { get; set; }
        public string GuideText { get { return guide.Text; } set { guide.Text = string.IsNullOrWhiteSpace(value) ? "Market Explorer User Guide" : value; } }

        /// <summary>The rows as they are drawn.  Exposed for tests: what the card will offer can be checked without a screen.</summary>
        public IReadOnlyList<MeCardRow> Rows { get { return _rows; } }
        public string SearchText { get { return search.Text; } set { search.Text = value ?? ""; } }
        public string StatusText { get { return status.Text; } }
        public string MessageText { get { return message.Visibility == Visibility.Visible ? message.Text : ""; } }

        public void FocusSearch() { search.Focus(); }

        public void ShowLoading(string text = "Fetching the list of windows…")
        {
            _catalog = MeWindowCatalog.Empty;
            _rows.Clear();
            Say(text);
            status.Text = "";
            // Refresh stays off while the fetch runs. ShowCatalog and ShowProblem both turn it
            // back on, so the user can try again.
            btnRefresh.IsEnabled = false;
        }

        /// <summary>What the catalogue shows, with <paramref name="currentId"/> marked as the one in use.</summary>
        public void ShowCatalog(MeWindowCatalog catalog, int currentId)
        {
            // A null catalogue counts as empty, which makes FillCore show the "no windows"
            // message.
            _catalog = catalog ?? MeWindowCatalog.Empty;
            _currentId = currentId;
            btnRefresh.IsEnabled = true;
            Refill();
        }

        public void ShowProblem(string text)
        {
            _catalog = MeWindowCatalog.Empty;
            _rows.Clear();
            Say(string.IsNullOrWhiteSpace(text) ? "Your account has no Market Explorer windows to choose from." : text);
            status.Text = "";
            btnRefresh.IsEnabled = true;
        }

        private void Say(string text)
        {
            message.Text = text;
            message.Visibility = Visibility.Visible;
            list.Visibility = Visibility.Collapsed;
        }

        /// <summary>
        /// Set while a rebuild runs, so Search_TextChanged does not start a second, nested Refill.
        /// The finally block clears it even if the rebuild throws.
        /// </summary>
        private bool _filling;

        private void Refill()
        {
            _filling = true;
            try { FillCore(); }
            finally { _filling = false; }
        }

        private void FillCore()
        {
            if (_catalog.IsEmpty)
            {
                _rows.Clear();
                Say("Your account has no Market Explorer windows to choose from.");
                status.Text = "";
                return;
            }
            bool searching = !string.IsNullOrWhiteSpace(search.Text);
            // The selected window's id is kept before the rows are cleared, because clearing drops
            // the selection. It is restored by id further down.
            object remembered = (list.SelectedItem as MeCardRow)?.Entry?.Id;
            var shown = MeWindowRows.Build(_catalog, _open, search.Text, _currentId);
            _rows.Clear();
            foreach (var r in shown) _rows.Add(r);

            if (searching && shown.Count == 0) Say("No window matches “" + search.Text.Trim() + "”.");
            else { message.Visibility = Visibility.Collapsed; list.Visibility = Visibility.Visible; }

            // While searching, 3 matches out of 40 gives "3 of 40 windows". Otherwise it reads "1
            // window" or "40 windows".
            status.Text = searching ? shown.Count + " of " + _catalog.All.Count + " windows" : _catalog.All.Count + (_catalog.All.Count == 1 ? " window" : " windows");

            // The order of choice is the window selected before, then the window in use, then,
            // only while searching, the first window row. If none of these applies, nothing is
            // selected.
            var selected = shown.FirstOrDefault(r => r.Entry != null && remembered != null && r.Entry.Id == (int)remembered)
                           ?? shown.FirstOrDefault(r => r.IsCurrent)
                           ?? (searching ? shown.FirstOrDefault(r => r.IsWindow) : null);
            if (selected != null) { list.SelectedItem = selected; list.ScrollIntoView(selected); }
        }

        private void Toggle(MeCardRow group)
        {
            if (_open == null) _open = MeWindowRows.DefaultOpen(_catalog, _currentId);
            // HashSet.Add returns false when the key is already present, so a second toggle
            // removes it and the group closes.
            if (!_open.Add(group.GroupKey)) _open.Remove(group.GroupKey);
            Refill();
        }

        private void Activate(MeCardRow row)
        {
            if (row == null) return;
            // A group toggles and a window row raises Chosen. A row with neither does nothing.
            if (row.IsGroup) { Toggle(row); return; }
            if (row.Entry != null) Chosen?.Invoke(row.Entry);
        }

        private void List_MouseUp(object sender, MouseButtonEventArgs e)
        {
            // Walks up the visual tree from the clicked element to its ListBoxItem. A click on
            // empty space finds no item and does nothing.
            DependencyObject d = e.OriginalSource as DependencyObject;
            while (d != null && !(d is ListBoxItem)) d = System.Windows.Media.VisualTreeHelper.GetParent(d);
            if (d is ListBoxItem item) Activate(item.DataContext as MeCardRow);
        }

        private void List_KeyDown(object sender, KeyEventArgs e)
        {
            var row = list.SelectedItem as MeCardRow;
            switch (e.Key)
            {
                case Key.Enter: Activate(row); e.Handled = true; break;
                case Key.Right:
                    // Right only opens a closed group and Left only closes an open one. The key is
                    // marked handled either way, so the list does not move the selection itself.
                    if (row != null && row.IsGroup && !row.Expanded) { Toggle(row); Reselect(row.GroupKey); }
                    e.Handled = true; break;
                case Key.Left:
                    if (row != null && row.IsGroup && row.Expanded) { Toggle(row); Reselect(row.GroupKey); }
                    e.Handled = true; break;
                case Key.Escape: Closed?.Invoke(); e.Handled = true; break;
            }
        }

        private void Reselect(string groupKey)
        {
            // The rebuild made new row objects, so the group is found again by its key. Focusing
            // its container keeps further arrow keys working in the list.
            var g = _rows.FirstOrDefault(r => r.IsGroup && r.GroupKey == groupKey);
            if (g == null) return;
            list.SelectedItem = g;
            list.ScrollIntoView(g);
            (list.ItemContainerGenerator.ContainerFromItem(g) as ListBoxItem)?.Focus();
        }

        private void Search_TextChanged(object sender, TextChangedEventArgs e) { if (!_filling) Refill(); }

        /// <summary>
        /// Escape closes the card only when the search box is empty; otherwise it is left to the
        /// text box.
        /// </summary>
        private void Search_KeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Enter)
            {
                // Enter takes the selected row, or failing that the first window row. A selected
                // group is toggled rather than chosen.
                var row = (list.SelectedItem as MeCardRow) ?? _rows.FirstOrDefault(r => r.IsWindow);
                Activate(row);
                e.Handled = true;
            }
            else if (e.Key == Key.Down && _rows.Count > 0)
            {
                // Down moves focus into the list, selecting the first row if none is selected.
                if (list.SelectedItem == null) list.SelectedItem = _rows[0];
                (list.ItemContainerGenerator.ContainerFromItem(list.SelectedItem) as ListBoxItem)?.Focus();
                e.Handled = true;
            }
            else if (e.Key == Key.Escape && string.IsNullOrEmpty(search.Text)) { Closed?.Invoke(); e.Handled = true; }
        }

        private void Refresh_Click(object sender, RoutedEventArgs e) { RefreshRequested?.Invoke(); }
        private void Close_Click(object sender, RoutedEventArgs e) { Closed?.Invoke(); }

        private void Guide_Click(object sender, MouseButtonEventArgs e)
        {
            // TryOpen quietly returns false for an unusable address or a failing opener, and the
            // result is ignored here.
            MeText.TryOpen(_guideLink, Opener);
        }
    }
}
