/*
 * Two user controls each wrap a label whose Tag holds a ColumnInfo, read that column's number from
 * a RowData through DetailsHelper.WireName, and paint a graphic behind the label in
 * OnPaintBackground. CylinderControl fills a bar that grows left or right from the centre
 * depending on whether the value is below or above 50, then shades it to look round. ConeControl
 * writes the value into the label and draws nested triangles whose length is proportional to the
 * value. In both controls a value of exactly 0 draws nothing beyond the base background. The
 * constructors reparent the given label, which takes it out of any container it was in.
 */
using System.Drawing;
using System.Windows.Forms;
using CyleNia.MiscSupport;
using CyleNia.ZenbeLio;

namespace CyleNia.TIProGUI.EnhancedSingleStockWindow {
    public class CylinderControl : UserControl {
        private Label _label;
        private RowData _rowData;

        /// <summary>
        /// Height is twice the label font size. The label fills the full width with right-aligned
        /// text, and its transparent back colour lets the painted bar show through behind it.
        /// </summary>
        public CylinderControl(Label label, RowData rowData, double cylinderWidth) {
            double num = label.Font.Size * 2.0;
            Height = System.Convert.ToInt32(num);
            Width = System.Convert.ToInt32(cylinderWidth);
            Anchor = AnchorStyles.Right;
            _rowData = rowData;
            _label = label;
            _label.Parent = this;
            _label.BackColor = Color.Transparent;
            Controls.Add(label);
            _label.Location = new Point(0, 0);
            _label.AutoSize = false;
            _label.Width = Width;
            _label.TextAlign = ContentAlignment.MiddleRight;
            Invalidate();
        }
        public Label EmbeddedLabel {
            get {
                return _label;
            }
            set {
                _label = value;
            }
        }

        public RowData EmbeddedRowData {
            get {
                return _rowData;
            }
            set {
                _rowData = value;
            }
        }

        protected override void OnPaintBackground(PaintEventArgs e) {
            base.OnPaintBackground(e);
            // Cast label to ColumnInfo
            ColumnInfo label = (ColumnInfo)_label.Tag;

            double rowCell;
            // See what is in cell
            string wireName = DetailsHelper.WireName(label);
            rowCell = _rowData.GetAsDouble(wireName, 0);

            // The bar starts from a white fill. Values below 0 fill the whole control red, values
            // above 100 fill it lime green, and exactly 50 stays white.
            if (rowCell != 0) {
                Rectangle clip = ClientRectangle;
                int middle = (int)(clip.Width / 2.0) + clip.X;
                Brush brush = new SolidBrush(Color.White);
                e.Graphics.FillRectangle(brush, clip);

                brush.Dispose();

                Rectangle newClip = clip;

                if (rowCell < 0d) {
                    Brush redBrush = new SolidBrush(Color.Red);
                    rowCell = 0d;
                    e.Graphics.FillRectangle(redBrush, clip);
                    redBrush.Dispose();
                } else if (rowCell > 100.0) {
                    Brush greenBrush = new SolidBrush(Color.LimeGreen);
                    rowCell = 100d;
                    e.Graphics.FillRectangle(greenBrush, clip);
                    greenBrush.Dispose();
                } else if (rowCell < 50.0) {
                    Brush redBrush = new SolidBrush(Color.FromArgb(getAlpha(rowCell), Color.Red));
                    // For values under 50 the red band runs from the centre leftward over (50 −
                    // value)% of the width: with width 200 and value 20, newClip.Width is 40, so
                    // the band is 60 wide, spans x 40 to 100, and has alpha 153.
                    newClip.Width = (int)(newClip.Width * (rowCell / 100.0));
                    Rectangle temp = clip;
                    temp.Width = (int)((clip.Width / 2.0) - (double)newClip.Width);
                    temp.Location = new Point((middle - temp.Width), clip.Y);
                    e.Graphics.FillRectangle(redBrush, temp);
                    redBrush.Dispose();
                } else if (rowCell == 50d) {
                    Brush greyBrush = new SolidBrush(Color.White);
                    e.Graphics.FillRectangle(greyBrush, clip);
                    greyBrush.Dispose();
                } else {
                    Brush greenBrush = new SolidBrush(Color.FromArgb(getAlpha(rowCell), Color.LimeGreen));
                    // For values over 50 the green band runs from the centre rightward: with width
                    // 200 and value 80, 160 − 100 gives 60, so it spans x 100 to 160 with alpha
                    // 204.
                    newClip.Width = (int)(newClip.Width * (rowCell / 100.0));
                    newClip.Width = newClip.Width - (int)((double)(clip.Width / 2.0));
                    newClip.Location = new Point(middle, clip.Y);
                    e.Graphics.FillRectangle(greenBrush, newClip);
                    greenBrush.Dispose();
                }

                // The cylinder shading is laid over whatever colour was just drawn, in every
                // non-zero case.
                MakeCylinder(e.Graphics, clip);
            }
        }
        /// <summary>
        /// Alpha rises in steps of 51 for each band of 10 away from 50: (40,50) and (50,60) give
        /// 51, while below 10 and from 90 up give 255. Exactly 50 gives 0, and negative input falls
        /// into the below-10 band.
        /// </summary>
        public static int getAlpha(double cell) {
            int alpha = 0;
            if (cell < 50) {
                if (cell < 10d) {
                    alpha = 255;
                } else if (cell < 20d) {
                    alpha = 204;
                } else if (cell < 30d) {
                    alpha = 153;
                } else if (cell < 40d) {
                    alpha = 102;
                } else {
                    alpha = 51;
                }
            } else if (cell > 50) {
                if (cell < 60d) {
                    alpha = 51;
                } else if (cell < 70d) {
                    alpha = 102;
                } else if (cell < 80d) {
                    alpha = 153;
                } else if (cell < 90d) {
                    alpha = 204;
                } else {
                    alpha = 255;
                }
            }
            return alpha;
        }


