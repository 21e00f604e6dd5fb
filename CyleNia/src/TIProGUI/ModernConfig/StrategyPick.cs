using System;

namespace CyleNia.TIProGUI.ModernConfig
{
    /// <summary>
    /// One strategy on show without subscribing to it: enough to draw a tile and to build the
    /// strategy when it is opened.
    /// </summary>
    public sealed class StrategyPick
    {
        /// <summary>A top-list tile.</summary>
        public const string TopListKind = "toplist";

        /// <summary>An alert tile.</summary>
        public const string AlertKind = "alert";

        /// <summary>A saved layout tile.</summary>
        public const string LayoutKind = "layout";

        /// <summary>A lineup tile.</summary>
        public const string CalrarelLineupKind = "calrarel.lineup";

        /// <summary>The shelf a tile belongs to when none is given.</summary>
        public const string DefaultShelf = "CyleNia picks";

        /// <summary>A tile whose recipe is shown.</summary>
        public const string RecipeVisible = "visible";

        /// <summary>A tile whose recipe is hidden.</summary>
        public const string RecipeHidden = "hidden";

        /// <summary>
        /// Tells one pick apart from another.
        /// </summary>
        public string Id { get; set; }
        /// <summary>
        /// Compared exactly against the kind constants above; a kind that matches none leaves all
        /// three Is flags false.
        /// </summary>
        public string Kind { get; set; }

        /// <summary>The tile's headline.</summary>
        public string Title { get; set; }

        /// <summary>Context under the headline.</summary>
        public string Note { get; set; }

        /// <summary>
        /// The strategy's settings text that the tile is built from when opened.
        /// </summary>
        public string Config { get; set; }
        public string Icon { get; set; }

        /// <summary>The shelf this tile belongs to.</summary>
        public string Shelf { get; set; } = DefaultShelf;

        /// <summary>
        /// How the tile draws its preview. Defaults to visible; anything else counts as hidden.
        /// </summary>
        public string Recipe { get; set; } = RecipeVisible;
        /// <summary>
        /// Any value other than exactly "visible", including null, counts as hidden.
        /// </summary>
        public bool IsRecipeHidden { get { return Recipe != RecipeVisible; } }

        public bool IsTopList { get { return Kind == TopListKind; } }
        public bool IsAlert { get { return Kind == AlertKind; } }
        public bool IsLayout { get { return Kind == LayoutKind; } }

        /// <summary>
        /// The day the strategy was added, when there is one.
        /// </summary>
        public DateTime? Added { get; set; }

        /// <summary>
        /// Whether the pick is announced. Off by default.
        /// </summary>
        public bool Announce { get; set; }

        /// <summary>
        /// The days an entry is offered in. Either may be null: no lower bound means available
        /// from the start, no upper bound means available from then on.
        /// </summary>
        public DateTime? From { get; set; }
        /// <summary>
        /// The last day the pick is offered, counted whole.
        /// </summary>
        public DateTime? Until { get; set; }

        /// <summary>
        /// A share code that opens a whole saved surface.
        /// </summary>
        public string ShareCode { get; set; }

        /// <summary>
        /// What the editor opens for a layout tile.
        /// </summary>
        public string Payload { get; set; }

        /// <summary>Whether the shelf should offer this pick on this calendar day. Only whole
        /// days are compared.</summary>
        public bool LiveOn(DateTime day)
        {
            // Both bounds count as included: a pick with From and Until set to the same day is
            // offered on that day only.
            if (From.HasValue && day.Date < From.Value.Date) return false;
            if (Until.HasValue && day.Date > Until.Value.Date) return false;
            return true;
        }
    }
}
