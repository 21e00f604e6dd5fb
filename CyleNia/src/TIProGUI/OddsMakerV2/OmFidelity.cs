namespace CyleNia.TIProGUI.OddsMakerV2
{
    /// <summary>Whether a scanned filter matches the live one.</summary>
    public enum OmFidelity
    {
        Unchecked,
        WasNotChecked,
        MatchesLive,
        MayDiffer,
    }
}
