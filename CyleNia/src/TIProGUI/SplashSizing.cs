using System;
using System.Drawing;

namespace CyleNia.TIProGUI
{
    /// <summary>
    /// Worked out apart from the form, so they can be tested: the splash is laid out in design
    /// units and scales to a share of its screen, which has to hold at every display scale.
    /// </summary>
    public static class SplashSizing
    {
        /// <summary>
        /// The largest fraction of the screen's width or height the logo picture may take up. The
        /// text keeps its own size; only the picture scales, and only as far as this.
        /// </summary>
        public const double DefaultFraction = 0.35;

        /// <summary>
        /// The size to draw an image at so it occupies no more than <paramref name="maxFraction"/>
        /// of width or height, scaling both the same way and never enlarging it: a small picture
        /// stays small on a large screen.
        /// </summary>
        public static Size Fit(int imageWidth, int imageHeight, int areaWidth, int areaHeight,
            double maxFraction = DefaultFraction)
        {
            // A picture with no size cannot be scaled; negative sizes are clamped to zero.
            if (imageWidth <= 0 || imageHeight <= 0)
                return new Size(Math.Max(0, imageWidth), Math.Max(0, imageHeight));
            // Without a usable area or fraction the picture is drawn at its own size.
            if (areaWidth <= 0 || areaHeight <= 0 || maxFraction <= 0)
                return new Size(imageWidth, imageHeight);
            // The smaller of the two ratios keeps the aspect; capping at 1 means it never grows.
            // E.g. 1000x400 in 1920x1080 at 0.35: min(0.672, 0.945) = 0.672, so 672x269.
            var factor = Math.Min(
                1.0,
                Math.Min(areaWidth * maxFraction / imageWidth,
                         areaHeight * maxFraction / imageHeight));
            // At least 1 pixel each way, so a very tall or wide picture never rounds down to
            // nothing.
            return new Size(
                Math.Max(1, (int)Math.Round(imageWidth * factor)),
                Math.Max(1, (int)Math.Round(imageHeight * factor)));
        }
    }
}
