/*
 * Draws a button with an optional rounded outline. The base button is painted first and is then
 * covered by two filled paths: the full area in BorderColor, then an area inset by 1px in
 * BackColor, which leaves a 1px border. The text is drawn last, centered and word-wrapped over the
 * whole client area.
 */
namespace CyleNia.TIProGUI.Charting.Controls.RoundedButton {
    using System.Drawing.Drawing2D;
    using System.Drawing;
    using System.Windows.Forms;

    public partial class RounedButtonControl :Button {

        public Color BorderColor { get; set; }

        /// <summary>
        /// Used as the corner arc's width and height, so it works as a diameter. A value of 0 or
        /// less gives square corners.
        /// </summary>
        public int Round { get; set; }

        public RounedButtonControl() {
            InitializeComponent();
        }

        protected override void OnPaint(PaintEventArgs pe) {
            base.OnPaint(pe);

            var r = new Rectangle(0, 0, Width, Height);

            using(var gp = CreatePath(r, Round)) {

                var borderColorBrush = new SolidBrush(BorderColor);
                pe.Graphics.FillPath(borderColorBrush, gp);

            }


            // For example, a 100x45 button gets an inner fill of 98x43 starting at (1,1).
            r = new Rectangle(1, 1, Width - 2, Height - 2);

            using(var gp = CreatePath(r, Round)) {

                var borderColorBrush = new SolidBrush(BackColor);
                pe.Graphics.FillPath(borderColorBrush, gp);

            }

            // WordBreak lets long captions wrap onto more lines instead of being clipped on one
            // line.
            var sf = TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter | TextFormatFlags.WordBreak;

            TextRenderer.DrawText(pe.Graphics, Text, Font, ClientRectangle, ForeColor, sf);
           

        }

        /// <summary>
        /// Each positive nRadius adds four 90-degree corner arcs, clockwise from the top-left.
        /// CloseFigure joins them with straight edges. Otherwise the path is just rect.
        /// </summary>
        public GraphicsPath CreatePath(Rectangle rect, int nRadius) {
            var graphPath = new GraphicsPath();
            graphPath.StartFigure();

            if (nRadius > 0) {
                graphPath.AddArc(rect.X, rect.Y, nRadius, nRadius, 180, 90);
                graphPath.AddArc(rect.Right - nRadius, rect.Y, nRadius, nRadius, 270, 90);
                graphPath.AddArc(rect.Right - nRadius, rect.Bottom - nRadius, nRadius, nRadius, 0, 90);
                graphPath.AddArc(rect.X, rect.Bottom - nRadius, nRadius, nRadius, 90, 90);
            }
            else
                graphPath.AddRectangle(rect);
            graphPath.CloseFigure();
            return graphPath;
        }


    }
}
