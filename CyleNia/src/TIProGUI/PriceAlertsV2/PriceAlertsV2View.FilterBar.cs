using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;

namespace CyleNia.TIProGUI.PriceAlertsV2
{
    /// <summary>
    /// The price alert list: state filter chips, a running total, a table whose columns fit the width,
    /// and themed cards for confirming and editing.
    /// </summary>
    public partial class PriceAlertsV2View : UserControl, IDisposable
    {
        /// <summary>
        /// Put the selection back after a rebuild. The rows are found again by their id.
        /// </summary>
        private void RestoreSelection(List<string> ids)
        {
            // Nothing was selected before the rebuild, so there is nothing to put back.
            if (ids.Count == 0)
                return;
            // If the grid already holds as many selected rows as there were ids, the selection is
            // taken to have survived and is left alone.
            if (AlertGrid.SelectedItems.Count == ids.Count)
                return;
            // Raised so the selection-changed handlers ignore the clear and re-adds below; the
            // finally block lowers it even if a lookup throws.
            _syncing = true;
            try
            {
                AlertGrid.SelectedItems.Clear();
                foreach (var id in ids)
                {
                    var row = _book.Find(id);
                    // A row that was deleted, or that the filter now hides, is skipped, so an id
                    // that no longer lists is dropped.
                    if (row != null && _rows.Contains(row))
                        AlertGrid.SelectedItems.Add(row);
                }
            }
            finally
            {
                _syncing = false;
            }
        }
        #region Filtering and the total

        private void FilterChanged()
        {
            // The refresh runs here, so any pending request for one is satisfied.
            _needsRefresh = false;
            // The view is refreshed first because the total, the empty state and the status all
            // read the filtered rows.
            _rows.Refresh();
            UpdateChips();
            UpdateTotal();
            UpdateEmptyState();
            UpdateStatus();
            UpdateButtons();
            RaiseDisplayChanged();
        }

        private void UpdateButtons()
        {
            if (_disposed)
                return;
            var selected = AlertGrid.SelectedItems.Count;
            // Only rows PriceAlertRearm.CanRearm accepts count, so Rearm can be disabled while
            // Delete and Share are enabled for the same selection.
            var rearmable = AlertGrid.SelectedItems.OfType<PriceAlertRow>().Count(PriceAlertRearm.CanRearm);

            EditButton.IsEnabled = selected == 1;
            RearmButton.IsEnabled = rearmable > 0;
            DeleteButton.IsEnabled = selected > 0;
            ShareButton.IsEnabled = selected > 0;

            // each button's description says what it would do for the current selection
            foreach (var button in new[] { EditButton, RearmButton, DeleteButton, ShareButton })
                CyleNia.TIProGUI.AlertV2.AwRail.SetDescription(
                    button, PriceAlertsRail.Description((string)button.Tag, selected, rearmable));
        }

        private void UpdateStatus()
        {
            var note = CyleNia.TIProGUI.AlertV2.AlertNotice.CaptionNote(_status);
            // The event fires only when the caption note actually changes, not on every filter
            // change.
            if (note == _noteInCaption)
                return;
            _noteInCaption = note;
            StatusNoteChanged?.Invoke(note);
        }

        /// <summary>
        /// The running total of what the listed fired alerts have made since they fired, per share.
        /// Only an alert that has fired counts towards it.
        /// </summary>
        private void UpdateTotal()
        {
            // Example: two fired rows at +1.25 and -0.50 give a total of 0.75 and counted 2; rows
            // without SinceTriggered add nothing to either.
            double total = 0;
            int counted = 0;
            foreach (PriceAlertRow row in _rows.Cast<PriceAlertRow>())
                if (row.SinceTriggered is { } v)
                {
                    total += v;
                    counted++;
                }

            // Whether any fired row is listed decides whether the total takes room in the filter
            // bar, so a change in it re-fits the bar and columns.
            bool was = _totalCounted;
            _totalCounted = counted > 0;
            if (was != _totalCounted)
                ArrangeForSize();

            // The total shows only in the widest filter bar form and outside matrix mode, matching
            // what FitFilterBar decides.
            TotalBox.Visibility = _totalCounted && FilterBarForm == 0 && !MatrixMode
                ? Visibility.Visible : Visibility.Collapsed;
            TotalValue.Text = counted > 0 ? PriceAlertText.Signed(total) : "";
            // Values within half a cent of zero, such as 0.003, are drawn muted rather than as a
            // gain or a loss.
            TotalValue.SetResourceReference(TextBlock.ForegroundProperty,
                total > 0.004 ? "GainBrush" : total < -0.004 ? "LossBrush" : "TextMutedBrush");
            TotalBox.ToolTip = counted == 1
                ? "What the one fired alert listed has made since it fired, per share"
                : "What the " + counted + " fired alerts listed have made since they fired, added up, per share";
        }

