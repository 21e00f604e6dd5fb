/*
 * Builds the WPF view of a market snapshot for the assistant. The view has a row of up to four
 * index cards with sparklines, a momentum card with a baseline-versus-recent balance and a score
 * gauge, and follow-up chips. Build stacks these sections in one vertical panel and drops any
 * section whose data is absent; BuildCompact keeps only the index cards. Most colors are attached
 * as resource references by key, so they follow theme changes. The gauge's gradient and knob
 * colors are instead read once from the host at build time. Sparkline and knob positions are
 * computed in SizeChanged handlers because they depend on the laid-out width.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;
using System.Windows.Shapes;

namespace CyleNia.TIProGUI.AssistantV2.Holly
{
    public static class HollySnapshot
    {
        /// <summary>
        /// The host supplies the chip style and the gauge colors. Follow-ups appear only when the
        /// snapshot yields a bias and onFollowUp is non-null. canFollowUp only sets whether the
        /// chips are enabled; they are shown either way.
        /// </summary>
        public static FrameworkElement Build(FrameworkElement host, MarketSnapshot snapshot,
            double fontSize, Action<string> onFollowUp, bool canFollowUp)
        {
            var stack = new StackPanel { Margin = new Thickness(0, 10, 0, 0) };
            // The Count check also keeps Indices from creating a UniformGrid with zero columns.
            if (snapshot.Indices.Count > 0) stack.Children.Add(Indices(snapshot, fontSize));
            var momentum = snapshot.Momentum();
            if (momentum != null) stack.Children.Add(Momentum(host, momentum, snapshot, fontSize));
            // The empty property pattern binds bias only when Bias() returns a value.
            if (snapshot.Bias() is {} bias && onFollowUp != null)
                stack.Children.Add(FollowUps(host, bias, fontSize, onFollowUp, canFollowUp));
            return stack;
        }

        // Minimal rendering: just the index cards, no action buttons.
        public static FrameworkElement BuildCompact(MarketSnapshot snapshot, double fontSize)
        {
            var stack = new StackPanel { Margin = new Thickness(0, 10, 0, 0) };
            if (snapshot.Indices.Count > 0) stack.Children.Add(Indices(snapshot, fontSize));
            return stack;
        }

        private static FrameworkElement Indices(MarketSnapshot s, double fontSize)
        {
            var stack = new StackPanel();
            var caption = new TextBlock
            {
                FontWeight = FontWeights.SemiBold,
                FontSize = fontSize * 0.95,
                Margin = new Thickness(0, 0, 0, 6)
            };
            caption.Inlines.Add(Run("Index Overview", "AccentBrush"));
            // AsOf returns an empty string for a missing timestamp, so the "as of" run is left
            // out.
            var asOf = AsOf(s.SnapshotTimeUtc);
            if (asOf.Length > 0) caption.Inlines.Add(Run("  as of " + asOf, "TextMutedBrush"));
            stack.Children.Add(caption);

            // Only the first four indices are shown, in equal columns. Six indices give four
            // columns, and two indices give two half-width cards.
            var grid = new System.Windows.Controls.Primitives.UniformGrid { Rows = 1, Columns = Math.Min(4, s.Indices.Count) };
            foreach (var index in s.Indices.Take(4)) grid.Children.Add(IndexCard(index, fontSize));
            stack.Children.Add(grid);
            return stack;
        }

        private static FrameworkElement IndexCard(SnapshotIndex index, double fontSize)
        {
            // A missing Change counts as zero and therefore takes the gain tone.
            string tone = index.Change.GetValueOrDefault() >= 0 ? "GainBrush" : "LossBrush";
            // A grid, not a DockPanel: DockPanel hands every leftover pixel to
            // its last child.
            var row = new Grid
            {
                ColumnDefinitions =
                {
                    new ColumnDefinition { Width = GridLength.Auto },
                    new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star), MinWidth = 36 }
                },
                RowDefinitions =
                {
                    new RowDefinition { Height = GridLength.Auto },
                    new RowDefinition { Height = GridLength.Auto }
                }
            };

            var stack = new StackPanel { Margin = new Thickness(0, 0, 8, 0) };
            var label = Text(index.Label, "TextMutedBrush", fontSize * 0.9, FontWeights.SemiBold);
            // Formatting with "#,##0.##" renders 5123.456 as "5,123.46" and 18000 as "18,000". A
            // missing last value shows a dash.
            var value = Text(index.Last.HasValue
                ? index.Last.Value.ToString("#,##0.##", CultureInfo.InvariantCulture) : "—",
                "TextBrush", fontSize * 1.15, FontWeights.Bold);
            // Tabular numerals give every digit the same width, so values in neighbouring cards
            // line up.
            value.Typography.NumeralAlignment = FontNumeralAlignment.Tabular;
            stack.Children.Add(label);
            stack.Children.Add(value);
            row.Children.Add(stack);

            // The sparkline sits in the star column, so it takes whatever width the label stack
            // leaves, down to its 36-pixel minimum.
            var sparkline = Sparkline(index.Trend, index.PreviousClose, tone);
            Grid.SetColumn(sparkline, 1);
            row.Children.Add(sparkline);

            // The change line goes in the second row and spans both columns, beneath the value and
            // the sparkline.
            var change = Text(ChangeText(index), tone, fontSize * 0.9, FontWeights.SemiBold);
            change.Margin = new Thickness(0, 4, 0, 0);
            Grid.SetRow(change, 1);
            Grid.SetColumnSpan(change, 2);
            row.Children.Add(change);

            var card = Card(row, new Thickness(10, 7, 10, 7));
            card.Margin = new Thickness(0, 0, 8, 0);
            return card;
        }

        /// <summary>
        /// Returns an empty string when Change is null. The "+" is added only for non-negative
        /// changes, because negative numbers already carry a minus. The percent reuses the sign of
        /// Change: 12.3 and 0.45 give "+12.30 (+0.45%)", and -5 and -0.2 give "-5.00 (-0.20%)".
        /// </summary>
        public static string ChangeText(SnapshotIndex index)
        {
            if (index.Change == null) return "";
            string sign = index.Change.Value >= 0 ? "+" : "";
            string pct = index.ChangePercent.HasValue
                ? " (" + sign + index.ChangePercent.Value.ToString("0.00", CultureInfo.InvariantCulture) + "%)" : "";
            return sign + index.Change.Value.ToString("0.00", CultureInfo.InvariantCulture) + pct;
        }

        // The dashed tick is the prior close, so that you can also judge the
        // move's size. The close is included in the scale - a line that
        // ignores it lies about how far the index has come.
        private static FrameworkElement Sparkline(IReadOnlyList<double> closes, double? previousClose,
            string tone)
        {
            var canvas = new Canvas { Height = 30, ClipToBounds = true, VerticalAlignment = VerticalAlignment.Center };
            var line = new Polyline
            {
                StrokeThickness = 1.5,
                StrokeLineJoin = PenLineJoin.Round
            };
            line.SetResourceReference(Shape.StrokeProperty, tone);
            var prior = new Line { StrokeThickness = 1, StrokeDashArray = new DoubleCollection { 3, 3 } };
            prior.SetResourceReference(Shape.StrokeProperty, "TextDimBrush");
            canvas.Children.Add(prior);
            canvas.Children.Add(line);
            // Geometry is rebuilt on every resize, so the line always spans the current width.
            canvas.SizeChanged += (s, e) =>
            {
                double width = canvas.ActualWidth, height = canvas.ActualHeight;
                var points = new PointCollection();
                var values = closes.ToList();
                // The prior close joins the values only for computing the min and max, so the
                // scale covers the tick. Only the closes are plotted as the line.
                if (previousClose.HasValue) values.Add(previousClose.Value);
                // Points are spaced by width / (Count - 1), so at least two closes are needed.
                // Otherwise a flat midline is drawn and the tick is hidden.
                if (closes.Count < 2 || width <= 0)
                {
                    line.Points = new PointCollection { new Point(0, height / 2), new Point(width, height / 2) };
                    prior.Visibility = Visibility.Collapsed;
                    return;
                }
                double low = values.Min(), high = values.Max();
                // A flat range uses a span of 1 to avoid dividing by zero, and every point then
                // lands on the bottom inset.
                double span = high - low == 0 ? 1 : high - low;
                // The mapping keeps a 2-pixel inset at top and bottom. With height 30, low 100 and
                // high 110, a close of 110 maps to y 2, 105 maps to 15, and 100 maps to 28.
                Func<double, double> y = v => 2 + (height - 4) * (1 - (v - low) / span);
                // X positions are evenly spaced: five closes across width 80 land at 0, 20, 40, 60
                // and 80.
                for (int i = 0; i < closes.Count; i++)
                    points.Add(new Point(i * width / (closes.Count - 1), y(closes[i])));
                line.Points = points;
                if (previousClose.HasValue)
                {
                    prior.X1 = 0; prior.X2 = width;
                    prior.Y1 = prior.Y2 = y(previousClose.Value);
                    prior.Visibility = Visibility.Visible;
                }
                else
                    prior.Visibility = Visibility.Collapsed;
            };
            return canvas;
        }

        private static FrameworkElement Momentum(FrameworkElement host, SnapshotMomentum m,
            MarketSnapshot s, double fontSize)
        {
            var stack = new StackPanel();

            var title = new DockPanel { Margin = new Thickness(0, 0, 0, 8), LastChildFill = true };
            // Only the exact strings "Fading" and "Strengthening" get the loss or gain tone; any
            // other qualifier is muted.
            string tone = m.Qualifier == "Fading" ? "LossBrush"
                : m.Qualifier == "Strengthening" ? "GainBrush" : "TextMutedBrush";
            var pill = new Border
            {
                CornerRadius = new CornerRadius(10),
                BorderThickness = new Thickness(1),
                Padding = new Thickness(9, 2, 9, 2),
                VerticalAlignment = VerticalAlignment.Center,
                Child = Text("● " + m.StatusLabel.ToUpperInvariant(), tone, fontSize * 0.8, FontWeights.Bold)
            };
            pill.SetResourceReference(Border.BorderBrushProperty, tone);
            // The pill is added first and docked right, so the label added after it becomes the
            // last child and fills the rest of the row.
            DockPanel.SetDock(pill, Dock.Right);
            title.Children.Add(pill);
            var titleLabel = new TextBlock { VerticalAlignment = VerticalAlignment.Center };
            titleLabel.Inlines.Add(Run("MARKET MOMENTUM", "TextBrush", FontWeights.Bold));
            // When post-market is included, that note replaces the snapshot time.
            titleLabel.Inlines.Add(Run("  ·  " + (m.IncludesPostMarket ? "INCLUDING POST-MARKET"
                : "AS OF " + AsOf(s.SnapshotTimeUtc).ToUpperInvariant()), "TextMutedBrush"));
            titleLabel.FontSize = fontSize * 0.85;
            title.Children.Add(titleLabel);
            stack.Children.Add(title);

            // The balance row is built only when there is a recent period. The baseline goes in
            // column 0, the fixed-size VS badge in the Auto column, and the recent period in the
            // other star column.
            if (m.Recent != null)
            {
                var balance = new Grid { Margin = new Thickness(0, 0, 0, 8) };
                balance.ColumnDefinitions.Add(new ColumnDefinition());
                balance.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
                balance.ColumnDefinitions.Add(new ColumnDefinition());
                balance.Children.Add(Side(m.BaselineLabel, m.Baseline, fontSize));
                var vs = new Border
                {
                    Width = 28, Height = 28, CornerRadius = new CornerRadius(14),
                    BorderThickness = new Thickness(1),
                    Margin = new Thickness(6, 0, 6, 0),
                    VerticalAlignment = VerticalAlignment.Center,
                    Child = Text("VS", "TextBrush", fontSize * 0.75, FontWeights.Bold)
                };
                ((TextBlock)vs.Child).HorizontalAlignment = HorizontalAlignment.Center;
                ((TextBlock)vs.Child).VerticalAlignment = VerticalAlignment.Center;
                vs.SetResourceReference(Border.BorderBrushProperty, "LineHoverBrush");
                vs.SetResourceReference(Border.BackgroundProperty, "SurfaceBrush");
                Grid.SetColumn(vs, 1);
                balance.Children.Add(vs);
                var recent = Side(m.RecentLabel, m.Recent, fontSize);
                Grid.SetColumn(recent, 2);
                balance.Children.Add(recent);
                stack.Children.Add(balance);
            }

            // The headline color follows RecentState through IsUp and IsDown; a state that is
            // neither gets the plain text brush.
            string accent = MarketSnapshot.IsUp(m.RecentState) ? "GainBrush"
                : MarketSnapshot.IsDown(m.RecentState) ? "LossBrush" : "TextBrush";
            var headline = Text(m.Headline.ToUpperInvariant(), accent, fontSize * 1.05, FontWeights.Bold);
            headline.HorizontalAlignment = HorizontalAlignment.Center;
            var summary = Text(m.Summary, "TextMutedBrush", fontSize * 0.92, FontWeights.Normal);
            summary.HorizontalAlignment = HorizontalAlignment.Center;
            summary.TextAlignment = TextAlignment.Center;
            summary.TextWrapping = TextWrapping.Wrap;
            summary.Margin = new Thickness(0, 2, 0, 8);
            stack.Children.Add(headline);
            stack.Children.Add(summary);
            // The gauge receives the host so it can look up the theme's gain and loss colors.
            stack.Children.Add(Gauge(host, m.Score, fontSize));

            var card2 = Card(stack, new Thickness(12, 10, 12, 12));
            card2.Margin = new Thickness(0, 10, 0, 0);
            return card2;
        }

        private static FrameworkElement Side(string label, SnapshotPeriod p, double fontSize)
        {
            // Both the text tone and the soft background follow IsBullish. DominantPercent is
            // rounded to a whole number, so 62.6 shows as "63%".
            string tone = p.IsBullish ? "GainBrush" : "LossBrush";
            // Stretch, not centered: a panel that sizes to its widest child and
            // then sits in a star column can be wider than the column.
            var wrap = new StackPanel { HorizontalAlignment = HorizontalAlignment.Stretch };
            foreach (var t in new[]
            {
                Text(label.ToUpperInvariant(), tone, fontSize * 0.8, FontWeights.Bold),
                Text((p.IsBullish ? "Bullish " : "Bearish ") + p.DominantPercent.ToString("0", CultureInfo.InvariantCulture) + "%",
                    tone, fontSize * 1.1, FontWeights.Bold),
                Text(p.IsBullish ? "New Highs Dominant" : "New Lows Dominant", "TextMutedBrush",
                    fontSize * 0.85, FontWeights.Normal)
            })
            {
                t.HorizontalAlignment = HorizontalAlignment.Center;
                t.Margin = new Thickness(0, 1, 0, 1);
                wrap.Children.Add(t);
            }
            var border = new Border { CornerRadius = new CornerRadius(6),
                Padding = new Thickness(8, 7, 8, 7), Child = wrap };
            border.SetResourceReference(Border.BackgroundProperty,
                p.IsBullish ? "GainSoftBrush" : "LossSoftBrush");
            return border;
        }

        // 0 bearish, 100 bullish. The endpoints are the market's own red/green,
        // read from the theme, so the gauge can never drift from the rest of
        // the app. The middle is amber rather than a gray midpoint: on a dark
        // theme a gray midpoint reads as black, and the gauge's neutral stop is
        // an actual state that needs to be visible.
        private static FrameworkElement Gauge(FrameworkElement host, double score, double fontSize)
        {
            // The literal colors are used only when the host has no SolidColorBrush under the key.
            var bearish = ColorOf(host, "LossBrush", Color.FromRgb(229, 72, 77));
            var bullish = ColorOf(host, "GainBrush", Color.FromRgb(46, 184, 114));
            var neutral = Color.FromRgb(245, 158, 11);
            var stack = new StackPanel();
            var legend = new DockPanel { Margin = new Thickness(0, 0, 0, 5) };
            // The bullish label is added first and docked right, so the bearish label fills the
            // left side.
            var gain = Text("STRONGLY BULLISH", "GainBrush", fontSize * 0.78, FontWeights.Bold);
            DockPanel.SetDock(gain, Dock.Right);
            legend.Children.Add(gain);
            legend.Children.Add(Text("STRONGLY BEARISH", "LossBrush", fontSize * 0.78, FontWeights.Bold));
            stack.Children.Add(legend);

            var track = new Grid { Height = 18 };
            var bar = new Border
            {
                Height = 7, CornerRadius = new CornerRadius(4),
                VerticalAlignment = VerticalAlignment.Center
            };
            // A gradient angle of 0 runs left to right, from bearish through neutral at the middle
            // to bullish.
            bar.Background = new LinearGradientBrush(
                new GradientStopCollection { new GradientStop(bearish, 0), new GradientStop(neutral, 0.5), new GradientStop(bullish, 1) }, 0);
            track.Children.Add(bar);

            // The score is clamped to 0..100 and scaled to 0..1, so a score of 130 pins the knob
            // at the right end.
            double fraction = Math.Max(0, Math.Min(100, score)) / 100.0;
            // The knob takes the bar's color at its own position by interpolating within one half
            // of the gradient. A score of 75 gives fraction 0.75, which is halfway between neutral
            // and bullish.
            Color knob = fraction < 0.5 ? Mix(bearish, neutral, fraction * 2) : Mix(neutral, bullish, (fraction - 0.5) * 2);
            var ellipse = new Ellipse
            {
                Width = 18, Height = 18,
                Fill = new SolidColorBrush(knob), StrokeThickness = 2,
                HorizontalAlignment = HorizontalAlignment.Left
            };
            ellipse.SetResourceReference(Shape.StrokeProperty, "BgBrush");
            track.Children.Add(ellipse);
            // Subtracting 9, half the knob's width, centres the knob on the fraction point, and
            // the result is clamped at 0 on the left. A width of 200 at fraction 0.75 gives a left
            // margin of 141.
            track.SizeChanged += (s, e) =>
                ellipse.Margin = new Thickness(Math.Max(0, fraction * track.ActualWidth - 9), 0, 0, 0);
            stack.Children.Add(track);
            return stack;
        }

        /// <summary>
        /// Creates one chip per FollowUps entry, using the key as the label and the value as both
        /// the tooltip and the prompt sent on click.
        /// </summary>
        private static FrameworkElement FollowUps(FrameworkElement host, MarketState bias,
            double fontSize, Action<string> onFollowUp, bool enabled)
        {
            var stack = new StackPanel { Margin = new Thickness(0, 12, 0, 0) };
            var question = Text(MarketSnapshot.FollowUpQuestion(bias), "TextBrush", fontSize, FontWeights.Normal);
            question.TextWrapping = TextWrapping.Wrap;
            question.Margin = new Thickness(0, 0, 0, 8);
            stack.Children.Add(question);
            var wrap = new WrapPanel();
            foreach (var entry in MarketSnapshot.FollowUps)
            {
                // Copying the prompt into a per-iteration local gives each click handler its own
                // prompt.
                string prompt = entry.Value;
                var button = new Button
                {
                    Style = (Style)host.FindResource("Hl.Chip"),
                    Content = entry.Key,
                    ToolTip = prompt,
                    IsEnabled = enabled
                };
                button.Click += (s, e) => onFollowUp(prompt);
                wrap.Children.Add(button);
            }
            stack.Children.Add(wrap);
            return stack;
        }

        /// <summary>
        /// Provides the shared rounded, bordered surface used by both the index cards and the
        /// momentum card.
        /// </summary>
        private static Border Card(UIElement child, Thickness padding)
        {
            var border = new Border
            {
                CornerRadius = new CornerRadius(8),
                BorderThickness = new Thickness(1),
                Padding = padding,
                Child = child
            };
            border.SetResourceReference(Border.BackgroundProperty, "SurfaceBrush");
            border.SetResourceReference(Border.BorderBrushProperty, "LineBrush");
            return border;
        }

        /// <summary>
        /// Font sizes are rounded to the nearest half point: 14 × 0.95 = 13.3 becomes round(26.6) /
        /// 2 = 13.5.
        /// </summary>
        private static TextBlock Text(string text, string brush, double size, FontWeight weight)
        {
            // Font sizes snap to half points.
            var t = new TextBlock { Text = text, FontSize = Math.Round(size * 2) / 2,
                FontWeight = weight };
            t.SetResourceReference(TextBlock.ForegroundProperty, brush);
            return t;
        }

        /// <summary>
        /// Sets a weight only when one is given; otherwise the run inherits the weight of its
        /// TextBlock.
        /// </summary>
        private static Run Run(string text, string brush, FontWeight? weight = null)
        {
            var r = new Run(text);
            r.SetResourceReference(TextElement.ForegroundProperty, brush);
            if (weight.HasValue) r.FontWeight = weight.Value;
            return r;
        }

        /// <summary>
        /// Only a SolidColorBrush resource yields its color. A missing key or another brush type
        /// falls back to the given color.
        /// </summary>
        private static Color ColorOf(FrameworkElement host, string key, Color fallback)
            => host.TryFindResource(key) is SolidColorBrush b ? b.Color : fallback;

        /// <summary>
        /// Interpolates each channel linearly, where t = 0 gives a and t = 1 gives b. The byte cast
        /// truncates, so red going from 245 to 46 at t = 0.5 gives 145.5, which becomes 145.
        /// </summary>
        private static Color Mix(Color a, Color b, double t)
            => Color.FromRgb((byte)(a.R + (b.R - a.R) * t), (byte)(a.G + (b.G - a.G) * t), (byte)(a.B + (b.B - a.B) * t));

        /// <summary>
        /// Converts to machine-local time. The invariant culture keeps the AM/PM marker and weekday
        /// in English. A weekday prefix is added when the local date is not today, for example "Fri
        /// 4:00 PM".
        /// </summary>
        public static string AsOf(DateTime? utc)
        {
            if (utc == null) return "";
            var local = utc.Value.ToLocalTime();
            string clock = local.ToString("h:mm tt", CultureInfo.InvariantCulture);
            return local.Date == DateTime.Now.Date
                ? clock : local.ToString("ddd ", CultureInfo.InvariantCulture) + clock;
        }
    }
}
