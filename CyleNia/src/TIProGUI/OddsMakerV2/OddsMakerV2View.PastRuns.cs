/*
 * Builds the full-page list of saved strategy runs, plus a few shelf and handshake helpers that
 * share its state. PastRunsPanel creates the page's controls once. Three closures then redraw only
 * the rows (fill), the column header (fillHead) and the action footer (fillFooter) when the search
 * text, the All/Favorites segment, the days menu, a checkbox or the card's column level changes.
 * Each row is registered in _pastRows under its snapshot, and its Tag holds a paint action, so
 * picking a run repaints rows in place instead of rebuilding them. The footer's actions apply to
 * the checked runs, or to the picked run when none is checked.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using CyleNia.TIProGUI.ModernTheme;

namespace CyleNia.TIProGUI.OddsMakerV2
{
    public partial class OddsMakerV2View
    {
        // "See past runs": the shelf as a full page, with the runs listed under the filters.
        private FrameworkElement PastRunsPanel()
        {
            // The list of kept runs is read once per page build. Its count feeds the empty state's
            // "Show all" link, and its membership limits which checks and which pick the footer
            // acts on.
            var back = BackTo();                                     // the kept runs, newest first
            _pastRows.Clear();
            // Checks on runs that are no longer kept are dropped here, so the footer's "Remove N
            // runs" count only includes runs that still exist.
            _pastChecked.RemoveWhere(h => !back.Contains(h));        // the checks belong to this list

            // Three auto-height rows hold the top bar (row 0 by default), the title and the filter
            // bar; the last, star-sized row takes the rest of the height for the card.
            var page = new Grid { MaxWidth = PastRunsWidth, Margin = new Thickness(24, 14, 24, 20) };
            for (var i = 0; i < 3; i++) page.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            page.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });
            AutomationProperties.SetAutomationId(page, "PastRuns");

            var top = new DockPanel { LastChildFill = false };
            var start = new TextBlock
            {
                Text = "← Start screen", FontSize = 13, Cursor = Cursors.Hand,
                VerticalAlignment = VerticalAlignment.Center, ToolTip = "Back to what to test (Esc)",
            };
            start.SetResourceReference(TextBlock.ForegroundProperty, "AccentBrush");
            AutomationProperties.SetAutomationId(start, "PastRunsBack");
            // The text link and the ✕ button both call ReturnStart, so they leave the page the
            // same way.
            start.MouseLeftButtonUp += (s, e) => ReturnStart();
            DockPanel.SetDock(start, Dock.Left);
            top.Children.Add(start);
            var x = new Button
            {
                Content = "✕", Style = S("Mc.Button"), FontSize = 13, Padding = new Thickness(10, 4, 10, 4),
                Focusable = false, ToolTip = "Close (Esc)",
            };
            AutomationProperties.SetAutomationId(x, "PastRunsClose");
            x.Click += (s, e) => ReturnStart();
            DockPanel.SetDock(x, Dock.Right);
            top.Children.Add(x);
            page.Children.Add(top);

            var title = new StackPanel { Margin = new Thickness(0, 10, 0, 0) };
            title.Children.Add(new TextBlock { Text = "Past runs", FontSize = 22, FontWeight = FontWeights.SemiBold });
            // The note embeds the shelf's cap, formatted in the current culture, so the text
            // matches how many unstarred runs are actually kept.
            var note = Muted("Review and build on the strategies you tested. The newest "
                + OmHistoryShelf.Cap.ToString(CultureInfo.CurrentCulture)
                + " are kept, and every starred one.", 12);
            note.Margin = new Thickness(0, 2, 0, 0);
            note.TextWrapping = TextWrapping.Wrap;
            title.Children.Add(note);
            Grid.SetRow(title, 1);
            page.Children.Add(title);

            // Search, then the two filters, like the tabs above the results they filter.
            var bar = new Grid { Margin = new Thickness(0, 12, 0, 10) };
            Grid.SetRow(bar, 2);
            // The search column stretches but is capped at StockChartHeight. Column 2 is a second
            // star column used as a spacer, which pushes the days button into the far-right
            // column.
            bar.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star), MaxWidth = StockChartHeight });
            bar.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            bar.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            bar.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            var search = new TextBox
            {
                Style = S("Mc.Input"), Padding = new Thickness(8, 5, 8, 5), Text = _pastSearch,
                VerticalContentAlignment = VerticalAlignment.Center,
            };
            McHint.SetText(search, "Search runs…");
            AutomationProperties.SetAutomationId(search, "PastRunsSearch");
            bar.Children.Add(search);

            var segments = new StackPanel { Orientation = Orientation.Horizontal };
            // Both segments share _pastGroup, so checking one unchecks the other. Only their
            // Checked events are handled below, so the event from the segment being unchecked does
            // nothing.
            var all = new RadioButton
            {
                Style = S("Om.Segment"), Content = "All runs", GroupName = _pastGroup, Focusable = false,
                IsChecked = !_pastStarred,
            };
            var starred = new RadioButton
            {
                Style = S("Om.Segment"), Content = "☆ Favorites", GroupName = _pastGroup, Focusable = false,
                IsChecked = _pastStarred, ToolTip = "The runs you starred: they are kept for good",
            };
            AutomationProperties.SetAutomationId(all, "PastRunsAll");
            AutomationProperties.SetAutomationId(starred, "PastRunsFavorites");
            segments.Children.Add(all);
            segments.Children.Add(starred);
            var group = new Border { Style = S("Om.SegmentGroup"), Child = segments, Margin = new Thickness(10, 0, 0, 0) };
            Grid.SetColumn(group, 1);
            bar.Children.Add(group);

            // How far back, as a menu.
            var days = new Button
            {
                Style = S("Mc.Button"), Padding = new Thickness(12, 5, 12, 5), Focusable = false,
                HorizontalAlignment = HorizontalAlignment.Right,
            };
            AutomationProperties.SetAutomationId(days, "PastRunsDays");
            // StaysOpen = false closes the popup on any click outside it. Its items are rebuilt by
            // FillPastDaysMenu each time the button is clicked.
            var daysMenu = new Popup
            {
                PlacementTarget = days, Placement = PlacementMode.Bottom, StaysOpen = false,
                AllowsTransparency = true, VerticalOffset = 4,
            };
            Grid.SetColumn(days, 3);
            bar.Children.Add(days);
            bar.Children.Add(daysMenu);
            page.Children.Add(bar);

            // Top alignment lets the card hug a short list instead of stretching over the whole
            // last row.
            var card = new Border
            {
                CornerRadius = new CornerRadius(10), BorderThickness = new Thickness(1),
                VerticalAlignment = VerticalAlignment.Top,
            };
            Grid.SetRow(card, 3);
            card.SetResourceReference(Border.BackgroundProperty, "SurfaceBrush");
            card.SetResourceReference(Border.BorderBrushProperty, "LineBrush");
            // The DockPanel's children are added in this order: footer docked to the bottom,
            // header docked to the top, then the scroller as the last child, which fills whatever
            // space is left between them.
            var cardBody = new DockPanel { LastChildFill = true };
            card.Child = cardBody;

            // The actions stay down at the foot of the card, on the feed's bottom border.
            var footer = new Border
            {
                BorderThickness = new Thickness(0, 1, 0, 0), Padding = new Thickness(16, 10, 12, 10),
            };
            footer.SetResourceReference(Border.BorderBrushProperty, "LineBrush");
            AutomationProperties.SetAutomationId(footer, "PastRunsFooter");
            DockPanel.SetDock(footer, Dock.Bottom);
            cardBody.Children.Add(footer);

            // fit is the column level: 0 shows every column, 1 drops the curve, and 2 also drops
            // the win rate and the trades. The closures below capture it, and SizeChanged updates
            // it.
            var fit = 0;
            // One check-all box lives for the whole page. fillHead moves it into each new header
            // grid it builds.
            var checkAll = new CheckBox
            {
                Style = S("Mc.Check"), Focusable = false, HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center, ToolTip = "Check every run shown",
            };
            AutomationProperties.SetAutomationId(checkAll, "PastRunsCheckAll");

            // The column titles, on the feed's header style: the feed's separator, its size,
            // and the feed's own padding, so a column sits over the figure under it.
            var head = new Border
            {
                BorderThickness = new Thickness(0, 0, 0, 1),
                Padding = new Thickness(0, 8, 0, 8),
            };
            head.SetResourceReference(Border.BorderBrushProperty, "LineBrush");
            DockPanel.SetDock(head, Dock.Top);
            cardBody.Children.Add(head);

            var rows = new StackPanel();
            var scroll = new ScrollViewer
            {
                Content = rows, VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
                HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled, Focusable = false,
            };
            AutomationProperties.SetAutomationId(scroll, "PastRunsRows");
            // The scroller is kept in a field so that other code of the view can reach the run
            // list's scroll position.
            _pastScroll = scroll;
            cardBody.Children.Add(scroll);

            page.Children.Add(card);

            // Checking or resizing only redraws the run list and the check-all box, not the whole page.
            // Redrawing the page on each change reset the scroll to the top, so a long list scrolled
            // itself back up.
            var filling = false;
            var drawn = false;
            // Declaring both as null first lets the lambdas below refer to them: the empty state's
            // reset calls fill from inside fill, and _pastPick calls fillFooter.
            Action fill = null, fillFooter = null;
            // This is the pick path that the public PickPastRun uses. It stores the pick, runs
            // every row's paint action from its Tag, then rebuilds the footer.
            _pastPick = h =>
            {
                _pastPicked = h;
                foreach (var pair in _pastRows)
                    (pair.Value.Tag as Action)?.Invoke();
                fillFooter?.Invoke();
            };
            Action fillHead = () =>
            {
                // The header's check state counts only the rows now listed. With 5 shown and 2 of
                // them checked, n is 2, so the box goes indeterminate (null). With 0 or 5 checked
                // it is false or true. With no rows shown, n is 0, which tests first, so the box
                // is false.
                var shown = _pastRows.Keys.ToList();
                var n = shown.Count(_pastChecked.Contains);
                filling = true;
                checkAll.IsChecked = n == 0 ? (bool?)false : n == shown.Count ? true : (bool?)null;
                filling = false;
                var cols = PastColumns(fit);
                // An element can have only one visual parent, so the check-all box is taken out of
                // the previous header grid before it joins the new one.
                var holder = checkAll.Parent as Panel;
                if (holder != null) holder.Children.Remove(checkAll);
                cols.Children.Add(checkAll);
                Action<string, int> label = (text, column) =>
                {
                    var t = new TextBlock
                    {
                        Text = text, FontSize = 13, FontWeight = FontWeights.SemiBold,
                        VerticalAlignment = VerticalAlignment.Center,
                    };
                    Grid.SetColumn(t, column);
                    cols.Children.Add(t);
                };
                // Each label goes in the same column index that PastRow uses. Column 0 is the
                // check-all box, and the curve and stats labels follow the same fit tests as the
                // row cells.
                label("★", 1);
                label("Strategy", 2);
                if (fit == 0) label("Curve", 3);
                label("Result", 4);
                if (fit < 2)
                {
                    label("Win rate", 5);
                    label("Trades", 6);
                }
                label("Tested", 7);
                head.Child = cols;
            };
            fillFooter = () =>
            {
                // The actions act on the checked runs, or on the picked one when none are checked.
                var checkedBack = back.Where(_pastChecked.Contains).ToList();
                var controlPanel = new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Left };
                // A pick is acted on only while its run is still kept.
                var picked = _pastPicked != null && back.Contains(_pastPicked) ? _pastPicked : null;
                if (picked != null)
                {
                    var view = PastButton("View results", "PastRunsView", true, "Open its result window again");
                    view.Click += (s, e) => ViewResults(picked);
                    controlPanel.Children.Add(view);
                }
                // With 3 runs checked, the button reads "Remove 3 runs" whatever is picked. With
                // none checked and one picked, it reads "Remove" and acts on that run. With
                // neither, no Remove button is added.
                var some = checkedBack.Count > 0
                    ? checkedBack
                    : (picked != null ? new List<OmStrategySnapshot> { picked } : new List<OmStrategySnapshot>());
                if (some.Count > 0)
                {
                    var remove = PastButton(some.Count == 1 ? "Remove" : "Remove " + some.Count.ToString("N0", CultureInfo.CurrentCulture) + " runs",
                        "PastRunsRemove", false, "Take them off your past runs");
                    // The gap is added only when a View button sits before Remove.
                    if (controlPanel.Children.Count > 0) remove.Margin = new Thickness(12, 0, 0, 0);
                    remove.Click += (s, e) => RemovePastRuns(some);
                    controlPanel.Children.Add(remove);
                }
                footer.Child = controlPanel;
                // With no buttons the footer collapses, so no empty strip with a top border
                // remains under the list.
                footer.Visibility = controlPanel.Children.Count > 0 ? Visibility.Visible : Visibility.Collapsed;
            };
            fill = () =>
            {
                // The store filters by the search text, the day range and the starred flag
                // together. The button's caption is refreshed from the same day range.
                var found = OmRecentStore.Search(_pastSearch, _pastDays, _pastStarred);
                days.Content = OmHistoryShelf.DaysWords(_pastDays);
                // The rows and their registry are cleared together; each PastRow call below
                // registers its row again.
                _pastRows.Clear();
                rows.Children.Clear();
                if (found.Length == 0)
                {
                    // The reset clears all three filters in the fields, writes the controls under
                    // the filling guard so their handlers don't each start a redraw, then fills
                    // once. Checking "All" also unchecks Favorites through the shared group.
                    rows.Children.Add(PastEmpty(back.Count, () =>
                    {
                        _pastSearch = "";
                        _pastDays = OmPastDays.All;
                        _pastStarred = false;
                        filling = true;
                        search.Text = "";
                        all.IsChecked = true;
                        filling = false;
                        fill();
                    }));
                }
                // Each row's checkbox calls this to refresh only the header and footer, leaving
                // the rows, and so the scroll position, as they are.
                Action changed = () => { fillHead(); fillFooter(); };
                foreach (var h in found) rows.Children.Add(PastRow(h, fit, changed));
                // A pick that the new filter hides is dropped, so the footer's View and Remove
                // buttons cannot act on a run that is out of sight.
                if (_pastPicked != null && !_pastRows.ContainsKey(_pastPicked)) _pastPicked = null;
                fillHead();
                fillFooter();
            };
            // Typing a search is the classic live filter point.
            search.TextChanged += (s, e) => { if (!filling) { _pastSearch = search.Text; fill(); } };
            all.Checked += (s, e) => { if (!filling) { _pastStarred = false; fill(); } };
            starred.Checked += (s, e) => { if (!filling) { _pastStarred = true; fill(); } };
            checkAll.Checked += (s, e) =>
            {
                if (filling) return;
                // Check-all adds or removes only the runs now listed. It then redraws, so every
                // row's checkbox is rebuilt from the set.
                foreach (var h in _pastRows.Keys) _pastChecked.Add(h);
                fill();
            };
            checkAll.Unchecked += (s, e) =>
            {
                if (filling) return;
                foreach (var h in _pastRows.Keys) _pastChecked.Remove(h);
                fill();
            };
            // How far back. The button says what it shows and opens a menu to change it.
            days.Click += (s, e) =>
            {
                // The menu is refilled on each open, and picking a range redraws through fill.
                FillPastDaysMenu(days, daysMenu, () => fill());
                daysMenu.IsOpen = true;
            };
            // Only on size change, which WPF already throttles.
            card.SizeChanged += (s, e) =>
            {
                // A redraw happens only when the width crosses into a different column level, and
                // only after the first draw. A resize within one level leaves the rows alone.
                var level = PastColumnLevel(e.NewSize.Width);
                if (level != fit && drawn) { fit = level; fill(); }
            };
            // The first fill runs synchronously before the page is returned, and only after that
            // does drawn turn true.
            fill.Invoke();
            drawn = true;
            return page;
        }

        // Columns: check, star, name, curve, result, win rate, trades, time. Narrower levels drop
        // the curve first, then the win rate and the trades.
        private static Grid PastColumns(int fit)
        {
            // There are eight widths, one per column. -1 becomes a star column for the name, and 0
            // hides a column. At fit 0 the fixed columns total 584 pixels; at fit 1 the curve's
            // 170 goes, leaving 414; at fit 2 the win rate's 80 and the trades' 70 also go,
            // leaving 264.
            var widths = new[] { 40, 28, -1, fit > 0 ? 0 : 170, 104, fit > 1 ? 0 : 80, fit > 1 ? 0 : 70, 92 };
            var g = new Grid();
            foreach (var w in widths) g.ColumnDefinitions.Add(new ColumnDefinition
            {
                Width = w < 0 ? new GridLength(1, GridUnitType.Star) : new GridLength(w),
            });
            return g;
        }

        // Every run is shown: a run's own checkbox, then the actions at the foot applying to what is
        // checked, or to the picked run.
        private Border PastRow(OmStrategySnapshot h, int fit, Action picked)
        {
            // The closures below capture run, not the loop variable of the caller.
            var run = h;
            // The automation ids join the name and run number with an underscore, using invariant
            // digits. Two runs with the same name and number would get the same ids.
            var id = h.Name + "_" + h.RunNumber.ToString(CultureInfo.InvariantCulture);
            var cols = PastColumns(fit);
            // The accent strip spans all eight columns at the left edge and is shown only while
            // this run is picked.
            var bar = new Border
            {
                Width = 3, HorizontalAlignment = HorizontalAlignment.Left, CornerRadius = new CornerRadius(0, 2, 2, 0),
                Visibility = Visibility.Collapsed,
            };
            bar.SetResourceReference(Border.BackgroundProperty, "AccentBrush");
            Grid.SetColumnSpan(bar, 8);
            cols.Children.Add(bar);
            // IsChecked is set in the initializer, before the handlers are attached, so rebuilding
            // a checked row does not fire Checked and re-add it.
            var check = new CheckBox
            {
                Style = S("Mc.Check"), Focusable = false, HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center, IsChecked = _pastChecked.Contains(h),
                ToolTip = "Check it to remove it with others",
            };
            AutomationProperties.SetAutomationId(check, "PastRunCheck_" + id);
            // A checkbox updates the shared set, then calls picked, which refreshes the header's
            // tri-state and the footer's counts.
            check.Checked += (s, e) => { _pastChecked.Add(run); picked(); };
            check.Unchecked += (s, e) => { _pastChecked.Remove(run); picked(); };
            cols.Children.Add(check);
            var star = new TextBlock
            {
                Text = h.Pinned ? "★" : "☆", FontSize = 16, Cursor = Cursors.Hand,
                VerticalAlignment = VerticalAlignment.Center, HorizontalAlignment = HorizontalAlignment.Center,
                ToolTip = h.Pinned ? "Unstar: it can drop off the history again" : "Star: keep it for good, and in Favorites",
            };
            star.SetResourceReference(TextBlock.ForegroundProperty, h.Pinned ? "WorkingBrush" : "TextMutedBrush");
            AutomationProperties.SetAutomationId(star, "PastRunStar_" + id);
            // A click on the star toggles it, without picking the row under it.
            star.MouseLeftButtonDown += (s, e) => e.Handled = true;
            star.MouseLeftButtonUp += (s, e) =>
            {
                // Handling the release keeps the row from being picked. The toggle flips Pinned on
                // the snapshot itself, then reports the change to the store through Touched.
                e.Handled = true;
                run.Pinned = !run.Pinned;
                OmRecentStore.Touched();
            };
            Grid.SetColumn(star, 1);
            cols.Children.Add(star);
            var names = new StackPanel { VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(6, 0, 10, 0) };
            names.Children.Add(new TextBlock
            {
                Text = string.IsNullOrWhiteSpace(h.Name) ? "Strategy" : h.Name, FontSize = 13, FontWeight = FontWeights.SemiBold,
                TextTrimming = TextTrimming.CharacterEllipsis, ToolTip = h.Name,
            });
            var words = OmHistoryShelf.RunWords(h);
            if (words.Length > 0) names.Children.Add(Muted(words, 11));
            Grid.SetColumn(names, 2);
            cols.Children.Add(names);
            // A curve needs at least two points and is drawn only at the widest level. Its color
            // compares the last point with the first: 100 then 120 is a gain, 120 then 100 is a
            // loss, and equal ends are muted.
            if (fit == 0 && h.Curve != null && h.Curve.Length > 1)
            {
                var first = h.Curve[0];
                var last = h.Curve[h.Curve.Length - 1];
                var spark = new OmSparkline
                {
                    Values = h.Curve, Height = 24,
                    Margin = new Thickness(0, 0, 18, 0), VerticalAlignment = VerticalAlignment.Center,
                };
                spark.SetResourceReference(OmSparkline.StrokeProperty,
                    last > first ? "GainBrush" : (last < first ? "LossBrush" : "TextMutedBrush"));
                Grid.SetColumn(spark, 3);
                cols.Children.Add(spark);
            }
            // The score is Made, unless Made is NaN, in which case ReturnPercent is used. Made as
            // NaN with ReturnPercent at 3.2 gives a gain color. An untested run, a NaN score or a
            // zero score is muted.
            double score = double.IsNaN(h.Made) ? h.ReturnPercent : h.Made;
            var headline = new TextBlock
            {
                Text = OmHistoryShelf.Headline(h), FontSize = 14, FontWeight = FontWeights.SemiBold,
                VerticalAlignment = VerticalAlignment.Center, TextTrimming = TextTrimming.CharacterEllipsis,
            };
            headline.SetResourceReference(TextBlock.ForegroundProperty,
                !OmHistoryShelf.Tested(h) || double.IsNaN(score) || score == 0
                    ? "TextMutedBrush"
                    : (score > 0 ? "GainBrush" : "LossBrush"));
            Grid.SetColumn(headline, 4);
            cols.Children.Add(headline);
            // fit <= 1 is the same test as the header's fit < 2, so these cells sit under the Win
            // rate and Trades titles.
            if (fit <= 1)
            {
                var winR = new TextBlock { Text = OmHistoryShelf.WinRateWords(h), FontSize = 13, VerticalAlignment = VerticalAlignment.Center };
                Grid.SetColumn(winR, 5);
                cols.Children.Add(winR);
                var tot = new TextBlock
                {
                    Text = OmHistoryShelf.Tested(h) ? h.Trades.ToString("N0", CultureInfo.CurrentCulture) : "—", FontSize = 13,
                    VerticalAlignment = VerticalAlignment.Center,
                };
                Grid.SetColumn(tot, 6);
                cols.Children.Add(tot);
            }
            // The cell shows only the time of day; the tooltip carries the full date and time
            // through the "f" format.
            var dated = Muted(h.SavedAt.ToString("h:mm tt", CultureInfo.CurrentCulture), 12);
            dated.VerticalAlignment = VerticalAlignment.Center;
            dated.ToolTip = h.SavedAt.ToString("f", CultureInfo.CurrentCulture);
            Grid.SetColumn(dated, 7);
            cols.Children.Add(dated);
            var row = new Border
            {
                Child = cols, MinHeight = 46,
                Background = Brushes.Transparent, Cursor = Cursors.Hand,
            };
            AutomationProperties.SetAutomationId(row, "PastRun_" + id);
            _pastRows[h] = row;
            // The picked run is marked; hover shows too.
            Action paint = () =>
            {
                var sel = ReferenceEquals(_pastPicked, run);
                bar.Visibility = sel ? Visibility.Visible : Visibility.Collapsed;
                if (sel) row.SetResourceReference(Border.BackgroundProperty, "AccentBrushSoft");
                else if (row.IsMouseOver) row.SetResourceReference(Border.BackgroundProperty, "AltRowBrush");
                else row.Background = Brushes.Transparent;
            };
            row.Tag = paint;
            paint();
            row.MouseEnter += (s, e) => paint();
            row.MouseLeave += (s, e) => paint();
            // A single click picks the run on release. A double click, seen on the second press,
            // opens its results and is marked handled.
            row.MouseLeftButtonUp += (s, e) => PickPastRun(run, picked);
            row.MouseLeftButtonDown += (s, e) =>
            {
                if (e.ClickCount == 2) { e.Handled = true; ViewResults(run); }
            };
            return row;
        }

        /// <summary>
        /// Moves the pick and repaints every listed row. Here the callback is the changed action
        /// from fill, which rebuilds the header and the footer.
        /// </summary>
        private void PickPastRun(OmStrategySnapshot h, System.Action footer)
        {
            _pastPicked = h;
            foreach (var pair in _pastRows)
                (pair.Value.Tag as System.Action)?.Invoke();        // the selection moves in place
            footer?.Invoke();                                      // the actions are for this run
        }

        // The same pick as clicking the row, for automation: a control can click a label inside a
        // card, but not the card's own surface, its row's border.
        public void PickPastRun(OmStrategySnapshot h)
        {
            // Runs that are not currently listed, and null, are ignored. Until the panel has been
            // built, _pastPick is null and nothing happens.
            if (h != null && _pastRows.ContainsKey(h)) _pastPick?.Invoke(h);
        }

        private UIElement PastEmpty(int kept, Action showAll)
        {
            var box = new StackPanel { Margin = new Thickness(16, 18, 16, 18), HorizontalAlignment = HorizontalAlignment.Center };
            // The scope phrase: "" for all days, " today" for today, otherwise " in the " followed
            // by the range's words in lower case.
            var scope = _pastDays == OmPastDays.All ? "" : (_pastDays == OmPastDays.Today ? " today" : " in the " + OmHistoryShelf.DaysWords(_pastDays).ToLowerInvariant());
            // The search text takes priority, then the Favorites filter. A search for "gap"
            // limited to today reads "No runs match “gap” today." Favorites with no day limit gets
            // the hint on how to star a run.
            string said = _pastSearch.Trim().Length > 0
                ? "No runs match “" + _pastSearch.Trim() + "”" + scope + "."
                : (_pastStarred
                    ? (scope.Length == 0 ? "No starred runs yet. Star a run (☆) to keep it here for good." : "No starred runs" + scope + ".")
                    : "No runs" + scope + ".");
            var empty = Muted(said, 13);
            empty.HorizontalAlignment = HorizontalAlignment.Center;
            AutomationProperties.SetAutomationId(empty, "PastRunsEmpty");
            box.Children.Add(empty);
            var show = new TextBlock
            {
                Text = "Show all " + kept.ToString("N0", CultureInfo.CurrentCulture) + (kept == 1 ? " run" : " runs"),
                FontSize = 13, Cursor = Cursors.Hand, HorizontalAlignment = HorizontalAlignment.Center,
                Margin = new Thickness(0, 6, 0, 0),
            };
            show.SetResourceReference(TextBlock.ForegroundProperty, "AccentBrush");
            AutomationProperties.SetAutomationId(show, "PastRunsShowAll");
            show.MouseLeftButtonUp += (s, e) => showAll();
            box.Children.Add(show);
            return box;
        }

        // A footer button, primary or not, over the theme's own button template.
        private Button PastButton(string text, string id, bool primary, string tip)
        {
            // Primary buttons use the theme's primary style, others the plain one. Like the page's
            // other buttons, they are not focusable.
            var b = new Button { Content = text, Style = S(primary ? "Mc.PrimaryButton" : "Mc.Button") };
            b.FontSize = 13;
            b.Padding = new Thickness(14, 5, 14, 5);
            b.Focusable = false;
            b.ToolTip = tip;
            AutomationProperties.SetAutomationId(b, id);
            return b;
        }

        // Taken off the past runs, with how many said.
        private void RemovePastRuns(List<OmStrategySnapshot> some)
        {
            // Runs are unchecked before they leave the store, so the check set holds no removed
            // runs.
            foreach (var h in some) _pastChecked.Remove(h);
            var removed = OmRecentStore.Remove(some);
            // The message uses the count the store reports as removed, not the size of the list
            // passed in.
            ShowToast(removed == 1
                ? "Removed 1 run from your past runs."
                : "Removed " + removed.ToString("N0", CultureInfo.CurrentCulture) + " runs from your past runs.");
        }

        private void ViewResults(OmStrategySnapshot h)
        {
            if (h == null) return;
            // A run that still holds its result is restored with true, and nothing is run again.
            if (h.Run != null)
            {
                RestoreStrategy(h, true);
                return;
            }
            // Re-running is refused while AutoWorking is set; a toast tells the user to stop or
            // wait.
            if (AutoWorking)
            {
                ShowToast("The work is still going. Stop it first, or wait for it to finish.");
                return;
            }
            // A test from an earlier session kept no trades, so it is run again.
            RestoreStrategy(h, false);
            // After the strategy is restored, the test starts only if the snapshot has a setup and
            // the view has a non-blank config. The side passed to StartTest comes from
            // _s.Setup.Long.
            if (h.Setup == null || string.IsNullOrWhiteSpace(_config)) return;
            StartTest(_s.Setup.Long, false);
            ShowToast("Testing " + (string.IsNullOrWhiteSpace(h.Name) ? "it" : h.Name)
                + " again: the trades of a test from an earlier session are not kept.");
        }

        // A starter strategy on the handshake, while there are no past runs and it is not chosen yet.
        private void AddStarter(StackPanel p)
        {
            // The starter card appears only when no runs are kept and the current config is not
            // already the starter's. The same config string is used in UseStarter, so the two must
            // match for this test to hide the card.
            if (BackTo().Count > 0
                || _config == "form=1&Sh_NHP=on&MinFCP=2&MinRV=2&MinTV=300000&MinVol1=1000&MinVol5=300&X_NYSE=on&X_ARCA=on&X_AMEX=on&XN=on&WN=Buy+Breakouts")
                return;
            // Sits where the menu's defaults row would be: a clear first step, never "the recommended".
            p.Children.Add(HandshakeLabel("START HERE"));
            var row = new StackPanel { Orientation = Orientation.Horizontal };
            var arrow = new TextBlock
            {
                Text = "↑", FontSize = 30, FontWeight = FontWeights.Bold,
                VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 16, 0),
            };
            arrow.SetResourceReference(TextBlock.ForegroundProperty, "GainBrush");
            row.Children.Add(arrow);
            var txt = new StackPanel { VerticalAlignment = VerticalAlignment.Center };
            txt.Children.Add(new TextBlock { Text = "Buy Breakouts", FontSize = 18, FontWeight = FontWeights.SemiBold });
            txt.Children.Add(Muted("Stocks making new highs with real volume behind them. Ready to test.", 13));
            row.Children.Add(txt);
            // The card is laid out as a handshake choice in the gain color, with its own outer
            // margin and inner padding, and is centered on the handshake.
            var card = HandshakeChoice(row, false, "GainBrush",
                new Thickness(0, 0, 0, 18), new Thickness(22, 14, 26, 14));
            card.HorizontalAlignment = HorizontalAlignment.Center;
            card.ToolTip = "Sets it up as your strategy, buying. You choose what then, and press Go.";
            AutomationProperties.SetAutomationId(card, "HandshakeStarter");
            card.MouseLeftButtonUp += (x, ev) => UseStarter();
            p.Children.Add(card);
        }

        // The starter as a stock strategy: buy it, over what was there.
        private void UseStarter()
        {
            // The starter is chosen as a stock strategy, set to the buying side, taken out of
            // picking mode, and then the handshake is rebuilt to show the new state.
            ChooseStockStrategy("form=1&Sh_NHP=on&MinFCP=2&MinRV=2&MinTV=300000&MinVol1=1000&MinVol5=300&X_NYSE=on&X_ARCA=on&X_AMEX=on&XN=on&WN=Buy+Breakouts", "Buy Breakouts");
            _handshakeSide = OmSidePick.Long;                        // what the user came for: buying
            PickingAnother = false;
            BuildHandshake();
        }

        // One shelf row's own choices, here on the shelf, not also up on the two-sided handshake.
        private Border UseItMenu(OmStrategySnapshot h, Action close)
        {
            var items = new StackPanel { MinWidth = 230 };
            // The run's own setup and alert config are preferred when present; otherwise the
            // snapshot's setup and config are used. A blank AlertConfig falls back to Config.
            var setupGone = h.Run != null && h.Run.Setup != null ? h.Run.Setup : h.Setup;
            var chosen = h.Run != null && !string.IsNullOrWhiteSpace(h.Run.AlertConfig) ? h.Run.AlertConfig : h.Config;
            // The window name is built from the run's name, its side and the setup's hold words,
            // or an empty string when there is no setup.
            var nameHere = OmPutToWork.WindowName(h.Name, h.Long, setupGone == null ? "" : OmPlain.HoldOf(setupGone));
            // Whether anyone subscribes to the open request is passed as the row's third argument.
            // Each action closes the menu first, and a null result shows the "did not open" toast.
            items.Children.Add(MenuRow("Open as an Alert window", "HistoryUseAlert", OpenAsAlertWindowRequested != null, () =>
            {
                close();
                var opened = OpenAsAlertWindowRequested?.Invoke(OmPutToWork.AlertConfig(chosen, nameHere), nameHere);
                ShowToast(opened == null ? "The alert window did not open." : "Opened as an alert window: " + nameHere + ".");
            }));
            items.Children.Add(MenuRow("Open as a Top List", "HistoryUseTopList", OpenAsTopListRequested != null, () =>
            {
                close();
                var list = OmPutToWork.TopList(chosen, nameHere);
                var opened = OpenAsTopListRequested?.Invoke(list.Config, nameHere);
                ShowToast(opened == null ? "The top list did not open." : "Opened as a top list: " + nameHere + ". " + list.Note);
            }));
            // Removing the run also refreshes the recent-runs menu, and rebuilds the handshake
            // when it is showing.
            items.Children.Add(MenuRow("Remove from past runs", "HistoryRemove", true, () =>
            {
                close();
                OmRecentStore.Remove(h);
                RefreshRecentMenu();
                if (HandshakeShowing) BuildHandshake();
            }));
            var menu = new Border
            {
                Child = items, CornerRadius = new CornerRadius(8), BorderThickness = new Thickness(1),
                Padding = new Thickness(0, 4, 0, 4),
            };
            menu.SetResourceReference(Border.BackgroundProperty, "SurfaceBrush");
            menu.SetResourceReference(Border.BorderBrushProperty, "LineHoverBrush");
            return menu;
        }
    }
}
