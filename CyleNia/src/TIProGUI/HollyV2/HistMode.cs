namespace CyleNia.TIProGUI.HollyV2
{
    /// <summary>Which historical signals are listed.</summary>
    public enum HistMode
    {
        All,
        Today,
        Winners,
        Losers,
        Near,
    }
}
