namespace CyleNia.TIProGUI.HollyV2
{
    /// <summary>Which sides of signals are listed.</summary>
    public enum SideFilter
    {
        All,
        Both,
        Long,
        Short,
    }
}
