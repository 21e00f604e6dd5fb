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

namespace CyleNia.TIProGUI.OddsMakerV2
{
    /// <summary>
    /// The home screen ("handshake"): what to test, which way, and whether to optimize; the ways to
    /// pick a strategy; and the small menus the past-runs page uses.
    /// </summary>
    public partial class OddsMakerV2View
    {
        /// <summary>The window lists the other open windows' strategies; it answers through SetOpenStrategies.</summary>
        public event Action OpenStrategiesRequested;

        /// <summary>One of the open windows was picked to follow.</summary>
        public event Action<OmOpenStrategy> OpenStrategyPicked;

        /// <summary>A pasted Cloud or Collaborate link to import a strategy from; a failure comes back through LinkFailed.</summary>
        public event Action<string> ImportStrategyRequested;

        /// <summary>The window opens its strategy dialog on a new strategy.</summary>
        public event Action NewStrategyRequested;

        /// <summary>Opens an alert window on (config, window name); returns what brings it forward again, or null.</summary>
        public event Func<string, string, Action> OpenAsAlertWindowRequested;

        /// <summary>Opens a top list on (config, window name); returns what brings it forward again, or null.</summary>
        public event Func<string, string, Action> OpenAsTopListRequested;

        /// <summary>The advanced view: more numbers and the "what to try next" cards.</summary>
        private bool PhD => _s != null && _s.PhD;

        /// <summary>The gap above a group of cards, and the gutter of the compact layout.</summary>
        private const int ExploreTop = 12;

        /// <summary>The other open windows' strategies, answering OpenStrategiesRequested.</summary>
        public void SetOpenStrategies(List<OmOpenStrategy> open)
        {
            _openStrategies = open ?? new List<OmOpenStrategy>();
            if (HandshakeShowing) BuildHandshake();
        }

        /// <summary>An import from a link did not give a strategy: the reason shows under the link box.</summary>
        public void LinkFailed(string message)
        {
            _linkBusy = false;
            _linkOpen = true;
            _linkError = message ?? "";
            if (HandshakeShowing) BuildHandshake();
        }

        /// <summary>
        /// Builds the home screen from the current state: the past runs page when it is open, the
        /// stock picker while one of its screens is up, the ways to pick a strategy when there is
        /// none (or another is being picked), otherwise the sides and what happens then.
        /// </summary>
        private void BuildHandshake()
        {
            if (_handshake == null) return;
            _handshake.Children.Clear();
            var cover = new Border();
            cover.SetResourceReference(Border.BackgroundProperty, "BgBrush");
            _handshake.Children.Add(cover);
            if (_pastOpen)
            {
                BuildPastRunsPanel();
                return;
            }

            var p = new StackPanel { MaxWidth = 760, Margin = new Thickness(24, 28, 24, 28), HorizontalAlignment = HorizontalAlignment.Center };
            AutomationProperties.SetAutomationId(p, "HandshakeHome");
            if (_stockScreen == StockScreen.Way && _stockProfile != null) BuildStockWay(p);
            else if (_stockScreen != StockScreen.None) BuildStockChart(p);
            else if (PickMode) BuildPickWays(p);
            else BuildSides(p);

            var scroll = new ScrollViewer
            {
                Content = p, VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
                HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled, Focusable = false,
            };
            _handshake.Children.Add(scroll);
            // The past runs button sits in the corner, over the page, on the pick screen only.
            if (PickMode && _stockScreen == StockScreen.None)
            {
                var past = PastRunsButton();
                if (past != null) _handshake.Children.Add(past);
            }
            ScaleFonts(p);
            if (_handshakeIntro)
                p.BeginAnimation(OpacityProperty, new System.Windows.Media.Animation.DoubleAnimation(0, 1, TimeSpan.FromMilliseconds(180)));
        }

