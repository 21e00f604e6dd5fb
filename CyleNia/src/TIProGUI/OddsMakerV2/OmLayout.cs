namespace CyleNia.TIProGUI.OddsMakerV2
{
    /// <summary>The OddsMaker window's arrangement.</summary>
    public enum OmLayout
    {
        Classic,
        Wide,
        Medium,
        Compact,
    }
}
