namespace CyleNia.TIProGUI.AlertV2
{
    /// <summary>
    /// What a dock menu item does with the window.
    /// </summary>
    public enum DockAction
    {
        Undock,
        SendToDock,
        SendToNewDock,
        DuplicateHere,
        DuplicateFloating,
        DuplicateIntoDock,
        DuplicateIntoNewDock
    }
}
