/*
 * Builds and shows a small borderless card listing the stories gathered while the user was away,
 * one clickable row per story, pinned to the bottom right of the owner's screen. Show constructs
 * the card, prepares it against the owner window, arranges its placement and shows it. Each row
 * holds the symbol, a change chip coloured by sign and a wrapped line of text. Clicking a row
 * sends its symbol on to the linked windows. Placement runs once the window has a handle and again
 * whenever its size changes, so the card stays anchored to the corner as its height settles.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using CyleNia.TIProGUI;
using CyleNia.TIProGUI.ModernTheme;
using SWF = System.Windows.Forms;

namespace CyleNia.TIProGUI.FirstRunV2 {
    /// <summary>
    /// The small card that says what your alert windows found while you were away.
    /// </summary>
    public sealed class WhileAwayCard : Window {
        public const double CardWidth = 380;

        /// <summary>
        /// Any failure in building, placing or showing the card is logged, and the card does not
        /// appear.
        /// </summary>
        public static void Show(FirstRunHost host, IList<AwayStory> stories, bool endedAtClose) {
            try {
                var card = new WhileAwayCard(host, stories, endedAtClose, DateTime.Today);
                ModernWindowHost.Prepare(card, host.Owner);
                card.PlaceInCorner(host.Owner);
                card.Show();
            } catch (Exception ex) {
                Logging.TILogger.Error("While you were away: " + ex.Message, ex);
            }
        }

        /// <summary>
        /// today and endedAtClose are only passed on to WhileAway.Line for each row, so every row's
        /// wording is worked out against the same day.
        /// </summary>
        public WhileAwayCard(FirstRunHost host, IList<AwayStory> stories, bool endedAtClose, DateTime today) {
            Title = "While you were away";
            WindowStyle = WindowStyle.None;
            ResizeMode = ResizeMode.NoResize;
            // Width is fixed and the height follows the number of rows, which is why placement
            // listens for SizeChanged.
            SizeToContent = SizeToContent.Height;
            Width = CardWidth;
            ShowInTaskbar = false;
            // The card appears without taking focus from the window the user is working in.
            ShowActivated = false;
            // Resource references rather than fixed brushes, so the card follows the theme's
            // brushes as they change.
            SetResourceReference(BackgroundProperty, "ChromeBrush");
            SetResourceReference(BorderBrushProperty, "LineBrush");
            BorderThickness = new Thickness(1);
            UseLayoutRounding = true;

            var title = new TextBlock {
                Text = "While you were away", FontSize = 15, FontWeight = FontWeights.SemiBold,
                VerticalAlignment = VerticalAlignment.Center
            };
            title.SetResourceReference(TextBlock.ForegroundProperty, "TextBrush");
            var close = new Button {
                Content = "\uE8BB", FontFamily = new System.Windows.Media.FontFamily("Segoe MDL2 Assets"),
                FontSize = 9, Width = 26, Height = 26, Padding = new Thickness(0),
                BorderThickness = new Thickness(0),
                ToolTip = "Close", IsTabStop = false
            };
            close.SetResourceReference(StyleProperty, "Mc.RowButton");
            close.SetResourceReference(Control.ForegroundProperty, "TextDimBrush");
            close.BorderBrush = System.Windows.Media.Brushes.Transparent;
            close.Click += delegate { Leave(); };
            var headerRow = new DockPanel();
            DockPanel.SetDock(close, Dock.Right);
            headerRow.Children.Add(close);
            headerRow.Children.Add(title);

            var lede = new TextBlock {
                Text = "Your alert windows found these while you were gone. Click one to see its chart.",
                FontSize = 12, TextWrapping = TextWrapping.Wrap,
                Margin = new Thickness(0, 2, 0, 8)
            };
            lede.SetResourceReference(TextBlock.ForegroundProperty, "TextMutedBrush");

            var stack = new StackPanel { Margin = new Thickness(16, 10, 8, 12) };
            stack.Children.Add(headerRow);
            stack.Children.Add(lede);

            foreach (var story in stories) {
                stack.Children.Add(StoryRow(host, story, today, endedAtClose));
            }

            // The extra button is added only when the host supplies a callback to open.
            if (host?.OpenHollySignals != null) {
                var all = new Button {
                    Content = "See what Holly AI traded", FontSize = 12,
                    HorizontalAlignment = HorizontalAlignment.Left, Padding = new Thickness(8, 5, 8, 5),
                    Margin = new Thickness(0, 6, 0, 0)
                };
                all.Style = ModernControls.StyleOf("Mc.QuietButton");
                all.Click += delegate {
                    GuiEnvironment.RecordUseCase("WhileAway.HollySignals", host.Connection?.SendManager);
                    host.OpenHollySignals();
                };
                stack.Children.Add(all);
            }
            Content = stack;
        }

        Border StoryRow(FirstRunHost host, AwayStory story, DateTime today, bool endedAtClose) {
            var symbol = new TextBlock {
                Text = story.Alert.Symbol, FontSize = 13, FontWeight = FontWeights.Bold,
                FontFamily = new System.Windows.Media.FontFamily("Consolas")
            };
            symbol.SetResourceReference(TextBlock.ForegroundProperty, "TextBrush");
            var chip = new TextBlock {
                Text = WhileAway.Chip(story.ChangePercent), FontSize = 13, FontWeight = FontWeights.SemiBold,
                FontFamily = new System.Windows.Media.FontFamily("Consolas")
            };
            // A change of exactly zero takes the gain brush.
            chip.SetResourceReference(TextBlock.ForegroundProperty, story.ChangePercent >= 0 ? "GainBrush" : "LossBrush");
            var head = new DockPanel();
            DockPanel.SetDock(chip, Dock.Right);
            head.Children.Add(chip);
            head.Children.Add(symbol);

            var line = new TextBlock {
                Text = WhileAway.Line(story, today, endedAtClose), FontSize = 12,
                TextWrapping = TextWrapping.Wrap,
                Margin = new Thickness(0, 2, 0, 0)
            };
            line.SetResourceReference(TextBlock.ForegroundProperty, "TextMutedBrush");
            var body = new StackPanel();
            body.Children.Add(head);
            body.Children.Add(line);


            // Click the row and the symbol is sent on to the linked windows.
            var row = new Border {
                Child = body, CornerRadius = new CornerRadius(6),
                Padding = new Thickness(8, 7, 8, 7), Margin = new Thickness(0, 0, 8, 2),
                Background = System.Windows.Media.Brushes.Transparent, Cursor = Cursors.Hand
            };
            // Hovering sets the wash by resource reference; leaving replaces it with a plain
            // transparent brush.
            row.MouseEnter += delegate { row.SetResourceReference(Border.BackgroundProperty, "RowSelectedWashBrush"); };
            row.MouseLeave += delegate { row.Background = System.Windows.Media.Brushes.Transparent; };
            // Errors from recording or sending the symbol are swallowed, so a failed click leaves
            // the card open and working.
            row.MouseLeftButtonUp += delegate {
                try {
                    GuiEnvironment.RecordUseCase("WhileAway.Chart", host?.Connection?.SendManager);
                    GuiEnvironment.sendSymbolToExternalConnector(
                        story.Alert.Symbol, "", null, host?.Owner, null);
                } catch (Exception ex) { ex.ToString(); }
            };
            return row;
        }

        void Leave() {
            // With client area animation switched off, the card closes at once and skips the fade.
            if (!SystemParameters.ClientAreaAnimation) {
                Close();
                return;
            }
            var fade = new System.Windows.Media.Animation.DoubleAnimation {
                To = 0, Duration = TimeSpan.FromMilliseconds(300),
                EasingFunction = new System.Windows.Media.Animation.CubicEase { EasingMode = System.Windows.Media.Animation.EasingMode.EaseIn }
            };
            // The window closes only once the 300 ms fade has brought its opacity to zero.
            fade.Completed += delegate { Close(); };
            BeginAnimation(OpacityProperty, fade);
        }

        /// Bottom right of the owner's screen, beside the get-started card when it is showing.
        void PlaceInCorner(SWF.Form owner) {
            // Without a live owner, no placement handlers are attached.
            if (owner == null || owner.IsDisposed) return;
            var work = SWF.Screen.FromControl(owner).WorkingArea;
            // A guessed height, used only for the first placement before layout has produced a
            // real one.
            double visualHeight = 200;
            // When the get-started card is showing, this card is shifted 316 units further left.
            double besideCard = GetStartedCard.Current != null ? 316 : 0;
            WindowStartupLocation = WindowStartupLocation.Manual;
            // The working area is read once, here, so later placements keep using the screen the
            // owner was on when the card was placed.
            SourceInitialized += delegate { Place(work, besideCard, visualHeight); };
            // ActualHeight replaces the guess once layout has run, so Top is corrected to the
            // card's real height.
            SizeChanged += delegate { Place(work, besideCard, ActualHeight); };
        }

        void Place(System.Drawing.Rectangle work, double beside, double tall) {
            var source = System.Windows.PresentationSource.FromVisual(this) as System.Windows.Interop.HwndSource;
            // The working area is in device pixels, and this matrix converts it to WPF units; at
            // 150% scaling a right edge of 1920 px becomes 1280. With no window source yet, the
            // identity matrix leaves the values unchanged.
            var m = source == null ? System.Windows.Media.Matrix.Identity : source.CompositionTarget.TransformFromDevice;
            var bottomRight = m.Transform(new System.Windows.Point(work.Right, work.Bottom));
            // With bottomRight.X at 1280, Width 380 and the get-started card showing, Left = 1280
            // − 380 − 16 − 316 = 568; without that card it is 884.
            Left = bottomRight.X - Width - 16 - beside;
            // With a bottom edge of 1040 and the first guessed height of 200, Top = 1040 − 200 −
            // 16 = 824.
            Top = bottomRight.Y - tall - 16;
        }
    }
}
