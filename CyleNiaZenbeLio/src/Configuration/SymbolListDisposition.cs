/*
 * Lists the ways a window can limit which symbols it shows: every symbol, only the symbols in the
 * chosen lists, every symbol except those lists, or one symbol. Each later member is an alias that
 * shares one of these four values.
 */
namespace CyleNia.ZenbeLio.Configuration
{
    public enum SymbolListDisposition
    {
        /// <summary>
        /// Declared without explicit values, so All is 0, which is also what an unset field of this
        /// type holds.
        /// </summary>
        All,
        OnlyThese,
        ExcludeThese,
        SingleSymbol,
        // Other names the windows use for the same four choices.
        ALL = All,
        AllSymbols = All,
        Default = All,
        DefaultNone = All,
        ONLY = OnlyThese,
        Only = OnlyThese,
        Include = OnlyThese,
        IncludeFromSymbolList = OnlyThese,
        IncludedInTheList = OnlyThese,
        JustFromSymbolLists = OnlyThese,
        ShowTheseLists = OnlyThese,
        SymbolList = OnlyThese,
        SymbolLists = OnlyThese,
        SymbolListsOnly = OnlyThese,
        ONLY_DISPLAY_SYMBOLS_GIVEN_TO_TI_PRO = OnlyThese,
        Except = ExcludeThese,
        Exclude = ExcludeThese,
        ExcludeFromSymbolList = ExcludeThese,
        ExcludeSymbolLists = ExcludeThese,
        ExcludedFromTheList = ExcludeThese,
        AllExceptTheseLists = ExcludeThese,
        ShowSymbolsExceptSymbolLists = ExcludeThese,
        SymbolListsExcluded = ExcludeThese,
        SingleStock = SingleSymbol,
        OneSymbol = SingleSymbol,
        OnlyThisSymbol = SingleSymbol,
        JustSingleSymbol = SingleSymbol,
        CURRENT_SYMBOL = SingleSymbol
    }
}
