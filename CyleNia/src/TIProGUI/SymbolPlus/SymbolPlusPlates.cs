namespace CyleNia.TIProGUI.SymbolPlus;

/// <summary>
/// The background choices for a Symbol+ cell, with their menu labels.
/// </summary>
public static class SymbolPlusPlates
{
    /// <summary>False is the row's own background showing through.</summary>
    public static bool HasPlate(SymbolPlusBackground background) =>
        background != SymbolPlusBackground.Row;

    /// <summary>
    /// Any background other than Row and Black shows as its own colour.
    /// </summary>
    public static string Label(SymbolPlusBackground background) => background switch
    {
        SymbolPlusBackground.Row => "Same as the row",
        SymbolPlusBackground.Black => "Black",
        _ => "Its own color",
    };
}
