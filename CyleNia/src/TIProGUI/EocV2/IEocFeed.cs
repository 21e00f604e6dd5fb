using System;
using CyleNia.MiscSupport;

namespace CyleNia.TIProGUI.EocV2
{
    /// <summary>The End of Candle signals of one category, one row each.</summary>
    public interface IEocFeed : IDisposable
    {
        /// <summary>Raised for each signal, on the feed's own thread.</summary>
        event Action<RowData> SignalArrived;

        /// <summary>Follows a category, dropping the earlier one; a blank category stops the feed.</summary>
        void Start(string category);
    }
}
