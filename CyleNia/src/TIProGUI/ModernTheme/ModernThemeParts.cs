using System;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Animation;

namespace CyleNia.TIProGUI.ModernTheme
{
    /// <summary>Where a point on a modern frame falls, as the frame's hit test answers it.</summary>
    public enum FramePart
    {
        Client,
        Caption,
        SysMenu,
        MaxButton,
        Top,
        TopLeft,
        TopRight
    }

    /// <summary>Which edge of a list row a dragged row would be dropped on.</summary>
    public enum McDropEdge
    {
        None,
        Start,
        End
    }

    public delegate void McReorderedEventHandler(object sender, McReorderedEventArgs e);

    /// <summary>The colors of one 3D block: its top, its two sides and its end.</summary>
    public struct BlockFaces
    {
        public Color Top;
        public Color Deep;
        public Color Bright;
        public Color End;
    }

    /// <summary>
    /// The CSS cubic-bezier timing curve from (0,0) to (1,1) through two control points.
    /// </summary>
    public sealed class CubicBezierEase : Freezable, IEasingFunction
    {
        readonly double _x1, _y1, _x2, _y2;

        public CubicBezierEase(double x1, double y1, double x2, double y2)
        {
            _x1 = x1;
            _y1 = y1;
            _x2 = x2;
            _y2 = y2;
        }

        public static CubicBezierEase Frozen(double x1, double y1, double x2, double y2)
        {
            CubicBezierEase ease = new CubicBezierEase(x1, y1, x2, y2);
            ease.Freeze();
            return ease;
        }

        public double Ease(double normalizedTime)
        {
            double x = Math.Max(0, Math.Min(1, normalizedTime));
            // Newton steps find the curve parameter whose x is the time, with bisection as the
            // fallback where the slope is too flat.
            double t = x;
            for (int i = 0; i < 8; i++)
            {
                double error = Curve(t, _x1, _x2) - x;
                if (Math.Abs(error) < 1e-6)
                    return Curve(t, _y1, _y2);
                double slope = Slope(t, _x1, _x2);
                if (Math.Abs(slope) < 1e-6)
                    break;
                t -= error / slope;
            }
            double low = 0, high = 1;
            t = x;
            for (int i = 0; i < 30; i++)
            {
                double value = Curve(t, _x1, _x2);
                if (Math.Abs(value - x) < 1e-6)
                    break;
                if (value < x) low = t; else high = t;
                t = (low + high) / 2;
            }
            return Curve(t, _y1, _y2);
        }

        static double Curve(double t, double p1, double p2)
        {
            double u = 1 - t;
            return 3 * u * u * t * p1 + 3 * u * t * t * p2 + t * t * t;
        }

        static double Slope(double t, double p1, double p2)
        {
            double u = 1 - t;
            return 3 * u * u * p1 + 6 * u * t * (p2 - p1) + 3 * t * t * (1 - p2);
        }

        protected override Freezable CreateInstanceCore()
        {
            return new CubicBezierEase(_x1, _y1, _x2, _y2);
        }
    }
}
