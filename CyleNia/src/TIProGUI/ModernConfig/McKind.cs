namespace CyleNia.TIProGUI.ModernConfig
{
    /// <summary>What a config list row stands for.</summary>
    public enum McKind
    {
        AlertAvailable,
        SortChoice,
        ColumnAvailable,
        FilterAvailable,
        Strategy,
        AlertSelected,
        FilterActive,
        Exchange,
        SymbolList,
        ColumnVisible,
    }
}
