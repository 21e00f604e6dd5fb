// Stand-in for WeifenLuo.WinFormsUI.ThemeVS2012.ImageService (DockPanelSuite.ThemeVS2012, not served
// here): the pictures a theme's panes and dock indicators draw, made as plain glyphs in the theme's
// palette colours.
using System.Drawing;
using System.Drawing.Drawing2D;
using WeifenLuo.WinFormsUI.Docking;

namespace WeifenLuo.WinFormsUI.ThemeVS2012
{
    public class ImageService : IImageService
    {
        private enum Glyph { Close, List, Dock, AutoHide, Option, OptionOverflow }

        /// <summary>
        /// Every picture is drawn at run time as a simple glyph in the palette's colours, with a
        /// fixed colour wherever the palette left one unset. DockPanelSuite's VS2012 image service
        /// instead builds them by recolouring bitmap masks kept in the package's resources, so the
        /// shapes here do not match the theme's.
        /// </summary>
        public ImageService(ThemeBase theme)
        {
            DockPanelColorPalette palette = theme.ColorPalette;
            Color idle = Either(palette.ToolWindowCaptionInactive.Button, Color.Gray);
            Color active = Either(palette.ToolWindowCaptionActive.Button, Color.Black);
            Color hover = Either(palette.ToolWindowCaptionButtonActiveHovered.Glyph, active);
            Color press = Either(palette.ToolWindowCaptionButtonPressed.Glyph, active);

            DockPane_Close = Draw(Glyph.Close, idle);
            DockPane_List = Draw(Glyph.List, idle);
            DockPane_Dock = Draw(Glyph.Dock, idle);
            DockPane_Option = Draw(Glyph.Option, idle);
            DockPane_OptionOverflow = Draw(Glyph.OptionOverflow, idle);
            DockPaneActive_AutoHide = Draw(Glyph.AutoHide, active);
            DockPaneActive_Close = Draw(Glyph.Close, active);
            DockPaneActive_Dock = Draw(Glyph.Dock, active);
            DockPaneActive_Option = Draw(Glyph.Option, active);
            DockPaneHover_Close = Draw(Glyph.Close, hover);
            DockPaneHover_List = Draw(Glyph.List, hover);
            DockPaneHover_Dock = Draw(Glyph.Dock, hover);
            DockPaneHover_Option = Draw(Glyph.Option, hover);
            DockPaneHover_OptionOverflow = Draw(Glyph.OptionOverflow, hover);
            DockPaneActiveHover_AutoHide = Draw(Glyph.AutoHide, hover);
            DockPaneActiveHover_Close = Draw(Glyph.Close, hover);
            DockPaneActiveHover_Dock = Draw(Glyph.Dock, hover);
            DockPaneActiveHover_Option = Draw(Glyph.Option, hover);
            DockPanePress_Close = Draw(Glyph.Close, press);
            DockPanePress_List = Draw(Glyph.List, press);
            DockPanePress_Dock = Draw(Glyph.Dock, press);
            DockPanePress_AutoHide = Draw(Glyph.AutoHide, press);
            DockPanePress_Option = Draw(Glyph.Option, press);
            DockPanePress_OptionOverflow = Draw(Glyph.OptionOverflow, press);

            TabActive_Close = Draw(Glyph.Close, Either(palette.TabSelectedActive.Button, active));
            TabInactive_Close = Draw(Glyph.Close, Either(palette.TabSelectedInactive.Button, idle));
            TabLostFocus_Close = Draw(Glyph.Close, Either(palette.TabSelectedInactive.Button, idle));
            TabHoverActive_Close = Draw(Glyph.Close, Either(palette.TabButtonSelectedActiveHovered.Glyph, hover));
            TabHoverInactive_Close = Draw(Glyph.Close, Either(palette.TabButtonSelectedInactiveHovered.Glyph, hover));
            TabHoverLostFocus_Close = Draw(Glyph.Close, Either(palette.TabButtonUnselectedTabHoveredButtonHovered.Glyph, hover));
            TabPressActive_Close = Draw(Glyph.Close, Either(palette.TabButtonSelectedActivePressed.Glyph, press));
            TabPressInactive_Close = Draw(Glyph.Close, Either(palette.TabButtonSelectedInactivePressed.Glyph, press));
            TabPressLostFocus_Close = Draw(Glyph.Close, Either(palette.TabButtonUnselectedTabHoveredButtonPressed.Glyph, press));

            Color back = Either(palette.DockTarget.ButtonBackground, Color.White);
            Color border = Either(palette.DockTarget.ButtonBorder, Color.Gray);
            Color arrow = Either(palette.DockTarget.GlyphArrow, Color.Black);
            DockIndicator_PanelLeft = Target(back, border, arrow, new Rectangle(6, 6, 8, 20));
            DockIndicator_PanelRight = Target(back, border, arrow, new Rectangle(18, 6, 8, 20));
            DockIndicator_PanelTop = Target(back, border, arrow, new Rectangle(6, 6, 20, 8));
            DockIndicator_PanelBottom = Target(back, border, arrow, new Rectangle(6, 18, 20, 8));
            DockIndicator_PanelFill = Target(back, border, arrow, new Rectangle(6, 6, 20, 20));
            Dockindicator_PaneDiamond = Diamond(back, border);
            Dockindicator_PaneDiamond_Fill = Diamond(back, arrow);
            Dockindicator_PaneDiamond_Hotspot = Diamond(arrow, border);
            // This is a plain white cross with a black border, not the library's index picture,
            // whose pixel colours tell which target a point lies over. PaneIndicator in this stub
            // finds the target from the point's position instead.
            DockIndicator_PaneDiamond_HotspotIndex = Diamond(Color.White, Color.Black);
        }

