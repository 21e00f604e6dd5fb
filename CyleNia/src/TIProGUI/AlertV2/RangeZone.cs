namespace CyleNia.TIProGUI.AlertV2
{
    /// <summary>
    /// The color zone a position-in-range mark falls in.
    /// </summary>
    public enum RangeZone
    {
        None,
        Bull,
        Bear,
        High,
        Low
    }
}
