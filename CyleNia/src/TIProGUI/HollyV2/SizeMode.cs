namespace CyleNia.TIProGUI.HollyV2
{
    /// <summary>What a position size is counted in.</summary>
    public enum SizeMode
    {
        Shares,
        Dollars,
    }
}
