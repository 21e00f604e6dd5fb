using System.Collections.Generic;

namespace CyleNia.TIProGUI.HollyV2
{
    /// <summary>A feed that also reports trade events (entries, stops, exits) as they happen.</summary>
    public interface IHollyTradeEventSource
    {
        /// <summary>The events since the last call; each event is handed out once.</summary>
        List<HollyTradeEvent> TakeTradeEvents();
    }
}
