namespace CyleNia.TIProGUI.HollyV2
{
    /// <summary>What the market pulse says to do with a trade.</summary>
    public enum PulseCue
    {
        None,
        WithYou,
        WaitLong,
        WaitShort,
    }
}
