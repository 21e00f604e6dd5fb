namespace CyleNia.TIProGUI.ChartV2
{
    /// <summary>When on the day a company reports: before the open, after the close, or during the session.</summary>
    public enum EarningsWhen
    {
        Before,
        After,
        During
    }
}
