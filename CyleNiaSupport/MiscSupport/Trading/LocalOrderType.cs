namespace CyleNia.MiscSupport
{
    /// <summary>
    /// Why a broker plug-in holds an order locally instead of at the broker, and so what
    /// releases it: MARKET at its good-at time, GTD cancelled at its good-until time, FLAG when
    /// the quote crosses its price, OCA when another order of its group fills.
    /// </summary>
    public enum LocalOrderType
    {
        MARKET,
        GTD,
        FLAG,
        OCA
    }
}