        /// <summary>
        /// The empty state shows when no row is listed, unless the surface is locked. Its text says
        /// whether there are no alerts at all or the filter hides them.
        /// </summary>
        private void UpdateEmptyState()
        {
            // A locked surface shows its own layer, so the empty state stays hidden behind it.
            var locked = LockedLayer.Visibility == Visibility.Visible;
            var empty = _rows.Count == 0 && !locked;
            EmptyState.Visibility = empty ? Visibility.Visible : Visibility.Collapsed;
            // Runs before the early return so the matrix host follows the empty state in both
            // directions.
            UpdateMatrixHost();
            if (!empty)
                return;

            // The text tells apart an empty book from a book whose rows are all filtered out,
            // because the button does different things in each case.
            if (_book.Rows.Count == 0)
            {
                EmptyTitle.Text = "No price alerts yet";
                EmptyText.Text = "An alert watches a stock's price and tells you the moment it reaches "
                    + "your level. Make your first one.";
                EmptyButton.Content = "New alert";
            }
            else
            {
                EmptyTitle.Text = "No alert matches";
                EmptyText.Text = _book.Rows.Count + (_book.Rows.Count == 1 ? " alert is" : " alerts are")
                    + " hidden by the filter or the search.";
                EmptyButton.Content = "Show every alert";
            }
        }

        private void EmptyButton_Click()
        {
            // With no alerts at all the button makes a new one instead of clearing a filter.
            if (_book.Rows.Count == 0)
            {
                NewAlert(null);
                return;
            }
            // Clearing the search box would otherwise raise its own filter change; the flag
            // suppresses that so FilterChanged runs just once below.
            _syncing = true;
            SearchBox.Text = "";
            _syncing = false;
            _filter.Text = "";
            _filter.Clear();
            FilterChanged();
        }

        #endregion

        #region State chips and arranging them

        /// <summary>
        /// The brush key of the dot each state chip shows.
        /// </summary>
        private static string DotKey(PriceAlertState state)
        {
            switch (state)
            {
                case PriceAlertState.Triggered: return "GainBrush";
                case PriceAlertState.Invalidated: return "LossBrush";
                case PriceAlertState.Expired: return "Pa.ExpiredFg";
                default: return "Pa.WorkingFg";
            }
        }

        /// <summary>
        /// A chip with its label and a separate count. State chips carry their dot brush in the Tag.
        /// </summary>
        private ToggleButton MakeChip(string label, PriceAlertState? state, out TextBlock count)
        {
            // The label and the count are separate blocks so SetChipWords can hide the label while
            // the count stays.
            var content = new StackPanel { Orientation = Orientation.Horizontal };
            var name = new TextBlock { Text = label, VerticalAlignment = VerticalAlignment.Center };
            _chipLabels.Add(new KeyValuePair<TextBlock, PriceAlertState?>(name, state));
            content.Children.Add(name);
            count = new TextBlock { Margin = new Thickness(6, 0, 0, 0), VerticalAlignment = VerticalAlignment.Center, FontSize = 11 };
            count.SetResourceReference(TextBlock.ForegroundProperty, "TextDimBrush");
            content.Children.Add(count);

            var chip = new ToggleButton { Style = (Style)FindResource("Pa.Chip"), Content = content };
            // The dot brush is bound as a resource reference, so a theme change recolours the dot
            // without rebuilding the chip.
            if (state != null)
                chip.SetResourceReference(FrameworkElement.TagProperty, DotKey(state.Value));
            AutomationProperties.SetAutomationId(chip, "Chip" + (state != null ? state.Value.ToString() : "All"));
            ChipBar.Children.Add(chip);
            return chip;
        }

        private void BuildChips()
        {
            _allChip = MakeChip("All", null, out _allCount);
            // Checking All clears every state filter; the handler returns early when UpdateChips
            // sets it programmatically.
            _allChip.Checked += (s, e) => { if (_syncing) return; _filter.Clear(); FilterChanged(); };
            // Unchecking All by hand with no state chosen would leave nothing checked, so the
            // chips are set back to All being checked.
            _allChip.Unchecked += (s, e) => { if (!_syncing && _filter.States.Count == 0) UpdateChips(); };

            foreach (PriceAlertState state in Enum.GetValues(typeof(PriceAlertState)))
            {
                // Copied into a local so each handler keeps its own state.
                var chosen = state;
                var chip = MakeChip(state.ToString(), state, out var count);
                RoutedEventHandler toggle = (s, e) =>
                {
                    if (_syncing)
                        return;
                    // The same handler serves Checked and Unchecked; the chip's current check
                    // state says whether to add or remove the state.
                    _filter.Set(chosen, chip.IsChecked == true);
                    FilterChanged();
                };
                chip.Checked += toggle;
                chip.Unchecked += toggle;
                _stateChips[state] = chip;
                _stateCounts[state] = count;
            }
        }

