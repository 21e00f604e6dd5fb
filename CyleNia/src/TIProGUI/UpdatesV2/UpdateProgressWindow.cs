/*
 * Shows a borderless card, built entirely in code, that follows an update from download through
 * install. Report can be called from any thread: it hands each percent to the dispatcher, grows
 * the fill bar with the download part, and once UpdateProgressPhase says installing has begun,
 * latches into a repeating sweep and ignores every later report. Finish can also arrive from
 * another thread and before the window has loaded; it records the request, and either it or the
 * Loaded handler calls CloseNow. Until CloseNow sets _finishing, the Closing handler cancels every
 * close.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;
using System.Windows.Media.Animation;
using CyleNia.TIProGUI.ExitDialogV2;

namespace CyleNia.TIProGUI.UpdatesV2
{
    // A small card that shows an update being downloaded and then installed.
    // The installer reports phases rather than a progress, so once the
    // download share is passed the bar switches to a sweep.
    public sealed class UpdateProgressWindow : Window
    {
        public const double CardWidth = 380;
        private const double SweepWidth = 90;
        private static readonly Duration Glide = new Duration(TimeSpan.FromMilliseconds(220));
        private static readonly Duration SweepPass = new Duration(TimeSpan.FromMilliseconds(1400));

        /// <summary>
        /// ScaleX starts at 0, so the bar begins empty. The fill bar's origin sits at its left
        /// edge, so it grows rightwards.
        /// </summary>
        private readonly ScaleTransform _fill = new ScaleTransform(0, 1);
        /// <summary>
        /// Starting at -90, the width of the sweep, puts the sweep just off the left end, where the
        /// bar's clipping hides it.
        /// </summary>
        private readonly TranslateTransform _sweepAt = new TranslateTransform(-90, 0);
        /// <summary>
        /// Passed to UpdateProgressPhase with each percent to tell download from install and to
        /// scale the download part.
        /// </summary>
        private readonly int _downloadShare;
        private readonly Grid _bar;
        private readonly Border _fillBar;
        private readonly Border _sweep;
        private readonly TextBlock _status;
        /// <summary>
        /// These flags are read and written only inside dispatcher callbacks and event handlers,
        /// all on the UI thread. _installing is never cleared once set.
        /// </summary>
        private bool _installing;
        private bool _finishRequested;
        private bool _finishing;

        public UpdateProgressWindow(string version, int downloadShare = 100)
        {
            _downloadShare = downloadShare;
            Title = "Updating TIQ - The AI Trading Platform";
            WindowStyle = WindowStyle.None;
            ResizeMode = ResizeMode.NoResize;
            SizeToContent = SizeToContent.Height;
            Width = CardWidth;
            ShowInTaskbar = true;
            // Resource references rather than fixed brushes, so these keys must be found in the
            // window's or the application's resources.
            SetResourceReference(BackgroundProperty, "ChromeBrush");
            SetResourceReference(BorderBrushProperty, "LineBrush");
            BorderThickness = new Thickness(1);
            UseLayoutRounding = true;

            var mark = ExitDialogWindow.LoadMark();
            var icon = new Border
            {
                Width = 40,
                Height = 40,
                CornerRadius = new CornerRadius(10),
                VerticalAlignment = VerticalAlignment.Top,
                Margin = new Thickness(0, 0, 14, 0),
                Background = mark == null ? null : new ImageBrush(mark) { Stretch = Stretch.UniformToFill }
            };
            RenderOptions.SetBitmapScalingMode(icon, BitmapScalingMode.HighQuality);

            var head = new TextBlock
            {
                Text = "Updating TIQ - The AI Trading Platform",
                FontSize = 15,
                FontWeight = FontWeights.SemiBold
            };
            head.SetResourceReference(TextBlock.ForegroundProperty, "TextBrush");

            var line = new TextBlock
            {
                Text = "Installing version " + version +
                       ". This can take a minute, then TIQ\u00A0- The AI Trading Platform opens by itself.",
                FontSize = 12,
                TextWrapping = TextWrapping.Wrap,
                Margin = new Thickness(0, 4, 0, 0)
            };
            line.SetResourceReference(TextBlock.ForegroundProperty, "TextMutedBrush");

            // A track under the fill, so the bar reads as going somewhere.
            _bar = new Grid { VerticalAlignment = VerticalAlignment.Center, ClipToBounds = true };
            var track = new Border { Height = 4, CornerRadius = new CornerRadius(2) };
            track.SetResourceReference(BackgroundProperty, "LineBrush");
            _fillBar = new Border
            {
                Height = 4,
                CornerRadius = new CornerRadius(2),
                RenderTransformOrigin = new Point(0, 0.5),
                RenderTransform = _fill
            };
            _fillBar.SetResourceReference(BackgroundProperty, "AccentBrush");
            _sweep = new Border
            {
                Height = 4,
                Width = SweepWidth,
                CornerRadius = new CornerRadius(2),
                HorizontalAlignment = HorizontalAlignment.Left,
                RenderTransform = _sweepAt,
                Visibility = Visibility.Hidden
            };
            _sweep.SetResourceReference(BackgroundProperty, "AccentBrush");
            _bar.Children.Add(track);
            _bar.Children.Add(_fillBar);
            _bar.Children.Add(_sweep);

            _status = new TextBlock
            {
                Text = "Starting",
                FontSize = 11,
                Width = 92,
                TextAlignment = TextAlignment.Right,
                Margin = new Thickness(10, 0, 0, 0),
                VerticalAlignment = VerticalAlignment.Center
            };
            Typography.SetNumeralAlignment(_status, FontNumeralAlignment.Tabular);
            _status.SetResourceReference(TextBlock.ForegroundProperty, "TextDimBrush");

            var progress = new Grid { Margin = new Thickness(0, 14, 0, 0) };
            progress.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            progress.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            Grid.SetColumn(_status, 1);
            progress.Children.Add(_bar);
            progress.Children.Add(_status);

            var body = new StackPanel();
            body.Children.Add(head);
            body.Children.Add(line);
            body.Children.Add(progress);

            var panel = new DockPanel { Margin = new Thickness(18, 16, 20, 18) };
            DockPanel.SetDock(icon, Dock.Left);
            panel.Children.Add(icon);
            panel.Children.Add(body);
            Content = panel;

            // The installer waits on this window, so there is no closing it -
            // only Finish() lets go, and it says the install is done.
            Closing += (s, e) => { if (!_finishing) e.Cancel = true; };
            // Covers a Finish that is handled before the window has loaded: the flag is already
            // set, so the window closes as soon as it loads.
            Loaded += (s, e) => { if (_finishRequested) CloseNow(); };
        }

        // From the updater's thread.
        public void Report(int percent)
        {
            // BeginInvoke queues the work without blocking the updater. Reports that are still
            // queued after installing starts return at the _installing check.
            Dispatcher.BeginInvoke(new Action(() =>
            {
                if (_installing)
                    return;

                if (UpdateProgressPhase.IsInstalling(percent, _downloadShare))
                {
                    StartInstalling();
                    return;
                }

                var part = UpdateProgressPhase.DownloadPercent(percent, _downloadShare);
                _status.Text = "Downloading " + part + "%";
                // A download part of 40 becomes ScaleX 0.4.
                var fraction = part / 100.0;
                if (SystemParameters.ClientAreaAnimation)
                    _fill.BeginAnimation(ScaleTransform.ScaleXProperty,
                        new DoubleAnimation(fraction, Glide) { EasingFunction = new CubicEase { EasingMode = EasingMode.EaseOut } });
                else
                    _fill.ScaleX = fraction;
            }));
        }

        private void StartInstalling()
        {
            _installing = true;
            _status.Text = "Installing";
            // The fill is holding whatever the download reached, and a running
            // animation wins over a plain assignment - so it has to be let go
            // of before the sweep can move anything.
            _fill.BeginAnimation(ScaleTransform.ScaleXProperty, null);
            if (!SystemParameters.ClientAreaAnimation)
            {
                // With animations off, the bar shows full and dimmed in place of a sweep.
                _fill.ScaleX = 1;
                _fillBar.Opacity = 0.45;
                return;
            }

            _fill.ScaleX = 0;
            _sweep.Visibility = Visibility.Visible;
            // Measured once when installing starts; the floor of 1 covers a bar not yet laid out.
            // With a 300-wide bar the sweep travels from -90 to 300, off both ends.
            var width = Math.Max(_bar.ActualWidth, 1);
            _sweepAt.BeginAnimation(TranslateTransform.XProperty,
                new DoubleAnimation(-SweepWidth, width, SweepPass)
                {
                    RepeatBehavior = RepeatBehavior.Forever,
                    EasingFunction = new SineEase { EasingMode = EasingMode.EaseInOut }
                });
        }

        public void Finish()
        {
            Dispatcher.BeginInvoke(new Action(() =>
            {
                _finishRequested = true;
                // When not loaded yet, the Loaded handler does the closing later.
                if (IsLoaded)
                    CloseNow();
            }));
        }

        private void CloseNow()
        {
            // Finish and Loaded can both reach here, so the guard makes sure only the first call
            // closes.
            if (_finishing)
                return;
            _finishing = true;
            // The pass repeats forever, so it is stopped before closing.
            _sweepAt.BeginAnimation(TranslateTransform.XProperty, null);
            // Close now passes the Closing handler, because _finishing is already true.
            Close();
        }
    }
}
