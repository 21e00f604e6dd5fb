namespace CyleNia.TIProGUI.OddsMakerV2
{
    /// <summary>How many trades "Stocks like this" found.</summary>
    public enum OmSlSupply
    {
        None,
        TooFew,
        FewForFilters,
        Enough,
    }
}
