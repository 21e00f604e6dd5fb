namespace CyleNia.TIProGUI.HollyV2
{
    /// <summary>A signal that moved the day's total: its symbol, side and result.</summary>
    public sealed class Contributor
    {
        public string Symbol;
        public bool IsLong;
        public double Pnl;
    }
}
