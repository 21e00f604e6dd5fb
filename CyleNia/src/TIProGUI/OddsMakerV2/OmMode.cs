namespace CyleNia.TIProGUI.OddsMakerV2
{
    /// <summary>How the OddsMaker reads a run. The mode buttons cast their index to this, so the order is fixed.</summary>
    public enum OmMode
    {
        Classic,
        Quant,
        Simple,
    }
}
