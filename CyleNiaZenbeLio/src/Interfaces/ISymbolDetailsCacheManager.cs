using System;

namespace CyleNia.ZenbeLio.Interfaces
{
    /// <summary>
    /// Company name and exchange of a symbol, kept once asked for. SymbolDetailsCacheManager is
    /// the implementation.
    /// </summary>
    public interface ISymbolDetailsCacheManager
    {
        SymbolDetailsCacheManager.Info Request(string symbol);
        void Request(string symbol, Action<SymbolDetailsCacheManager.Info> callback);
    }
}
