namespace CyleNia.TIProGUI.AlertV2
{
    /// <summary>
    /// The height of the grid's rows.
    /// </summary>
    public enum AlertLineSpacing
    {
        Normal,
        Roomy,
        Compact,
        Tight
    }
}
