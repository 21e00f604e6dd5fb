namespace CyleNia.TIProGUI.AlertV2
{
    /// <summary>
    /// The heading a dock menu item stands under: moving the window, or copying it.
    /// </summary>
    public enum DockGroup
    {
        Move,
        Copy
    }
}
