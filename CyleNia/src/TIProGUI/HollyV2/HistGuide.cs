namespace CyleNia.TIProGUI.HollyV2
{
    /// <summary>The price guide a historical signal was near.</summary>
    public enum HistGuide
    {
        None,
        Near,
        Pivot,
        Round2,
    }
}
