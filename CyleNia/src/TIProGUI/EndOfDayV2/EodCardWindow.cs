/*
 * Builds a borderless card window that shows one market mover: a header, a headline, the percent
 * from the open, an optional chart of the session, and chips for its alerts, followed by two
 * answer buttons. The constructor builds the visual tree once into _content. After that, control
 * goes to TagIt or Dismiss. TagIt swaps the answer panel for a premium or a standard result panel,
 * chosen by the flag passed in. The caller learns what the user chose through the public Action
 * fields and WasTagged. Every brush and style is a resource reference, so it is looked up at
 * runtime.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Shapes;
using CyleNia.MiscSupport;
using CyleNia.TIProGUI.ExitDialogV2;

namespace CyleNia.TIProGUI.EndOfDayV2
{
    /// <summary>
    /// Today's Biggest Mover card. Shows the percent from the open, the session's
    /// bars from the open to the close, and the run's own alerts on the line at the
    /// price each was raised at. The user can tag the mover to build a Stocks Like
    /// This list; premium users see the look-alikes, standard users see a locked
    /// teaser and an upgrade offer.
    /// </summary>
    public class EodCardWindow : Window
    {
        /// <summary>
        /// Only the width is fixed; SizeToContent sets the height. ChartWidth is 380 minus the two
        /// 28 px content margins, which gives 324.
        /// </summary>
        public const double CardWidth = 380;
        private const double ChartWidth = 324;
        private const double ChartHeight = 92;

        private readonly EodMover _mover;
        private readonly bool _premium;
        /// <summary>
        /// When this is true, the premium result panel leaves out "Open it now" even if OpenNow is
        /// set.
        /// </summary>
        private readonly bool _closing;
        private readonly StackPanel _answers;
        private readonly StackPanel _content;
        /// <summary>
        /// TagIt sets this once. It blocks a second tag and stops Dismissed from firing after a
        /// tag.
        /// </summary>
        private bool _tagged;

        /// <summary>
        /// Every callback is invoked with ?. so one left null is skipped. When OpenNow is null, the
        /// premium panel also leaves out its open-now button.
        /// </summary>
        public Action Tagged;
        public Action Dismissed;
        public Action UpgradeClicked;
        public Action OpenNow;

        public Button TagButton { get; }
        public Button NotTodayButton { get; }

        public EodCardWindow(EodMover mover, bool premium, bool closing)
        {
            // Only the mover is checked; the two flags are stored as given.
            _mover = mover ?? throw new ArgumentNullException(nameof(mover));
            _premium = premium;
            _closing = closing;

            Title = "Today's biggest mover";
            WindowStyle = WindowStyle.None;
            ResizeMode = ResizeMode.NoResize;
            // Because the height follows the content, swapping the answer panel for a result panel
            // resizes the window.
            SizeToContent = SizeToContent.Height;
            Width = CardWidth;
            ShowInTaskbar = false;
            SetResourceReference(BackgroundProperty, "ChromeBrush");
            SetResourceReference(BorderBrushProperty, "LineBrush");
            BorderThickness = new Thickness(1);
            UseLayoutRounding = true;

            // Chrome
            var mark = ExitDialogWindow.LoadMark();
            var logo = new Border
            {
                Width = 26,
                Height = 26,
                CornerRadius = new CornerRadius(6),
                Margin = new Thickness(0, 0, 9, 0),
                VerticalAlignment = VerticalAlignment.Center,
                Background = mark != null ? new ImageBrush(mark) { Stretch = Stretch.UniformToFill } : null
            };
            RenderOptions.SetBitmapScalingMode(logo, BitmapScalingMode.HighQuality);
            var who = Words("Thank you for using CyleNia", 12, "TextMutedBrush");
            who.VerticalAlignment = VerticalAlignment.Center;
            var header = new StackPanel { Orientation = Orientation.Horizontal };
            header.Children.Add(logo);
            header.Children.Add(who);

            // The headline is given the symbol, the session day and the current time in the market
            // time zone.
            var headline = Words(EodRules.Headline(mover.Symbol, mover.SessionDay, GuiEnvironment.GetNowInMarketTimeZone()), 15, "TextBrush");
            headline.FontWeight = FontWeights.SemiBold;
            headline.TextWrapping = TextWrapping.Wrap;
            headline.Margin = new Thickness(0, 16, 0, 0);

            var pct = Words(EodRules.Percent(mover.UpFromOpen), 30, "GainBrush");
            pct.FontWeight = FontWeights.Bold;
            // A blank or whitespace company name shows just the symbol; otherwise the text reads
            // "SYM · Name".
            var named = Words(string.IsNullOrWhiteSpace(mover.CompanyName) ? mover.Symbol : mover.Symbol + " · " + mover.CompanyName, 12, "TextMutedBrush");
            named.TextTrimming = TextTrimming.CharacterEllipsis;
            named.Margin = new Thickness(10, 0, 0, 6);
            named.VerticalAlignment = VerticalAlignment.Bottom;
            // The percent is docked at the left. With LastChildFill, the name takes the remaining
            // width and is trimmed with an ellipsis when it is too long.
            var hero = new DockPanel { Margin = new Thickness(0, 2, 0, 0), LastChildFill = true };
            hero.Children.Add(pct);
            hero.Children.Add(named);

            _content = new StackPanel { Margin = new Thickness(28, 22, 28, 22) };
            _content.Children.Add(header);
            _content.Children.Add(headline);
            _content.Children.Add(hero);

            var chart = Chart();
            if (chart != null) _content.Children.Add(chart);

            // The chart makes the same Caught(3) call for its dots. When this returns nothing,
            // neither the caption nor the chips are added.
            var caught = mover.Caught(3);
            if (caught.Count > 0)
            {
                var heard = Words("We caught it here", 11, "TextDimBrush");
                heard.Margin = new Thickness(0, 10, 0, 2);
                _content.Children.Add(heard);
                var wp = new WrapPanel();
                // Each chip shows the alert time on the user's clock and the alert name, for
                // example "2:05 PM · Name".
                foreach (var a in caught) wp.Children.Add(Chip(Clock(a.At) + " · " + a.Name));
                _content.Children.Add(wp);
            }

            // The answers
            var ask = Words("Want us to tag it and build a Stocks Like This list, so you catch the next one?", 13, "TextMutedBrush");
            ask.TextWrapping = TextWrapping.Wrap;
            ask.Margin = new Thickness(0, 16, 0, 14);
            TagButton = Answer("Tag it & build Stocks Like This", true, TagIt);
            // IsDefault makes Enter press Tag while no other default button exists.
            TagButton.IsDefault = true;
            NotTodayButton = Answer("Not today", false, Dismiss);
            NotTodayButton.Margin = new Thickness(0, 8, 0, 0);
            // The prompt and both buttons are held in one panel so that TagIt can remove them
            // together.
            _answers = new StackPanel();
            _answers.Children.Add(ask);
            _answers.Children.Add(TagButton);
            _answers.Children.Add(NotTodayButton);
            _content.Children.Add(_answers);

            // The glyph comes from the Segoe MDL2 Assets font. The button is not a tab stop, so
            // Tab moves only between the answers.
            var close = new Button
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
                ToolTip = "Close (Esc)",
                IsTabStop = false
            };
            close.SetResourceReference(FrameworkElement.StyleProperty, "Mc.RowButton");
            close.SetResourceReference(Control.ForegroundProperty, "TextDimBrush");
            close.BorderBrush = Brushes.Transparent;
            close.Click += (s, e) => Dismiss();

            // Both children share one Grid cell, so the close button lies over the top right
            // corner of the content instead of taking a row.
            var root = new Grid();
            root.Children.Add(_content);
            root.Children.Add(close);
            Content = root;

            // Dragging anywhere on the card moves it. DragMove needs the left button to be down,
            // which is why the state is checked first.
            MouseLeftButtonDown += (s, e) => { if (e.LeftButton == MouseButtonState.Pressed) DragMove(); };
            // A preview handler sees Escape before a focused button does. Marking it handled keeps
            // the key from going further.
            PreviewKeyDown += (s, e) => { if (e.Key == Key.Escape) { e.Handled = true; Dismiss(); } };
            // Focus is set only after load so that the Tag button can take it. Rise then lifts the
            // card into place.
            Loaded += (s, e) => { TagButton.Focus(); Rise(); };
        }

        /// <summary>
        /// Stays readable after the window closes, so the caller can check the outcome.
        /// </summary>
        public bool WasTagged { get { return _tagged; } }

        /// <summary>
        /// The guard keeps a second press from raising Tagged twice.
        /// </summary>
        private void TagIt()
        {
            if (_tagged) return;
            _tagged = true;
            // Tagged fires before the result panel is built. PremiumAnswer reads OpenNow at build
            // time, so a Tagged handler can still set OpenNow and have the button appear.
            Tagged?.Invoke();
            _content.Children.Remove(_answers);
            _content.Children.Add(_premium ? PremiumAnswer() : StandardAnswer());
            // Rise runs again so that the new panel lifts in like the first one did.
            Rise();
        }

        /// <summary>
        /// Not today, the close button and Escape all come here. Once the card is tagged, closing
        /// it raises nothing.
        /// </summary>
        private void Dismiss()
        {
            if (!_tagged) Dismissed?.Invoke();
            Close();
        }

        // Premium: the profile is ready. The open-now button is offered only when
        // the card is not shown at closing time and someone can open it.
        private FrameworkElement PremiumAnswer()
        {
            var b = new StackPanel { Margin = new Thickness(0, 16, 0, 0) };
            var check = new TextBlock { Text = "\uE73E", FontFamily = new FontFamily("Segoe MDL2 Assets"), FontSize = 13, Margin = new Thickness(0, 2, 8, 0) };
            check.SetResourceReference(TextBlock.ForegroundProperty, "GainBrush");
            var ready = Words(EodRules.ProfileName(_mover.Symbol) + " is ready", 14, "TextBrush");
            ready.FontWeight = FontWeights.SemiBold;
            var head = new StackPanel { Orientation = Orientation.Horizontal };
            head.Children.Add(check);
            head.Children.Add(ready);
            b.Children.Add(head);
            var line = Words(EodRules.LikeLine(_mover.LookAlikes.Count, _mover.Symbol, LookAlikesClock()), 13, "TextMutedBrush");
            line.TextWrapping = TextWrapping.Wrap;
            line.Margin = new Thickness(0, 6, 0, 0);
            b.Children.Add(line);
            if (_mover.LookAlikes.Count > 0)
            {
                var wp = new WrapPanel { Margin = new Thickness(0, 6, 0, 0) };
                // The line above reports the full count, but at most six chips are drawn. With
                // nine look-alikes, for example, the text says nine and six chips show.
                foreach (var s in _mover.LookAlikes.Take(6)) wp.Children.Add(Chip(s));
                b.Children.Add(wp);
            }
            var counted = Words(EodRules.CountedLine(LookAlikesClock()), 11, "TextDimBrush");
            counted.TextWrapping = TextWrapping.Wrap;
            counted.Margin = new Thickness(0, 6, 0, 0);
            b.Children.Add(counted);
            var bands = EodRules.BandLines(_mover.ProfileConfig);
            if (bands.Count > 0)
            {
                // All the band lines are joined with newlines into a single text block under one
                // caption.
                var rules = Words("What counts as a look-alike:\n" + string.Join("\n", bands), 11, "TextDimBrush");
                rules.TextWrapping = TextWrapping.Wrap;
                rules.Margin = new Thickness(0, 8, 0, 0);
                b.Children.Add(rules);
            }
            var then = Words("It opens with tomorrow's market.", 12, "TextDimBrush");
            then.Margin = new Thickness(0, 10, 0, 14);
            b.Children.Add(then);
            // The premium panel has two shapes. With OpenNow set and not closing, "Open it now" is
            // primary and "Done" is secondary. Otherwise "Done" is the only button and is the
            // default.
            if (!_closing && OpenNow != null)
            {
                var open = Answer("Open it now", true, () => { OpenNow?.Invoke(); Close(); });
                b.Children.Add(open);
                var done = Answer("Done", false, () => Close());
                done.Margin = new Thickness(0, 8, 0, 0);
                b.Children.Add(done);
                // BeginInvoke puts off Focus until this panel has been returned and added to the
                // tree; an element outside the tree cannot take focus.
                Dispatcher.BeginInvoke((Action)(() => open.Focus()));
            }
            else
            {
                // Done becomes the default here because the Tag button, which was the default, has
                // been removed.
                var done = Answer("Done", true, () => Close());
                done.IsDefault = true;
                b.Children.Add(done);
                Dispatcher.BeginInvoke((Action)(() => done.Focus()));
            }
            return b;
        }

        // Standard gets the lock: the count is real, the identity is Premium, and the
        // upgrade offer is the default button.
        private FrameworkElement StandardAnswer()
        {
            var b = new StackPanel { Margin = new Thickness(0, 16, 0, 0) };
            var line = Words(EodRules.LikeLine(_mover.LookAlikes.Count, _mover.Symbol, LookAlikesClock()), 14, "TextBrush");
            line.FontWeight = FontWeights.SemiBold;
            line.TextWrapping = TextWrapping.Wrap;
            b.Children.Add(line);
            if (_mover.LookAlikes.Count > 0)
            {
                // The count is real and shown; only the identity is Premium, so
                // each symbol is masked with dots and reads locked.
                var wp = new WrapPanel { Margin = new Thickness(0, 6, 0, 0) };
                // The dot count is the symbol's length with a minimum of three. A four letter
                // symbol gives four dots; a two letter symbol still gives three.
                foreach (var s in _mover.LookAlikes.Take(6)) wp.Children.Add(Chip(new string('•', Math.Max(3, s.Length)), true));
                b.Children.Add(wp);
            }
            var more = Words("Stocks Like This is a Premium feature.", 12, "TextMutedBrush");
            more.Margin = new Thickness(0, 10, 0, 14);
            b.Children.Add(more);
            // The callback runs before Close. Dismissed does not fire because _tagged is already
            // true.
            var upgrade = Answer("Upgrade to Premium", true, () => { UpgradeClicked?.Invoke(); Close(); });
            upgrade.IsDefault = true;
            b.Children.Add(upgrade);
            var later = Answer("Maybe later", false, () => Close());
            later.Margin = new Thickness(0, 8, 0, 0);
            b.Children.Add(later);
            Dispatcher.BeginInvoke((Action)(() => upgrade.Focus()));
            return b;
        }

        /// <summary>
        /// Returns null when there are fewer than four bars or the price range is flat (hi &lt;= lo
        /// would divide by zero in y). The constructor then adds no chart.
        /// </summary>
        private FrameworkElement Chart()
        {
            var bars = _mover.Bars;
            if (bars == null || bars.Count < 4) return null;
            double lo = bars.Min(b => b.Low), hi = bars.Max(b => b.High);
            if (hi <= lo) return null;
            // The session drawn from the open to the close, edge to edge, with the
            // run's own alerts on the line.
            DateTime from = _mover.Open, to = _mover.Close;
            const double w = ChartWidth, h = ChartHeight;
            double by = 1;
            // The span is held to at least one second so that x cannot divide by zero if the close
            // is at or before the open.
            double span = Math.Max(by, (to - from).TotalSeconds);
            // Maps a time to 0..w, clamped at both ends. From a 9:30 open to a 16:00 close the
            // span is 23400 s, so 12:45 (11700 s) maps to 162.
            Func<DateTime, double> x = (t) => Math.Max(0, Math.Min(w, (t - from).TotalSeconds / span * w));
            // hi maps to 6 and lo maps to 6 + (92 - 26) = 72. This leaves 20 px free below the
            // line for the run-started label.
            Func<double, double> y = (p) => 6 + (hi - p) / (hi - lo) * (h - 26);

            // Each bar's close is plotted five minutes after the bar's start, which matches the 5
            // minute bars named in the tooltip.
            var pts = new PointCollection(bars.Select(b => new Point(x(b.Start.AddMinutes(5)), y(b.Close))));
            // The fill starts at the bottom under the first point, follows the closes, and drops
            // to the bottom under the last point. The segments are not stroked, so only the
            // Polyline draws an outline.
            var fig = new PathFigure { StartPoint = new Point(pts[0].X, h), IsClosed = true };
            foreach (var p in pts) fig.Segments.Add(new LineSegment(p, false));
            fig.Segments.Add(new LineSegment(new Point(pts[pts.Count - 1].X, h), false));

            // With clipping off, dots and the label at the edges can reach past the canvas.
            var canvas = new Canvas { Width = w, Height = h, ClipToBounds = false };
            var fill = new Path { Data = new PathGeometry(new[] { fig }), Opacity = 0.55 };
            fill.SetResourceReference(Shape.FillProperty, "GainSoftBrush");
            canvas.Children.Add(fill);
            var line = new Polyline { Points = pts, StrokeThickness = 1.6, StrokeLineJoin = PenLineJoin.Round };
            line.SetResourceReference(Shape.StrokeProperty, "GainBrush");
            canvas.Children.Add(line);

            // Each of this run's alerts on the line, at the price it was raised at
            foreach (var a in _mover.Caught(3))
            {
                var dot = new Ellipse { Width = 6, Height = 6, ToolTip = Clock(a.At) + " · " + a.Name };
                dot.SetResourceReference(Shape.FillProperty, "AccentBrush");
                // An alert with a positive price is clamped into [lo, hi]. Otherwise it sits on
                // the close of the bar whose start is nearest the alert time.
                double ay = a.Price > 0 ? Math.Max(lo, Math.Min(hi, a.Price)) : CloseNear(bars, a.At);
                // Subtracting 3 centers the 6 px dot on its point.
                Canvas.SetLeft(dot, x(a.At) - 3);
                Canvas.SetTop(dot, y(ay) - 3);
                canvas.Children.Add(dot);
            }

            // The point where the run started
            if (_mover.Start != null)
            {
                double sx = x(_mover.Start.At);
                // The run-started ring is clamped in price and offset by 5 so that the 10 px ring
                // is centered.
                double sy = y(Math.Max(lo, Math.Min(hi, _mover.Start.Price)));
                var start = new Ellipse { Width = 10, Height = 10, StrokeThickness = 2 };
                start.SetResourceReference(Shape.StrokeProperty, "AccentBrush");
                start.SetResourceReference(Shape.FillProperty, "ChromeBrush");
                Canvas.SetLeft(start, sx - 5);
                Canvas.SetTop(start, sy - 5);
                canvas.Children.Add(start);
                var when = Words("Run started " + Clock(_mover.Start.At), 10, "TextDimBrush");
                // DesiredSize stays zero until Measure is called. The measured width centers the
                // label under the ring and keeps it inside the chart: for a width of 90 and sx of
                // 10, left is max(0, min(234, -35)), which is 0.
                when.Measure(new Size(double.PositiveInfinity, double.PositiveInfinity));
                Canvas.SetLeft(when, Math.Max(0, Math.Min(w - when.DesiredSize.Width, sx - when.DesiredSize.Width / 2)));
                Canvas.SetTop(when, Math.Min(h - when.DesiredSize.Height, sy + 8));
                canvas.Children.Add(when);
            }

            // A fixed height keeps the chart at 92 px whatever the labels measure.
            return new Border { Child = canvas, Margin = new Thickness(0, 12, 0, 0), Height = h, ToolTip = "Today, 5 minute bars" };
        }

        /// <summary>
        /// The bars are never empty here because Chart has already checked the count. OrderBy is
        /// stable, so when two bars tie, the earlier bar in the list wins.
        /// </summary>
        private static double CloseNear(List<SessionBar> bars, DateTime at)
            => bars.OrderBy(b => Math.Abs((b.Start - at).TotalSeconds)).First().Close;

        // The time the look-alikes were counted, or nothing when unknown
        private string LookAlikesClock() => _mover.LookAlikesAt == default ? "" : Clock(_mover.LookAlikesAt);

        // The run's market clock as the user's own wall clock; on a failed
        // conversion the market clock is all there is
        private static string Clock(DateTime market)
        {
            try
            {
                var mine = GuiEnvironment.ConvertTimeCheckingKindProperty(market,
                    GuiEnvironment.GetMarketTimeZone(), ServerFormats.CurrentTimeZone);
                // The invariant culture fixes the format as, for example, "2:05 PM", whatever the
                // user's locale.
                return mine.ToString("h:mm tt", CultureInfo.InvariantCulture);
            }
            catch (Exception e) { e.ToString(); return market.ToString("h:mm tt", CultureInfo.InvariantCulture); }
        }

        private static TextBlock Words(string text, double size, string brush)
        {
            var t = new TextBlock { Text = text, FontSize = size };
            t.SetResourceReference(TextBlock.ForegroundProperty, brush);
            return t;
        }

        // A symbol or alert in a pill; locked chips read dimmer
        private static Border Chip(string text, bool locked = false)
        {
            // A locked chip uses the dim brush. Every chip shares the same pill background and
            // spacing.
            var t = Words(text, 11, locked ? "TextDimBrush" : "TextBrush");
            t.FontWeight = FontWeights.SemiBold;
            var b = new Border { Child = t, CornerRadius = new CornerRadius(10), Padding = new Thickness(9, 3, 9, 4), Margin = new Thickness(0, 4, 6, 0) };
            b.SetResourceReference(Border.BackgroundProperty, "RowSelectedWashBrush");
            return b;
        }

        private Button Answer(string text, bool primary, Action pressed)
        {
            var b = new Button { Content = text, FontSize = 13, HorizontalAlignment = HorizontalAlignment.Stretch, Padding = new Thickness(14, 9, 14, 9) };
            b.SetResourceReference(FrameworkElement.StyleProperty, primary ? "Mc.PrimaryButton" : "Mc.Button");
            b.Click += (s, e) => pressed();
            return b;
        }

        // A whisper of lift so the card arrives instead of appearing
        private void Rise()
        {
            // When the system turns off client area animation, no transform is set and the card
            // simply appears. Otherwise the content starts 8 px low and eases up over 180 ms; each
            // call replaces the previous transform.
            if (!SystemParameters.ClientAreaAnimation) return;
            var t = new TranslateTransform(0, 8);
            _content.RenderTransform = t;
            t.BeginAnimation(TranslateTransform.YProperty, new DoubleAnimation(0, TimeSpan.FromMilliseconds(180)) { EasingFunction = new CubicEase { EasingMode = EasingMode.EaseOut } });
        }
    }
}
