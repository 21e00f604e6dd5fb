namespace CyleNia.TIProGUI.OddsMakerV2
{
    /// <summary>How a breakdown chart draws its series.</summary>
    public enum OmChartKind
    {
        Lines,
        Bars,
    }
}
