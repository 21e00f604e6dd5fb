using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Linq;

namespace CyleNia.TIProGUI.TopListV2
{
    // The place and size of one tile, in the same units the caller measured the space in.
    [SuppressMessage("Reliability", "S3898: Value types should implement IEquatable<T>.", Justification = "Fields are currently assigned by object initializer.")]
    public struct TreemapTile
    {
        public int Index;
        public double X;
        public double Y;
        public double Width;
        public double Height;

        public double Area => Width * Height;
        public double Right => X + Width;
        public double Bottom => Y + Height;
    }

    // The tiles that were laid out, and how many entries were left out.
    public sealed class TreemapResult
    {
        public TreemapResult(IReadOnlyList<TreemapTile> tiles, int notShown)
        {
            Tiles = tiles;
            NotShown = notShown;
        }

        public IReadOnlyList<TreemapTile> Tiles { get; }
        public int NotShown { get; }
    }

    // Lays out a treemap: one tile per entry, its area in proportion to the entry's size.
    public static class TreemapLayout
    {
        // The share of the space (0 to 1) that the smallest allowed tile takes up.
        // When there is no space at all, a tile would need all of it.
        public static double MinShareFor(double minTileWidth, double minTileHeight, double width, double height)
        {
            double area = width * height;
            if (!(area > 0))
                return 1;
            return Math.Min(1, Math.Max(0, minTileWidth * minTileHeight) / area);
        }

        // Only the first entries get tiles - as many as fit when none may take less than
        // `minShare` of the space - and the rest are counted as not shown.  Entries whose
        // size is 0 or not a number get an empty tile.  A non-positive height or width
        // shows nothing.  A minShare of 0 lays everything out with no floor at all.
        public static TreemapResult Compute(IReadOnlyList<double> sizes, double width, double height, double minShare)
        {
            int count = sizes?.Count ?? 0;
            if (count == 0)
                return new TreemapResult(new TreemapTile[0], 0);
            if (!(width > 0) || !(height > 0))
                return new TreemapResult(new TreemapTile[0], count);

            // A NaN share counts as no floor, and one above 1 counts as 1.
            double floor = double.IsNaN(minShare) ? 0 : Math.Max(0, Math.Min(1, minShare));
            int shown = count;
            if (floor > 0)
                shown = Math.Max(1, Math.Min(count, (int)Math.Floor(1 / floor + 1e-9)));

            // Weights come out as shares of the whole, so every tile's area below is its share
            // times width times height.
            double[] weight = Weights(sizes, shown, floor);
            var tiles = new TreemapTile[shown];
            for (int i = 0; i < shown; i++)
                tiles[i].Index = i;
            // Bigger before smaller, the earlier entry first when they are the same size,
            // so the biggest of them ends up in the top left corner.
            var order = Enumerable.Range(0, shown).Where(i => weight[i] > 0)
                .OrderByDescending(i => weight[i]).ThenBy(i => i).ToList();
            double total = width * height;
            var areaFor = new double[shown];
            for (int i = 0; i < shown; i++)
                areaFor[i] = weight[i] * total;
            // Entries with no weight are left out of the order and keep the empty tile set up
            // above, at the origin.
            Squarify(order, areaFor, 0, 0, width, height, tiles);
            // The entries cut off by the floor are always the last ones, whatever their size.
            return new TreemapResult(tiles, count - shown);
        }

