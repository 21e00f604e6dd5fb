/*
 * A NumericUpDown that clips itself to a rounded rectangle and repaints its spin buttons with
 * custom colors, images or drawn arrowheads. When the handle is created it sets the clipping
 * region and, by reflection, subscribes to the Paint event of the base class's private button
 * child; each resize recomputes the region. BottomAdjust lifts the region's bottom edge and shifts
 * the down-button half upward. Dispose removes the Paint subscription.
 */
using System.ComponentModel;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;
using System;
using System.Reflection;

namespace CyleNia.TIProGUI
{
    public partial class StyledNumericUpDown : NumericUpDown
    {
        /// <summary>
        /// Zero, the default, or a negative value leaves Region unset, so no rounding happens.
        /// </summary>
        [Category("Appearance")]
        [Description("Radius of the rounded corners.")]
        public int CornerRadius { get; set; }

        /// <summary>
        /// Pixels removed from the region's bottom; half of it moves the down-button area up.
        /// </summary>
        [Category("Appearance")]
        [Description("Overlap amount")]
        public int BottomAdjust { get; set; }

        [Category("Appearance")]
        [Description("Color for the up/down button background (default LightBlue).")]
        public Color ArrowBackColor { get; set; } = Color.LightBlue;

        [Category("Appearance")]
        [Description("Color for drawn arrowheads if no image is provided (default Black).")]
        public Color ArrowForeColor { get; set; } = Color.Black;

        /// <summary>
        /// When set, the image is stretched over the whole upper half of the button area.
        /// </summary>
        [Category("Appearance")]
        [Description("Custom image to use for the Up arrow. If null, we draw a simple arrowhead vector.")]
        public Image UpArrowImage { get; set; }

        [Category("Appearance")]
        [Description("Custom image to use for the Down arrow. If null, we draw a simple arrowhead vector.")]
        public Image DownArrowImage { get; set; }

        // The hidden child button container in NumericUpDown
        private Control _upDownButtons;

        public StyledNumericUpDown()
        {
        }

        /// <summary>
        /// Gets the private "upDownButtons" field of UpDownBase by reflection. If the field is
        /// not found, the standard buttons stay as they are. The null guard keeps Paint subscribed
        /// only once, even if the handle is created again.
        /// </summary>
        private void HookUpDownButtons()
        {
            if (_upDownButtons != null)
                return;

            FieldInfo fi = typeof(UpDownBase)
                .GetField("upDownButtons", BindingFlags.Instance | BindingFlags.NonPublic);
            // The "as" cast yields null if the field holds anything other than a Control, which
            // leaves the buttons unhooked.
            _upDownButtons = fi?.GetValue(this) as Control;

            if (_upDownButtons != null)
            {
                _upDownButtons.Paint += UpDownButtons_Paint;
                // Forces a repaint so the custom look appears without waiting for the next natural
                // redraw.
                _upDownButtons.Invalidate();
            }
        }

        private void UpDownButtons_Paint(object sender, PaintEventArgs e)
        {
            Graphics g = e.Graphics;
            Rectangle rect = _upDownButtons.ClientRectangle;
            // Integer halving: a 20-pixel-high area gives halfH 10, and the down half gets the
            // remainder, e.g. 11 when the height is 21.
            int halfH = rect.Height / 2;

            // Fill top half: "Up"
            Rectangle rectUp = new Rectangle(0, 0, rect.Width, halfH);
            g.FillRectangle(new SolidBrush(ArrowBackColor), rectUp);

            // Draw the up arrow
            DrawUpArrow(g, rectUp);

            // Fill bottom half: "Down"
            Rectangle rectDown = new Rectangle(0, halfH - (this.BottomAdjust / 2), rect.Width, rect.Height - halfH);
            // With height 20 and BottomAdjust 2 the down rectangle starts at 10 - 1 = 9, one pixel
            // over the up half.
            g.FillRectangle(new SolidBrush(ArrowBackColor), rectDown);

            // Draw the down arrow
            DrawDownArrow(g, rectDown);
        }

        private void DrawUpArrow(System.Drawing.Graphics g, System.Drawing.Rectangle bounds)
        {
            if (this.UpArrowImage != null)
            {
                g.DrawImage(this.UpArrowImage, new System.Drawing.Rectangle(bounds.Left, bounds.Top, bounds.Width, bounds.Height));
                return;
            }

            // Default vector-based “^”
            Point center = new Point(bounds.Left + bounds.Width / 2, bounds.Top + bounds.Height / 2);

            using (Pen pen = new Pen(this.ArrowForeColor, 1f))
            {
                // The two strokes form a caret 8 pixels wide and 4 high centred in the rectangle,
                // with the apex above the centre.
                g.DrawLine(pen, center.X - 4, center.Y + 2, center.X, center.Y - 2);
                g.DrawLine(pen, center.X + 4, center.Y + 2, center.X, center.Y - 2);
            }
        }

        private void DrawDownArrow(System.Drawing.Graphics g, System.Drawing.Rectangle bounds)
        {
            if (this.DownArrowImage != null)
            {
                g.DrawImage(this.DownArrowImage, new System.Drawing.Rectangle(bounds.Left, bounds.Top, bounds.Width, bounds.Height));
                return;
            }

            // Default vector-based “v”
            Point center = new Point(bounds.Left + bounds.Width / 2, bounds.Top + bounds.Height / 2);

            using (Pen pen = new Pen(this.ArrowForeColor, 1f))
            {
                // Mirrors the up arrow: ends 2 pixels above the centre, tip 2 pixels below.
                g.DrawLine(pen, center.X - 4, center.Y - 2, center.X, center.Y + 2);
                g.DrawLine(pen, center.X + 4, center.Y - 2, center.X, center.Y + 2);
            }
        }

        private void SetRoundedRegion()
        {
            if (this.CornerRadius > 0)
            {
                Rectangle rect = this.ClientRectangle;
                using (GraphicsPath path = new GraphicsPath())
                {
                    int r = this.CornerRadius;
                    path.StartFigure();
                    // Each arc's bounding square is r wide, so the visible corner radius is r/2.
                    path.AddArc(rect.Left, rect.Top, r, r, 180, 90);
                    path.AddArc(rect.Right - r, rect.Top, r, r, 270, 90);
                    // With a 120x24 client area, r 8 and BottomAdjust 2, the bottom arcs start at
                    // 24 - 8 - 2 = 14, so the region ends at 22 and the lowest 2 pixels are
                    // clipped.
                    path.AddArc(rect.Right - r, (rect.Bottom - r)-this.BottomAdjust, r, r, 0, 90);
                    path.AddArc(rect.Left, (rect.Bottom - r)-this.BottomAdjust, r, r, 90, 90);
                    path.CloseFigure();

                    // A new Region is built on each call from the current client size, which is
                    // why OnResize calls this again.
                    this.Region = new Region(path);
                }
            }
        }

        protected override void OnResize(EventArgs eventargs)
        {
            base.OnResize(eventargs);
            this.SetRoundedRegion();
        }

        protected override void OnHandleCreated(EventArgs e)
        {
            base.OnHandleCreated(e);
            // The base call runs first so the handle and child controls exist before the region is
            // set and the buttons are looked up.
            this.SetRoundedRegion();
            this.HookUpDownButtons();
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                if (this._upDownButtons != null)
                {
                    // Unsubscribes the handler from the child control so it no longer refers to
                    // this instance.
                    this._upDownButtons.Paint -= this.UpDownButtons_Paint;
                }
            }
            base.Dispose(disposing);
        }
    }

}
