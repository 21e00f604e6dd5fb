namespace CyleNia.TIProGUI.HollyV2
{
    /// <summary>What an arm strip's size is counted in.</summary>
    public enum ArmUnits
    {
        Shares,
        Dollars,
    }
}
