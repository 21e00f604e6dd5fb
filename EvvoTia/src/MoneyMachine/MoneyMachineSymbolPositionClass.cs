/*
 * Holds one symbol's Money Machine position and its exit and re-entry settings as plain
 * auto-properties with no logic of its own. The session's protective-stop exit reads Shares and
 * ShortPosition to size its market order and decide its side, then writes the exit flags, price,
 * time and reversal count back onto the same object.
 */
using System;
using CyleNia.TIProGUI;

namespace EvvoTia
{
    /// <summary>
    /// Every property keeps its type's default until set: 0, false or null. So a reversal limit of
    /// zero never allows a reversal.
    /// </summary>
    public class MoneyMachineSymbolPositionClass
    {
        public double? CurrentHigh { get; set; }
        public double? CurrentLow { get; set; }
        public double EntryPrice { get; set; }
        public bool EntryPriceUpdated { get; set; }
        public DateTime EntryTime { get; set; }
        public bool ExitPositionOnStop { get; set; }
        /// <summary>
        /// Stays null until an exit records a price. The protective exit sets it together with
        /// ExitTime, after its order is placed.
        /// </summary>
        public double? ExitPrice { get; set; }
        public bool ExitPriceUpdated { get; set; }
        public DateTime? ExitTime { get; set; }
        public int ForcedExitReentryTimeoutMinutes { get; set; }
        public double ForcedPriceDropBufferPercent { get; set; }
        public decimal ForcedPriceDropMinimumDollars { get; set; }
        public bool ForcedStopExit { get; set; }
        public double? ForcedStopPrice { get; set; }
        public bool ForcedStopPriceUpdated { get; set; }
        public double LastPrice { get; set; }
        /// <summary>
        /// The protective exit copies its manualExit argument here rather than only setting it, so
        /// a later exit can clear the flag.
        /// </summary>
        public bool ManualExit { get; set; }
        public int ManualExitReentryTimeoutMinutes { get; set; }
        public bool Open { get; set; }
        public bool PositionOpen { get; set; }
        public double? PreviousHigh { get; set; }
        public double? PreviousLow { get; set; }
        public double PriceDropBufferPercent { get; set; }
        public decimal PriceDropMinimumDollars { get; set; }
        /// <summary>
        /// Set to true by the protective exit right after its first order, together with
        /// ExitRuleTriggered. That exit never sets it back to false.
        /// </summary>
        public bool ProtectiveStopExit { get; set; }
        /// <summary>
        /// A protective exit reverses only when this flag and its reversePosition argument are both
        /// true and ProtectiveStopReversedCount is still below ProtectiveStopReverseTimes.
        /// </summary>
        public bool ProtectiveStopReverse { get; set; }
        public int ProtectiveStopReverseTimes { get; set; }
        /// <summary>
        /// Raised by one before each reversal order. For example, with ProtectiveStopReverseTimes
        /// 2, counts 0 and 1 each allow a reversal, and at 2 a stop only exits.
        /// </summary>
        public int ProtectiveStopReversedCount { get; set; }
        public int Rank { get; set; }
        public int RankAdjustmentMinutes { get; set; }
        public int RankAdjustmentPositions { get; set; }
        public double ReEntryAboveExitPricePercent { get; set; }
        public bool ReEntryBlocked { get; set; }
        public bool ReEntryExceedsMaxPositions { get; set; }
        /// <summary>
        /// May be negative. The protective exit orders its absolute value and does nothing when it
        /// is zero; for example, -300 gives an order of 300 shares.
        /// </summary>
        public decimal Shares { get; set; }
        /// <summary>
        /// Passed unchanged to PlaceOrder for both the exit order and the reversal order.
        /// </summary>
        public bool ShortPosition { get; set; }
        public double? StopPrice { get; set; }
        public string Symbol { get; set; }
        /// <summary>
        /// Overwritten by the protective exit's timeDecayExit argument, so it can be set or cleared
        /// there.
        /// </summary>
        public bool TimeDecayExit { get; set; }
        public int TimeDecayExitAfterMinutes { get; set; }
        public int TimeDecayExitReentryTimeoutMinutes { get; set; }
        public decimal TimeDecayExitRequiredGainDollars { get; set; }
        public decimal TimeDecayExitRequiredGainPercent { get; set; }
        public DateTime? TimeDecayExitStayInPositionRespondedTime { get; set; }
        public bool TradeWaveCloseAboveBottom { get; set; }
        public bool TradeWaveCloseAboveTop { get; set; }
        public bool TradeWaveCloseBelowBottom { get; set; }
        public bool TradeWaveCloseBelowTop { get; set; }
        public int TradeWaveCloudNumber { get; set; }
        public double TradeWaveExcludeDistanceAboveTopPercent { get; set; }
        public double? TradeWaveExcludeDistanceBetweenBands { get; set; }
        public bool TradeWavePostMarket { get; set; }
        public bool TradeWavePreMarket { get; set; }
        public int TradeWaveReentryTimeoutMinutes { get; set; }
        public double? TradeWaveStopPrice { get; set; }
        public bool TradeWaveStopPriceUpdated { get; set; }
        public string TradeWaveTimeFrame { get; set; }
        public bool TrailingStopActivated { get; set; }
        public double? TrailingStopActivationAmount { get; set; }
        public double? TrailingStopAmount { get; set; }
        public bool TrailingStopAmountUpdated { get; set; }
        public bool TrailingStopExit { get; set; }
        public decimal TrailingStopInitialPercent { get; set; }
        public decimal TrailingStopMinimumPercent { get; set; }
        public decimal? TrailingStopPercent { get; set; }
        public bool TrailingStopPercentRecalculated { get; set; }
        public double TrailingStopPriceIncreaseActivationPercent { get; set; }
        public decimal TrailingStopPriceIncreaseAdjustPercent { get; set; }
        public double TrailingStopPullbackPercent { get; set; }
        public bool TrailingStopReverse { get; set; }
        public int TrailingStopReverseTimes { get; set; }
        public int TrailingStopReversedCount { get; set; }
        public int TrailingStopSymbolPositions { get; set; }
        public decimal TrailingStopTightenPercent { get; set; }
        public bool UseAlertForEntry { get; set; }
        public bool UsePriceAlertForEntry { get; set; }
        public bool UseRaceForEntry { get; set; }
        public bool UseRaceForExit { get; set; }
        public bool UseTradeWave { get; set; }
        /// <summary>
        /// Set to true alongside ProtectiveStopExit, so both flags mark a position the protective
        /// stop has already closed.
        /// </summary>
        public bool ExitRuleTriggered { get; set; }
        public bool TimeDecayExitUserPromptEnabled { get; set; }
    }
}
