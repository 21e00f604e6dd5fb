// Stand-in for the drawing parts of the DockPanelSuite VS2012/2013/2015 theme packages (not served
// here): a plain tab strip, pane caption, auto-hide strip, dock indicators and outline, in the
// theme's palette colours, and the factories that make them.
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;
using WeifenLuo.WinFormsUI.Docking;
using WeifenLuo.WinFormsUI.ThemeVS2013;

namespace WeifenLuo.WinFormsUI.ThemeVS2012
{
    /// <summary>Puts a factory for every part into a theme's extender.</summary>
    internal static class PlainParts
    {
        public static void Fit(DockPanelExtender extender)
        {
            Factories factories = new Factories();
            extender.DockPaneFactory = factories;
            extender.DockPaneStripFactory = factories;
            extender.DockPaneCaptionFactory = factories;
            extender.AutoHideStripFactory = factories;
            extender.AutoHideWindowFactory = factories;
            extender.DockWindowFactory = factories;
            extender.DockPaneSplitterControlFactory = factories;
            extender.WindowSplitterControlFactory = factories;
            extender.DockOutlineFactory = factories;
            extender.DockIndicatorFactory = factories;
            extender.PaneIndicatorFactory = factories;
            extender.PanelIndicatorFactory = factories;
        }

        /// <summary>A colour, or the fallback when the palette left it unset.</summary>
        public static Color Or(this Color color, Color fallback)
        {
            return color.IsEmpty ? fallback : color;
        }

        private sealed class Factories :
            DockPanelExtender.IDockPaneFactory,
            DockPanelExtender.IDockPaneStripFactory,
            DockPanelExtender.IDockPaneCaptionFactory,
            DockPanelExtender.IAutoHideStripFactory,
            DockPanelExtender.IAutoHideWindowFactory,
            DockPanelExtender.IDockWindowFactory,
            DockPanelExtender.IDockPaneSplitterControlFactory,
            DockPanelExtender.IWindowSplitterControlFactory,
            DockPanelExtender.IDockOutlineFactory,
            DockPanelExtender.IDockIndicatorFactory,
            DockPanelExtender.IPaneIndicatorFactory,
            DockPanelExtender.IPanelIndicatorFactory
        {
            public DockPane CreateDockPane(IDockContent content, DockState visibleState, bool show)
                => new VS2013DockPane(content, visibleState, show);

            public DockPane CreateDockPane(IDockContent content, FloatWindow floatWindow, bool show)
                => new VS2013DockPane(content, floatWindow, show);

            public DockPane CreateDockPane(IDockContent content, DockPane previousPane, DockAlignment alignment, double proportion, bool show)
                => new VS2013DockPane(content, previousPane, alignment, proportion, show);

            public DockPane CreateDockPane(IDockContent content, Rectangle floatWindowBounds, bool show)
                => new VS2013DockPane(content, floatWindowBounds, show);

            public DockPaneStripBase CreateDockPaneStrip(DockPane pane) => new PlainDockPaneStrip(pane);

            public DockPaneCaptionBase CreateDockPaneCaption(DockPane pane) => new PlainDockPaneCaption(pane);

            public AutoHideStripBase CreateAutoHideStrip(DockPanel panel) => new PlainAutoHideStrip(panel);

            public DockPanel.AutoHideWindowControl CreateAutoHideWindow(DockPanel panel) => new DockPanel.AutoHideWindowControl(panel);

            public DockWindow CreateDockWindow(DockPanel dockPanel, DockState dockState) => new PlainDockWindow(dockPanel, dockState);

            public DockPane.SplitterControlBase CreateSplitterControl(DockPane pane) => new DockPane.SplitterControlBase(pane);

            /// <summary>
            /// The host is ignored and a bare splitter is made, where the theme's factory makes its
            /// own splitter control for the given host.
            /// </summary>
            public SplitterBase CreateSplitterControl(ISplitterHost host) => new SplitterBase();

            public DockOutlineBase CreateDockOutline() => new PlainDockOutline();

            public DockPanel.DockDragHandler.DockIndicator CreateDockIndicator(DockPanel.DockDragHandler dockDragHandler)
                => new DockPanel.DockDragHandler.DockIndicator(dockDragHandler);

            public DockPanel.IPaneIndicator CreatePaneIndicator(ThemeBase theme) => new PaneIndicator(theme);

            public DockPanel.IPanelIndicator CreatePanelIndicator(DockStyle style, ThemeBase theme) => new PanelIndicator(style, theme);
        }
    }