        // One tile per group, sized by the sum of its entries' magnitudes, with each group's
        // tile cut into one tile per entry of the group.  `groups` holds one group for each
        // entry of `sizes`.  Groups are taken in the order they first appear.
        public static TreemapResult ComputeGrouped(IReadOnlyList<double> sizes, IReadOnlyList<int> groups,
            double width, double height, double minTileWidth = 0, double minTileHeight = 0)
        {
            int count = sizes?.Count ?? 0;
            if (count == 0)
                return new TreemapResult(new TreemapTile[0], 0);
            if (groups == null || groups.Count != count)
                throw new ArgumentException("one group for each size", nameof(groups));
            if (!(width > 0) || !(height > 0))
                return new TreemapResult(new TreemapTile[0], count);

            // One entry per group, in the order each group first appears.
            var names = new List<int>();
            var members = new Dictionary<int, List<int>>();
            for (int i = 0; i < count; i++)
            {
                if (!members.TryGetValue(groups[i], out var these))
                {
                    members[groups[i]] = these = new List<int>();
                    names.Add(groups[i]);
                }
                these.Add(i);
            }

            // One weight per group: the sum of its entries' magnitudes.
            var measured = Compute(names.Select(name => members[name].Sum(i => (double)Magnitude(sizes[i]))).ToList(),
                width, height, MinShareFor(minTileWidth, minTileHeight, width, height));
            var tiles = new List<TreemapTile>();
            int membersNotShown = 0;
            for (int k = 0; k < names.Count; k++)
            {
                var dataIndices = members[names[k]];
                // Compute returns tiles only for its first entries, so every group from the first
                // one left out onwards is counted whole as not shown.
                if (k >= measured.Tiles.Count) // the groups that do not fit - every one of them
                {
                    membersNotShown += dataIndices.Count;
                    continue;
                }
                var tile = measured.Tiles[k];
                // A group with no weight takes no space at all; its entries are placed at
                // the group's corner with no size.
                if (!(tile.Width > 0) || !(tile.Height > 0))
                {
                    foreach (int i in dataIndices)
                        tiles.Add(new TreemapTile { Index = i, X = tile.X, Y = tile.Y });
                    continue;
                }
                // The group's own tile is the space here, so the minimum tile size is measured
                // again against that smaller area.
                var layout = Compute(dataIndices.Select(i => sizes[i]).ToList(), tile.Width, tile.Height,
                    MinShareFor(minTileWidth, minTileHeight, tile.Width, tile.Height));
                foreach (var laid in layout.Tiles)
                    tiles.Add(new TreemapTile { Index = dataIndices[laid.Index],
                        X = tile.X + laid.X, Y = tile.Y + laid.Y, Width = laid.Width, Height = laid.Height });
                membersNotShown += layout.NotShown;
            }
            // Back in entry order - tile index is entry index.
            tiles.Sort((a, b) => a.Index.CompareTo(b.Index));
            return new TreemapResult(tiles, membersNotShown);
        }

        // The magnitude of a size; NaN and infinity count as 0.
        private static double Magnitude(double size)
        {
            double magnitude = Math.Abs(size);
            return double.IsNaN(magnitude) || double.IsInfinity(magnitude) ? 0 : magnitude;
        }

        // Every shown tile's weight, as a share of the space (0 to 1).  A tile whose share
        // falls below `floor` is raised to it and the others are rescaled to fill what is
        // left, until no more tiles are raised.
        private static double[] Weights(IReadOnlyList<double> sizes, int shown, double floor)
        {
            var weight = new double[shown];
            for (int i = 0; i < shown; i++)
            {
                double magnitude = Math.Abs(sizes[i]);
                weight[i] = double.IsNaN(magnitude) || double.IsInfinity(magnitude) ? 0 : magnitude;
            }
            var result = new double[shown];
            var bumped = new bool[shown];
            // Each round raises at least one more tile or stops, so shown + 1 rounds are always
            // enough.
            for (int round = 0; round <= shown; round++)
            {
                int bumpedCount = bumped.Count(f => f);
                double free = 0;
                for (int i = 0; i < shown; i++)
                    if (!bumped[i])
                        free += weight[i];
                // With floor 0.1 and two tiles raised, 0.8 of the space is left for the rest,
                // shared in proportion to their weights.
                double remaining = 1 - bumpedCount * floor;
                if (!(free > 0))   // every weight is 0 - nothing to draw a share from
                {
                    int others = shown - bumpedCount;
                    for (int i = 0; i < shown; i++)
                        result[i] = bumped[i] ? floor : (others > 0 ? remaining / others : floor);
                    return result;
                }
                double scale = remaining / free;
                bool newlyBumped = false;
                for (int i = 0; i < shown; i++)
                {
                    if (bumped[i])
                    {
                        result[i] = floor;
                        continue;
                    }
                    result[i] = weight[i] * scale;
                    if (result[i] < floor && weight[i] > 0)
                    {
                        bumped[i] = true;
                        newlyBumped = true;
                    }
                }
                if (!newlyBumped)
                    return result;
            }
            return result;
        }

