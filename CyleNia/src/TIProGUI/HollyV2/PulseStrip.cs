/*
 * Builds the market pulse strip: three breadth gauges (day, last 15 minutes, last 5 minutes)
 * docked on the left, and to their right the coaching words, a wrap of recent new-high and new-low
 * links, a status line and a link to the full window. The constructor lays out every control once.
 * Show then refreshes them from a PulseSnapshot, rebuilding only the recent links. Clicks leave
 * the control through two events, OpenWindowRequested and SymbolActivated. The words, status and
 * symbol links take their colours from brush resources by key, so they follow theme changes.
 */
using System;
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;

namespace CyleNia.TIProGUI.HollyV2
{
    /// <summary>
    /// The market pulse strip over the Holly lists: the day's, the last 15 minutes' and the last
    /// 5 minutes' breadth as gauges, the pulse's words, and the latest new highs and lows as links.
    /// </summary>
    public sealed class PulseStrip : UserControl
    {
        /// <summary>
        /// The bounds ClampHeight holds a strip height between.
        /// </summary>
        public const double SmallestHeight = 72d, LargestHeight = 320d;

        private readonly PulseGauge _day = new PulseGauge(), _last15 = new PulseGauge(), _last5 = new PulseGauge();
        private readonly TextBlock _words = new TextBlock { TextWrapping = TextWrapping.Wrap, Margin = new Thickness(8, 2, 8, 2) };
        private readonly WrapPanel _recent = new WrapPanel { Margin = new Thickness(8, 0, 8, 2) };
        private readonly TextBlock _status = new TextBlock { Margin = new Thickness(8, 0, 8, 2), FontSize = 11 };

        /// <summary>The user asked for the full pulse window.</summary>
        public event Action OpenWindowRequested;

        /// <summary>A recent symbol was clicked: the symbol, and whether it made a new high.</summary>
        public event Action<string, bool> SymbolActivated;

        public PulseStrip()
        {
            var gauges = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(8, 4, 8, 2) };
            // Each pair is a caption and its gauge. Each gauge gets its own column with the
            // caption under it, a fixed height of 36 and the gauge's bar width.
            foreach (var pair in new[] { Tuple.Create("Day", _day), Tuple.Create("15m", _last15), Tuple.Create("5m", _last5) })
            {
                var column = new StackPanel { Margin = new Thickness(0, 0, 12, 0) };
                pair.Item2.Height = 36;
                pair.Item2.Width = PulseGauge.BarWidth;
                column.Children.Add(pair.Item2);
                column.Children.Add(new TextBlock { Text = pair.Item1, FontSize = 10, HorizontalAlignment = HorizontalAlignment.Center });
                gauges.Children.Add(column);
            }
            var open = new TextBlock();
            var link = new Hyperlink(new Run("Open the pulse window"));
            link.Click += (s, e) => OpenWindowRequested?.Invoke();
            open.Inlines.Add(link);
            open.Margin = new Thickness(8, 0, 8, 2);
            var panel = new DockPanel();
            // The gauges are docked left, so the right-hand stack, added last, fills the remaining
            // width.
            DockPanel.SetDock(gauges, Dock.Left);
            panel.Children.Add(gauges);
            var right = new StackPanel();
            right.Children.Add(_words);
            right.Children.Add(_recent);
            right.Children.Add(_status);
            right.Children.Add(open);
            panel.Children.Add(right);
            // The scroll viewer lets the content scroll when the strip is clamped shorter than its
            // content.
            Content = new ScrollViewer { Content = panel, VerticalScrollBarVisibility = ScrollBarVisibility.Auto };
            _words.SetResourceReference(TextBlock.ForegroundProperty, "TextBrush");
            _status.SetResourceReference(TextBlock.ForegroundProperty, "TextMutedBrush");
        }

        /// <summary>A height the strip can take, between its smallest and largest.</summary>
        public static double ClampHeight(double height)
        {
            // A NaN or infinite height falls back to 140. Any other height is clamped: 40 becomes
            // 72, 500 becomes 320, and 200 stays 200.
            if (double.IsNaN(height) || double.IsInfinity(height)) return 140d;
            return Math.Max(SmallestHeight, Math.Min(LargestHeight, height));
        }

        /// <summary>Shows a pulse reading; null clears the strip.</summary>
        public void Show(PulseSnapshot snapshot)
        {
            // A null snapshot resets each gauge to the default PulseState.
            _day.State = snapshot == null ? default(PulseState) : snapshot.Day;
            _last15.State = snapshot == null ? default(PulseState) : snapshot.Last15;
            _last5.State = snapshot == null ? default(PulseState) : snapshot.Last5;
            // The coaching words are read from the 15-minute window only.
            _words.Text = snapshot == null ? "" : PulseRules.Coach(snapshot.Last15);
            // A delayed snapshot gets a prefix on its status, e.g. "Delayed · " followed by the
            // Status text. A null Status adds nothing.
            _status.Text = snapshot == null ? "" : (snapshot.Delayed ? "Delayed · " : "") + (snapshot.Status ?? "");
            // The links are cleared on every call, before the null check, so a null snapshot or a
            // missing Recent list leaves none behind.
            _recent.Children.Clear();
            if (snapshot == null || snapshot.Recent == null) return;
            foreach (PulseSymbol symbol in snapshot.Recent)
            {
                PulseSymbol picked = symbol;
                var text = new TextBlock { Margin = new Thickness(0, 0, 8, 0) };
                // The arrow marks a new high (▲) or low (▼). The tooltip gives the time in 24-hour
                // form, and the click reports this symbol and its high/low flag.
                var link = new Hyperlink(new Run(picked.Symbol + (picked.IsHigh ? " ▲" : " ▼")))
                {
                    ToolTip = (picked.IsHigh ? "New high at " : "New low at ") + picked.Time.ToString("HH:mm", CultureInfo.CurrentCulture)
                };
                link.SetResourceReference(TextElement.ForegroundProperty, picked.IsHigh ? "GainBrush" : "LossBrush");
                link.Click += (s, e) => SymbolActivated?.Invoke(picked.Symbol, picked.IsHigh);
                text.Inlines.Add(link);
                _recent.Children.Add(text);
            }
        }
    }
}
