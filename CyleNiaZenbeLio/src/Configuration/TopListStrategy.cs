using System.Globalization;
using System.Text;
using System.Xml;

namespace CyleNia.ZenbeLio.Configuration
{
    /// <summary>
    /// The settings of a top list: the strategy's settings plus the sort (sort=Max&lt;code&gt;
    /// for the biggest on top, Min&lt;code&gt; for the smallest), the row count (count), whether
    /// it runs outside market hours (omh=1/0) and whether it shows a past moment (hist=1).
    /// </summary>
    public class TopListStrategy : PrepairedStrategy
    {
        /// <summary>
        /// A field, so that Flip can hand it out; null leaves the order to the server.
        /// </summary>
        public Filter SortBy;
        public bool BiggestOnTop { get; set; } = true;
        /// <summary>
        /// 0 leaves the count to the server.
        /// </summary>
        public int MaxRecords { get; set; }
        public bool OutsideMarketHours { get; set; }
        public bool History { get; set; }

        public TopListStrategy()
        {
        }

        /// <summary>
        /// A copy; an alert strategy gives the common settings and the default sort.
        /// </summary>
        public TopListStrategy(PrepairedStrategy original)
            : base(original)
        {
            TopListStrategy topListStrategy = original as TopListStrategy;
            if (null != topListStrategy)
            {
                SortBy = topListStrategy.SortBy;
                BiggestOnTop = topListStrategy.BiggestOnTop;
                MaxRecords = topListStrategy.MaxRecords;
                OutsideMarketHours = topListStrategy.OutsideMarketHours;
                History = topListStrategy.History;
            }
        }

        public TopListStrategy(XmlNode node, ConfigurationWindowManager configurationWindowManager)
            : base(node, configurationWindowManager)
        {
        }

        protected override bool ReadSetting(string key, string value, ConfigurationWindowManager manager)
        {
            int count;
            switch (key)
            {
                case "sort":
                    bool max;
                    manager.FindFilter(value, out SortBy, out max);
                    BiggestOnTop = max || (null == SortBy);
                    return true;
                case "count":
                    if (int.TryParse(value, NumberStyles.Integer, CultureInfo.InvariantCulture, out count))
                        MaxRecords = count;
                    return true;
                case "omh":
                    OutsideMarketHours = value == "1";
                    return true;
                case "hist":
                    History = value == "1";
                    return true;
            }
            return false;
        }

        protected override void WriteAlerts(StringBuilder config)
        {
        }

        protected override void WriteTrailer(StringBuilder config)
        {
            if (null != SortBy)
                Append(config, "sort", BiggestOnTop ? SortBy.MaxCode : SortBy.MinCode);
            if (MaxRecords > 0)
                Append(config, "count", MaxRecords.ToString(CultureInfo.InvariantCulture));
            Append(config, "omh", OutsideMarketHours ? "1" : "0");
            if (History)
                Append(config, "hist", "1");
        }
    }
}
