using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using Application = System.Windows.Application;
using Button = System.Windows.Controls.Button;
using UserControl = System.Windows.Controls.UserControl;
using CyleNia.TIProGUI.ModernTheme;

namespace CyleNia.TIProGUI.IdeaSurfV2
{
    /// <summary>
    /// The idea surfer, drawn the way the rest of the app is drawn: the flat dark surface and the
    /// thin-framed controls that come with the theme.
    /// </summary>
    public partial class IdeaSurfView : UserControl, IDisposable
    {
        /// <summary>How many recent ideas the strip shows.</summary>
        public const int RecentShown = 8;

        private readonly IdeaSurfer _surfer;

        /// <summary>The connected windows list shown last, compared to the current one each tick.</summary>
        private string _windowsShown;

        /// <summary>
        /// Runs on the dispatcher thread, so RefreshWindows can touch controls directly. The window
        /// list is polled every two seconds because nothing here is told when a window opens,
        /// closes or changes.
        /// </summary>
        private readonly System.Windows.Threading.DispatcherTimer _windowsTimer = new System.Windows.Threading.DispatcherTimer
        {
            Interval = TimeSpan.FromSeconds(2),
        };
        private bool _disposed;

        /// <summary>The background colour, so the form behind the surface can match it.</summary>
        public System.Drawing.Color BackgroundColor
        {
            get
            {
                // Only red, green and blue are copied, so the form's colour is opaque even if the
                // brush is not. The fixed colour serves when the brush cannot be found.
                var brush = TryFindResource("BgBrush") as System.Windows.Media.SolidColorBrush;
                return brush != null
                    ? System.Drawing.Color.FromArgb(brush.Color.R, brush.Color.G, brush.Color.B)
                    : System.Drawing.Color.FromArgb(0x05, 0x08, 0x0B);
            }
        }

        /// <summary>
        /// Uses the shared surfer, so every view built this way drives the same one.
        /// </summary>
        public IdeaSurfView()
            : this(IdeaSurfer.Instance)
        {
        }

        public IdeaSurfView(IdeaSurfer surfer)
        {
            _surfer = surfer;
            InitializeComponent();
            ModernThemeService.Register(Resources);
            ModernFontService.Register(Resources);

            // The dictionaries may be swapped after this view is built, which re-creates the
            // brushes; the surface would then be painted in the old ones.
            Loaded += (s, e) =>
            {
                Theme();
                // Unloaded stops the timer and a later Loaded starts it again, so polling happens
                // only while the view is in the tree.
                _windowsTimer.Start();
                Refresh();
                // Keys are most useful from here: space to play, arrows to step. Clicking the
                // surface brings the focus back as well.
                Focus();
            };
            Unloaded += (s, e) => _windowsTimer.Stop();

            HeroStart.Click += (s, e) => { _surfer.SetHeroDone(true); _surfer.Play(); };
            HeroDismiss.Click += (s, e) => _surfer.SetHeroDone(true);
            HeroOpen.Click += (s, e) => _surfer.SetHeroDone(false);

            PlayButton.Click += (s, e) => _surfer.Toggle();
            BackButton.Click += (s, e) => _surfer.Back();
            NextButton.Click += (s, e) => _surfer.Next();

            SlowerButton.Click += (s, e) => _surfer.SetSeconds(SurfSettings.StepSeconds(_surfer.Settings.Seconds, -1));
            FasterButton.Click += (s, e) => _surfer.SetSeconds(SurfSettings.StepSeconds(_surfer.Settings.Seconds, +1));
            FewerButton.Click += (s, e) => _surfer.SetPerWindow(_surfer.Settings.PerWindow - 1);
            MoreButton.Click += (s, e) => _surfer.SetPerWindow(_surfer.Settings.PerWindow + 1);
            WaitLessButton.Click += (s, e) => _surfer.SetHoldAfter(_surfer.Settings.HoldAfterSeconds - 1);
            WaitMoreButton.Click += (s, e) => _surfer.SetHoldAfter(_surfer.Settings.HoldAfterSeconds + 1);

            PreviewKeyDown += OnKey;
            MouseDown += (s, e) => Focus();

            // These handlers tie this view to the surfer, which by default is the shared instance,
            // so Dispose must remove them. The _disposed checks cover calls that still arrive.
            _surfer.Changed += Refresh;
            _surfer.Ticked += RefreshClock;
            _windowsTimer.Tick += (s, e) => RefreshWindows();
        }

