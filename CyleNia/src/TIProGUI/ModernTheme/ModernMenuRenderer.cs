/*
 * Paints WinForms tool strips and menus in a flat style, taking its colors from a palette of WPF
 * brush tokens plus an accent color. The constructor turns the tokens into GDI+ colors once,
 * laying translucent ones over the surface color, and the render overrides only read those fields.
 * Apply keeps a strip's current renderer when its palette and accent still match, or else builds a
 * new one. Wear then walks the strip and each nested drop-down to set the renderer, colors,
 * margins and item padding. Apply swallows any error raised while styling.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

namespace CyleNia.TIProGUI.ModernTheme
{
    public sealed class ModernMenuRenderer : ToolStripRenderer
    {
        private readonly ModernPalette _palette;
        /// <summary>
        /// Kept in WPF form so Matches can compare it exactly; its alpha is dropped wherever it
        /// becomes a GDI+ color.
        /// </summary>
        private readonly System.Windows.Media.Color _accent;

        private readonly Color _surface;
        private readonly Color _border;
        private readonly Color _text;
        private readonly Color _dim;
        private readonly Color _line;
        private readonly Color _hover;

        public ModernMenuRenderer(ModernPalette palette, System.Windows.Media.Color accent)
        {
            // Matches makes the same null-to-Dark swap, so a renderer built from null still
            // matches a later call with null.
            _palette = palette ?? ModernPalette.Dark;
            _accent = accent;

            _surface = Solid(_palette, "SurfaceBrush", Color.White);
            // Over flattens a translucent token into an opaque color, so the border looks the same
            // whatever lies behind the strip.
            _border = Over(_surface, Solid(_palette, "LineHoverBrush", Color.Gray));
            _text = Solid(_palette, "TextBrush", Color.Black);
            _dim = Over(_surface, Solid(_palette, "TextDimBrush", Color.Gray));
            _line = Over(_surface, Solid(_palette, "LineBrush", Color.LightGray));

            Color accentColor = Color.FromArgb(accent.R, accent.G, accent.B);
            // Example: a white surface and accent (0,120,215) on a light palette give
            // 255+(0-255)*0.14 = 219, 236 and 249, so (219,236,249).
            _hover = Blend(_surface, accentColor, _palette.IsLight ? 0.14 : 0.20);
        }

        public Color Surface { get { return _surface; } }
        public Color Highlight { get { return _hover; } }

        public bool Matches(ModernPalette palette, System.Windows.Media.Color accent)
        {
            // The palette is compared by reference, so a separate palette instance with the same
            // values does not match and leads to a new renderer.
            return ReferenceEquals(_palette, palette ?? ModernPalette.Dark) && _accent.Equals(accent);
        }

        public static void Apply(ToolStrip strip, ModernPalette palette, System.Windows.Media.Color accent)
        {
            if (strip == null) return;
            try
            {
                var existing = strip.Renderer as ModernMenuRenderer;
                // Reusing a matching renderer skips recomputing every color on each call.
                if (existing == null || !existing.Matches(palette, accent))
                {
                    existing = new ModernMenuRenderer(palette, accent);
                }
                Wear(strip, existing);
            }
            catch (Exception)
            {
                // Cosmetic only - never let menu restyling break the app.
            }
        }

        private static void Wear(ToolStrip strip, ModernMenuRenderer renderer)
        {
            // Skips assigning the renderer again when the strip already holds this instance.
            if (strip.Renderer != renderer)
                strip.Renderer = renderer;

            strip.BackColor = renderer._surface;
            strip.ForeColor = renderer._text;
            ToolStripDropDownMenu drop = strip as ToolStripDropDownMenu;
            if (drop != null)
            {
                // The check margin stays on so OnRenderItemCheck has room to draw; the image
                // margin is hidden.
                drop.ShowImageMargin = false;
                drop.ShowCheckMargin = true;
            }

            foreach (ToolStripItem item in strip.Items)
            {
                // Separators keep their default padding, so their height stays unchanged.
                if (item is ToolStripSeparator) continue;
                item.Padding = new Padding(6, 5, 6, 5);
                ToolStripDropDownItem dd = item as ToolStripDropDownItem;
                // Recursing applies the same renderer and colors to every submenu level.
                if (dd != null && dd.HasDropDown)
                    Wear(dd.DropDown, renderer);
            }
        }

        protected override void OnRenderToolStripBackground(ToolStripRenderEventArgs e)
        {
            using (SolidBrush fill = new SolidBrush(_surface))
            {
                e.Graphics.FillRectangle(fill, e.AffectedBounds);
            }
        }

        protected override void OnRenderToolStripBorder(ToolStripRenderEventArgs e)
        {
            using (Pen pen = new Pen(_border))
            {
                // Width and height are reduced by one so the one-pixel outline falls inside the
                // strip's right and bottom edges.
                e.Graphics.DrawRectangle(pen, 0, 0, e.ToolStrip.Width - 1, e.ToolStrip.Height - 1);
            }
        }

        /// <summary>
        /// Left empty, so the margin only shows the background fill.
        /// </summary>
        protected override void OnRenderImageMargin(ToolStripRenderEventArgs e)
        {
        }

        protected override void OnRenderMenuItemBackground(ToolStripItemRenderEventArgs e)
        {
            ToolStripItem item = e.Item;
            // Insets 3 px at each side and 1 px at top and bottom, so highlights sit inside the
            // menu edge.
            Rectangle bounds = new Rectangle(3, 1, item.Width - 6, item.Height - 2);

            // An item with its own non-transparent BackColor gets a rounded fill in that color,
            // and its hover is drawn at alpha 0x46 over it so the item color shows through.
            bool custom = item.BackColor != item.Owner.BackColor && item.BackColor != Color.Transparent;

            e.Graphics.SmoothingMode = SmoothingMode.AntiAlias;

            if (custom)
            {
                using (SolidBrush trunk = new SolidBrush(item.BackColor))
                using (GraphicsPath path = Rounded(bounds, 5))
                {
                    e.Graphics.FillPath(trunk, path);
                }
            }

            if (item.Enabled && (item.Selected || item.Pressed))
            {
                using (SolidBrush hover = new SolidBrush(custom
                    ? Color.FromArgb(0x46, _hover)
                    : _hover))
                using (GraphicsPath path = Rounded(bounds, 5))
                {
                    e.Graphics.FillPath(hover, path);
                }
            }
        }

        protected override void OnRenderItemText(ToolStripItemTextRenderEventArgs e)
        {
            // Disabled items always use the dim color, whatever their ForeColor is.
            e.TextColor = e.Item.Enabled ? e.Item.ForeColor : _dim;
            base.OnRenderItemText(e);
        }

        protected override void OnRenderSeparator(ToolStripSeparatorRenderEventArgs e)
        {
            // Draws a line across the vertical middle of the item, inset 8 px from each side.
            int y = e.Item.Height / 2;
            using (Pen pen = new Pen(_line))
            {
                e.Graphics.DrawLine(pen, 8, y, e.Item.Width - 8, y);
            }
        }

        protected override void OnRenderItemCheck(ToolStripItemImageRenderEventArgs e)
        {
            Rectangle rect = e.ImageRectangle;
            // An empty check rectangle means there is nowhere to draw, so nothing is drawn.
            if (rect.Width <= 0 || rect.Height <= 0) return;

            int cx = rect.Left + rect.Width / 2;
            int cy = rect.Top + rect.Height / 2;

            e.Graphics.SmoothingMode = SmoothingMode.AntiAlias;
            using (Pen pen = new Pen(Color.FromArgb(_accent.R, _accent.G, _accent.B), 2f)
            {
                StartCap = LineCap.Round,
                EndCap = LineCap.Round,
                LineJoin = LineJoin.Round
            })
            {
                // Tick points relative to the center: left (-4,0), down to (-1,+3), then up to
                // (+4,-3).
                e.Graphics.DrawLines(pen, new[]
                {
                    new Point(cx - 4, cy),
                    new Point(cx - 1, cy + 3),
                    new Point(cx + 4, cy - 3)
                });
            }
        }

        protected override void OnRenderArrow(ToolStripArrowRenderEventArgs e)
        {
            Rectangle r = e.ArrowRectangle;
            int cx = r.Left + r.Width / 2;
            int cy = r.Top + r.Height / 2;

            e.Graphics.SmoothingMode = SmoothingMode.AntiAlias;
            using (Pen pen = new Pen(e.Item.Enabled ? _text : _dim, 1.6f)
            {
                StartCap = LineCap.Round,
                EndCap = LineCap.Round,
                LineJoin = LineJoin.Round
            })
            {
                // Right-pointing chevron, 4 px wide and 8 px tall, centered in the arrow
                // rectangle.
                e.Graphics.DrawLines(pen, new[]
                {
                    new Point(cx - 2, cy - 4),
                    new Point(cx + 2, cy),
                    new Point(cx - 2, cy + 4)
                });
            }
        }

        private static Color Solid(ModernPalette palette, string token, Color fallback)
        {
            // Any token that is not a SolidColorBrush gives the fallback color.
            System.Windows.Media.SolidColorBrush brush = palette[token] as System.Windows.Media.SolidColorBrush;
            return brush != null
                ? Color.FromArgb(brush.Color.A, brush.Color.R, brush.Color.G, brush.Color.B)
                : fallback;
        }

        private static Color Over(Color under, Color over)
        {
            // An opaque color is returned as is; otherwise it is alpha-composited and the result
            // is made fully opaque, so an alpha of 128 weights it by about 0.5.
            if (over.A == 0xFF) return over;
            double a = over.A / 255.0;
            return Color.FromArgb(
                0xFF,
                Mix(under.R, over.R, a),
                Mix(under.G, over.G, a),
                Mix(under.B, over.B, a));
        }

        /// <summary>
        /// Unlike Over, this uses a fixed amount and ignores the alpha of the top color.
        /// </summary>
        private static Color Blend(Color under, Color over, double amount)
        {
            return Color.FromArgb(
                0xFF,
                Mix(under.R, over.R, amount),
                Mix(under.G, over.G, amount),
                Mix(under.B, over.B, amount));
        }

        private static int Mix(int under, int over, double amount)
        {
            // Linear interpolation rounded to an int: an amount of 0 gives under and 1 gives over.
            return (int)Math.Round(under + (over - under) * amount);
        }

        private static GraphicsPath Rounded(Rectangle r, int radius)
        {
            // Each corner arc uses a d×d square (10 px for radius 5), added clockwise from the
            // top-left; CloseFigure joins the arcs with straight edges.
            int d = radius * 2;
            GraphicsPath path = new GraphicsPath();
            path.AddArc(r.Left, r.Top, d, d, 180f, 90f);
            path.AddArc(r.Right - d, r.Top, d, d, 270f, 90f);
            path.AddArc(r.Right - d, r.Bottom - d, d, d, 0f, 90f);
            path.AddArc(r.Left, r.Bottom - d, d, d, 90f, 90f);
            path.CloseFigure();
            return path;
        }
    }
}
