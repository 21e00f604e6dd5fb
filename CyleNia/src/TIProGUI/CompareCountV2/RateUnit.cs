namespace CyleNia.TIProGUI.CompareCountV2
{
    /// <summary>
    /// The unit of a rate. The unit pills are built in this order.
    /// </summary>
    public enum RateUnit
    {
        PerSecond,
        PerMinute
    }
}
