using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;
using CyleNia.TIProGUI.ModernTheme;

namespace CyleNia.TIProGUI.ChartV2
{
    /// <summary>The Chart window's title-bar icon: a candlestick glyph, coloured by the chart's
    /// link channel.</summary>
    public static class ChartTitleIcon
    {
        /// <summary>The chart caption glyph for the given link channel, or the unlinked glyph when
        /// `linked` is false.</summary>
        public static System.Drawing.Icon For(string linkChannel, bool linked)
        {
            return LinkGlyphIcon.For("chart", Draw, linkChannel, linked);
        }

        /// <summary>The chart caption glyph in the current theme, drawn against the given dock colour.</summary>
        public static System.Drawing.Icon For(string linkChannel, bool linked, System.Nullable<Color> dockColor)
        {
            return LinkGlyphIcon.For("chart", Draw, linkChannel, linked, ModernThemeService.Current,
                                     dockColor);
        }

        /// <summary>The glyph's unlinked colour.</summary>
        public static Color Unlinked { get { return LinkGlyphIcon.Unlinked; } }

        /// <summary>The glyph colour for a linked channel's colour.</summary>
        public static Color GlyphColor(Color channel) { return LinkGlyphIcon.GlyphColor(channel); }

        /// <summary>The candles, wicks and bodies, in one colour on a transparent ground.</summary>
        public static System.Drawing.Bitmap Draw(Color color, int size)
        {
            // Always 32bpp ARGB so the transparent clear below keeps an alpha channel; a format
            // without alpha would fill the ground with black.
            var image = new Bitmap(size, size, System.Drawing.Imaging.PixelFormat.Format32bppArgb);
            using (var g = Graphics.FromImage(image))
            using (var pen = new Pen(color, Math.Max(1f, size / 16f)))
            using (var fill = new SolidBrush(color))
            {
                g.Clear(Color.Transparent);
                g.SmoothingMode = SmoothingMode.AntiAlias;
                g.PixelOffsetMode = PixelOffsetMode.HighQuality;
                // The candles are laid out on a 16-unit grid scaled to the bitmap, so at size 32
                // one unit is 2 pixels and the pen is 2 pixels wide.
                var unit = size / 16f;
                // Each column is {centre x, wick top, wick bottom, body top, body bottom} in grid
                // units; the middle candle reaches highest, from 1.5 to 11.5.
                foreach (var column in new[] {
                    new[] { 3.5f, 3f, 13f, 5.5f, 10.5f },
                    new[] { 8f, 1.5f, 11.5f, 3.5f, 8.5f },
                    new[] { 12.5f, 4.5f, 14.5f, 7f, 12.5f } })
                {
                    g.DrawLine(pen, column[0] * unit, column[1] * unit, column[0] * unit, column[2] * unit);
                    // The body is 3.2 units wide, centred on the wick (x minus 1.6), with corners
                    // rounded by 0.7 units, and is filled over the wick line.
                    using (var bar = LinkGlyphIcon.Rounded(new RectangleF((column[0] - 1.6f) * unit, column[3] * unit,
                                                            3.2f * unit, (column[4] - column[3]) * unit), .7f * unit))
                    {
                        g.FillPath(fill, bar);
                    }
                }
            }

            // The caller owns the returned bitmap and disposes it; only the graphics, pen and
            // brush are disposed here.
            return image;
        }
    }
}
