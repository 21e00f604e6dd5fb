using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;

namespace CyleNia.TIProGUI.ChannelBarV2 {
    /// <summary>
    /// Every visual number of the channel bar, named once here so the rail, the
    /// flyouts, the bar and the fold all speak of the same measurements.
    /// </summary>
    public static class ChannelBarLook {
        // Widths, in logical pixels.
        /// <summary>The width the bar opens with.</summary>
        public const double DefaultWidth = 160;
        /// <summary>The width while the floating bar is open.</summary>
        public const double FloatingOpenWidth = 230;
        /// <summary>The floor of every column.</summary>
        public const double MinWidth = 112;
        /// <summary>The ceiling of every column.</summary>
        public const double MaxWidth = 480;
        /// <summary>One resize step.</summary>
        public const double Step = 8;
        /// <summary>A large resize step.</summary>
        public const double BigStep = 32;

        /// <summary>The longest stock channel name, in pixels.</summary>
        public const double LongestNamePx = 104;
        /// <summary>What a Tiles tile adds around the name.</summary>
        private const double TilesAroundName = 16;
        /// <summary>What a Rail tile adds around the name; the Rail tile is
        /// wider.</summary>
        private const double RailAroundName = 44;
        /// <summary>The room above an item.</summary>
        public const double OnTagRoom = 30;
        /// <summary>The height of a tools row.</summary>
        public const double ToolsRow = 177;
        /// <summary>The outer padding of the bar's tile ring.</summary>
        private const double BarPadding = 13;
        /// <summary>The tile's outer width in the Icons view, the icon being 24
        /// pixels: 24 + 10.</summary>
        public const double IconTile = 34;
        /// <summary>The Icons bar's own side padding, around its tiles.</summary>
        private const double IconsAround = 30;
        /// <summary>The bar's own side room around its tile column, outside the
        /// Icons view.</summary>
        public const double BarAroundTiles = 34;
        /// <summary>The fold gutter.</summary>
        public const double FoldStrip = 10;
        /// <summary>The tile's own outer margins between two tiles: 4 + 4.</summary>
        public const double ColumnMargins = 8;
        /// <summary>The bar's own width around its tile ring, measured around a
        /// column.</summary>
        public const double AroundColumns = 22;
        /// <summary>A width within this many logical pixels above a column
        /// count's own width keeps it.</summary>
        public const double ColumnSlack = 3;

        /// <summary>The band's height on a picture, as a share of the
        /// picture's height.</summary>
        public const double ArtBandShare = 0.26875;
        /// <summary>The picture art's own width.</summary>
        public const double ArtWidth = 256;
        /// <summary>The picture art's own height.</summary>
        public const double ArtHeight = 116;
        /// <summary>The page's corner, as a share of the tile's width.</summary>
        public const double ArtCornerShare = 0.038636363636363635;

        /// <summary>The tile width a view needs: its longest name plus the
        /// tile's own room around it. An Icons tile is the icon plus its own
        /// padding.</summary>
        public static double TileNeed(ChannelView view) {
            if (view == ChannelView.Icons) return IconTile;
            // Tiles 104 + 16 = 120; Rail 104 + 44 = 148.
            return LongestNamePx + (view == ChannelView.Rail ? RailAroundName
                                                             : TilesAroundName);
        }
        /// <summary>The width below which a bar of this view cannot draw.</summary>
        public static double MinWidthFor(ChannelView view) {
            // Icons 34 + 30 = 64, Tiles 120 + 34 = 154, Rail 148 + 34 = 182.
            return TileNeed(view) + (view == ChannelView.Icons
                ? IconsAround : BarAroundTiles);
        }
        /// <summary>The width a fresh section opens with.</summary>
        public static double DefaultWidthFor(ChannelView view) {
            // Tiles opens at max(160, 154) = 160 and Rail at max(182, 190) = 190, so neither opens
            // below its own minimum. Icons opens at its minimum, 64.
            if (view == ChannelView.Tiles) return Math.Max(DefaultWidth, MinWidthFor(view));
            if (view == ChannelView.Rail)  return Math.Max(MinWidthFor(view), 190);
            return MinWidthFor(view);
        }

        /// <summary>The widest a column may grow: never past half of its
        /// viewport, never past MaxWidth, never below MinWidth. Pure.</summary>
        public static double MaxWidthFor(double viewport) {
            // With no usable viewport the cap is MaxWidth alone.
            if (double.IsNaN(viewport) || double.IsInfinity(viewport) || viewport <= 0)
                return MaxWidth;
            // A 700 viewport gives 350, a 150 viewport gives 75 raised to 112, and a 1200 viewport
            // stops at 480.
            return Math.Max(MinWidth,
                            Math.Min(MaxWidth, Math.Floor(viewport / 2)));
        }