    /// <summary>The tabs of a pane: text on a plain ground, the active tab in the accent colour.</summary>
    internal sealed class PlainDockPaneStrip : DockPaneStripBase
    {
        private const int Gap = 12;

        public PlainDockPaneStrip(DockPane pane) : base(pane)
        {
            SetStyle(ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer | ControlStyles.ResizeRedraw | ControlStyles.UserPaint, true);
        }

        private DockPanelColorPalette Palette => DockPane.DockPanel.Theme.ColorPalette;

        protected override int MeasureHeight() => Font.Height + 8;

        /// <summary>
        /// This does nothing, so tabs that do not fit are cut off at the strip's edge. The theme's
        /// strip instead shifts its document tabs until the given tab shows.
        /// </summary>
        protected override void EnsureTabVisible(IDockContent content) { }

        protected override int HitTest(Point point)
        {
            for (int i = 0; i < Tabs.Count; i++)
            {
                if (GetTabBounds(Tabs[i]).Contains(point)) return i;
            }
            return -1;
        }

        public override GraphicsPath GetOutline(int index)
        {
            GraphicsPath path = new GraphicsPath();
            Rectangle tab = RectangleToScreen(GetTabBounds(Tabs[index]));
            path.AddRectangle(DockPane.RectangleToClient(tab));
            return path;
        }

        protected override Rectangle GetTabBounds(Tab tab)
        {
            int x = 0;
            using (Graphics g = CreateGraphics())
            {
                for (int i = 0; i < Tabs.Count; i++)
                {
                    int width = TextRenderer.MeasureText(g, Tabs[i].Content.DockHandler.TabText ?? "", Font).Width + Gap;
                    if (Tabs[i] == tab) return new Rectangle(x, 0, width, Height);
                    x += width;
                }
            }
            return Rectangle.Empty;
        }

        protected override void OnRefreshChanges()
        {
            base.OnRefreshChanges();
            Invalidate();
        }

        /// <summary>
        /// Only tab grounds and text are painted. Unlike the theme's strip, there is no close
        /// button on the tabs and no button listing the pane's windows.
        /// </summary>
        protected override void OnPaint(PaintEventArgs e)
        {
            bool document = Appearance == DockPane.AppearanceStyle.Document;
            Color ground = document ? Palette.MainWindowActive.Background.Or(SystemColors.Control) : Palette.ToolWindowTabUnselected.Background.Or(SystemColors.Control);
            e.Graphics.Clear(ground);
            for (int i = 0; i < Tabs.Count; i++)
            {
                Tab tab = Tabs[i];
                Rectangle bounds = GetTabBounds(tab);
                bool selected = DockPane.ActiveContent == tab.Content;
                Color back, text;
                if (document)
                {
                    back = selected ? (DockPane.IsActiveDocumentPane ? Palette.TabSelectedActive.Background : Palette.TabSelectedInactive.Background) : Palette.TabUnselected.Background;
                    text = selected ? (DockPane.IsActiveDocumentPane ? Palette.TabSelectedActive.Text : Palette.TabSelectedInactive.Text) : Palette.TabUnselected.Text;
                }
                else
                {
                    back = selected ? Palette.ToolWindowTabSelectedActive.Background : Palette.ToolWindowTabUnselected.Background;
                    text = selected ? Palette.ToolWindowTabSelectedActive.Text : Palette.ToolWindowTabUnselected.Text;
                }
                using (SolidBrush brush = new SolidBrush(back.Or(ground)))
                {
                    e.Graphics.FillRectangle(brush, bounds);
                }
                TextRenderer.DrawText(e.Graphics, tab.Content.DockHandler.TabText ?? "", Font, bounds, text.Or(ForeColor),
                    TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter | TextFormatFlags.EndEllipsis | TextFormatFlags.SingleLine);
            }
        }
    }

