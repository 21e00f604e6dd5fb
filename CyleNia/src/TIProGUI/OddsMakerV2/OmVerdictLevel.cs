namespace CyleNia.TIProGUI.OddsMakerV2
{
    /// <summary>How a quant check came out.</summary>
    public enum OmVerdictLevel
    {
        Pass,
        Warn,
        Fail,
    }
}
