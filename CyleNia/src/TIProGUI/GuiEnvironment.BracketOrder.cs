using System;

namespace CyleNia.TIProGUI
{
    /// <summary>
    /// A bracket order placed on a chart, handed to Brokerage Plus.
    /// </summary>
    public static partial class GuiEnvironment
    {
        public static Action<ChartBracketOrderEntryModel> ChartBracketOrderTradeInitiated;
    }
}
