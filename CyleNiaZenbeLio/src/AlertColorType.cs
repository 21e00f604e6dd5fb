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
        Neutral,
        /// <summary>
        /// The chart's colour for a reversal; GeneralInfo never gives it, it only knows + and -.
        /// </summary>
        amber,
        // Other names the windows use for the same colours.
        NOT_SET = Unknown,
        NONE = Unknown,
        empty = Unknown,
        NeutralUnlit = Unknown,
        BULLISH = Bullish,
        green = Bullish,
        BEARISH = Bearish,
        red = Bearish,
        NEUTRAL = Neutral,
        black = Neutral
    }
}
