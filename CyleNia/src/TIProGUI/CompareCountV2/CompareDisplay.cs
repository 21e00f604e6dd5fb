namespace CyleNia.TIProGUI.CompareCountV2
{
    /// <summary>
    /// What the numbers show. The display pills are built in this order.
    /// </summary>
    public enum CompareDisplay
    {
        Rate,
        Percent,
        RateAndPercent
    }
}
