using System;
using System.Collections.Generic;

namespace CyleNia.TIProGUI.HollyV2
{
    /// <summary>Holly's recent historical signals; Changed fires when they are (re)loaded.</summary>
    public interface IHollyHistoryFeed
    {
        event Action Changed;

        string Status { get; }

        IReadOnlyList<HistoricalSignal> Signals { get; }

        void Start();

        void Stop();
    }
}
