/*
 * Offers symbol suggestions under the symbol box while the user types. Each text change restarts a
 * timer, and when it fires FlushSymbolLookup sends the trimmed text to the lookup service. A reply
 * is drawn only if the generation counter has not moved since the search started and the asked
 * text still matches the box. OnSymbolBoxTextChanged, CancelSymbolLookup and DisposeSymbolLookup
 * all bump that counter to kill replies still in flight. The popup is built once by
 * EnsureSuggestPopup and then reused, and a picked row, by Return or by click, goes to
 * UserChoseSymbol.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using CyleNia.TIProGUI.WatchlistV2;

namespace CyleNia.TIProGUI.ChartV2
{
    public partial class ChartV2View
    {
        // The same lookup service and drop-down rows as Watchlist-V2.
        public bool SymbolLookupOn
        {
            get { return _symbolLookupOn; }
            set
            {
                // An equal value returns early, so writing the checkbox back below cannot raise
                // StateChanged a second time.
                if (_symbolLookupOn == value) return;
                _symbolLookupOn = value;
                // Off cancels any pending search and hides the list. On builds the popup now only
                // if the view is loaded; otherwise the Loaded handler from InitSymbolLookup builds
                // it.
                if (!value) CancelSymbolLookup(); else if (IsLoaded) EnsureSuggestPopup();
                // The "..." panel checkbox is written only when it differs, so a value set from
                // code shows in the panel.
                if (MoreSymbolLookupBox != null && MoreSymbolLookupBox.IsChecked != value) MoreSymbolLookupBox.IsChecked = value;
                StateChanged?.Invoke();
            }
        }
        /// <summary>
        /// A null service is allowed; FlushSymbolLookup creates a SymbolServiceLookup on the first
        /// search.
        /// </summary>
        public void SetSymbolLookupService(IWatchlistSymbolLookup lookup) { _symbolLookup = lookup; }

        // Test accessors mirror the Watchlist shape without exposing the private ListBox.
        public bool SymbolSuggestionsOpen { get { return _suggestShown && _suggestPopup != null; } }
        /// <summary>
        /// Returns a new list on each read, empty while the drop-down is closed. Items that are not
        /// SymbolSuggestion rows are skipped.
        /// </summary>
        public IReadOnlyList<SymbolSuggestion> SymbolSuggestions
        {
            get
            {
                List<SymbolSuggestion> rows = new List<SymbolSuggestion>();
                if (SymbolSuggestionsOpen && _suggestList != null)
                    foreach (object item in _suggestList.Items) if (item is SymbolSuggestion row) rows.Add(row);
                return rows;
            }
        }
        public SymbolSuggestion SymbolSuggestionSelected
        {
            // Null while the drop-down is closed or while no row is selected (index -1).
            get { return SymbolSuggestionsOpen && _suggestList != null ? _suggestList.SelectedItem as SymbolSuggestion : null; }
        }

        private void InitSymbolLookup()
        {
            SymbolBox.TextChanged += (_, __) => OnSymbolBoxTextChanged();
            // Leaving the box cancels the search and hides the list.
            SymbolBox.LostKeyboardFocus += (_, __) => CancelSymbolLookup();

            // The chart toolbar stays visually compact, so this switch lives in the "..." panel.
            MoreSymbolLookupBox.IsChecked = _symbolLookupOn;
            // The hidden popup is built once the view is loaded, and only while the lookup is on.
            Loaded += (_, __) => { if (_symbolLookupOn && !_disposed) EnsureSuggestPopup(); };
        }

        private void OnSymbolBoxTextChanged()
        {
            if (_disposed || !_symbolLookupOn) return;            // a paused keystroke cannot revive a switched-off lookup
            // A null Text counts as empty, and surrounding spaces do not start a search.
            string text = (SymbolBox.Text ?? "").Trim();
            // The current loaded symbol means there is nothing useful to look up.  Empty also collapses.
            if (text.Length == 0 || string.Equals(text, _symbol, StringComparison.OrdinalIgnoreCase))
            { CancelSymbolLookup(); return; }
            // Each keystroke bumps the generation. For example, a search started at generation 7
            // for "AP" is dropped when "APP" moves it to 8.
            _symbolLookupText = text;
            _symbolLookupGeneration++;
            // The timer is created on the first keystroke and reused after that.
            if (_symbolLookupTimer == null)
            {
                _symbolLookupTimer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(SymbolLookupDelayMilliseconds) };
                _symbolLookupTimer.Tick += (_, __) => FlushSymbolLookup();
            }
            // Stop then Start restarts the countdown, so the search runs only after
            // SymbolLookupDelayMilliseconds without another keystroke.
            _symbolLookupTimer.Stop();
            _symbolLookupTimer.Start();
        }

        public void FlushSymbolLookup()
        {
            // Stopping makes each tick one-shot. A direct call skips the wait.
            if (_symbolLookupTimer != null) _symbolLookupTimer.Stop();
            // Cancelled or never-typed text is empty, so there is nothing to send.
            if (_disposed || !_symbolLookupOn || _symbolLookupText.Length == 0) return;
            if (_symbolLookup == null) _symbolLookup = new SymbolServiceLookup();
            // The callback compares against this captured value. Any cancel or keystroke before
            // the reply makes them differ, and the reply is then thrown away.
            int generation = _symbolLookupGeneration;
            _symbolLookup.Search(_symbolLookupText, (asked, found) =>
            { if (generation == _symbolLookupGeneration) ShowSymbolSuggestions(asked, found); });
        }

        public void ShowSymbolSuggestions(string asked, IReadOnlyList<SymbolSuggestion> found)
        {
            // Guards against a late reply after the lookup was switched off or the view disposed.
            if (_disposed || !_symbolLookupOn) return;          // an in-flight search cannot redraw a switched-off lookup
            // A reply for text that no longer matches the box (ignoring case) is ignored, even if
            // its generation still matches.
            if (!string.Equals(asked, (SymbolBox.Text ?? "").Trim(), StringComparison.OrdinalIgnoreCase)) return;
            // No results closes the list rather than showing an empty frame.
            if (found == null || found.Count == 0) { HideSymbolSuggestions(); return; }
            EnsureSuggestPopup();
            _suggestList.ItemsSource = found;
            // No row is preselected, so Return without an arrow press falls through to the normal
            // symbol-change handling.
            _suggestList.SelectedIndex = -1;
            // The list is at least 320 wide, or as wide as the box if that is wider.
            _suggestPopup.MinWidth = Math.Max(320, SymbolBox.ActualWidth);
            _suggestShown = true;
            _suggestPopup.IsOpen = true;
        }

        // Moves the drop-down's own selection; true when the key was used.
        public bool SymbolSuggestKey(Key key)
        {
            // The arrow keys and Escape are used only when rows are showing; otherwise the key
            // goes back to the caller.
            bool open = SymbolSuggestionsOpen && _suggestList != null && _suggestList.Items.Count > 0;
            switch (key)
            {
                case Key.Down:
                    if (!open) return false;
                    // Down from no selection (-1) picks row 0 and stops at the last row.
                    _suggestList.SelectedIndex = Math.Min(_suggestList.Items.Count - 1, _suggestList.SelectedIndex + 1);
                    _suggestList.ScrollIntoView(_suggestList.SelectedItem);
                    return true;
                case Key.Up:
                    if (!open) return false;
                    // Up from row 0 goes back to -1, so that no row is selected.
                    _suggestList.SelectedIndex = Math.Max(-1, _suggestList.SelectedIndex - 1);
                    if (_suggestList.SelectedItem != null) _suggestList.ScrollIntoView(_suggestList.SelectedItem);
                    return true;
                case Key.Escape:
                    if (!open) return false;
                    HideSymbolSuggestions();
                    return true;
                case Key.Return:
                    // Return is taken here only when a row is selected. In every case the lookup
                    // is cancelled first.
                    SymbolSuggestion row = open ? _suggestList.SelectedItem as SymbolSuggestion : null;
                    CancelSymbolLookup();                // Enter still calls the existing symbol-change handler
                    if (row == null) return false;
                    ChooseSymbolSuggestion(row);
                    return true;
                default: return false;
            }
        }

        public void ChooseSymbolSuggestion(SymbolSuggestion picked)
        {
            if (picked == null) return;
            // Cancelling before the symbol changes keeps a pending search from reopening the list
            // for the new symbol.
            CancelSymbolLookup();
            UserChoseSymbol(picked.Symbol);
            _canvas.Focus();
        }

        private void HideSymbolSuggestions()
        {
            // Clearing ItemsSource drops the old rows, so the test accessors read empty.
            _suggestShown = false;
            if (_suggestPopup != null) _suggestPopup.IsOpen = false;
            if (_suggestList != null) _suggestList.ItemsSource = null;
        }

        private void CancelSymbolLookup()
        {
            _symbolLookupGeneration++;                           // defeat a network reply already in flight
            _symbolLookupText = "";
            if (_symbolLookupTimer != null) _symbolLookupTimer.Stop();
            HideSymbolSuggestions();
        }

        private void EnsureSuggestPopup()
        {
            // Built once; later calls reuse the same popup and list.
            if (_suggestPopup != null) return;
            // One left-aligned symbol + trimmed description row
            FrameworkElementFactory row = new FrameworkElementFactory(typeof(StackPanel));
            row.SetValue(StackPanel.OrientationProperty, Orientation.Horizontal);
            FrameworkElementFactory symbol = new FrameworkElementFactory(typeof(TextBlock));
            symbol.SetBinding(TextBlock.TextProperty, new Binding("Symbol"));
            symbol.SetValue(TextBlock.FontWeightProperty, FontWeights.SemiBold);
            symbol.SetValue(FrameworkElement.MinWidthProperty, 70.0);
            symbol.SetValue(FrameworkElement.MarginProperty, new Thickness(0, 0, 10, 0));
            symbol.SetResourceReference(TextBlock.ForegroundProperty, "TextBrush");
            row.AppendChild(symbol);
            FrameworkElementFactory name = new FrameworkElementFactory(typeof(TextBlock));
            name.SetBinding(TextBlock.TextProperty, new Binding("Description"));
            name.SetValue(TextBlock.TextTrimmingProperty, TextTrimming.CharacterEllipsis);
            name.SetResourceReference(TextBlock.ForegroundProperty, "TextMutedBrush");
            row.AppendChild(name);

            // The list cannot take focus, so it never pulls keyboard focus away from the symbol
            // box.
            _suggestList = new ListBox
            {
                ItemTemplate = new DataTemplate { VisualTree = row },
                MaxHeight = 250, BorderThickness = new Thickness(0),
                Background = System.Windows.Media.Brushes.Transparent, Focusable = false
            };
            // The same list style as Watchlist-V2, when that resource is there.
            if (TryFindResource("Mc.List") is Style listStyle) _suggestList.Style = listStyle;
            // A preview handler, so a click picks the row before the list does its own selection
            // work.
            _suggestList.PreviewMouseLeftButtonDown += OnSuggestionPressed;

            Border frame = new Border
            {
                CornerRadius = new CornerRadius(7), Padding = new Thickness(3), BorderThickness = new Thickness(1),
                MaxWidth = 560, Child = _suggestList
            };
            frame.SetResourceReference(Border.BackgroundProperty, "SurfaceBrush");
            frame.SetResourceReference(Border.BorderBrushProperty, "LineHoverBrush");
            // StaysOpen is true, so the popup closes only through HideSymbolSuggestions or
            // DisposeSymbolLookup.
            _suggestPopup = new Popup
            {
                Child = frame, PlacementTarget = SymbolBox, Placement = PlacementMode.Bottom,
                StaysOpen = true, AllowsTransparency = false, Focusable = false
            };
            SymbolBlock.Children.Add(_suggestPopup);
        }

        private void OnSuggestionPressed(object sender, MouseButtonEventArgs e)
        {
            // Walks up from the clicked element to its ListBoxItem. Visual parents are used for
            // visuals and logical parents for the rest, such as text runs.
            DependencyObject hit = e.OriginalSource as DependencyObject;
            ListBoxItem item = null;
            while (hit != null && item == null)
            { item = hit as ListBoxItem; hit = hit is Visual ? VisualTreeHelper.GetParent(hit) : LogicalTreeHelper.GetParent(hit); }
            if (item == null) return;
            // A click outside any row, or on a row that is not a SymbolSuggestion, is left to the
            // list.
            if (!(item.DataContext is SymbolSuggestion picked)) return;
            e.Handled = true;                            // the click is consumed here
            ChooseSymbolSuggestion(picked);
        }

        private void DisposeSymbolLookup()
        {
            // Only stops the timer and closes the popup; the list and popup objects stay.
            _symbolLookupGeneration++; // a reply already on its way must find itself dead, not revive the box
            if (_symbolLookupTimer != null) _symbolLookupTimer.Stop();
            if (_suggestPopup != null) _suggestPopup.IsOpen = false;
        }
    }
}