        /// <summary>A column's width, measured to whole pixels: an unmeasured
        /// value takes the view's own default, the floor is the view's minimum,
        /// the ceiling is bounded by the bar's viewport.</summary>
        public static double ClampWidth(double value, double viewport,
                                        ChannelView? view = null) {
            // Only NaN and infinity are replaced; a finite value out of range is clamped below.
            if (double.IsNaN(value) || double.IsInfinity(value))
                value = view.HasValue ? DefaultWidthFor(view.Value) : DefaultWidth;
            // The floor is applied last, so it wins over a lower viewport ceiling. A Rail width in
            // a 200-pixel viewport gets a ceiling of 112 and a floor of 182, and returns 182. With
            // a view given, Icons may go down to 64, below MinWidth.
            return Math.Max(view.HasValue ? MinWidthFor(view.Value) : MinWidth,
                            Math.Min(MaxWidthFor(viewport), Math.Round(value)));
        }

        // --- The fit steps ---

        /// <summary>The bar's natural width at a column count, tiles laid side
        /// by side:
        ///   W(n) = n * (T + 8) + 22</summary>
        /// <param name="tile">The tile's natural pixel width.</param>
        /// <param name="columns">How many tiles lie across.</param>
        public static double WidthForColumns(double tile, int columns) {
            // A tile with no usable width has no natural row, reported as zero.
            if (double.IsNaN(tile) || double.IsInfinity(tile) || tile <= 0) return 0;
            // A column count below one counts as one. Tile 120 gives 150 for one column, 278 for
            // two and 406 for three.
            return Math.Max(1, columns) * (tile + ColumnMargins) + AroundColumns;
        }

        /// <summary>The column count a width shows — W(n) inverted and rounded
        /// to whole tiles:
        ///   n = max(1, round((width - 22) / (T + 8))).
        /// Pure.</summary>
        public static int ColumnsNearest(double tile, double width) {
            // Zero, unlike the one a bad width gets, tells SnapBy that no count fits.
            if (double.IsNaN(tile) || double.IsInfinity(tile) || tile <= 0) return 0;
            if (double.IsNaN(width) || double.IsInfinity(width)) return 1;
            // Floor of x + 0.5 rounds a half up, where Math.Round would round it to even. Tile
            // 120, width 300: (300 - 22) / 128 = 2.17, giving 2. Any width below 22, negative
            // included, still gives 1.
            return Math.Max(1, (int)Math.Floor((width - AroundColumns) / (tile + ColumnMargins) + 0.5));
        }

        /// <summary>How far a width is from settling on its nearest column
        /// count: zero when it lies within <see cref="ColumnSlack"/> above that
        /// count's width, or when no count fits. A positive <paramref
        /// name="most"/> caps the count's width; <paramref name="columns"/>
        /// receives the count that holds. Pure.</summary>
        public static double SnapBy(double tile, double width, double most,
                                    out int columns) {
            columns = ColumnsNearest(tile, width);
            if (columns <= 0 || double.IsNaN(width) || double.IsInfinity(width) || width <= 0)
                return 0;
            if (!double.IsNaN(most) && most > 0) {
                // Columns are dropped until the row fits the cap, down to one at least. If even
                // one column is wider than the cap, the next line returns zero.
                while (columns > 1 && WidthForColumns(tile, columns) > most)
                    columns--;
                if (WidthForColumns(tile, columns) > most) return 0;
            }
            double slack = width - WidthForColumns(tile, columns);
            // Tile 120 at two columns has W = 278. Width 280 gives slack 2 and returns 0, width
            // 290 returns 1 - 12 = -11, and width 270 returns 1 + 8 = 9. The result is not
            // clamped.
            return (slack >= 0 && slack <= ColumnSlack) ? 0 : 1 - slack;
        }

        /// <summary>The view a stored panel setting restores: Icons maps to
        /// Icons; every other value to Tiles.</summary>
        public static ChannelView FromPanel(ChannelPanelState panel) =>
            panel == ChannelPanelState.Icons ? ChannelView.Icons : ChannelView.Tiles;

        /// <summary>The ink of a kind's glyph for a theme, one ink per theme,
        /// the kind looked up in lower case. An empty or unknown kind has no
        /// ink.</summary>
        public static string KindInk(string kind, bool darkTheme) {
            if (string.IsNullOrEmpty(kind)) return null;
            string hex;
            // Keys are stored lower case and compared ordinally, so the kind is lowered here with
            // invariant rules. An unknown kind also gives null.
            return (darkTheme ? DarkInk : LightInk)
                .TryGetValue(kind.ToLowerInvariant(), out hex) ? hex : null;
        }

        /// <summary>True when the name draws as a vector.</summary>
        public static bool HasDrawnIcon(string name) => ChannelIconDrawing.Has(name);

        /// <summary>The picture a tile draws: its own art in the viewer's
        /// theme, or null when either theme's art is missing.</summary>
        public static string ArtFor(ChannelItem item, bool darkTheme) {
            if (item == null) return null;
            // Art is used only when both themes have it, so a tile with one theme's art shows none
            // in either theme.
            if (string.IsNullOrEmpty(item.ArtDark) || string.IsNullOrEmpty(item.ArtLight))
                return null;
            return darkTheme ? item.ArtDark : item.ArtLight;
        }

