namespace CyleNia.TIProGUI.AlertV2
{
    /// <summary>
    /// How a list window shows its rows.
    /// </summary>
    public enum TopListView
    {
        Grid,
        Cards,
        Charts,
        Treemap,
        Scatter,
        Race
    }
}
