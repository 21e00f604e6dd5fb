using CyleNia.TIProGUI.HollyV2;

namespace CyleNia.TIProGUI.Messaging.Holly
{
    /// <summary>A Holly trade event with its result, when the signal is still on the screen to read it from.</summary>
    public sealed class HollyEventFacts
    {
        public HollyTradeEvent Event;

        /// <summary>The signal's move in percent, or null without a mark.</summary>
        public double? ResultPercent;

        /// <summary>The signal's move per share, or null without a mark.</summary>
        public double? ResultPerShare;

        public string ExitReason = "";

        public string Symbol { get { return Event == null ? "" : Event.Symbol ?? ""; } }
    }
}