        public static void MakeCylinder(Graphics g, Rectangle rect) {
            // The two end colours are placeholders, because InterpolationColors below replaces
            // them with the five-stop blend.
            var gradient = new System.Drawing.Drawing2D.LinearGradientBrush(rect, Color.Transparent, Color.Transparent, System.Drawing.Drawing2D.LinearGradientMode.Vertical);
            var blend = new System.Drawing.Drawing2D.ColorBlend(5);
            // The variable i controls the alpha at both ends of the gradient.
            int i = 145;
            blend.Colors[0] = Color.FromArgb(i, 75, 75, 75);
            blend.Positions[0] = 0f;

            blend.Colors[1] = Color.FromArgb(0, 255, 255, 255);
            blend.Positions[1] = 0.25f;

            blend.Colors[2] = Color.FromArgb(0, 255, 255, 255);
            blend.Positions[2] = 0.30f;

            // Stops 2 and 3 sit 0.00001 apart and both are fully transparent, so the change from
            // the white-tinted top half to the black-tinted bottom is sharp instead of gradual.
            // The top fades from grey at alpha 145 to clear by 25%, and the bottom darkens from
            // clear at 30% to black at alpha 145.
            blend.Colors[3] = Color.FromArgb(0, 0, 0, 0);
            blend.Positions[3] = 0.30001f;

            blend.Colors[4] = Color.FromArgb(i, 0, 0, 0);
            blend.Positions[4] = 1f;

            gradient.InterpolationColors = blend;
            g.FillRectangle(gradient, rect);
            gradient.Dispose();
        }
    }

    public class ConeControl : UserControl {
        private Label _label;
        private RowData _rowData;

        /// <summary>
        /// Height is 2.4 times the font size, and the width is raised to at least the measured
        /// label text width plus 5.
        /// </summary>
        public ConeControl(Label label, RowData rowData, double cylinderWidth) {
            double num = label.Font.Size * 2.4;
            Height = System.Convert.ToInt32(num);
            SizeF MeasuredText = label.CreateGraphics().MeasureString(label.Text, label.Font);
            if (cylinderWidth < MeasuredText.Width + 5) {
                cylinderWidth = MeasuredText.Width + 5;
            }

            Width = System.Convert.ToInt32(cylinderWidth);
            Anchor = AnchorStyles.Right;
            _rowData = rowData;
            _label = label;
            _label.Parent = this;
            _label.ForeColor = Color.White;
            _label.BackColor = Color.Transparent;
            Controls.Add(label);
            _label.Location = new Point(0, 0);
            _label.AutoSize = false;
            _label.Width = Width;
            _label.TextAlign = ContentAlignment.MiddleRight;
            Invalidate();
        }
        public Label EmbeddedLabel {
            get {
                return _label;
            }
            set {
                _label = value;
            }
        }

