namespace CyleNia.TIProGUI.AlertV2
{
    /// <summary>
    /// The alignment of a column's cells.
    /// </summary>
    public enum AlertColumnAlign
    {
        Left,
        Center,
        Right
    }
}