        /// <summary>Accent, surface and text, taken afresh from the theme dictionaries.</summary>
        private void Theme()
        {
            // Unregistering first keeps the dictionaries merged once, not stacked, and picks up
            // the ones swapped in since construction.
            ModernThemeService.Unregister(Resources);
            ModernThemeService.Register(Resources);
            ModernFontService.Unregister(Resources);
            ModernFontService.Register(Resources);
        }

        public void Dispose()
        {
            // Dispose may be called more than once; the second call does nothing.
            if (_disposed)
            {
                return;
            }
            _disposed = true;
            _windowsTimer.Stop();
            _surfer.Changed -= Refresh;
            _surfer.Ticked -= RefreshClock;
            ModernThemeService.Unregister(Resources);
            ModernFontService.Unregister(Resources);
        }

        /// <summary>
        /// PreviewKeyDown tunnels, so space and the arrows reach here before a focused child
        /// control can take them. Marking them handled keeps them from going further; other keys
        /// pass through.
        /// </summary>
        private void OnKey(object sender, KeyEventArgs e)
        {
            switch (e.Key)
            {
                case Key.Space:
                    _surfer.Toggle();
                    e.Handled = true;
                    break;
                case Key.Left:
                    _surfer.Back();
                    e.Handled = true;
                    break;
                case Key.Right:
                    _surfer.Next();
                    e.Handled = true;
                    break;
            }
        }

        /// <summary>Redraws everything that is not the moving parts of the clock.</summary>
        public void Refresh()
        {
            if (_disposed)
            {
                return;
            }
            var settings = _surfer.Settings;

            Hero.Visibility = settings.HeroDone ? Visibility.Collapsed : Visibility.Visible;
            HeroLine.Visibility = settings.HeroDone ? Visibility.Visible : Visibility.Collapsed;

            var pick = _surfer.Current;
            SymbolText.Text = pick == null ? "" : pick.Symbol;
            // Until the first idea arrives there is nothing to name. Either way there is a line,
            // so the card does not shift when it appears.
            SourceText.Text = pick != null ? SourceLine(pick) : _surfer.IsOn ? "The first idea is on its way" : "Press play to start";
            // Rank counts from zero and is shown from one: rank 0 reads "#1".
            RankText.Text = pick != null ? "#" + (pick.Rank + 1) : "";

            // A pause glyph while surfing, a play glyph otherwise (the hold review counts as
            // stopped, so play goes back to surfing from there).
            PlayGlyph.Data = (System.Windows.Media.Geometry)FindResource(
                _surfer.IsOn && !_surfer.Holds.HasFlag(SurfHold.Review) ? "Is.Icon.Pause" : "Is.Icon.Play");
            BackButton.IsEnabled = _surfer.Plan.CanGoBack;
            HintText.Text = _surfer.HintText;

            SecondsText.Text = settings.Seconds + "s";
            PerWindowText.Text = settings.PerWindow.ToString();
            // These limits decide only when the buttons grey out: seconds 3 to 60, stocks 1 to 10,
            // hold 0 to 30. They need to agree with what SurfSettings accepts.
            SlowerButton.IsEnabled = settings.Seconds > 3;
            FasterButton.IsEnabled = settings.Seconds < 60;
            FewerButton.IsEnabled = settings.PerWindow > 1;
            MoreButton.IsEnabled = settings.PerWindow < 10;
            HoldAfterText.Text = settings.HoldAfterSeconds == 0 ? "at once" : settings.HoldAfterSeconds + "s";
            WaitLessButton.IsEnabled = settings.HoldAfterSeconds > 0;
            WaitMoreButton.IsEnabled = settings.HoldAfterSeconds < 30;

            RefreshRecent();
            RefreshWindows();
            RefreshClock();
        }

