namespace CyleNia.TIProGUI.AlertV2
{
    /// <summary>
    /// Whether an icon stands for a filter or an alert type.
    /// </summary>
    public enum AlertIconKind
    {
        Filter,
        Alert
    }
}
