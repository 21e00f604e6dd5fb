using System;
using System.Linq;
using System.Windows;

namespace CyleNia.TIProGUI.ChartV2
{
    /// <summary>
    /// A pane's edges in whole pixels.
    /// </summary>
    public struct AspectBox
    {
        public int Left, Top, Right, Bottom;

        public AspectBox(int left, int top, int right, int bottom)
        {
            Left = left; Top = top; Right = right; Bottom = bottom;
        }

        public int Width { get { return Right - Left; } }
        public int Height { get { return Bottom - Top; } }
        public override string ToString()
        {
            return Left + "," + Top + " " + Width + "x" + Height;
        }
    }

    /// <summary>
    /// The arithmetic of resizing a pane while keeping its aspect ratio, kept apart so it can be tested on its own.
    /// </summary>
    public static class AspectRatioMath
    {
        /// <summary>Width over height; 1 for an empty size.</summary>
        public static double RatioOf(int width, int height)
        {
            return height <= 0 || width <= 0 ? 1.0 : (double)width / height;
        }

        /// <summary>
        /// The box resized by the dragged edge or corner so that it keeps the ratio, no smaller than the minimum size.
        /// The edges opposite the dragged one stay where they are.
        /// </summary>
        /// <param name="edge">The edge or corner being dragged.</param>
        /// <param name="ratio">Width / height.</param>
        /// <param name="minWidth">The smallest width.</param>
        /// <param name="minHeight">The smallest height.</param>
        public static AspectBox Keep(AspectBox box, SizingEdge edge, double ratio, int minWidth, int minHeight)
        {
            // A ratio of zero, below zero, NaN or infinite leaves the box as it was.
            if (ratio <= 0 || double.IsNaN(ratio) || double.IsInfinity(ratio)) return box;

            // Each size is at least 1 so the corner test below has a positive height.
            double width = Math.Max(1.0, box.Width);
            double height = Math.Max(1.0, box.Height);
            double keptWidth, keptHeight;
            switch (edge)
            {
                case SizingEdge.Left: case SizingEdge.Right:
                    keptWidth = width;
                    keptHeight = width / ratio;
                    break;
                case SizingEdge.Top: case SizingEdge.Bottom:
                    keptHeight = height;
                    keptWidth = height * ratio;
                    break;
                default: // A corner: the larger of the two sizes wins.
                    // For a corner the width is kept when it asks for a height at least the
                    // current one, so the box grows to cover the pointer.
                    if (width / ratio >= height) { keptWidth = width; keptHeight = width / ratio; }
                    else { keptHeight = height; keptWidth = height * ratio; }
                    break;
            }
            // Height is raised after width, so when both minimums bind the height wins and the
            // width may end above its minimum: ratio 2, minimums 100 by 80 give 160 by 80.
            if (keptWidth < minWidth) { keptWidth = minWidth; keptHeight = keptWidth / ratio; }
            if (keptHeight < minHeight) { keptHeight = minHeight; keptWidth = keptHeight * ratio; }
            // Rounding each side on its own can put the ratio off by up to a pixel.
            int w = (int)Math.Round(keptWidth);
            int h = (int)Math.Round(keptHeight);
            AspectBox b = box;
            switch (edge)
            {
                case SizingEdge.Left:
                    // A side edge moves the dragged side and lets the bottom follow; the top
                    // stays.
                    b.Left = box.Right - w;
                    b.Bottom = box.Top + h;
                    break;
                case SizingEdge.Right:
                    b.Right = box.Left + w;
                    b.Bottom = box.Top + h;
                    break;
                case SizingEdge.Top:
                    // A top or bottom edge lets the right side follow; the left stays.
                    b.Top = box.Bottom - h;
                    b.Right = box.Left + w;
                    break;
                case SizingEdge.Bottom:
                    b.Bottom = box.Top + h;
                    b.Right = box.Left + w;
                    break;
                case SizingEdge.TopLeft:
                    b.Left = box.Right - w; b.Top = box.Bottom - h;
                    break;
                case SizingEdge.TopRight:
                    b.Right = box.Left + w; b.Top = box.Bottom - h;
                    break;
                case SizingEdge.BottomLeft:
                    b.Left = box.Right - w; b.Bottom = box.Top + h;
                    break;
                default: // SizingEdge.BottomRight
                    b.Right = box.Left + w; b.Bottom = box.Top + h;
                    break;
            }
            return b;
        }

        /// <summary>
        /// The side of a square pane: the smaller of width and height, but no less than the larger minimum.
        /// </summary>
        public static int SquareSide(int width, int height, int minWidth, int minHeight)
        {
            // Example: 300 by 200 with minimums 50 and 250 gives 250, larger than the height.
            return Math.Max(Math.Min(width, height), Math.Max(minWidth, minHeight));
        }
    }
}
