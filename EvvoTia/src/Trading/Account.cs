namespace EvvoTia
{
    /// <summary>
    /// A broker account. The managers fill it from their broker and keep it current through the
    /// AccountUpdated event.
    /// </summary>
    public class Account
    {
        public IBroker Broker { get; set; }
        public string Name { get; set; }

        /// <summary>
        /// The number that names the account in the Money Machine settings and on the charts
        /// (ChartTradeAccount.UserAccountId). It is worked out from the broker's internal code
        /// and the account name, so it stays the same from one session to the next.
        /// </summary>
        public int UserAccountId
        {
            get
            {
                string key = (Broker == null ? "" : Broker.InternalCode()) + "|" + (Name ?? "");
                unchecked
                {
                    uint hash = 2166136261;
                    foreach (char c in key)
                    {
                        hash ^= c;
                        hash *= 16777619;
                    }
                    return (int)(hash & 0x7FFFFFFF);
                }
            }
        }

        /// <summary>
        /// The name shown on screen: the account number with all but its last four characters
        /// masked, so a shared screen does not give the account away.
        /// </summary>
        public string PrivacyName
        {
            get
            {
                if (string.IsNullOrEmpty(Name) || Name.Length <= 4)
                    return Name;
                return new string('*', Name.Length - 4) + Name.Substring(Name.Length - 4);
            }
        }

        public decimal? AccountValue { get; set; }
        public decimal? BuyingPower { get; set; }
        public decimal? AvailableFunds { get; set; }
        public decimal? RealizedProfit { get; set; }
        public decimal? UnrealizedProfit { get; set; }
        public decimal? ExcessLiquidity { get; set; }
        public FractionalTrading FractionalTrading { get; set; } = new FractionalTrading();

        public override string ToString()
        {
            return PrivacyName;
        }
    }
}
