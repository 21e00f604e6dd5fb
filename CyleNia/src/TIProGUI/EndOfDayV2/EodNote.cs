using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using CyleNia.TIProGUI.ExitDialogV2;
using CyleNia.TIProGUI.ModernTheme;

namespace CyleNia.TIProGUI.EndOfDayV2
{
    /// <summary>
    /// A small card with a title and a line of text. It fades away on its own after a while, unless the
    /// mouse is over it, or when it is clicked.
    /// </summary>
    public sealed class EodNote : Window
    {
        /// <summary>How long the card waits before it fades away on its own.</summary>
        public static readonly TimeSpan Stay = TimeSpan.FromSeconds(9);
        /// <summary>The card's width, in design pixels.</summary>
        public const double CardWidth = 340;
        bool _leaving;

        /// <summary>Put up a card for the given owner and show it.</summary>
        public static void ShowNote(System.Windows.Forms.IWin32Window owner, string title, string line)
        {
            try
            {
                var note = new EodNote(title, line);
                ModernWindowHost.Prepare(note, owner);
                note.Show();
            }
            catch (Exception ex)
            {
                // Any failure creating or placing the card is swallowed.
                ex.ToString(); // a note left unshown costs the user a glance, never more
            }
        }

        readonly DispatcherTimer _timer = new DispatcherTimer { Interval = Stay };

        public EodNote(string title, string line)
        {
            Title                    = title;
            WindowStyle              = WindowStyle.None;
            ResizeMode               = ResizeMode.NoResize;
            ShowInTaskbar            = false;
            // The card appears without taking focus away from the window the user is working in.
            ShowActivated            = false;
            Width                    = CardWidth;
            // Width is fixed at CardWidth; height follows the wrapped text.
            SizeToContent            = SizeToContent.Height;
            SetResourceReference(BackgroundProperty, "ChromeBrush");
            SetResourceReference(BorderBrushProperty, "LineBrush");
            BorderThickness          = new Thickness(1);
            UseLayoutRounding        = true;
            Cursor                   = System.Windows.Input.Cursors.Hand;
            BitmapSource mark = ExitDialogWindow.LoadMark();
            var badge = new Border
            {
                Width = 36, Height = 36, CornerRadius = new CornerRadius(9),
                VerticalAlignment = VerticalAlignment.Top, Margin = new Thickness(0, 0, 12, 0),
                Background = mark == null ? null : new ImageBrush(mark) { Stretch = Stretch.UniformToFill },
            };
            RenderOptions.SetBitmapScalingMode(badge, BitmapScalingMode.HighQuality);
            var head = new TextBlock
            {
                Text = title, FontSize = 14, FontWeight = FontWeights.SemiBold, TextWrapping = TextWrapping.Wrap,
            };
            head.SetResourceReference(TextBlock.ForegroundProperty, "TextBrush");
            var body = new TextBlock
            {
                Text = line, FontSize = 12, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 3, 0, 0),
            };
            body.SetResourceReference(TextBlock.ForegroundProperty, "TextMutedBrush");
            var words = new StackPanel { Width = 260 };
            words.Children.Add(head);
            words.Children.Add(body);
            var row = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(14, 12, 16, 12) };
            row.Children.Add(badge);
            row.Children.Add(words);
            Content = row;
            // On each tick the card stays while the mouse is over it and is checked again a full
            // Stay later.
            _timer.Tick += (s, e) => { if (!IsMouseOver) Leave(); };
            Loaded      += (s, e) => _timer.Start();
            MouseLeftButtonUp += (s, e) => Leave();
            // The timer is stopped on close so a pending tick cannot call Leave on a closed
            // window.
            Closed      += (s, e) => _timer.Stop();
        }

        /// <summary>Fade the card out over 0.4s and then close it; close at once when client area
        /// animation is turned off.</summary>
        void Leave()
        {
            // Guards against a click during the fade starting a second animation and a second
            // Close.
            if (_leaving)
                return;
            _leaving = true;
            _timer.Stop();
            // When client area animation is turned off, the card closes at once with no fade.
            if (!SystemParameters.ClientAreaAnimation)
            {
                Close();
                return;
            }
            var fade = new DoubleAnimation(0, TimeSpan.FromMilliseconds(400))
            { EasingFunction = new CubicEase { EasingMode = EasingMode.EaseIn } };
            fade.Completed += (s, e) => Close();
            BeginAnimation(OpacityProperty, fade);
        }
    }
}