    /// <summary>A tool window's title bar: its text on the caption colour.</summary>
    internal sealed class PlainDockPaneCaption : DockPaneCaptionBase
    {
        public PlainDockPaneCaption(DockPane pane) : base(pane)
        {
            SetStyle(ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer | ControlStyles.ResizeRedraw | ControlStyles.UserPaint, true);
        }

        protected override int MeasureHeight() => Font.Height + 8;

        protected override void OnRefreshChanges()
        {
            base.OnRefreshChanges();
            Invalidate();
        }

        /// <summary>
        /// Only the caption text is painted. The theme's caption also carries close, auto-hide and
        /// options buttons, so here a tool window has no buttons in its title bar to close or pin
        /// it.
        /// </summary>
        protected override void OnPaint(PaintEventArgs e)
        {
            DockPanelColorPalette palette = DockPane.DockPanel.Theme.ColorPalette;
            ToolWindowCaptionPalette caption = DockPane.IsActivated ? palette.ToolWindowCaptionActive : palette.ToolWindowCaptionInactive;
            e.Graphics.Clear(caption.Background.Or(SystemColors.ActiveCaption));
            Rectangle text = new Rectangle(4, 0, Math.Max(0, Width - 8), Height);
            TextRenderer.DrawText(e.Graphics, DockPane.CaptionText ?? "", Font, text, caption.Text.Or(SystemColors.ActiveCaptionText),
                TextFormatFlags.Left | TextFormatFlags.VerticalCenter | TextFormatFlags.EndEllipsis | TextFormatFlags.SingleLine);
        }
    }

    /// <summary>The tabs of auto-hidden windows along the dock panel's edges.</summary>
    internal sealed class PlainAutoHideStrip : AutoHideStripBase
    {
        private const int Gap = 12;

        public PlainAutoHideStrip(DockPanel panel) : base(panel)
        {
            SetStyle(ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer | ControlStyles.ResizeRedraw | ControlStyles.UserPaint, true);
        }

        protected override int MeasureHeight() => Font.Height + 8;

        /// <summary>
        /// The strip spans the whole dock panel and relies on its region to show only the edges;
        /// where regions of child windows are not honoured (Mono), it would hide the docked
        /// windows, so it is kept behind them: only its edges are left uncovered.
        /// </summary>
        protected override void OnLayout(LayoutEventArgs levent)
        {
            base.OnLayout(levent);
            if (Parent != null && Parent.Controls.GetChildIndex(this) != Parent.Controls.Count - 1) SendToBack();
        }

        protected override IDockContent HitTest(Point point)
        {
            foreach (DockState state in new[] { DockState.DockTopAutoHide, DockState.DockBottomAutoHide, DockState.DockLeftAutoHide, DockState.DockRightAutoHide })
            {
                foreach (Pane pane in GetPanes(state))
                {
                    foreach (Tab tab in pane.AutoHideTabs)
                    {
                        if (GetTabBounds(tab).Contains(point)) return tab.Content;
                    }
                }
            }
            return null;
        }

        protected override Rectangle GetTabBounds(Tab tab)
        {
            foreach (DockState state in new[] { DockState.DockTopAutoHide, DockState.DockBottomAutoHide, DockState.DockLeftAutoHide, DockState.DockRightAutoHide })
            {
                Rectangle edge = Edge(state);
                bool across = state == DockState.DockTopAutoHide || state == DockState.DockBottomAutoHide;
                int offset = 0;
                foreach (Pane pane in GetPanes(state))
                {
                    foreach (Tab other in pane.AutoHideTabs)
                    {
                        int length = TextRenderer.MeasureText(other.Content.DockHandler.TabText ?? "", Font).Width + Gap;
                        if (other == tab)
                        {
                            return across ? new Rectangle(edge.X + offset, edge.Y, length, edge.Height)
                                          : new Rectangle(edge.X, edge.Y + offset, edge.Width, length);
                        }
                        offset += length;
                    }
                    offset += Gap;
                }
            }
            return Rectangle.Empty;
        }

