namespace CyleNia.TIProGUI.OddsMakerV2
{
    /// <summary>How far back the recent-runs shelf looks.</summary>
    public enum OmPastDays
    {
        All,
        Today,
        Week,
        Month,
    }
}
