/*
 * Builds the Review page summary and handles edits made on the other configuration pages, all
 * against the working strategy `_work`. Almost every model change goes through Mutate with two
 * parts: an action that changes the strategy, and a follow-up that refreshes the affected lists.
 * Nearly all handlers return early while `_building` is set or before `_loaded`, so filling the
 * controls in code never writes back into the strategy. Review chips carry their target in `Tag`
 * as {code, isMin, isFilter}, and CommitChip reads that back. Column edits patch the shown row
 * collection in place when its count matches the model, and rebuild it otherwise.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Threading;
using CyleNia.ZenbeLio;
using CyleNia.ZenbeLio.Configuration;
using CyleNia.TIProGUI.ModernTheme;

namespace CyleNia.TIProGUI.ModernConfig
{
    public partial class ModernConfigView : UserControl
    {
        /// <summary>
        /// Refreshes the setup page first, then fills reviewSummary with one heading per section
        /// from ConfigSummary.For(_work). Under each heading come the section's items, or its
        /// WhenEmpty text when it has none.
        /// </summary>
        private void BuildReviewSummary()
        {
            BuildSetupPage();
            // For these strategy kinds reviewSummary is neither cleared nor refilled here.
            if (_work is TopListStrategy || (IsScanner && _work is AlertStrategy)) return;  // Those pages already fill in.
            // Clearing first lets this run again and again; without it, each rebuild would append
            // a second copy of every section.
            reviewSummary.Children.Clear();
            foreach (SummarySection section in ConfigSummary.For(_work))
            {
                // A section "Filters" with 3 items gets the heading "FILTERS  (3)", and an empty
                // section shows no count. Only the first child has a top margin of 0, so the list
                // does not open with a gap.
                TextBlock heading = new TextBlock
                {
                    Text = section.Heading.ToUpperInvariant()
                        + (section.Items.Count > 0 ? "  (" + section.Items.Count + ")" : ""),
                    Style = (Style)FindResource("Mc.SectionLabel"),
                    Margin = new Thickness(0, reviewSummary.Children.Count == 0 ? 0 : 12, 0, 6),
                };
                reviewSummary.Children.Add(heading);
                // An empty section shows its WhenEmpty sentence in the dim brush, in place of item
                // lines.
                if (section.Items.Count == 0)
                {
                    TextBlock none = new TextBlock { Text = section.WhenEmpty, TextWrapping = TextWrapping.Wrap,
                        Margin = new Thickness(0, 0, 0, 2) };
                    // A resource reference, not a fixed brush, so the text follows the theme when
                    // the resource changes.
                    none.SetResourceReference(TextBlock.ForegroundProperty, "TextDimBrush");
                    reviewSummary.Children.Add(none);
                }
                else foreach (SummaryItem item in section.Items)
                {
                    // Items tied to a filter, or carrying a count, become editable chip lines;
                    // every other item is drawn as text only.
                    if (item.FilterCode != null || item.Count != null)
                    {
                        reviewSummary.Children.Add(EditableReviewLine(item));
                        continue;
                    }
                    // Anything that is not a filter or a count is a plain fact: a bold title and its detail.
                    TextBlock line = new TextBlock { TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 0, 0, 5) };
                    line.SetResourceReference(TextBlock.ForegroundProperty, "TextBrush");
                    line.Inlines.Add(new Run(item.Title) { FontWeight = FontWeights.SemiBold });
                    if (!string.IsNullOrEmpty(item.Detail))
                    {
                        // Three spaces keep the muted detail visually apart from the bold title
                        // inside the same wrapping block.
                        Run detail = new Run("   " + item.Detail);
                        detail.SetResourceReference(TextElement.ForegroundProperty, "TextMutedBrush");
                        line.Inlines.Add(detail);
                    }
                    reviewSummary.Children.Add(line);
                }
            }
        }

        // A line whose number is a setting wears a number box that can be changed in place.
        private FrameworkElement EditableReviewLine(SummaryItem item)
        {
            // A WrapPanel lets the title, connecting words and chips flow onto the next line in a
            // narrow view.
            WrapPanel line = new WrapPanel { Margin = new Thickness(0, 0, 0, 6) };
            TextBlock title = new TextBlock { Text = item.Title, FontWeight = FontWeights.SemiBold,
                VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 8, 0) };
            title.SetResourceReference(TextBlock.ForegroundProperty, "TextBrush");
            line.Children.Add(title);
            if (item.Count != null)
            {
                TopListStrategy top = _work as TopListStrategy;
                if (top != null)
                {
                    // The count sentence depends on the live TopListStrategy. It reads as, for
                    // example, "biggest first · send the top [100] · market hours only".
                    line.Children.Add(Words((top.BiggestOnTop ? "biggest first" : "smallest first")
                        + " · send the top"));
                    // The "count" code with isMin null and isFilter false is what sends this chip
                    // down CommitChip's record-count branch.
                    line.Children.Add(Chip(item.Count.Value.ToString(CultureInfo.InvariantCulture), "count", null, false));
                    line.Children.Add(Words(top.OutsideMarketHours ? "· pre- and post-market included" : "· market hours only"));
                    return line;
                }
            }
            // A filter line: one box for the minimum and one for the maximum.
            string lo = (item.Min ?? "").Trim(), hi = (item.Max ?? "").Trim();
            double a, b;
            // An example: min "50" and max "10" parse to a = 50 and b = 10, so a > b and the
            // outside wording is used, with the max chip placed first. If either side is empty or
            // not a number, the plain "at least / at most" order is used.
            if (lo.Length > 0 && hi.Length > 0 && TryNumber(lo, out a) && TryNumber(hi, out b) && a > b)
            {
                // Min is above max: the filter keeps everything outside, and says so without ceremony.
                line.Children.Add(Words("outside: at most"));
                line.Children.Add(Chip(hi, item.FilterCode, false, true));
                line.Children.Add(Words("or at least"));
                line.Children.Add(Chip(lo, item.FilterCode, true, true));
            }
            else
            {
                line.Children.Add(Words("at least"));
                line.Children.Add(Chip(lo, item.FilterCode, true, true));
                line.Children.Add(Words("·  at most"));
                line.Children.Add(Chip(hi, item.FilterCode, false, true));
            }
            return line;
        }

        /// <summary>
        /// Muted connecting text between chips, centred vertically so it lines up with the boxes.
        /// </summary>
        private static TextBlock Words(string text)
        {
            TextBlock words = new TextBlock { Text = text, VerticalAlignment = VerticalAlignment.Center };
            words.SetResourceReference(TextBlock.ForegroundProperty, "TextMutedBrush");
            return words;
        }

        /// <summary>
        /// Makes an editable number box. `Tag` stores {code, isMin, filter} in that exact order,
        /// because CommitChip unpacks it by position. `withLabel` only matters when a side (Min or
        /// Max) is known.
        /// </summary>
        private TextBox Chip(string value, string code, bool? isMin = null, bool? isFilter = null, bool withLabel = false)
        {
            // A limit chip (with a Min or Max side) belongs to a filter; the count chip has no side.
            bool filter = isFilter ?? isMin.HasValue;
            TextBox chip = new TextBox { Text = NumberEntry.Display(value), Style = (Style)FindResource("Mc.SmallInput"),
                MinWidth = 62, Margin = ChipGap, VerticalContentAlignment = VerticalAlignment.Center,
                HorizontalContentAlignment = HorizontalAlignment.Center, FontWeight = FontWeights.SemiBold,
                ToolTip = "Click to change. 25k, 1.5m and 2b work. Empty takes this limit away.",
                Tag = new object[] { code, isMin, filter } };
            // A chip shown behind its own Min / Max word is named by it for screen readers.
            if (withLabel && isMin.HasValue) System.Windows.Automation.AutomationProperties.SetName(chip, isMin.Value ? "Min" : "Max");
            // The accent border marks the box as editable among the plain summary text.
            chip.SetResourceReference(Control.BorderBrushProperty, "AccentBrush");
            McNumberBox.SetEnabled(chip, true);
            McHint.SetText(chip, "any");
            // A commit happens both on losing focus and on Enter, so one edit can commit twice.
            // The equal-value checks in CommitChip make the second commit return early.
            chip.LostFocus += (s, e) => CommitChip(chip);
            chip.IsKeyboardFocusedChanged += (s, e) =>
            {
                // The overlay background shows only while typing; ClearValue hands the background
                // back to the style.
                if (chip.IsKeyboardFocused) chip.SetResourceReference(Control.BackgroundProperty, "AccentBrushOverlay");
                else chip.ClearValue(Control.BackgroundProperty);
            };
            chip.KeyDown += (s, e) =>
            {
                // Only Enter commits. Marking the key handled stops it from being processed
                // further.
                if (e.Key != Key.Return) return;
                e.Handled = true;
                CommitChip(chip);
            };
            return chip;
        }

        /// <summary>
        /// Unpacks the chip's Tag to pick the target. The record count applies only on a top list;
        /// a filter's min or max bound is looked up by filter code. It validates the typed text and
        /// writes it through ChipMutate only when the value really changed.
        /// </summary>
        private void CommitChip(TextBox chip)
        {
            // Does nothing before the view is loaded, or for a box whose Tag is not the expected
            // array.
            if (!_loaded || !(chip.Tag is object[] hookup)) return;
            string code = (string)hookup[0];
            bool? isMin = (bool?)hookup[1];
            bool isFilter = (bool)hookup[2];
            string typed = (chip.Text ?? "").Trim();

            if (!isFilter)
            {
                TopListStrategy top = _work as TopListStrategy;
                if (top == null) return;            // Flipped since the line was drawn; there's nothing to restate.
                double asked;
                // The count must be a whole number from 1 to int.MaxValue. For example, "0" and
                // "2.5" are refused, and the box is reset to the current MaxRecords.
                if (!NumberEntry.TryParse(typed, out asked) || asked < 1 || asked != Math.Floor(asked) || asked > int.MaxValue)
                {
                    Notice("Enter a whole number of results, 1 or more.", bad: true);
                    chip.Text = NumberEntry.Display(top.MaxRecords.ToString(CultureInfo.InvariantCulture));
                    return;
                }
                int count = (int)asked;
                // An unchanged count causes no mutation and no notice.
                if (count == top.MaxRecords) return;
                ChipMutate(() => top.MaxRecords = count, "Now the servers send the top " + count.ToString("N0") + ".");
                // Keeps the Rank page's count box showing the same value the chip just set.
                txtMaxRecords.Text = NumberEntry.Display(count.ToString(CultureInfo.InvariantCulture));
                return;
            }

            if (!_filterByCode.TryGetValue(code, out Filter filter)) return;    // The filter was removed elsewhere; nothing to restate.
            // Unlike the count branch, an invalid bound leaves the typed text in the chip, so it
            // can be corrected.
            if (typed.Length > 0 && !TryNumber(typed, out double bound))
            {
                Notice("Enter a number, or leave it empty to take this limit away. 25k, 5m and 2.2b work.", bad: true);
                return;                             // Focus stays; the error doesn't restate itself.
            }
            // The server form of the entry; an empty result means the bound is removed below.
            string text = NumberEntry.ToServerText(typed);
            // isMin true edits MinFilters; false or null edits MaxFilters.
            Dictionary<Filter, string> bounds = isMin == true ? _work.MinFilters : _work.MaxFilters;
            bounds.TryGetValue(filter, out string shown);
            shown = shown ?? "";
            // The text is treated as unchanged when the strings match, or when both parse to the
            // same number. So a re-commit of the same value in a different spelling is a no-op.
            if (text == shown || (text.Length > 0 && shown.Length > 0 && TryNumber(text, out double x) && TryNumber(shown, out double y) && x == y)) return;
            ChipMutate(() =>
            {
                // Clearing removes the key rather than storing an empty string, so an absent entry
                // means no limit.
                if (text.Length == 0) bounds.Remove(filter); else bounds[filter] = text;
            }, text.Length == 0 ? "Took that limit off " + filter.Description + "." : filter.Description + " changed. Undo puts it back.");
            // Rewrites the chip in display form for the value that was taken.
            chip.Text = NumberEntry.Display(text);
        }

        /// <summary>
        /// Sets `_reviewChipEdit` around the Mutate call and clears it in `finally`, so the flag
        /// never stays set if the change throws. The refresh rebuilds the filters, the added marks
        /// and the sort. The Review lines themselves are redrawn later, on the dispatcher.
        /// </summary>
        private void ChipMutate(Action change, string notice)
        {
            _reviewChipEdit = true;   // This edit comes from the Review page.
            try { Mutate(change, () => { RebuildFilters(); SyncAdded(); SyncSort(); }); } finally { _reviewChipEdit = false; }
            Notice(notice);
            // Rebuild the summary lines after the edit settles (it may have arrived by Enter, whose KeyDown outlived the focus);
            // skip when a box there still has focus, so typing is never clobbered.
            void rebuildReview()
            {
                // The summary is redrawn only when no box in the review or setup cards holds
                // keyboard focus.
                if (!reviewSummary.IsKeyboardFocusWithin && !setupFilterCards.IsKeyboardFocusWithin && !setupRankCards.IsKeyboardFocusWithin) RefreshReview();
                // The filter cards are rebuilt unless the focused text box sits inside them.
                if (!(Keyboard.FocusedElement is TextBox focusBox) || !filterCards.IsAncestorOf(focusBox)) BuildFilterCards();
            }
            // Background priority runs after pending input and layout, so the rebuild happens once
            // the current key or focus event has finished.
            Dispatcher.BeginInvoke(new Action(rebuildReview), DispatcherPriority.Background);
        }

        private void Review_Click(object sender, RoutedEventArgs e) => GoToPage(ConfigPage.Review);

        /// <summary>
        /// Finishes any half-typed input with TakeTyping, then checks btnApply again, because that
        /// step can disable it.
        /// </summary>
        private void Apply_Click(object sender, RoutedEventArgs e)
        {
            if (!_loaded || !btnApply.IsEnabled) return;
            // Apply is where typing is taken as meant: a half-typed number is decided first, so what the switch is standing on is what gets switched.
            TakeTyping();
            if (!btnApply.IsEnabled) return;       // What was in the boxes wasn't a setting, and the page didn't move.
            // True asks the host to apply the setup; Cancel passes false. With no listener
            // attached, nothing happens.
            CloseRequested?.Invoke(true);
        }

        private void Cancel_Click(object sender, RoutedEventArgs e) => CloseRequested?.Invoke(false);

        /// <summary>
        /// Sends a row button to the action that matches both the row's kind and its command Tag. A
        /// command that does not fit the kind, such as "remove" on an available alert, is ignored.
        /// Visible columns pass any command on to ChangeColumn.
        /// </summary>
        private void RowButton_Click(object sender, RoutedEventArgs e)
        {
            FrameworkElement el = (FrameworkElement)sender;
            if (!(el.DataContext is McRow row) || !(el.Tag is string cmd) || !_loaded) return;
            switch (row.Kind)
            {
                case McKind.Strategy: if (cmd == "use") LoadStrategy(row); break;
                case McKind.AlertAvailable: if (cmd == "add") AddAlert(row.Key); break;
                case McKind.AlertSelected: if (cmd == "remove") RemoveAlert(row.Key); break;
                case McKind.FilterAvailable: if (cmd == "add") AddFilter(row.Key); break;
                case McKind.FilterActive: if (cmd == "remove") RemoveFilter(row.Key); break;
                case McKind.ColumnAvailable: if (cmd == "add") AddColumn(row.Key); break;
                case McKind.ColumnVisible: ChangeColumn(row, cmd); break;
                case McKind.SymbolList: if (cmd == "toggle") ToggleList(row); break;
            }
        }

        /// <summary>
        /// Loads a clone of the chosen strategy, so the list's template is never changed. It
        /// preselects the standard exchanges, settles the window name, applies the starter rules
        /// where they apply, and then replaces the working strategy with the copy.
        /// </summary>
        private void LoadStrategy(McRow row)
        {
            StrategyNode node = row.Tag as StrategyNode;
            PrepairedStrategy chosen = node?.PrepairedStrategy;
            if (chosen == null) return;
            PrepairedStrategy copy = Clone(chosen);
            PreselectStandardExchanges(copy);
            string nameHere = _work.WindowName;             // Keep what the user typed (e.g. "abc") unless the name is theirs.
            bool wasOurs = NameIsOurs;
            _nameBeforePattern = null;                       // A starter brings its own pattern; never drag the old one along.
            // A template with no window name of its own takes the row's title.
            string stockName = string.IsNullOrWhiteSpace(copy.WindowName) ? row.Title : copy.WindowName;
            // If the current name came from us (NameIsOurs), the new stock name replaces it and is
            // remembered as `_autoName`; a name the user set is kept as it is.
            copy.WindowName = wasOurs ? stockName : nameHere;
            if (wasOurs) _autoName = stockName;
            // A starter is any node whose Icon is not ":)" and that does not require the user to
            // modify it. Other picks clear `_starterCheck` and report no cleared items.
            bool isStarter = node.Icon != ":)" && !node.UserMustModify;
            List<string> cleared = isStarter ? ApplyStarter(copy, LeanOf(row.Title, row.Detail), null, 0) : new List<string>();
            if (!isStarter) _starterCheck = null;
            string notice = "Loaded \"" + row.Title + "\"." + StarterNote(cleared);
            // Replace gets the notice with the undo sentence appended; KeepStarterNotice keeps the
            // notice without it.
            Replace(copy, notice + " Undo brings your setup back.");
            KeepStarterNotice(notice);
        }

        private void AddAlert(string code)
        {
            // Nothing is added when the strategy is not an alert strategy, the code is unknown, or
            // the alert is already selected, so duplicates cannot occur.
            if (!(_work is AlertStrategy strategy) || !_alertByCode.TryGetValue(code, out Alert alert) || strategy.Alerts.Contains(alert)) return;
            // The new alert is scrolled into view at the end of the selected list.
            Mutate(() => strategy.Alerts.Add(alert), () => { RebuildAlerts(); SyncAdded(); ScrollToEnd(listAlertsSelected); });
        }

        private void RemoveAlert(string code)
        {
            if (!(_work is AlertStrategy strategy) || !_alertByCode.TryGetValue(code, out Alert alert)) return;
            // The alert's quality entry is dropped with it, so no stale quality value is left
            // behind for a removed alert.
            Mutate(() => { strategy.Alerts.Remove(alert); strategy.AlertQuality.Remove(alert); },
                   () => { RebuildAlerts(); SyncAdded(); });
        }

        private void AddFilter(string code)
        {
            // Ignores unknown codes and filters that are already active.
            if (!_filterByCode.ContainsKey(code) || IsActiveFilter(code)) return;
            txtNotice.Text = "";
            // Staged, not mutated, until the bounds are typed.
            _pendingFilters.Add(code);
            _filterOrder.Add(code);
            RebuildFilters(); SyncAdded();
            ScrollToEnd(listFiltersSelected);
            UpdateChrome();   // The committed-filter count (and so the Build stance) changes even while the first pick is only staged.
        }

        private void RemoveFilter(string code)
        {
            if (!_filterByCode.TryGetValue(code, out Filter filter)) return;
            // Removes both bounds and the staging and order entries in one change, so no
            // half-removed filter remains.
            Mutate(() => { _work.MinFilters.Remove(filter); _work.MaxFilters.Remove(filter); _pendingFilters.Remove(code); _filterOrder.Remove(code); },
                   () => { RebuildFilters(); SyncAdded(); });
        }

        // A newly added row goes where you're looking: the right of a wrapped selection belongs to the next
        // line, where nobody notices it ("did that work?").
        private static void ScrollToEnd(ListBox list)
        {
            // An empty list has no last item to scroll to.
            if (list.Items.Count > 0) list.ScrollIntoView(list.Items[list.Items.Count - 1]);
        }

        // A cell committed: the strategy takes it at once. Empty takes the bound away; undo restores.
        private void OnRowEdited(McRow row, string field)
        {
            // Value1 is the min (or an alert's quality) and Value2 is the max. The edit is
            // checked, compared against the model, and then written into the alert quality or the
            // filter bounds.
            if (_building || !_loaded) return;
            string typed = ((field == "Value1" ? row.Value1 : row.Value2) ?? "").Trim();
            if (typed.Length > 0 && !TryNumber(typed, out double filterCheck))
            {
                Notice("Enter a number, or leave it blank. 25k, 5m and 2.2b work.", bad: true);
                // SetQuietly puts the model's value back into the cell after a bad entry.
                row.SetQuietly(field, NumberEntry.Display(ModelValue(row, field)));   // The cell says what is still in force.
                return;
            }
            string text = NumberEntry.ToServerText(typed);
            string current = ModelValue(row, field);
            // The same number written differently, or the same text, changes nothing.
            if (text == current || (text.Length > 0 && current.Length > 0
                && TryNumber(text, out double x) && TryNumber(current, out double y) && x == y)) return;
            if (row.Kind == McKind.AlertSelected && _work is AlertStrategy strategy
                && _alertByCode.TryGetValue(row.Key, out Alert alert))
            {
                Mutate(() =>
                {
                    // An empty entry removes the quality, which is stored as text.
                    if (text.Length == 0) strategy.AlertQuality.Remove(alert); else strategy.AlertQuality[alert] = text;
                }, null);
                return;
            }
            if (row.Kind == McKind.FilterActive && _filterByCode.TryGetValue(row.Key, out Filter filter))
            {
                // Value1 edits MinFilters and Value2 edits MaxFilters.
                Dictionary<Filter, string> bounds = field == "Value1" ? _work.MinFilters : _work.MaxFilters;
                Mutate(() =>
                {
                    if (text.Length == 0) bounds.Remove(filter); else bounds[filter] = text;
                    // Keeps staging in step with the bounds. For example, a filter with only min
                    // "10" that has its min cleared is left with neither bound, so it returns to
                    // `_pendingFilters`.
                    if (_work.MinFilters.ContainsKey(filter) || _work.MaxFilters.ContainsKey(filter)) _pendingFilters.Remove(row.Key);
                    else _pendingFilters.Add(row.Key);   // Back to unset: the filter is staged again.
                }, () => row.Inverted = IsInverted(row.Value1, row.Value2));
            }
        }

        /// <summary>
        /// Returns the model text behind a cell, or "" when there is none. For alert rows the
        /// quality is returned whatever the field, and the filter lookup does not match those rows.
        /// </summary>
        private string ModelValue(McRow row, string field)
        {
            string shown = null;
            if (row.Kind == McKind.AlertSelected && _work is AlertStrategy strategy && _alertByCode.TryGetValue(row.Key, out Alert alert))
                strategy.AlertQuality.TryGetValue(alert, out shown);
            if (row.Kind == McKind.FilterActive && _filterByCode.TryGetValue(row.Key, out Filter filter))
            {
                if (field == "Value1") _work.MinFilters.TryGetValue(filter, out shown); else _work.MaxFilters.TryGetValue(filter, out shown);
            }
            return shown ?? "";
        }

        // --- edits ---
        private void Mode_Checked(object sender, RoutedEventArgs e)
        {
            if (_building || !_loaded) return;
            // The radio button's Tag names the enum value. An unparseable Tag, or the mode already
            // in force, is ignored.
            if (!Enum.TryParse((string)((RadioButton)sender).Tag, out SymbolListDisposition mode) || mode == _work.SymbolListDisposition) return;
            Mutate(() => _work.SymbolListDisposition = mode, RebuildSymbols);
        }

        private void SingleSymbol_LostFocus(object sender, RoutedEventArgs e)
        {
            if (_building || !_loaded) return;
            // The symbol is trimmed and uppercased, and a null stored symbol compares as "", so
            // blurring an empty box changes nothing.
            string symbol = txtSingleSymbol.Text.Trim().ToUpperInvariant();
            if (symbol == (_work.SingleSymbol ?? "")) return;
            Mutate(() => _work.SingleSymbol = symbol, null);
        }

        private void ToggleList(McRow row)
        {
            if (!_listByCode.TryGetValue(row.Key, out SymbolList list)) return;
            // `chosen` is captured before Mutate, so the change flips the list from its state at
            // the moment of the click.
            bool chosen = _work.SymbolLists.Contains(list);
            Mutate(() => { if (chosen) _work.SymbolLists.Remove(list); else _work.SymbolLists.Add(list); },
                   () => { UpdateListRow(row, !chosen, _work.SymbolListDisposition); RebuildListShelves(); });   // Both lists move; nothing else needs the rebuild.
        }

        private void ExchangeCheck_Click(object sender, RoutedEventArgs e)
        {
            // Runs only for a row with a known exchange code, and only after load.
            if (!(((FrameworkElement)sender).DataContext is McRow row) || !_loaded || !_exchangeByCode.TryGetValue(row.Key, out Exchange ex)) return;
            // The row's IsOn is read as it stands when the click handler runs: on adds the
            // exchange, off removes it.
            bool on = row.IsOn;
            Mutate(() => { if (on) _work.Exchanges.Add(ex); else _work.Exchanges.Remove(ex); }, null);
        }

        private void AddColumn(string code)
        {
            // Unknown codes, and columns already present by InternalCode, are ignored.
            if (!_columnByCode.TryGetValue(code, out IDisplayColumn column) || _work.Columns.Any(c => c.InternalCode == code)) return;
            // A new column lands right after the selected one; with nothing selected it goes to the end.
            int at = listColumnsSelected.SelectedItem is McRow anchor && int.TryParse(anchor.Badge, out int anchorPosition)
                     && anchorPosition >= 1 && anchorPosition <= _work.Columns.Count ? anchorPosition : _work.Columns.Count;
            Mutate(() => _work.Columns.Insert(at, column),
            () =>
            {
                // The rows are patched in place only when they still mirror the model before the
                // insert (one fewer row); otherwise the list is rebuilt.
                if (!(listColumnsSelected.ItemsSource is ObservableCollection<McRow> rows) || rows.Count != _work.Columns.Count - 1)
                { RebuildColumns(); ScrollToEnd(listColumnsSelected); }
                else
                {
                    // The new row is renumbered with the others, selected and scrolled into view,
                    // so the next add goes after it.
                    rows.Insert(at, new McRow { Kind = McKind.ColumnVisible, Key = column.InternalCode, Title = ColumnTitle(column), SmartName = true });
                    RenumberColumns(rows); listColumnsSelected.SelectedItem = rows[at]; listColumnsSelected.ScrollIntoView(rows[at]);
                    RefreshColumnPreview();
                }
                SyncAdded();
            });
        }

        private void ChangeColumn(McRow row, string command)
        {
            int index = int.Parse(row.Badge) - 1;       // Badges are 1-based.
            // Guards against a badge that no longer matches the model's range.
            if (index < 0 || index >= _work.Columns.Count) return;
            // Any command other than "remove" is a move. "up" on the first row aims at -1, which
            // MoveColumn ignores.
            if (command != "remove") { MoveColumn(index, command == "up" ? index - 1 : index + 1); return; }
            Mutate(() => _work.Columns.RemoveAt(index), () =>
            {
                // The in-place patch applies only when the rows still hold one more item than the
                // model.
                if (!(listColumnsSelected.ItemsSource is ObservableCollection<McRow> rows) || rows.Count != _work.Columns.Count + 1)
                { RebuildColumns(); }
                else
                {
                    rows.RemoveAt(index); RenumberColumns(rows);
                    // The row now sitting at the removed index is selected, or the last row when
                    // the end was removed.
                    if (rows.Count > 0) listColumnsSelected.SelectedItem = rows[Math.Min(index, rows.Count - 1)];
                    RefreshColumnPreview();
                }
                SyncAdded();
            });
        }

        private void RefreshColumnPreview()
        {
            BuildColumnsPreview();
            // Rebuilds the column chips as well, since a removed column may have taken filter
            // columns with it.
            if (_loaded) BuildColumnChips();    // The filter columns may have left with the removed one.
        }

        private void RenumberColumns(ObservableCollection<McRow> rows)
        {
            int n = rows.Count;
            // With n = 3 the badges become 1, 2, 3; the first row cannot move up and the last
            // cannot move down.
            for (int i = 0; i < n; i++) { rows[i].Badge = (i + 1).ToString(); rows[i].CanUp = i > 0; rows[i].CanDown = i < n - 1; }
            lblColumnsSelected.Text = "VISIBLE (" + n + ")";
        }

        // Drag-and-drop reorder: update the model behind the already-moved row, then give it back a working Up/Down affordance.
        private void ColumnsReordered(object sender, McReorderedEventArgs e) => MoveColumn(e.From, e.To);

        /// <summary>
        /// Removing a column and re-inserting it at `to` matches ObservableCollection.Move. For
        /// example, [A,B,C] with from 0 and to 2 becomes [B,C,A] in both the model and the rows.
        /// </summary>
        private void MoveColumn(int from, int to)
        {
            int n = _work.Columns.Count;
            if (!_loaded || from == to || from < 0 || to < 0 || from >= n || to >= n) return;
            Mutate(() => { IDisplayColumn column = _work.Columns[from]; _work.Columns.RemoveAt(from); _work.Columns.Insert(to, column); },
                   () =>
                   {
                       // `n` is read before the move, and a move keeps the count, so a mismatch
                       // means the rows are out of step and are rebuilt.
                       if (!(listColumnsSelected.ItemsSource is ObservableCollection<McRow> rows) || rows.Count != n)
                       { RebuildColumns(); return; }
                       rows.Move(from, to); RenumberColumns(rows);
                       listColumnsSelected.SelectedItem = rows[to]; listColumnsSelected.ScrollIntoView(rows[to]);
                   });
        }

        // --- Rank page ---
        private void SortDirection_Checked(object sender, RoutedEventArgs e)
        {
            if (_building || !_loaded || !(_work is TopListStrategy top)) return;
            // A Tag of "biggest" means biggest on top; any other Tag means smallest on top.
            bool biggest = (string)((RadioButton)sender).Tag == "biggest";
            if (biggest == top.BiggestOnTop) return;
            Mutate(() => top.BiggestOnTop = biggest, SyncSort);
        }

        // Commit a typed count on blur; anything outside the server's 1..int.MaxValue is refused.
        // The Review page's count chip uses CommitChip (Enter then behaves as everywhere else).
        private void MaxRecords_LostFocus(object sender, RoutedEventArgs e)
        {
            if (_building || !_loaded || !(_work is TopListStrategy top)) return;
            // Uses the same whole-number rule as the Review count chip; a refused entry restores
            // the current count.
            if (!NumberEntry.TryParse(txtMaxRecords.Text, out double parsed) || parsed < 1 || parsed > int.MaxValue || parsed != Math.Floor(parsed))
            { Notice("Enter a whole number of results, 1 or more.", bad: true); txtMaxRecords.Text = NumberEntry.Display(top.MaxRecords.ToString(CultureInfo.InvariantCulture)); return; }
            int count = (int)parsed;
            txtMaxRecords.Text = NumberEntry.Display(count.ToString(CultureInfo.InvariantCulture));   // Shows the value as it was taken.
            if (count == top.MaxRecords) return;
            Mutate(() => top.MaxRecords = count, SyncSort);
        }

        private void OutsideHours_Click(object sender, RoutedEventArgs e)
        {
            if (_building || !_loaded || !(_work is TopListStrategy top)) return;
            // An indeterminate check box counts as off.
            bool on = hoursExtended.IsChecked == true;
            if (top.OutsideMarketHours == on) return;
            Mutate(() => top.OutsideMarketHours = on, () => UpdateRankHero(top));
        }

        private void SortChoices_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // Only a selected row whose key is a known filter can become the sort.
            if (_building || !_loaded || !(_work is TopListStrategy top) || !(listSortChoices.SelectedItem is McRow row) || !_filterByCode.TryGetValue(row.Key, out Filter f)) return;
            // Already the sort: nothing to change.
            if (top.SortBy != null && top.SortBy.InternalCode == row.Key) return;
            Mutate(() => top.SortBy = f, SyncSort);
        }

        private void WindowName_TextChanged(object sender, TextChangedEventArgs e)
        {
            if (_building || !_loaded) return;
            // Written directly rather than through Mutate, then UpdateChrome refreshes the
            // surrounding view.
            _work.WindowName = txtWindowName.Text;       // Per keystroke, like alert letters (an undo inside the coalescing window folds into the typing).
            UpdateChrome();
        }

        private void Flip_Click(object sender, RoutedEventArgs e)
        {
            if (!_loaded) return;
            try
            {
                // A top list flips as a TopListStrategy and anything else is cast to
                // AlertStrategy. A failed cast or a Flip error is caught and shown as a notice.
                PrepairedStrategy flipped = _work is TopListStrategy top
                    ? _manager.Flip(top)
                    : _manager.Flip((AlertStrategy)_work);
                Replace(flipped, "Flipped to the opposite direction. Undo restores the original.");
            }
            catch (Exception ex) { Notice("This strategy can't be flipped: " + ex.Message, bad: true); }
        }

        // Answer "do we have room for icons?" as the list resizes (the column widths only settle at layout).
        private void WatchIcons(ListBox list, McKind kind)
        {
            // Registers the list with its kind. Every resize then re-decides whether its rows show
            // icons.
            _iconLists[list] = kind;
            list.SizeChanged += (s, e) => ApplyIcons(list);
        }

        private void ApplyIcons(ListBox list)
        {
            // Nothing happens while `_hasIcons` is off or for lists that were never registered.
            if (!_hasIcons || !_iconLists.TryGetValue(list, out McKind kind)) return;
            // For a collection view, the underlying source collection is used, so rows filtered
            // out of view also get the flag.
            IEnumerable rows = list.ItemsSource is ICollectionView view ? view.SourceCollection : list.ItemsSource;
            if (rows == null) return;
            // The list must be at least as wide as McIconRoom.Needed for its kind before icons are
            // shown.
            bool on = list.ActualWidth >= McIconRoom.Needed(kind);
            foreach (McRow row in rows.OfType<McRow>()) row.IconsOn = on;
        }

        /// <summary>
        /// Re-applies the icon decision to every registered list.
        /// </summary>
        private void ApplyAllIcons() { foreach (ListBox list in _iconLists.Keys) ApplyIcons(list); }
    }
}
