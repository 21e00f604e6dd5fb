namespace CyleNia.TIProGUI.HollyV2
{
    /// <summary>What Holly does with an open trade at the close.</summary>
    public enum EodDecision
    {
        None,
        ExitAtClose,
        StayIn,
    }
}
