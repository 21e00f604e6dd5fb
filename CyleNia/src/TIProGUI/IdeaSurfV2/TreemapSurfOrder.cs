using System;
using System.Collections.Generic;
using System.Linq;
using CyleNia.TIProGUI.AlertV2;
using CyleNia.TIProGUI.TopListV2;

namespace CyleNia.TIProGUI.IdeaSurfV2
{
    // Walk order of a treemap surf: largest first, ties broken by position.
    public static class TreemapSurfOrder
    {
        public static IReadOnlyList<AlertRowV2> BySize(
            IList<TreemapEntry> entries, IReadOnlyList<TreemapTile> tiles)
        {
            var picks = new List<AlertRowV2>();
            // Null or empty entries give an empty list even when there are tiles.
            if (entries == null || entries.Count == 0) return picks;

            // Laid-out tiles, by area descending. Each tile's Index is the
            // entry it shows.
            if (tiles != null && tiles.Count > 0)
            {
                // Once tiles exist, only entries shown by a tile are walked. The original tile
                // order breaks equal areas.
                foreach (var t in tiles
                    .Select((t, i) => new { t = t, i = i })
                    .OrderByDescending(x => x.t.Area).ThenBy(x => x.i).Select(x => x.t))
                {
                    // A tile whose Index falls outside entries is skipped.
                    if (t.Index < 0 || t.Index >= entries.Count) continue;
                    var e = entries[t.Index];
                    // Contains keeps the first, largest appearance of a row that several tiles
                    // share.
                    if (e?.Row != null && !picks.Contains(e.Row)) picks.Add(e.Row);
                }
                return picks;
            }

            // No laid-out tiles yet: entries by size magnitude. NaN walks
            // last; ties keep entry order.
            foreach (var e in entries
                .Select((e, i) => new { e = e, i = i })
                .Where(x => x.e?.Row != null)
                .OrderByDescending(x => double.IsNaN(x.e.Size) ? double.NegativeInfinity : Math.Abs(x.e.Size))
                .ThenBy(x => x.i).Select(x => x.e))
            {
                if (!picks.Contains(e.Row)) picks.Add(e.Row);
            }
            return picks;
        }
    }
}
