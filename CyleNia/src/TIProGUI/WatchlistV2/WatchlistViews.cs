using CyleNia.TIProGUI.AlertV2;

namespace CyleNia.TIProGUI.WatchlistV2
{
    /// <summary>
    /// Which arrangements of a list the watchlist offers: the grid, cards or charts.
    /// </summary>
    public static class WatchlistViews
    {
        /// <summary>What is written for it - null for the default, so an untouched user writes nothing that changes.</summary>
        public static string ToSaved(TopListView view)
        {
            // Grid and any other view save as null, so only Cards and Charts are ever written.
            return view == TopListView.Cards || view == TopListView.Charts ? view.ToString() : null;
        }

        /// <summary>
        /// What is read back. Anything this build does not know is the grid.
        /// </summary>
        public static TopListView FromSaved(string text)
        {
            // Null, unknown text and Grid itself all read back as Grid, so ToSaved and FromSaved
            // round-trip for every view.
            return System.Enum.TryParse(text ?? "", out TopListView view)
                && (view == TopListView.Cards || view == TopListView.Charts)
                ? view : TopListView.Grid;
        }
    }
}