        /// <summary>The line under the symbol: where the idea came from.</summary>
        public static string SourceLine(SurfPick pick)
        {
            if (pick?.Source == null)
            {
                return "";
            }
            var kind = pick.Source.Kind ?? "";
            var title = pick.SourceTitle;
            // The title is left out when it is empty or repeats the kind. Kind "Scanner" with
            // title "Gap up" gives "Scanner  ·  Gap up". A null pick or source gives "".
            return string.IsNullOrEmpty(title) || title == kind ? kind : kind + "  ·  " + title;
        }

        /// <summary>The parts that change on every tick: the status and the ring.</summary>
        private void RefreshClock()
        {
            if (_disposed)
            {
                return;
            }
            StatusText.Text = _surfer.StatusText;
            Ring.Data = RingGeometry(_surfer.Progress, 68, 3);
        }

        /// <summary>
        /// The arc of the ring, clockwise from twelve o'clock: nothing at 0, the whole circle
        /// at 1. Drawn as geometry so the same ring serves any size.
        /// </summary>
        public static Geometry RingGeometry(double progress, double size, double thickness)
        {
            // Returns null, which draws no ring at all, rather than a zero-length arc.
            if (progress <= 0.001)
            {
                return null;
            }
            // The stroke is centred on the path, so the radius gives up half the thickness on each
            // side. Size 68 and thickness 3 give radius 32.5 and centre 34, and the outer edge
            // lands exactly at 68.
            double radius = (size - thickness) / 2, center = size / 2;
            // An arc whose end equals its start draws nothing, so near-full progress is drawn as a
            // whole ellipse instead.
            if (progress >= 0.999)
            {
                return new EllipseGeometry(new System.Windows.Point(center, center), radius, radius);
            }
            var angle = progress * 2 * Math.PI;
            var start = new System.Windows.Point(center, center - radius);
            // Angles run clockwise from twelve o'clock. Progress 0.25 gives angle π/2 and an end
            // point at (66.5, 34), three o'clock on a 68 ring.
            var end = new System.Windows.Point(center + radius * Math.Sin(angle), center - radius * Math.Cos(angle));
            var figure = new PathFigure { StartPoint = start, IsClosed = false, IsFilled = false };
            // The large-arc flag must be set past one half, or the arc would take the short way
            // round and shrink back as progress grows.
            figure.Segments.Add(new ArcSegment(end, new System.Windows.Size(radius, radius), 0, progress > 0.5, SweepDirection.Clockwise, true));
            var geometry = new PathGeometry { Figures = { figure } };
            // A new geometry is made on every tick; freezing makes it read-only and lets it be
            // drawn without change tracking.
            geometry.Freeze();
            return geometry;
        }

        /// <summary>The ideas behind, most recent last; the one on show is outlined in accent.</summary>
        private void RefreshRecent()
        {
            RecentStrip.Children.Clear();
            var history = _surfer.Plan.History;
            // The index on show: the one being reviewed, or else the latest.
            int showing = _surfer.Plan.ReviewIndex ?? history.Count - 1;
            // Only the last RecentShown entries are kept. With 20 in history and 8 shown, chips
            // are made for indices 12 to 19.
            int first = Math.Max(0, history.Count - RecentShown);
            for (int i = first; i < history.Count; i++)
            {
                // A copy is made because the for loop shares one i across iterations. A click
                // handler capturing i would see history.Count and jump past the end.
                int index = i;
                var chip = new Button { Style = (Style)FindResource("Is.Chip"), Content = history[i].Symbol, ToolTip = SourceLine(history[i]) };
                if (i == showing)
                {
                    chip.SetResourceReference(Control.BorderBrushProperty, "AccentBrush");
                    chip.SetResourceReference(Control.ForegroundProperty, "TextBrush");
                }
                chip.Click += (s, e) => _surfer.Jump(index);
                RecentStrip.Children.Add(chip);
            }
            RecentStrip.Visibility = RecentStrip.Children.Count == 0 ? Visibility.Collapsed : Visibility.Visible;
        }

