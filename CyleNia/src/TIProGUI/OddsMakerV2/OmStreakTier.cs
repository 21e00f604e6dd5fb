namespace CyleNia.TIProGUI.OddsMakerV2
{
    /// <summary>The medal a run streak earns.</summary>
    public enum OmStreakTier
    {
        None,
        Bronze,
        Silver,
        Gold,
    }
}
