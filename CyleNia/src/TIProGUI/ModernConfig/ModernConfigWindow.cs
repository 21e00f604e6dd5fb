/*
 * Shows a borderless, topmost notice window for one strategy pick, built entirely in code with
 * colours taken from theme resource references. Show closes any notice still on screen, builds a
 * new one, opens it off screen and then hands it to NotificationSettings.PlaceToast to position it
 * near a form. Each notice is tracked in the static Showing list from construction until its
 * Closed event. A timer closes it after thirty seconds unless a button closes it first.
 * GradientSample is a plain symbol and value pair with no behaviour.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Effects;
using System.Windows.Threading;
using CyleNia.Logging;
using CyleNia.TIProGUI.Messaging;
using CyleNia.TIProGUI.ModernTheme;

namespace CyleNia.TIProGUI.ModernConfig
{
    /// <summary>
    /// A small notice that a new strategy is available, with a button that opens it. It closes by
    /// itself after a while, and only one is shown at a time.
    /// </summary>
    public sealed class StrategyPickToast : Window
    {
        /// <summary>
        /// Interval of the life timer: a notice nobody touches closes thirty seconds after it is
        /// constructed.
        /// </summary>
        private const int SecondsOnScreen = 30;
        private const int ToastMargin = 18;

        /// <summary>
        /// Notices currently open; Show closes every entry before adding the new one, and each
        /// notice's Closed handler removes it again.
        /// </summary>
        private static readonly List<StrategyPickToast> Showing = new List<StrategyPickToast>();

        private StrategyPickToast(StrategyPick pick, int alsoNew)
        {
            // Registered here and unregistered in Closed, so every notice's resources are released
            // exactly once, whichever way it closes.
            ModernThemeService.Register(Resources);
            Closed += (s, e) =>
            {
                ModernThemeService.Unregister(Resources);
                Showing.Remove(this);
            };
            WindowStyle = WindowStyle.None;
            AllowsTransparency = true;
            Background = Brushes.Transparent;
            ShowInTaskbar = false;
            // Together with the non-focusable buttons, this keeps the notice from taking keyboard
            // focus from the window the trader is working in.
            ShowActivated = false;
            Topmost = true;
            // The size comes from the content, which is why Show opens the window before placing
            // it.
            SizeToContent = SizeToContent.WidthAndHeight;
            ResizeMode = ResizeMode.NoResize;

            var body = new StackPanel { MaxWidth = 360 };

            var heading = new TextBlock
            {
                Text = "A NEW STRATEGY IS AVAILABLE",
                FontSize = 10.5,
                FontWeight = FontWeights.SemiBold,
                Margin = new Thickness(0, 0, 0, 4),
            };
            heading.SetResourceReference(TextBlock.ForegroundProperty, "AccentBrush");
            body.Children.Add(heading);

            var title = new TextBlock
            {
                Text = pick.Title,
                FontSize = 16,
                FontWeight = FontWeights.SemiBold,
                TextWrapping = TextWrapping.Wrap,
            };
            title.SetResourceReference(TextBlock.ForegroundProperty, "TextBrush");
            body.Children.Add(title);

            // A null note becomes empty. For example, a note of " Fast " with alsoNew 2 gives
            // "Fast  (and 2 more on the Strategies page)", and an empty note with alsoNew 0 adds
            // no note line at all.
            var note = (pick.Note ?? "").Trim();
            if (alsoNew > 0)
                note = (note.Length > 0 ? note + "  " : "") + "(and " + alsoNew + " more on the Strategies page)";
            if (note.Length > 0)
            {
                var noteText = new TextBlock
                {
                    Text = note,
                    FontSize = 11.5,
                    TextWrapping = TextWrapping.Wrap,
                    Margin = new Thickness(0, 3, 0, 0),
                };
                noteText.SetResourceReference(TextBlock.ForegroundProperty, "TextMutedBrush");
                body.Children.Add(noteText);
            }

            var buttons = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                Margin = new Thickness(0, 12, 0, 0),
            };

            var open = new Button
            {
                Content = pick.IsAlert ? "Open an Alert window" : "Open a Top List",
                Padding = new Thickness(14, 5, 14, 5),
                Margin = new Thickness(0, 0, 8, 0),
                FontWeight = FontWeights.SemiBold,
                Cursor = Cursors.Hand,
                Focusable = false,
            };
            open.SetResourceReference(Control.BackgroundProperty, "AccentBrush");
            open.Foreground = Brushes.White;
            open.BorderThickness = new Thickness(0);
            // The notice closes before the opener runs. A failing opener is logged instead of
            // letting the exception leave the click handler.
            open.Click += (s, e) =>
            {
                Close();
                try
                {
                    StrategyPicks.Open(pick);
                }
                catch (Exception ex)
                {
                    TILogger.Error("Could not open the strategy \"" + pick.Title + "\": " + ex.Message, ex);
                }
            };
            buttons.Children.Add(open);

            var notNow = new Button
            {
                Content = "Not now",
                Padding = new Thickness(12, 5, 12, 5),
                Cursor = Cursors.Hand,
                Focusable = false,
                BorderThickness = new Thickness(1),
            };
            notNow.SetResourceReference(Control.BackgroundProperty, "ButtonFillBrush");
            notNow.SetResourceReference(Control.ForegroundProperty, "TextBrush");
            notNow.SetResourceReference(Control.BorderBrushProperty, "LineBrush");
            notNow.Click += (s, e) => Close();
            buttons.Children.Add(notNow);

            body.Children.Add(buttons);

            var frame = new Border
            {
                CornerRadius = new CornerRadius(10),
                BorderThickness = new Thickness(1),
                Padding = new Thickness(16, 12, 16, 14),
                Child = body,
            };
            frame.SetResourceReference(Border.BackgroundProperty, "ChromeBrush");
            frame.SetResourceReference(Border.BorderBrushProperty, "AccentBrush");
            frame.Effect = new DropShadowEffect { BlurRadius = 16, ShadowDepth = 3, Opacity = 0.4 };
            Content = frame;

            // Stopping the timer both in Tick and in Closed means it cannot fire again for a
            // notice that a button or a newer notice has already closed.
            var life = new DispatcherTimer { Interval = TimeSpan.FromSeconds(SecondsOnScreen) };
            life.Tick += (s, e) =>
            {
                life.Stop();
                Close();
            };
            life.Start();
            Closed += (s, e) => life.Stop();
        }

        /// <summary>Show the notice for a pick near a form, replacing any notice already on screen. A pick
        /// that cannot be opened shows nothing.</summary>
        public static void Show(StrategyPick pick, int alsoNew, System.Windows.Forms.Form near)
        {
            // This returns before any existing notice is touched, so a pick that cannot be opened
            // leaves the current notice on screen.
            if (pick == null || !StrategyPicks.CanOpen(pick))
                return;
            try
            {
                // The loop runs over a copy, because each Close raises Closed, whose handler
                // removes that notice from Showing during the loop.
                foreach (var old in Showing.ToArray())
                    old.Close();
                var toast = new StrategyPickToast(pick, alsoNew);
                Showing.Add(toast);
                // Shown off screen first so it has a size before it is placed.
                toast.WindowStartupLocation = WindowStartupLocation.Manual;
                toast.Left = -20000;
                toast.Top = 0;
                toast.Show();
                NotificationSettings.PlaceToast(toast, near, ToastMargin);
            }
            catch (Exception ex)
            {
                // Any failure to build or show the notice is logged here and does not reach the
                // caller.
                TILogger.Error("The new strategy notice could not be shown: " + ex.Message, ex);
            }
        }
    }

    public sealed class GradientSample
    {
        public string Symbol { get; set; }
        public double Value { get; set; }
    }
}
