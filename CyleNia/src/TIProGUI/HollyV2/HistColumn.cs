namespace CyleNia.TIProGUI.HollyV2
{
    /// <summary>A column of the historical signals list.</summary>
    public enum HistColumn
    {
        DirPercent,
        Symbol,
        EntryTime,
        TimeInTrade,
        Entry,
        Last,
        Pnl,
    }
}
