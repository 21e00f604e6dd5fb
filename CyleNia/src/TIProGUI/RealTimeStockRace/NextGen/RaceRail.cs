using System.Collections.Generic;

namespace CyleNia.TIProGUI.RealTimeStockRace.NextGen
{
    // The identifiers of the items on the configuration rail.
    //
    // This is the vocabulary of the real thing and it should stay it, so
    // that nobody has to go and hunt through settings strings for them.
    public static class RaceRail
    {
        public const string Configure = "configure";
        public const string Settings = "settings";
        public const string View = "view";
        public const string ThreeD = "3d";
        public const string Colors = "colors";
        public const string MoneyMachine = "moneymachine";
        public const string Link = "link";
        public const string Dock = "dock";
        public const string Place = "place";

        /// <summary>
        /// Place is declared but left out of Order, so it never appears on the rail however Order
        /// is walked; only the eight listed items do, in this sequence.
        /// </summary>
        public static readonly IReadOnlyList<string> Order = new[]
        {
            Configure, Settings, View, ThreeD, Colors, MoneyMachine, Link, Dock
        };

        // The items the alert window shares with the rail.
        public static readonly IReadOnlyList<string> SharedWithAlertWindow = new[]
        {
            Configure, View, Colors, MoneyMachine, Link, Dock
        };
    }
}