        public Bitmap Dockindicator_PaneDiamond { get; private set; }
        public Bitmap Dockindicator_PaneDiamond_Fill { get; private set; }
        public Bitmap Dockindicator_PaneDiamond_Hotspot { get; private set; }
        public Bitmap DockIndicator_PaneDiamond_HotspotIndex { get; private set; }
        public Image DockIndicator_PanelBottom { get; private set; }
        public Image DockIndicator_PanelFill { get; private set; }
        public Image DockIndicator_PanelLeft { get; private set; }
        public Image DockIndicator_PanelRight { get; private set; }
        public Image DockIndicator_PanelTop { get; private set; }
        public Bitmap DockPane_Close { get; private set; }
        public Bitmap DockPane_List { get; private set; }
        public Bitmap DockPane_Dock { get; private set; }
        public Bitmap DockPaneActive_AutoHide { get; private set; }
        public Bitmap DockPane_Option { get; private set; }
        public Bitmap DockPane_OptionOverflow { get; private set; }
        public Bitmap DockPaneActive_Close { get; private set; }
        public Bitmap DockPaneActive_Dock { get; private set; }
        public Bitmap DockPaneActive_Option { get; private set; }
        public Bitmap DockPaneHover_Close { get; private set; }
        public Bitmap DockPaneHover_List { get; private set; }
        public Bitmap DockPaneHover_Dock { get; private set; }
        public Bitmap DockPaneActiveHover_AutoHide { get; private set; }
        public Bitmap DockPaneHover_Option { get; private set; }
        public Bitmap DockPaneHover_OptionOverflow { get; private set; }
        public Bitmap DockPanePress_Close { get; private set; }
        public Bitmap DockPanePress_List { get; private set; }
        public Bitmap DockPanePress_Dock { get; private set; }
        public Bitmap DockPanePress_AutoHide { get; private set; }
        public Bitmap DockPanePress_Option { get; private set; }
        public Bitmap DockPanePress_OptionOverflow { get; private set; }
        public Bitmap DockPaneActiveHover_Close { get; private set; }
        public Bitmap DockPaneActiveHover_Dock { get; private set; }
        public Bitmap DockPaneActiveHover_Option { get; private set; }
        public Image TabActive_Close { get; private set; }
        public Image TabInactive_Close { get; private set; }
        public Image TabLostFocus_Close { get; private set; }
        public Image TabHoverActive_Close { get; private set; }
        public Image TabHoverInactive_Close { get; private set; }
        public Image TabHoverLostFocus_Close { get; private set; }
        public Image TabPressActive_Close { get; private set; }
        public Image TabPressInactive_Close { get; private set; }
        public Image TabPressLostFocus_Close { get; private set; }

        private static Color Either(Color color, Color fallback)
        {
            return color.IsEmpty ? fallback : color;
        }

