namespace CyleNia.TIProGUI.OddsMakerV2
{
    /// <summary>A labelled marker at one category of an <see cref="OmChart"/>.</summary>
    public sealed class OmMark
    {
        public int Index;
        public string Label;

        /// <summary>The theme brush key; null for the muted text brush.</summary>
        public string BrushKey;
    }
}
