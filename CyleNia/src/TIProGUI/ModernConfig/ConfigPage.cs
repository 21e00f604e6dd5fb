namespace CyleNia.TIProGUI.ModernConfig
{
    /// <summary>A page of the config dialog. Page buttons keep it in their Tag.</summary>
    public enum ConfigPage
    {
        Review,
        Strategies,
        Alerts,
        Filters,
        Exchanges,
        Symbols,
        Columns,
        ServerSort,
    }
}
