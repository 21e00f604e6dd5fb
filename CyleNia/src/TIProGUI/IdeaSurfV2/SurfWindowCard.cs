/*
 * Builds and shows a small popup card that edits one surfable window's own Idea Surfing settings.
 * Open finds the source whose identity is the given view through SourceOf, builds the card with
 * Build, and shows it through the replaceable ShowPopup hook. Every control on the card writes
 * straight through IdeaSurfer's setters, which save at once, then redraws the card from the
 * surfer's settings with a shared refresh delegate. Theme and font resources registered on the
 * card while it is built are unregistered when the popup closes. The static delegates at the end
 * let a test replace showing the popup, opening the chip menus and opening the Idea Surfing
 * window.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using System.Windows.Media.Effects;
using CyleNia.TIProGUI.ModernTheme;
using Form = System.Windows.Forms.Form;

namespace CyleNia.TIProGUI.IdeaSurfV2
{
    /// <summary>
    /// A small card with one window's own Idea Surfing settings: whether it is
    /// surfed, how many of its stocks, and how many seconds each.
    /// </summary>
    public static class SurfWindowCard
    {
        /// <summary>
        /// The owner for the Idea Surfing window: the program's main window, or
        /// nothing when there is none.
        /// </summary>
        public static Form OwnerForIdeaSurfing(Form window)
        {
            // The owner comes from the main form alone; a disposed main form gives null rather
            // than a dead owner.
            Form main = GuiEnvironment.MAIN_FORM_OBJECT;
            return main != null && !main.IsDisposed ? main : null;
        }

        /// <summary>
        /// The surfable source whose identity is this view, found by the same
        /// search the plan is built from, without logging. Nothing when there is none.
        /// </summary>
        public static ISurfSource SourceOf(object view, IdeaSurfer surfer = null)
        {
            surfer = surfer ?? IdeaSurfer.Instance;
            try
            {
                // Matching is by reference on Identity, so only the source reporting this very
                // view object is found, and FirstOrDefault gives null when none does. AllSources
                // lists sources whether or not they are turned on for surfing, so a card can be
                // opened for a window that is switched off.
                return SurfSources.WithoutLogging(
                    () => surfer.AllSources().FirstOrDefault(s => ReferenceEquals(s.Identity, view)));
            }
            catch (Exception)
            {
                // Any failure of the search means no card rather than an exception thrown into the
                // caller.
                return null;
            }
        }

        /// <summary>
        /// Opens the card for a window at the mouse. It closes on a click anywhere else.
        /// </summary>
        public static Popup Open(
            FrameworkElement anchor, object view, IdeaSurfer surfer = null)
        {
            surfer = surfer ?? IdeaSurfer.Instance;
            ISurfSource source = SourceOf(view, surfer);
            // With no matching source, no popup is built or shown and the caller gets null.
            if (source == null)
            {
                return null;
            }
            // StaysOpen false lets WPF close the popup on a click outside it; MousePoint places it
            // at the mouse.
            Popup popup = new Popup
            {
                PlacementTarget = anchor,
                Placement = PlacementMode.MousePoint,
                StaysOpen = false,
                AllowsTransparency = true,
                PopupAnimation = PopupAnimation.Fade,
            };
            // The close delegate only hides the popup, which then runs the Closed handler below.
            Border card = Build(source, surfer, () => popup.IsOpen = false);
            popup.Child = card;
            // Pairs with the Register calls in Build, so the card's theme and font registration is
            // undone once it closes.
            popup.Closed += delegate { Release(card); };
            ShowPopup(popup);
            return popup;
        }

        public static Border Build(ISurfSource source, IdeaSurfer surfer, Action close)
        {
            // Key and kind are read once, so every later click edits the settings of this key.
            string key = source.Key;
            string kind = source.Kind;

            Border card = new Border
            {
                CornerRadius = new CornerRadius(10),
                BorderThickness = new Thickness(1),
                Padding = new Thickness(14, 12, 14, 12),
                Width = 270,
                // Room for the drop shadow.
                Margin = new Thickness(10),
            };
            // The control styles are merged before the FindResource calls below for Mc.Check and
            // Mc.Button, which throw when a key cannot be found.
            card.Resources.MergedDictionaries.Add(new ModernControlStyles());
            ModernThemeService.Register(card.Resources);
            ModernFontService.Register(card.Resources);
            // Resource references rather than fixed brushes let the card follow a theme change
            // while it is open.
            card.SetResourceReference(Border.BackgroundProperty, "SurfaceBrush");
            card.SetResourceReference(Border.BorderBrushProperty, "LineBrush");
            card.SetResourceReference(TextBlock.ForegroundProperty, "TextBrush");
            card.Effect = new DropShadowEffect
            {
                BlurRadius = 14,
                ShadowDepth = 3,
                Direction = 270,
                Opacity = 0.35,
                Color = Colors.Black,
            };

            StackPanel panel = new StackPanel();

            TextBlock caption = new TextBlock
            {
                Text = "Idea Surfing",
                FontSize = 11,
                Margin = new Thickness(0, 0, 0, 8),
            };
            caption.SetResourceReference(TextBlock.ForegroundProperty, "TextMutedBrush");

            CheckBox surfed = new CheckBox
            {
                Content = "Surf this window",
                Focusable = false,
                Margin = new Thickness(0, 0, 0, 10),
                Style = (Style)card.FindResource("Mc.Check"),
            };

            Button stocks = Chip(card);
            Button seconds = Chip(card);
            Button more = new Button
            {
                Content = "Open Idea Surfing…",
                Style = (Style)card.FindResource("Mc.Button"),
                Padding = new Thickness(10, 5, 10, 5),
                Margin = new Thickness(0, 12, 0, 0),
                HorizontalAlignment = HorizontalAlignment.Stretch,
            };

            // Refresh re-reads the surfer's settings each time, so the card shows what was saved.
            // A window with no number of its own shows "global"; own stocks of 1 shows "1 stock",
            // 3 shows "3 stocks", and own seconds of 5 shows "5 s".
            Action refresh = delegate
            {
                SurfSettings settings = surfer.Settings;
                surfed.IsChecked = settings.IsOn(key, kind);
                int? ownStocks = settings.OwnStocks(key);
                int? ownSeconds = settings.OwnSeconds(key);
                stocks.Content = ownStocks == null ? "global" : ownStocks + (ownStocks == 1 ? " stock" : " stocks");
                seconds.Content = ownSeconds == null ? "global" : ownSeconds + " s";
            };

            // The checkbox has already toggled when Click runs, so IsChecked holds the new state;
            // an indeterminate state counts as off.
            surfed.Click += delegate { surfer.SetWindowOn(key, surfed.IsChecked == true); };
            stocks.Click += delegate
            {
                var settings = surfer.Settings;
                // The menu offers 1 to 10 and is given this window's own number and the global
                // PerWindow; a choice goes through SetWindowStocks, which saves at once, then
                // refresh redraws the chip, whose text is not bound to the settings.
                OpenChipMenu(stocks, IdeaSurfView.NumbersMenu(System.Linq.Enumerable.Range(1, 10),
                    "", settings.OwnStocks(key), settings.PerWindow, n =>
                    {
                        surfer.SetWindowStocks(key, n);
                        refresh();
                    }, card.TryFindResource("Mc.Menu") as Style, card.TryFindResource("Mc.MenuItem") as Style));
            };
            seconds.Click += delegate
            {
                var settings = surfer.Settings;
                // As for stocks, over SurfSettings.SecondsSteps; SetWindowSeconds also resets the
                // surfer's interval at once when the stock up now belongs to this window.
                OpenChipMenu(seconds, IdeaSurfView.NumbersMenu(
                    SurfSettings.SecondsSteps, " s", settings.OwnSeconds(key), settings.Seconds, n =>
                    {
                        surfer.SetWindowSeconds(key, n);
                        refresh();
                    }, card.TryFindResource("Mc.Menu") as Style, card.TryFindResource("Mc.MenuItem") as Style));
            };
            more.Click += delegate
            {
                // A failure to open the Idea Surfing window is swallowed so the card still closes.
                try
                {
                    OpenIdeaSurfing(source.Window);
                }
                catch (Exception)
                {
                }
                // The card closes once the Idea Surfing window is opened.
                close?.Invoke();
            };

            panel.Children.Add(caption);
            panel.Children.Add(surfed);
            panel.Children.Add(Line("Stocks", stocks,
                "How many of this window's top stocks are surfed before the next window. Global is the number in the Idea Surfing window."));
            panel.Children.Add(Line("Seconds", seconds,
                "How long each symbol of this window stays up. Global is the number in the Idea Surfing window."));
            panel.Children.Add(more);
            card.Child = panel;

            refresh();
            return card;
        }

        private static Button Chip(FrameworkElement card)
        {
            return new Button
            {
                Style = (Style)card.FindResource("Mc.Button"),
                Padding = new Thickness(10, 3, 10, 3),
                MinWidth = 96,
                Focusable = false,
            };
        }

        private static Grid Line(string label, Button chip, string tip)
        {
            // The tooltip sits on the whole row, so it shows over the label and the chip alike.
            Grid grid = new Grid { Margin = new Thickness(0, 3, 0, 3), ToolTip = tip };
            // The label takes the remaining width and the chip column sizes to its content, so
            // chips sit at the right edge of each row.
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            TextBlock text = new TextBlock
            {
                Text = label,
                VerticalAlignment = VerticalAlignment.Center,
            };
            Grid.SetColumn(chip, 1);
            grid.Children.Add(text);
            grid.Children.Add(chip);
            return grid;
        }

        private static void OpenMenu(Button chip, ContextMenu menu)
        {
            // The menu opens just below the chip that was clicked.
            menu.PlacementTarget = chip;
            menu.Placement = PlacementMode.Bottom;
            menu.IsOpen = true;
        }

        private static void Release(Border card)
        {
            // Called from the popup's Closed handler, undoing the two Register calls made in
            // Build.
            ModernThemeService.Unregister(card.Resources);
            ModernFontService.Unregister(card.Resources);
        }

        // ---- The environment, replaceable by a test. ---------------------

        public static Action<Popup> ShowPopup = popup => popup.IsOpen = true;

        public static Action<Button, ContextMenu> OpenChipMenu = OpenMenu;

        /// <summary>Opens the Idea Surfing window, owned by the program's main window.</summary>
        public static Action<Form> OpenIdeaSurfing = window => IdeaSurfWindow.Open(OwnerForIdeaSurfing(window));
    }
}
