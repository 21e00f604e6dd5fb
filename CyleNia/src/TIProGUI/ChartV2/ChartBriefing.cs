/*
 * Plain data containers that gather what a chart briefing is built from: quote figures, bar
 * series, named metrics, support and resistance levels, alerts, AI trades and a lookalike match.
 * These sealed classes have no behavior, so callers fill their public mutable fields directly.
 */
using System;
using System.Collections.Generic;

namespace CyleNia.TIProGUI.ChartV2
{
    public sealed class BriefingMetric
    {
        public string Code = "";
        public string Description = "";
        public double? Value;
        public string Text = "";
    }

    public sealed class BriefingLookalike
    {
        public double EndTimeT;
        public int Minutes;
        public List<KeyValuePair<string, int>> AlertsFired = new List<KeyValuePair<string, int>>();
        public List<KeyValuePair<string, string>> Filters = new List<KeyValuePair<string, string>>();
    }

    public sealed class ChartBriefingInput
    {
        public string Symbol = "";
        public string CompanyName = "";
        public double Last;
        public double PreviousClose;
        public double? RelativeVolume;
        public double? TodayVolume;
        /// <summary>
        /// Defaults to 5 when the caller does not set it.
        /// </summary>
        public int Minutes = 5;
        /// <summary>
        /// The empty array defaults are fixed-size lists, so calling Add on one throws
        /// NotSupportedException; assign a new list instead.
        /// </summary>
        public IList<ChartBar> Bars = new ChartBar[0];
        public IList<ChartBar> PipBars = new ChartBar[0];
        public string PipLabel = "";
        public IList<ChartBar> DailyBars = new ChartBar[0];
        public IList<BriefingMetric> Metrics = new BriefingMetric[0];
        public SupportResistanceResult? Levels;
        public SupportResistanceResult? InnerLevels;
        public double? Vwap;
        /// <summary>
        /// Unlike the other lists, this one has no default and stays null until it is assigned.
        /// </summary>
        public IList<ChartAlert> Alerts;
        public IList<AiTrade> AiTrades = new AiTrade[0];
        public bool AiAllowed;
        /// <summary>
        /// This stays null when no lookalike is supplied, so readers must check it first.
        /// </summary>
        public BriefingLookalike Lookalike;
        public TimeZoneInfo MarketZone = TimeZoneInfo.Utc;
        /// <summary>
        /// Market times default to UTC, while user times default to the zone of the machine running
        /// the program.
        /// </summary>
        public TimeZoneInfo UserZone = TimeZoneInfo.Local;
        public bool Delayed;
        public double NowTimeT;
    }
}
