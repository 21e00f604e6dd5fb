namespace CyleNia.TIProGUI.Messaging.Holly
{
    /// <summary>One holding in a Holly update message; Percent and Dollars are null until the signal has a mark.</summary>
    public sealed class HollyPositionRow
    {
        public string Symbol = "";
        public bool IsLong;
        public double? Percent;
        public double? Dollars;
    }
}
