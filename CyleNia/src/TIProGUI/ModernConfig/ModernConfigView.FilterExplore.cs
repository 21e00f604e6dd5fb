/*
 * Builds the filter-explore area of the config view and the live readings shown on its cards. A
 * row of goal segments picks which cards appear. Cards are chosen by search term, by a ranked
 * popular list, or by goal, and each card has add, help and live-reading parts. The live readings
 * run as a pipeline. ForgetLiveCards drops the old cards, LiveLineFor registers each new card's
 * line, and ScheduleLive waits for a pause before calling AskLive. AskLive fills lines from the
 * cache or queues their codes, AskLiveFor keeps at most three top-list requests going at once, and
 * LiveArrived writes each summary and starts the next queued code. A round counter shared by these
 * steps drops answers that arrive after the cards were rebuilt, and the file also restores and
 * saves the card-or-list choice.
 */
namespace CyleNia.TIProGUI.ModernConfig
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using System.Security.Cryptography;
    using System.Windows;
    using System.Windows.Controls;
    using System.Windows.Documents;
    using System.Windows.Media;
    using System.Windows.Threading;
    using System.Windows.Media.Animation;
    using System.Windows.Shapes;
    using CyleNia.MiscSupport;
    using CyleNia.ZenbeLio;
    using CyleNia.ZenbeLio.Configuration;
    using CyleNia.ZenbeLio.Interfaces;
    using CyleNia.TIProGUI;

    public partial class ModernConfigView
    {
        /// <summary>
        /// Rebuilds the goal row and guide cards for the current goal or search; byKeyword holds
        /// filters matched by keyword elsewhere and may be null. Nothing happens until filterGoals
        /// exists.
        /// </summary>
        private void BuildFilterExplore(string term, bool searching, HashSet<object> byKeyword)
        {
            if (filterGoals == null) return;

            // Goal segments are created only on the first call; later calls reuse them and only
            // refresh the cards.
            if (filterGoals.Children.Count == 0)
            {
                // The flag stays raised while the segments are created and is cleared in finally,
                // even if FindResource throws.
                _buildingGoals = true;
                try
                {
                    foreach (var goal in FilterGuide.Goals)
                    {
                        var b = new RadioButton
                        {
                            Content = goal.Title,
                            Tag = goal.Key,
                            GroupName = "mcfiltergoal",
                            Style = (Style)FindResource("Mc.Segment"),
                            ToolTip = goal.Blurb,
                            IsChecked = goal.Key == _filterGoal
                        };
                        filterGoals.Children.Add(b);
                    }
                    // Handlers are attached only after every segment exists and has its IsChecked
                    // set, so the initial check of the current goal does not raise
                    // FilterGoal_Checked.
                    foreach (var rb in filterGoals.Children.OfType<RadioButton>())
                        rb.Checked += FilterGoal_Checked;
                }
                finally { _buildingGoals = false; }
            }

            var chosen = FilterGuide.Goal(_filterGoal);
            // A search always overrides the goal: the chip row shows, and the guide cards are
            // hidden, only when not searching and the goal is "all".
            bool all = !searching && chosen.Key == "all";

            lblExplore.Text = searching ? "Filters for \"" + term + "\"" : "What are you looking for?";
            lblExplore.Visibility = searching ? Visibility.Visible : Visibility.Collapsed;
            txtFilterGoal.Text = chosen.Blurb;
            FoldFilterGoals(searching, chosen.Title);
            lblFilterChips.Visibility = filterChips.Visibility = all ? Visibility.Visible : Visibility.Collapsed;

            filterGuideCards.Visibility = all ? Visibility.Collapsed : Visibility.Visible;
            // The old cards and their live lines are dropped together, so no request still running
            // can write into a card that is gone.
            filterGuideCards.Children.Clear();
            ForgetLiveCards();
            btnFilterGoalMore.Visibility = Visibility.Collapsed;
            if (all)
            {
                txtNoFilterMatch.Visibility = Visibility.Collapsed;
                return;
            }

            // A null filter list becomes empty, and every branch below then yields no matches.
            var filters = _manager.FiltersInOrder?.ToList() ?? new List<Filter>();
            // Searching keeps a filter if its title matches, it is in byKeyword, or
            // FilterGuide.Means accepts it. A goal keeps what the goal Has. Both put filters that
            // have an explanation first, then sort by title ignoring case. "popular" instead
            // takes, for each PopularRanks pattern in rank order, the first filter whose title
            // matches; patterns with no match drop out, and Distinct keeps a filter matched twice
            // only at its earlier rank.
            List<Filter> matches;
            if (searching)
                matches = filters.Where(f =>
                        ClassicSearch.MatchesOrContains(term, new[] { ColumnTitle(f) })
                        || (byKeyword != null && byKeyword.Contains(f))
                        || FilterGuide.Means(term, f.Description, f.Units))
                    .OrderByDescending(f => FilterGuide.Explain(f.Description, f.Units) != null)
                    .ThenBy(f => ColumnTitle(f), StringComparer.CurrentCultureIgnoreCase)
                    .ToList();
            else if (chosen.Key == "popular")
                matches = PopularRanks
                    .Select(p => filters.FirstOrDefault(f => p.IsMatch(ColumnTitle(f))))
                    .Where(f => f != null)
                    .Distinct()
                    .ToList();
            else
                matches = filters.Where(f => chosen.Has(f.Description, f.Units))
                    .OrderByDescending(f => FilterGuide.Explain(f.Description, f.Units) != null)
                    .ThenBy(f => ColumnTitle(f), StringComparer.CurrentCultureIgnoreCase)
                    .ToList();

            // The no-match caption is only for searches; an empty goal gets the GoalEmpty row
            // below instead.
            txtNoFilterMatch.Visibility = searching && matches.Count == 0 ? Visibility.Visible : Visibility.Collapsed;

            if (!searching && matches.Count == 0)
            {
                // Say that nothing matches, and offer the way back out, rather than
                // leaving a bare caption up.
                filterGuideCards.Children.Add(GoalEmpty(
                    "No filter here on this server yet.",
                    "Show all filters", () =>
                    {
                        // Checking the segment tagged "all" raises FilterGoal_Checked, which was
                        // attached when the segments were built.
                        foreach (var rb in filterGoals.Children.OfType<RadioButton>())
                        if ((string)rb.Tag == "all") rb.IsChecked = true;
                    }));
                // Returns before ScheduleLive, so the empty state sends no live requests.
                return;
            }

            // A goal page shows 24 cards until "show all" is on; a search or show-all shows up to
            // 200. With 30 matches on a goal, 24 cards appear and the button below reads "Show all
            // 30 …".
            var shown = searching || _filterGoalShowAll ? matches.Take(200) : matches.Take(24);
            int n = 0;
            foreach (var f in shown)
            {
                // The code is copied to a local so each card's help and add actions keep their own
                // filter.
                string code = f.InternalCode;
                var icon = ChannelIcons.ForRank(f.Description, true);
                // n++ gives each card the next tint index in display order.
                filterGuideCards.Children.Add(GuideCard(
                    ColumnTitle(f), null,
                    FilterGuide.Explain(f.Description, f.Units), icon, ChannelBrush(TopListCategory.Quote, n++, icon),
                    () => GuiEnvironment.gotoHelpForFilter(code),
                    () => AddFilterFromChip(code),
                    IsActiveFilter(code), LiveLineFor(code)));
            }
            // Scheduled after all cards exist, so the delayed ask sees every live line.
            ScheduleLive();

            if (!searching && !_filterGoalShowAll && matches.Count > 24)
            {
                btnFilterGoalMore.Content = "Show all " + matches.Count + " " + chosen.Title.ToLowerInvariant();
                btnFilterGoalMore.Visibility = Visibility.Visible;
            }
        }

        /// <summary>
        /// Builds one card as a three-column grid: an icon mark spanning all rows, then the title,
        /// then the action tail. Row 1 holds the explanation, unless compact, and row 2 holds the
        /// optional live line.
        /// </summary>
        private FrameworkElement GuideCard(string title, string units, string line, ChannelIcon icon, Brush tint, Action help, Action add, bool inUse, TextBlock live = null, bool compact = false, Action turnOff = null)
        {
            var card = new Border
            {
                Margin = new Thickness(0, 0, 10, 8),
                Padding = compact ? new Thickness(10, 6, 8, 6) : new Thickness(10, 8, 8, 8),
                CornerRadius = new CornerRadius(10),
                BorderThickness = new Thickness(1)
            };
            card.SetResourceReference(Border.BackgroundProperty, "ChromeBrush");
            // Resource references keep following theme brushes; a filter in use gets the accent
            // border.
            card.SetResourceReference(Border.BorderBrushProperty, inUse ? "AccentBrush" : "LineBrush");

            var grid = new Grid();
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });

            var mark = new Grid
            {
                Width = 28, Height = 28, Margin = new Thickness(0, 0, 10, 0),
                VerticalAlignment = compact ? VerticalAlignment.Center : VerticalAlignment.Top
            };
            // A null tint falls back to the first Quote brush for the icon.
            mark.Children.Add(new System.Windows.Shapes.Ellipse { Fill = tint ?? ChannelBrush(TopListCategory.Quote, 0, icon) });
            var glyph = new System.Windows.Shapes.Path
            {
                Data = GeometryFor(icon), Width = 15, Height = 15, Stretch = Stretch.Uniform,
                StrokeThickness = 2.2, StrokeStartLineCap = PenLineCap.Round, StrokeEndLineCap = PenLineCap.Round,
                StrokeLineJoin = PenLineJoin.Round,
                HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center
            };
            // Filled icons are painted white, and outline icons are stroked white.
            if (ChannelIcons.IsFilled(icon)) glyph.Fill = Brushes.White; else glyph.Stroke = Brushes.White;
            mark.Children.Add(glyph);
            Grid.SetRowSpan(mark, 3);
            grid.Children.Add(mark);

            var titleBlock = new TextBlock
            {
                FontSize = 12.5, TextWrapping = TextWrapping.Wrap,
                VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(0, 0, 8, 0)
            };
            titleBlock.SetResourceReference(TextBlock.ForegroundProperty, "TextBrush");
            // Units are added only when the title does not already carry them. Title "Price ($)"
            // with units "$" stays as is, while title "Price" becomes a bold "Price" plus a muted
            // " ($)". The check ignores case.
            if (string.IsNullOrWhiteSpace(units) || (title ?? "").IndexOf("(" + units.Trim() + ")", StringComparison.OrdinalIgnoreCase) >= 0)
            {
                titleBlock.Text = title ?? "";
                titleBlock.FontWeight = FontWeights.SemiBold;
            }
            else
            {
                titleBlock.Inlines.Add(new Run(title ?? "") { FontWeight = FontWeights.SemiBold });
                var unitsRun = new Run(" (" + units.Trim() + ")") { FontSize = 11 };
                unitsRun.SetResourceReference(TextElement.ForegroundProperty, "TextMutedBrush");
                titleBlock.Inlines.Add(unitsRun);
            }
            Grid.SetColumn(titleBlock, 1);
            grid.Children.Add(titleBlock);

            var tail = new StackPanel { Orientation = Orientation.Horizontal, VerticalAlignment = compact ? VerticalAlignment.Center : VerticalAlignment.Top };
            // Only one of these is used: an off button when in use and turnOff is given, a "✓ In
            // use" label when in use without it, "+ Add" when not in use and add is given, or
            // nothing. The help button is added afterwards in every case where help is given.
            if (inUse && turnOff != null)
            {
                // The mirror of "+ Add": a filter already in use can be turned off here.
                var off = new Button
                {
                    Style = (Style)FindResource("Mc.InUseButton"),
                    ToolTip = "In use. Click to turn it off. Undo brings it back."
                };
                off.Click += (s, e) => turnOff();
                tail.Children.Add(off);
            }
            else if (inUse)
            {
                var used = new TextBlock
                {
                    Text = "✓ In use",
                    FontSize = 11.5, FontWeight = FontWeights.SemiBold,
                    VerticalAlignment = VerticalAlignment.Center,
                    Margin = new Thickness(0, 0, 8, 0)
                };
                used.SetResourceReference(TextBlock.ForegroundProperty, "AccentBrush");
                tail.Children.Add(used);
            }
            else if (add != null)
            {
                var b = new Button
                {
                    Content = "+ Add", Style = (Style)FindResource("Mc.Button"),
                    Padding = new Thickness(9, 1, 9, 2), Margin = new Thickness(0, 0, 4, 0)
                };
                b.Click += (s, e) => add();
                tail.Children.Add(b);
            }
            if (help != null)
            {
                var h = new Button
                {
                    Content = "?", Style = (Style)FindResource("Mc.Button"),
                    Padding = new Thickness(7, 1, 7, 2), ToolTip = "What it is: its help page on vendor.example"
                };
                h.Click += (s, e) =>
                {
                    // A failing help action becomes a notice instead of escaping the click
                    // handler.
                    try { help(); }
                    catch (Exception ex) { Notice("Could not open the help page: " + ex.Message, true); }
                };
                tail.Children.Add(h);
            }
            Grid.SetColumn(tail, 2);
            grid.Children.Add(tail);

            // Compact cards have no explanation row.
            if (compact)
            {
                // Compact cards keep to one line; hovering shows the sentence.
                if (line != null) card.ToolTip = line;
            }
            else
            {
                // A null line shows a placeholder in the dimmer brush.
                var tipBlock = new TextBlock
                {
                    Text = line ?? "What it is is on its help page.",
                    FontSize = 11, TextWrapping = TextWrapping.Wrap,
                    TextTrimming = TextTrimming.CharacterEllipsis,
                    // Capped at about two lines, so one long sentence cannot push a tile down.
                    MaxHeight = 31, Margin = new Thickness(0, 2, 0, 0), ToolTip = line
                };
                tipBlock.SetResourceReference(TextBlock.ForegroundProperty, line == null ? "TextDimBrush" : "TextMutedBrush");
                Grid.SetRow(tipBlock, 1);
                Grid.SetColumn(tipBlock, 1);
                Grid.SetColumnSpan(tipBlock, 2);
                grid.Children.Add(tipBlock);
            }

            // The live number shows when seen, not only when turned on.
            if (live != null)
            {
                // This TextBlock is the same object stored in _liveLines, so the live pipeline
                // later updates its text in place on the card.
                live.FontSize = 11; live.TextWrapping = TextWrapping.NoWrap;
                live.TextTrimming = TextTrimming.CharacterEllipsis;
                live.Margin = new Thickness(0, 3, 0, 0);
                live.SetResourceReference(TextBlock.ForegroundProperty, "AccentBrush");
                Grid.SetRow(live, 2);
                Grid.SetColumn(live, 1);
                Grid.SetColumnSpan(live, 2);
                grid.Children.Add(live);
            }

            card.Child = grid;
            return card;
        }

        /// <summary>
        /// What a goal shows when no filter matches it, with the way out.
        /// </summary>
        private FrameworkElement GoalEmpty(string line, string action, Action act)
        {
            // A single row that pairs the message with a button.
            var row = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                Margin = new Thickness(0, 2, 0, 10)
            };
            // Marked full-row so it spans the whole card grid instead of taking one tile.
            CardGrid.SetFullRow(row, true);
            var text = new TextBlock
            {
                Text = line,
                VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(0, 0, 10, 0)
            };
            text.SetResourceReference(TextBlock.ForegroundProperty, "TextMutedBrush");
            row.Children.Add(text);
            var button = new Button
            {
                Content = action,
                Style = (Style)FindResource("Mc.Button"),
                Padding = new Thickness(10, 3, 10, 3)
            };
            // A null action leaves the button doing nothing.
            button.Click += (s, e) => act?.Invoke();
            row.Children.Add(button);
            return row;
        }

        /// <summary>
        /// Where the card-or-list choice is kept.
        /// </summary>
        public static ConfigDialogPreference ViewStore { get; set; }

        /// <summary>
        /// ViewStore wins when set; otherwise the per-user preference is fetched on every call.
        /// </summary>
        private static ConfigDialogPreference Views()
        {
            return ViewStore ?? ConfigDialogPreference.ForUser();
        }

        /// <summary>
        /// _restoringViews is up while IsChecked is set here, so RememberView does not write the
        /// restored value back. Only list mode is ever applied; otherwise the defaults stay.
        /// </summary>
        private void RestoreViewChoices()
        {
            _restoringViews = true;
            try
            {
                var memory = Views();
                if (alertViewList != null && memory.ListViewChosen("ALERTS_VIEW"))
                    alertViewList.IsChecked = true;
                if (filterViewList != null && memory.ListViewChosen("FILTERS_VIEW"))
                    filterViewList.IsChecked = true;
            }
            catch (Exception) { /* keep the defaults */ }
            finally { _restoringViews = false; }
        }

        private void RememberView(string attribute, bool list)
        {
            // Nothing is saved before the view has loaded or while choices are being restored.
            if (!_loaded || _restoringViews) return;
            // Failures to save are ignored; the choice just is not remembered.
            try { Views().SaveListView(attribute, list); }
            catch (Exception) { }
        }

        private TextBlock LiveLineFor(string code)
        {
            // A second card with the same code replaces the first in the map; only the latest line
            // gets updated.
            var line = new TextBlock { Text = "" };
            _liveLines[code] = line;
            return line;
        }

        private void ForgetLiveCards()
        {
            // Bumping the round makes LiveArrived ignore answers to requests sent before this
            // point. Tokens are also cancelled and the in-flight list emptied, which frees all
            // three slots.
            _liveLines.Clear();
            _liveWaiting.Clear();
            _liveRound++;
            foreach (var token in _liveAsking)
            {
                try { token.Cancel(); } catch (Exception) { }
            }
            _liveAsking.Clear();
        }

        /// <summary>
        /// Asks again when the cards settle or scroll, after a short pause.
        /// </summary>
        private void ScheduleLive()
        {
            // Hooked once. Scroll events trigger only on vertical or viewport-height change, not
            // on a horizontal-only change, and unloading stops the timer and drops all live state.
            if (!_liveHooked && filterCardsView != null)
            {
                _liveHooked = true;
                filterCardsView.ScrollChanged += (s, e) => { if (e.VerticalChange != 0 || e.ViewportHeightChange != 0) ScheduleLive(); };
                Unloaded += (s, e) => { _liveTimer?.Stop(); ForgetLiveCards(); };
            }
            if (_liveTimer == null)
            {
                // Each call stops and restarts a 500 ms timer, so a burst of scrolls leads to a
                // single ask 500 ms after the last one.
                _liveTimer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(500) };
                // The timer stops itself on its first tick, so it fires once per schedule.
                _liveTimer.Tick += (s, e) => { _liveTimer.Stop(); AskLive(); };
            }
            _liveTimer.Stop();
            _liveTimer.Start();
        }

        private void AskLive()
        {
            // Asks only when loaded and connected, and when both the filter page and the card view
            // are visible.
            if (!_loaded || _connectionMaster?.SendManager == null) return;
            if (pageFilters.Visibility != Visibility.Visible || filterCardsView.Visibility != Visibility.Visible) return;
            // The queue is rebuilt from scratch, so cards that scrolled away since the last ask
            // are not requested.
            _liveWaiting.Clear();
            foreach (var pair in _liveLines)
            {
                if (!OnScreen(pair.Value)) continue;
                string cached;
                // A cached reading for the same code, limits and strategy is shown at once with no
                // request.
                if (_liveCache.TryGet(LiveCacheKey(pair.Key), out cached))
                {
                    pair.Value.Text = cached;
                    continue;
                }
                // The placeholder appears only on an empty line, so a previous reading stays
                // visible while it is asked again.
                if (pair.Value.Text == "") pair.Value.Text = "Asking the servers…";
                _liveWaiting.Enqueue(pair.Key);
            }
            // At most three requests run at once; the rest wait in the queue for LiveArrived.
            while (_liveAsking.Count < 3 && _liveWaiting.Count > 0)
                AskLiveFor(_liveWaiting.Dequeue());
        }

        private bool OnScreen(FrameworkElement line)
        {
            // Counts a line within 40 px above or below the viewport. With a 600 px viewport, a
            // line whose top is at 630 counts, and one at 650 does not.
            if (!line.IsVisible || filterCardsView.ViewportHeight <= 0) return false;
            try
            {
                // TranslatePoint throws when the line and the viewer share no visual ancestor;
                // that case is treated as off screen.
                var top = line.TranslatePoint(new Point(0, 0), filterCardsView);
                return top.Y + line.ActualHeight >= -40
                    && top.Y <= filterCardsView.ViewportHeight + 40;
            }
            catch (InvalidOperationException) { return false; }
        }

        private void LimitsOf(Filter filter, out double? min, out double? max)
        {
            // The limits currently set on the strategy being edited.
            string minimum; _work.MinFilters.TryGetValue(filter, out minimum);
            // A missing entry leaves the string null, and FilterLive.Limit turns it into the
            // nullable limit.
            string maximum; _work.MaxFilters.TryGetValue(filter, out maximum);
            min = FilterLive.Limit(minimum);
            max = FilterLive.Limit(maximum);
        }

        /// <summary>The edited strategy sorted by the filter itself, with that filter's
        /// own limits removed.</summary>
        private TopListStrategy LiveSetupFor(Filter filter, bool smallestFirst)
        {
            // A copy of the edited strategy, sorted by the filter, with 100 rows, and direction
            // set by smallestFirst. The filter's own limits are removed below, so the reading is
            // taken over values outside them too.
            var setup = new TopListStrategy(_work)
            {
                MaxRecords = 100,
                BiggestOnTop = !smallestFirst,
                SortBy = filter
            };
            setup.MinFilters.Remove(filter);
            setup.MaxFilters.Remove(filter);
            return setup;
        }

        private string LiveCacheKey(string code)
        {
            Filter filter;
            if (!_filterByCode.TryGetValue(code, out filter)) return null;
            double? min, max;
            LimitsOf(filter, out min, out max);
            // The key joins the code, both limits and the whole setup string, so any edit to the
            // strategy or the limits misses the cache. It is null for an unknown code.
            return code + "|" + min + "|" + max + "|" + SafeConfigString(LiveSetupFor(filter, FilterLive.SmallestFirst(min, max)));
        }

        private void AskLiveFor(string code)
        {
            Filter filter;
            // Skips codes whose card has already been dropped.
            if (!_filterByCode.TryGetValue(code, out filter) || !_liveLines.ContainsKey(code)) return;

            double? min, max;
            LimitsOf(filter, out min, out max);
            bool smallestFirst = FilterLive.SmallestFirst(min, max);
            string key = LiveCacheKey(code);

            string configuration = SafeConfigString(LiveSetupFor(filter, smallestFirst));
            if (configuration.StartsWith("!unbuildable", StringComparison.Ordinal))
            {
                // A strategy that cannot be built gets no reading.
                _liveLines[code].Text = "";
                return;
            }

            // The round is taken before sending, so LiveArrived can tell whether the cards were
            // rebuilt in between.
            int round = _liveRound;
            try
            {
                // A one-off request: not streamed, not saved to recent lists, no metadata, 100
                // rows, matching the setup's MaxRecords.
                var request = new TopListRequest
                {
                    Collaborate = CyleNia.TIProGUI.TopListV2.TopListTimeFrame.Strip(configuration),
                    SaveToMru = false,
                    Streaming = false,
                    SkipMetaData = true,
                    ResultCount = 100,
                    // Out-of-hours follows the strategy being edited.
                    OutsideMarketHours = (_work as TopListStrategy)?.OutsideMarketHours ?? false
                };
                // The extra column carries the filter's own value on each row under LiveKey, which
                // LiveArrived parses.
                request.AddExtraColumn(LiveKey, "[" + code + "]");
                var asked = new LiveListener(this, round, code, key, min, max, smallestFirst);
                var token = request.Send(_connectionMaster.SendManager, asked, null);
                // The token is kept on the listener so LiveArrived can remove it from the
                // in-flight list.
                asked.Token = token;
                _liveAsking.Add(token);
            }
            catch (Exception)
            {
                // A failed send clears the placeholder and takes no slot.
                TextBlock gone;
                if (_liveLines.TryGetValue(code, out gone)) gone.Text = "";
            }
        }

        private void LiveArrived(LiveListener asked, List<RowData> rows)
        {
            // The slot is freed whatever the round, so stale answers still let queued codes go
            // out.
            _liveAsking.Remove(asked.Token);
            // Answers from an earlier round touch neither the cache nor any line.
            if (asked.Round == _liveRound)
            {
                var values = new List<double>();
                foreach (var row in rows ?? new List<RowData>())
                {
                    double number;
                    if (ServerFormats.TryParse(row.GetAsString(LiveKey, ""), out number)) values.Add(number);
                }

                // Rows whose value does not parse are skipped. Null rows give an empty line that
                // is not cached, so the next ask tries again.
                string line = rows == null ? "" : FilterLive.Summarize(values, asked.Min, asked.Max, asked.SmallestFirst, 100);
                if (rows != null) _liveCache.Keep(asked.Key, line);
                TextBlock target;
                if (_liveLines.TryGetValue(asked.Code, out target)) target.Text = line;
            }
            // Each answer frees a slot for the next card waiting.
            while (_liveAsking.Count < 3 && _liveWaiting.Count > 0)
                AskLiveFor(_liveWaiting.Dequeue());
        }

        private void FilterView_Checked(object sender, RoutedEventArgs e)
        {
            // Only the tag "list" picks list mode; any other tag means cards. The mode is stored
            // even when the panels are not yet there.
            _filterListMode = (sender as FrameworkElement)?.Tag as string == "list";
            if (filterCardsView == null || filterListView == null || filterPairs == null) return;
            // Choosing the list also hides the easy-filter row.
            filterPairs.Visibility = _filterListMode ? Visibility.Collapsed : Visibility.Visible;
            filterCardsView.Visibility = _filterListMode ? Visibility.Collapsed : Visibility.Visible;
            filterListView.Visibility = _filterListMode ? Visibility.Visible : Visibility.Collapsed;
            RememberView("FILTERS_VIEW", _filterListMode);
        }

        private void BuildFilterCards()
        {
            // Skipped while the review chip edit is in progress.
            if (filterCards == null || _reviewChipEdit) return;
            filterCards.Children.Clear();
            int count = 0;
            // Cards follow _filterOrder; codes with no known filter are skipped and not counted.
            foreach (string code in _filterOrder)
            {
                Filter filter;
                if (!_filterByCode.TryGetValue(code, out filter)) continue;
                string min, max;
                _work.MinFilters.TryGetValue(filter, out min);
                _work.MaxFilters.TryGetValue(filter, out max);
                filterCards.Children.Add(FilterCard(filter, min, max, count++));
            }
            lblFilterCards.Text = "Your filters  ·  " + count;
            lblFilterCards.Visibility = count == 0 ? Visibility.Collapsed : Visibility.Visible;
            txtNoFilters.Visibility = count == 0 ? Visibility.Visible : Visibility.Collapsed;
            // The easy-filter row is rebuilt after the cards, every time the cards are.
            BuildFilterEasy();
        }
    }
}
