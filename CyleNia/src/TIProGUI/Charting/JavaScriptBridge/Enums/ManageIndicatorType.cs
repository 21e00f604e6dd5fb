/*
 * Numbers the indicators the chart bridge can manage. Every member has an explicit value, so
 * reordering members does not change any number. The basic indicators take 1 through 28, the
 * HighChart ones 211 through 217, and IndicatorManager 999. Some members carry a lower-case
 * Description text; the others, such as Volume or MACD, have none.
 */
using System.ComponentModel;

namespace CyleNia.TIProGUI.Charting.JavaScriptBridge.Enums
{
    public enum ManageIndicatorType
    {
        Volume = 1,
        AverageVolume = 2,
        AverageDirectionIndex = 3,
        AverageTrueRange = 4,
        /// <summary>
        /// The Description attribute gives a spelled-out or spaced name where the identifier is an
        /// abbreviation or joined words.
        /// </summary>
        [Description("relative strength index")]
        RSI = 5,
        DollarVolume = 6,
        [Description("donchian chanel")]
        DonchianChanel = 7,
        [Description("money flow index")]
        MoneyFlowIndex = 8,
        [Description("moving average ema")]
        MovingAverageEMA = 9,
        [Description("moving average sma")]
        MovingAverageSMA = 10,
        MACD = 11,
        [Description("multi-period high")]
        MultiPeriodHigh = 12,
        [Description("multi-period low")]
        MultiPeriodLow = 13,
        [Description("pivot point")]
        PivotPoint = 14,
        [Description("rate of change")]
        RateOfChange = 15,
        [Description("relative volume")]
        RelativeVolume = 16,
        [Description("distance from ema")]
        DistanceFromEMA = 17,
        Stochastics = 18,
        TIStrength = 19,
        VWAP = 20,
        [Description("bollinger bands")]
        BBands = 21,
        [Description("bollinger band width")]
        BBWidth = 22,
        Drawdown = 23,
        [Description("keltner channel")]
        KeltnerChannel = 24,
        TIPatternRec = 25,
        [Description("williams r")]
        WilliamR = 26,
        AVWAP = 27,
        [Description("ema cloud")]
        EMACloud = 28,
        /// <summary>
        /// The HighChart indicators form a separate block starting at 211, well clear of the 1 to
        /// 28 range.
        /// </summary>
        HighChartPivotPoints = 211,
        HighChartIKH = 212,
        HighChartAD = 213,
        HighChartMFI = 214,
        HighChartVolume = 215,
        HighChartCCI = 216,
        HighChartStochastic = 217,

        /// <summary>
        /// Set to 999 so it stays apart from both indicator blocks.
        /// </summary>
        IndicatorManager = 999
    }
}
