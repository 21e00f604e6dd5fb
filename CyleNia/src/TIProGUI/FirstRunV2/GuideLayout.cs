using System;
using System.Drawing;

namespace CyleNia.TIProGUI.FirstRunV2
{
    /// <summary>Where a guide's label goes; beside the thing it points at.</summary>
    public enum GuideSide { Below, Above, Right, Left }

    /// <summary>Where the guide's ring and label go; in screen pixels throughout.</summary>
    public static class GuideLayout
    {
        /// <summary>Open space between what the guide points at and its ring.</summary>
        public const int RingMargin = 4;
        /// <summary>
        /// Space between the ring and the label.
        /// </summary>
        public const int Gap = 10;

        /// <summary>The ring, opened up a little around the thing it is about.</summary>
        public static Rectangle RingFor(Rectangle target, int margin) => Rectangle.Inflate(target, margin, margin);

        /// <summary>
        /// Where a label of that size goes: on the first side, starting with <paramref name="preferred"/>,
        /// where it fits in the working area clear of the ring
        /// </summary>
        public static Rectangle PlaceLabel(Rectangle ring, Size label, Rectangle work, GuideSide preferred, int gap)
        {
            // Sides are tried in order, and the first one that fits wins.
            foreach (var side in Order(preferred))
            {
                var at = Slide(Beside(ring, label, side, gap), work, side);
                // A side is accepted only if the slid label lies wholly inside the working area
                // and does not touch the ring.
                if (work.Contains(at) && !at.IntersectsWith(ring)) return at;
            }
            // No side fits, so the label stays on the preferred side, pushed inside the working
            // area, and may cover the ring.
            var fallback = Beside(ring, label, preferred, gap);    // no clear side: clamp and accept an overlap
            return new Rectangle(
                Clamp(fallback.X, work.Left, work.Right - label.Width),
                Clamp(fallback.Y, work.Top, work.Bottom - label.Height), label.Width, label.Height);
        }

        /// <summary>
        /// Where a label of that size goes, clear of <paramref name="comingUp"/>, the
        /// region something from elsewhere is about to take, as well as of the ring
        /// </summary>
        public static Rectangle PlaceLabel(Rectangle ring, Rectangle comingUp, Size label, Rectangle work,
            GuideSide preferred, int gap) =>
            PlaceLabel(comingUp.Width > 0 && comingUp.Height > 0 ? Rectangle.Union(ring, comingUp) : ring,
                       label, work, preferred, gap);

        /// <summary>
        /// After the preferred side, its opposite is tried, then the two sides across the other
        /// axis.
        /// </summary>
        static GuideSide[] Order(GuideSide preferred)
        {
            switch (preferred)
            {
                case GuideSide.Above: return new[] { GuideSide.Above, GuideSide.Below, GuideSide.Right, GuideSide.Left };
                case GuideSide.Right: return new[] { GuideSide.Right, GuideSide.Left, GuideSide.Below, GuideSide.Above };
                case GuideSide.Left: return new[] { GuideSide.Left, GuideSide.Right, GuideSide.Below, GuideSide.Above };
                default: return new[] { GuideSide.Below, GuideSide.Above, GuideSide.Right, GuideSide.Left };
            }
        }

        static Rectangle Beside(Rectangle ring, Size label, GuideSide side, int gap)
        {
            // A label no wider than the ring lines up with the ring's left edge. A wider one is
            // centred on the ring. For a 40 px ring and a 100 px label, left = ring.Left - 30.
            int left = ring.Width >= label.Width ? ring.Left : ring.Left + (ring.Width - label.Width) / 2;
            // Left and right labels are centred on the ring vertically.
            int top = ring.Top + (ring.Height - label.Height) / 2;
            switch (side)
            {
                case GuideSide.Above: return new Rectangle(left, ring.Top - gap - label.Height, label.Width, label.Height);
                case GuideSide.Right: return new Rectangle(ring.Right + gap, top, label.Width, label.Height);
                case GuideSide.Left: return new Rectangle(ring.Left - gap - label.Width, top, label.Width, label.Height);
                default: return new Rectangle(left, ring.Bottom + gap, label.Width, label.Height);
            }
        }

        /// <summary>Slides it along its own edge until it fits, keeping the gap between it and the ring.</summary>
        static Rectangle Slide(Rectangle at, Rectangle work, GuideSide side)
        {
            // Labels above or below slide only sideways, and labels to the left or right slide
            // only up and down. This keeps the gap to the ring unchanged.
            if (side == GuideSide.Below || side == GuideSide.Above)
                return new Rectangle(Clamp(at.X, work.Left, work.Right - at.Width), at.Y, at.Width, at.Height);
            return new Rectangle(at.X, Clamp(at.Y, work.Top, work.Bottom - at.Height), at.Width, at.Height);
        }

        /// <summary>
        /// When the range is inverted because the label is bigger than the working area, low wins.
        /// For example, low 0 and high -20 give 0, so the label starts at the area's top or left.
        /// </summary>
        static int Clamp(int value, int low, int high) => Math.Max(low, Math.Min(value, Math.Max(low, high)));
    }
}
