namespace CyleNia.TIProGUI.AlertV2
{
    /// <summary>
    /// The side of the window the rail of buttons sits on.
    /// </summary>
    public enum AlertRailEdge
    {
        Left,
        Top,
        Right,
        Bottom
    }
}