        private void UpdateChips()
        {
            var counts = PriceAlertFilter.Counts(_book.Rows);
            // The earlier flag value is restored rather than cleared, because callers such as
            // BuildChips' handlers may already hold it.
            var was = _syncing;
            _syncing = true;
            try
            {
                _allCount.Text = _book.Rows.Count.ToString();
                // All is checked exactly when no state is chosen, so the two never disagree after
                // a change.
                _allChip.IsChecked = _filter.States.Count == 0;
                foreach (PriceAlertState state in Enum.GetValues(typeof(PriceAlertState)))
                {
                    _stateCounts[state].Text = counts[state].ToString();
                    _stateChips[state].IsChecked = _filter.Has(state);
                    _stateChips[state].ToolTip = state + ": " + counts[state] + (counts[state] == 1 ? " alert" : " alerts");
                }
            }
            finally
            {
                _syncing = was;
            }
            ArrangeForSize(); // counts are part of a chip's width, and so of the filter bar's widest form
        }
        /// <summary>
        /// Fits the filter bar to its width, then rebuilds the columns when the set that fits, or whether
        /// their preferred widths fit, has changed.
        /// </summary>
        private void ArrangeForSize()
        {
            if (_disposed)
                return;
            double width = MainLayer.ActualWidth;
            // Before the first layout the width is zero, and fitting then would hide every column.
            if (width <= 0)
                return;

            FitFilterBar(FilterBar.ActualWidth - FilterBar.Padding.Left - FilterBar.Padding.Right);

            var candidates = ColumnCandidates();
            var shown = ColumnsShownAt(candidates, width);
            // The columns currently built, to compare with the set that now fits.
            var columnsToShow = new HashSet<string>(_columnOf.Values.Select(c => c.Key));
            // A rebuild also happens when the same columns stay but whether their preferred widths
            // fit has flipped, since that changes every width.
            bool needsBuild = !shown.SetEquals(columnsToShow)
                || _likedWidths != WidthsLiked(candidates.Where(c => shown.Contains(c.Key)).ToList(), width);

            if (needsBuild)
                BuildColumns();
        }

        #endregion

        #region Fitting

        /// <summary>Which of the filter bar's forms is showing, 0 being the widest.</summary>
        public int FilterBarForm { get; private set; }

        /// <summary>
        /// Shows or hides the words on the state chips; the All chip keeps its word.
        /// </summary>
        private void SetChipWords(bool words)
        {
            foreach (var pair in _chipLabels)
                if (pair.Value != null)
                    pair.Key.Visibility = words ? Visibility.Visible : Visibility.Collapsed;
        }

        /// <summary>
        /// Invalidate the measure of a whole subtree, so the next measure reports current sizes.
        /// </summary>
        private static void InvalidateTree(DependencyObject root)
        {
            if (root is UIElement element)
                element.InvalidateMeasure();
            // Children are invalidated too, because a measure of the parent alone can reuse stale
            // child sizes after chip words were shown or hidden.
            for (int i = 0; i < VisualTreeHelper.GetChildrenCount(root); i++)
                InvalidateTree(VisualTreeHelper.GetChild(root, i));
        }

        private double Natural(FrameworkElement element, bool show)
        {
            // The element is shown only while it is measured, so measuring a collapsed TotalBox
            // does not make it appear.
            var was = element.Visibility;
            if (show)
                element.Visibility = Visibility.Visible;
            InvalidateTree(element);
            // Measured with unlimited room so DesiredSize is the natural width rather than the
            // width the bar currently allows.
            element.Measure(new Size(double.PositiveInfinity, double.PositiveInfinity));
            double width = element.DesiredSize.Width + element.Margin.Left + element.Margin.Right;
            element.Visibility = was;
            return width;
        }

        private void FitFilterBar(double room)
        {
            if (room <= 0)
                return;
            if (MatrixMode)
            {
                FitMatrixBar(room);
                return;
            }

            // Both chip widths are measured, with words and dots only, since the forms below need
            // each; the final SetChipWords then sets the real state.
            SetChipWords(true);
            double chipsWithWords = Natural(ChipBar, true);
            SetChipWords(false);
            double chipsDotsOnly = Natural(ChipBar, true);
            double total = _totalCounted ? Natural(TotalBox, true) : 0;
            // The room the search box and the controls beside it take in the widest form, matching
            // the 190 search width below.
            const double controls = 190;

            // From the widest arrangement down; the first that fits the room is used.
            var forms = new[]
            {
                chipsWithWords + total + 10 + controls,  // 0: words on every chip, total, wide search
                chipsWithWords + 10 + controls,          // 1: total hidden
                chipsWithWords + 10 + 150,               // 2: search box narrower
                chipsDotsOnly + 10 + 150,                // 3: words off
                chipsDotsOnly + 10 + 110,                // 4: search box narrower still
                chipsDotsOnly,                           // 5: search box gone
            };
            // If even the narrowest form does not fit, form 5 is used anyway.
            int form = forms.Length - 1;
            for (int i = 0; i < forms.Length; i++)
                if (forms[i] <= room)
                {
                    form = i;
                    break;
                }

            FilterBarForm = form;
            SetChipWords(form <= 2);
            TotalBox.Visibility = form == 0 && _totalCounted ? Visibility.Visible : Visibility.Collapsed;
            SearchBox.Visibility = form == 5 ? Visibility.Collapsed : Visibility.Visible;
            // Forms 0-1 use 190, 2-3 use 150, 4 uses 110; in form 5 the width is set but the box
            // is collapsed.
            SearchBox.Width = form <= 1 ? 190 : form <= 3 ? 150 : 110;
        }

        #endregion
    }
}