        /// <summary>The band's own height on a picture: its share of the art's
        /// height at the tile's width, never more than half of the picture.
        /// Pure.</summary>
        public static double OwnPictureBand(double tileWidth, double pictureHeight) {
            if (tileWidth <= 0 || pictureHeight <= 0) return 0;
            // The art's height at the tile's width is rounded before the band share is taken. Tile
            // 160: 160 * 116 / 256 = 72.5, which Math.Round takes to 72 (halves go to even), then
            // 72 * 0.26875 = 19.35 gives 19. A 30-pixel picture caps it at 15.
            return Math.Min(Math.Round(Math.Round(tileWidth * ArtHeight / ArtWidth)
                                       * ArtBandShare),
                            Math.Floor(pictureHeight / 2));
        }

        /// <summary>The band's corner, measured along the picture's top edge,
        /// never more than half of the picture.</summary>
        public static double OwnPictureCorner(double tileWidth, double pictureHeight) {
            if (tileWidth <= 0 || pictureHeight <= 0) return 0;
            // Tile 160: 160 * ArtCornerShare is 6.18, giving 6.
            return Math.Min(Math.Round(tileWidth * ArtCornerShare),
                            Math.Floor(pictureHeight / 2));
        }

        /// <summary>The outline of a band, per theme.</summary>
        public static string ArtOutline(bool darkTheme) =>
            darkTheme ? "#637C9A" : "#A2B2C6";

        /// <summary>The picture a tile draws: in the Tiles view its own art
        /// where one exists; none when the channel has a drawn icon; otherwise
        /// the Icons view's icon picture, or the picture the host sets.</summary>
        public static string PictureFor(ChannelItem item, ChannelView view, bool darkTheme) {
            if (item == null) return null;
            // Only the Tiles view uses the art; Rail and Icons go straight to the icon checks.
            if (view == ChannelView.Tiles) {
                var art = ArtFor(item, darkTheme);
                if (art != null) return art;
            }
            // A drawn icon wins over a host picture.
            if (HasDrawnIcon(item.IconName)) return null;
            // The Icons view prefers its own icon picture, then falls back to ImageUrl like the
            // other views.
            if (view == ChannelView.Icons && !string.IsNullOrEmpty(item.IconUrl)) return item.IconUrl;
            return string.IsNullOrEmpty(item.ImageUrl) ? null : item.ImageUrl;
        }

        /// <summary>The bar's tiles grouped into sections: one unnamed
        /// ungrouped section first — kept empty when there are no groups —
        /// then one per group, in the host's order, case-insensitive. Null
        /// tiles are dropped.</summary>
        public static IList<ChannelSection> Sections(IEnumerable<ChannelItem> items) {
            // Null input is read as empty.
            var all = (items ?? Enumerable.Empty<ChannelItem>()).Where(i => i != null).ToList();
            var groups = new List<string>();
            foreach (var i in all) {
                var g = (i.Group ?? "").Trim();
                // Names are trimmed and compared ignoring case. The first spelling seen names the
                // section, and sections follow each group's first appearance.
                if (g != "" && !groups.Contains(g, StringComparer.OrdinalIgnoreCase))
                    groups.Add(g);
            }
            var sections = new List<ChannelSection>();
            // A blank or whitespace-only group counts as ungrouped.
            var ungrouped = all.Where(i => (i.Group ?? "").Trim() == "").ToList();
            // With no groups the unnamed section is always added, so null or empty input still
            // yields one empty section. With groups it appears only when it holds tiles.
            if (ungrouped.Count > 0 || groups.Count == 0)
                sections.Add(new ChannelSection("", ungrouped));
            // Each group's tiles keep their input order, matched by the same trim and case rule.
            foreach (var name in groups)
                sections.Add(new ChannelSection(name,
                    all.Where(i => string.Equals((i.Group ?? "").Trim(), name,
                                                 StringComparison.OrdinalIgnoreCase))));
            return sections;
        }

        // Dark-theme inks per kind.
        private static readonly Dictionary<string, string> DarkInk =
            new Dictionary<string, string>(StringComparer.Ordinal) {
            { "ai",      "#30A7E2" },
            { "move",    "#3CD7B1" },
            { "race",    "#B889F5" },
            { "theme",   "#BF95F4" },
            { "session", "#F0BE5C" },
        };

        // Light-theme inks per kind.
        private static readonly Dictionary<string, string> LightInk =
            new Dictionary<string, string>(StringComparer.Ordinal) {
            { "ai",      "#1F88C1" },
            { "move",    "#189271" },
            { "race",    "#7750B0" },
            { "theme",   "#8049A2" },
            { "session", "#B17B1F" },
        };
    }
}
