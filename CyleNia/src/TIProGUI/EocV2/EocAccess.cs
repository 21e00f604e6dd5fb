namespace CyleNia.TIProGUI.EocV2
{
    /// <summary>
    /// Whether the customer may use the End of Candle window. Not allowed unless proven.
    /// </summary>
    public enum EocAccess
    {
        NoConnection,
        NoPermission,
        Allowed
    }
}
