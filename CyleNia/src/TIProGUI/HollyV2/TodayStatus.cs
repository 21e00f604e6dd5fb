namespace CyleNia.TIProGUI.HollyV2
{
    /// <summary>Where a today's signal stands.</summary>
    public enum TodayStatus
    {
        Open,
        Reentered,
        Stopped,
        Closed,
        ClosedEod,
        Carried,
    }
}
