namespace CyleNia.ZenbeLio
{
    /// <summary>
    /// How an alert is coloured; Unknown is the default value.
    /// </summary>
    public enum AlertColorType
    {
        Unknown,
        Bullish,
        Bearish,
        Neutral
    }
}
