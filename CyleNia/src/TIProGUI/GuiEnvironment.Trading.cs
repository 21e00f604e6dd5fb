using System;
using System.Collections.Generic;

namespace CyleNia.TIProGUI
{
    /// <summary>
    /// Hooks and choices whose types the trading part of the program declares: manual chart trades handed to Brokerage Plus, candle data handlers, OddsMaker position sizing.
    /// </summary>
    public static partial class GuiEnvironment
    {
        /// <summary>
        /// A trade the user made on a chart (symbol, buy, price, quantity, order type, account,
        /// quantity type, last price, time in force, OCA group, source, send at once, on cancel);
        /// set by Brokerage Plus.
        /// </summary>
        public static Action<string, bool, double, double, string, string, string, double, string, string, TradeOrderSource?, bool?, Action> ChartManualTradeInitiated;

        public static List<ICandleDataHandler> CandleDataHandlers = new List<ICandleDataHandler>();

        public static PositionSizingType PositionSizing = default(PositionSizingType);
    }
}
