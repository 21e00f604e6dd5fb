namespace CyleNia.TIProGUI.OddsMakerV2
{
    /// <summary>
    /// How a row's range goes into the strategy: both ends, one end only, or the filter opened to
    /// edit by hand (the "Set Strategy" menu lines of OmOptimize).
    /// </summary>
    public enum OmRangeUse
    {
        Between,
        MinOnly,
        MaxOnly,
        Edit,
    }
}
