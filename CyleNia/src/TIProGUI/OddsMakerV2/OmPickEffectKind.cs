namespace CyleNia.TIProGUI.OddsMakerV2
{
    /// <summary>What picking a result does to the Money Machine.</summary>
    public enum OmPickEffectKind
    {
        None,
        Winner,
        OtherSide,
    }
}
