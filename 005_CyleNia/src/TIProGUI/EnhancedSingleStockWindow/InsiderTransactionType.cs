namespace CyleNia.TIProGUI.EnhancedSingleStockWindow
{
    /// <summary>The kind of an insider transaction.</summary>
    public enum InsiderTransactionType
    {
        BUY,
        A_BUY,
        ACQ,
        SELL,
        A_SELL,
        DIS,
        HIGHLIGHT,
        OpenMarketBuy,
    }
}
