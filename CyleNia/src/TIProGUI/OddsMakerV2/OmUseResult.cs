namespace CyleNia.TIProGUI.OddsMakerV2
{
    /// <summary>How a suggested change was taken.</summary>
    public enum OmUseResult
    {
        Accepted,
        Rejected,
    }
}
