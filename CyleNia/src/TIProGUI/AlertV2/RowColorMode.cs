namespace CyleNia.TIProGUI.AlertV2
{
    /// <summary>
    /// How whole rows are colored by alert type.
    /// </summary>
    public enum RowColorMode
    {
        Custom,
        Subtle,
        TextOnly,
        Classic
    }
}
