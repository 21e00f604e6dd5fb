namespace CyleNia.TIProGUI.OddsMakerV2
{
    /// <summary>What a heat map cell is coloured by.</summary>
    public enum OmHeatKind
    {
        None,
        Good,
        Bad,
        Volume,
    }
}
