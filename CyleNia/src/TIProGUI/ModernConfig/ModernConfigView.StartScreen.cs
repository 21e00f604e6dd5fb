/*
 * Builds the window's entry surfaces: the "everything it can find" panel, the start screen shown
 * when the window opens, and the overview rows. BuildPowerResults clears _powerResults and redraws
 * it on every change. A surprise card, if one is set, goes on top; below it comes one of three
 * views, checked in order: typed search, one chosen family, or tiles for every family. The fields
 * _powerText, _powerFamily, _powerSurprise, _powerShown and _powerFoundShown carry that state, and
 * each click handler changes them and then calls BuildPowerResults again. The start screen shows a
 * one-time hero first, then a question screen whose every way out hides the start screen before
 * moving to a page.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;
using System.Windows.Threading;
using CyleNia.MiscSupport;
using CyleNia.ZenbeLio.Configuration;
using CyleNia.TIProGUI;
using CyleNia.TIProGUI.ModernTheme;

namespace CyleNia.TIProGUI.ModernConfig
{
    public partial class ModernConfigView : UserControl
    {
        public IConfigInlineAsk InlineAsk { get; set; }

        private void ClearPowerSearch()
        {
            // Resets the search text, and sets the found-results limit back to
            // EverythingWords.Found so the next search starts at its default page size rather than
            // a previous "show all".
            _powerText = "";
            _powerFoundShown = EverythingWords.Found;
            // _powerBuilding is raised only while the box is being emptied, and the finally block
            // lowers it even if setting Text throws.
            _powerBuilding = true;
            try
            {
                if (_powerSearch != null)
                    _powerSearch.Text = "";
            }
            finally { _powerBuilding = false; }
        }

        /// <summary>"Surprise me": pick one and show it, so someone who has
        /// nothing to search for has something to touch instead of a blank list.</summary>
        private void SurpriseMe()
        {
            List<PowerItem> all = PowerItems;
            // The post-increment passes the current spin count and then advances it, so each call
            // asks SurpriseIndex for a new draw.
            int index = EverythingWords.SurpriseIndex(_powerSpin++, all.Count);
            // A negative index means there is nothing to pick, so _powerSurprise becomes null and
            // no surprise card is drawn.
            _powerSurprise = index < 0 ? null : all[index];
            // Clearing the family and the search text makes the rebuild fall through to the family
            // tiles, with the surprise card above them.
            _powerFamily = null;
            ClearPowerSearch();
            BuildPowerResults();
        }

        private void BuildPowerResults()
        {
            // Does nothing if the results panel does not exist yet.
            if (_powerResults == null)
                return;
            _powerResults.Children.Clear();
            List<PowerItem> all = PowerItems;
            // The set of alerts already on. It is empty for any strategy that is not an
            // AlertStrategy, so no alert card will then show as on.
            HashSet<Alert> on = _work is AlertStrategy alertStrategy ? new HashSet<Alert>(alertStrategy.Alerts) : new HashSet<Alert>();

            // The surprise card is drawn before, and in addition to, whichever view follows. It
            // stays until a family tile click clears _powerSurprise.
            if (_powerSurprise != null)
            {
                TextBlock heading = new TextBlock { Text = "Here is one to try", FontSize = 12, Margin = new Thickness(0, 0, 0, 6) };
                heading.SetResourceReference(TextBlock.ForegroundProperty, "AccentBrush");
                _powerResults.Children.Add(heading);
                CardGrid cards = new CardGrid { MinCardWidth = 340, MaxCardWidth = 560, Margin = new Thickness(0, 0, 0, 8) };
                cards.Children.Add(PowerCard(_powerSurprise, on, 0));
                _powerResults.Children.Add(cards);
            }

            // A null search reads as empty, and whitespace alone counts as no search.
            string typed = (_powerText ?? "").Trim();
            if (typed.Length > 0)
            {
                // Shorter names sort first, so a match whose name is exactly the typed word comes
                // ahead of longer names that only contain it.
                List<PowerItem> found = all.Where(i => EverythingWords.Matches(i.Name, i.Say, typed)).OrderBy(i => i.Name.Length).ToList();
                if (found.Count == 0)
                {
                    _powerResults.Children.Add(PowerLine("Nothing by that name. Try another word."));
                    return;
                }
                // Only the first _powerFoundShown matches are drawn. The "show all" handler raises
                // that limit to the full match count and rebuilds.
                _powerResults.Children.Add(PowerCards(found, _powerFoundShown, on, delegate
                {
                    _powerFoundShown = found.Count;
                    BuildPowerResults();
                }));
                return;
            }
            // Family view: a back button, a title colored by the family's hue with its member
            // count, and that family's cards.
            if (_powerFamily != null)
            {
                List<PowerItem> family = all.Where(i => i.Family == _powerFamily).ToList();
                Button back = new Button { Content = "← All the families", Style = (Style)FindResource("Mc.Button"), HorizontalAlignment = HorizontalAlignment.Left, Padding = new Thickness(12, 3, 12, 4), Margin = new Thickness(0, 0, 0, 10) };
                back.Click += delegate { _powerFamily = null; BuildPowerResults(); };
                _powerResults.Children.Add(back);
                TextBlock title = new TextBlock { FontSize = 16, FontWeight = FontWeights.Bold, Margin = new Thickness(0, 0, 0, 8), Foreground = Hsl(EverythingWords.HueOf(_powerFamily), 0.72, 0.62) };
                title.Inlines.Add(new Run(_powerFamily + " "));
                // "N0" adds digit grouping for the current culture, so in en-US 1234 shows as
                // "1,234".
                title.Inlines.Add(new Run(family.Count.ToString("N0")));
                _powerResults.Children.Add(title);
                // The family list uses _powerShown, a separate limit from search results. It is
                // set to EverythingWords.Step whenever a family is opened.
                _powerResults.Children.Add(PowerCards(family, _powerShown, on, delegate
                {
                    _powerShown = family.Count;
                    BuildPowerResults();
                }));
                return;
            }
            CardGrid tiles = new CardGrid { MinCardWidth = 240, MaxCardWidth = 460 };
            // GroupBy keeps families in the order their first member appears in PowerItems, so
            // tiles follow that order.
            foreach (IGrouping<string, PowerItem> group in all.GroupBy(i => i.Family))
            {
                string name = group.Key;
                // The tile icon is taken from the family's first item, and only when
                // _powerOnAlerts is true. Otherwise the tile gets no icon disc.
                tiles.Children.Add(PowerTile(name, group.Count(), _powerOnAlerts ? (ChannelIcon?)group.First().Icon : null, delegate
                {
                    // Opening a family resets its page limit, drops the surprise card and scrolls
                    // the outer view back to the top, so the family list is not drawn below the
                    // old scroll position.
                    _powerFamily = name;
                    _powerShown = EverythingWords.Step;
                    _powerSurprise = null;
                    BuildPowerResults();
                    everythingScroll.ScrollToTop();
                }));
            }
            _powerResults.Children.Add(tiles);
        }

        private FrameworkElement PowerLine(string text)
        {
            TextBlock line = new TextBlock { Text = text, Margin = new Thickness(0, 4, 0, 10) };
            line.SetResourceReference(TextBlock.ForegroundProperty, "TextMutedBrush");
            return line;
        }

        private FrameworkElement PowerCards(List<PowerItem> items, int limit, HashSet<Alert> on, Action showAll)
        {
            StackPanel panel = new StackPanel();
            CardGrid grid = new CardGrid { MinCardWidth = GoalCardWidth, MaxCardWidth = 560 };
            int index = 0;
            // Take with a limit above the count simply takes every item. The "show all" button
            // appears only when items are actually left out.
            foreach (PowerItem item in items.Take(limit))
                grid.Children.Add(PowerCard(item, on, index++));
            panel.Children.Add(grid);
            if (items.Count > limit)
            {
                Button more = new Button { Content = EverythingWords.ShowAll(items.Count), Style = (Style)FindResource("Mc.Button"), HorizontalAlignment = HorizontalAlignment.Left, Padding = new Thickness(12, 3, 12, 4), Margin = new Thickness(0, 2, 0, 6) };
                more.Click += delegate { showAll(); };
                panel.Children.Add(more);
            }
            return panel;
        }

        /// <summary>One thing you could turn on or look at, in the place you work:
        /// an alert you can turn on or off, or a filter it takes you to.</summary>
        private FrameworkElement PowerCard(PowerItem item, HashSet<Alert> on, int index)
        {
            // The circle brush comes from the item's own hue, independent of the family tile
            // color.
            Brush circle = HueBrush(item.Hue);
            if (item.IsAlert)
            {
                // Code and group are copied into locals so the card's lambdas capture just these
                // values.
                string code = item.Code;
                AlertGroup group = item.Group;
                // An alert card reads as on when any member of its group is in the on set. Turning
                // it on adds the code and turning it off removes the whole group; both then
                // rebuild so the on state is redrawn.
                return GuideCard(item.Name, item.Units, item.Say, item.Icon, circle,
                    () => GuiEnvironment.gotoHelpForAlert(code),
                    delegate { TurnOnFromCard(code); BuildPowerResults(); },
                    group.Members.Any(on.Contains),
                    null,
                    false,
                    delegate { TurnOffFromCard(group); BuildPowerResults(); });
            }
            // A filter card adds the filter, closes the everything view and moves to the Filters
            // page. Its on state comes from IsActiveFilter instead of the alert set.
            string filter = item.Code;
            return GuideCard(item.Name, null, item.Say, item.Icon, circle,
                () => GuiEnvironment.gotoHelpForFilter(filter),
                delegate { AddFilterFromChip(filter); HideEverything(); GoToPage(ConfigPage.Filters); },
                IsActiveFilter(filter),
                null,
                false,
                null);
        }

        /// <summary>A whole family, with how many live in it.</summary>
        private Button PowerTile(string name, int count, ChannelIcon? icon, Action open)
        {
            // Hue comes from the family name, so a family's tile and its family-view title, which
            // also uses HueOf, get the same color.
            int hue = EverythingWords.HueOf(name);
            Color edge = HslColor(hue, 0.72, 0.48);
            // Three columns: icon disc (auto), name (takes the remaining width), count (auto). The
            // disc sits in column 0 only when an icon is given.
            Grid row = new Grid();
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            if (icon.HasValue)
            {
                Grid disc = new Grid { Width = 30, Height = 30, Margin = new Thickness(0, 0, 10, 0) };
                disc.Children.Add(new System.Windows.Shapes.Ellipse { Fill = HueBrush(hue) });
                var picture = new System.Windows.Shapes.Path
                {
                    Data = GeometryFor(icon.Value),
                    Width = 16,
                    Height = 16,
                    Stretch = Stretch.Uniform,
                    StrokeThickness = 2.2,
                    StrokeStartLineCap = PenLineCap.Round,
                    StrokeEndLineCap = PenLineCap.Round,
                    StrokeLineJoin = PenLineJoin.Round,
                    HorizontalAlignment = HorizontalAlignment.Center,
                    VerticalAlignment = VerticalAlignment.Center
                };
                // Filled icon shapes are painted white inside; outline shapes get a white stroke
                // instead.
                if (ChannelIcons.IsFilled(icon.Value))
                    picture.Fill = Brushes.White;
                else
                    picture.Stroke = Brushes.White;
                disc.Children.Add(picture);
                row.Children.Add(disc);
            }
            TextBlock label = new TextBlock { Text = name, FontSize = 14, FontWeight = FontWeights.SemiBold, TextWrapping = TextWrapping.Wrap, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 8, 0) };
            label.SetResourceReference(TextBlock.ForegroundProperty, "TextBrush");
            Grid.SetColumn(label, 1);
            row.Children.Add(label);
            TextBlock number = new TextBlock { Text = count.ToString("N0"), FontSize = 18, FontWeight = FontWeights.ExtraBold, VerticalAlignment = VerticalAlignment.Center, Foreground = Hsl(hue, 0.72, 0.62) };
            Grid.SetColumn(number, 2);
            row.Children.Add(number);
            // A left-to-right wash from the edge color at alpha 64 (about 25%) to fully
            // transparent at 80% of the width.
            LinearGradientBrush wash = new LinearGradientBrush(Color.FromArgb(64, edge.R, edge.G, edge.B), Color.FromArgb(0, edge.R, edge.G, edge.B), new Point(0, 0), new Point(0.8, 0));
            wash.Freeze();
            // The left border is 3 thick as a colored edge. Its brush is the edge color at alpha
            // 153 (60%), and hover switches it to the full color until the mouse leaves.
            Border tile = new Border { Child = row, Background = wash, MinHeight = 52, Padding = new Thickness(12, 8, 12, 8), CornerRadius = new CornerRadius(8), BorderThickness = new Thickness(3, 1, 1, 1), BorderBrush = new SolidColorBrush(Color.FromArgb(153, edge.R, edge.G, edge.B)) };
            Border holder = new Border { Child = tile, Margin = new Thickness(0, 0, 10, 8) };
            tile.MouseEnter += delegate { tile.BorderBrush = new SolidColorBrush(edge); };
            tile.MouseLeave += delegate { tile.BorderBrush = new SolidColorBrush(Color.FromArgb(153, edge.R, edge.G, edge.B)); };
            // The Bare template drops the normal button chrome, so the whole tile is the click
            // target and shows only its own border and wash.
            Button button = new Button { Template = Bare(), Content = holder, Cursor = System.Windows.Input.Cursors.Hand, HorizontalContentAlignment = HorizontalAlignment.Stretch, ToolTip = name + ": " + count.ToString("N0") };
            button.Click += delegate { open(); };
            return button;
        }

        private static Color HslColor(double hue, double saturation, double lightness)
        {
            // EverythingWords.Rgb is read as red, green and blue at indexes 0 to 2.
            byte[] rgb = EverythingWords.Rgb(hue, saturation, lightness);
            return Color.FromRgb(rgb[0], rgb[1], rgb[2]);
        }

        /// <summary>
        /// The brush is frozen so it cannot be changed later and can be shared.
        /// </summary>
        private static Brush Hsl(double hue, double saturation, double lightness) { SolidColorBrush brush = new SolidColorBrush(HslColor(hue, saturation, lightness)); brush.Freeze(); return brush; }

        private static Brush HueBrush(double hue)
        {
            // A diagonal gradient from a lighter shade (0.52) to a darker one (0.34) of the same
            // hue and saturation.
            Color top = HslColor(hue, 0.72, 0.52);
            Color bottom = HslColor(hue, 0.72, 0.34);
            LinearGradientBrush brush = new LinearGradientBrush(top, bottom, new Point(0, 0), new Point(1, 1));
            brush.Freeze();
            return brush;
        }

        /// <summary>
        /// Top-list windows get their own start-screen wording and their own hero-seen record.
        /// </summary>
        private bool IsTopListStart => (_type == ConfigurationType.TopList);

        /// <summary>Opens the window on its own front door, with a way in for the
        /// person who only came to see how this thing works.</summary>
        private void ShowStartScreen()
        {
            // The start screen opens only when the window was asked to open on it, sentence search
            // is available and the element exists. Otherwise the window opens as usual.
            if (!_openOnStart || !SearchReadsSentences || startScreen == null)
                return;
            // The hero is shown only until its seen marker for this window kind is recorded. After
            // that the question screen opens directly.
            BuildStartScreen(!Views().IsDone(StartScreenWords.HeroSeenAttribute(IsTopListStart)));
            startScreen.Visibility = Visibility.Visible;
        }

        private void HideStartScreen()
        {
            if (startScreen != null && startScreen.Visibility == Visibility.Visible)
                startScreen.Visibility = Visibility.Collapsed;
        }

        private void BuildStartScreen(bool hero)
        {
            // The body is emptied on every build, so switching from hero to question replaces the
            // content instead of adding to it.
            startBody.Children.Clear();
            if (hero)
                BuildStartHero();
            else
                BuildStartQuestion();
            startScroll.ScrollToTop();
        }

        private void BuildStartHero()
        {
            bool topList = IsTopListStart;
            TextBlock title = new TextBlock { Text = StartScreenWords.Hero(topList), FontSize = 24, FontWeight = FontWeights.SemiBold, TextWrapping = TextWrapping.Wrap, TextAlignment = TextAlignment.Center, Margin = new Thickness(0, 60, 0, 10) };
            title.SetResourceReference(TextBlock.ForegroundProperty, "TextBrush");
            TextBlock line = new TextBlock { Text = StartScreenWords.Line(topList), FontSize = 14.5, TextWrapping = TextWrapping.Wrap, TextAlignment = TextAlignment.Center, Margin = new Thickness(0, 0, 0, 22) };
            line.SetResourceReference(TextBlock.ForegroundProperty, "TextMutedBrush");
            Button okay = new Button { Content = "Show me what it can find", Style = (Style)FindResource("Mc.PrimaryButton"), FontSize = 14, Padding = new Thickness(18, 6, 18, 7), HorizontalAlignment = HorizontalAlignment.Center };
            okay.Click += delegate
            {
                // The marker is saved before the rebuild, so later openings of the same kind skip
                // the hero.
                Views().MarkDone(StartScreenWords.HeroSeenAttribute(topList));
                BuildStartScreen(false);
            };
            startBody.Children.Add(title);
            startBody.Children.Add(line);
            startBody.Children.Add(okay);
        }

        private void BuildStartQuestion()
        {
            bool topList = IsTopListStart;
            TextBlock heading = new TextBlock { Text = "✦  What do you want to find?", FontSize = 22, FontWeight = FontWeights.SemiBold, Margin = new Thickness(0, 6, 0, 14) };
            heading.SetResourceReference(TextBlock.ForegroundProperty, "AccentBrush");
            startBody.Children.Add(heading);

            Grid row = new Grid { Margin = new Thickness(0, 0, 0, 16) };
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            TextBox box = new TextBox { Style = (Style)FindResource("Mc.Input"), MaxLength = 500, FontSize = 14, Padding = new Thickness(30, 7, 10, 7), VerticalContentAlignment = VerticalAlignment.Center };
            McHint.SetText(box, "Just tell me in your own words");
            box.ToolTip = "Say what you want this window to find, like \"biggest gainers over $5 on high volume\". Enter does it.";
            Button doIt = new Button { Content = "Do it", Style = (Style)FindResource("Mc.PrimaryButton"), Margin = new Thickness(8, 0, 0, 0), Padding = new Thickness(16, 5, 16, 6) };
            // Enter and the Do it button share one action, so both ask with the same text.
            Action ask_ = () => StartAsk(box.Text);
            // Handled stops the Return key from being processed any further once the ask has run.
            box.KeyDown += (sender, arguments) => { if (arguments.Key == System.Windows.Input.Key.Return) { arguments.Handled = true; ask_(); } };
            doIt.Click += delegate { ask_(); };
            Grid.SetColumn(doIt, 1);
            row.Children.Add(WithAiMark(box));
            row.Children.Add(doIt);
            startBody.Children.Add(row);

            TextBlock or = new TextBlock { Text = StartScreenWords.Or(true), FontSize = 12.5, Margin = new Thickness(0, 0, 0, 8) };
            or.SetResourceReference(TextBlock.ForegroundProperty, "TextMutedBrush");
            startBody.Children.Add(or);

            WrapPanel cards = new WrapPanel { Margin = new Thickness(0, 0, 0, 6) };
            foreach (StartCard card in StartCards())
            {
                // Each card's delegate captures its own copy of the card.
                StartCard picked = card;
                cards.Children.Add(StartCardButton(card.Title, card.Blurb, delegate { StartUse(picked); }));
            }
            // The set-it-up-myself card always comes last, after the chosen cards.
            cards.Children.Add(StartCardButton("I'll set it up myself", StartScreenWords.SelfLine(topList), StartSetItUpMyself));
            startBody.Children.Add(cards);

            Button seeAll = new Button { Content = StartScreenWords.SeeAll(topList), Style = (Style)FindResource("Mc.Button"), HorizontalAlignment = HorizontalAlignment.Left, Padding = new Thickness(12, 3, 12, 4), Margin = new Thickness(0, 4, 0, 0) };
            // Leaves the start screen for the full Strategies page without loading anything.
            seeAll.Click += delegate
            {
                HideStartScreen();
                GoToPage(ConfigPage.Strategies);
            };
            startBody.Children.Add(seeAll);

            /* Focus is set after this rendering finishes, not now: the element has
               to be in the tree and the window has to be on screen, or nothing
               happens at all. */
            Dispatcher.BeginInvoke((Action)(() => box.Focus()), DispatcherPriority.Input);
        }

        private Button StartCardButton(string title, string blurb, Action click)
        {
            TextBlock heading = new TextBlock { Text = title, FontSize = 13.5, FontWeight = FontWeights.SemiBold, TextWrapping = TextWrapping.Wrap };
            heading.SetResourceReference(TextBlock.ForegroundProperty, "TextBrush");
            StackPanel content = new StackPanel();
            content.Children.Add(heading);
            // A blank blurb leaves out the note line and makes the tooltip the title alone. A long
            // blurb is cut at 48 pixels high with an ellipsis.
            if (!String.IsNullOrWhiteSpace(blurb))
            {
                TextBlock note = new TextBlock { Text = blurb, FontSize = OverviewFont, TextWrapping = TextWrapping.Wrap, TextTrimming = TextTrimming.CharacterEllipsis, MaxHeight = 48, Margin = new Thickness(0, 3, 0, 0) };
                note.SetResourceReference(TextBlock.ForegroundProperty, "TextMutedBrush");
                content.Children.Add(note);
            }
            Button card = new Button { Content = content, Style = (Style)FindResource("Mc.CardButton"), Width = 236, MinHeight = 70, Margin = new Thickness(0, 0, 10, 10), Padding = new Thickness(12, 9, 12, 9) };
            card.ToolTip = String.IsNullOrWhiteSpace(blurb) ? title : title + "\n" + blurb;
            card.Click += delegate { click(); };
            return card;
        }

        /// <summary>What fits above the fold, made of parts someone already trusts:
        /// the same specials and the same stock strategies the Strategies page
        /// shows.</summary>
        private List<StartCard> StartCards()
        {
            // Specials for the current PickKind win outright: if there are any, up to five of them
            // are used and the feed and stock rows are never built.
            List<StartCard> specials = StartScreenStarts.For(PickKind)
                .Select(p => new StartCard { Title = p.Title, Blurb = p.Note, Source = p })
                .ToList();
            if (specials.Count > 0)
                return StartScreenWords.Choose(specials, null, 5);
            // Feed picks must match the kind, must not be hidden, and must be live on today's date
            // in the market time zone.
            List<StartCard> feed = StrategyPicksFeed.Current
                .Where(p => p.Kind == PickKind && !p.IsRecipeHidden && p.LiveOn(GuiEnvironment.GetNowInMarketTimeZone().Date))
                .Select(p => new StartCard { Title = p.Title, Blurb = p.Note, Source = p })
                .ToList();
            // Stock rows leave out nodes with the ":)" icon, nodes the user must modify, and the
            // "Start blank" row.
            List<StartCard> stock = _strategyRows
                .Where(r => r.Tag is StrategyNode node && node.Icon != ":)" && !node.UserMustModify && r.Badge != "Start blank")
                .Select(r => new StartCard { Title = r.Title, Blurb = r.Detail, Source = r })
                .ToList();
            // Feed and stock are combined by Choose with a limit of 5.
            return StartScreenWords.Choose(feed, stock, 5);
        }

        /// <summary>Uses one of those cards: a pick is loaded as it is; a stock
        /// strategy is loaded and marked as the one picked.</summary>
        private void StartUse(StartCard card)
        {
            // Clicks are ignored until the view has loaded.
            if (!_loaded)
                return;
            HideStartScreen();
            // A pick is loaded as it is. A strategy row also records its node as the picked
            // strategy and rebuilds the shelves. A source of any other type loads nothing, but
            // still hides the start screen and opens Review.
            if (card.Source is StrategyPick pick)
                LoadPick(pick);
            else if (card.Source is McRow row)
            {
                LoadStrategy(row);
                _pickedStrategy = row.Tag as StrategyNode;
                RebuildShelves();
            }
            GoToPage(ConfigPage.Review);
        }

        private void StartAsk(string words)
        {
            // Blank text is ignored, and the start screen stays open.
            if (!_loaded || String.IsNullOrWhiteSpace(words))
                return;
            HideStartScreen();
            OverviewAsk(words);
        }

        private void StartSetItUpMyself()
        {
            HideStartScreen();
            // Nothing is loaded; the user goes straight to Review with the configuration they
            // already had.
            GoToPage(ConfigPage.Review);
        }

        /// <summary>What someone sees before they have used the rest of the window:
        /// the window's plain answers to "why am I here, and what am I looking at",
        /// then the two ways in.</summary>
        private void BuildOverview()
        {
            // The head is built only while _overviewHeadBuilt is false, but the rows and doors
            // below are cleared and rebuilt on every call.
            bool alert = _work is AlertStrategy;
            if (!_overviewHeadBuilt)
                BuildOverviewHead(alert);
            overviewRows.Children.Clear();
            // Alert strategies get an extra first row for their alerts, and their filter row is
            // worded as a limit ("But only for stocks").
            if (alert)
                AddOverviewRow("It tells you when", AlertsInWords(), "Change", ConfigPage.Alerts);
            AddOverviewRow(alert ? "But only for stocks" : "It lists stocks", FiltersInWords(), "Change", ConfigPage.Filters);
            AddOverviewRow("It looks at", LookedAtInWords(), "Change", ConfigPage.Symbols);
            AddOverviewRow("It shows you", ColumnsInWords(), "Change", ConfigPage.Columns);
            // The rank row appears only for top lists.
            if (_work is TopListStrategy top)
                AddOverviewRow("It ranks by", RankInWords(top), "Change", ConfigPage.ServerSort);
            if (alert)
                AddOverviewRow("Want the opposite?", "Find the same thing going the other way", "Flip", null).Click += Flip_Click;

            overviewDoors.Children.Clear();
            // A null alert or filter list counts as zero in the door text, so with 3 alerts and 12
            // filters an alert window reads "3 alerts and 12 filters".
            int alerts = (_manager.AlertsInOrder ?? new List<Alert>()).Count;
            int filters = (_manager.FiltersInOrder ?? new List<Filter>()).Count();
            overviewDoors.Children.Add(Door("Browse ready-made strategies", "Built by CyleNia", ConfigPage.Strategies, new Thickness(0, 0, 5, 0), null));
            // This door has no page and opens the everything view through ShowEverything.
            overviewDoors.Children.Add(Door("See everything it can find", alert ? alerts + " alerts and " + filters + " filters" : filters + " filters", null, new Thickness(5, 0, 0, 0), ShowEverything));
        }
    }
}