        private Rectangle Edge(DockState state)
        {
            int size = MeasureHeight();
            switch (state)
            {
                case DockState.DockTopAutoHide: return new Rectangle(RectangleTopLeft.Width, 0, Math.Max(0, Width - RectangleTopLeft.Width - RectangleTopRight.Width), size);
                case DockState.DockBottomAutoHide: return new Rectangle(RectangleBottomLeft.Width, Height - size, Math.Max(0, Width - RectangleBottomLeft.Width - RectangleBottomRight.Width), size);
                case DockState.DockLeftAutoHide: return new Rectangle(0, RectangleTopLeft.Height, size, Math.Max(0, Height - RectangleTopLeft.Height - RectangleBottomLeft.Height));
                default: return new Rectangle(Width - size, RectangleTopRight.Height, size, Math.Max(0, Height - RectangleTopRight.Height - RectangleBottomRight.Height));
            }
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            DockPanelColorPalette palette = DockPanel.Theme.ColorPalette;
            e.Graphics.Clear(palette.MainWindowActive.Background.Or(SystemColors.Control));
            foreach (DockState state in new[] { DockState.DockTopAutoHide, DockState.DockBottomAutoHide, DockState.DockLeftAutoHide, DockState.DockRightAutoHide })
            {
                foreach (Pane pane in GetPanes(state))
                {
                    foreach (Tab tab in pane.AutoHideTabs)
                    {
                        Rectangle bounds = GetTabBounds(tab);
                        using (SolidBrush brush = new SolidBrush(palette.AutoHideStripDefault.Background.Or(SystemColors.Control)))
                        {
                            e.Graphics.FillRectangle(brush, bounds);
                        }
                        bool across = state == DockState.DockTopAutoHide || state == DockState.DockBottomAutoHide;
                        using (StringFormat format = new StringFormat { Alignment = StringAlignment.Center, LineAlignment = StringAlignment.Center, Trimming = StringTrimming.EllipsisCharacter })
                        using (SolidBrush text = new SolidBrush(palette.AutoHideStripDefault.Text.Or(SystemColors.ControlText)))
                        {
                            if (across)
                            {
                                e.Graphics.DrawString(tab.Content.DockHandler.TabText ?? "", Font, text, bounds, format);
                            }
                            else
                            {
                                // Tabs on the left and right edges are written downwards.
                                GraphicsState saved = e.Graphics.Save();
                                e.Graphics.TranslateTransform(bounds.X + bounds.Width / 2f, bounds.Y + bounds.Height / 2f);
                                e.Graphics.RotateTransform(90);
                                e.Graphics.DrawString(tab.Content.DockHandler.TabText ?? "", Font, text,
                                    new RectangleF(-bounds.Height / 2f, -bounds.Width / 2f, bounds.Height, bounds.Width), format);
                                e.Graphics.Restore(saved);
                            }
                        }
                    }
                }
            }
        }
    }

    /// <summary>DockPanelSuite's own dock window, which only its subclasses may make.</summary>
    internal sealed class PlainDockWindow : DockWindow
    {
        public PlainDockWindow(DockPanel dockPanel, DockState dockState) : base(dockPanel, dockState) { }
    }

    /// <summary>The outline of where a dragged window would go: the stand-in shows none.</summary>
    internal sealed class PlainDockOutline : DockOutlineBase
    {
        /// <summary>
        /// The theme's outline shows a translucent box over the place where the dragged window
        /// would dock, while here showing and closing do nothing.
        /// </summary>
        protected override void OnShow() { }

        protected override void OnClose() { }
    }

