using System;
using System.Drawing;
using System.Runtime.InteropServices;

namespace CyleNia.TIProGUI.AlertV2
{
    /// <summary>
    /// Rounds the corners of the solid area of a 32-bit image by fading the alpha of the
    /// pixels near each corner. A corner is only eased where its pixel is already solid,
    /// so a corner that is already cut away in the source stays as it is.
    /// </summary>
    public static class AlertIconCorners
    {
        /// <summary>Alpha a pixel must reach to count as the icon's.</summary>
        private const byte Solid = 128;

        /// <summary>
        /// In pixels.
        /// </summary>
        public const double DefaultRadius = 1.5;

        /// <summary>Samples per axis when judging how much of a pixel the curve covers.</summary>
        private const int Samples = 8;

        /// <param name="bgra">
        /// BGRA pixels, <paramref name="stride"/> bytes a row. Edited in place.
        /// </param>
        public static void Round(byte[] bgra, int width, int height, int stride, double radius)
        {
            if (bgra == null)
            {
                throw new ArgumentNullException(nameof(bgra));
            }
            // An empty image or a radius of zero or less leaves every pixel as it is.
            if (width <= 0 || height <= 0 || radius <= 0)
            {
                return;
            }
            // Of the solid pixels, not of the whole frame: rounding the transparent margin
            // around an icon would leave the icon sitting square in the frame.
            int left = width, right = -1, top = height, bottom = -1;
            for (int y = 0; y < height; y++)
            {
                for (int x = 0; x < width; x++)
                {
                    // Row y starts at y * stride. Alpha is byte 3 of each 4-byte BGRA pixel.
                    if (bgra[y * stride + x * 4 + 3] < Solid)
                    {
                        continue;
                    }
                    if (x < left)
                    {
                        left = x;
                    }
                    if (x > right)
                    {
                        right = x;
                    }
                    if (y < top)
                    {
                        top = y;
                    }
                    if (y > bottom)
                    {
                        bottom = y;
                    }
                }
            }
            // No pixel reached Solid, so there is no solid area to round.
            if (right < left)
            {
                return;
            }
            int w = right - left + 1, h = bottom - top + 1;
            // The radius is capped at half the shorter side. For example, a 3 x 10 area with
            // radius 5 gives r = 1.5 and reach = 2.
            double r = Math.Min(radius, Math.Min(w, h) / 2.0);
            int reach = (int)Math.Ceiling(r);
            // A corner that has been cut away in the source is not a corner to ease.
            bool tl = Square(bgra, stride, left, top);
            bool tr = Square(bgra, stride, right, top);
            bool bl = Square(bgra, stride, left, bottom);
            bool br = Square(bgra, stride, right, bottom);
            // Only the pixels within the curve's reach change, so the straight edges keep
            // every pixel they had. A pixel shared by two corners is faded only once.
            for (int dy = 0; dy < reach; dy++)
            {
                for (int dx = 0; dx < reach; dx++)
                {
                    double covered = Coverage(dx, dy, r);
                    // Fully covered pixels are not touched.
                    if (covered >= 1)
                    {
                        continue;
                    }
                    if (tl)
                    {
                        Fade(bgra, stride, left + dx, top + dy, covered);
                    }
                    if (tr && right - dx != left + dx)
                    {
                        Fade(bgra, stride, right - dx, top + dy, covered);
                    }
                    if (bl && bottom - dy != top + dy)
                    {
                        Fade(bgra, stride, left + dx, bottom - dy, covered);
                    }
                    if (br && right - dx != left + dx && bottom - dy != top + dy)
                    {
                        Fade(bgra, stride, right - dx, bottom - dy, covered);
                    }
                }
            }
        }

        /// <summary>Rounds the corners of a bitmap.</summary>
        /// <param name="bitmap">Rounded in place.</param>
        public static void Round(Bitmap bitmap, double radius)
        {
            if (bitmap == null)
            {
                throw new ArgumentNullException(nameof(bitmap));
            }
            var area = new Rectangle(0, 0, bitmap.Width, bitmap.Height);
            // Format32bppArgb is stored as B, G, R, A bytes on little-endian machines, which the
            // byte routine expects.
            var data = bitmap.LockBits(area,
                System.Drawing.Imaging.ImageLockMode.ReadWrite,
                System.Drawing.Imaging.PixelFormat.Format32bppArgb);
            try
            {
                // Bottom-up data with a negative stride is left unrounded.
                if (data.Stride <= 0)
                {
                    return;
                }
                // The pixels are copied out, rounded and copied back. UnlockBits then commits them
                // because the lock is ReadWrite.
                var bytes = new byte[data.Stride * data.Height];
                Marshal.Copy(data.Scan0, bytes, 0, bytes.Length);
                Round(bytes, data.Width, data.Height, data.Stride, radius);
                Marshal.Copy(bytes, 0, data.Scan0, bytes.Length);
            }
            finally
            {
                bitmap.UnlockBits(data);
            }
        }

        private static bool Square(byte[] bgra, int stride, int x, int y)
        {
            return bgra[y * stride + x * 4 + 3] >= Solid;
        }

        /// <summary>Scales a pixel's alpha by the fraction of it the curve covers.</summary>
        private static void Fade(byte[] bgra, int stride, int x, int y, double covered)
        {
            int o = y * stride + x * 4 + 3;
            // covered is below 1 here, so alpha only falls. For example, 200 at 0.5 covered
            // becomes 100.
            bgra[o] = (byte)Math.Round(bgra[o] * covered);
        }

        /// <summary>
        /// How much of a pixel at (dx, dy) from the corner lies on the icon's side of the
        /// curve, sampled on an eight by eight grid over the pixel's area.
        /// </summary>
        public static double Coverage(int dx, int dy, double radius)
        {
            // A sample at or beyond the radius along either axis is past the curve and counts as covered.
            int on = 0;
            for (int sy = 0; sy < Samples; sy++)
            {
                // Sample centres sit at 1/16, 3/16, ... 15/16 across the pixel.
                double y = dy + (sy + 0.5) / Samples;
                for (int sx = 0; sx < Samples; sx++)
                {
                    double x = dx + (sx + 0.5) / Samples;
                    if (x >= radius || y >= radius)
                    {
                        on++;
                        continue;
                    }
                    // The curve is a circle centred at (radius, radius) from the corner. Samples
                    // inside it are on the icon's side.
                    double ox = radius - x, oy = radius - y;
                    if (ox * ox + oy * oy <= radius * radius)
                    {
                        on++;
                    }
                }
            }
            // The count is out of 64. For example, 48 samples on the icon's side gives 0.75.
            return on / (double)(Samples * Samples);
        }
    }
}
