/*
 * Draws each slice of a profile as a bar for its average trade, green above a middle axis or red
 * below it, scaled so the largest one fills half the plot height. A recommended band can be drawn
 * behind the bars, and a selected range is outlined, with the bars outside it faded. Mouse moves
 * track the slice under the pointer for a tooltip. A left press anchors a drag selection and
 * captures the mouse, and the release raises SelectionChanged with the inclusive range. Colours
 * and the font are looked up from resources on every render, with fallbacks.
 */
using System;
using System.Globalization;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;

namespace CyleNia.TIProGUI.OddsMakerV2
{
    /// <summary>
    /// What a column's slices pay for trading it, and the span of them a buy rule would keep. Drawn to
    /// the size it is given and clipped to it.
    /// </summary>
    public sealed class OmBucketChart : FrameworkElement
    {
        /// <summary>
        /// The bottom pad leaves room for the value labels, which are drawn 4 px below the plot.
        /// </summary>
        private const double PadTop = 6, PadBottom = 18;

        private OmFilterProfile _profile;
        /// <summary>
        /// A value of -1 means no slice is hovered or being dragged from.
        /// </summary>
        private int _hover = -1;
        private int _dragFrom = -1;

        public OmBucketChart()
        {
            Height = 120;
            ClipToBounds = true;
            Focusable = false;
            Cursor = Cursors.Hand;
        }

        public OmFilterProfile Profile
        {
            get { return _profile; }
            set
            {
                _profile = value;
                // The hover is cleared so an index into the old slices is not used against the new
                // ones when the chart next renders.
                _hover = -1;
                InvalidateVisual();
            }
        }

        /// <summary>
        /// What the coach found, drawn as its own band behind what has been chosen by hand, so the two can
        /// be told apart at the same time.
        /// </summary>
        public int RecommendedFrom
        { get; set; } = -1;
        public int RecommendedTo
        { get; set; } = -1;

        /// <summary>
        /// The range is inclusive at both ends, and -1 means nothing is selected.
        /// </summary>
        public int SelectedFrom { get; private set; } = -1;
        public int SelectedTo { get; private set; } = -1;

        public event Action<int, int> SelectionChanged;

        /// <summary>
        /// This sets the range from code, redraws, and does not raise SelectionChanged.
        /// </summary>
        public void Select(int from, int to)
        {
            SelectedFrom = from;
            SelectedTo = to;
            InvalidateVisual();
        }

        private double BarWidth
        {
            get { return _profile == null || _profile.Buckets.Count == 0 ? 0 : ActualWidth / _profile.Buckets.Count; }
        }

        private int BucketAt(double x)
        {
            if (_profile == null || _profile.Buckets.Count == 0)
                return -1;
            // Each slice gets an equal width, whatever its value span. For example, at 300 px with
            // 10 slices each is 30 px wide, so x = 95 gives slice 3, and points beyond either edge
            // clamp to 0 or 9.
            return System.Math.Max(0, System.Math.Min(_profile.Buckets.Count - 1, (int)(x / BarWidth)));
        }

        private Color C(string key, Color fallback)
        {
            var brush = TryFindResource(key) as SolidColorBrush;
            return brush != null ? brush.Color : fallback;
        }

        private static SolidColorBrush B(Color c, byte a = 255)
        {
            var b = new SolidColorBrush(Color.FromArgb(a, c.R, c.G, c.B));
            // A frozen brush cannot change, so WPF can share it across draws without tracking
            // changes.
            b.Freeze();
            return b;
        }

