using System.Windows.Media;

namespace CyleNia.TIProGUI.ModernConfig
{
    /// <summary>
    /// One tile on a config shelf: a strategy, list, ranking, column or "show more" tile. The
    /// view binds to it; a click acts on whichever of MoreOf, Pick and Row is set.
    /// </summary>
    public sealed class ChannelTile
    {
        public string Title { get; set; }
        public string Detail { get; set; }
        public string Tip { get; set; }

        /// <summary>A short note on the tile ("✓ Watching", "New"), or null.</summary>
        public string Badge { get; set; }

        /// <summary>The badge as the corner mark shows it, or null.</summary>
        public string Mark { get; set; }

        public bool CanUse { get; set; }
        public bool InUse { get; set; }

        /// <summary>A list tile that only watches the list (a candle tile).</summary>
        public bool WatchOnly { get; set; }

        public Brush Background { get; set; }
        public Brush ChipBackground { get; set; }
        public Brush ChipBorder { get; set; }

        public ChannelIcon Icon { get; set; }
        public Geometry IconGeometry { get; set; }
        public Geometry IconSolid { get; set; }
        public Brush IconFill { get; set; }
        public Brush IconStroke { get; set; }

        /// <summary>The icon is a list's candle instead of a channel icon.</summary>
        public bool IsCandle { get; set; }

        /// <summary>A country flag for exchange and list tiles, or null.</summary>
        public ImageSource Flag { get; set; }

        /// <summary>The row the tile stands for, or null.</summary>
        public McRow Row { get; set; }

        /// <summary>The strategy pick the tile loads, or null.</summary>
        public StrategyPick Pick { get; set; }

        /// <summary>For a "show more" tile: the key of the shelf it grows; null otherwise.</summary>
        public string MoreOf { get; set; }
    }
}
