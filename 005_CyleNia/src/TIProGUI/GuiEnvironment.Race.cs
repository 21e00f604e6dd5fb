using System;
using CyleNia.TIProGUI.RealTimeStockRace;

namespace CyleNia.TIProGUI
{
    /// <summary>
    /// The Money Machine started from a stock race, set by the Brokerage Plus extension.
    /// </summary>
    public static partial class GuiEnvironment
    {
        public static Action<RealTimeStockRaceForm> LaunchMoneyMachineFromRace;
    }
}
