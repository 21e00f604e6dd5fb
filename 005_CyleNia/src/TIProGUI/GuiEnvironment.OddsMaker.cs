using System;
using CyleNia.TIProGUI.OddsMakerV2;
using CyleNia.ZenbeLio;

namespace CyleNia.TIProGUI
{
    /// <summary>
    /// The OddsMaker's hooks into the Money Machine and simulated trading, set by the Brokerage Plus extension, and its column choice.
    /// </summary>
    public static partial class GuiEnvironment
    {
        public static OddsMakerColumnConfiguration OddsMakerColumnConfigType { get; set; } = OddsMakerColumnConfiguration.Strategy;
        public static Action<OmSimLaunch> StartSimStrategy;
        public static Action<OmMmLaunch> StartMoneyMachineStrategy;
        public static Func<OmMmDefaults, string> SaveMoneyMachineDefaults;
        public static Action<Action<OmMmAccounts>> ListMoneyMachineAccounts;
        public static Action<Action<OmSimAccounts>> ListSimAccounts;

        /// <summary>
        /// The market open, as local time, of the market day <paramref name="marketDay"/> falls on
        /// (a market-time date); with no day, today's open.
        /// </summary>
        public static DateTime GetMarketOpenLocalTime(DateTime? marketDay)
        {
            DateTime day = (marketDay ?? GetNowInMarketTimeZone()).Date;
            return MarketToLocal(day + MarketOpenTime);
        }

        /// <summary>
        /// The market close, as local time, of the market day <paramref name="marketDay"/> falls on
        /// (early on a half day); with no day, today's close.
        /// </summary>
        public static DateTime GetMarketCloseLocalTime(DateTime? marketDay)
        {
            DateTime day = (marketDay ?? GetNowInMarketTimeZone()).Date;
            return MarketToLocal(day + CloseTimeOn(day));
        }
    }
}
