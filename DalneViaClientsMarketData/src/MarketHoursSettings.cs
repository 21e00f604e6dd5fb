namespace DalneVia.Models
{
    /// <summary>
    /// The hours of one market, in minutes: the open counted from midnight, the session lengths
    /// and the pre- and post-market spans.
    /// </summary>
    public class MarketHoursSettings
    {
        public string Market { get; set; }

        public int MinutesUntilOpen { get; set; }

        public int FullDayOpenMinutes { get; set; }

        public int HalfDayOpenMinutes { get; set; }

        public int PreMarketMinutes { get; set; }

        public int PostMarketMinutes { get; set; }
    }
}