        // The strategy is known: which way to trade it, and whether to only test or to optimize too.
        private void BuildSides(StackPanel p)
        {
            var title = new TextBlock
            {
                Text = string.IsNullOrWhiteSpace(_name) ? "Let's test your strategy." : "Let's test " + _name + ".",
                FontSize = 30, FontWeight = FontWeights.SemiBold, TextWrapping = TextWrapping.Wrap,
                TextAlignment = TextAlignment.Center, Margin = new Thickness(0, 10, 0, 26),
            };
            AutomationProperties.SetAutomationId(title, "HandshakeTitle");
            p.Children.Add(title);

            p.Children.Add(HandshakeLabel("WHICH WAY DO YOU TRADE IT?"));
            var sides = new Grid();
            for (int i = 0; i < 3; i++) sides.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            AddSide(sides, 0, OmSidePick.Long, "↑", "Buy it", "Long: a profit when the price rises", "GainBrush");
            AddSide(sides, 1, OmSidePick.Short, "↓", "Short it", "Short: a profit when the price falls", "LossBrush");
            AddSide(sides, 2, OmSidePick.Both, "⇅", "Find out", "Tries both sides, keeps the better", "AccentBrush");
            p.Children.Add(sides);

            p.Children.Add(HandshakeLabel("THEN"));
            var then = new Grid();
            then.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            then.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            AddThen(then, 0, false, "Show me the results", "One test of the last " + MaxTestDays.ToString(CultureInfo.CurrentCulture) + " days");
            AddThen(then, 1, true, "Make it better for me", "Then tunes the hold and the exits, and the filters when there are enough trades");
            p.Children.Add(then);

            var go = new Button
            {
                Content = "Let's go", Style = S("Mc.PrimaryButton"), FontSize = 15,
                Padding = new Thickness(44, 10, 44, 10), HorizontalAlignment = HorizontalAlignment.Center,
                Margin = new Thickness(0, 26, 0, 0), Focusable = false, ToolTip = "Starts the test (Enter)",
            };
            AutomationProperties.SetAutomationId(go, "HandshakeGo");
            go.Click += (s, e) => StartFromHandshake();
            p.Children.Add(go);

            var other = new TextBlock
            {
                Text = "Test another strategy", FontSize = 13, Cursor = Cursors.Hand,
                HorizontalAlignment = HorizontalAlignment.Center, Margin = new Thickness(0, 14, 0, 0),
            };
            other.SetResourceReference(TextBlock.ForegroundProperty, "AccentBrush");
            AutomationProperties.SetAutomationId(other, "HandshakePickAnother");
            other.MouseLeftButtonUp += (s, e) => ShowPickAnother();
            p.Children.Add(other);
        }

        // No strategy yet, or another one asked for: the ways to get one.
        private void BuildPickWays(StackPanel p)
        {
            var title = new TextBlock
            {
                Text = "What do you want to test?", FontSize = 30, FontWeight = FontWeights.SemiBold,
                TextAlignment = TextAlignment.Center, Margin = new Thickness(0, 10, 0, 26),
            };
            AutomationProperties.SetAutomationId(title, "HandshakeTitle");
            p.Children.Add(title);
            AddStarter(p);

            p.Children.Add(HandshakeLabel("CHOOSE A STRATEGY"));
            const int columns = 4;
            var ways = new Grid();
            for (int i = 0; i < columns; i++) ways.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });

            var follow = PickWay("⧉", "Follow a window", "Test the strategy of an alert window you have open", 0, false, columns);
            AutomationProperties.SetAutomationId(follow, "HandshakeFollow");
            follow.MouseLeftButtonUp += (s, e) => OpenStrategiesRequested?.Invoke();
            ways.Children.Add(follow);

            var import = PickWay("⇩", "Import a link", "Paste a Cloud or Collaborate link", 1, _linkOpen, columns);
            AutomationProperties.SetAutomationId(import, "HandshakeImport");
            import.MouseLeftButtonUp += (s, e) => { _linkOpen = !_linkOpen; _linkError = ""; BuildHandshake(); };
            ways.Children.Add(import);

            var fresh = PickWay("✚", "A new strategy", "Choose the alerts and filters yourself", 2, false, columns);
            AutomationProperties.SetAutomationId(fresh, "HandshakeNew");
            fresh.MouseLeftButtonUp += (s, e) => NewStrategyRequested?.Invoke();
            ways.Children.Add(fresh);

            ways.Children.Add(StockCard(3, columns));
            p.Children.Add(ways);

