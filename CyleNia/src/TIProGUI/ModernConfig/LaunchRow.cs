namespace CyleNia.TIProGUI.ModernConfig
{
    /// <summary>One row of the live preview before launch: rank, symbol and the shown columns' values.</summary>
    public sealed class LaunchRow
    {
        public string Rank { get; set; }
        public string Symbol { get; set; }
        public string Values { get; set; }
    }
}
