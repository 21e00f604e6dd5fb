using System;
using System.Globalization;
using System.Windows;
using System.Windows.Media;

namespace CyleNia.TIProGUI.HollyV2
{
    /// <summary>The tile's New-Highs-vs-Lows gauge: a slim vertical bar split into two solid segments,
    /// NEG (loss) from the top and POS (gain) below, in a rounded track with a faint highlight and a
    /// border, with both percentages labelled above and below the bar. Without data only the empty
    /// track and dashes are drawn.</summary>
    public sealed class PulseGauge : FrameworkElement
    {
        public static readonly DependencyProperty StateProperty = DependencyProperty.Register(
            "State", typeof(PulseState), typeof(PulseGauge),
            new FrameworkPropertyMetadata(default(PulseState), FrameworkPropertyMetadataOptions.AffectsRender));

        public PulseState State
        {
            get { return (PulseState)GetValue(StateProperty); }
            set { SetValue(StateProperty, value); }
        }

        /// <summary>The width of the bar in DIPs.</summary>
        public const double BarWidth = 25;

        protected override void OnRender(DrawingContext dc)
        {
            double w = ActualWidth;
            double h = ActualHeight;
            // Too small to hold both labels and a bar, so nothing is drawn.
            if (w < 20 || h < 40)
                return;
            Brush loss = Res("LossBrush", Brushes.IndianRed);
            Brush gain = Res("GainBrush", Brushes.SeaGreen);
            Brush muted = Res("TextMutedBrush", Brushes.Gray);
            Brush track = Res("InsetBrush", Brushes.Black);
            Brush line = Res("LineBrush", Brushes.Gray);
            double dpi = VisualTreeHelper.GetDpi(this).PixelsPerDip;
            PulseState state = State;
            double labelHeight = 13; // a label line, with 2 DIPs between it and the bar
            double top = labelHeight + 2;
            double bottom = h - labelHeight - 2;
            // The bar keeps at least 10 DIPs of height, even if it then overlaps the labels.
            double H = Math.Max(10, bottom - top);
            double barLeft = Math.Round((w - BarWidth) / 2);
            RectangleGeometry clip = new RectangleGeometry(new Rect(barLeft, top, BarWidth, H), 6, 6);
            dc.DrawGeometry(track, new Pen(line, 1), clip);
            if (state.HasData)
            {
                // Rounded to whole DIPs; e.g. a 100 DIP bar at 37.4% loss gives a 37 DIP top
                // segment.
                double negBottom = Math.Round(H * state.NegPct / 100);
                // Clipping to the rounded track keeps the square segment corners inside it.
                dc.PushClip(clip);
                dc.DrawRectangle(loss, null, new Rect(barLeft, top, BarWidth, negBottom));
                dc.DrawRectangle(gain, null, new Rect(barLeft, top + negBottom, BarWidth, H - negBottom));
                // A faint white highlight near the left edge.
                dc.DrawRectangle(new SolidColorBrush(Color.FromArgb(48, 255, 255, 255)), null, new Rect(barLeft + 3, top, 4, H));
                dc.Pop();
                // The border is drawn again over the fill, since the segments covered the first
                // stroke.
                dc.DrawGeometry(null, new Pen(line, 1), clip);
            }
            string negative = state.HasData ? "NEG " + Math.Round(state.NegPct).ToString("0", CultureInfo.InvariantCulture) + "%" : "NEG —";
            string positive = state.HasData ? "POS " + Math.Round(state.PosPct).ToString("0", CultureInfo.InvariantCulture) + "%" : "POS —";
            Text(dc, negative, state.HasData ? loss : muted, new Point(w / 2, 0), dpi, centered: true, bold: true);
            Text(dc, positive, state.HasData ? gain : muted, new Point(w / 2, h - labelHeight), dpi, centered: true, bold: true);
        }

        private Brush Res(string key, Brush fallback)
        {
            return TryFindResource(key) as Brush ?? fallback;
        }

        private void Text(DrawingContext dc, string text, Brush brush, Point at, double dpi, bool centered = false, bool bold = false)
        {
            FormattedText draw = new FormattedText(text, CultureInfo.InvariantCulture, FlowDirection.LeftToRight,
                new Typeface(new FontFamily("Segoe UI"), FontStyles.Normal,
                    bold ? FontWeights.Bold : FontWeights.SemiBold, FontStretches.Normal),
                9.5 * HollyTheme.Scale(this), brush, dpi);
            dc.DrawText(draw, new Point(centered ? at.X - draw.Width / 2 : at.X, at.Y));
        }
    }
}
