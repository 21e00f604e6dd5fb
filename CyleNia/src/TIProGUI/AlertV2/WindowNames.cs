using System;
using System.Web;

namespace CyleNia.TIProGUI.AlertV2
{
    /// <summary>
    /// The name a strategy window wears: the one set in its configuration (WN), else the one the
    /// server gives the strategy.
    /// </summary>
    public static class WindowNames
    {
        /// <summary>
        /// The WN value of the configuration, trimmed; null when there is none.
        /// </summary>
        public static string Configured(string config)
        {
            if (string.IsNullOrEmpty(config)) return null;
            string name = HttpUtility.ParseQueryString(config).Get("WN");
            return string.IsNullOrWhiteSpace(name) ? null : name.Trim();
        }

        /// <summary>
        /// The configured name, else the server's name when it has one; null when neither does.
        /// </summary>
        public static string Chosen(string config, string serverName)
        {
            string configured = Configured(config);
            if (configured != null) return configured;
            return string.IsNullOrWhiteSpace(serverName) ? null : serverName.Trim();
        }
    }
}
