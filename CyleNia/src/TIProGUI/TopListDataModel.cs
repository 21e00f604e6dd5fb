/*
 * A plain data holder for one top list row with no behaviour; every member is a public
 * auto-property that any code may read or set.
 */
using System;
using CyleNia.MiscSupport;
using CyleNia.ZenbeLio;

namespace CyleNia.TIProGUI
{
    /// <summary>
    /// Represents data related to a top list , including stock symbol, price, earnings, trading timeframes,
    /// and various financial metrics.
    /// </summary>
    public class TopListDataModel
    {
        public string? Symbol { get; set; }
        /// <summary>
        /// Price and LastPrice are the only non-nullable numeric properties, so an unset price
        /// reads as 0 rather than null. The other figures use null for a missing value.
        /// </summary>
        public double Price { get; set; }
        /// <summary>
        /// EarningsDate is held as a nullable number, not a DateTime. Nothing here converts it, so
        /// the code that fills or reads it sets its encoding.
        /// </summary>
        public double? EarningsDate { get; set; }
        /// <summary>
        /// Start and End are both nullable and are not checked against each other here.
        /// </summary>
        public DateTime? Start { get; set; }
        public DateTime? End { get; set; }
        public double LastPrice { get; set; }
        public double? ChangeFromCloseDollars { get; set; }
        public double? ChangeFromClosePercentage { get; set; }        
        public string? CompanyName { get; set; }
        /// <summary>
        /// The volume, float, range and change figures are nullable doubles with no units or ranges
        /// enforced here, so null is the only marker of a missing value.
        /// </summary>
        public double? RelativeVolume { get; set; }
        public double? TotalVolume { get; set; }
        public double? Float { get; set; }
        public double? SFloat { get; set; }
        public double? TRangeD { get; set; }
        public double? DaysToCover { get; set; }
        public double? EarningsPerShare { get; set; }
        public double? MarketCap { get; set; }
        public double? VolumeToday { get; set; }
        public double? Revenue { get; set; }
        public double? SharesOutstanding { get; set; }
        public double? Cash { get; set; }
        public double? OptionsVolumeToday { get; set; }
        public double? ChangeSinceJanuary { get; set; }
        public double? DollarVolume { get; set; }
        public double? CurrentDebt { get; set; }
        public double? PositionInRange { get; set; }
        public double? PositionIn5DayRange { get; set; }
        public double? PositionInYearRange { get; set; }
        public double? OptionsVolume { get; set; }
        public double? CallVolumeToday { get; set; }
        public double? PutVolumeToday { get; set; }
        public double? ChangeLastMonth { get; set; }
        public double? ChangeIn20Days { get; set; }
        public double? ChangeLastWeek { get; set; }
        public double? ChangeIn5Days { get; set; }
        public double? QuarterlyEarningsGrowth { get; set; }
        public double? SMA200 { get; set; }
        public double? DailyRSI { get; set; }
        public double? Volume1Minute { get; set; }
        public double? Volatility { get; set; }
    }
}
