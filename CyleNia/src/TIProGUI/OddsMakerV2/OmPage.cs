namespace CyleNia.TIProGUI.OddsMakerV2
{
    /// <summary>The page the OddsMaker shows.</summary>
    public enum OmPage
    {
        Setup,
        Progress,
        Results,
    }
}
