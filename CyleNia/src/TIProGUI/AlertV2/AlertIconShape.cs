namespace CyleNia.TIProGUI.AlertV2
{
    /// <summary>
    /// The shape of the plate behind an alert icon.
    /// </summary>
    public enum AlertIconShape
    {
        Wide,
        Square
    }
}
