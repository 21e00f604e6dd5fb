using System;

namespace CyleNia.TIProGUI.HollyV2
{
    /// <summary>Older Holly signals, asked for by date range.</summary>
    public interface IHollyHistoryArchive : IDisposable
    {
        /// <summary>Asks for the signals of a range; done gets the answer (failed or not).</summary>
        void Request(HistoryQuery query, Action<HistoryResult> done);

        /// <summary>Drops the answer of a request still out.</summary>
        void Cancel();
    }
}
