/*
 * Builds the filter page of the config view and its launch preview. Each active filter gets a card
 * with min and max boxes, a three-part bar, a plain-language sentence, a crossed-limits warning
 * and a swap button, and all of these refresh from the box text through FilterRuleWords. A search
 * box narrows the shelves of chips that can be added. Adding from a chip calls AddFilter and then,
 * once the dispatcher reaches Input priority, finds a box on the new card by walking the visual
 * tree, scrolls to it and focuses it. The _settingLaunchName flag keeps the launch name box and
 * the working strategy's WindowName from writing each other back in a loop.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;
using System.Windows.Shapes;
using System.Windows.Threading;
using CyleNia.ZenbeLio.Configuration;

namespace CyleNia.TIProGUI.ModernConfig
{
    public partial class ModernConfigView : UserControl
    {
        /// <summary>
        /// Builds the card for one active filter. A four-column grid holds the disc, the title,
        /// help and remove in its first row, with the limits, bar and text below. The min and max
        /// strings are the stored limits, and either may be null or blank.
        /// </summary>
        private FrameworkElement FilterCard(Filter filter, string min, string max, int index)
        {
            // True only when both limits are blank, and then the card border takes the accent
            // brush instead of the line brush.
            bool anyLimit = string.IsNullOrWhiteSpace(min) && string.IsNullOrWhiteSpace(max);
            RuleUnit unitKind = FilterRuleWords.UnitOf(filter.Units);
            bool signed = FilterRuleWords.Signed(filter.Description, filter.Units);

            Border card = new Border
            {
                Margin = new Thickness(0, 0, 10, 8),
                Padding = new Thickness(10, 6, 6, 8),
                CornerRadius = new CornerRadius(8),
                BorderThickness = new Thickness(1),
            };
            card.SetResourceReference(Border.BackgroundProperty, "ChromeBrush");
            card.SetResourceReference(Border.BorderBrushProperty, anyLimit ? "AccentBrush" : "LineBrush");

            Grid grid = new Grid();
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });

            grid.Children.Add(FilterDisc(filter, index));

            TextBlock title = new TextBlock
            {
                FontSize = 12.5,
                TextTrimming = TextTrimming.CharacterEllipsis,
                VerticalAlignment = VerticalAlignment.Center,
                ToolTip = filter.LongDescription,
            };
            title.SetResourceReference(TextBlock.ForegroundProperty, "TextBrush");
            title.Inlines.Add(new Run(filter.Description) { FontWeight = FontWeights.SemiBold });
            if (!string.IsNullOrWhiteSpace(filter.Units))
            {
                // The leading spaces set the units apart from the bold description inside the same
                // TextBlock.
                Run unit = new Run("   " + filter.Units.Trim()) { FontSize = 11 };
                unit.SetResourceReference(TextElement.ForegroundProperty, "TextMutedBrush");
                title.Inlines.Add(unit);
            }
            Grid.SetColumn(title, 1);
            grid.Children.Add(title);

            Button help = FilterHelpButton(filter.InternalCode);
            help.Margin = new Thickness(6, 0, 0, 0);
            help.VerticalAlignment = VerticalAlignment.Center;
            Grid.SetColumn(help, 2);
            grid.Children.Add(help);

            Button remove = new Button
            {
                Content = "×",
                FontSize = 14,
                Padding = new Thickness(7, 0, 7, 1),
                Margin = new Thickness(4, 0, 0, 0),
                VerticalAlignment = VerticalAlignment.Center,
                ToolTip = "Take this condition away",
                Tag = filter.InternalCode,
            };
            remove.Style = (Style)FindResource("Mc.Button");
            // The handler reads the code back from the sender's Tag rather than from the closure,
            // so it goes by whatever Tag the button holds when clicked.
            remove.Click += (s, e) => RemoveFilter((string)((FrameworkElement)s).Tag);
            Grid.SetColumn(remove, 3);
            grid.Children.Add(remove);

            StackPanel body = new StackPanel { Margin = new Thickness(34, 4, 0, 0) };
            Grid.SetRow(body, 1);
            Grid.SetColumnSpan(body, 4);
            grid.Children.Add(body);

            WrapPanel limits = new WrapPanel();
            // A null limit becomes an empty box. Both chips carry the filter code so FocusCardChip
            // can find them later.
            TextBox minChip = Chip(min ?? "", filter.InternalCode, isMin: true, withLabel: true);
            TextBox maxChip = Chip(max ?? "", filter.InternalCode, isMin: false, withLabel: true);
            limits.Children.Add(LimitPair("Min", minChip, 10));
            limits.Children.Add(LimitPair("Max", maxChip, 0));
            // This tooltip is set once from the stored limits and is not redone as the boxes
            // change.
            SayOutside(limits, minChip, maxChip, min, max);
            body.Children.Add(limits);

            Grid shape = new Grid
            {
                Height = 8,
                Margin = new Thickness(0, 8, 0, 0),
                MaxWidth = 300,
                HorizontalAlignment = HorizontalAlignment.Left,
                ToolTip = "The lit parts are what this condition keeps: low, middle, high",
            };
            // Three equal star columns stand for low, middle and high. The outer ends get no
            // margin and inner edges get 2 each, so neighbouring parts sit 4 apart.
            Border[] parts = new Border[3];
            for (int i = 0; i < 3; i++)
            {
                shape.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
                parts[i] = new Border
                {
                    CornerRadius = new CornerRadius(3),
                    Margin = new Thickness(i == 0 ? 0 : 2, 0, i == 2 ? 0 : 2, 0),
                };
                Grid.SetColumn(parts[i], i);
                shape.Children.Add(parts[i]);
            }
            body.Children.Add(shape);

            TextBlock says = Words("");
            says.FontSize = 11;
            says.TextWrapping = TextWrapping.Wrap;
            says.Margin = new Thickness(0, 5, 0, 0);
            body.Children.Add(says);

            // The hint about negative numbers appears only for filters FilterRuleWords.Signed
            // picks from the description and units.
            if (signed)
            {
                TextBlock minus = Words("Use negative numbers for a move down (a gap down for Gap). A drop of 2% to 5% is Min -5, Max -2, because -5 is the smaller number.");
                minus.FontSize = 10.5;
                minus.TextWrapping = TextWrapping.Wrap;
                minus.Margin = new Thickness(0, 3, 0, 0);
                body.Children.Add(minus);
            }

            TextBlock warning = Words("");
            warning.FontSize = 10.5;
            warning.TextWrapping = TextWrapping.Wrap;
            warning.Margin = new Thickness(0, 3, 0, 0);
            warning.SetResourceReference(TextBlock.ForegroundProperty, "AccentBrush");
            body.Children.Add(warning);

            Button swap = new Button
            {
                Style = (Style)FindResource("Mc.Button"),
                Padding = new Thickness(9, 1, 9, 2),
                Margin = new Thickness(0, 6, 0, 0),
                HorizontalAlignment = HorizontalAlignment.Left,
                ToolTip = "Puts each number in the other box",
            };
            // The texts are read when the button is clicked, so the swap uses what is typed now
            // and not the limits the card was built with.
            swap.Click += (s, e) => SwapLimits(filter, minChip.Text, maxChip.Text);
            body.Children.Add(swap);

            // Recomputes everything below the boxes from the live text. The bar colours come from
            // Keeps(Shape(min, max)), the sentence from Sentence, the warning from CrossedWarning
            // and the button label from SwapLabel. A null warning or label collapses that element.
            Action refresh = () =>
            {
                string minText = minChip.Text;
                string maxText = maxChip.Text;
                bool[] keeps = FilterRuleWords.Keeps(FilterRuleWords.Shape(minText, maxText));
                for (int i = 0; i < 3; i++)
                {
                    parts[i].SetResourceReference(Border.BackgroundProperty, keeps[i] ? "AccentBrush" : "LineBrush");
                }
                says.Text = FilterRuleWords.Sentence(minText, maxText, unitKind, signed);
                string crossed = FilterRuleWords.CrossedWarning(minText, maxText);
                warning.Text = crossed ?? "";
                warning.Visibility = crossed == null ? Visibility.Collapsed : Visibility.Visible;
                string swapSays = FilterRuleWords.SwapLabel(minText, maxText, unitKind, signed);
                swap.Content = swapSays;
                swap.Visibility = swapSays == null ? Visibility.Collapsed : Visibility.Visible;
            };
            minChip.TextChanged += (s, e) => refresh();
            maxChip.TextChanged += (s, e) => refresh();
            // Runs once at build time so the bar, sentence, warning and swap button match the
            // stored limits before any typing.
            refresh();

            card.Child = grid;
            return card;
        }

        /// <summary>
        /// Draws the 26-unit coloured circle with a white glyph. The brush comes from row 1 and the
        /// card index, so the colour follows the card's position. Filled icons get a white fill,
        /// and the rest get a white round-capped stroke.
        /// </summary>
        private Grid FilterDisc(Filter filter, int index)
        {
            ChannelIcon icon = ChannelIcons.ForRank(filter.Description, true);
            Grid disc = new Grid { Width = 26, Height = 26, Margin = new Thickness(0, 0, 8, 0), VerticalAlignment = VerticalAlignment.Center };
            disc.Children.Add(new Ellipse { Fill = ChannelBrush(1, index, icon) });
            Path glyph = new Path
            {
                Data = GeometryFor(icon),
                Width = 14,
                Height = 14,
                Stretch = Stretch.Uniform,
                StrokeThickness = 2.2,
                StrokeStartLineCap = PenLineCap.Round,
                StrokeEndLineCap = PenLineCap.Round,
                StrokeLineJoin = PenLineJoin.Round,
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center,
            };
            if (ChannelIcons.IsFilled(icon)) glyph.Fill = Brushes.White;
            else glyph.Stroke = Brushes.White;
            disc.Children.Add(glyph);
            return disc;
        }

        /// <summary>
        /// Does nothing unless IsInverted reports the stored min above the max. For example, min 10
        /// and max 5 give "at most 5 or at least 10", formatted by NumberEntry.Display. The row
        /// gets that sentence, and each box gets it above the min box's existing tooltip.
        /// </summary>
        private static void SayOutside(FrameworkElement row, TextBox minChip, TextBox maxChip, string min, string max)
        {
            if (!IsInverted(min ?? "", max ?? "")) return;
            string why = "A min above the max means outside the range: at most " + NumberEntry.Display(max)
                + " or at least " + NumberEntry.Display(min) + ".";
            row.ToolTip = why;
            // Both boxes receive the same combined text, built from minChip's tooltip before
            // either is overwritten.
            minChip.ToolTip = maxChip.ToolTip = why + "\n" + minChip.ToolTip;
        }

        /// <summary>
        /// Lays a label and a box side by side. The Min pair passes 10 to leave a gap before Max,
        /// and Max passes 0.
        /// </summary>
        private static StackPanel LimitPair(string words, TextBox chip, double after)
        {
            return new StackPanel
            {
                Orientation = Orientation.Horizontal,
                Margin = new Thickness(0, 0, after, 0),
                Children = { Words(words), chip },
            };
        }

        /// <summary>
        /// Unknown codes are ignored. A filter that is already active is not added again, but its
        /// box is still focused.
        /// </summary>
        private void AddFilterFromChip(string code)
        {
            if (!_filterByCode.ContainsKey(code)) return;
            if (!IsActiveFilter(code))
            {
                AddFilter(code);
                Notice("Added " + _filterByCode[code].Description + ". Type a limit in its box.", persistent: false);
            }
            // Focusing is queued at Input priority instead of done at once, so it runs after the
            // dispatcher has handled work of higher priority, such as rendering the card AddFilter
            // caused.
            Dispatcher.BeginInvoke(new Action(() => FocusCardChip(code)), DispatcherPriority.Input);
        }

        /// <summary>
        /// Searches every TextBox under filterCards, depth first, for a Tag that is an object array
        /// with this code first and true second. It acts on the first one it finds only. Boxes with
        /// other tags, or no tag, are skipped.
        /// </summary>
        private void FocusCardChip(string code)
        {
            foreach (TextBox chip in Descend<TextBox>(filterCards))
            {
                object[] tag = chip.Tag as object[];
                if (tag != null && (string)tag[0] == code && ((bool?)tag[1]) == true)
                {
                    ShowCard(chip);
                    chip.Focus();
                    chip.SelectAll();
                    return;
                }
            }
        }

        /// <summary>
        /// Climbs from the element until its parent is filterCards, which gives the card itself. If
        /// no such ancestor exists, the loop ends on null and the element is used as it stands.
        /// </summary>
        private void ShowCard(DependencyObject inside)
        {
            DependencyObject d = inside;
            while (d != null && VisualTreeHelper.GetParent(d) != filterCards) d = VisualTreeHelper.GetParent(d);
            FrameworkElement card = (d ?? inside) as FrameworkElement;
            // Nothing scrolls while filterMineView is hidden, since its offsets and the element's
            // position would not be meaningful.
            if (card == null || !filterMineView.IsVisible) return;
            // Layout is forced first so TranslatePoint, ActualHeight and the viewport values
            // reflect the cards as they are now.
            filterMineView.UpdateLayout();
            double top = card.TranslatePoint(new Point(0, 0), (UIElement)filterMineView.Content).Y;
            double bottom = top + card.ActualHeight;
            // A card already fully inside the viewport is left alone. Otherwise its top is placed
            // 8 below the viewport top, with a floor of 0. For example, top 500 and height 120
            // with offset 0 and viewport 400 give a bottom of 620, which is past 400, so it
            // scrolls to 492.
            if (top >= filterMineView.VerticalOffset && bottom <= filterMineView.VerticalOffset + filterMineView.ViewportHeight) return;
            filterMineView.ScrollToVerticalOffset(Math.Max(0, top - 8));
            filterMineView.UpdateLayout();
        }

        /// <summary>
        /// Walks the visual tree lazily, depth first and parent before child. It yields every
        /// descendant of type T, including matches nested inside other matches, but not the root. A
        /// null root yields nothing.
        /// </summary>
        private static IEnumerable<T> Descend<T>(DependencyObject root) where T : DependencyObject
        {
            if (root == null) yield break;
            int n = VisualTreeHelper.GetChildrenCount(root);
            for (int i = 0; i < n; i++)
            {
                DependencyObject child = VisualTreeHelper.GetChild(root, i);
                if (child is T) yield return (T)child;
                foreach (T deeper in Descend<T>(child)) yield return deeper;
            }
        }

        /// <summary>
        /// Rebuilds the shelves of filters that can be added, the counts in the header and the
        /// explore section. It returns early until filterChips and _work exist. A search counts as
        /// active only when ClassicSearch.Words finds at least one word in the trimmed text.
        /// </summary>
        private void BuildFilterChips(bool scrollToResults = false)
        {
            if (filterChips == null || _work == null) return;
            string term = (searchFilters.Text ?? "").Trim();
            bool searching = ClassicSearch.Words(term).Count > 0;

            // Keyword hits are computed once per rebuild and reused for every row.
            HashSet<object> byKeyword = searching ? KeywordHits(term) : null;
            // With no search, every row passes. Otherwise a row passes on a title match, a keyword
            // hit, or FilterGuide.Means on the description and units.
            Func<McRow, Filter, bool> matches = (row, f) =>
                !searching
                || ClassicSearch.MatchesOrContains(term, row.Title)
                || (byKeyword != null && byKeyword.Contains(f))
                || FilterGuide.Means(term, f.Description, f.Units);

            List<ChannelShelf> shelves = new List<ChannelShelf>();

            // The Popular shelf is built only without a search. For each pattern in PopularRanks,
            // it takes the first filter in the manager's order whose column title matches, and
            // skips any filter already on the shelf.
            if (!searching)
            {
                ChannelShelf popular = new ChannelShelf { Key = "filters:popular", Title = "Popular" };
                List<Filter> ranked = (_manager.FiltersInOrder ?? new List<Filter>()).ToList();
                foreach (Regex rank in PopularRanks)
                {
                    Filter f = ranked.FirstOrDefault(x => rank.IsMatch(ColumnTitle(x)));
                    if (f != null && popular.Tiles.All(t => t.Row.Key != f.InternalCode)) popular.Tiles.Add(FilterChip(f));
                }
                if (popular.Tiles.Count > 0) shelves.Add(popular);
            }

            // Rows without a group are collected under "Other". Rows whose key is not in
            // _filterByCode are dropped. A filter is kept once per shelf but can still appear on
            // more than one shelf.
            foreach (IGrouping<string, McRow> group in _availFilters.GroupBy(r => r.Group ?? "Other"))
            {
                ChannelShelf shelf = new ChannelShelf { Key = "filters:" + group.Key, Title = group.Key };
                foreach (McRow row in group)
                {
                    Filter f;
                    if (!_filterByCode.TryGetValue(row.Key, out f) || !matches(row, f)) continue;
                    if (shelf.Tiles.All(t => t.Row.Key != f.InternalCode)) shelf.Tiles.Add(FilterChip(f));
                }
                // Empty shelves are left out, so a search that matches nothing leaves the list
                // empty and shows the no-match text.
                if (shelf.Tiles.Count > 0) shelves.Add(shelf);
            }

            int shown = 0;
            for (int s = 0; s < shelves.Count; s++)
            {
                // A tile's colour comes from its shelf index and its place on the shelf, so the
                // same filter can change colour when the shelves shift.
                for (int i = 0; i < shelves[s].Tiles.Count; i++) shelves[s].Tiles[i].Background = ChannelBrush(s, i, shelves[s].Tiles[i].Icon);
                shelves[s].CountText = shelves[s].Tiles.Count.ToString("N0") + (shelves[s].Tiles.Count == 1 ? " filter" : " filters");
                // Tiles on the Popular shelf are left out of the match count.
                if (shelves[s].Key != "filters:popular") shown += shelves[s].Tiles.Count;
            }

            filterChips.ItemsSource = shelves;
            btnFilterSeeAll.Content = "See all " + _availFilterCount.ToString("N0") + " filters";
            lblFilterChips.Text = searching
                ? "Add a condition  ·  " + shown.ToString("N0") + " of " + _availFilterCount.ToString("N0") + " match"
                : "Add a condition  ·  " + _availFilterCount.ToString("N0") + " filters";
            BuildFilterExplore(term, searching, byKeyword);
            txtNoFilterMatch.Visibility = searching && shelves.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
            // The scroll is queued at Loaded priority so lblExplore has been laid out with the new
            // results before its position is measured. It lands 8 above that label, with a floor
            // of 0.
            if (scrollToResults && searching && filterCardsView.Visibility == Visibility.Visible)
            {
                Dispatcher.BeginInvoke(new Action(() =>
                    filterCardsView.ScrollToVerticalOffset(
                        Math.Max(0, lblExplore.TranslatePoint(new Point(0, 0), (UIElement)filterCardsView.Content).Y - 8))),
                    DispatcherPriority.Loaded);
            }
        }

        /// <summary>
        /// Makes the tile for one filter. An active filter gets a check badge and the lit chip
        /// colours. The row key is the filter code, which the shelf building uses to remove
        /// duplicates.
        /// </summary>
        private ChannelTile FilterChip(Filter filter)
        {
            bool used = IsActiveFilter(filter.InternalCode);
            ChannelTile tile = new ChannelTile
            {
                Row = new McRow { Kind = McKind.FilterAvailable, Key = filter.InternalCode, Title = ColumnTitle(filter) },
                Title = ColumnTitle(filter),
                Tip = ColumnNames.Tip(filter),
                Badge = used ? "✓" : null,
                CanUse = true,
                ChipBackground = used ? ChipLit : ChipQuiet,
                ChipBorder = used ? ChipLitEdge : ChipEdge,
            };
            Dress(tile, ChannelIcons.ForRank(filter.Description, true));
            return tile;
        }

        /// <summary>
        /// Shows a hint only in scanner mode, only with a non-empty search, and only when some
        /// alert title matches. In any other case the hint is collapsed.
        /// </summary>
        private void UpdateFilterAlertHint()
        {
            if (filterAlertHint == null) return;
            string term = (searchFilters.Text ?? "").Trim();
            List<McRow> alerts = !IsScanner || ClassicSearch.Words(term).Count == 0
                ? new List<McRow>()
                : _availAlerts.Where(r => ClassicSearch.MatchesOrContains(term, r.Title)).ToList();
            if (alerts.Count == 0)
            {
                filterAlertHint.Visibility = Visibility.Collapsed;
                return;
            }
            // Any filter in the manager's full list whose title also matches switches the wording
            // to "Also".
            bool alsoAFilter = (_manager.FiltersInOrder ?? new List<Filter>())
                .Any(f => ClassicSearch.MatchesOrContains(term, ColumnTitle(f)));
            // Up to two alert titles are named. For example, three matches A, B and C give "A, B
            // and 1 more", and then "3 alerts are: A, B and 1 more".
            string some = string.Join(", ", alerts.Take(2).Select(r => r.Title))
                + (alerts.Count > 2 ? " and " + (alerts.Count - 2) + " more" : "");
            txtFilterAlertHint.Text = (alsoAFilter ? "Also " : "No filter is called \"" + term + "\" - ")
                + (alerts.Count == 1 ? "it's an alert: " : alerts.Count + " alerts are: ") + some;
            filterAlertHint.Visibility = Visibility.Visible;
        }

        /// <summary>
        /// Takes the untrimmed search text to the Alerts page, places it in that page's search box,
        /// and puts the caret at its end.
        /// </summary>
        private void FilterAlertHint_Click(object sender, RoutedEventArgs e)
        {
            string term = searchFilters.Text ?? "";
            GoToPage(ConfigPage.Alerts);
            searchAlerts.Text = term;
            searchAlerts.Focus();
            searchAlerts.CaretIndex = term.Length;
        }

        /// <summary>
        /// Writes each known bound of a quick setup into the working strategy inside the first
        /// delegate given to Mutate. The second delegate rebuilds the filter cards and syncs what
        /// was added. The list that comes back holds the description of each bound applied, in
        /// order.
        /// </summary>
        private List<string> PutInBounds(SearchSetup quick)
        {
            List<string> added = new List<string>();
            Mutate(() =>
            {
                foreach (SearchBound b in quick.Bounds)
                {
                    Filter f;
                    if (!_filterByCode.TryGetValue(b.Code, out f)) continue;
                    // A null Min or Max leaves the existing limit untouched, so a bound can set
                    // just one side.
                    if (b.Min != null) _work.MinFilters[f] = b.Min;
                    if (b.Max != null) _work.MaxFilters[f] = b.Max;
                    // The filter stops being pending now that it holds limits. It is appended to
                    // the order only if it is not already there, so repeat calls keep its place.
                    _pendingFilters.Remove(b.Code);
                    if (!_filterOrder.Contains(b.Code)) _filterOrder.Add(b.Code);
                    added.Add(f.Description);
                }
            }, () =>
            {
                RebuildFilters();
                SyncAdded();
            });
            return added;
        }

        /// <summary>
        /// The preview shows only when search reads sentences and a connection master exists.
        /// </summary>
        private bool ShowsLaunchPreview
        {
            get { return SearchReadsSentences && _connectionMaster != null; }
        }

        /// <summary>
        /// Refreshes the summary line and the name box, then schedules a preview request. Nothing
        /// happens before the view has loaded.
        /// </summary>
        private void UpdateLaunchPreview()
        {
            if (!_loaded || !ShowsLaunchPreview) return;
            launchPreview.Visibility = Visibility.Visible;
            // The name box is rewritten only when it differs and the change did not start in that
            // box. The flag raised around the write makes LaunchName_TextChanged ignore the echo.
            if (!_settingLaunchName && txtLaunchName.Text != (_work.WindowName ?? ""))
            {
                _settingLaunchName = true;
                txtLaunchName.Text = _work.WindowName ?? "";
                _settingLaunchName = false;
            }
            txtLaunchWhat.Text = LaunchLine();
            // The timer is created once. Restarting it on every call delays AskForPreview until
            // 700 ms after the last change, and the Tick handler stops it so each burst of changes
            // asks only once.
            if (_previewTimer == null)
            {
                _previewTimer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(700) };
                _previewTimer.Tick += (s, e) => { _previewTimer.Stop(); AskForPreview(); };
            }
            _previewTimer.Stop();
            _previewTimer.Start();
        }

        /// <summary>
        /// Joins short phrases with " · " in this order: alerts, for alert strategies only, then
        /// symbols, then ranking, for top lists only, then filter count, then exchanges. With no
        /// lists, no filters and every exchange checked, the result is "All symbols · no filters ·
        /// every exchange".
        /// </summary>
        private string LaunchLine()
        {
            List<string> parts = new List<string>();
            // Blank list names are dropped, and the rest are sorted so the phrase reads the same
            // whatever order the lists were added in.
            List<string> named = _work.SymbolLists.Select(l => l.ListName).Where(n => !string.IsNullOrWhiteSpace(n)).OrderBy(n => n).ToList();
            switch (_work.SymbolListDisposition)
            {
                case SymbolListDisposition.ShowTheseLists:
                    parts.Add(named.Count == 0 ? "Only the lists you pick" : "Only " + string.Join(", ", named) + " stocks");
                    break;
                case SymbolListDisposition.AllExceptTheseLists:
                    parts.Add(named.Count == 0 ? "All symbols" : "All symbols except " + string.Join(", ", named));
                    break;
                case SymbolListDisposition.OnlyThisSymbol:
                    parts.Add("Just " + (string.IsNullOrWhiteSpace(_work.SingleSymbol) ? "one symbol" : _work.SingleSymbol));
                    break;
                default:
                    parts.Add("All symbols");
                    break;
            }
            if (_work is AlertStrategy)
            {
                string alerts = AlertsLine();
                // The alerts phrase goes to the front with its first character capitalised.
                parts.Insert(0, char.ToUpperInvariant(alerts[0]) + alerts.Substring(1));
            }
            TopListStrategy top = _work as TopListStrategy;
            if (top != null)
            {
                parts.Add(top.SortBy == null
                    ? "nothing to rank by yet"
                    : "ranked by " + top.SortBy.LongDescription + ", " + (top.BiggestOnTop ? "biggest first" : "smallest first") + " · top " + top.MaxRecords.ToString("N0"));
            }
            // A filter that has both a min and a max counts once. For example, mins on A and B
            // plus a max on B give 2 filters.
            int filters = _work.MinFilters.Keys.Union(_work.MaxFilters.Keys).Count();
            parts.Add(filters == 0 ? "no filters" : filters.ToString() + (filters == 1 ? " filter" : " filters"));
            parts.Add(ExchangesPhrase());
            return string.Join(" · ", parts);
        }

        /// <summary>
        /// Zero checked gives "no exchange checked". If more than one exchange is known and all are
        /// checked, the result is "every exchange". More than five gives a count, and five or fewer
        /// are listed by short name. With a single known exchange checked, that exchange is named
        /// rather than called "every".
        /// </summary>
        private string ExchangesPhrase()
        {
            int known = (_manager.ExchangesInOrder ?? new List<Exchange>()).Count();
            int mine = _work.Exchanges.Count;
            if (mine == 0) return "no exchange checked";
            if (known > 1 && mine >= known) return "every exchange";
            if (mine > 5) return "on " + mine.ToString() + " exchanges";
            return "on " + string.Join(", ", _work.Exchanges.Select(x => ShortExchange(x.Description)));
        }

        /// <summary>
        /// Returns the first run of two to six capital letters in parentheses, so a description
        /// ending in "(ABC)" gives "ABC". Without such a run, the description comes back unchanged.
        /// </summary>
        private static string ShortExchange(string description)
        {
            Match m = Regex.Match(description ?? "", @"\(([A-Z]{2,6})\)");
            return m.Success ? m.Groups[1].Value : description;
        }

        /// <summary>
        /// Ignores changes made by code, changes during a build, and any before load. Otherwise it
        /// stores the typed name and mirrors it into the window name box only when that box
        /// differs.
        /// </summary>
        private void LaunchName_TextChanged(object sender, TextChangedEventArgs e)
        {
            if (_settingLaunchName || _building || !_loaded) return;
            _work.WindowName = txtLaunchName.Text;
            if (txtWindowName.Text != txtLaunchName.Text) txtWindowName.Text = txtLaunchName.Text;
            // The flag stays raised while UpdateChrome runs, so any launch preview update it
            // causes skips rewriting this box while the user types. The finally clears the flag
            // even if UpdateChrome throws.
            _settingLaunchName = true;
            try { UpdateChrome(); }
            finally { _settingLaunchName = false; }
        }
    }
}