        /// <summary>
        /// The connected windows, each with its check box and its own stock box and second box.
        /// Rebuilt only when the list or its marks changed.
        /// </summary>
        private void RefreshWindows()
        {
            if (_disposed)
            {
                return;
            }
            var sources = _surfer.AllSources();
            var settings = _surfer.Settings;
            // IsShowing is read once per source, and that one answer serves both the key and the
            // row's opacity, so the two cannot disagree within a pass.
            var rows = sources.Select(s => (source: s, showing: SafeShowing(s))).ToList();
            // This key holds everything a row draws. Rows are torn down and rebuilt only when it
            // differs from the last one, not on every two-second tick. Anything a row shows but is
            // not in this key will not redraw when it alone changes.
            var shown = string.Join("\n", rows.Select(r => r.source.Key + "|" + r.source.Kind + "|" + r.showing + "|"
                + settings.IsOn(r.source.Key, r.source.Kind) + "|" + settings.OwnStocks(r.source.Key) + "|" + settings.OwnSeconds(r.source.Key)));
            if (shown == _windowsShown)
            {
                return;
            }
            _windowsShown = shown;
            WindowList.Children.Clear();
            if (rows.Count > 0)
            {
                // A header for the two boxes, so a column of numbers reads as what it is.
                var header = WindowLine(1);
                // The header sits flush; every other line gets 4 above and below.
                header.Margin = new Thickness(0, 0, 0, 0);
                foreach (var caption in new[] { (2, "stocks"), (3, "seconds") })
                {
                    var text = new TextBlock { Text = caption.Item2, FontSize = 10, HorizontalAlignment = System.Windows.HorizontalAlignment.Center };
                    text.SetResourceReference(TextBlock.ForegroundProperty, "TextDimBrush");
                    Grid.SetColumn(text, caption.Item1);
                    header.Children.Add(text);
                }
                WindowList.Children.Add(header);
            }
            foreach (var row in rows)
            {
                var source = row.source;
                // A window showing something other than its list is drawn at half strength, but it
                // is still listed and can still be ticked.
                var line = WindowLine(row.showing ? 1 : 0.5);

                // The box takes the app's style, so its colours and its tick come with it;
                // nothing here is coloured by hand.
                var check = new CheckBox
                {
                    Style = (Style)FindResource("Mc.Check"),
                    Content = new TextBlock { Text = string.IsNullOrEmpty(source.Title) ? source.Kind : source.Title, TextTrimming = System.Windows.TextTrimming.CharacterEllipsis },
                    IsChecked = _surfer.Settings.IsOn(source.Key, source.Kind),
                    Focusable = false,
                    ToolTip = row.showing ? null : "Not surfed while it shows something other than its list",
                };
                // By the time Click runs, IsChecked already holds the new state.
                check.Click += (s, e) => _surfer.SetWindowOn(source.Key, check.IsChecked == true);
                var kind = new TextBlock { Text = source.Kind, FontSize = 11, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(10, 0, 0, 0) };
                kind.SetResourceReference(TextBlock.ForegroundProperty, "TextDimBrush");
                Grid.SetColumn(kind, 1);
                line.Children.Add(check);
                line.Children.Add(kind);

                // The numbers for this window alone. "global" is the number under PACE; a number
                // of its own is outlined in the accent.
                int? ownStocks = settings.OwnStocks(source.Key);
                int? ownSeconds = settings.OwnSeconds(source.Key);
                // A missing style gives null, and the menu and its items then take the default
                // look.
                var menuStyle = TryFindResource("Mc.Menu") as Style;
                var itemStyle = TryFindResource("Mc.MenuItem") as Style;
                // The menus capture this pass's numbers. Any choice changes the key above, so the
                // row is rebuilt with fresh ones.
                var stocks = NumberChip(ownStocks.HasValue ? ownStocks + (ownStocks == 1 ? " stock" : " stocks") : "global", ownStocks.HasValue,
                    "How many of this window's top stocks are surfed before the next window. Global is the number under PACE.",
                    chip => OpenNumbers(chip, NumbersMenu(Enumerable.Range(1, 10), "", ownStocks, settings.PerWindow,
                        n => _surfer.SetWindowStocks(source.Key, n), menuStyle, itemStyle)));
                var seconds = NumberChip(ownSeconds.HasValue ? ownSeconds + " s" : "global", ownSeconds.HasValue,
                    "How long each symbol of this window stays up. Global is the number under PACE.",
                    chip => OpenNumbers(chip, NumbersMenu(SurfSettings.SecondsSteps, " s", ownSeconds, settings.Seconds,
                        n => _surfer.SetWindowSeconds(source.Key, n), menuStyle, itemStyle)));
                Grid.SetColumn(stocks, 2);
                Grid.SetColumn(seconds, 3);
                line.Children.Add(stocks);
                line.Children.Add(seconds);
                WindowList.Children.Add(line);
            }
            NoWindows.Visibility = rows.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
        }

