using System;
using CyleNia.XML;

namespace CyleNia.TIProGUI.SymbolPlus;

// The menu's labels for the layouts, the row heights and logo sizes they come to, and the
// parse of a saved layout.
public static class SymbolPlusLayouts
{
    /// <summary>
    /// Off, and any value not listed, shows as the plain symbol.
    /// </summary>
    public static string Label(SymbolPlusLayout layout) => layout switch
    {
        SymbolPlusLayout.Normal => "Logo, symbol, price and change",
        SymbolPlusLayout.NoLogo => "Symbol, price and change",
        SymbolPlusLayout.SymbolLogo => "Logo and symbol",
        SymbolPlusLayout.SymbolLogoSmall => "Logo and symbol, small logo (row height stays)",
        SymbolPlusLayout.LogoOnly => "Logo only",
        _ => "Plain symbol",
    };

    /// <summary>Whether the layout draws the logo at all.</summary>
    public static bool HasLogo(SymbolPlusLayout layout) =>
        layout == SymbolPlusLayout.Normal
         || layout == SymbolPlusLayout.LogoOnly
         || layout == SymbolPlusLayout.SymbolLogo
         || layout == SymbolPlusLayout.SymbolLogoSmall;

    /// <summary>The row height the choice asks for, zero for the default.</summary>
    public static double RowHeight(SymbolPlusLayout layout) => layout switch
    {
        SymbolPlusLayout.Normal => 48.0,
        SymbolPlusLayout.NoLogo => 44.0,
        SymbolPlusLayout.LogoOnly => 44.0,
        SymbolPlusLayout.SymbolLogo => 44.0,
        _ => 0.0,
    };

    /// <summary>The logo's side in pixels at the size the choice asks for, at a hundred percent.</summary>
    public static int LogoPixels(SymbolPlusLayout layout)
    {
        switch (layout)
        {
        case SymbolPlusLayout.SymbolLogoSmall: return 20;
        case SymbolPlusLayout.SymbolLogo: return 34;
        }
        // Every layout except the two symbol-and-logo ones, including ones without a logo, gives
        // 38.
        return 38;
    }

    public static SymbolPlusLayout Parse(string text)
    {
        // Enum.TryParse also accepts numeric text, so a saved number that is not a defined layout
        // still parses.
        return Enum.TryParse(text, out SymbolPlusLayout result) ? result : SymbolPlusLayout.Off;
    }
}
