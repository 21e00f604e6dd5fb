namespace CyleNia.TIProGUI.HollyV2
{
    /// <summary>One window (session, last 15 or 5 minutes) of the server's market snapshot; a field the server left out is null.</summary>
    public sealed class MarketSnapshotWindow
    {
        public double? BullishPercent;
        public double? BearishPercent;
        public int? NewHighs;
        public int? NewLows;
    }
}