        /// <summary>One window line: check and name, then its two numbers above the boxes.</summary>
        private static Grid WindowLine(double opacity) => new Grid
        {
            Margin = new Thickness(0, 4, 0, 4),
            Opacity = opacity,
            ColumnDefinitions =
            {
                new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) },
                new ColumnDefinition { Width = GridLength.Auto },
                new ColumnDefinition { Width = new GridLength(78) },
                new ColumnDefinition { Width = new GridLength(68) },
            },
        };

        /// <summary>
        /// A single number inside the app's thin frame; drawn with the chip style so it is
        /// outlined in accent when it is one of their own.
        /// </summary>
        private Button NumberChip(string text, bool own, string tip, Action<Button> open)
        {
            var chip = new Button
            {
                Style = (Style)FindResource("Is.Chip"),
                Margin = new Thickness(6, 0, 0, 0),
                ToolTip = tip,
                Content = new TextBlock { Text = text, HorizontalAlignment = System.Windows.HorizontalAlignment.Center },
            };
            if (own)
            {
                chip.SetResourceReference(Control.BorderBrushProperty, "AccentBrush");
                chip.SetResourceReference(Control.ForegroundProperty, "TextBrush");
            }
            else
            {
                chip.SetResourceReference(Control.ForegroundProperty, "TextDimBrush");
            }
            chip.Click += (s, e) => open(chip);
            return chip;
        }

        /// <summary>Opens the chip's menu under it.</summary>
        private static void OpenNumbers(Button chip, ContextMenu menu)
        {
            SurfWindowCard.OpenChipMenu(chip, menu);
        }

        /// <summary>
        /// One window's numbers: the same numbers as the general PACE chips. The first choice is
        /// the general number; choosing a number stays with this window (null back to general).
        /// The look comes from the app's own menu and item styles.
        /// </summary>
        public static ContextMenu NumbersMenu(IEnumerable<int> values, string unit, int? own, int shared, Action<int?> choose,
            Style menuStyle = null, Style itemStyle = null)
        {
            var menu = new ContextMenu { Style = menuStyle };
            MenuItem Item(string header, bool ticked, int? number)
            {
                var item = new MenuItem { Header = header, IsChecked = ticked, Style = itemStyle };
                item.Click += (s, e) => choose(number);
                return item;
            }
            // The first item stands for no number of the window's own. It is ticked when own is
            // null and chooses null.
            menu.Items.Add(Item("Same as everywhere (" + shared + unit + ")", own == null, null));
            foreach (var value in values)
            {
                // When own is not among the values, only nothing is ticked.
                menu.Items.Add(Item(value + unit, own == value, value));
            }
            return menu;
        }

        private static bool SafeShowing(ISurfSource source)
        {
            try
            {
                // Any exception counts as not showing, so one failing window cannot stop the list
                // from being drawn.
                return source.IsShowing;
            }
            catch (Exception)
            {
                // A window that went away while it was being asked has nothing showing now.
                return false;
            }
        }
    }
}
