namespace CyleNia.ZenbeLio.Configuration
{
    /// <summary>
    /// How a strategy's symbol list filters symbols; All ignores the list.
    /// </summary>
    public enum SymbolListDisposition
    {
        All,
        OnlyThese,
        ExcludeThese,
        SingleSymbol
    }
}
