namespace CyleNia.TIProGUI.AlertV2
{
    /// <summary>
    /// How the rail is shown: always, hidden until the pointer comes near, as a side panel, or folded into a menu.
    /// </summary>
    public enum AlertRailDisplay
    {
        Shown,
        AutoHide,
        Side,
        Menu
    }
}
