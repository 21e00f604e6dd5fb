namespace CyleNia.TIProGUI
{
    /// <summary>
    /// Which way an alert points: up (Bullish), down (Bearish) or neither. Either is a search
    /// choice for both ways; None is no choice; Reversed is an alert that turns the trend;
    /// Unknown is an alert whose kind could not be read.
    /// </summary>
    public enum AlertDirection
    {
        Unknown,
        Bullish,
        Bearish,
        Neutral,
        Reversed,
        Either,
        None
    }
}
