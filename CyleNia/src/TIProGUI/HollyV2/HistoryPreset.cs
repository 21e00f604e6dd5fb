namespace CyleNia.TIProGUI.HollyV2
{
    /// <summary>The date range the historical list covers.</summary>
    public enum HistoryPreset
    {
        LastDay,
        PreviousDay,
        Days7,
        Days30,
        Days60,
        Custom,
    }
}
