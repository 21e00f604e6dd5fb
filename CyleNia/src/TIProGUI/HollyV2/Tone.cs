namespace CyleNia.TIProGUI.HollyV2
{
    /// <summary>The colour a Holly value reads in: flat, gain, loss, or a side or highlight colour.</summary>
    public enum Tone
    {
        Flat,
        Neutral,
        Gain,
        Loss,
        Amber,
        Blue,
        Long,
        Short,
    }
}
