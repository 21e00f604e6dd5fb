/*
 * Holds an alert window's strategy as a list of listened-for alerts plus a per-alert quality map,
 * on top of the common settings from PrepairedStrategy. ReadSetting fills both collections from
 * Sh_ and Q keys, and WriteAlerts writes them back as the same keys. The copy constructor gives
 * each copy its own list and map.
 */
using System.Collections.Generic;
using System.Text;
using System.Xml;

namespace CyleNia.ZenbeLio.Configuration
{
    /// <summary>
    /// The settings of an alert window: the strategy's settings plus the alerts it listens for
    /// (Sh_&lt;code&gt;=on) and each alert's own filter (Q&lt;code&gt;=value).
    /// </summary>
    public class AlertStrategy : PrepairedStrategy
    {
        /// <summary>
        /// ReadSetting keeps this list free of duplicates, and WriteAlerts writes it out in list
        /// order.
        /// </summary>
        public List<Alert> Alerts { get; set; } = new List<Alert>();
        /// <summary>
        /// An alert missing here uses its default quality.
        /// </summary>
        public Dictionary<Alert, string> AlertQuality { get; set; } = new Dictionary<Alert, string>();

        public AlertStrategy()
        {
        }

        /// <summary>
        /// A copy; a top-list strategy gives the common settings and no alerts.
        /// </summary>
        public AlertStrategy(PrepairedStrategy original)
            : base(original)
        {
            AlertStrategy alertStrategy = original as AlertStrategy;
            if (null != alertStrategy)
            {
                // New containers, so adding or removing alerts on the copy leaves the original
                // unchanged; the Alert objects themselves are shared.
                Alerts = new List<Alert>(alertStrategy.Alerts);
                AlertQuality = new Dictionary<Alert, string>(alertStrategy.AlertQuality);
            }
        }

        public AlertStrategy(XmlNode node, ConfigurationWindowManager configurationWindowManager)
            : base(node, configurationWindowManager)
        {
        }

        protected override bool ReadSetting(string key, string value, ConfigurationWindowManager manager)
        {
            Alert alert;
            // A Sh_ key always returns true, even for an unknown alert or a value other than on.
            if (key.StartsWith("Sh_"))
            {
                alert = manager.FindAlert(key.Substring(3));
                if ((null != alert) && (value == "on") && !Alerts.Contains(alert))
                    Alerts.Add(alert);
                return true;
            }
            // Reached only for keys not starting with Sh_; e.g. Q42 looks up code 42, and an
            // unknown code returns false.
            if (key.StartsWith("Q"))
            {
                alert = manager.FindAlert(key.Substring(1));
                if (null == alert)
                    return false;
                // An empty value leaves any earlier quality for that alert in place.
                if (value != "")
                    AlertQuality[alert] = value;
                return true;
            }
            return false;
        }

        protected override void WriteAlerts(StringBuilder config)
        {
            foreach (Alert alert in Alerts)
                Append(config, "Sh_" + alert.InternalCode, "on");
            // Empty qualities are skipped, so each written Q entry carries a value.
            foreach (KeyValuePair<Alert, string> quality in AlertQuality)
                if (!string.IsNullOrEmpty(quality.Value))
                    Append(config, "Q" + quality.Key.InternalCode, quality.Value);
        }

        protected override void WriteTrailer(StringBuilder config)
        {
        }
    }
}
