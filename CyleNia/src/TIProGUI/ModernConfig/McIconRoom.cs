namespace CyleNia.TIProGUI.ModernConfig
{
    /// <summary>
    /// How wide a config list must be before its rows show their icons: room for the icons
    /// beside a readable title (and the value boxes, on the rows that have them).
    /// </summary>
    public static class McIconRoom
    {
        public static double Needed(McKind kind)
        {
            switch (kind)
            {
                // Rows with a value box, or a Min and a Max box.
                case McKind.AlertSelected: return 300;
                case McKind.FilterActive: return 360;
                // Available filters show a Min and a Max icon.
                case McKind.FilterAvailable: return 260;
                default: return 220;
            }
        }
    }
}
