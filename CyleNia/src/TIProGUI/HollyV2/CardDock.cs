namespace CyleNia.TIProGUI.HollyV2
{
    /// <summary>Where a Holly card sits against the window.</summary>
    public enum CardDock
    {
        Auto,
        Left,
        Right,
        Top,
        Bottom,
    }
}
