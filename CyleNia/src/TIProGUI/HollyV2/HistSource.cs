namespace CyleNia.TIProGUI.HollyV2
{
    /// <summary>Where the historical list's signals come from.</summary>
    public enum HistSource
    {
        History,
        Curated,
    }
}
