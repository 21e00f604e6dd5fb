namespace CyleNia.TIProGUI.ModernConfig
{
    /// <summary>
    /// The shelf numbers the config window's colour rule (ChannelBrush) takes for its kinds of
    /// tiles; filter tiles sit on the quote shelf, as the filter discs do.
    /// </summary>
    public static class TopListCategory
    {
        public const int Quote = 1;
    }
}
