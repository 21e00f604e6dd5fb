using System;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Media;

namespace CyleNia.TIProGUI.ChartV2
{
    /// <summary>
    /// A perspective plane: a rectangle of the given size is mapped onto a
    /// quadrilateral whose left side is shortened, its top corner lowered by
    /// TopCorner and its bottom corner raised by FarCorner of the height,
    /// and whose right bottom corner is raised by SideCorner of the height.
    /// </summary>
    public sealed class Plane3D
    {
        public const double FarCorner = 0.12;
        public const double SideCorner = 0.05;
        public const double TopCorner = 0.02;

        public const double Room = 12.0;

        /// <summary>
        /// The bounds of a box's depth.
        /// </summary>
        public const double MostDepth = 16.0;
        public const double LeastDepth = 1.5;

        /// <summary>
        /// A box rises this share of its depth.
        /// </summary>
        public const double Rise = 0.9;

        public const double RibbonRise = 0.55;

        public const double FrontShare = 0.58;

        public const double RibbonDepth = 10.0;

        public const double StemDepth = 4.0;

        public const double Glow = 14.0;

        /// <summary>
        /// The plane with the default corners for a width and height.
        /// </summary>
        /// <returns>A flat plane, when the size is not positive.</returns>
        public static Plane3D Kite(double width, double height)
        {
            return Kite(width, height, FarCorner, SideCorner, TopCorner);
        }

        private Plane3D(double width, double height, double far, double side, double top)
        {
            _width = width;
            _height = height;
            // Corners in order: top left lowered by top, top right at the corner, bottom right
            // raised by side, bottom left raised by far.
            double ax = 0, ay = top * height;
            double bx = width, by = 0;
            double gx = width, gy = (1 - side) * height;
            double sx = 0, sy = (1 - far) * height;
            double dx1 = bx - gx, dy1 = by - gy;
            double dx2 = sx - gx, dy2 = sy - gy;
            double ex = ax - bx + gx - sx, ey = ay - by + gy - sy;
            double det = dx1 * dy2 - dx2 * dy1;
            // Solves the projective map taking the unit square's corners to the four corners; g
            // and h are zero for a parallelogram.
            _g = (ex * dy2 - dx2 * ey) / det;
            _h = (dx1 * ey - ex * dy1) / det;
            _a = bx - ax + _g * bx;
            _b = sx - ax + _h * sx;
            _c = ax;
            _d = by - ay + _g * by;
            _e = sy - ay + _h * sy;
            _f = ay;
        }

        /// <returns>A flat plane, when the size is not positive.</returns>
        public static Plane3D Kite(double width, double height, double far, double side, double top)
        {
            // The negated comparisons also send NaN sizes to the flat plane.
            if (!(width > 0) || !(height > 0))
                return Flat;
            return new Plane3D(width, height, far, side, top);
        }

        public bool IsFlat { get { return _flat; } }

        /// <summary>
        /// Where a point of the flat rectangle lands on the plane.
        /// </summary>
        public Point Map(double x, double y)
        {
            if (_flat)
                return new Point(x, y);
            double u = x / _width;
            double v = y / _height;
            // The projective divisor: a point's position on the plane depends on depth as well as
            // place.
            double w = _g * u + _h * v + 1;
            return new Point((_a * u + _b * v + _c) / w, (_d * u + _e * v + _f) / w);
        }

        /// <summary>
        /// The inverse of Map: the point of the flat rectangle under a point of the plane.
        /// </summary>
        public Point Unmap(double x, double y)
        {
            if (_flat)
                return new Point(x, y);
            // Inverse of the 3-by-3 projection applied to (x, y, 1); the shared determinant is
            // cancelled by the division.
            double det = (_d * _h - _e * _g) * x + (_b * _g - _a * _h) * y + (_a * _e - _b * _d);
            double u = ((_e - _f * _h) * x + (_c * _h - _b) * y + (_b * _f - _c * _e)) / det;
            double v = ((_f * _g - _d) * x + (_a - _c * _g) * y + (_c * _d - _a * _f)) / det;
            return new Point(u * _width, v * _height);
        }

