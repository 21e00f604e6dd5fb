namespace CyleNia.TIProGUI.HollyV2
{
    /// <summary>A small coloured label on a row; Solid fills it instead of outlining it.</summary>
    public sealed class RowChip
    {
        public RowChip(string text, Tone tone) : this(text, tone, false, null)
        {
        }

        public RowChip(string text, Tone tone, bool solid, string toolTip)
        {
            Text = text;
            Tone = tone;
            Solid = solid;
            ToolTip = toolTip;
        }

        public string Text { get; private set; }
        public Tone Tone { get; private set; }
        public bool Solid { get; private set; }
        public string ToolTip { get; private set; }
    }
}
