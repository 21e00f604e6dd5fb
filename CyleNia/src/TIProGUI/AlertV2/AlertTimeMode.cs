namespace CyleNia.TIProGUI.AlertV2
{
    /// <summary>
    /// How the time of an alert is written.
    /// </summary>
    public enum AlertTimeMode
    {
        Full,
        TimeOnly,
        TimeAndPeriod
    }
}
