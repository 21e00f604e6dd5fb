using System;

namespace CyleNia.TIProGUI.CompareCountV2
{
    /// <summary>Display-only zoom and pan. It never trims the scoring history.</summary>
    public sealed class CompareViewport
    {
        /// <summary>
        /// Zoom never shows fewer than this many points, so zooming in stops here.
        /// </summary>
        public const int MinVisible = 8;

        /// <summary>
        /// Fit-all view spans at least this many slots; short histories draw blank space before the
        /// first point.
        /// </summary>
        public const int MinSlots = 12;

        /// <summary>0 means fit all history. Two or more points means zoomed.</summary>
        public int ViewCount { get; private set; }

        /// <summary>Newest index visible while zoomed, as a distance from live.</summary>
        public int ViewBack { get; private set; }

        public bool IsZoomed
        {
            get { return ViewCount > 0; }
        }

        public bool IsLive
        {
            get { return ViewBack == 0; }
        }

        /// <summary>
        /// Gives inclusive indices into the history. An empty history gives first 0, last -1, so a
        /// loop from first to last runs zero times. Example: count 100, ViewCount 20, ViewBack 5
        /// gives last 94, first 75.
        /// </summary>
        public void Range(int count, out int first, out int last)
        {
            if (count <= 0)
            {
                first = 0;
                last = -1;
                return;
            }
            if (ViewCount <= 0 || ViewCount >= count)
            {
                first = 0;
                last = count - 1;
                return;
            }
            // Clamps the pan so the window always fits inside the data, even after history
            // shrinks.
            int back = Math.Max(0, Math.Min(ViewBack, count - ViewCount));
            last = count - 1 - back;
            first = last - ViewCount + 1;
        }

        /// <summary>
        /// Horizontal span for the savings graph. When fully zoomed out this grows to
        /// MinSlots and draws blank space before the frame; zoomed in it matches the
        /// visible points exactly.
        /// </summary>
        public int Slots(int count)
        {
            int first, last;
            Range(count, out first, out last);
            int visible = last - first + 1;
            // Zoomed in, the span matches the visible points so they fill the width. The minimum
            // of 2 avoids a zero-width span.
            if (IsZoomed && ViewCount < count)
                return Math.Max(visible, 2);
            return Math.Max(Math.Max(visible, MinSlots), 2);
        }

        public void Reset()
        {
            ViewCount = 0;
            ViewBack = 0;
        }

        public void GoLive()
        {
            ViewBack = 0;
        }

        /// <summary>
        /// Zoom by factor around a fractional x position in [0,1]. Zoom-out crosses
        /// back to fit when the window would equal or exceed the data.
        /// </summary>
        public void Zoom(int count, double factor, double anchorIndex, double anchorFraction)
        {
            // A NaN, zero or negative factor would give a meaningless window, so it is ignored.
            if (count < 2 || !(factor > 0))
                return;
            int first, last;
            Range(count, out first, out last);
            int visible = last - first + 1;
            int target = (int)Math.Round(visible * factor);
            // Rounding can undo a small step. At 20 visible points, factor 1.02 rounds to 20, so
            // it is forced to 21 and every zoom click moves by at least one point.
            if (factor < 1 && target >= visible)
                target = visible - 1;
            if (factor > 1 && target <= visible)
                target = visible + 1;
            target = Math.Max(MinVisible, target);
            // A window as wide as the data is the same as fit-all, so the state returns to
            // ViewCount 0 rather than storing a full-width zoom.
            if (target >= count)
            {
                Reset();
                return;
            }
            // Keeps the anchored point under the same fraction of the width. Anchor index 50 at
            // fraction 0.5 with target 11 gives left 45.
            int left = (int)Math.Round(anchorIndex - Math.Max(0, Math.Min(1, anchorFraction)) * (target - 1));
            left = Math.Max(0, Math.Min(count - target, left));
            ViewCount = target;
            // Stored as distance from the newest point, so a live view (0) keeps following new
            // samples.
            ViewBack = count - 1 - (left + target - 1);
        }

        public void Pan(int count, int pointsTowardsPast)
        {
            if (!IsZoomed || ViewCount >= count)
                return;
            ViewBack = Math.Max(0, Math.Min(count - ViewCount, ViewBack + pointsTowardsPast));
        }

        /// <summary>
        /// Called after fresh samples arrive. If zoomed and scrolled away from live,
        /// keep the same history under the viewport (counts step upward as old points
        /// prune off the front).
        /// </summary>
        public void PointsAdded(int count, int added)
        {
            // A live view needs no adjustment because it already follows the newest point.
            if (added <= 0 || ViewBack == 0)
                return;
            // Shifts the window back by the added count so the same samples stay on screen. It is
            // capped so the window cannot run past the oldest point.
            ViewBack = Math.Max(0, Math.Min(count - Math.Max(ViewCount, 1), ViewBack + added));
        }

        public void Cleared()
        {
            Reset();
        }
    }
}
