/*
 * Shows a small welcome toast with the day-streak line below the owner form, at most once per
 * process and only on the day's first run. ShowOnce decides whether to show it, builds the window,
 * positions it relative to the owner and shows it; any exception along the way is swallowed. The
 * window starts its timer on load. Leave is reached either by a timer tick or by a click; it stops
 * the timer, then fades the window out and closes it.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Effects;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using CyleNia.TIProGUI.ModernTheme;
using WinForms = System.Windows.Forms;

namespace CyleNia.TIProGUI.ExitDialogV2
{
    /// <summary>Whether this launch gets the greeting at all - the day's first
    /// run only.</summary>
    public static class StreakGreeting
    {
        /// <summary>The streak line on the day's first run, and nothing after it.</summary>
        public static string For(bool firstRunToday, int days)
        {
            // Null on any run after the first one of the day, which ShowOnce treats as nothing to
            // show.
            return firstRunToday ? DayStreak.Line(days) : null;
        }
    }

    /// <summary>A toast that shows under the owner window once, and fades away.</summary>
    public class StreakGreetingWindow : Window
    {
        /// <summary>
        /// The width that PlaceUnder centres under the owner and clamps inside the screen.
        /// </summary>
        public const double CardWidth = 260;

        // 4.5s, not 3: reading a one-line toast takes 2-3s.
        public static readonly TimeSpan Stay = TimeSpan.FromSeconds(4.5);
        /// <summary>
        /// Length of the fade in Leave, which comes after Stay has passed.
        /// </summary>
        static readonly TimeSpan FadeOut = TimeSpan.FromMilliseconds(400);

        /// <summary>
        /// Static, so the flag covers every window in the process. It is set before the try block,
        /// so a failed attempt is never retried.
        /// </summary>
        private static bool _shown;
        /// <summary>
        /// Ticks every Stay interval once loaded. A tick while the pointer is over the toast
        /// returns early and the timer keeps running, so the toast gets another check one Stay
        /// later.
        /// </summary>
        private readonly DispatcherTimer _timer = new DispatcherTimer { Interval = Stay };
        /// <summary>
        /// Guards Leave so that a tick and a click cannot start two fades or close the window
        /// twice.
        /// </summary>
        private bool _leaving;

        /// <summary>At most one greeting per run, and none at all off the first
        /// launch of the day.</summary>
        public static void ShowOnce(WinForms.IWin32Window owner)
        {
            if (_shown) return;
            _shown = true;
            try
            {
                string text = StreakGreeting.For(DayStreak.FirstRunToday, DayStreak.Current);
                if (text == null) return;
                var window = new StreakGreetingWindow(text);
                // Prepare runs before PlaceUnder and Show. PlaceUnder only hooks
                // SourceInitialized, so the position is applied when Show creates the window
                // handle.
                ModernWindowHost.Prepare(window, owner);
                window.PlaceUnder(owner as WinForms.Control);
                window.Show();
            }
            catch (Exception exception)
            {
                // No greeting never costs the user anything.
                var noted = exception.ToString();
            }
        }

        public StreakGreetingWindow(string streakLine)
        {
            Title = "Welcome back";
            WindowStyle = WindowStyle.None;
            ResizeMode = ResizeMode.NoResize;
            SizeToContent = SizeToContent.Height;
            Width = CardWidth;
            ShowInTaskbar = false;
            // Neither activated nor focusable, so the toast appearing does not take keyboard focus
            // from the main form.
            ShowActivated = false;
            Focusable = false;
            SetResourceReference(BackgroundProperty, "ChromeBrush");
            SetResourceReference(BorderBrushProperty, "LineBrush");
            BorderThickness = new Thickness(1);
            UseLayoutRounding = true;
            // The hand cursor matches the click-to-dismiss behaviour wired to MouseLeftButtonUp
            // below.
            Cursor = Cursors.Hand;

            BitmapSource mark = ExitDialogWindow.LoadMark();
            var icon = new Border
            {
                Width = 36,
                Height = 36,
                CornerRadius = new CornerRadius(9),
                VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(0, 0, 12, 0),
                Background = mark == null
                    ? null
                    : new ImageBrush(mark) { Stretch = Stretch.UniformToFill }
            };
            RenderOptions.SetBitmapScalingMode(icon, BitmapScalingMode.HighQuality);

            var headline = new TextBlock
            {
                Text = "Welcome back",
                FontSize = 14,
                FontWeight = FontWeights.SemiBold
            };
            headline.SetResourceReference(TextBlock.ForegroundProperty, "TextBrush");

            var flame = ExitDialogWindow.Flame();
            flame.VerticalAlignment = VerticalAlignment.Center;
            flame.Margin = new Thickness(0, 0, 6, 0);
            var streakText = new TextBlock
            {
                Text = streakLine,
                FontSize = 12,
                VerticalAlignment = VerticalAlignment.Center
            };
            streakText.SetResourceReference(TextBlock.ForegroundProperty, "TextMutedBrush");
            var streakRow = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                Margin = new Thickness(0, 3, 0, 0)
            };
            streakRow.Children.Add(flame);
            streakRow.Children.Add(streakText);

            var words = new StackPanel { VerticalAlignment = VerticalAlignment.Center };
            words.Children.Add(headline);
            words.Children.Add(streakRow);

            var row = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                Margin = new Thickness(14, 12, 16, 12)
            };
            row.Children.Add(icon);
            row.Children.Add(words);
            Content = row;

            _timer.Tick += delegate
            {
                // A reader midway through the sentence is not a timeout.
                if (IsMouseOver) return;
                Leave();
            };
            Loaded += delegate { _timer.Start(); };
            MouseLeftButtonUp += delegate { Leave(); };
            // Stops the timer if the window closes by some route other than Leave.
            Closed += delegate { _timer.Stop(); };
        }

        /// <summary>
        /// With client-area animation off, the window closes at once. Otherwise it fades opacity to
        /// 0 over 400 ms with an ease-in curve and closes when the fade completes.
        /// </summary>
        void Leave()
        {
            if (_leaving) return;
            _leaving = true;
            _timer.Stop();
            if (!SystemParameters.ClientAreaAnimation)
            {
                Close();
                return;
            }
            var fade = new DoubleAnimation(0, FadeOut)
                { EasingFunction = new CubicEase { EasingMode = EasingMode.EaseIn } };
            fade.Completed += delegate { Close(); };
            BeginAnimation(OpacityProperty, fade);
        }

        /// <summary>
        /// Centres the toast under the owner's form, kept 12 units inside the screen's working
        /// area. FindForm resolves any control to its form, and a Form passed in directly is used
        /// as is. Bounds and the working area are read now in device pixels and converted to units
        /// once the handle exists.
        /// </summary>
        void PlaceUnder(WinForms.Control owner)
        {
            WinForms.Form form = owner?.FindForm() ?? owner as WinForms.Form;
            if (form == null || form.IsDisposed) return;
            var frame = form.Bounds;
            var area = WinForms.Screen.FromControl(form).WorkingArea;
            WindowStartupLocation = WindowStartupLocation.Manual;
            // Device pixels are mapped to device-independent units once the
            // window has a source.
            SourceInitialized += delegate
            {
                var source = PresentationSource.FromVisual(this) as System.Windows.Interop.HwndSource;
                // Without an HwndSource the identity matrix is used, which treats device pixels as
                // units.
                Matrix dip = source == null ? Matrix.Identity : source.CompositionTarget.TransformFromDevice;
                Point anchor = dip.Transform(new Point(
                    frame.Left + frame.Width / 2.0, frame.Bottom));
                Point workLeft = dip.Transform(new Point(area.Left, area.Top));
                Point workRight = dip.Transform(new Point(area.Right, area.Bottom));
                // Example with the identity transform: a form spanning 100 to 1100 gives anchor X
                // 600, so Left is 600 - 130 = 470, unless that falls outside the 12-unit margins.
                Left = Math.Max(workLeft.X + 12, Math.Min(
                    anchor.X - Width / 2, workRight.X - Width - 12));
                double below = anchor.Y + 12;
                // No room under the form: fall back to just inside its top edge.
                if (below + 64 > workRight.Y - 12)
                {
                    below = dip.Transform(new Point(0,
                        frame.Top)).Y + 12;
                }
                // The final clamp keeps the top at least 12 units below the work area's top, and
                // keeps the 64-unit height at least 12 units above its bottom.
                Top = Math.Max(workLeft.Y + 12, Math.Min(below, workRight.Y - 64 - 12));
            };
        }
    }
}
