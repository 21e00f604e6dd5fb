using CyleNia.TIProGUI.AlertV2;

namespace CyleNia.TIProGUI.ModernConfig
{
    /// <summary>
    /// What the alert catalogue knows about one alert: its family ("Candlesticks", "Highs and
    /// lows"...), the concept shared by its time-frame siblings, its direction, its bar size in
    /// minutes (null for alerts without a bar), and whether it is kept out of searches.
    /// </summary>
    public sealed class AlertTags
    {
        public string Family { get; set; } = "";
        public string Concept { get; set; } = "";
        public AlertDirection Direction { get; set; }
        public int? Minutes { get; set; }
        public bool Hidden { get; set; }

        /// <summary>The bar size as words: "5 minute", "1 hour", or "daily" for none.</summary>
        public string TimeframeText
        {
            get
            {
                if (!Minutes.HasValue) return "daily";
                int m = Minutes.Value;
                return m >= 60 && m % 60 == 0 ? (m / 60) + " hour" : m + " minute";
            }
        }
    }
}
