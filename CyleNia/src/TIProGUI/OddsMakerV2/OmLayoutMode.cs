namespace CyleNia.TIProGUI.OddsMakerV2
{
    /// <summary>Which arrangement the user asked for.</summary>
    public enum OmLayoutMode
    {
        Auto,
        Today,
        Wide,
    }
}
