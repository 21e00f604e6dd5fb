using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using CyleNia.TIProGUI.ModernTheme;

namespace CyleNia.TIProGUI.AssistantV2
{
    /// <summary>
    /// The sparkle badge the chat window wears in its title bar and its tab, drawn rather than carried as a file: two
    /// sparkles, cached through <see cref="LinkGlyphIcon"/>.
    /// </summary>
    public static class AssistantTitleIcon
    {
        /// <summary>The badge in the current colours, which track the theme as it changes.</summary>
        public static Icon Current() => LinkGlyphIcon.For("assistant", Draw);

        /// <summary>The badge in one theme's colours, for code working outside the live one.</summary>
        public static Icon In(ModernPalette palette) => LinkGlyphIcon.For("assistant", Draw, null, false, palette);

        /// <summary>The badge at one size, so it is sharp whether the cache asks for 16 or 32.</summary>
        public static Bitmap Draw(Color color, int size)
        {
            // ARGB so the area outside the sparkles stays transparent in the title bar.
            Bitmap bitmap = new Bitmap(size, size, PixelFormat.Format32bppArgb);
            using (Graphics graphics = Graphics.FromImage(bitmap))
            using (SolidBrush brush = new SolidBrush(color))
            {
                graphics.Clear(Color.Transparent);
                graphics.SmoothingMode = SmoothingMode.AntiAlias;
                graphics.PixelOffsetMode = PixelOffsetMode.HighQuality;
                // The shapes are laid out on a 16-unit grid and scaled, so at 32 px s is 2 and the
                // large sparkle reaches 12.4 px from its centre.
                float s = size / 16f;
                using (GraphicsPath large = Sparkle(6.8f * s, 9.2f * s, 6.2f * s))
                    graphics.FillPath(brush, large);
                using (GraphicsPath small = Sparkle(12.8f * s, 3.6f * s, 2.6f * s))
                    graphics.FillPath(brush, small);
            }
            return bitmap;
        }

        /// <summary>
        /// A four-pointed sparkle whose points lie <paramref name="reach"/> from the centre, joined by curves drawn in towards
        /// the centre so the sides are concave.
        /// </summary>
        private static GraphicsPath Sparkle(float cx, float cy, float reach)
        {
            // Both Bezier control points sit at the same waist point, 0.24 of the reach in from
            // the centre along each diagonal. That pulls each side inward into a concave curve.
            const float waist = 0.24f;
            float w = reach * waist;
            PointF top = new PointF(cx, cy - reach), right = new PointF(cx + reach, cy),
                bottom = new PointF(cx, cy + reach), left = new PointF(cx - reach, cy);
            GraphicsPath path = new GraphicsPath();
            path.AddBezier(top, new PointF(cx + w, cy - w), new PointF(cx + w, cy - w), right);
            path.AddBezier(right, new PointF(cx + w, cy + w), new PointF(cx + w, cy + w), bottom);
            path.AddBezier(bottom, new PointF(cx - w, cy + w), new PointF(cx - w, cy + w), left);
            path.AddBezier(left, new PointF(cx - w, cy - w), new PointF(cx - w, cy - w), top);
            path.CloseFigure();
            return path;
        }
    }
}
