namespace CyleNia.TIProGUI.AlertV2
{
    /// <summary>
    /// How rows with the same symbol are kept when the grid is sorted.
    /// </summary>
    public enum SortGrouping
    {
        None,
        KeepNewest,
        KeepOldest,
        KeepAll
    }
}
