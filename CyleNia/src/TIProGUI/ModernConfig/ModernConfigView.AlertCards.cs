/*
 * Builds and edits the alert section of the configuration view. Each chosen alert gets a card with
 * a coloured icon disc, a title, help and turn-off buttons, an optional threshold box, and a row
 * of bar-length switches when the same alert exists on several timeframes. Each edit to the
 * working strategy is passed to Mutate as a change action plus a follow-up action that redraws the
 * affected parts. Threshold edits commit on focus loss or Return and are skipped when the new
 * value is numerically equal to the stored one. The card redraw after such an edit is deferred so
 * a box the person is typing in is not torn down. The rest summarises the chosen alerts (scanner
 * icon, one-line text, setup cards, preview strategy), handles search quick-add and folds the
 * category list.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Shapes;
using System.Windows.Threading;

namespace CyleNia.TIProGUI.ModernConfig
{
    public partial class ModernConfigView
    {
        /// <summary>
        /// Lays the card out as a three-column grid: the disc (auto width), the title (takes the
        /// remaining width and wraps) and the buttons (auto width). The threshold panel and the bar
        /// switcher sit below the grid. The index is passed to the disc's brush and also makes this
        /// card's radio group name unique.
        /// </summary>
        private FrameworkElement AlertCard(CyleNia.ZenbeLio.Configuration.Alert alert, int index)
        {
            AlertTags tags = TagsOf(alert.InternalCode);
            ChannelIcon icon = AlertCatalog.IconFor(tags);
            var card = new Border
            {
                Margin = new Thickness(0, 0, 10, 8),
                Padding = new Thickness(12, 9, 8, 10),
                CornerRadius = new CornerRadius(10),
                BorderThickness = new Thickness(1)
            };
            card.SetResourceReference(Border.BackgroundProperty, "ChromeBrush");
            card.SetResourceReference(Border.BorderBrushProperty, "LineBrush");
            var body = new StackPanel();
            var top = new Grid();
            top.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            top.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            top.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            Grid disc = AlertDisc(icon, tags.Direction, index, 28, 15);
            disc.Margin = new Thickness(0, 0, 10, 0);
            disc.VerticalAlignment = VerticalAlignment.Center;
            top.Children.Add(disc);
            // Direction is passed as null when it is Either, so a direction-neutral alert adds no
            // direction word. The joined detail appears only in the title's tooltip, on a second
            // line, and only when it is non-empty.
            string detail = Join(new[]
            {
                tags.Family,
                tags.Direction == AlertDirection.Either ? null : tags.Direction.ToString(),
                tags.TimeframeText
            });
            var title = new TextBlock
            {
                Text = alert.Description,
                FontSize = 13,
                FontWeight = FontWeights.SemiBold,
                TextWrapping = TextWrapping.Wrap,
                VerticalAlignment = VerticalAlignment.Center,
                ToolTip = alert.Description + (detail.Length > 0 ? "\n" + detail : "")
            };
            title.SetResourceReference(TextBlock.ForegroundProperty, "TextBrush");
            Grid.SetColumn(title, 1);
            top.Children.Add(title);
            var buttons = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(8, 0, 0, 0)
            };
            Button help = HelpButton(alert.InternalCode);
            help.Margin = new Thickness(0, 0, 4, 0);
            buttons.Children.Add(help);
            var turnOff = new Button
            {
                Content = "×",
                FontSize = 14,
                Padding = new Thickness(7, 0, 7, 1),
                VerticalAlignment = VerticalAlignment.Center,
                ToolTip = "Turn this alert off",
                Tag = alert.InternalCode
            };
            turnOff.Style = (Style)FindResource("Mc.Button");
            // The alert code is read back from the button's Tag. The notice promises that Undo
            // restores the alert.
            turnOff.Click += (s, e) =>
            {
                RemoveAlert((string)((FrameworkElement)s).Tag);
                Notice("Turned off " + alert.Description + ". Undo turns it back on.", false);
            };
            buttons.Children.Add(turnOff);
            Grid.SetColumn(buttons, 2);
            top.Children.Add(buttons);
            body.Children.Add(top);
            // The threshold panel is added only when the alert has a filter value to tune. Other
            // alerts show just the title row.
            if (alert.HasFilter())
                body.Children.Add(AlertNumberPanel(alert));
            // Siblings returns only the alert itself when it has no minutes. A count of 1
            // therefore means there is no other bar to switch to, and the switcher row is not
            // built.
            List<CyleNia.ZenbeLio.Configuration.Alert> siblings = Siblings(alert);
            if (siblings.Count > 1)
            {
                var bars = new Border
                {
                    Margin = new Thickness(38, 8, 0, 0),
                    HorizontalAlignment = HorizontalAlignment.Left
                };
                bars.Style = (Style)FindResource("Mc.SegmentGroup");
                var row = new StackPanel { Orientation = Orientation.Horizontal };
                // WPF radio buttons that share a GroupName uncheck one another across the whole
                // window. Adding the code and the card index keeps each card's switcher
                // independent, even when the same alert appears in two card lists.
                string groupName = "mcbar_" + alert.InternalCode + "_" + index;
                foreach (CyleNia.ZenbeLio.Configuration.Alert sibling in siblings)
                {
                    // Identity comparison, so only this exact alert object starts checked.
                    bool current = ReferenceEquals(sibling, alert);
                    var option = new RadioButton
                    {
                        Content = TagsOf(sibling.InternalCode).Minutes + "m",
                        GroupName = groupName,
                        IsChecked = current,
                        Padding = new Thickness(7, 2, 7, 2),
                        Tag = new[] { alert.InternalCode, sibling.InternalCode }
                    };
                    option.Style = (Style)FindResource("Mc.Segment");
                    option.ToolTip = current
                        ? "This alert's bar"
                        : "Use the " + TagsOf(sibling.InternalCode).TimeframeText + " bar instead";
                    // Only the other bars get a handler, so re-checking the current bar changes
                    // nothing.
                    if (!current)
                    {
                        option.Checked += (s, e) =>
                        {
                            string[] codes = (string[])((FrameworkElement)s).Tag;
                            MoveAlert(codes[0], codes[1]);
                        };
                    }
                    row.Children.Add(option);
                }
                bars.Child = row;
                body.Children.Add(bars);
            }
            card.Child = body;
            return card;
        }

        /// <summary>
        /// Trims the text and cuts it before the first comma or opening parenthesis, then
        /// lowercases it. For example, "Dollars (per share)" becomes "dollars". When the separator
        /// is the first character (cut is 0), the whole text is kept. Null gives "".
        /// </summary>
        private static string ShortUnits(string units)
        {
            string text = (units ?? "").Trim();
            int cut = text.IndexOfAny(new[] { ',', '(' });
            return (cut > 0 ? text.Substring(0, cut) : text).Trim().ToLowerInvariant();
        }

        /// <summary>
        /// Stacks a filled ellipse and a centred icon path inside a square of the given size. The
        /// picture size sets the path's box, and Uniform stretch scales the geometry to fit it.
        /// </summary>
        private Grid AlertDisc(ChannelIcon icon, AlertDirection direction, int index, double size, double picture)
        {
            var disc = new Grid
            {
                Width = size,
                Height = size,
                Margin = new Thickness(0, 0, 10, 0),
                VerticalAlignment = VerticalAlignment.Top
            };
            // The ellipse's brush depends on direction and index as well as the icon, so
            // neighbouring cards can differ in colour.
            disc.Children.Add(new Ellipse { Fill = AlertBrush(direction, 1, index, icon) });
            var path = new Path
            {
                Data = GeometryFor(icon),
                Width = picture,
                Height = picture,
                Stretch = Stretch.Uniform,
                StrokeThickness = 2.2,
                StrokeStartLineCap = PenLineCap.Round,
                StrokeEndLineCap = PenLineCap.Round,
                StrokeLineJoin = PenLineJoin.Round,
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center
            };
            // Filled icons are painted solid white. Outline icons get a white 2.2-wide
            // round-capped stroke and no fill.
            if (ChannelIcons.IsFilled(icon))
                path.Fill = Brushes.White;
            else
                path.Stroke = Brushes.White;
            disc.Children.Add(path);
            return disc;
        }

        /// <summary>The same alert on the other bar lengths, shortest bar first.</summary>
        private List<CyleNia.ZenbeLio.Configuration.Alert> Siblings(CyleNia.ZenbeLio.Configuration.Alert alert)
        {
            // With no minutes tag, the alert has no timeframe variants and is its own only
            // sibling.
            AlertTags tags = TagsOf(alert.InternalCode);
            if (!tags.Minutes.HasValue)
                return new List<CyleNia.ZenbeLio.Configuration.Alert> { alert };
            // Matches every alert that has minutes and shares this one's concept, direction and
            // family, then sorts by minutes. For example, the same alert on 15, 1 and 5 minute
            // bars gives 1, 5, 15. A null list gives an empty result.
            return (_manager.AlertsInOrder ?? new List<CyleNia.ZenbeLio.Configuration.Alert>())
                .Where(a =>
                {
                    AlertTags other = TagsOf(a.InternalCode);
                    return other.Minutes.HasValue && other.Concept == tags.Concept
                        && other.Direction == tags.Direction && other.Family == tags.Family;
                })
                .OrderBy(a => TagsOf(a.InternalCode).Minutes)
                .ToList();
        }

        /// <summary>
        /// The Tag carries the alert code so the commit step can find the alert again. The
        /// "default" hint is shown while the box is empty, matching the tooltip's rule that empty
        /// means the alert's default.
        /// </summary>
        private TextBox AlertChip(CyleNia.ZenbeLio.Configuration.Alert alert, string value)
        {
            var chip = new TextBox
            {
                Text = NumberEntry.Display(value),
                Style = (Style)FindResource("Mc.SmallInput"),
                MinWidth = 62,
                Margin = ChipGap,
                VerticalContentAlignment = VerticalAlignment.Center,
                HorizontalContentAlignment = HorizontalAlignment.Center,
                FontWeight = FontWeights.SemiBold,
                ToolTip = alert.FilterDescription + ". Empty uses the alert's default.",
                Tag = alert.InternalCode
            };
            chip.SetResourceReference(Control.BorderBrushProperty, "AccentBrush");
            McNumberBox.SetEnabled(chip, true);
            CyleNia.TIProGUI.ModernTheme.McHint.SetText(chip, "default");
            chip.LostFocus += (s, e) => CommitAlertChip(chip);
            // Return is marked handled before committing, so the key press goes no further than
            // this box.
            chip.KeyDown += (s, e) =>
            {
                if (e.Key != Key.Return)
                    return;
                e.Handled = true;
                CommitAlertChip(chip);
            };
            return chip;
        }

        private void CommitAlertChip(TextBox chip)
        {
            // Nothing is committed before the view is loaded, when the working copy is not an
            // alert strategy, or when the chip's code is unknown. A missing Tag is looked up as
            // "".
            if (!_loaded || !(_work is CyleNia.ZenbeLio.Configuration.AlertStrategy strategy)
                || !_alertByCode.TryGetValue(chip.Tag as string ?? "", out CyleNia.ZenbeLio.Configuration.Alert alert))
                return;
            string entered = (chip.Text ?? "").Trim();
            // Non-numeric input is rejected with an error notice, and the typed text is left in
            // place for correction. Empty input is allowed and means "use the default".
            if (entered.Length > 0 && !TryNumber(entered, out double _))
            {
                Notice("Enter a number, or leave it empty for the alert's default.", true);
                return;
            }
            string text = NumberEntry.ToServerText(entered);
            strategy.AlertQuality.TryGetValue(alert, out string old);
            old = old ?? "";
            // Skips the edit when the text matches, or when both values parse to the same number.
            // For example, "1.50" against a stored "1.5" records no change and shows no notice.
            if (text == old || (text.Length > 0 && old.Length > 0
                && TryNumber(text, out double now) && TryNumber(old, out double before) && now == before))
                return;
            // The flag is raised only while Mutate runs. The finally block lowers it even if
            // Mutate throws.
            _reviewChipEdit = true;
            try
            {
                Mutate(() =>
                {
                    // An empty value removes the stored threshold rather than storing "", which
                    // returns the alert to its default.
                    if (text.Length == 0)
                        strategy.AlertQuality.Remove(alert);
                    else
                        strategy.AlertQuality[alert] = text;
                }, () => RebuildAlerts());
            }
            finally
            {
                _reviewChipEdit = false;
            }
            // Shows the normalised value back in the box, in the same form the chip was first
            // given.
            chip.Text = NumberEntry.Display(text);
            Notice(alert.Description + (text.Length == 0
                ? " uses its default threshold."
                : " threshold changed. Undo puts it back."), false);
            // Runs at Background priority, after the current focus change has settled. The cards
            // are rebuilt only when focus is not in a text box inside alertCards, so moving from
            // one chip to another keeps the new box and its caret. The review is refreshed only
            // while its page is visible and focus is not in the setup cards.
            Dispatcher.BeginInvoke(new Action(() =>
            {
                if (!(Keyboard.FocusedElement is TextBox focused) || !alertCards.IsAncestorOf(focused))
                    BuildAlertCards();
                if (!setupAlertCards.IsKeyboardFocusWithin && pageReview.Visibility == Visibility.Visible)
                    RefreshReview();
            }), DispatcherPriority.Background);
        }

        /// <summary>Swaps an alert for the same alert on another bar, keeping its threshold.</summary>
        private void MoveAlert(string fromCode, string toCode)
        {
            // Both codes must resolve to known alerts. Otherwise, nothing changes and no notice is
            // shown.
            if (!(_work is CyleNia.ZenbeLio.Configuration.AlertStrategy strategy)
                || !_alertByCode.TryGetValue(fromCode, out CyleNia.ZenbeLio.Configuration.Alert from)
                || !_alertByCode.TryGetValue(toCode, out CyleNia.ZenbeLio.Configuration.Alert to))
                return;
            Mutate(() =>
            {
                // The threshold is read before the old alert and its entry are removed; reading it
                // afterwards would always find nothing. It is copied to the new alert only when it
                // is non-empty.
                strategy.AlertQuality.TryGetValue(from, out string quality);
                strategy.Alerts.Remove(from);
                strategy.AlertQuality.Remove(from);
                strategy.Alerts.Add(to);
                if (!string.IsNullOrEmpty(quality))
                    strategy.AlertQuality[to] = quality;
            }, () => { RebuildAlerts(); SyncAdded(); });
            Notice("Now on the " + TagsOf(toCode).TimeframeText + " bar: " + to.Description + ". Undo moves it back.", false);
        }

        /// <summary>
        /// Groups alerts by family, concept and direction using an ordinal key. Groups keep the
        /// order in which their first member appears, and members keep input order. Hidden alerts
        /// are left out entirely. Each group gets a function for reading a member's minutes.
        /// </summary>
        private List<AlertGroup> AlertGroups(IEnumerable<CyleNia.ZenbeLio.Configuration.Alert> alerts)
        {
            var groups = new List<AlertGroup>();
            var byKey = new Dictionary<string, AlertGroup>(StringComparer.Ordinal);
            foreach (CyleNia.ZenbeLio.Configuration.Alert alert in alerts)
            {
                AlertTags tags = TagsOf(alert.InternalCode);
                if (tags.Hidden)
                    continue;
                string key = tags.Family + "|" + tags.Concept + "|" + tags.Direction;
                if (!byKey.TryGetValue(key, out AlertGroup group))
                {
                    group = new AlertGroup
                    {
                        Family = tags.Family,
                        Concept = tags.Concept,
                        Direction = tags.Direction,
                        _minutesOf = a => TagsOf(a.InternalCode).Minutes
                    };
                    byKey[key] = group;
                    groups.Add(group);
                }
                group.Members.Add(alert);
            }
            return groups;
        }

        private void RebuildAlertGuide()
        {
            // Does nothing before the guide panel exists or when the working copy is not an alert
            // strategy.
            if (alertGuideCards == null || !(_work is CyleNia.ZenbeLio.Configuration.AlertStrategy strategy))
                return;
            List<CyleNia.ZenbeLio.Configuration.Alert> alerts =
                (_manager.AlertsInOrder ?? new List<CyleNia.ZenbeLio.Configuration.Alert>()).ToList();
            // The count shown in the search hint and on the See-all button leaves out hidden
            // alerts, matching what the guide can list.
            int total = alerts.Count(a => !TagsOf(a.InternalCode).Hidden);
            CyleNia.TIProGUI.ModernTheme.McHint.SetText(searchAlerts,
                "Find alerts: moving averages, bullish candles 5 min, 52 week highs…  (" + total.ToString("N0") + " alerts)");
            btnAlertSeeAll.Content = "See all " + total.ToString("N0") + " alerts";
            string text = (searchAlerts.Text ?? "").Trim();
            // Narrowing is true only when the search text yields at least one word, so text made
            // only of spaces or separators shows the unfiltered guide.
            bool narrowing = CyleNia.TIProGUI.ModernConfig.ClassicSearch.Words(new[] { text }).Count > 0;
            var shown = new HashSet<CyleNia.ZenbeLio.Configuration.Alert>(strategy.Alerts);
            // With no direction selected, every group matches. Otherwise, only groups with exactly
            // that direction match.
            Func<AlertGroup, bool> matches = group =>
                !_alertDirectionShown.HasValue || group.Direction == _alertDirectionShown.Value;
            BuildAlertExplore(text, narrowing, alerts, shown, matches);
        }

        /// <summary>Gives the panel a plain-English name until the person writes one.</summary>
        private void FollowAlertName()
        {
            // Names the panel only while the name is still the automatic one, exactly one alert is
            // chosen, and the window name is blank. _autoName keeps the name given so it can later
            // be told apart from a typed one.
            if (!NameIsOurs || !(_work is CyleNia.ZenbeLio.Configuration.AlertStrategy strategy))
                return;
            if (strategy.Alerts.Count != 1 || !string.IsNullOrWhiteSpace(_work.WindowName))
                return;
            string name = strategy.Alerts.First().Description;
            _work.WindowName = name;
            _autoName = name;
            txtWindowName.Text = name;
        }

        private void UpdateAlertQuickAdd()
        {
            string text = searchAlerts.Text ?? "";
            // With no search words, quick-add is cleared to null. Otherwise, the text is parsed
            // against the searchable catalogue.
            _alertQuick = CyleNia.TIProGUI.ModernConfig.ClassicSearch.Words(new[] { text }).Count == 0
                ? null
                : CyleNia.TIProGUI.ModernConfig.AlertSearch.Read(text, SearchAlertCatalog());
        }

        /// <summary>"moving averages bullish 5m" turns on what it says. Never removes anything.</summary>
        private void TurnOnWords(CyleNia.TIProGUI.ModernConfig.AlertSearchResult quick)
        {
            if (!(_work is CyleNia.ZenbeLio.Configuration.AlertStrategy strategy))
                return;
            // The picks are added inside Mutate, and then the lists are rebuilt and synced. Naming
            // happens afterwards, so a single newly added alert can name the panel.
            Mutate(() => AddPicks(strategy, quick.Picks),
                   () => { RebuildAlerts(); SyncAdded(); });
            FollowAlertName();
            // Uses "alert" when exactly one pick was made and "alerts" otherwise. The heading is
            // added in parentheses only when it is non-empty.
            Notice("Turned on " + quick.Picks.Count + (quick.Picks.Count == 1 ? " alert" : " alerts")
                 + (quick.Heading().Length > 0 ? " (" + quick.Heading() + ")" : "")
                 + ". Undo turns them off.", false);
        }

        private void AddPicks(CyleNia.ZenbeLio.Configuration.AlertStrategy strategy,
                              IEnumerable<CyleNia.TIProGUI.ModernConfig.AlertPick> picks)
        {
            foreach (CyleNia.TIProGUI.ModernConfig.AlertPick pick in picks)
            {
                // Picks whose code is not in the alert map are skipped. A threshold is written
                // only when the pick carries one, so an existing stored value is otherwise left as
                // is.
                if (!_alertByCode.TryGetValue(pick.Code, out CyleNia.ZenbeLio.Configuration.Alert alert))
                    continue;
                strategy.Alerts.Add(alert);
                if (pick.Quality != null)
                    strategy.AlertQuality[alert] = pick.Quality;
            }
        }

        /// <summary>The icon for the scanner part: the family most of the chosen alerts belong to, in the
        /// direction they all share, if any.</summary>
        private ChannelIcon ScannerIcon(out AlertDirection direction)
        {
            // With nothing chosen, the result is the Sparkle icon with direction Either.
            direction = AlertDirection.Either;
            List<CyleNia.ZenbeLio.Configuration.Alert> chosen = ChosenAlerts();
            if (chosen.Count == 0)
                return ChannelIcon.Sparkle;
            List<AlertTags> tags = chosen.Select(a => TagsOf(a.InternalCode)).ToList();
            // The direction is Bullish or Bearish only when every chosen alert shares it. Any mix
            // leaves it at Either.
            if (tags.All(t => t.Direction == AlertDirection.Bullish)) direction = AlertDirection.Bullish;
            else if (tags.All(t => t.Direction == AlertDirection.Bearish)) direction = AlertDirection.Bearish;
            // Takes the family with the most chosen alerts. OrderByDescending is stable, so a tie
            // goes to the family seen first. For example, two "A" alerts and one "B" alert pick
            // "A".
            var topFamily = tags.GroupBy(t => t.Family).OrderByDescending(g => g.Count()).First().Key;
            return AlertCatalog.IconFor(topFamily, direction);
        }

        /// <summary>One short line naming the chosen alerts.</summary>
        private string AlertsLine()
        {
            List<CyleNia.ZenbeLio.Configuration.Alert> chosen = ChosenAlerts();
            if (chosen.Count == 0)
                return "no alert chosen yet";
            // Names at most two alerts and counts the rest. For example, five chosen give "alerts
            // on first, second +3 more".
            string head = string.Join(", ", chosen.Take(2).Select(a => a.Description));
            return "alerts on " + head + (chosen.Count > 2 ? " +" + (chosen.Count - 2) + " more" : "");
        }

        private void BuildSetupAlertCards()
        {
            // The card list is cleared and rebuilt in chosen order. The loop index becomes each
            // card's index.
            setupAlertCards.Children.Clear();
            List<CyleNia.ZenbeLio.Configuration.Alert> chosen = ChosenAlerts();
            for (int i = 0; i < chosen.Count; i++)
                setupAlertCards.Children.Add(AlertCard(chosen[i], i));
            lblSetupAlerts.Text = chosen.Count == 0
                ? "ALERTS  ·  NONE YET: NOTHING WILL FIRE"
                : "ALERTS  ·  " + chosen.Count + (chosen.Count == 1 ? ", WHEN IT FIRES" : ", WHEN ANY ONE FIRES");
        }

        /// <summary>A copy of the strategy for the scanner preview, sorted by change from the close when that
        /// column exists, otherwise by the first filter. Nothing here changes the live strategy.</summary>
        private CyleNia.ZenbeLio.Configuration.TopListStrategy ScannerPreviewStrategy(int rows)
        {
            // The copy is built from _work and changed only here: it is capped at the requested
            // number of rows, with the largest values first.
            var builder = new CyleNia.ZenbeLio.Configuration.TopListStrategy(_work)
            {
                MaxRecords = rows,
                BiggestOnTop = true
            };
            List<CyleNia.ZenbeLio.Configuration.Filter> filters =
                _manager.FiltersInOrder?.ToList() ?? new List<CyleNia.ZenbeLio.Configuration.Filter>();
            // Prefers the filter whose column title starts with "Change from the Close (%)",
            // ignoring case, and falls back to the first filter. With no filters, the result is
            // null rather than an unsorted preview.
            builder.SortBy = filters.FirstOrDefault(f => System.Text.RegularExpressions.Regex.IsMatch(
                ColumnTitle(f), "^Change from the Close \\(%\\)", System.Text.RegularExpressions.RegexOptions.IgnoreCase))
                ?? filters.FirstOrDefault();
            return builder.SortBy != null ? builder : null;
        }

        /// <summary>Hiding the list is a choice the person made once, so make it stick while they work.
        /// Seeing it is offered again, one click away, rather than left to guess where it went.</summary>
        private void FoldAlertGoals(bool searching, string title)
        {
            // The searching state and title are stored so the fold button can redraw with the same
            // values later. The button is hidden while searching. The categories show only when
            // not searching and not folded, and the title appears in the button only when folded.
            _alertFoldSearching = searching;
            _alertFoldTitle = title;
            bool show = !searching && !_alertGoalsFolded;
            btnAlertGoalsFold.Visibility = searching ? Visibility.Collapsed : Visibility.Visible;
            btnAlertGoalsFold.Content = _alertGoalsFolded
                ? "▸  Show categories  ·  " + title : "▾  Hide categories";
            alertGoalSwitch.Visibility = show ? Visibility.Visible : Visibility.Collapsed;
            txtAlertGoal.Visibility = show ? Visibility.Visible : Visibility.Collapsed;
        }

        private void AlertGoalsFold_Click(object sender, RoutedEventArgs e)
        {
            // Flips the fold state and redraws using the last searching state and title passed in.
            _alertGoalsFolded = !_alertGoalsFolded;
            FoldAlertGoals(_alertFoldSearching, _alertFoldTitle);
        }

        private void AlertGoal_Checked(object sender, RoutedEventArgs e)
        {
            // Checked events raised while the goal buttons are being built are ignored, so
            // building the list does not trigger a rebuild.
            if (_buildingAlertGoals)
                return;
            // A button without a string Tag falls back to "popular". Choosing a goal also drops
            // the show-all state.
            _alertGoal = (sender as FrameworkElement)?.Tag as string ?? "popular";
            _alertGoalShowAll = false;
            if (_loaded) RebuildAlertGuide();
        }

        private void AlertGoalMore_Click(object sender, RoutedEventArgs e)
        {
            // Turns on show-all for the current goal. As with goal changes, the guide is redrawn
            // only once the view has loaded.
            _alertGoalShowAll = true;
            if (_loaded) RebuildAlertGuide();
        }
    }
}
