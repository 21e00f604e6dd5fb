using System;
using System.Collections.Generic;
using CyleNia.MiscSupport;

namespace CyleNia.TIProGUI.MarketExplorerV2
{
    /// <summary>The server's Market Explorer: its catalogue of windows, and the rows of the one subscribed to.</summary>
    public interface IMarketExplorerFeed : IDisposable
    {
        event Action<MeWindowCatalog> WindowsArrived;
        event Action<List<RowData>> RowsArrived;
        /// <summary>Raised with the window id once a subscription is confirmed.</summary>
        event Action<string> Subscribed;
        /// <summary>Raised with the window id and the server's message when the customer may not see it.</summary>
        event Action<string, string> Unauthorized;
        event Action Disconnected;
        event Action<string> Problem;

        void RequestWindows();

        /// <summary>Subscribes to one window, dropping the earlier one.</summary>
        void Subscribe(string windowId);
    }
}
