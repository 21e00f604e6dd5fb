/*
 * Builds parts of the configuration screen in code: the filter and alert help buttons, the numeric
 * alert question with its days choices, the free-text ask boxes for alerts and filters, the row of
 * chips for filters that are off, and the "Everything" screen with its alert and filter tiles.
 * Each ask box hands its words to AskAssistant when InlineAsk is set, and otherwise reads them
 * here into alerts or filter bounds. The Everything screen keeps its state in the _power* fields.
 * ShowEverything resets those fields and makes both tile lists, BuildEverything lays out the page,
 * and BuildPowerStats and BuildPowerResults redraw their parts when the side or the search text
 * changes. Edits to the working strategy _work go through Mutate or ChipMutate.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using CyleNia.ZenbeLio;
using CyleNia.ZenbeLio.Configuration;
using CyleNia.TIProGUI.ModernTheme;

namespace CyleNia.TIProGUI.ModernConfig
{
    /// <summary>
    /// The modern configuration screen.
    /// </summary>
    public partial class ModernConfigView : UserControl
    {
        /// <summary>
        /// A small "?" button that opens that one filter's own help page,
        /// through GuiEnvironment.gotoHelpForFilter.
        /// </summary>
        private Button FilterHelpButton(string code)
        {
            // The click handler captures code, so each button always opens the page of the filter
            // it was made for. FindResource throws when "Mc.Button" is not found, so this must run
            // where that style is reachable.
            var button = new Button
            {
                Content = "?",
                Style = (Style)FindResource("Mc.Button"),
                Padding = new Thickness(7, 1, 7, 2),
                ToolTip = "What it is: its help page on scanner-help.example"
            };
            button.Click += (s, e) =>
            {
                // Any failure to open the page is caught and shown through Notice with its flag
                // set to true, as the other failure messages here are, so it never escapes the
                // click handler.
                try
                {
                    GuiEnvironment.gotoHelpForFilter(code);
                }
                catch (Exception ex)
                {
                    Notice("Could not open the help page: " + ex.Message, true);
                }
            };
            return button;
        }

        /// <summary>
        /// A small "?" button that opens the alert's help page
        /// through GuiEnvironment.gotoHelpForAlert.
        /// </summary>
        private Button HelpButton(string code)
        {
            // Built the same way as FilterHelpButton but routed to gotoHelpForAlert, so a change
            // to the look or the failure message has to be made in both.
            var button = new Button
            {
                Content = "?",
                Style = (Style)FindResource("Mc.Button"),
                Padding = new Thickness(7, 1, 7, 2),
                ToolTip = "What it is: its help page on scanner-help.example"
            };
            button.Click += (s, e) =>
            {
                try
                {
                    GuiEnvironment.gotoHelpForAlert(code);
                }
                catch (Exception ex)
                {
                    Notice("Could not open the help page: " + ex.Message, true);
                }
            };
            return button;
        }

        /// <summary>
        /// A numeric alert's question, written as a sentence with a boxed number inside it,
        /// a choice of days where the number is days, and a line saying what the number means.
        /// </summary>
        private FrameworkElement AlertNumberPanel(Alert alert)
        {
            ((AlertStrategy)_work).AlertQuality.TryGetValue(alert, out string quality);
            // The TryGetValue above leaves quality null when the alert has no stored number. The
            // cast of _work to AlertStrategy fails for any other kind of strategy, so this panel
            // is only for alert strategies.
            string description = alert.FilterDescription;

            var panel = new StackPanel { Margin = new Thickness(38, 8, 0, 0) };  // under the title column

            // "New high: at least [20] minutes", the chip boxed like the filters' rows. The words
            // are AlertNumberWords' alone.
            var sentence = new StackPanel { Orientation = Orientation.Horizontal };
            // The visible words come from AlertNumberWords.Label applied to the filter
            // description, and the full description stays reachable as the tooltip.
            TextBlock before = Words(AlertNumberWords.Label(description) + ", at least");
            before.FontSize = OverviewFont;
            before.ToolTip = description;
            sentence.Children.Add(before);
            // The chip is the one place the number is edited. The day segments below write into it
            // rather than into the strategy.
            TextBox chip = AlertChip(alert, quality);
            sentence.Children.Add(chip);
            panel.Children.Add(sentence);

            // A null quality is passed as empty text. When TryNumber fails, value stays null, and
            // AlertNumberWords.Say below receives it as no number. For example, a quality of "20"
            // gives 20.
            double? value = TryNumber(quality ?? "", out double parsed) ? parsed : (double?)null;

            // The days question, as a segment group. A click writes the choice into the chip
            // and commits it from there.
            if (AlertNumberWords.IsDays(description))
            {
                // Only alerts whose description AlertNumberWords.IsDays accepts get this row.
                // Others get just the sentence and the explanation.
                Border group = new Border { Margin = new Thickness(0, 6, 0, 0), HorizontalAlignment = HorizontalAlignment.Left };
                group.Style = (Style)FindResource("Mc.SegmentGroup");

                StackPanel segments = new StackPanel { Orientation = Orientation.Horizontal };
                // The running counter _daysGroups makes each panel's GroupName unique, even for
                // the same alert. For example, alert code X gives "mcdays_X_0" and then
                // "mcdays_X_1". Without it, two panels built for one alert would share a radio
                // group and uncheck each other.
                string groupName = "mcdays_" + alert.InternalCode + "_" + _daysGroups++;
                // With no number, days becomes 0. A segment starts checked only when its Days
                // equals that value exactly, so a value matching no choice leaves none checked.
                double days = value.GetValueOrDefault();
                foreach (DayChoice choice in AlertNumberWords.DayChoices)
                {
                    RadioButton segment = new RadioButton
                    {
                        Content = choice.Label,
                        GroupName = groupName,
                        IsChecked = days == choice.Days,
                        Padding = new Thickness(7, 2, 7, 2),
                        Tag = choice.Text
                    };
                    segment.Style = (Style)FindResource("Mc.Segment");
                    // IsChecked is set in the initializer before this handler is attached, so the
                    // initial selection commits nothing. Only a real click writes the choice's
                    // Text, kept in Tag, into the chip and commits it through CommitAlertChip.
                    segment.Checked += (s, e) =>
                    {
                        chip.Text = (string)((FrameworkElement)s).Tag;
                        CommitAlertChip(chip);
                    };
                    segments.Children.Add(segment);
                }
                group.Child = segments;
                panel.Children.Add(group);
            }

            // What the number means, written out after the days question.
            TextBlock say = Words(AlertNumberWords.Say(description, alert.Description, value));
            say.FontSize = 11;
            say.TextWrapping = TextWrapping.Wrap;
            say.Margin = new Thickness(0, 5, 0, 0);
            panel.Children.Add(say);
            return panel;
        }

        private void AlertStrategies_Click(object sender, RoutedEventArgs e) => GoToPage(ConfigPage.Strategies);

        private void BrowseAlerts_Click(object sender, RoutedEventArgs e) => searchAlerts.Focus();

        /// <summary>
        /// Clears the search, sets the direction to All and checks every goal radio tagged "all".
        /// The cast expects each radio's Tag to be a string or null.
        /// </summary>
        private void AlertSeeAll_Click(object sender, RoutedEventArgs e)
        {
            searchAlerts.Text = "";
            alertDirAll.IsChecked = true;
            foreach (RadioButton radio in alertGoals.Children.OfType<RadioButton>())
            {
                if ((string)radio.Tag == "all")
                {
                    radio.IsChecked = true;
                }
            }
        }

        private void AlertAsk_Click(object sender, RoutedEventArgs e) => AlertAskNow();

        /// <summary>Turns the typed words into alerts now, and says what it did. Returns whether there were words to act on.</summary>
        private bool AlertAskNow()
        {
            // A null Text is treated as empty before trimming.
            string words = (alertAskBox.Text ?? "").Trim();
            // Returns false without doing anything before the screen is loaded, on blank text, or
            // when the working strategy is not an alert strategy.
            if (!_loaded || words.Length == 0 || !(_work is AlertStrategy))
            {
                return false;
            }
            // With InlineAsk set, the words go to AskAssistant with callbacks. They show its reply
            // in txtAlertAsk (hidden when empty), disable and relabel the button while busy, clear
            // the box, and run AlertAskHere on the same words. It returns true because the words
            // were handed on.
            if (InlineAsk != null)
            {
                AskAssistant(words, true, false,
                    said => { txtAlertAsk.Text = said; txtAlertAsk.Visibility = string.IsNullOrEmpty(said) ? Visibility.Collapsed : Visibility.Visible; },
                    busy => { btnAlertAsk.IsEnabled = !busy; btnAlertAsk.Content = busy ? "Working..." : "Do it"; },
                    () => alertAskBox.Text = "",
                    () => AlertAskHere(words));
                return true;
            }
            return AlertAskHere(words);
        }

        private bool AlertAskHere(string words)
        {
            // The typed words are matched against SearchAlertCatalog by AlertSearch.Read.
            AlertSearchResult found = AlertSearch.Read(words, SearchAlertCatalog());
            // Words it cannot match still return true, because there were words to act on. Only
            // the message differs, and the box keeps its text so it can be edited.
            if (!found.Understood)
            {
                txtAlertAsk.Text = "I could not find an alert for that. Try a name, like \"new high\", or a kind, like \"bullish candles 5 min\".";
                txtAlertAsk.Visibility = Visibility.Visible;
                return true;
            }

            // The picks are turned on before the box is cleared. The message picks singular or
            // plural from the count and lists at most three phrases: one pick gives "Turned on 1
            // alert: …" and four give "Turned on 4 alerts: …".
            TurnOnWords(found);
            alertAskBox.Text = "";
            txtAlertAsk.Text = "Turned on " + found.Picks.Count + (found.Picks.Count == 1 ? " alert" : " alerts") + ": " + string.Join("  ·  ", found.Phrases(3)) + ".";
            txtAlertAsk.Visibility = Visibility.Visible;
            return true;
        }

        // --- Filters: greyed-out chips for the filters that are off, one + each ----------

        /// <summary>The filters that are off, each as a chip with its own + (added with its old numbers).</summary>
        private void BuildFilterEasy()
        {
            // Returns quietly when the filterEasy panel does not exist.
            if (filterEasy == null)
            {
                return;
            }
            filterEasy.Children.Clear();
            // count goes up only when a card is added, so the indexes passed on run 0, 1, 2 over
            // the shown cards, not over positions in EasyFilterCodes.
            var count = 0;
            foreach (var code in EasyFilterCodes)
            {
                // Skips codes missing from this server's filters and filters that are already
                // active.
                if (_filterByCode.TryGetValue(code, out var filter) && !IsActiveFilter(code))
                {
                    filterEasy.Children.Add(FilterOffCard(filter, count++));
                }
            }
        }

        /// <summary>A filter that is off, as a chip in the add row: the bare filter, with its words, and an Add that puts it back with the numbers it had.</summary>
        private FrameworkElement FilterOffCard(Filter filter, int index)
        {
            // The brushes are set as resource references, so the card follows a theme change
            // without being rebuilt.
            var card = new Border
            {
                Margin = new Thickness(0, 0, 10, 8),
                Padding = new Thickness(10, 6, 6, 6),
                CornerRadius = new CornerRadius(8),
                BorderThickness = new Thickness(1)
            };
            card.SetResourceReference(Border.BackgroundProperty, "ChromeBrush");
            card.SetResourceReference(Border.BorderBrushProperty, "LineBrush");

            // Three columns: the disc at its own width, the name taking the remaining space and
            // trimmed with an ellipsis, and the buttons at their own width.
            var grid = new Grid();
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

            grid.Children.Add(FilterDisc(filter, index));

            var name = new TextBlock
            {
                Text = filter.Description,
                FontSize = 12.5,
                FontWeight = FontWeights.SemiBold,
                TextTrimming = TextTrimming.CharacterEllipsis,
                VerticalAlignment = VerticalAlignment.Center,
                ToolTip = filter.LongDescription
            };
            name.SetResourceReference(TextBlock.ForegroundProperty, "TextMutedBrush");
            Grid.SetColumn(name, 1);
            grid.Children.Add(name);

            var actions = new StackPanel { Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center };
            // The code is copied into a local so the Add click and the help button both use this
            // filter's code.
            var code = filter.InternalCode;
            var add = new Button
            {
                Content = "+ Add",
                Style = (Style)FindResource("Mc.Button"),
                Padding = new Thickness(9, 1, 9, 2),
                Margin = new Thickness(8, 0, 4, 0),
                ToolTip = "Add " + filter.Description + " as a condition"
            };
            add.Click += (_, e) => AddFilterFromChip(code);
            actions.Children.Add(add);
            actions.Children.Add(FilterHelpButton(code));
            Grid.SetColumn(actions, 2);
            grid.Children.Add(actions);

            card.Child = grid;
            return card;
        }

        /// <summary>
        /// The filter's two numbers swapped, each written as server text.
        /// </summary>
        private void SwapLimits(Filter filter, string minText, string maxText)
        {
            // Each text is null-safe, trimmed, then converted with NumberEntry.ToServerText.
            string low = NumberEntry.ToServerText((minText ?? "").Trim());
            string high = NumberEntry.ToServerText((maxText ?? "").Trim());
            // Nothing changes unless the screen is loaded and both converted texts are non-empty.
            if (!_loaded || low.Length == 0 || high.Length == 0)
            {
                return;
            }
            // Min receives the converted maxText and Max the converted minText. For example,
            // minText "2" and maxText "10" end as Min "10" and Max "2". ChipMutate gets the change
            // together with the notice text.
            ChipMutate(() =>
            {
                _work.MinFilters[filter] = high;
                _work.MaxFilters[filter] = low;
            }, filter.Description + ": the two numbers swapped. Undo puts them back.");
        }

        // --- Turning a filter on with words ----------------------------------------------

        private void FilterAsk_Click(object sender, RoutedEventArgs e) => FilterAskNow();

        /// <summary>
        /// Turns the typed words into conditions now (price between 2 and 10, etc.), and says what it
        /// did. Returns whether there were words to act on.
        /// </summary>
        private bool FilterAskNow()
        {
            var words = (filterAskBox.Text ?? "").Trim();
            // Unlike the alert box, there is no check on the kind of strategy here.
            if (!_loaded || words.Length == 0)
            {
                return false;
            }
            if (InlineAsk != null)
            {
                // The same callback arrangement as the alert box, wired to the filter box, its
                // button and FilterAskHere.
                AskAssistant(words, true, false,
                    said => { txtFilterAsk.Text = said; txtFilterAsk.Visibility = string.IsNullOrEmpty(said) ? Visibility.Collapsed : Visibility.Visible; },
                    busy => { btnFilterAsk.IsEnabled = !busy; btnFilterAsk.Content = busy ? "Working..." : "Do it"; },
                    () => filterAskBox.Text = "",
                    () => FilterAskHere(words));
                return true;
            }
            return FilterAskHere(words);
        }

        private bool FilterAskHere(string words)
        {
            // A null result and a result with no bounds are both treated as not understood. In
            // both cases the method still returns true and leaves the box as typed.
            var setup = SearchToSettings.Read(words, SearchCatalog(), null, null);
            if (setup == null || setup.Bounds.Count == 0)
            {
                txtFilterAsk.Text = "I could not read a condition from that. Try numbers, like \"price under 5\" or \"volume over 500K\".";
                txtFilterAsk.Visibility = Visibility.Visible;
                return true;
            }

            // PutInBounds returns the names it added. Their count picks "it" or "them" in the
            // notice below.
            var added = PutInBounds(setup);
            filterAskBox.Text = "";
            // Lists at most three phrases. For example, five bounds give the first three and then
            // " and 2 more.", while three or fewer bounds give no tail.
            txtFilterAsk.Text = "Added " + string.Join("  ·  ", setup.Bounds.Take(3).Select(b => b.Phrase))
                + (setup.Bounds.Count > 3 ? " and " + (setup.Bounds.Count - 3) + " more" : "") + ".";
            txtFilterAsk.Visibility = Visibility.Visible;
            Notice("Added " + string.Join(", ", added) + ". Undo takes " + (added.Count == 1 ? "it" : "them") + " away.", false);
            return true;
        }

        private void FilterSeeAll_Click(object sender, RoutedEventArgs e)
        {
            // Like AlertSeeAll_Click, but filters have no direction to reset.
            searchFilters.Text = "";
            foreach (RadioButton radio in filterGoals.Children.OfType<RadioButton>())
            {
                if ((string)radio.Tag == "all")
                {
                    radio.IsChecked = true;
                }
            }
        }

        /// <summary>
        /// Adds Change from the Close with 1 as its min and -1 as its max: stocks either up or down
        /// 1% or more today. Found by its column title, and only when this server's filters list has
        /// that filter at all.
        /// </summary>
        private void FilterEitherWay_Click(object sender, RoutedEventArgs e)
        {
            // Needs a loaded screen and a manager to look up filters.
            if (!_loaded || _manager == null)
            {
                return;
            }
            // Takes the first filter whose column title begins with "Change from the Close (%)",
            // ignoring case. A null FiltersInOrder is treated as an empty list.
            Filter change = (_manager.FiltersInOrder ?? new List<Filter>())
                .FirstOrDefault(f => Regex.IsMatch(ColumnTitle(f), "^Change from the Close \\(%\\)", RegexOptions.IgnoreCase));
            if (change == null)
            {
                Notice("This server has no Change from the Close filter to do that with.", true);
                return;
            }
            Mutate(() =>
            {
                _work.MinFilters[change] = "1";
                _work.MaxFilters[change] = "-1";
                // The filter leaves _pendingFilters and is added to _filterOrder only once, so
                // repeat clicks do not duplicate it. The second delegate rebuilds the filter cards
                // and runs SyncAdded.
                _pendingFilters.Remove(change.InternalCode);
                if (!_filterOrder.Contains(change.InternalCode))
                {
                    _filterOrder.Add(change.InternalCode);
                }
            }, () => { RebuildFilters(); SyncAdded(); });
            Notice("I added it on the left: stocks up or down 1% or more today. Change the numbers any time.", false);
            // Queued at Input priority, this runs after pending layout and render work, so the new
            // card exists first. It shows the last card, which is the one just appended, or the
            // panel itself when there are no cards.
            Dispatcher.BeginInvoke(new Action(() => ShowCard(filterCards.Children.Count > 0 ? filterCards.Children[filterCards.Children.Count - 1] : filterCards)), System.Windows.Threading.DispatcherPriority.Input);
        }

        // --- Everything to look at -------------------------------------------------------

        /// <summary>
        /// A button template that shows nothing but its content, so a tile can be the button.
        /// </summary>
        private static ControlTemplate Bare()
        {
            // Built once and kept in the static _bare. Sealing lets every tile share it. It holds
            // only a ContentPresenter, so there is no chrome or hover look from a button style.
            if (_bare == null)
            {
                ControlTemplate template = new ControlTemplate(typeof(Button)) { VisualTree = new FrameworkElementFactory(typeof(ContentPresenter)) };
                template.Seal();
                _bare = template;
            }
            return _bare;
        }

        /// <summary>
        /// True only when the screen exists and is Visible. Collapsed and Hidden both count as
        /// closed.
        /// </summary>
        private bool EverythingOpen => everythingScreen != null && everythingScreen.Visibility == Visibility.Visible;

        private void HideEverything()
        {
            if (EverythingOpen)
            {
                everythingScreen.Visibility = Visibility.Collapsed;
            }
        }

        private void ShowEverything()
        {
            // Returns without opening before the screen is loaded or when there is no
            // everythingScreen.
            if (!_loaded || everythingScreen == null)
            {
                return;
            }
            // Both tile lists are made fresh each time the screen opens. The alert list is empty
            // for a filters-only strategy.
            _powerAlerts = _work is AlertStrategy ? PowerAlertItems() : new List<PowerItem>();
            _powerFilters = PowerFilterItems();
            // A filters-only strategy has no alert side to open on.
            _powerOnAlerts = _work is AlertStrategy;
            _powerFamily = null;
            _powerText = "";
            _powerSurprise = null;
            // Each opening resets the paging counts to EverythingWords.Step and Found and takes a
            // new _powerSpin from 0 to 999.
            _powerShown = EverythingWords.Step;
            _powerFoundShown = EverythingWords.Found;
            _powerSpin = new Random().Next(1000);
            BuildEverything();
            everythingScreen.Visibility = Visibility.Visible;
            everythingScroll.ScrollToTop();
            // Focus is deferred to Input priority so the search box built just above exists and is
            // laid out.
            Dispatcher.BeginInvoke(new Action(() => _powerSearch?.Focus()), System.Windows.Threading.DispatcherPriority.Input);
        }

        /// <summary>
        /// One tile per alert concept, family by family in the catalog's order.
        /// </summary>
        private List<PowerItem> PowerAlertItems()
        {
            var items = new List<PowerItem>();
            // A null AlertsInOrder is treated as an empty list.
            List<Alert> all = (_manager.AlertsInOrder ?? new List<Alert>()).ToList();
            // Families are sorted by their position in AlertCatalog.Families, and a family missing
            // from that array gets -1, so it sorts first. Within a family, concepts keep their
            // order from AlertGroups, because GroupBy and OrderBy keep it.
            foreach (var family in AlertGroups(all).GroupBy(g => g.Family).OrderBy(g => Array.IndexOf(AlertCatalog.Families, g.Key)))
            {
                foreach (AlertGroup concept in family)
                {
                    Alert alert = concept.Default;
                    // Collects the distinct minute values of all the concept's members, sorted,
                    // and skips members with none.
                    List<int> minutes = concept.Members.Select(a => TagsOf(a.InternalCode).Minutes).Where(m => m.HasValue).Select(m => m.Value)
                        .Distinct().OrderBy(m => m).ToList();
                    // Bullish gives true, Bearish gives false, and any other direction gives null.
                    // This decides the fallback words and the hue.
                    bool? bullish = concept.Direction == AlertDirection.Bullish ? true : concept.Direction == AlertDirection.Bearish ? (bool?)false : null;
                    // One tile per concept.
                    items.Add(new PowerItem
                    {
                        IsAlert = true,
                        Family = family.Key,
                        Code = alert.InternalCode,
                        Name = concept.Concept,
                        Group = concept,
                        Units = minutes.Count == 0 ? null
                            : minutes.Count == 1 ? minutes[0] + " min"
                            : minutes.First() + "–" + minutes.Last() + " min",
                        Say = AlertGuide.Explain(alert.Description) ?? EverythingWords.AlertSay(bullish),
                        Hue = bullish == true ? 145 : bullish == false ? 355 : EverythingWords.HueOf(family.Key),
                        Icon = AlertCatalog.IconFor(TagsOf(alert.InternalCode))
                    });
                }
            }
            return items;
        }

        private List<PowerItem> PowerFilterItems()
        {
            var items = new List<PowerItem>();
            // A code listed twice in _availFilters makes only one tile. seen.Add is reached only
            // after the code is found in _filterByCode, so rows for unknown codes are skipped
            // without being marked as seen.
            var seen = new HashSet<string>(StringComparer.Ordinal);
            foreach (McRow row in _availFilters)
            {
                if (_filterByCode.TryGetValue(row.Key, out Filter filter) && seen.Add(row.Key))
                {
                    // The filter's group from the server, with "Other" as the fallback home.
                    string family = row.Group ?? "Other";
                    items.Add(new PowerItem
                    {
                        IsAlert = false,
                        Family = family,
                        Code = row.Key,
                        Name = ColumnTitle(filter),
                        // FilterGuide's one line when the filter is one it knows, a plain line otherwise.
                        Say = FilterGuide.Explain(filter.Description, filter.Units) ?? "A number you can set limits on",
                        Hue = EverythingWords.HueOf(family),
                        Icon = ChannelIcons.ForRank(filter.Description, true)
                    });
                }
            }
            return items;
        }

        /// <summary>
        /// The tile list of whichever side is chosen.
        /// </summary>
        private List<PowerItem> PowerItems => _powerOnAlerts ? _powerAlerts : _powerFilters;

        private void BuildEverything()
        {
            // The whole page is rebuilt on each call, so any handlers on the old controls go with
            // them.
            everythingBody.Children.Clear();

            var back = new Button
            {
                Content = "← Back to configuration",
                Style = (Style)FindResource("Mc.Button"),
                HorizontalAlignment = HorizontalAlignment.Left,
                Padding = new Thickness(14, 6, 14, 7),
                Margin = new Thickness(0, 0, 0, 14)
            };
            // Back hides this screen and opens the Review page.
            back.Click += (s, e) =>
            {
                HideEverything();
                GoToPage(ConfigPage.Review);
            };
            everythingBody.Children.Add(back);

            var title = new TextBlock
            {
                Text = "Everything it can find",
                FontSize = 22,
                FontWeight = FontWeights.SemiBold,
                Margin = new Thickness(0, 0, 0, 12)
            };
            title.SetResourceReference(TextBlock.ForegroundProperty, "AccentBrush");
            everythingBody.Children.Add(title);

            // The stats grid is kept in a field so BuildPowerStats can refill it when the side
            // changes.
            _powerStats = new Grid { Margin = new Thickness(0, 0, 0, 12) };
            BuildPowerStats();
            everythingBody.Children.Add(_powerStats);

            var searchRow = new Grid { Margin = new Thickness(0, 0, 0, 14) };
            searchRow.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            searchRow.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

            _powerSearch = new TextBox
            {
                Style = (Style)FindResource("Mc.Input"),
                MaxLength = 200,
                FontSize = 14,
                Padding = new Thickness(10, 7, 10, 7),
                VerticalContentAlignment = VerticalAlignment.Center
            };
            McHint.SetText(_powerSearch, EverythingWords.SearchHint(_powerOnAlerts));
            // While _powerBuilding is set, text changes are ignored, so they do not rebuild the
            // results.
            _powerSearch.TextChanged += (s, e) =>
            {
                if (_powerBuilding)
                {
                    return;
                }
                // Typing keeps the text, resets the found count, drops any surprise pick and
                // redraws the results.
                _powerText = _powerSearch.Text ?? "";
                _powerFoundShown = EverythingWords.Found;
                _powerSurprise = null;
                BuildPowerResults();
            };

            var surprise = new Button
            {
                Content = "✦ Surprise me",
                Style = (Style)FindResource("Mc.PrimaryButton"),
                Margin = new Thickness(8, 0, 0, 0),
                Padding = new Thickness(16, 5, 16, 6)
            };
            surprise.Click += (s, e) => SurpriseMe();
            Grid.SetColumn(surprise, 1);
            searchRow.Children.Add(_powerSearch);
            searchRow.Children.Add(surprise);
            everythingBody.Children.Add(searchRow);

            // The results panel is kept in a field and filled by BuildPowerResults.
            _powerResults = new StackPanel();
            everythingBody.Children.Add(_powerResults);
            BuildPowerResults();
        }

        /// <summary>The two counts at the top, one per side; only filters when the strategy has no alerts.</summary>
        private void BuildPowerStats()
        {
            // Children and columns are both cleared, because the number of columns depends on the
            // strategy.
            _powerStats.Children.Clear();
            _powerStats.ColumnDefinitions.Clear();
            // The alert tile, in column 0, appears only for alert strategies. The filter tile goes
            // in the last column: column 1 with alerts and column 0 without.
            if (_work is AlertStrategy)
            {
                _powerStats.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
                _powerStats.Children.Add(PowerStat(true));
            }
            _powerStats.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            Button filters = PowerStat(false);
            Grid.SetColumn(filters, _powerStats.ColumnDefinitions.Count - 1);
            _powerStats.Children.Add(filters);
        }

        /// <summary>One side's count as a tile; clicking it shows that side.</summary>
        private Button PowerStat(bool alerts)
        {
            bool chosen = _powerOnAlerts == alerts;
            int count = (alerts ? _powerAlerts : _powerFilters).Count;

            var number = new TextBlock
            {
                Text = count.ToString("N0"),
                FontSize = 36,
                FontWeight = FontWeights.ExtraBold
            };
            number.SetResourceReference(TextBlock.ForegroundProperty, chosen ? "AccentBrush" : "TextBrush");

            var caption = new TextBlock
            {
                Text = alerts ? "alerts, firing the moment it happens" : "filters, to keep only the stocks you want",
                FontSize = 13,
                TextWrapping = TextWrapping.Wrap
            };
            caption.SetResourceReference(TextBlock.ForegroundProperty, "TextMutedBrush");

            var stack = new StackPanel();
            stack.Children.Add(number);
            stack.Children.Add(caption);

            var tile = new Border
            {
                Child = stack,
                Padding = new Thickness(16, 10, 16, 12),
                CornerRadius = new CornerRadius(10),
                BorderThickness = new Thickness(1),
                Margin = alerts ? new Thickness(0, 0, 5, 0) : new Thickness(_work is AlertStrategy ? 5 : 0, 0, 0, 0)
            };
            tile.SetResourceReference(Border.BorderBrushProperty, chosen ? "AccentBrush" : "LineBrush");
            // The chosen tile uses the accent colour at alpha 56 when that is a solid colour, and
            // ChromeBrush otherwise. These are fixed values rather than resource references, so
            // they follow the theme only when the stats are rebuilt.
            tile.Background = chosen
                ? Tinted("AccentBrush", 56) ?? (System.Windows.Media.Brush)FindResource("ChromeBrush")
                : (System.Windows.Media.Brush)FindResource("BgBrush");

            var button = new Button
            {
                Template = Bare(),
                Content = tile,
                Cursor = Cursors.Hand,
                HorizontalContentAlignment = HorizontalAlignment.Stretch
            };
            // The chosen tile has no tooltip. Clicking it still calls ChoosePowerSide, which
            // returns at once for the side already shown.
            button.ToolTip = chosen ? null : "Look at the " + (alerts ? "alerts" : "filters");
            button.Click += (s, e) => ChoosePowerSide(alerts);
            return button;
        }

        /// <summary>A frozen copy of a brush resource's colour with the given alpha, or null when it is not a solid colour.</summary>
        private System.Windows.Media.Brush Tinted(string resource, byte alpha)
        {
            // Returns null both when the resource is missing and when it is not a SolidColorBrush.
            // The caller then falls back to ChromeBrush.
            var brush = TryFindResource(resource) as System.Windows.Media.SolidColorBrush;
            if (brush == null)
            {
                return null;
            }
            System.Windows.Media.Color color = brush.Color;
            var tinted = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromArgb(alpha, color.R, color.G, color.B));
            // Freezing makes the brush read-only, which lets WPF share it.
            tinted.Freeze();
            return tinted;
        }

        private void ChoosePowerSide(bool alerts)
        {
            // Choosing the side already shown does nothing, so the search text and paging are
            // kept.
            if (_powerOnAlerts == alerts)
            {
                return;
            }
            // The side, family, surprise pick and paging are reset before the stats are rebuilt,
            // so the highlighted tile, the hint and the results all match the new side.
            _powerOnAlerts = alerts;
            _powerFamily = null;
            _powerSurprise = null;
            _powerShown = EverythingWords.Step;
            ClearPowerSearch();
            BuildPowerStats();
            McHint.SetText(_powerSearch, EverythingWords.SearchHint(alerts));
            BuildPowerResults();
        }
    }
}
