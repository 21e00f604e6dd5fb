namespace CyleNia.TIProGUI.OddsMakerV2
{
    /// <summary>The time-of-day window buttons, in time order.</summary>
    public enum OmWhen
    {
        Open,
        Morning,
        Midday,
        PowerHour,
    }
}