    /// <summary>The cross of five targets shown over a pane while a window is dragged.</summary>
    internal sealed class PaneIndicator : PictureBox, DockPanel.IPaneIndicator
    {
        /// <summary>The width and height of the cross: three targets of 32 pixels.</summary>
        internal const int Side = 96;
        private const int Cell = Side / 3;

        private readonly Image _plain;
        private readonly Image _hot;
        private DockStyle _status = DockStyle.None;

        public PaneIndicator(ThemeBase theme)
        {
            _plain = theme.ImageService.Dockindicator_PaneDiamond;
            _hot = theme.ImageService.Dockindicator_PaneDiamond_Hotspot;
            SizeMode = PictureBoxSizeMode.AutoSize;
            Image = _plain;
            Region = new Region(DisplayingGraphicsPath);
        }

        /// <summary>The cross as a path, in the indicator's own pixels.</summary>
        internal static GraphicsPath Cross()
        {
            GraphicsPath path = new GraphicsPath();
            path.AddPolygon(new[]
            {
                new Point(Cell, 0), new Point(2 * Cell, 0), new Point(2 * Cell, Cell), new Point(Side, Cell),
                new Point(Side, 2 * Cell), new Point(2 * Cell, 2 * Cell), new Point(2 * Cell, Side), new Point(Cell, Side),
                new Point(Cell, 2 * Cell), new Point(0, 2 * Cell), new Point(0, Cell), new Point(Cell, Cell),
            });
            return path;
        }

        public GraphicsPath DisplayingGraphicsPath => Cross();

        public DockStyle Status
        {
            get { return _status; }
            set
            {
                _status = value;
                // Any target other than None switches the whole cross to the hot picture. The
                // theme's indicator highlights only the target under the pointer.
                Image = value == DockStyle.None ? _plain : _hot;
            }
        }

        /// <summary>Which target a screen point is over: the middle one fills the pane.</summary>
        public DockStyle HitTest(Point pt)
        {
            if (!Visible) return DockStyle.None;
            Point local = PointToClient(pt);
            // The target is found by splitting the cross into 32-pixel cells. For example, a local
            // point at (40, 70) gives column 1, row 2, and so Bottom. The theme's indicator reads
            // the pixel colour of its index picture instead.
            if (local.X < 0 || local.Y < 0 || local.X >= Side || local.Y >= Side) return DockStyle.None;
            int column = local.X / Cell, row = local.Y / Cell;
            if (row == 1 && column == 1) return DockStyle.Fill;
            if (row == 0 && column == 1) return DockStyle.Top;
            if (row == 2 && column == 1) return DockStyle.Bottom;
            if (row == 1 && column == 0) return DockStyle.Left;
            if (row == 1 && column == 2) return DockStyle.Right;
            return DockStyle.None;
        }
    }

    /// <summary>A target at an edge of the dock panel, shown while a window is dragged.</summary>
    internal sealed class PanelIndicator : PictureBox, DockPanel.IPanelIndicator
    {
        private readonly DockStyle _dockStyle;
        private DockStyle _status = DockStyle.None;

        public PanelIndicator(DockStyle dockStyle, ThemeBase theme)
        {
            _dockStyle = dockStyle;
            IImageService images = theme.ImageService;
            switch (dockStyle)
            {
                case DockStyle.Left: Image = images.DockIndicator_PanelLeft; break;
                case DockStyle.Right: Image = images.DockIndicator_PanelRight; break;
                case DockStyle.Top: Image = images.DockIndicator_PanelTop; break;
                case DockStyle.Bottom: Image = images.DockIndicator_PanelBottom; break;
                default: Image = images.DockIndicator_PanelFill; break;
            }
            SizeMode = PictureBoxSizeMode.AutoSize;
        }

        public DockStyle Status
        {
            get { return _status; }
            set
            {
                _status = value;
                BorderStyle = value == DockStyle.None ? BorderStyle.None : BorderStyle.FixedSingle;
            }
        }

        public DockStyle HitTest(Point pt)
        {
            return Visible && ClientRectangle.Contains(PointToClient(pt)) ? _dockStyle : DockStyle.None;
        }
    }
}
