namespace CyleNia.TIProGUI.OddsMakerV2
{
    /// <summary>
    /// Width and height thresholds for the window's layout, given as pure
    /// rules so that a window drifting across a boundary can be tested as
    /// a sequence of widths.
    /// </summary>
    public static class OmLayoutRules
    {
        /// <summary>
        /// Below this, two columns no longer fit.
        /// </summary>
        public const double CompactBelow = 720;
        /// <summary>
        /// At or above this, the layout is wide.
        /// </summary>
        public const double WideFrom = 1440;
        /// <summary>The band around each threshold in which nothing changes</summary>
        public const double Hysteresis = 24;
        /// <summary>Below this height the window counts as short</summary>
        public const double ShortBelow = 600;
        /// <summary>Nothing below this is usable</summary>
        public const int MinimumWidth = 360;
        public const int MinimumHeight = 400;

        /// <summary>
        /// The least overview width at which the TODAY overview is laid
        /// out wide.
        /// </summary>
        public const double TodayOverviewColumnsFrom = 1000;

        /// <param name="current">
        /// Where the window is right now; pass null for the first
        /// measurement, which places an exact boundary rather than moving
        /// one.
        /// </param>
        public static OmLayout For(double width, OmLayout? current,
            OmLayoutMode mode = OmLayoutMode.Auto)
        {
            // A pinned mode ignores the width completely
            if (mode == OmLayoutMode.Wide)
                return OmLayout.Wide;

            double band = Hysteresis / 2.0;
            // The plain thresholds, with no hysteresis; CompactBelow counts as medium and WideFrom
            // counts as wide.
            OmLayout wanted = width < CompactBelow ? OmLayout.Compact
                : width < WideFrom ? OmLayout.Medium : OmLayout.Wide;

            // On first measurement, or when nothing would change, the exact thresholds apply.
            if (current == null || current.Value == wanted)
                return wanted;

            // Leave only once past the threshold, not merely on it
            switch (current.Value)
            {
                case OmLayout.Compact:
                    // Compact only leaves once the width reaches 732, which is 720 plus half the
                    // 24px band.
                    return width < CompactBelow + band ? OmLayout.Compact
                        : width < WideFrom ? OmLayout.Medium : OmLayout.Wide;
                case OmLayout.Medium:
                    // Medium drops to compact below 708 and moves to wide from 1452.
                    return width < CompactBelow - band ? OmLayout.Compact
                        : width >= WideFrom + band ? OmLayout.Wide : OmLayout.Medium;
                default:
                    // Wide keeps its layout down to 1428, then falls straight to compact below 720
                    // or to medium.
                    return width >= WideFrom - band ? OmLayout.Wide
                        : width < CompactBelow ? OmLayout.Compact : OmLayout.Medium;
            }
        }

        /// <summary>
        /// The layout for TODAY's overview, given the overview's own width
        /// (not the window's). A width of zero or less counts as wide.
        /// </summary>
        public static OmLayout TodayOverview(double width)
        {
            // A zero width comes before the first layout pass, so the overview starts wide.
            if (width <= 0)
                return OmLayout.Wide;
            return width >= TodayOverviewColumnsFrom ? OmLayout.Wide
                : width < CompactBelow ? OmLayout.Compact : OmLayout.Medium;
        }

        /// <summary>
        /// True when the window is shorter than ShortBelow. Unlike width
        /// there is no hysteresis here.
        /// </summary>
        public static bool IsShort(double height)
        {
            // Zero or negative heights (before layout) never count as short.
            return height > 0 && height < ShortBelow;
        }

        /// <summary>As above, with the boundary held wider than the
        /// threshold so a window being dragged does not flicker.</summary>
        public static bool IsShort(double height, bool current)
        {
            // Before layout the current state is kept.
            if (height <= 0) return current;
            double band = Hysteresis / 2.0;
            // Entering short needs height below 588, and leaving it needs height of 612 or more.
            return current ? height < ShortBelow + band : height < ShortBelow - band;
        }
    }
}
