namespace CyleNia.TIProGUI.HollyV2
{
    /// <summary>Where a card is placed relative to what it points at.</summary>
    public enum CardPlace
    {
        Page,
        Left,
        Right,
        Above,
        Below,
    }
}
