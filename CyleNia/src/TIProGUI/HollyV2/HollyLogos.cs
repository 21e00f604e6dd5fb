using System;
using System.Collections.Generic;
using System.Linq;
using CyleNia.TIProGUI.SymbolPlus;

namespace CyleNia.TIProGUI.HollyV2
{
    /// <summary>The Holly page's logo cells, through the shared company logo service
    /// (SymbolPlus.CompanyLogoProvider.Shared).</summary>
public static class HollyLogos
    {
        /// <summary>Where a logo comes from. Replaceable; by default the shared company
        /// logo provider.</summary>
        public static Func<string, LogoSource> Lookup = symbol =>
            CompanyLogoProvider.Shared.Get(symbol);

        /// <summary>Asks the provider to fetch these symbols first.</summary>
        public static Action<IEnumerable<string>> Prioritize = symbols =>
            CompanyLogoProvider.Shared.Prioritize(symbols);

        /// <summary>One symbol's source, never null or throwing.</summary>
        public static LogoSource Get(string symbol)
        {
            // A null result or a failure both give a plain source for the symbol, so a cell always
            // has something to draw.
            try { return Lookup(symbol) ?? new LogoSource(symbol); }
            catch (Exception) { return new LogoSource(symbol); }
        }

        /// <summary>The first count symbols in the given order, empties and repeats
        /// dropped, are fetched ahead of the rest. Failures are ignored.</summary>
        public static void PrioritizeFirst(IEnumerable<string> symbols, int count)
        {
            try
            {
                // The list is built here, inside the try, so a failure while reading symbols is
                // also ignored.
                Prioritize(
                    symbols.Where(s => !string.IsNullOrEmpty(s)).Distinct(StringComparer.OrdinalIgnoreCase)
                        .Take(count).ToList());
            }
            catch (Exception) { }
        }
    }
}
