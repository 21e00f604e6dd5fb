namespace CyleNia.TIProGUI.ModernConfig
{
    /// <summary>What a phrase does to the exchange list.</summary>
    public enum ExchangeChange
    {
        Only,
        Add,
        Remove,
    }
}
