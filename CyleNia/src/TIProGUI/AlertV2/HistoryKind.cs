namespace CyleNia.TIProGUI.AlertV2
{
    /// <summary>
    /// Which past alerts a history request asks for.
    /// </summary>
    public enum HistoryKind
    {
        Today,
        Yesterday,
        PastDays,
        Between
    }
}
