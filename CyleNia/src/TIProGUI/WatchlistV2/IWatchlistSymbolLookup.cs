/*
 * Declares one search method that reports its results through a callback receiving a string and a
 * suggestion list.
 */
using System;
using System.Collections.Generic;

namespace CyleNia.TIProGUI.WatchlistV2
{
    /// <summary>
    /// Free-text symbol lookup.
    /// </summary>
    public interface IWatchlistSymbolLookup
    {
        void Search(string text, Action<string, IReadOnlyList<SymbolSuggestion>> done);
    }
}
