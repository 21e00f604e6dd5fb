namespace CyleNia.TIProGUI.HollyV2
{
    /// <summary>Which strategies are listed.</summary>
    public enum StrategyFilter
    {
        All,
        Active,
        Inactive,
        Long,
        Short,
    }
}