        /// <summary>A 16 pixel glyph on a clear ground.</summary>
        private static Bitmap Draw(Glyph glyph, Color color)
        {
            Bitmap bitmap = new Bitmap(16, 16);
            using (Graphics g = Graphics.FromImage(bitmap))
            using (Pen pen = new Pen(color, 1.6f))
            using (SolidBrush brush = new SolidBrush(color))
            {
                g.SmoothingMode = SmoothingMode.AntiAlias;
                switch (glyph)
                {
                    case Glyph.Close:
                        g.DrawLine(pen, 4, 4, 11, 11);
                        g.DrawLine(pen, 11, 4, 4, 11);
                        break;
                    case Glyph.List:
                    case Glyph.Option:
                        g.FillPolygon(brush, new[] { new Point(4, 6), new Point(12, 6), new Point(8, 11) });
                        break;
                    case Glyph.OptionOverflow:
                        g.DrawLine(pen, 4, 4, 12, 4);
                        g.FillPolygon(brush, new[] { new Point(4, 7), new Point(12, 7), new Point(8, 12) });
                        break;
                    case Glyph.Dock:
                        g.DrawRectangle(pen, 6, 3, 4, 6);
                        g.DrawLine(pen, 4, 9, 12, 9);
                        g.DrawLine(pen, 8, 9, 8, 13);
                        break;
                    case Glyph.AutoHide:
                        g.DrawRectangle(pen, 3, 6, 6, 4);
                        g.DrawLine(pen, 9, 4, 9, 12);
                        g.DrawLine(pen, 9, 8, 13, 8);
                        break;
                }
            }
            return bitmap;
        }

        /// <summary>A 32 pixel dock target: a framed square with the part it docks to filled.</summary>
        private static Image Target(Color back, Color border, Color fill, Rectangle part)
        {
            Bitmap bitmap = new Bitmap(32, 32);
            using (Graphics g = Graphics.FromImage(bitmap))
            using (SolidBrush backBrush = new SolidBrush(back))
            using (SolidBrush fillBrush = new SolidBrush(fill))
            using (Pen pen = new Pen(border))
            {
                g.FillRectangle(backBrush, 0, 0, 31, 31);
                g.DrawRectangle(pen, 0, 0, 31, 31);
                g.DrawRectangle(pen, 6, 6, 20, 20);
                g.FillRectangle(fillBrush, part);
            }
            return bitmap;
        }

        /// <summary>The five-target cross of a pane's dock indicator.</summary>
        private static Bitmap Diamond(Color back, Color border)
        {
            Bitmap bitmap = new Bitmap(PaneIndicator.Side, PaneIndicator.Side);
            using (Graphics g = Graphics.FromImage(bitmap))
            using (GraphicsPath cross = PaneIndicator.Cross())
            using (SolidBrush brush = new SolidBrush(back))
            using (Pen pen = new Pen(border))
            {
                g.FillPath(brush, cross);
                g.DrawPath(pen, cross);
            }
            return bitmap;
        }
    }

    /// <summary>Pens and brushes by colour and width, made once and kept.</summary>
    internal sealed class PaintingService : IPaintingService
    {
        private readonly System.Collections.Generic.Dictionary<long, Pen> _pens = new System.Collections.Generic.Dictionary<long, Pen>();
        private readonly System.Collections.Generic.Dictionary<int, SolidBrush> _brushes = new System.Collections.Generic.Dictionary<int, SolidBrush>();

        public Pen GetPen(Color color, int thickness = 1)
        {
            long key = ((long)color.ToArgb() << 16) | (uint)thickness;
            Pen pen;
            if (!_pens.TryGetValue(key, out pen))
            {
                pen = new Pen(color, thickness);
                _pens.Add(key, pen);
            }
            return pen;
        }

        public SolidBrush GetBrush(Color color)
        {
            SolidBrush brush;
            if (!_brushes.TryGetValue(color.ToArgb(), out brush))
            {
                brush = new SolidBrush(color);
                _brushes.Add(color.ToArgb(), brush);
            }
            return brush;
        }

        public void CleanUp()
        {
            foreach (Pen pen in _pens.Values) pen.Dispose();
            foreach (SolidBrush brush in _brushes.Values) brush.Dispose();
            _pens.Clear();
            _brushes.Clear();
        }
    }
}
