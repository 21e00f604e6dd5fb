namespace CyleNia.TIProGUI.HollyV2
{
    /// <summary>Why a today's row flashes.</summary>
    public enum HollyFlashKind
    {
        None,
        New,
        Stop,
        Reentry,
    }
}
