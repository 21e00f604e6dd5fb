/*
 * Plain data holder for a chart trading account: its id, several name forms, realized profit and
 * privacy flag.
 */
namespace CyleNia.TIProGUI
{
    public class ChartTradeAccount
    {
        public int UserAccountId { get; set; }
        public string DisplayName { get; set; }
        public string PrivateName { get; set; }
        public string PrivacyName { get; set; }
        public string Name { get; set; }
        public double RealizedProfit { get; set; }
        public bool EnablePrivacy { get; set; }
    }
}
