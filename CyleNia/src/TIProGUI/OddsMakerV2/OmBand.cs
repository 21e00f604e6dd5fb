namespace CyleNia.TIProGUI.OddsMakerV2
{
    /// <summary>A shaded stretch of categories on an <see cref="OmChart"/>, From to To inclusive.</summary>
    public sealed class OmBand
    {
        public int From;
        public int To;
        public string Label;
    }
}
