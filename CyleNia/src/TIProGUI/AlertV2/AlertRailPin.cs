namespace CyleNia.TIProGUI.AlertV2
{
    /// <summary>
    /// Whether the rail is pinned, and if so open or collapsed.
    /// </summary>
    public enum AlertRailPin
    {
        None,
        Open,
        Collapsed
    }
}
