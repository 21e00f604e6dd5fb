namespace CyleNia.TIProGUI.ModernActions
{
    /// <summary>
    /// The kind of window an AlertActions belongs to; it picks the speech template and the default.
    /// </summary>
    public enum AlertActionsFor
    {
        Alert,
        MultiStrategy,
        EndOfCandle,
        PriceAlert,
        AiTrade,
        Execution
    }
}
