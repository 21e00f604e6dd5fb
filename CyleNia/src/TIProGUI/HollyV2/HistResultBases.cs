/*
 * Converts a result basis to and from its text key, so whatever Format writes reads back through
 * Parse to the same basis.
 */
namespace CyleNia.TIProGUI.HollyV2
{
    /// <summary>Text keys of the result bases: "last" and "traded".</summary>
    public static class HistResultBases
    {
        public static string Format(HistResultBasis basis)
        {
            // Every basis other than AtLast is written as "traded".
            return basis == HistResultBasis.AtLast ? "last" : "traded";
        }

        public static HistResultBasis Parse(string text, HistResultBasis fallback)
        {
            string key = (text ?? "").Trim();
            if (string.Equals(key, "last", System.StringComparison.OrdinalIgnoreCase)) return HistResultBasis.AtLast;
            if (string.Equals(key, "traded", System.StringComparison.OrdinalIgnoreCase)) return HistResultBasis.AsTraded;
            // Null, blank or unknown text returns the caller's fallback; case and surrounding
            // spaces are ignored.
            return fallback;
        }
    }
}