        protected override void OnRender(DrawingContext dc)
        {
            // The transparent fill makes the whole area respond to the mouse, including the gaps
            // between bars.
            dc.DrawRectangle(Brushes.Transparent, null, new Rect(0, 0, ActualWidth, ActualHeight));
            if (_profile == null || _profile.Buckets.Count == 0 || ActualWidth < 20)
                return;

            Color green = C("GainBrush", Colors.SeaGreen), red = C("LossBrush", Colors.IndianRed);
            Color accent = C("AccentBrush", Colors.DeepSkyBlue), muted = C("TextMutedBrush", Colors.Gray),
                  line = C("LineBrush", Colors.DimGray);
            double dip = VisualTreeHelper.GetDpi(this).PixelsPerDip;
            Typeface typeface = new Typeface((TryFindResource("AppFontFamily") as FontFamily) ?? new FontFamily("Segoe UI"),
                FontStyles.Normal, FontWeights.Normal, FontStretches.Normal);
            Func<string, Color, FormattedText> T = (s, c) => new FormattedText(s, CultureInfo.CurrentCulture,
                FlowDirection.LeftToRight, typeface, 10, B(c), dip);

            int n = _profile.Buckets.Count;
            double slot = BarWidth, top = PadTop, bottom = ActualHeight - PadBottom;
            double scale = 0;
            foreach (var b in _profile.Buckets) scale = System.Math.Max(scale, System.Math.Abs(b.Each));
            // When every slice averages zero, a scale of 1 avoids dividing by zero.
            if (scale <= 0) scale = 1;
            // For example, at the default height of 120 the plot runs from 6 to 102, so the axis
            // sits at 54. If the largest average is 2.40, then unit is 48 / 2.40 = 20 px per
            // dollar, and a slice averaging -1.20 draws 24 px below the axis.
            double axis = top + (bottom - top) / 2, unit = (bottom - top) / 2 / scale;

            if (RecommendedFrom >= 0)
                dc.DrawRoundedRectangle(B(accent, 34), null, new Rect(RecommendedFrom * slot, top - 4,
                    (RecommendedTo - RecommendedFrom + 1) * slot, bottom - top + 8), 5, 5);
            dc.DrawLine(new Pen(B(line, 200), 1), new Point(0, axis), new Point(ActualWidth, axis));

            for (int i = 0; i < n; i++)
            {
                var b = _profile.Buckets[i];
                // A floor of 1.5 px keeps a slice averaging zero visible. Since zero counts as a
                // gain, that slice is drawn green above the axis.
                double extent = System.Math.Max(1.5, System.Math.Abs(b.Each) * unit);
                // With no selection, no bar is faded.
                bool inside = SelectedFrom >= 0 && i >= SelectedFrom && i <= SelectedTo, cut = SelectedFrom >= 0 && !inside;
                Color c = b.Each >= 0 ? green : red;
                // Each bar fills the middle 64% of its slot, leaving 18% on each side.
                Rect bar = b.Each >= 0 ? new Rect(i * slot + slot * 0.18, axis - extent, slot * 0.64, extent)
                    : new Rect(i * slot + slot * 0.18, axis, slot * 0.64, extent);
                if (!cut)
                    dc.DrawRoundedRectangle(B(c, 50), null, new Rect(bar.X - 2, bar.Y - 2, bar.Width + 4, bar.Height + 4), 4, 4);
                // Alpha is 70 for a faded bar, 255 for the hovered bar, and 220 for the rest.
                dc.DrawRoundedRectangle(B(c, cut ? (byte)70 : (i == _hover ? (byte)255 : (byte)220)), null, bar, 3, 3);
            }
            if (SelectedFrom >= 0)
                dc.DrawRoundedRectangle(null, new Pen(B(accent), 1.6), new Rect(SelectedFrom * slot + 1, top - 3,
                    (SelectedTo - SelectedFrom + 1) * slot - 2, bottom - top + 6), 5, 5);

            // The ends and the middle only, rather than a bound per bar: the slices may not be equal,
            // and labelling every one of them would be mostly noise.
            FormattedText lo = T(OmExplore.Short(_profile.Buckets[0].Min), muted),
                mid = T(OmExplore.Short(_profile.Buckets[n / 2].Min), muted),
                hi = T(OmExplore.Short(_profile.Buckets[n - 1].Max), muted);
            // Only the first slice's low bound, the middle slice's low bound and the last slice's
            // high bound are labelled. With 10 slices, the middle one is slice 5.
            dc.DrawText(lo, new Point(2, bottom + 4));
            dc.DrawText(mid, new Point(ActualWidth / 2 - mid.Width / 2, bottom + 4));
            dc.DrawText(hi, new Point(ActualWidth - hi.Width - 2, bottom + 4));

            if (_hover < 0)
                return;
            var h = _profile.Buckets[_hover];
            FormattedText note = T(OmExplore.Short(h.Min) + "–" + OmExplore.Short(h.Max) + ":  " +
                (h.Each >= 0 ? "+" : "-") + "$" + System.Math.Abs(h.Each).ToString("0.00", CultureInfo.CurrentCulture) +
                " a trade · " + h.Trades.ToString() + " trades · PF " + OmCoach.Pf(h.Pf), C("TextBrush", Colors.White));
            // The tooltip is centred over the hovered slot but kept between 2 px from the left and
            // 10 px inside the right edge.
            double x = System.Math.Max(2, System.Math.Min(ActualWidth - note.Width - 10, _hover * slot + slot / 2 - note.Width / 2));
            dc.DrawRoundedRectangle(B(C("SurfaceBrush", Colors.Black), 235), new Pen(B(line), 1),
                new Rect(x - 4, 0, note.Width + 8, note.Height + 4), 4, 4);
            dc.DrawText(note, new Point(x, 2));
        }

        protected override void OnMouseMove(MouseEventArgs e)
        {
            base.OnMouseMove(e);
            int hover = BucketAt(e.GetPosition(this).X);
            if (hover != _hover)
            {
                _hover = hover;
                InvalidateVisual();
            }
            // The range is ordered with min and max, so dragging leftward works too. A press on
            // slice 6 dragged to slice 2 selects 2 through 6.
            if (_dragFrom >= 0 && e.LeftButton == MouseButtonState.Pressed && hover >= 0)
            {
                SelectedFrom = System.Math.Min(_dragFrom, hover);
                SelectedTo = System.Math.Max(_dragFrom, hover);
                InvalidateVisual();
            }
        }

        protected override void OnMouseLeave(MouseEventArgs e)
        {
            base.OnMouseLeave(e);
            _hover = -1;
            InvalidateVisual();
        }

        protected override void OnMouseLeftButtonDown(MouseButtonEventArgs e)
        {
            base.OnMouseLeftButtonDown(e);
            // BucketAt returns -1 when there is no profile, which leaves the selection untouched.
            _dragFrom = BucketAt(e.GetPosition(this).X);
            if (_dragFrom < 0)
                return;
            // A press without a drag selects just the one slice.
            SelectedFrom = SelectedTo = _dragFrom;
            // Capturing the mouse keeps move and release events coming while the pointer is
            // outside the chart.
            CaptureMouse();
            InvalidateVisual();
            e.Handled = true;
        }

        protected override void OnMouseLeftButtonUp(MouseButtonEventArgs e)
        {
            base.OnMouseLeftButtonUp(e);
            // A release with no press on this chart must not raise the event.
            if (_dragFrom < 0)
                return;
            _dragFrom = -1;
            ReleaseMouseCapture();
            // Listeners hear once per drag, at its end, not on every move.
            SelectionChanged?.Invoke(SelectedFrom, SelectedTo);
        }
    }
}
