namespace CyleNia.TIProGUI.AlertV2
{
    /// <summary>
    /// Whether the rail's buttons run in a row or a column.
    /// </summary>
    public enum RailArrangement
    {
        Row,
        Column
    }
}
