using System;
using System.Windows.Forms;
using CyleNia.TIProGUI.RealTimeStockRace;

namespace CyleNia.TIProGUI
{
    /// <summary>
    /// The Money Machine started from a stock race, set by the Brokerage Plus extension.
    /// </summary>
    public static partial class GuiEnvironment
    {
        public static Action<IMoneyMachineRace> LaunchMoneyMachineFromRace;

        /// <summary>
        /// Opens a stock race on the top list strategy config, beside the window it came from.
        /// sortOnColumnWireName and basedOnColumnWireName may be null or "" for the race's own
        /// choice. A race that may be attached to the Money Machine offers the launch button.
        /// </summary>
        public static RealTimeStockRaceForm OpenRealTimeStockRace(bool showWindow, bool outsideMarketHours, bool canAttachToMoneyMachine,
            string config, TopListSortType sortType, string sortOnColumnWireName, string basedOnColumnWireName, Form parent)
        {
            RealTimeStockRaceForm race = new RealTimeStockRaceForm(FindConnectionMaster(""), config, outsideMarketHours, null, null,
                sortType, string.IsNullOrEmpty(sortOnColumnWireName) ? null : sortOnColumnWireName,
                string.IsNullOrEmpty(basedOnColumnWireName) ? null : basedOnColumnWireName);
            race.CanAttachToMoneyMachine = canAttachToMoneyMachine;
            SetWindowOpeningPosition(race, parent);
            if (showWindow)
                race.Show();
            return race;
        }
    }
}
