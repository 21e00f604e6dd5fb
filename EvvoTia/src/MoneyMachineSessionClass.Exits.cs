using System;
using CyleNia.TIProGUI;

namespace EvvoTia
{
    /// <summary>
    /// The members of the Money Machine session that its pieces use and none declares: the halt
    /// flag of the entry checks and the protective-stop exit.
    /// </summary>
    public partial class MoneyMachineSessionClass
    {
        /// <summary>
        /// Set by the last halt check of an entry: true while that symbol is halted.
        /// </summary>
        private bool StockHalted { get; set; }

        /// <summary>
        /// Closes a position whose protective stop was reached: a market order for all its shares
        /// on the other side. With reversePosition, and while the settings allow more reversals,
        /// the same number of shares is then opened the other way. The position is marked so the
        /// session neither exits it twice nor re-enters it at once.
        /// </summary>
        private void PlaceProtectiveExitOrder(string symbol, MoneyMachineSymbolPositionClass position, double exitPrice, DateTime exitTime,
            bool reversePosition, bool manualExit, bool timeDecayExit)
        {
            decimal shares = Math.Abs(position.Shares);
            if (shares == 0)
                return;
            PlaceOrder(symbol, position.ShortPosition, shares);
            position.ProtectiveStopExit = true;
            position.ExitRuleTriggered = true;
            position.ManualExit = manualExit;
            position.TimeDecayExit = timeDecayExit;
            position.ExitPrice = exitPrice;
            position.ExitTime = exitTime;
            if (reversePosition && position.ProtectiveStopReverse && position.ProtectiveStopReversedCount < position.ProtectiveStopReverseTimes)
            {
                position.ProtectiveStopReversedCount++;
                PlaceOrder(symbol, position.ShortPosition, shares);
            }
        }
    }
}
