/*
 * Builds and shows a borderless card that asks whether to reopen the workspace next time, with an
 * optional row of praise chips for session length and day streak. The parameterless constructor
 * passes the process uptime and the current streak to the main constructor. That constructor turns
 * them into text lines first and adds a chip only for each line that is not null. Ask shows the
 * card modally through the shared window host and converts the stored Choice into a dialog result.
 * LoadMark and Flame are internal so the streak greeting toast can reuse them.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Effects;
using System.Windows.Media.Imaging;
using System.Windows.Shapes;
using System.Windows.Threading;
using CyleNia.TIProGUI.ModernTheme;
using WinForms = System.Windows.Forms;

namespace CyleNia.TIProGUI.ExitDialogV2
{
    public class ExitDialogWindow : Window
    {
        /// <summary>
        /// Fixed width only: the height follows the content because SizeToContent is set to Height
        /// alone.
        /// </summary>
        public const double CardWidth = 340;

        /// <summary>
        /// Kept as a field so Rise can animate the content stack after load, while the dismiss
        /// button in the same grid cell stays still.
        /// </summary>
        private readonly StackPanel _content;

        /// <summary>
        /// Set only when one of the two answer buttons is clicked. Closing by Esc, the dismiss
        /// button or any other way leaves the enum's default value, and Ask converts that value as
        /// it is.
        /// </summary>
        public ExitChoice Choice { get; private set; }

        public Button OpenNextTimeButton { get; }

        public Button KeepLastSavedButton { get; }

        /// <summary>
        /// Null when the session was shorter than SessionLine.Shortest, which includes the zero
        /// that ProcessUptime returns on failure. A null line leaves the session chip off the card.
        /// </summary>
        public string SessionText { get; }

        /// <summary>
        /// A null line leaves the streak chip off the card.
        /// </summary>
        public string StreakText { get; }

        /// <summary>
        /// The path Ask uses: it takes the real process uptime and the current day streak.
        /// </summary>
        public ExitDialogWindow()
            : this(ProcessUptime(), DayStreak.Current)
        {
        }

        /// <summary>
        /// streakDays defaults to zero. Both lines are computed before any layout, because the
        /// layout below depends on whether each one is null.
        /// </summary>
        public ExitDialogWindow(TimeSpan onFor, int streakDays = 0)
        {
            SessionText = SessionLine.For(onFor);
            StreakText = DayStreak.Line(streakDays);

            Title = "See you tomorrow";
            // With no system chrome, moving and closing the window are wired by hand below:
            // dragging, the Esc key and the dismiss button.
            WindowStyle = WindowStyle.None;
            ResizeMode = ResizeMode.NoResize;
            SizeToContent = SizeToContent.Height;
            Width = CardWidth;
            ShowInTaskbar = false;
            // Resource references rather than fixed brushes, so the card picks up theme changes
            // while it is open.
            SetResourceReference(BackgroundProperty, "ChromeBrush");
            SetResourceReference(BorderBrushProperty, "LineBrush");
            BorderThickness = new Thickness(1);
            UseLayoutRounding = true;

            // May be null when the embedded image is missing or cannot be read. The icon border
            // then has no background but still takes up its 60x60 space.
            BitmapSource mark = LoadMark();
            var icon = new Border
            {
                Width = 60,
                Height = 60,
                CornerRadius = new CornerRadius(14),
                HorizontalAlignment = HorizontalAlignment.Center,
                Background = mark == null
                    ? null
                    : new ImageBrush(mark) { Stretch = Stretch.UniformToFill }
            };
            RenderOptions.SetBitmapScalingMode(icon, BitmapScalingMode.HighQuality);

            var question = new TextBlock
            {
                Text = "See you tomorrow",
                FontSize = 20,
                FontWeight = FontWeights.SemiBold,
                HorizontalAlignment = HorizontalAlignment.Center,
                Margin = new Thickness(0, 18, 0, 0)
            };
            question.SetResourceReference(TextBlock.ForegroundProperty, "TextBrush");

            var prompt = new TextBlock
            {
                Text = "Open this workspace next time?",
                FontSize = 13,
                TextWrapping = TextWrapping.Wrap,
                TextAlignment = TextAlignment.Center,
                HorizontalAlignment = HorizontalAlignment.Center,
                Margin = new Thickness(0, 14, 0, 22)
            };
            prompt.SetResourceReference(TextBlock.ForegroundProperty, "TextMutedBrush");

            var praise = new StackPanel
            {
                HorizontalAlignment = HorizontalAlignment.Center,
                Margin = new Thickness(0, 4, 0, 0)
            };
            // Both chips are optional. The praise panel is added to the card only if at least one
            // chip exists.
            if (SessionText != null)
            {
                var symbol = new TextBlock
                {
                    Text = "\uE735",
                    FontFamily = new FontFamily("Segoe MDL2 Assets"),
                    FontSize = 11
                };
                praise.Children.Add(Chip(symbol, SessionText));
            }
            if (StreakText != null)
            {
                praise.Children.Add(Chip(Flame(), StreakText));
            }
            // Replaces the margin set in the initializer: the top gap is 12 when chips sit above
            // the prompt and 6 when the prompt follows the title directly.
            prompt.Margin = new Thickness(0, praise.Children.Count > 0 ? 12 : 6, 0, 22);

            OpenNextTimeButton = Answer("Yes, open it next time", true, ExitChoice.OpenNextTime);
            // IsDefault lets Enter pick this answer. It also receives focus on load.
            OpenNextTimeButton.IsDefault = true;
            KeepLastSavedButton = Answer("No, keep last saved", false, ExitChoice.KeepLastSaved);
            KeepLastSavedButton.Margin = new Thickness(0, 8, 0, 0);

            // With CardWidth 340, a 1-unit border on each side and 28-unit side margins, the
            // stretched buttons come out about 282 units wide.
            _content = new StackPanel { Margin = new Thickness(28, 30, 28, 24) };
            _content.Children.Add(icon);
            _content.Children.Add(question);
            if (praise.Children.Count > 0)
            {
                _content.Children.Add(praise);
            }
            _content.Children.Add(prompt);
            _content.Children.Add(OpenNextTimeButton);
            _content.Children.Add(KeepLastSavedButton);

            // Sits over the top-right corner of the content in the same one-cell grid. It closes
            // without setting Choice. IsTabStop is false, so Tab moves only between the two
            // answers.
            var dismiss = new Button
            {
                Content = "\uE8BB",
                FontFamily = new FontFamily("Segoe MDL2 Assets"),
                FontSize = 10,
                Width = 30,
                Height = 30,
                Padding = new Thickness(0),
                Margin = new Thickness(0, 8, 8, 0),
                HorizontalAlignment = HorizontalAlignment.Right,
                VerticalAlignment = VerticalAlignment.Top,
                BorderThickness = new Thickness(0),
                ToolTip = "Don't exit (Esc)",
                IsTabStop = false
            };
            dismiss.SetResourceReference(StyleProperty, "Mc.RowButton");
            dismiss.SetResourceReference(ForegroundProperty, "TextDimBrush");
            dismiss.BorderBrush = Brushes.Transparent;
            dismiss.Click += delegate { Close(); };

            var root = new Grid();
            root.Children.Add(_content);
            root.Children.Add(dismiss);
            Content = root;

            // DragMove needs the left button to still be down, hence the check before calling it.
            MouseLeftButtonDown += delegate (object s, MouseButtonEventArgs e)
            {
                if (e.LeftButton == MouseButtonState.Pressed) DragMove();
            };
            // PreviewKeyDown catches Esc before a focused button sees it, and marking it handled
            // stops further routing.
            PreviewKeyDown += delegate (object s, KeyEventArgs e)
            {
                if (e.Key == Key.Escape)
                {
                    e.Handled = true;
                    Close();
                }
            };
            // Focuses the primary answer after load so the keyboard acts on it at once, then
            // starts the entrance animation.
            Loaded += delegate
            {
                OpenNextTimeButton.Focus();
                Rise();
            };
        }

        /// <summary>
        /// Blocks until the card closes, then converts Choice into a WinForms DialogResult for the
        /// caller.
        /// </summary>
        public static WinForms.DialogResult Ask(WinForms.IWin32Window owner)
        {
            var dialog = new ExitDialogWindow();
            ModernWindowHost.ShowDialog(dialog, owner);
            return ExitChoices.ToDialogResult(dialog.Choice);
        }

        /// <summary>
        /// Wall-clock time since this process started. Any exception yields zero, which SessionLine
        /// turns into no chip rather than a failed exit.
        /// </summary>
        private static TimeSpan ProcessUptime()
        {
            try
            {
                using (var process = System.Diagnostics.Process.GetCurrentProcess())
                {
                    return DateTime.Now - process.StartTime;
                }
            }
            catch (Exception exception)
            {
                // No elapsed time just leaves the praise off the card - never
                // worth blocking an exit.
                var noted = exception.ToString();
                return TimeSpan.Zero;
            }
        }

        /// <summary>
        /// Wraps a sign and a label in a rounded pill. Only a TextBlock sign is given the accent
        /// colour here, because a shape such as Flame already sets its own fill.
        /// </summary>
        static Border Chip(FrameworkElement sign, string text)
        {
            sign.VerticalAlignment = VerticalAlignment.Center;
            sign.Margin = new Thickness(0, 0, 6, 0);
            var symbol = sign as TextBlock;
            if (symbol != null)
            {
                symbol.SetResourceReference(TextBlock.ForegroundProperty, "AccentBrush");
            }
            var label = new TextBlock
            {
                Text = text,
                FontSize = 12,
                FontWeight = FontWeights.SemiBold,
                VerticalAlignment = VerticalAlignment.Center
            };
            label.SetResourceReference(TextBlock.ForegroundProperty, "TextBrush");
            var face = new StackPanel { Orientation = Orientation.Horizontal };
            face.Children.Add(sign);
            face.Children.Add(label);
            var joy = new Border
            {
                Child = face,
                CornerRadius = new CornerRadius(12),
                Padding = new Thickness(11, 4, 12, 5),
                HorizontalAlignment = HorizontalAlignment.Center,
                Margin = new Thickness(0, 6, 0, 0)
            };
            joy.SetResourceReference(Border.BackgroundProperty, "RowSelectedWashBrush");
            return joy;
        }

        /// <summary>
        /// Each answer records its choice and then closes. Ask reads Choice only after ShowDialog
        /// returns.
        /// </summary>
        Button Answer(string text, bool primary, ExitChoice choice)
        {
            var button = new Button
            {
                Content = text,
                FontSize = 13,
                HorizontalAlignment = HorizontalAlignment.Stretch,
                Padding = new Thickness(14, 9, 14, 9),
                FocusVisualStyle = FocusRing()
            };
            button.SetResourceReference(StyleProperty, primary ? "Mc.PrimaryButton" : "Mc.Button");
            button.Click += delegate
            {
                Choice = choice;
                Close();
            };
            return button;
        }

        static Style FocusRing()
        {
            return ModernFocus.Ring();
        }

        /// <summary>
        /// Starts the content 8 units low and slides it up to rest over 180 ms with an ease-out
        /// curve. When client-area animation is turned off in the system, it returns early and the
        /// content simply stays in place.
        /// </summary>
        void Rise()
        {
            if (!SystemParameters.ClientAreaAnimation)
            {
                return;
            }
            var lift = new TranslateTransform(0, 8);
            _content.RenderTransform = lift;
            lift.BeginAnimation(TranslateTransform.YProperty,
                new DoubleAnimation(0, TimeSpan.FromMilliseconds(180))
                    { EasingFunction = new CubicEase { EasingMode = EasingMode.EaseOut } });
        }

        /// <summary>
        /// A 10x13 vector shape filled with the accent brush. Every call builds a new Path, which
        /// matters because a WPF element can have only one parent.
        /// </summary>
        internal static System.Windows.Shapes.Path Flame()
        {
            var flame = new System.Windows.Shapes.Path
            {
                Data = System.Windows.Media.Geometry.Parse(
                    "M5,0 C5.4,2.6 9.6,4.8 9.6,8.4 C9.6,11 7.6,13 5,13 C2.4,13 0.4,11 0.4,8.4 C0.4,6.4 1.6,5.2 2.6,4.3 C2.7,5.9 3.4,6.8 4.3,7.1 C4,4.9 4.2,2.3 5,0 Z"),
                Width = 10,
                Height = 13,
                Stretch = Stretch.Uniform
            };
            flame.SetResourceReference(Shape.FillProperty, "AccentBrush");
            return flame;
        }

        /// <summary>
        /// Finds the embedded image by the end of its resource name, so the assembly's namespace
        /// prefix does not matter. Returns null when the image is absent or fails to decode.
        /// </summary>
        internal static BitmapSource LoadMark()
        {
            try
            {
                Assembly assembly = typeof(ExitDialogWindow).Assembly;
                string resource = assembly.GetManifestResourceNames()
                    .FirstOrDefault(n => n.EndsWith(".ExitDialogV2.QuantMark.png", StringComparison.OrdinalIgnoreCase));
                if (resource == null)
                {
                    return null;
                }
                using (Stream stream = assembly.GetManifestResourceStream(resource))
                {
                    if (stream == null)
                    {
                        return null;
                    }
                    var image = new BitmapImage();
                    image.BeginInit();
                    // OnLoad reads the whole stream during EndInit, so the image stays usable
                    // after the using block disposes the stream.
                    image.CacheOption = BitmapCacheOption.OnLoad;
                    image.StreamSource = stream;
                    image.EndInit();
                    // Frozen so the bitmap is read-only and can be shared, including across
                    // threads.
                    image.Freeze();
                    return image;
                }
            }
            catch (Exception exception)
            {
                // No mark just means no icon on the card.
                var noted = exception.ToString();
                return null;
            }
        }

    }
}
