namespace CyleNia.TIProGUI.FirstRunV2
{
    /// One step of the tour: its glyph, its words, and what carries it.
    public sealed class TourPage
    {
        public string Glyph { get; }      // the Segoe MDL2 codepoint, exactly as the rest of this app writes them
        public string Title { get; }
        public string Text { get; }
        public TourVisual Visual { get; }

        /// <summary>
        /// Pages with the Sign visual, the default, get an empty label.
        /// </summary>
        public string Label => TourVisual.Radar == Visual   ? "ALWAYS WATCHING"
            : TourVisual.Screener == Visual ? "ALWAYS RANKING"
            : TourVisual.Holly == Visual    ? "EVERY NIGHT"
            : TourVisual.Odds == Visual     ? "PRACTICE FIRST" : "";

        public bool Radar => TourVisual.Radar == Visual;
        /// <summary>
        /// Null unless the plan relabels the page; FirstRunPlan.Page sets it to the Premium tag.
        /// </summary>
        public string PlanLabel { get; }

        public TourPage(string glyph, string title, string text, TourVisual visual = TourVisual.Sign, string planLabel = null)
        {
            Glyph = glyph; Title = title; Text = text; Visual = visual; PlanLabel = planLabel;
        }
    }
}
