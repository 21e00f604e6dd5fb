namespace CyleNia.TIProGUI.WatchlistV2
{
    /// <summary>A symbol offered while the user types, with the company it belongs to.</summary>
    public sealed class SymbolSuggestion
    {
        public string Symbol { get; set; }
        public string Company { get; set; }
        public string Exchange { get; set; }
        public bool Exact { get; set; }

        public string Description
        {
            get
            {
                // The exchange is upper-cased. With no exchange, a null Company becomes "".
                if (!string.IsNullOrEmpty(Exchange))
                    return Company + " (" + Exchange.ToUpperInvariant() + ")";
                return Company ?? "";
            }
        }
    }
}
