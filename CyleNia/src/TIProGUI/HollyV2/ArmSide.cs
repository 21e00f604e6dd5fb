namespace CyleNia.TIProGUI.HollyV2
{
    /// <summary>Which side an armed strategy trades.</summary>
    public enum ArmSide
    {
        Follow,
        Long,
        Short,
    }
}
