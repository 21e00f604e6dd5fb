namespace CyleNia.TIProGUI.OddsMakerV2
{
    /// <summary>How a target or stop level is given.</summary>
    public enum OmLevelMode
    {
        Distance,
        Filter,
        Constant,
        Percentage,
        Number,
    }
}
