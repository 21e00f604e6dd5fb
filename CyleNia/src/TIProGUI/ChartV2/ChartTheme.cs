/*
 * Builds the chart's colour and font palette. From reads the fonts, font scale and base brushes
 * from the owner's resources, using built-in ARGB values for any brush that is missing. It then
 * calls Finish, which derives the translucent session bands, label inks, volume fills and frozen
 * pens from those base colours and the background's brightness. WithChartColors overlays a chart's
 * saved colours onto the same instance and calls Finish again, so the derived members follow the
 * overrides. Format and FormatAppBold build scaled text, and the static helpers convert, measure
 * and freeze colours.
 */
using System.Windows;
using System.Windows.Media;

namespace CyleNia.TIProGUI.ChartV2
{
    /// <summary>
    /// Chart palette resolved once from the app's theme resources, with frozen
    /// pens and brushes.
    /// </summary>
    public sealed class ChartTheme
    {
        /// <summary>
        /// Base brushes come from resources or their fallbacks in From and may be replaced by
        /// WithChartColors.
        /// </summary>
        public Brush Bg, Text, TextMuted, TextDim, Grid, Line, Up, Down, Accent;
        /// <summary>
        /// These are overwritten by every Finish call, so setting them directly is lost on the next
        /// recolour.
        /// </summary>
        public Brush SessionShade, PreMarket, PostMarket, VolumeUp, VolumeDown;
        public Brush LabelBg, LastPrice;
        /// <summary>
        /// Every pen is built frozen in Finish from the brushes above.
        /// </summary>
        public Pen GridPen, LinePen, UpWickPen, DownWickPen, CrosshairPen, DayPen;
        public Brush PreInk, PostInk;
        public Pen SessionMarkPen;
        /// <summary>
        /// Set in Finish when the background's luminance is above 0.5.
        /// </summary>
        public bool IsLight;
        /// <summary>
        /// Default faces, kept when the owner defines no matching font resource.
        /// </summary>
        public Typeface Face = new Typeface(
            new FontFamily("Segoe UI"), FontStyles.Normal,
            FontWeights.Normal, FontStretches.Normal);
        public Typeface BoldFace = new Typeface(
            new FontFamily("Segoe UI"), FontStyles.Normal,
            FontWeights.SemiBold, FontStretches.Normal);
        public Typeface AppBoldFace = new Typeface(
            new FontFamily("Segoe UI"), FontStyles.Normal,
            FontWeights.SemiBold, FontStretches.Normal);
        /// <summary>
        /// Base size, multiplied by FontScale whenever a caller passes no explicit size.
        /// </summary>
        public double FontSize = 11;
        /// <summary>User-configurable, multiplied into every chart font.</summary>
        public double FontScale = 1;

        public static ChartTheme From(FrameworkElement owner)
        {
            ChartTheme t = new ChartTheme();
            // The number font falls back to the app font; when neither exists, the default faces
            // stay.
            FontFamily numberFont = owner.TryFindResource("NumberFontFamily") as FontFamily
                ?? owner.TryFindResource("AppFontFamily") as FontFamily;
            if (numberFont != null)
            {
                t.Face = new Typeface(numberFont, FontStyles.Normal,
                    FontWeights.Normal, FontStretches.Normal);
                t.BoldFace = new Typeface(numberFont, FontStyles.Normal,
                    FontWeights.SemiBold, FontStretches.Normal);
            }
            FontFamily appFont = owner.TryFindResource("AppFontFamily") as FontFamily;
            if (appFont != null)
            {
                t.AppBoldFace = new Typeface(appFont, FontStyles.Normal,
                    FontWeights.SemiBold, FontStretches.Normal);
            }
            // A missing or non-double resource becomes -1, and any value outside 0.4..6 is
            // ignored, leaving the scale at 1.
            double scale = owner.TryFindResource("AppFontScale") is double s ? s : -1;
            if (scale >= 0.4 && scale <= 6)
                t.FontScale = scale;
            // Fallbacks are 0xAARRGGBB; e.g. 0x2AFFFFFF for the grid is white at alpha 42.
            t.Bg = Find(owner, "BgBrush", 0xFF05080B);
            t.Text = Find(owner, "TextBrush", 0xFFE8EDF3);
            t.TextMuted = Find(owner, "TextMutedBrush", 0xFF8A97A6);
            t.TextDim = Find(owner, "TextDimBrush", 0xFF5C6B7A);
            t.Grid = Find(owner, "GridLineBrush", 0x2AFFFFFF);
            t.Line = Find(owner, "LineBrush", 0xFF1E2833);
            t.Up = Find(owner, "GainBrush", 0xFF22C55E);
            t.Down = Find(owner, "LossBrush", 0xFFEF4444);
            t.Accent = Find(owner, "AccentBrush", 0xFF4EC9B0);
            t.LabelBg = Find(owner, "ButtonFillBrush", 0xFF18212C);
            t.LastPrice = Find(owner, "LastPriceBrush", 0xFF9CDCFE);
            // Must run after all base brushes are set, since it derives from Text, Bg, Up, Down,
            // Grid, Line and TextMuted.
            t.Finish();
            return t;
        }

