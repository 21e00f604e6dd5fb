using System;
using System.Collections.Generic;

namespace BrokerInterfaceMibeVio.Api.Models
{
    /// <summary>
    /// Reply of GET /v1/accounts/{key}/portfolio.
    /// </summary>
    public class PortfolioResponseWrapper
    {
        public PortfolioResponse PortfolioResponse { get; set; }
    }

    public class PortfolioResponse
    {
        public PortfolioTotals Totals { get; set; }
        public List<AccountPortfolio> AccountPortfolio { get; set; }
    }

    public class PortfolioTotals
    {
        public decimal todaysGainLoss { get; set; }
        public decimal totalGainLoss { get; set; }
        public decimal totalMarketValue { get; set; }
    }

    public class AccountPortfolio
    {
        public string accountId { get; set; }
        public List<ePosition> Position { get; set; } = new List<ePosition>();
    }

    /// <summary>
    /// One holding. The broker fills the fields up to Quick; entryTime and RealizedProfitLoss are
    /// kept by this plug-in (entry time from the opening order, realized P/L from exits).
    /// </summary>
    public class ePosition
    {
        public long positionId { get; set; }
        public string symbolDescription { get; set; }
        public string positionType { get; set; }
        public decimal quantity { get; set; }
        public decimal costPerShare { get; set; }
        public decimal totalGain { get; set; }
        public decimal daysGain { get; set; }
        public Product Product { get; set; }
        public QuickView Quick { get; set; }
        public List<PositionLot> PositionLot { get; set; }

        public DateTime entryTime { get; set; }
        public decimal RealizedProfitLoss { get; set; }
    }

    public class QuickView
    {
        public decimal lastTrade { get; set; }
        public decimal change { get; set; }
    }

    /// <summary>
    /// Reply of GET /v1/accounts/{key}/portfolio/{positionId}.
    /// </summary>
    public class PositionLotsResponseWrapper
    {
        public PositionLotsResponse PositionLotsResponse { get; set; }
    }

    public class PositionLotsResponse
    {
        public List<PositionLot> PositionLot { get; set; }
    }

    public class PositionLot
    {
        public long positionId { get; set; }
        public long positionLotId { get; set; }
        public long orderNo { get; set; }
        public decimal price { get; set; }
        public decimal remainingQty { get; set; }
        public long acquiredDate { get; set; }
    }

    /// <summary>
    /// A position flattened today, kept in the settings so its realized profit still shows after
    /// a restart.
    /// </summary>
    public class CachedPosition
    {
        public string AccountId { get; set; }
        public string Symbol { get; set; }
        public decimal Shares { get; set; }
        public decimal AverageCost { get; set; }
        public decimal RealizedProfit { get; set; }
        public DateTime Created { get; set; }
        public DateTime Flattened { get; set; }
    }
}
