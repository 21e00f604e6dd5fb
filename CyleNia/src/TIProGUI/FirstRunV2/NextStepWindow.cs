/*
 * Shows a borderless dialog that offers up to three next steps and reports the one chosen.
 * ChoicesFor builds the ordered choice list from whether trading is allowed and from the first-run
 * plan. The constructor turns each choice into a clickable row, records it in _rows and highlights
 * the first one. Clicks, the Up and Down keys and Highlight move Selected. Go, Enter, a double
 * click or Escape go through Answer, which stores Picked and ends the dialog. Ask builds the
 * window, hands it to FirstRunWelcomeWindow.ShowCentered and then reads Picked.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using CyleNia.TIProGUI.ModernTheme;

namespace CyleNia.TIProGUI.FirstRunV2 {
    /// <summary>
    /// The choices after Holly builds the first window: try a trade with pretend money, ask for
    /// another window, or look around. A small modern dialog centered on its screen. Picked stays
    /// LookAround until a choice is made.
    /// </summary>
    public class NextStepWindow : Window {
        /// <summary>
        /// The constructor shows Line when the current plan shows Holly and LineForAssistant for
        /// other plans. It shows LineWithoutWindow when it is told no window was built.
        /// </summary>
        public const string Headline = "Your screen is ready";
        public const string Line = "Holly built your first alert window. What would you like to do next?";
        public const string LineForAssistant = "Your AI Assistant built your first alert window. What would you like to do next?";
        public const string LineWithoutWindow = "What would you like to do next?";

        /// <summary>The answers, in shown order: trade with pretend money, ask for a window,
        /// look around.</summary>
        public static List<Choice> ChoicesFor(bool canTrade) => ChoicesFor(canTrade, FirstRunPlan.Current);
        /// <summary>The choices for a plan kind: a Holly path has Holly's words, an assistant path
        /// names the AI Assistant.</summary>
        public static List<Choice> ChoicesFor(bool canTrade, FirstRunPlanKind plan) {
            // Order matters because the first entry becomes the starting Selected, so the trade
            // choice leads when canTrade is true. LookAround is always added, so the list is never
            // empty; with canTrade false and a plan without an assistant it holds only LookAround.
            var list = new List<Choice>();
            if (canTrade) {
                list.Add(new Choice {
                    Step = NextStep.FirstSimTrade,
                    Title = "Make my first trade with pretend money",
                    Detail = "Try a trade in SIM. No real money. (Recommended)"
                });
            }
            // holly only picks the wording; whether the AnotherWindow row exists depends on
            // HasAssistant alone.
            bool holly = FirstRunPlan.ShowsHolly(plan);
            if (FirstRunPlan.HasAssistant(plan)) {
                list.Add(new Choice {
                    Step = NextStep.AnotherWindow,
                    Title = holly ? "Ask Holly for another window" : "Ask the AI Assistant for another window",
                    Detail = holly ? "Tell her what you want to find, in your own words." : "Tell it what you want to find, in your own words."
                });
            }
            // Detail picks one of three texts: Holly's when the plan shows Holly, the AI
            // Assistant's when the plan only has an assistant, and a bare line otherwise.
            list.Add(new Choice {
                Step = NextStep.LookAround,
                Title = "I'll look around",
                Detail = holly ? "Everything stays where it is. Holly is there when you need her." :
                    FirstRunPlan.HasAssistant(plan) ? "Everything stays where it is. The AI Assistant is there when you need it." :
                    "Everything stays where it is."
            });
            return list;
        }

        /// <summary>The highlighted choice, the first one to start with.</summary>
        public NextStep Selected { get; private set; }

        /// <summary>The focused button, so a test can fire its Click the way Enter does.</summary>
        public Button GoButton { get; }

        /// <summary>The answer the dialog was shut with: LookAround until the player picks.</summary>
        public NextStep Picked { get; private set; } = NextStep.LookAround;
        /// <summary>
        /// Pairs each choice's step with its row, in shown order. Highlight restyles the rows
        /// through this list, and the arrow keys move by its index.
        /// </summary>
        private readonly List<KeyValuePair<NextStep, Border>> _rows = new List<KeyValuePair<NextStep, Border>>();

        public NextStepWindow(bool canTrade, bool hollyBuilt = true) {
            Title = Headline;
            WindowStyle = WindowStyle.None;
            ResizeMode = ResizeMode.NoResize;
            SizeToContent = SizeToContent.Height;
            Width = 400;
            ShowInTaskbar = false;
            SetResourceReference(BackgroundProperty, "ChromeBrush");
            SetResourceReference(BorderBrushProperty, "LineBrush");
            BorderThickness = new Thickness(1);
            UseLayoutRounding = true;

            var head = new TextBlock {
                Text = Headline, FontSize = 22, FontWeight = FontWeights.SemiBold, TextWrapping = TextWrapping.Wrap
            };
            head.SetResourceReference(TextBlock.ForegroundProperty, "TextBrush");
            // hollyBuilt false wins over the plan. Otherwise FirstRunPlan.Current picks the Holly
            // or the assistant wording, the same plan that ChoicesFor(canTrade) uses below.
            var ask = new TextBlock {
                Text = !hollyBuilt ? LineWithoutWindow :
                    (FirstRunPlan.ShowsHolly(FirstRunPlan.Current) ? Line : LineForAssistant),
                FontSize = 13, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 6, 0, 16)
            };
            ask.SetResourceReference(TextBlock.ForegroundProperty, "TextMutedBrush");

            var holder = new StackPanel();
            var choices = ChoicesFor(canTrade);
            // choices always holds LookAround, so index 0 exists; it is the recommended choice the
            // dialog opens on.
            Selected = choices[0].Step;
            foreach (var choice in choices) {
                var row = Row(choice);
                holder.Children.Add(row);
                _rows.Add(new KeyValuePair<NextStep, Border>(choice.Step, row));
            }

            GoButton = new Button {
                Content = "Go", FontSize = 13, Padding = new Thickness(14, 10, 14, 10),
                Margin = new Thickness(0, 12, 0, 0), IsDefault = true,
                FocusVisualStyle = ModernFocus.Ring()
            };
            GoButton.SetResourceReference(FrameworkElement.StyleProperty, "Mc.PrimaryButton");
            // Go answers with whatever is highlighted when it is clicked, not with the choice the
            // window opened on. IsDefault makes Enter click it as well.
            GoButton.Click += (s, e) => Answer(Selected);

            var stack = new StackPanel { Margin = new Thickness(28, 26, 28, 24) };
            stack.Children.Add(head);
            stack.Children.Add(ask);
            stack.Children.Add(holder);
            stack.Children.Add(GoButton);
            Content = stack;
            // This runs after the rows are added so the first row gets its selected look; before
            // that point _rows was empty.
            Highlight(Selected);

            // WindowStyle None leaves no title bar, so dragging any unhandled spot moves the
            // window. DragMove only runs while the left button is down, because WPF throws
            // otherwise.
            MouseLeftButtonDown += (s, e) => { if (MouseButtonState.Pressed == e.LeftButton) DragMove(); };
            PreviewKeyDown += (s, e) => {
                // Escape answers LookAround rather than cancelling, so Ask still returns a
                // NextStep.
                if (Key.Escape == e.Key) { e.Handled = true; Answer(NextStep.LookAround); return; }
                if (Key.Up == e.Key || Key.Down == e.Key) {
                    e.Handled = true;
                    // The new index is clamped to the list, so Up on the first row or Down on the
                    // last keeps the same row. For example, with three rows and the second
                    // selected, Down gives Min(2, 2) = 2.
                    int at = _rows.FindIndex(r => r.Key == Selected);
                    Highlight(_rows[Math.Max(0, Math.Min(_rows.Count - 1, at + (Key.Up == e.Key ? -1 : 1)))].Key);
                }
            };
            // Focus goes to Go once the window loads, so Enter and the focus ring start there.
            Loaded += (s, e) => GoButton.Focus();
        }

        /// <summary>Shows the choice modally, centered on its screen, and returns Picked.</summary>
        public static NextStep Ask(System.Windows.Forms.IWin32Window owner, bool canTrade, bool hollyBuilt) {
            var window = new NextStepWindow(canTrade, hollyBuilt);
            FirstRunWelcomeWindow.ShowCentered(window, owner);
            // Picked is read after ShowCentered returns. A window closed without going through
            // Answer still reports the default LookAround.
            return window.Picked;
        }

        /// <summary>Selects one row: the player can adjust the recommended choice before
        /// pressing Go. Every other row drops back to a transparent background.</summary>
        public void Highlight(NextStep step) {
            Selected = step;
            foreach (var row in _rows) {
                bool on = row.Key == step;
                // Resource references keep the row colors in step with the theme. The selected row
                // gets the accent border and the wash; every other row gets the line border.
                row.Value.SetResourceReference(Border.BorderBrushProperty, on ? "AccentBrush" : "LineBrush");
                if (on)
                    row.Value.SetResourceReference(Border.BackgroundProperty, "RowSelectedWashBrush");
                else
                    row.Value.Background = Brushes.Transparent;
            }
        }

        private void Answer(NextStep step) {
            Picked = step;
            // Setting DialogResult ends a window shown with ShowDialog; WPF throws
            // InvalidOperationException when it was not shown that way, and the catch closes it
            // instead. Picked is stored first, so it is set on both paths.
            try { DialogResult = true; } catch (InvalidOperationException) { Close(); }
        }

        private Border Row(Choice c) {
            var title = new TextBlock {
                Text = c.Title, FontSize = 14, FontWeight = FontWeights.SemiBold, TextWrapping = TextWrapping.Wrap
            };
            title.SetResourceReference(TextBlock.ForegroundProperty, "TextBrush");
            var detail = new TextBlock {
                Text = c.Detail, FontSize = 12, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 2, 0, 0)
            };
            detail.SetResourceReference(TextBlock.ForegroundProperty, "TextMutedBrush");
            var stack = new StackPanel();
            stack.Children.Add(title);
            stack.Children.Add(detail);
            var row = new Border {
                Child = stack, CornerRadius = new CornerRadius(8), BorderThickness = new Thickness(1),
                Padding = new Thickness(12, 10, 12, 10), Margin = new Thickness(0, 0, 0, 8),
                Cursor = Cursors.Hand, Background = Brushes.Transparent
            };
            // One click selects this choice; a double click answers with it.
            row.MouseLeftButtonDown += (s, e) => {
                // Marking the click handled keeps it from reaching the window's own handler, so
                // clicking a row selects it instead of starting DragMove.
                e.Handled = true;
                Highlight(c.Step);
                // The first click of a double click has already highlighted this row, so the
                // second click answers with the same step.
                if (2 == e.ClickCount) Answer(c.Step);
            };
            return row;
        }

        public sealed class Choice {
            public NextStep Step;
            public string Title;
            public string Detail;
        }
    }
}
