namespace CyleNia.TIProGUI.HollyV2
{
    /// <summary>A marked point on a trade snapshot chart.</summary>
    public enum SnapshotKind
    {
        Entry,
        Peak,
        Trough,
        DayOneClose,
        NextOpen,
        Exit,
        Stop,
        Last,
    }
}
