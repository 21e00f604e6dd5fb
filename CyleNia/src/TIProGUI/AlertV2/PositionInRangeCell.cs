/*
 * Draws one grid cell showing where a value sits in its range, from the Text property, in one of
 * two looks. Classic fills a white tube outward from its centre in green or red under a shaded
 * overlay. Modern draws a thin track, a faint fill from the middle to a marker line, stubs when
 * the value lies past either end, and the text centred over it with a halo. Every property
 * re-renders on change, and Text and Appearance also rebuild the tooltip. Frozen brushes and pens
 * are shared through static caches keyed by colour.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Windows;
using System.Windows.Documents;
using System.Windows.Media;

namespace CyleNia.TIProGUI.AlertV2
{
    public sealed class PositionInRangeCell : FrameworkElement
    {
        /// <summary>
        /// The default is the empty string. A change re-renders the cell and rebuilds the tooltip
        /// through the callback.
        /// </summary>
        public static readonly DependencyProperty TextProperty =
            DependencyProperty.Register("Text", typeof(string), typeof(PositionInRangeCell),
                new FrameworkPropertyMetadata("",
                    FrameworkPropertyMetadataOptions.AffectsRender,
                    delegate(DependencyObject d, DependencyPropertyChangedEventArgs e) { ((PositionInRangeCell)d).UpdateToolTip(); }));

        /// <summary>
        /// Modern is the default look, and switching looks also changes the tooltip wording.
        /// </summary>
        public static readonly DependencyProperty AppearanceProperty =
            DependencyProperty.Register("Appearance", typeof(PositionRangeStyle), typeof(PositionInRangeCell),
                new FrameworkPropertyMetadata(PositionRangeStyle.Modern,
                    FrameworkPropertyMetadataOptions.AffectsRender,
                    delegate(DependencyObject d, DependencyPropertyChangedEventArgs e) { ((PositionInRangeCell)d).UpdateToolTip(); }));

        /// <summary>
        /// These brush defaults apply until the constructor's resource references supply the theme
        /// brushes.
        /// </summary>
        public static readonly DependencyProperty GainProperty =
            DependencyProperty.Register("Gain", typeof(Brush), typeof(PositionInRangeCell),
                new FrameworkPropertyMetadata(Brushes.LimeGreen, FrameworkPropertyMetadataOptions.AffectsRender));

        public static readonly DependencyProperty LossProperty =
            DependencyProperty.Register("Loss", typeof(Brush), typeof(PositionInRangeCell),
                new FrameworkPropertyMetadata(Brushes.Red, FrameworkPropertyMetadataOptions.AffectsRender));

        public static readonly DependencyProperty NeutralProperty =
            DependencyProperty.Register("Neutral", typeof(Brush), typeof(PositionInRangeCell),
                new FrameworkPropertyMetadata(Brushes.Gray, FrameworkPropertyMetadataOptions.AffectsRender));

        public static readonly DependencyProperty TrackProperty =
            DependencyProperty.Register("Track", typeof(Brush), typeof(PositionInRangeCell),
                new FrameworkPropertyMetadata(Brushes.DimGray, FrameworkPropertyMetadataOptions.AffectsRender));

        public static readonly DependencyProperty HaloProperty =
            DependencyProperty.Register("Halo", typeof(Brush), typeof(PositionInRangeCell),
                new FrameworkPropertyMetadata(Brushes.Black, FrameworkPropertyMetadataOptions.AffectsRender));

        /// <summary>
        /// Read only by Outline, to choose the halo colour; null means the halo takes the Halo
        /// brush.
        /// </summary>
        public static readonly DependencyProperty RowBackgroundProperty =
            DependencyProperty.Register("RowBackground", typeof(Brush), typeof(PositionInRangeCell),
                new FrameworkPropertyMetadata(null, FrameworkPropertyMetadataOptions.AffectsRender));

        /// <summary>
        /// Added as owner with Inherits, so the text colour, font family and size flow down from
        /// ancestors like those of ordinary text.
        /// </summary>
        public static readonly DependencyProperty ForegroundProperty =
            TextElement.ForegroundProperty.AddOwner(typeof(PositionInRangeCell),
                new FrameworkPropertyMetadata(SystemColors.ControlTextBrush,
                    FrameworkPropertyMetadataOptions.AffectsRender | FrameworkPropertyMetadataOptions.Inherits));

        public static readonly DependencyProperty FontFamilyProperty =
            TextElement.FontFamilyProperty.AddOwner(typeof(PositionInRangeCell),
                new FrameworkPropertyMetadata(SystemFonts.MessageFontFamily,
                    FrameworkPropertyMetadataOptions.AffectsRender | FrameworkPropertyMetadataOptions.Inherits));

        public static readonly DependencyProperty FontSizeProperty =
            TextElement.FontSizeProperty.AddOwner(typeof(PositionInRangeCell),
                new FrameworkPropertyMetadata(SystemFonts.MessageFontSize,
                    FrameworkPropertyMetadataOptions.AffectsRender | FrameworkPropertyMetadataOptions.Inherits));

        /// <summary>
        /// MarkerWidth is the marker line's width in device-independent units. Inset keeps the
        /// Modern track clear of both edges. ShadeStrength is both the fraction of alpha kept by
        /// Faint and the point in the cylinder gradient where the clear band ends.
        /// </summary>
        private const double MarkerWidth = 2.5;
        private const double Inset = 6.25;
        private const double ShadeStrength = 0.3;

        /// <summary>
        /// These caches are static, so every cell shares them. Each is locked while it is read or
        /// filled.
        /// </summary>
        private static readonly Dictionary<Color, Brush> Faints = new Dictionary<Color, Brush>();
        private static readonly Dictionary<Color, Brush> ClassicBrushes = new Dictionary<Color, Brush>();
        private static readonly Dictionary<Color, Pen> HaloPens = new Dictionary<Color, Pen>();

        // A tube shade: grey at the top, clear through the middle, darkening toward the base.
        private static readonly Brush Cylinder = BuildCylinder();
        /// <summary>
        /// Frozen, so the single instance can be shared by every cell and used off its creating
        /// thread.
        /// </summary>
        private static Brush BuildCylinder()
        {
            var b = new LinearGradientBrush { StartPoint = new Point(0, 0), EndPoint = new Point(0, 1)
                , GradientStops = {
                    new GradientStop(Color.FromArgb(145, 75, 75, 75), 0),
                    new GradientStop(Color.FromArgb(0, 255, 255, 255), 0.25),
                    new GradientStop(Color.FromArgb(0, 255, 255, 255), ShadeStrength),
                    // The seam is one hair wide.
                    new GradientStop(Color.FromArgb(0, 0, 0, 0), 0.30001),
                    new GradientStop(Color.FromArgb(145, 0, 0, 0), 1) } };
            b.Freeze();
            return b;
        }

        public PositionInRangeCell()
        {
            // SnapsToDevicePixels, together with the rounded coordinates used when drawing, keeps
            // the track and marker edges crisp.
            HorizontalAlignment = HorizontalAlignment.Stretch;
            VerticalAlignment = VerticalAlignment.Center;
            SnapsToDevicePixels = true;
            // Take the palette, so the bar follows the switch between the dark and light themes
            // instead of rendering with a colour it was born with.
            SetResourceReference(GainProperty, "GainBrush");
            SetResourceReference(LossProperty, "LossBrush");
            SetResourceReference(NeutralProperty, "TextMutedBrush");
            SetResourceReference(TrackProperty, "LineHoverBrush");
            SetResourceReference(HaloProperty, "SurfaceBrush");
        }

        public string Text
        {
            get { return (string)GetValue(TextProperty); }
            set { SetValue(TextProperty, value); }
        }

        public PositionRangeStyle Appearance
        {
            get { return (PositionRangeStyle)GetValue(AppearanceProperty); }
            set { SetValue(AppearanceProperty, value); }
        }

        public Brush Gain { get { return (Brush)GetValue(GainProperty); } set { SetValue(GainProperty, value); } }
        public Brush Loss { get { return (Brush)GetValue(LossProperty); } set { SetValue(LossProperty, value); } }
        public Brush Neutral { get { return (Brush)GetValue(NeutralProperty); } set { SetValue(NeutralProperty, value); } }
        public Brush Track { get { return (Brush)GetValue(TrackProperty); } set { SetValue(TrackProperty, value); } }
        public Brush Halo { get { return (Brush)GetValue(HaloProperty); } set { SetValue(HaloProperty, value); } }
        public Brush RowBackground { get { return (Brush)GetValue(RowBackgroundProperty); } set { SetValue(RowBackgroundProperty, value); } }
        public Brush Foreground { get { return (Brush)GetValue(ForegroundProperty); } set { SetValue(ForegroundProperty, value); } }
        public FontFamily FontFamily { get { return (FontFamily)GetValue(FontFamilyProperty); } set { SetValue(FontFamilyProperty, value); } }
        public double FontSize { get { return (double)GetValue(FontSizeProperty); } set { SetValue(FontSizeProperty, value); } }

        /// <summary>
        /// Blank or whitespace text removes the tooltip. Otherwise Classic shows the trimmed text
        /// alone, while Modern explains it: " 42 " becomes "Position in range: 42  (0 = the low of
        /// the range, 100 = the high)".
        /// </summary>
        private void UpdateToolTip()
        {
            string t = Text;
            if (string.IsNullOrWhiteSpace(t))
            {
                ToolTip = null;
                return;
            }
            ToolTip = Appearance == PositionRangeStyle.Classic
                ? t.Trim()
                : "Position in range: " + t.Trim()
                    + "  (0 = the low of the range, 100 = the high)";
        }

        /// <summary>
        /// Unbounded width asks for 80, and unbounded height asks for 22. A finite height is
        /// clamped to 16–26, so 40 gives 26, and 10 still asks for 16.
        /// </summary>
        protected override Size MeasureOverride(Size available)
        {
            double w = double.IsInfinity(available.Width) ? 80 : available.Width;
            double h = double.IsInfinity(available.Height) ? 22 : Math.Max(16, Math.Min(available.Height, 26));
            return new Size(w, h);
        }

        /// <summary>
        /// The key is the colour passed in, and the stored brush gets the given alpha in place of
        /// that colour's own alpha. The first alpha stored for a key is therefore the one later
        /// callers get.
        /// </summary>
        private static Brush Cached(Dictionary<Color, Brush> cache, Color color, byte alpha)
        {
            lock (cache)
            {
                Brush brush;
                if (!cache.TryGetValue(color, out brush))
                {
                    brush = new SolidColorBrush(Color.FromArgb(alpha, color.R, color.G, color.B));
                    brush.Freeze();
                    cache[color] = brush;
                }
                return brush;
            }
        }

        /// <summary>
        /// A solid brush comes back with the same RGB at 30% of its alpha, for example 200 becomes
        /// 60. Any other brush is returned unchanged, so its fill is drawn at full strength.
        /// </summary>
        private static Brush Faint(Brush source)
        {
            var solid = source as SolidColorBrush;
            if (solid != null)
                return Cached(Faints, solid.Color, (byte)Math.Round(solid.Color.A * ShadeStrength));
            return source;
        }

        /// <summary>
        /// Any zone other than High or Low falls to Neutral.
        /// </summary>
        private Brush ZoneBrush(RangeZone zone)
        {
            switch (zone)
            {
                case RangeZone.High: return Gain;
                case RangeZone.Low: return Loss;
                default: return Neutral;
            }
        }

        protected override void OnRender(DrawingContext dc)
        {
            // This return also skips the transparent hit rectangle, so a cell this small does not
            // take clicks.
            double w = ActualWidth, h = ActualHeight;
            // Left blank rather than crushed in a narrow column.
            if (w < 30 || h < 8) return;

            // The whole cell is hit-testable, so a click anywhere lands on the cell.
            dc.DrawRectangle(Brushes.Transparent, null, new Rect(0, 0, w, h));

            // The parsed value may be null. Each renderer then asks its helper for a bar or mark
            // and checks HasValue before drawing it.
            double? value = PositionInRange.Parse(Text);
            if (Appearance == PositionRangeStyle.Classic)
                RenderClassic(dc, w, h, value);
            else
                RenderModern(dc, w, h, value);
        }

        // The original strip: a white tube with the colour flooded from its centre,
        // green toward the high end and red toward the low.
        private void RenderClassic(DrawingContext dc, double w, double h, double? value)
        {
            // With no value, the tube is not drawn either, and the cell stays empty.
            ClassicBar bar = PositionInRange.Classic(value);
            if (!bar.HasValue) return;

            // The tube is the track here: white.
            Rect tube = new Rect(0, 1, w, h - 2);
            dc.DrawRectangle(Brushes.White, null, tube);

            // The flood runs from the centre outward, or fills the tube when solid.
            if (bar.Side != RangeSide.Middle)
            {
                // With w = 100 and Fraction 0.3, extent = round(0.3 * 50) = 15: High floods from x
                // 50 to 65 and Low from 35 to 50. A fraction of 0.001 rounds to 0 and is lifted to
                // 1.
                double mid = Math.Round(w / 2);
                Rect flood;
                if (bar.Solid)
                {
                    flood = tube;
                }
                else
                {
                    // At least one pixel, however small the fraction.
                    double extent = Math.Max(1, Math.Round(bar.Fraction * (w / 2)));
                    flood = bar.Side == RangeSide.High
                        ? new Rect(mid, 1, extent, h - 2)
                        : new Rect(mid - extent, 1, extent, h - 2);
                }
                // These colours are fixed, so Classic ignores the themed Gain and Loss brushes.
                // The key passed to Cached already carries bar.Alpha, so each alpha gets its own
                // brush.
                Color c = bar.Side == RangeSide.High ? Colors.LimeGreen : Colors.Red;
                dc.DrawRectangle(Cached(ClassicBrushes, Color.FromArgb(bar.Alpha, c.R, c.G, c.B), bar.Alpha), null, flood);
            }

            // The cylinder shade over the whole tube.
            dc.DrawRectangle(Cylinder, null, tube);
        }

        // Track, the line, and for a distant value the stub beyond the end.
        private void RenderModern(DrawingContext dc, double w, double h, double? value)
        {
            RangeMark mark = PositionInRange.Mark(value);

            // The centre points are rounded to whole pixels so the track and fill land on pixel
            // boundaries.
            double mid = Math.Round(w / 2);
            double cy = Math.Round(h / 2);
            double left = Inset, right = w - Inset;

            // The whole run is resting track; the mark is drawn over it.
            dc.DrawRectangle(Track, null, new Rect(left, cy - 1, right - left, 2));

            if (mark.HasValue)
            {
                Brush zone = ZoneBrush(mark.Zone);
                // With w = 100: left 6.25, right 93.75, Position 0.75 gives round(6.25 + 65.625) =
                // 72. Mid is 50, so the faint fill spans 50 to 72. The symmetric inset makes the
                // cell middle equal the track middle.
                double at = Math.Round(left + mark.Position * (right - left));
                // A faint fill runs from the middle to the mark.
                double from = Math.Min(mid, at);
                double extent = Math.Abs(at - mid);
                // A mark at the middle leaves less than a pixel of fill, so none is drawn.
                if (extent >= 1)
                    dc.DrawRectangle(Faint(zone), null,
                        new Rect(from, cy - 1.5, extent, 3));

                // The line, sized off the cell but capped.
                double tall = Math.Min(h * 0.7, 20);
                // A corner radius of half the width rounds both ends of the line fully. At the
                // measured heights 16–26, tall is 11.2–18.2, so the cap of 20 only matters in a
                // taller cell.
                dc.DrawRoundedRectangle(zone, null,
                    new Rect(at - MarkerWidth / 2, cy - tall / 2, MarkerWidth, tall),
                    MarkerWidth / 2, MarkerWidth / 2);

                // A mark past either end gets a short stub beside the line.
                double stub = Math.Max(4, tall * 0.5);
                // Stubs are 1.5 wide and sit 2 units clear of the marker's outer edge. Their
                // height is half the line's, but never under 4: tall 15.4 gives 7.7.
                if (mark.BeyondHigh)
                    dc.DrawRectangle(zone, null,
                        new Rect(at + MarkerWidth / 2 + 2, cy - stub / 2, 1.5, stub));
                if (mark.BeyondLow)
                    dc.DrawRectangle(zone, null,
                        new Rect(at - MarkerWidth / 2 - 2 - 1.5, cy - stub / 2, 1.5, stub));
            }

            if (!string.IsNullOrWhiteSpace(Text))
            {
                // FlowDirection and the DPI's PixelsPerDip keep the text laid out and scaled like
                // other text on this display.
                var ft = new FormattedText(Text.Trim(), CultureInfo.CurrentCulture, FlowDirection,
                    new Typeface(FontFamily, FontStyles.Normal, FontWeights.Normal, FontStretches.Normal),
                    FontSize, Foreground, VisualTreeHelper.GetDpi(this).PixelsPerDip);
                Point at2 = new Point(Math.Round((w - ft.Width) / 2), Math.Round((h - ft.Height) / 2));

                // The glyph outline is stroked first and the text filled over it, so the 3-unit
                // pen shows only as a rim around the letters. A non-solid halo brush yields no
                // pen, and the text is drawn bare.
                Pen halo = HaloPen(Outline());
                if (halo != null)
                    dc.DrawGeometry(null, halo, ft.BuildGeometry(at2));
                dc.DrawText(ft, at2);
            }
        }

        // The halo colour: the row background blended over the panel colour, the row colour
        // itself when it is opaque, and the panel colour when the row has none.
        private Brush Outline()
        {
            var cell = RowBackground as SolidColorBrush;
            if (cell == null || cell.Color.A == 0) return Halo;

            var behind = Halo as SolidColorBrush;
            if (cell.Color.A == 255 || behind == null) return cell;

            double keep = cell.Color.A / 255.0;
            Color panel = behind.Color;
            return new SolidColorBrush(Color.FromArgb(panel.A,
                (byte)Math.Round(cell.Color.R * keep + panel.R * (1 - keep)),
                (byte)Math.Round(cell.Color.G * keep + panel.G * (1 - keep)),
                (byte)Math.Round(cell.Color.B * keep + panel.B * (1 - keep))));
        }

        /// <summary>
        /// Pens are cached by the source colour and drawn at 85% of its alpha. Round joins keep the
        /// 3-unit outline from spiking at the sharp corners of glyphs.
        /// </summary>
        private static Pen HaloPen(Brush source)
        {
            var solid = source as SolidColorBrush;
            if (solid == null) return null;
            lock (HaloPens)
            {
                Pen pen;
                if (!HaloPens.TryGetValue(solid.Color, out pen))
                {
                    pen = new Pen(new SolidColorBrush(Color.FromArgb(
                        (byte)Math.Round(solid.Color.A * 0.85), solid.Color.R, solid.Color.G, solid.Color.B)), 3);
                    pen.LineJoin = PenLineJoin.Round;
                    pen.Freeze();
                    HaloPens[solid.Color] = pen;
                }
                return pen;
            }
        }
    }
}
