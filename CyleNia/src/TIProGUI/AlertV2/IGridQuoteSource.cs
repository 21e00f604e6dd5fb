using System;
using System.Collections.Generic;

namespace CyleNia.TIProGUI.AlertV2
{
	// Live quotes for the symbols a grid shows, laid over its cells by GridQuoteOverlay.
	public interface IGridQuoteSource : IDisposable
	{
		// The symbols to follow from now on; others are dropped.
		void Want(IReadOnlyList<string> symbols);

		// The latest quote of each followed symbol, by symbol.
		Dictionary<string, LiveQuote> Latest();

		// Stops following every symbol.
		void Stop();
	}
}