        public RowData EmbeddedRowData {
            get {
                return _rowData;
            }
            set {
                _rowData = value;
            }
        }

        protected override void OnPaintBackground(PaintEventArgs e) {
            base.OnPaintBackground(e);
            // Cast label to ColumnInfo
            var label = (ColumnInfo)_label.Tag;

            double rowCell;
            string wireName = DetailsHelper.WireName(label);
            // Get row cell as double
            rowCell = _rowData.GetAsDouble(wireName, 0);

            if (rowCell != 0) {
                // The label shows the value with thousands separators and one decimal, so 1234.56
                // appears as "1,234.6".
                string strDouble = string.Format("{0:#,##0.0}", rowCell);
                _label.Text = strDouble;

                // If label is too wide make cone wider
                if (_label.PreferredWidth + 5 > _label.Width) {
                    int currentWidth = Width;
                    Width = _label.PreferredWidth + 5;
                    _label.Width = _label.PreferredWidth + 5;
                    _label.Left = 0;
                    // When the label needs more room, the control widens and its Left moves back
                    // by the same amount, keeping the right edge fixed to match the right anchor.
                    Left -= (Width - currentWidth);
                }

                Rectangle clip = ClientRectangle;

                // Cone length is that percentage of the client width, at least 1: width 80 with
                // value 25 gives 20. Values over 100 make it longer than the control, and the clip
                // in DrawTheCones cuts it off.
                int coneWidth = (int)((double)clip.Width * (rowCell / 100.0));
                if (coneWidth <= 1) {
                    coneWidth = 1;
                }

                // A near-black background sits behind the white label text and the cones.
                BackColor = Color.FromArgb(0, 0, 9);

                DrawTheCones(rowCell, clip, coneWidth, e.Graphics);
            }
        }
        /// <summary>
        /// Nothing is drawn unless the value is positive. Each triangle has its base on the left
        /// edge and its apex at mid-height, and they are drawn blue at full length, then dark
        /// magenta at 10%, then dark green at 1%, so each narrower one lies on top of the wider
        /// one.
        /// </summary>
        public static void DrawTheCones(double cellAsDouble, Rectangle destination, int coneWidth, Graphics graphics) {

            SolidBrush backBrush = new SolidBrush(Color.White);

            if (cellAsDouble > 0) {
                // Clipping to the destination keeps oversized cones inside the control. Afterwards
                // ResetClip removes all clipping from the Graphics, and smoothing is set back to
                // None rather than to its earlier value.
                graphics.SetClip(destination, System.Drawing.Drawing2D.CombineMode.Intersect);
                graphics.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.HighQuality;

                Point[] BluePacket = new Point[]{
                    new Point(destination.X,destination.Y),
                    new Point((destination.X + coneWidth),destination.Y + (int)(destination.Height/2.0)),
                    new Point(destination.X,destination.Y + destination.Height)
                    };
                System.Drawing.Brush bluePacketBrush = new System.Drawing.SolidBrush(Color.FromArgb(15, 28, 239));
                graphics.FillPolygon(bluePacketBrush, BluePacket);

                Point[] Purple1 = new Point[]{
                    new Point(destination.X,destination.Y),
                    new Point(destination.X + (int)(coneWidth*0.1),destination.Y + (int)(destination.Height/2.0)),
                    new Point(destination.X,destination.Y + destination.Height)
                    };
                System.Drawing.Brush Purple1Brush = new System.Drawing.SolidBrush(Color.DarkMagenta);
                graphics.FillPolygon(Purple1Brush, Purple1);

                Point[] DarkGreenPacket = new Point[]{
                    new Point(destination.X,destination.Y),
                    new Point(destination.X + (int)(coneWidth*0.01),destination.Y + (int)(destination.Height/2.0)),
                    new Point(destination.X,destination.Y + destination.Height)
                    };
                System.Drawing.Brush darkGreenBrush = new System.Drawing.SolidBrush(Color.FromArgb(12, 70, 21));
                graphics.FillPolygon(darkGreenBrush, DarkGreenPacket);

                bluePacketBrush.Dispose();
                Purple1Brush.Dispose();
                darkGreenBrush.Dispose();

                graphics.ResetClip();
                graphics.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.None;
            }

            backBrush.Dispose();
        }
    }
}