        private void Finish()
        {
            // Translucent washes and marks reuse the text colour's RGB, so they contrast with
            // whatever the background is.
            Color mask = ColorOf(Text);
            Color bg = ColorOf(Bg);
            // E.g. the fallback background 0xFF05080B has luminance about 0.03, so the dark-theme
            // values below apply.
            IsLight = Luminance(bg) > 0.5;
            // An alpha of 14 or 18 out of 255 gives only a faint 5 to 7 percent tint.
            SessionShade = Frozen(Color.FromArgb((byte)(IsLight ? 14 : 18), mask.R, mask.G, mask.B));
            // Closed-market bands: warm amber before the open, violet after the
            // close, on both themes. The label inks repeat the hue.
            PreMarket = IsLight ? Frozen(Color.FromArgb(32, 255, 140, 26))
                : Frozen(Color.FromArgb(20, 255, 140, 26));
            PostMarket = IsLight ? Frozen(Color.FromArgb(32, 142, 108, 224))
                : Frozen(Color.FromArgb(22, 180, 151, 245));
            PreInk = IsLight ? Frozen(Color.FromRgb(194, 94, 0))
                : Frozen(Color.FromRgb(255, 154, 60));
            PostInk = IsLight ? Frozen(Color.FromRgb(109, 74, 194))
                : Frozen(Color.FromRgb(180, 151, 245));
            // Session boundary marks: a light dotted line.
            SessionMarkPen = MakePen(Frozen(Color.FromArgb(
                (byte)(IsLight ? 64 : 72), mask.R, mask.G, mask.B)), 1,
                new DashStyle(new double[] { 2, 3 }, 0));
            Color up = ColorOf(Up);
            Color down = ColorOf(Down);
            // Alpha 85 is one third opacity of the gain and loss colours.
            VolumeUp = Frozen(Color.FromArgb(85, up.R, up.G, up.B));
            VolumeDown = Frozen(Color.FromArgb(85, down.R, down.G, down.B));
            GridPen = MakePen(Grid, 1, null);
            DayPen = MakePen(Frozen(Color.FromArgb(
                (byte)(IsLight ? 68 : 74), mask.R, mask.G, mask.B)), 1, null);
            LinePen = MakePen(Line, 1, null);
            UpWickPen = MakePen(Up, 1, null);
            DownWickPen = MakePen(Down, 1, null);
            CrosshairPen = MakePen(TextMuted, 1, new DashStyle(new double[] { 3, 3 }, 0));
        }

        /// <summary>
        /// Overrides the theme backdrop / ink / grid from a chart's saved colors.
        /// Partial by nature (only non-null members change); everything derived in
        /// Finish re-runs so sessions, gridlines and pens match the custom base.
        /// </summary>
        public ChartTheme WithChartColors(CandleStyle style)
        {
            // Changes this instance in place rather than a copy, so every holder of this theme
            // sees the new colours.
            if (style == null || !style.HasChartColors)
                return this;
            // Backdrop first: it decides whether light- or dark-mode derivations
            // (ink, lines) should be re-run after.
            if (style.BackgroundColor != null)
            {
                // An unparsable value keeps the current colour.
                Color c = CandleStyle.Parse(style.BackgroundColor, ColorOf(Bg));
                bool oldLight = IsLight;
                bool nowLight = Luminance(c) > 0.5;
                Bg = Frozen(c);
                // Inks are replaced only when the new backdrop crosses the 0.5 luminance line;
                // otherwise the existing ones still contrast.
                if (nowLight != oldLight)
                {
                    // The backdrop crossed the light/dark line: re-run the inks the
                    // same way the theme does, so labels and lines stay readable.
                    Text = Frozen(nowLight ? Color.FromRgb(31, 41, 55) : Color.FromRgb(232, 237, 243));
                    TextMuted = Frozen(nowLight ? Color.FromRgb(71, 85, 105) : Color.FromRgb(138, 151, 166));
                    TextDim = Frozen(nowLight ? Color.FromRgb(107, 114, 128) : Color.FromRgb(92, 107, 122));
                    Line = Frozen(nowLight ? Color.FromRgb(203, 210, 219) : Color.FromRgb(30, 40, 51));
                    Grid = Frozen(nowLight ? Color.FromArgb(38, 0, 0, 0) : Color.FromArgb(42, 255, 255, 255));
                    LabelBg = Frozen(nowLight ? Color.FromRgb(229, 233, 239) : Color.FromRgb(24, 33, 44));
                    LastPrice = Frozen(nowLight ? Color.FromRgb(3, 105, 161) : Color.FromRgb(156, 220, 254));
                }
            }
            // Grid and text overrides come after the backdrop, so they win over the re-derived
            // inks.
            if (style.GridColor != null)
            {
                Color c = CandleStyle.Parse(style.GridColor, ColorOf(Grid));
                // The user's grid colour is forced to alpha 153 (60 percent), whatever alpha it
                // had.
                Grid = Frozen(Color.FromArgb(153, c.R, c.G, c.B));
            }
            if (style.TextColor != null)
            {
                Color c = CandleStyle.Parse(style.TextColor, ColorOf(Text));
                Text = Frozen(c);
                // Muted and dim text are the custom colour at 80 and 60 percent opacity.
                TextMuted = Frozen(Color.FromArgb(204, c.R, c.G, c.B));
                TextDim = Frozen(Color.FromArgb(153, c.R, c.G, c.B));
            }
            // Rebuilds the session bands, pens and volume fills from the updated base colours.
            Finish();
            return this;
        }

