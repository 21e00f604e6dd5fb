namespace CyleNia.TIProGUI.HollyV2
{
    /// <summary>Counts over today's signals, for the header.</summary>
    public sealed class TodaySummary
    {
        public int Total;
        public int Open;
        public int Stopped;
        public int Winning;
    }
}
