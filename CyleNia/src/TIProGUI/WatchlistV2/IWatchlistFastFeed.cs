/*
 * Describes a disposable feed that takes column codes and a symbol list, raises an event for each
 * arriving symbol with its row data and a string collection, and can be stopped.
 */
using System;
using System.Collections.Generic;
using CyleNia.MiscSupport;

namespace CyleNia.TIProGUI.WatchlistV2
{
    public interface IWatchlistFastFeed : IDisposable
    {
        event Action<string, RowData, IReadOnlyCollection<string>> SymbolArrived;

        void SetColumns(IEnumerable<string> internalCodes);

        void Want(IReadOnlyList<string> symbols);

        /// <summary>
        /// Stops the feed.
        /// </summary>
        void Stop();
    }
}