        /// <summary>
        /// Shared frozen inks returned by InkOn.
        /// </summary>
        private static readonly Brush DarkInk = Frozen(Color.FromRgb(11, 18, 32));
        private static readonly Brush LightInk = Frozen(Colors.White);

        /// <summary>
        /// A size of 0 or less means FontSize; either way the size is multiplied by FontScale, and
        /// dpi is passed as the pixels-per-DIP argument.
        /// </summary>
        public FormattedText Format(string text, Brush brush, bool bold, double dpi,
            double size = 0)
        {
            return new FormattedText(text, System.Globalization.CultureInfo.InvariantCulture,
                FlowDirection.LeftToRight, bold ? BoldFace : Face,
                (size > 0 ? size : FontSize) * FontScale, brush, null,
                TextFormattingMode.Display, dpi);
        }

        /// <summary>
        /// A button label: always bold in the app font, so overlay buttons match
        /// the terminal's own controls instead of the candlestick number font.
        /// </summary>
        public FormattedText FormatAppBold(string text, Brush brush, double dpi,
            double size = 0)
        {
            return new FormattedText(text, System.Globalization.CultureInfo.InvariantCulture,
                FlowDirection.LeftToRight, AppBoldFace,
                (size > 0 ? size : FontSize) * FontScale, brush, null,
                TextFormattingMode.Display, dpi);
        }

        public static Color ColorOf(Brush brush)
        {
            // Any brush that is not a SolidColorBrush, or null, reads as Gray.
            return (brush as SolidColorBrush)?.Color ?? Colors.Gray;
        }

        /// <summary>
        /// Freezing makes the pen immutable, so it can be shared and reused without change
        /// notifications.
        /// </summary>
        public static Pen MakePen(Brush brush, double width, DashStyle dash = null)
        {
            Pen p = new Pen(brush, width);
            if (dash != null) p.DashStyle = dash;
            p.Freeze();
            return p;
        }

        public static Brush InkOn(Brush fill)
        {
            // Readable ink for selected/tinted controls: dark on light fills.
            return Luminance(ColorOf(fill)) > 0.5 ? DarkInk : LightInk;
        }

        /// <summary>
        /// Weighted sum of the raw 0..255 channels scaled to 0..1 using Rec. 709 luma weights;
        /// white gives 1, and pure green gives 0.7152.
        /// </summary>
        public static double Luminance(Color c)
        {
            return (0.2126 * c.R + 0.7152 * c.G + 0.0722 * c.B) / 255.0;
        }

        /// <summary>
        /// A resource that is missing or is not a Brush is replaced by the unpacked fallback,
        /// taking the bytes as alpha, red, green, blue from high to low.
        /// </summary>
        private static Brush Find(FrameworkElement owner, string key, uint fallback)
        {
            return owner.TryFindResource(key) as Brush
                ?? Frozen(Color.FromArgb((byte)(fallback >> 24), (byte)(fallback >> 16),
                    (byte)(fallback >> 8), (byte)fallback));
        }

        /// <summary>
        /// A frozen brush cannot be modified and can be shared across the palette and pens.
        /// </summary>
        public static Brush Frozen(Color c)
        {
            SolidColorBrush brush = new SolidColorBrush(c);
            brush.Freeze();
            return brush;
        }
    }
}
