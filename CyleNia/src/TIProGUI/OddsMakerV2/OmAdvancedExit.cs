namespace CyleNia.TIProGUI.OddsMakerV2
{
    /// <summary>An extra exit rule.</summary>
    public enum OmAdvancedExit
    {
        None,
        TrailingPercent,
        TrailingBars,
        ExitAlert,
    }
}
