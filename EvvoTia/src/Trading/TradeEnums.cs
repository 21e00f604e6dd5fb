namespace EvvoTia
{
    /// <summary>
    /// The order type of a TradeOrder, as the Robot and the broker managers see it.
    /// </summary>
    public enum TradeType
    {
        Unknown,
        Market,
        Limit,
        Stop,
        StopLimit,
        TrailingStop
    }

    /// <summary>
    /// How a strategy enters a position.
    /// </summary>
    public enum TradeEntryType
    {
        Market,
        Limit,
        Stop,
        StopLimit
    }

    /// <summary>
    /// The life of a TradeOrder. The brokers spell the same status two ways (QuadaRo and MibeVio
    /// in mixed case, Alpaca in capitals), so the second spelling is an alias of the first.
    /// Alpaca lets a status replace the current one only when it ranks higher here, so the
    /// working statuses come first, in the order an order passes through them.
    /// </summary>
    public enum TradeOrderStatus
    {
        UNSENT,
        Created = UNSENT,
        PENDING_SUBMIT,
        SUBMITTED,
        Submitted = SUBMITTED,
        HELD,
        OPEN,
        New = OPEN,
        PARTIALLY_FILLED,
        PartFilled = PARTIALLY_FILLED,
        Filling = PARTIALLY_FILLED,
        COMPLETED,
        Filled = COMPLETED,
        CANCEL_REQUESTED,
        CANCELLED,
        Cancelled = CANCELLED,
        Canceled = CANCELLED,
        Expired,
        REJECTED,
        Rejected = REJECTED,
        Error
    }

    /// <summary>
    /// Which account figure an AccountUpdated event carries. Each broker reports its five
    /// figures under its own names; Robot.ApplyAccountUpdate maps them onto the Account.
    /// </summary>
    public enum AccountUpdateType
    {
        AccountValue,
        RealizedPNL,
        UnrealizedPNL,
        BuyingPower,
        AvailableFunds,
        BUYING_POWER,
        REALIZED_PROFIT,
        UNREALIZED_PROFIT,
        EXCESS_LIQUIDITY,
        AVAILABLE_FUNDS,
        TotalEquityWithLoanValue,
        OptionBuyingPower,
        Leverage,
        TotalCashValue,
        NetLiquidation
    }
}
