using System;
using System.Collections.Generic;
using CyleNia.MiscSupport;
using CyleNia.ZenbeLio;

namespace CyleNia.TIProGUI.WatchlistV2
{
    /// <summary>
    /// The configuration the watchlist window is running and the row stream it runs on.
    /// </summary>
    public interface IWatchlistFeed : IDisposable
    {
        /// <summary>
        /// Raised once the columns of the running configuration are known.
        /// </summary>
        event Action<IList<ColumnInfo>> ColumnsKnown;
        event Action<List<RowData>> RowsArrived;
        event Action Disconnected;

        /// <summary>
        /// Starts the configuration, asking for count rows.
        /// </summary>
        void Start(string config, int count);

        /// <summary>Runs the configuration again.</summary>
        void Reconnect();

        void Stop();

        /// <summary>
        /// Runs done once the server has the list with this id.
        /// </summary>
        void WhenServerHasList(int listId, Action done);
    }
}
