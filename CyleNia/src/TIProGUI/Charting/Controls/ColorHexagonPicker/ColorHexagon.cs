using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

namespace CyleNia.TIProGUI.Charting.Controls.ColorHexagonPicker
{
    /// <summary>
    /// A honeycomb of colour cells: white in the middle, hues round the rings, fuller colour
    /// toward the edge. Clicking a cell selects its colour and raises ColorChanged.
    /// </summary>
    public class ColorHexagon : Control
    {
        private const int Rings = 6;
        private readonly List<KeyValuePair<PointF[], Color>> _cells = new List<KeyValuePair<PointF[], Color>>();
        private Color _selectedColor = Color.Empty;

        public delegate void ColorChangedEventHandler(object sender, ColorChangedEventArgs args);

        public event ColorChangedEventHandler ColorChanged;

        public ColorHexagon()
        {
            SetStyle(ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer | ControlStyles.ResizeRedraw | ControlStyles.UserPaint, true);
        }

        public Color SelectedColor
        {
            get { return _selectedColor; }
            set
            {
                _selectedColor = value;
                Invalidate();
            }
        }

        /// <summary>The colour of the cell at axial position (q, r), ring distance from the middle.</summary>
        public static Color CellColor(int q, int r)
        {
            int ring = Math.Max(Math.Abs(q), Math.Max(Math.Abs(r), Math.Abs(-q - r)));
            if (ring == 0)
                return Color.White;
            double x = q + r / 2.0;
            double y = r * Math.Sqrt(3) / 2;
            double hue = (Math.Atan2(-y, x) * 180 / Math.PI + 360) % 360;
            double lightness = 1.0 - 0.5 * ring / Rings;
            return new HslColor(hue, 1.0, lightness).RgbValue;
        }

        private void BuildCells()
        {
            _cells.Clear();
            float size = (float)Math.Min(Width / (Math.Sqrt(3) * (2 * Rings + 1)), Height / (3.0 * Rings + 2));
            float cx = Width / 2f, cy = Height / 2f;
            for (int q = -Rings; q <= Rings; q++)
            {
                for (int r = -Rings; r <= Rings; r++)
                {
                    if (Math.Abs(-q - r) > Rings)
                        continue;
                    float px = cx + size * (float)(Math.Sqrt(3) * (q + r / 2.0));
                    float py = cy + size * 1.5f * r;
                    var points = new PointF[6];
                    for (int i = 0; i < 6; i++)
                    {
                        double angle = Math.PI / 180 * (60 * i - 30);
                        points[i] = new PointF(px + size * (float)Math.Cos(angle), py + size * (float)Math.Sin(angle));
                    }
                    _cells.Add(new KeyValuePair<PointF[], Color>(points, CellColor(q, r)));
                }
            }
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            base.OnPaint(e);
            BuildCells();
            e.Graphics.SmoothingMode = SmoothingMode.AntiAlias;
            foreach (var cell in _cells)
            {
                using (var brush = new SolidBrush(cell.Value))
                    e.Graphics.FillPolygon(brush, cell.Key);
                if (cell.Value.ToArgb() == _selectedColor.ToArgb())
                    e.Graphics.DrawPolygon(Pens.Black, cell.Key);
            }
        }

        protected override void OnMouseClick(MouseEventArgs e)
        {
            base.OnMouseClick(e);
            BuildCells();
            foreach (var cell in _cells)
            {
                using (var path = new GraphicsPath())
                {
                    path.AddPolygon(cell.Key);
                    if (!path.IsVisible(e.Location))
                        continue;
                }
                SelectedColor = cell.Value;
                ColorChanged?.Invoke(this, new ColorChangedEventArgs(cell.Value));
                return;
            }
        }
    }
}