        // Bruls' squarify: each strip of tiles is cut off the shorter side of what is left,
        // only adding tiles to it while doing so does not make its worst tile less square.
        // `area` is each tile's area in the same units as the position.  `order` is the
        // order to place the tiles in.
        private static void Squarify(List<int> order, double[] area,
            double x, double y, double w, double h, TreemapTile[] tiles)
        {
            for (int i = 0; i < order.Count;)
            {
                double side = Math.Min(w, h);
                // Once one side is used up, the remaining tiles get no size, placed at the corner
                // reached.
                if (!(side > 0))
                {
                    for (; i < order.Count; i++)
                        tiles[order[i]] = new TreemapTile { Index = order[i], X = x, Y = y };
                    return;
                }
                int end = i;
                double sum = 0;
                double worst = double.MaxValue;
                for (; end < order.Count; end++)
                {
                    double sum2 = sum + area[order[end]];
                    double worst2 = WorstAspect(order, area, i, end + 1, sum2, side);
                    // The first tile always goes into a strip, so every pass moves on and the loop
                    // ends.
                    if (end > i && worst2 > worst)
                        break;
                    sum = sum2;
                    worst = worst2;
                }
                // The strip's area divided by the side it runs along gives how thick it is; each
                // tile's length is then its area over that thickness.
                double thickness = sum / side;
                if (w >= h)   // a column down the side of a landscape space
                {
                    double thisY = y;
                    for (int k = i; k < end; k++)
                    {
                        double length = area[order[k]] / thickness;
                        tiles[order[k]] = new TreemapTile { Index = order[k], X = x, Y = thisY,
                            Width = thickness, Height = length };
                        thisY += length;
                    }
                    x += thickness;
                    w -= thickness;
                }
                else          // a row along the top of a portrait space
                {
                    double thisX = x;
                    for (int k = i; k < end; k++)
                    {
                        double length = area[order[k]] / thickness;
                        tiles[order[k]] = new TreemapTile { Index = order[k], X = thisX, Y = y,
                            Width = length, Height = thickness };
                        thisX += length;
                    }
                    y += thickness;
                    h -= thickness;
                }
                i = end;
            }
        }

        // Bruls' measure of how un-square one strip of tiles is: whichever of its tiles comes
        // out least like a square (ratio of its two sides, either way round - so 2:1 counts
        // as much as 1:2) determines the strip's score.
        private static double WorstAspect(List<int> order, double[] area, int from, int to, double sum, double side)
        {
            double worst = 0;
            double side2 = side * side, sum2 = sum * sum;
            for (int k = from; k < to; k++)
            {
                double value = area[order[k]];
                // With side 10 and a strip of area 20, a tile of area 5 scores max(100*5/400,
                // 400/500) = 1.25.
                double aspect = Math.Max(side2 * value / sum2, sum2 / (side2 * value));
                if (aspect > worst)
                    worst = aspect;
            }
            return worst;
        }

        // Moves a tile's edges to whole pixels, so neighbouring tiles share their edges.
        // A tile with any size keeps at least one pixel each way.
        public static TreemapTile Snap(TreemapTile tile)
        {
            double x = Edge(tile.X);
            double y = Edge(tile.Y);
            double right = Edge(tile.Right);
            double bottom = Edge(tile.Bottom);
            // Rounding alone could make a thin tile's two edges meet, so it is widened back to one
            // pixel.
            if (tile.Width > 0 && right <= x)
                right = x + 1;
            if (tile.Height > 0 && bottom <= y)
                bottom = y + 1;
            return new TreemapTile { Index = tile.Index, X = x, Y = y, Width = right - x, Height = bottom - y };
        }

        // Round to the nearest whole pixel, with a small allowance for rounding noise.
        private static double Edge(double position)
        {
            // The allowance rounds an edge lying just under .5 because of floating point noise the
            // same way as one exactly on .5, so two tiles sharing that edge snap it alike.
            return Math.Floor(position + 0.5 + 1e-7);
        }
    }
}
