namespace CyleNia.TIProGUI.HollyV2
{
    /// <summary>A column of the today's signals list.</summary>
    public enum TodayColumn
    {
        Symbol,
        Entry,
        Last,
        EntryTime,
        MinutesOn,
        Stop,
        Change,
        ChangePercent,
        Pnl,
        ExitOrReentry,
        Status,
    }
}
