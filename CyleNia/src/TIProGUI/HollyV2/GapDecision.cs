namespace CyleNia.TIProGUI.HollyV2
{
    /// <summary>What Holly did when the stock gapped against the trade.</summary>
    public enum GapDecision
    {
        None,
        Exit,
        AutoStop,
        ManualStop,
    }
}
