namespace CyleNia.TIProGUI.HollyV2
{
    /// <summary>What a historical signal's result is measured against.</summary>
    public enum HistResultBasis
    {
        AsTraded,
        AtLast,
        TwentyMinutes,
    }
}