        /// <summary>
        /// A weight from 0 to 1 that grows toward the right and toward the top; 1 on a flat plane.
        /// </summary>
        public double Near(double x, double y)
        {
            if (_flat)
                return 1.0;
            double u = Math.Min(1.0, Math.Max(0.0, x / _width));
            double v = Math.Min(1.0, Math.Max(0.0, y / _height));
            // The mean of how far right and how far up: the top right corner gives 1 and the
            // bottom left 0.
            return (u + 1.0 - v) / 2.0;
        }

        /// <summary>
        /// A box's depth for a step: 0.42 of it, kept between LeastDepth and MostDepth, rising Rise of that.
        /// </summary>
        public static BoxDepth DepthOf(double step)
        {
            // For step 10: 4.2 across and 3.78 up; step 100 caps at 16 across.
            double step0 = Math.Min(MostDepth, Math.Max(LeastDepth, step * 0.42));
            return new BoxDepth { Across = step0, Up = step0 * Rise };
        }

        /// <summary>
        /// A colour shaded toward white above one and toward black below.
        /// </summary>
        public static Color Shade(Color color, double factor)
        {
            return Color.FromArgb(color.A, Channel(color.R, factor), Channel(color.G, factor), Channel(color.B, factor));
        }

        /// <summary>
        /// Shades a colour written as #rrggbb or rgb()/rgba() and writes it out as rgb(r, g, b).
        /// </summary>
        /// <returns>The colour itself, where it is none of those shapes.</returns>
        public static string Shade(string color, double factor)
        {
            string value = (color ?? "").Trim();
            Match hex = HexColor.Match(value);
            Match rgb = RgbColor.Match(value);
            byte[] source;
            if (hex.Success)
                source = new[] { Hex(hex, 1), Hex(hex, 2), Hex(hex, 3) };
            else if (rgb.Success)
                source = new[] { Dec(rgb, 1), Dec(rgb, 2), Dec(rgb, 3) };
            else
                return color;
            Color shaded = Shade(Color.FromRgb(source[0], source[1], source[2]), factor);
            return "rgb(" + shaded.R.ToString(System.Globalization.CultureInfo.InvariantCulture) + ", " + shaded.G.ToString(System.Globalization.CultureInfo.InvariantCulture) + ", " + shaded.B.ToString(System.Globalization.CultureInfo.InvariantCulture) + ")";
        }

        private static byte Hex(Match m, int group)
        {
            return byte.Parse(m.Groups[group].Value, System.Globalization.NumberStyles.HexNumber, System.Globalization.CultureInfo.InvariantCulture);
        }

        private static byte Dec(Match m, int group)
        {
            // Decimal parts above 255 are clamped to a byte rather than failing the cast.
            return (byte)Math.Min(255, int.Parse(m.Groups[group].Value, System.Globalization.CultureInfo.InvariantCulture));
        }

        /// <summary>
        /// A colour part moves toward white above one and toward black below, kept within a byte.
        /// </summary>
        private static byte Channel(byte part, double factor)
        {
            // A factor of 1.5 moves a part halfway to 255; 0.5 halves it.
            double shaded = factor > 1 ? part + (255 - part) * (factor - 1) : part * factor;
            return (byte)Math.Max(0, Math.Min(255, Math.Floor(Math.Min(255, shaded) + 0.5)));
        }

        public static readonly Plane3D Flat = new Plane3D();
        private readonly bool _flat;
        private readonly double _width;
        private readonly double _height;
        private readonly double _a, _b, _c, _d, _e, _f, _g, _h;

        /// <summary>Colours written as #rrggbb and as rgb() or rgba().</summary>
        private static readonly Regex HexColor = new Regex(@"^#([0-9a-f]{2})([0-9a-f]{2})([0-9a-f]{2})", RegexOptions.IgnoreCase);
        private static readonly Regex RgbColor = new Regex(@"^rgba?\(\s*(\d+)[\s,]+(\d+)[\s,]+(\d+)", RegexOptions.IgnoreCase);

        private Plane3D()
        {
            _flat = true;
        }
    }
}
