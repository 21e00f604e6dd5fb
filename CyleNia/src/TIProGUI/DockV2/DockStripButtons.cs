/*
 * Paints one or two drawn buttons, the add and optionally More..., in the dock palette's colours,
 * and reports clicks to the owning pane. The pane sizes this control with WidthFor and sets
 * HasMore. RectangleOf lays the buttons out and is shared by painting, hit testing and the click
 * report. The mouse handlers track the hovered and pressed button indices and invalidate to
 * repaint. A click counts only when the left button is released over the same button it went down
 * on.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

using WeifenLuo.WinFormsUI.Docking;

namespace CyleNia.TIProGUI.DockV2;

/// <summary>
/// The two buttons the VS2013 strip does not have: Add, left, adds a window here;
/// More..., right, offers the dock's own options.
///
/// The buttons are painted, not bitmaps, in the colours of the dock's palette.
/// </summary>
internal sealed class DockStripButtons : Control
{
    internal const int ButtonWidth = 26;
    internal const int Gap = 2;
    internal const int RightMargin = 4;

    /// <summary>
    /// The result covers the buttons, a gap on each side and the right margin. With More...: 2*26+2
    /// = 54, plus 4 for the gaps, plus 4 for the margin, gives 62. Without it: 26+4+4 = 34. This
    /// matches RectangleOf, where the last button ends 6 pixels short of the width.
    /// </summary>
    internal static int WidthFor(bool more) => (more ? 2 * ButtonWidth + Gap : ButtonWidth) + 2 * Gap + RightMargin;

    private bool _hasMore;

    /// <summary>
    /// Whether More... is shown beside the add.
    /// </summary>
    internal bool HasMore
    {
        get { return _hasMore; }
        set { if (_hasMore != value) { _hasMore = value; Invalidate(); } }
    }
    private const int UnderlineHeight = 3;
    internal const int LineThickness = 2;

    private readonly ModernDockPane _pane;
    private readonly ToolTip _tip = new ToolTip();
    /// <summary>
    /// Both hold a button index, with -1 for none. _hot is the button under the pointer; _down is
    /// the button the left mouse button went down on.
    /// </summary>
    private int _hot = -1, _down = -1;

    public DockStripButtons(ModernDockPane pane)
    {
        _pane = pane;
        // With user painting and double buffering, each repaint is drawn whole off screen.
        // ResizeRedraw repaints the control when the pane resizes it.
        SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw
            | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
        TabStop = false;
    }

    protected override void Dispose(bool disposing)
    {
        // The tooltip belongs to this control, so it goes when the control does.
        if (disposing) _tip.Dispose();
        base.Dispose(disposing);
    }

    /// <summary>
    /// One of the buttons, 0 for the add and 1 for More..., empty for More... when it is not
    /// shown. Client coordinates, or screen ones.
    /// </summary>
    internal Rectangle RectangleOf(int which, bool screen)
    {
        if (which == 1 && !HasMore) return Rectangle.Empty;
        // Button 0 starts at x = 2 and button 1 at x = 26+2+2 = 30.
        int at = (which == 0 ? 0 : ButtonWidth + Gap) + Gap;
        // The height leaves room below for the tab underline and line, but is never under 10. For
        // example, a 30 pixel high control gives 30-2-3-2 = 23.
        Rectangle rect = new Rectangle(at, 2, ButtonWidth, Math.Max(10, Height - 2 - UnderlineHeight - LineThickness));
        return screen ? RectangleToScreen(rect) : rect;
    }

    private int ButtonAt(Point client)
    {
        for (int i = 0; i < (HasMore ? 2 : 1); i++)
        {
            if (RectangleOf(i, false).Contains(client))
            {
                return i;
            }
        }
        return -1;
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        var palette = _pane.DockPanel == null ? null : _pane.DockPanel.Theme.ColorPalette;
        if (palette == null)
        {   /* Without the dock's colours, the system control colour is painted */
            e.Graphics.Clear(SystemColors.Control);
            return;
        }
        Graphics g = e.Graphics;
        g.Clear(palette.MainWindowActive.Background);
        g.SmoothingMode = SmoothingMode.AntiAlias;
        for (int i = 0; i < (HasMore ? 2 : 1); i++)
        {
            /* A hovered or pressed button gets a rounded face in the palette's overflow button
               colours; the mark takes the matching glyph colour. */
            Rectangle back = RectangleOf(i, false);
            // A button looks pressed only while the pointer is still over it. Dragging off a
            // pressed button shows it merely unhovered.
            bool hot = _hot == i, pressed = _down == i && _hot == i;
            if (hot || pressed)
            {
                HoveredButtonPalette hue = pressed ? palette.OverflowButtonPressed : palette.OverflowButtonHovered;
                using (GraphicsPath rct = RoundedRectangle(back, 4))
                using (SolidBrush brush = new SolidBrush(hue.Background))
                    g.FillPath(brush, rct);
            }
            Color glyph = hot || pressed
                ? pressed ? palette.OverflowButtonPressed.Glyph : palette.OverflowButtonHovered.Glyph
                : palette.OverflowButtonDefault.Glyph;
            if (i == 0)
            {
                DrawPlus(g, back, glyph);
            }
            else
            {
                DrawDots(g, back, glyph);
            }
        }
    }

    /// <summary>The button's face with rounded corners.</summary>
    private static GraphicsPath RoundedRectangle(Rectangle r, int radius)
    {
        GraphicsPath rct = new GraphicsPath();
        int diameter = radius * 2;
        rct.AddArc(r.X, r.Y, diameter, diameter, 180, 90);
        // The -1 keeps the right and bottom arcs inside the rectangle, since Right and Bottom lie
        // one past its last pixel.
        rct.AddArc(r.Right - diameter - 1, r.Y, diameter, diameter, 270, 90);
        rct.AddArc(r.Right - diameter - 1, r.Bottom - diameter - 1, diameter, diameter, 0, 90);
        rct.AddArc(r.X, r.Bottom - diameter - 1, diameter, diameter, 90, 90);
        rct.CloseFigure();
        return rct;
    }

    private static void DrawPlus(Graphics g, Rectangle r, Color color)
    {
        float cx = r.X + r.Width / 2f, cy = r.Y + r.Height / 2f;
        // Each arm reaches 0.26 of the shorter side from the centre. A 26 by 23 face gives arms of
        // about 6 pixels.
        float a = Math.Min(r.Width, r.Height) * 0.26f;
        using (Pen pen = new Pen(color, 1.6f))
        {
            g.DrawLine(pen, cx - a, cy, cx + a, cy);
            g.DrawLine(pen, cx, cy - a, cx, cy + a);
        }
    }

    private static void DrawDots(Graphics g, Rectangle r, Color color)
    {
        float cx = r.X + r.Width / 2f, cy = r.Y + r.Height / 2f;
        float step = 5f, radius = 1.5f;
        using (SolidBrush brush = new SolidBrush(color))
        {
            for (int i = -1; i <= 1; i++)
            {
                // Three dots of radius 1.5, centred 5 pixels apart at cx-5, cx and cx+5.
                g.FillEllipse(brush, cx + i * step - radius, cy - radius, radius * 2, radius * 2);
            }
        }
    }

    protected override void OnMouseMove(MouseEventArgs e)
    {
        base.OnMouseMove(e);
        int hot = ButtonAt(e.Location);
        if (hot != _hot)
        {
            _hot = hot;
            // The text changes only when the hovered button changes. Off the buttons it is null.
            _tip.SetToolTip(this, hot == 0 ? "Add a window here"
                : hot == 1 ? "This dock's options" : null);
            Invalidate();
        }
    }

    protected override void OnMouseLeave(EventArgs e)
    {
        base.OnMouseLeave(e);
        if (_hot != -1 || _down != -1)
        {
            _hot = -1;
            _down = -1;
            Invalidate();
        }
    }

    protected override void OnMouseDown(MouseEventArgs e)
    {
        base.OnMouseDown(e);
        if (e.Button == MouseButtons.Left)
        {
            // A press outside both buttons stores -1, so the release that follows reports nothing.
            _down = ButtonAt(e.Location);
            Invalidate();
        }
    }

    protected override void OnMouseUp(MouseEventArgs e)
    {
        base.OnMouseUp(e);
        // _down is cleared on any release so the button repaints unpressed. The copy decides
        // whether the release completes a click.
        int down = _down;
        _down = -1;
        Invalidate();
        if (e.Button == MouseButtons.Left && down >= 0 && down == ButtonAt(e.Location))
        {
            // The screen rectangle lets the pane place its menu under the clicked button.
            _pane.ButtonPressed(down, RectangleOf(down, true));
        }
    }
}
