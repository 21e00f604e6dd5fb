using System;
using System.Collections.Generic;

namespace CyleNia.TIProGUI.WatchlistV2
{
    /// <summary>
    /// The card arrangement in its own right - how many cards a width holds,
    /// and how a list of them sorts out into rows - apart from the panel they
    /// have to be drawn on, so the rule can be looked at without one.
    /// </summary>
    public static class WatchlistCardRows
    {
        /// <summary>
        /// How many cards a width holds across, at least one. One when the
        /// width or the card width is not known yet.
        /// </summary>
        public static int Across(double available, double cardWidth, double gap)
        {
            if (double.IsNaN(available) || double.IsInfinity(available) || available <= 0)
                return 1;
            if (double.IsNaN(cardWidth) || cardWidth <= 0) return 1;

            // Floor, not Round: a card that does not fit whole is not counted.
            double stride = cardWidth + Math.Max(0, gap);
            // The gap is added to the width because the last card needs no gap after it: width
            // 330, card 100, gap 10 gives floor(340 / 110) = 3.
            int wanted = (int)Math.Floor((available + Math.Max(0, gap)) / stride);

            // A width narrower than one card still gets one card, which then overflows.
            return Math.Max(1, wanted);
        }

        /// <summary>Split a list into rows of what fits, preserving its order.</summary>
        public static List<List<T>> Chunk<T>(IReadOnlyList<T> items, int across)
        {
            var rows = new List<List<T>>();
            if (items == null || items.Count == 0) return rows;
            // An across of zero or less is treated as one card per row.
            int count = Math.Max(1, across);
            for (int i = 0; i < items.Count; i += count)
            {
                // Every row holds across items except possibly the last: 7 items at 3 across make
                // rows of 3, 3 and 1.
                var row = new List<T>(Math.Min(count, items.Count - i));
                for (int j = i; j < items.Count && j < i + count; j++) row.Add(items[j]);
                rows.Add(row);
            }
            return rows;
        }
    }
}