            // The open windows, once the window has listed them.
            if (_openStrategies != null)
            {
                p.Children.Add(HandshakeLabel("FOLLOW A WINDOW"));
                if (_openStrategies.Count == 0)
                {
                    var none = Muted("No alert window is open with a strategy to test.", 13);
                    none.HorizontalAlignment = HorizontalAlignment.Center;
                    p.Children.Add(none);
                }
                foreach (OmOpenStrategy open in _openStrategies)
                {
                    var picked = open;
                    p.Children.Add(MenuRow(open.Name, "HandshakeOpen_" + _openStrategies.IndexOf(open), true, () =>
                    {
                        _openStrategies = null;
                        OpenStrategyPicked?.Invoke(picked);
                    }));
                }
            }

            // The link box, while it is open.
            if (_linkOpen)
            {
                p.Children.Add(HandshakeLabel("PASTE A LINK"));
                var row = new DockPanel { Margin = new Thickness(0, 0, 0, 6) };
                var import2 = new Button
                {
                    Content = _linkBusy ? "Reading…" : "Import", Style = S("Mc.PrimaryButton"),
                    Padding = new Thickness(18, 6, 18, 6), Margin = new Thickness(8, 0, 0, 0),
                    Focusable = false, IsEnabled = !_linkBusy,
                };
                DockPanel.SetDock(import2, Dock.Right);
                row.Children.Add(import2);
                var box = new TextBox { Style = S("Mc.Input"), Text = _linkText ?? "", Padding = new Thickness(8, 5, 8, 5) };
                AutomationProperties.SetAutomationId(box, "HandshakeLinkText");
                box.TextChanged += (s, e) => _linkText = box.Text;
                row.Children.Add(box);
                Action send = () =>
                {
                    if (_linkBusy || string.IsNullOrWhiteSpace(_linkText)) return;
                    _linkBusy = true;
                    _linkError = "";
                    BuildHandshake();
                    ImportStrategyRequested?.Invoke(_linkText.Trim());
                };
                import2.Click += (s, e) => send();
                box.KeyDown += (s, e) => { if (e.Key == Key.Return) { send(); e.Handled = true; } };
                p.Children.Add(row);
                if (!string.IsNullOrEmpty(_linkError))
                {
                    var error = new TextBlock { Text = _linkError, FontSize = 12, TextWrapping = TextWrapping.Wrap };
                    error.SetResourceReference(TextBlock.ForegroundProperty, "LossBrush");
                    AutomationProperties.SetAutomationId(error, "HandshakeLinkError");
                    p.Children.Add(error);
                }
            }
        }

        /// <summary>A small capital heading between the parts of the home screen.</summary>
        private TextBlock HandshakeLabel(string text)
        {
            var t = new TextBlock
            {
                Text = text, FontSize = 11, FontWeight = FontWeights.SemiBold,
                HorizontalAlignment = HorizontalAlignment.Center, Margin = new Thickness(0, 4, 0, 10),
            };
            t.SetResourceReference(TextBlock.ForegroundProperty, "TextMutedBrush");
            return t;
        }

        /// <summary>One way to pick a strategy, as a card in a row of <paramref name="columns"/>.</summary>
        private Border PickWay(string glyph, string title, string line, int column, bool on, int columns)
        {
            var stack = new StackPanel { HorizontalAlignment = HorizontalAlignment.Center };
            var g = new TextBlock { Text = glyph, FontSize = 28, HorizontalAlignment = HorizontalAlignment.Center };
            g.SetResourceReference(TextBlock.ForegroundProperty, "AccentBrush");
            stack.Children.Add(g);
            stack.Children.Add(new TextBlock { Text = title, FontSize = 14, FontWeight = FontWeights.SemiBold, HorizontalAlignment = HorizontalAlignment.Center, Margin = new Thickness(0, 4, 0, 2) });
            var l = Muted(line, 12);
            l.TextAlignment = TextAlignment.Center;
            l.TextWrapping = TextWrapping.Wrap;
            stack.Children.Add(l);
            // The outer cards drop the margin on their outer edge, as the side cards do.
            var card = HandshakeChoice(stack, on, "AccentBrush",
                new Thickness(column == 0 ? 0 : 5, 0, column == columns - 1 ? 0 : 5, 18), new Thickness(10, 16, 10, 14));
            Grid.SetColumn(card, column);
            return card;
        }

        /// <summary>Back from the past runs page to the home screen.</summary>
        private void ReturnStart()
        {
            ClosePastRuns();
        }

        /// <summary>The past runs table's column level for a width: 2 below the tight width, 1 below the narrow one, else 0.</summary>
        private static int PastColumnLevel(double width)
        {
            if (width <= 0) return 0;
            return width < PastRunsTight ? 2 : width < PastRunsNarrow ? 1 : 0;
        }

        /// <summary>The day-range menu under the days button; a pick refills the list.</summary>
        private void FillPastDaysMenu(Button days, Popup daysMenu, Action fill)
        {
            var menu = new StackPanel { MinWidth = 170 };
            foreach (OmPastDays pick in new[] { OmPastDays.Today, OmPastDays.Week, OmPastDays.Month, OmPastDays.All })
            {
                var choice = pick;
                menu.Children.Add(MenuRow((pick == _pastDays ? "✓  " : "     ") + OmHistoryShelf.DaysWords(pick), "PastRunsDays_" + pick, true, () =>
                {
                    daysMenu.IsOpen = false;
                    _pastDays = choice;
                    fill();
                }));
            }
            var border = new Border { Child = menu, CornerRadius = new CornerRadius(8), BorderThickness = new Thickness(1), Padding = new Thickness(0, 4, 0, 4) };
            border.SetResourceReference(Border.BackgroundProperty, "SurfaceBrush");
            border.SetResourceReference(Border.BorderBrushProperty, "LineHoverBrush");
            daysMenu.PlacementTarget = days;
            daysMenu.Child = border;
        }

        /// <summary>A menu item: its text, an automation id, and what a click does; a disabled one shows muted.</summary>
        private Button MenuRow(string text, string id, bool enabled, Action click)
        {
            var b = new Button
            {
                Content = text, HorizontalContentAlignment = HorizontalAlignment.Left,
                Padding = new Thickness(14, 6, 14, 6), Background = Brushes.Transparent,
                BorderThickness = new Thickness(0), Focusable = false, IsEnabled = enabled, Cursor = Cursors.Hand,
            };
            b.SetResourceReference(Control.ForegroundProperty, enabled ? "TextBrush" : "TextMutedBrush");
            AutomationProperties.SetAutomationId(b, id);
            if (click != null) b.Click += (s, e) => click();
            return b;
        }

        /// <summary>A plain menu line; with no action it is only text.</summary>
        private UIElement MenuLine(string text, Action click)
        {
            if (click == null)
            {
                var t = Muted(text, 12);
                t.Margin = new Thickness(6, 2, 6, 2);
                return t;
            }
            var b = new Button
            {
                Content = text, HorizontalContentAlignment = HorizontalAlignment.Left,
                Padding = new Thickness(6, 3, 6, 3), Background = Brushes.Transparent,
                BorderThickness = new Thickness(0), Focusable = false, Cursor = Cursors.Hand,
            };
            b.SetResourceReference(Control.ForegroundProperty, "TextBrush");
            b.Click += (s, e) => click();
            return b;
        }

        /// <summary>The More pop-up's recent strategies: the newest few past runs, each one click away.</summary>
        private void RefreshRecentMenu()
        {
            if (MoreRecentList == null) return;
            MoreRecentList.Children.Clear();
            foreach (OmStrategySnapshot h in BackTo().Take(5))
            {
                var back = h;
                string text = string.IsNullOrWhiteSpace(h.Name) ? OmHistoryShelf.RunWords(h) : h.Name;
                MoreRecentList.Children.Add(MenuRow(text, "MoreRecent_" + MoreRecentList.Children.Count, true, () =>
                {
                    MorePopup.IsOpen = false;
                    RestoreStrategy(back);
                }));
            }
            MoreRecentLabel.Visibility = MoreRecentList.Children.Count > 0 ? Visibility.Visible : Visibility.Collapsed;
        }
    }
}
