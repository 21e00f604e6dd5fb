/*
 * Holds one Money Machine configuration as plain read/write properties with no logic of its own.
 * The launch form edits it in a property grid, saves lists of these objects as profiles keyed by
 * RuleName, and hands one to a positions grid at start. MoneyMachineEngine matches sessions by
 * UserAccountId and BrokerInternalCode, and starts a new session when it is given a different
 * settings object for the same account.
 */
using System;
using CyleNia.TIProGUI;

namespace EvvoTia
{
    public class MoneyMachineSettingsClass
    {
        public bool AutoAddManualPositions { get; set; }
        /// <summary>
        /// Filled from the account's broker, or "" when it has none. Session lookup compares it
        /// with ==, so null and "" do not match.
        /// </summary>
        public string BrokerInternalCode { get; set; }
        public string CloudLink { get; set; }
        public string Config { get; set; }
        public DateTime? EntryCutoffTime { get; set; }
        public int EntrySymbolPositions { get; set; }
        public bool ExitPositionsOnStop { get; set; }
        public int ExitSymbolPositions { get; set; }
        /// <summary>
        /// Replaced by "" when null just before a profile is saved.
        /// </summary>
        public string FilterCode { get; set; }
        public int ForcedExitReentryTimeoutMinutes { get; set; }
        public double ForcedPriceDropBufferPercent { get; set; }
        public decimal ForcedPriceDropMinimumDollars { get; set; }
        public int ManualExitReentryTimeoutMinutes { get; set; }
        public int MaxSymbolPositions { get; set; }
        public decimal PositionSize { get; set; }
        public GuiEnvironment.MMPositionSizing PositionSizingMode { get; set; }
        public double PriceDropBufferPercent { get; set; }
        public decimal PriceDropMinimumDollars { get; set; }
        public bool ProtectiveStopReverse { get; set; }
        public int ProtectiveStopReverseTimes { get; set; }
        public bool RaceDefault { get; set; }
        public int RankAdjustmentMinutes { get; set; }
        public int RankAdjustmentPositions { get; set; }
        public double ReEntryAboveExitPricePercent { get; set; }
        public bool ReEntryExceedsMaxPositions { get; set; }
        /// <summary>
        /// Profile name and drop-down text. Saving is refused while it is null or empty.
        /// </summary>
        public string RuleName { get; set; }
        public DateTime? StartTime { get; set; }
        public int TimeDecayExitAfterMinutes { get; set; }
        public int TimeDecayExitPromptTimeoutSeconds { get; set; }
        public int TimeDecayExitReentryTimeoutMinutes { get; set; }
        public decimal TimeDecayExitRequiredGainDollars { get; set; }
        public decimal TimeDecayExitRequiredGainPercent { get; set; }
        public string TradeDirection { get; set; }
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
        public string TradeWaveTimeFrame { get; set; }
        public decimal TrailingStopInitialPercent { get; set; }
        public decimal TrailingStopMinimumPercent { get; set; }
        public double TrailingStopPriceIncreaseActivationPercent { get; set; }
        public decimal TrailingStopPriceIncreaseAdjustPercent { get; set; }
        public double TrailingStopPullbackPercent { get; set; }
        public bool TrailingStopReverse { get; set; }
        public int TrailingStopReverseTimes { get; set; }
        public int TrailingStopSymbolPositions { get; set; }
        public decimal TrailingStopTightenPercent { get; set; }
        public bool UseAlertsForEntry { get; set; }
        public bool UsePriceAlertsForEntry { get; set; }
        public bool UseRaceForEntry { get; set; }
        public bool UseRaceForExit { get; set; }
        public bool UseTradeWave { get; set; }
        /// <summary>
        /// Stays 0 until Start copies the selected account's id in.
        /// </summary>
        public int UserAccountId { get; set; }
        /// <summary>
        /// As the maximumHaltResumeMinutes of HaltResume.PositionExitNotValid: with 5, a symbol
        /// that resumed 3 minutes ago is not exited (3 &lt; 5), but one that resumed 6 minutes ago
        /// can be. With 0 or less, the wait after a resume is off, but a symbol still halted
        /// (resume time in the future or not after 2 January 1970) is still not exited.
        /// </summary>
        public int MaximumHaltResumeMinutes { get; set; }
    }
}
