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
    }
}
