using System;
using System.Windows;

namespace CyleNia.TIProGUI.TopListV2
{
    public static class TreemapPixels
    {
        /// <summary>
        /// A zero, negative, NaN or infinite scale falls back to 1 so snapping never divides by
        /// zero.
        /// </summary>
        private static double Scale(double pixelsPerDip) =>
            pixelsPerDip > 0 && !double.IsInfinity(pixelsPerDip) ? pixelsPerDip : 1;

        // 1e-7 keeps a value the binary form put a whisper short of a boundary
        // from rounding down past it.
        public static double Snap(double position, double pixelsPerDip)
        {
            double scale = Scale(pixelsPerDip);
            // Midpoints round away from zero, e.g. 2.5 device pixels snaps to 3.
            return Math.Round(position * scale + 1e-7, MidpointRounding.AwayFromZero) / scale;
        }

        // Each edge is rounded on its own; width and height are derived by
        // difference and clamped.
        public static Rect Snap(Rect rect, double pixelsPerDip)
        {
            double x = Snap(rect.Left, pixelsPerDip);
            double y = Snap(rect.Top, pixelsPerDip);
            return new Rect(x, y, Math.Max(0, Snap(rect.Right, pixelsPerDip) - x),
                Math.Max(0, Snap(rect.Bottom, pixelsPerDip) - y));
        }

        // The body inside a tile's rect, again snapped edge by edge, so every
        // boundary's width is rounded exactly once.
        public static Rect Cell(Rect at, double gap, double pixelsPerDip)
        {
            double scale = Scale(pixelsPerDip);
            // The gap is at least one device pixel, e.g. a 1-DIP gap at 125% rounds to 1 pixel,
            // 0.8 DIP.
            double wide = Math.Max(1, Math.Round(gap * scale)) / scale;
            double x = Snap(at.Left, pixelsPerDip), y = Snap(at.Top, pixelsPerDip);
            double right = Snap(at.Right, pixelsPerDip) - wide, bottom = Snap(at.Bottom, pixelsPerDip) - wide;
            return new Rect(x, y, Math.Max(0, right - x), Math.Max(0, bottom - y));
        }

        public static double FontSize(double size, double pixelsPerDip)
        {
            double scale = Scale(pixelsPerDip);
            // Rounded to whole device pixels, and never below one pixel.
            return Math.Max(1, Math.Round(size * scale, MidpointRounding.AwayFromZero)) / scale;
        }

        public static double FontSizeDown(double size, double pixelsPerDip)
        {
            double scale = Scale(pixelsPerDip);
            // Rounds down, so a shrunk size never exceeds the room it was fitted to.
            return Math.Max(1, Math.Floor(size * scale + 1e-7)) / scale;
        }

        // The nominal size when the text fits, otherwise a size shrunk to the room
        // but never below the smallest allowed size.
        public static double FitSize(double size, double measuredWidth, double room, double least, double pixelsPerDip)
        {
            double nominal = FontSize(size, pixelsPerDip);
            if (!(measuredWidth > room) || !(measuredWidth > 0)) return nominal;
            double floor = FontSizeDown(least, pixelsPerDip);
            // Scales by room over width, e.g. 20 at 200 wide into 150 gives 15, then not below the
            // least size.
            return Math.Max(floor, FontSizeDown(nominal * room / measuredWidth, pixelsPerDip));
        }
    }
}
