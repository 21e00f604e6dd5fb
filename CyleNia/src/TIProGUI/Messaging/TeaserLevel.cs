namespace CyleNia.TIProGUI.Messaging
{
    /// <summary>How much of a Holly trade a message shows.</summary>
    public enum TeaserLevel
    {
        ResultsOnly,
        Full,
    }
}
