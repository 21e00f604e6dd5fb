namespace CyleNia.TIProGUI.ModernConfig
{
    /// <summary>A card of the config dialog's start screen. Source is the StrategyPick or McRow it starts from.</summary>
    public sealed class StartCard
    {
        public string Title { get; set; }
        public string Blurb { get; set; }
        public object Source { get; set; }
    }
}
