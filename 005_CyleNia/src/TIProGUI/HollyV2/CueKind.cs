namespace CyleNia.TIProGUI.HollyV2
{
    /// <summary>A cue shown on a today's row.</summary>
    public enum CueKind
    {
        None,
    }
}
