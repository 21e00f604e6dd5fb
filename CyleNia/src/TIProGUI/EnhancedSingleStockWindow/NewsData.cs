namespace CyleNia.TIProGUI.EnhancedSingleStockWindow
{
    /// <summary>One headline as the single stock news panes show it (PubDate already formatted for display).</summary>
    public class NewsData
    {
        public string Id { get; set; }
        public string Title { get; set; }
        public string PubDate { get; set; }

        /// <summary>The publication date and the source, as one line.</summary>
        public string NewsSource { get; set; }
        public string Link { get; set; }
        public string Date { get; set; }
        public string Symbol { get; set; }
    }
}
