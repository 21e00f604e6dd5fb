using System;
using System.Collections.Generic;
using System.Linq;

namespace CyleNia.TIProGUI.OddsMakerV2
{
    /// <summary>One column of a table whose columns have an order of
    /// importance - lower Rank drops FIRST when the table runs out of
    /// room.</summary>
    public sealed class OmRankedColumn
    {
        public string Key = "";
        public double Width;
        public int Rank;
    }

    /// <summary>
    /// Which columns fit, decided by each column's rank rather than by
    /// where it was declared.
    ///
    /// Columns are dropped lowest-ranked first until the remaining widths
    /// fit in the space available.
    /// </summary>
    public static class OmRankedColumns
    {
        /// <param name="columns">In the order they are displayed.</param>
        /// <param name="available">Width left for the data columns.</param>
        /// <returns>The keys that fit.</returns>
        public static HashSet<string> Fitting(
            IReadOnlyList<OmRankedColumn> columns, double available)
        {
            HashSet<string> visible = new HashSet<string>(
                columns.Select(c => c.Key));
            double used = columns.Sum(c => c.Width);

            // The sort is stable, so among equal ranks the column displayed first is dropped
            // first.
            foreach (OmRankedColumn c in columns.OrderBy(c => c.Rank))
            {
                // Stops as soon as the remaining widths fit, so higher-ranked columns are never
                // dropped needlessly.
                if (used <= available)
                    break;

                // At least one column always stays. Narrowing the window
                // could otherwise take them ALL, and the grid then sizes
                // itself to nothing.
                if (visible.Count <= 1)
                    break;

                // The key set removes every column with this key, while used drops only this
                // column's width.
                visible.Remove(c.Key);
                used -= c.Width;
            }

            return visible;
        }
    }
}
