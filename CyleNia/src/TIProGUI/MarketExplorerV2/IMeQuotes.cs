using System;
using System.Collections.Generic;

namespace CyleNia.TIProGUI.MarketExplorerV2
{
    /// <summary>Price and change of the symbols on screen.</summary>
    public interface IMeQuotes : IDisposable
    {
        /// <summary>Raised with a symbol, its change in percent and its price, either unknown.</summary>
        event Action<string, double?, double?> Quoted;

        /// <summary>The symbols to quote from now on.</summary>
        void Want(IEnumerable<string> symbols);
    }
}
