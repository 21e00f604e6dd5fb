using System.Collections.Generic;
using System.Xml;
using CyleNia.RemoteLogging;
using CyleNia.XML;

namespace CyleNia.TIProGUI.HostLogging
{
    /// <summary>
    /// Whether the GUI writes remote logging, and how much it writes.
    /// These are the settings the global settings carry under LOGGING: ENABLED,
    /// MIN_LEVEL and TILOGGER_MIN_LEVEL. A missing ENABLED reads as off.
    /// </summary>
    public sealed class HostLogSettings
    {
        public const string DefaultApiBaseUrl = "https://api.cylenia.com";

        public const RemoteLogLevel DefaultLevel = RemoteLogLevel.Information;

        /// <summary>The least serious level passed on to the bridge when nothing else was chosen.</summary>
        public const RemoteLogLevel DefaultBridgeLevel = RemoteLogLevel.Warning;

        /// <summary>What "None" turns the bridge down to: only Critical entries get through.</summary>
        public const RemoteLogLevel BridgeOffLevel = RemoteLogLevel.Critical;

        /// <summary>
        /// Private so every instance comes through Parse or Off, which always fill all three
        /// levels.
        /// </summary>
        private HostLogSettings(bool enabled, RemoteLogLevel minimumLevel, RemoteLogLevel bridgeMinimumLevel)
        {
            Enabled = enabled;
            MinimumLevel = minimumLevel;
            BridgeMinimumLevel = bridgeMinimumLevel;
        }

        public bool Enabled { get; }

        public RemoteLogLevel MinimumLevel { get; }

        public RemoteLogLevel BridgeMinimumLevel { get; }

        /// <summary>
        /// The bridge level is left out here, so it falls back to Warning.
        /// </summary>
        public static HostLogSettings Parse(string enabledText, string minimumLevelText)
        {
            return Parse(enabledText, minimumLevelText, null);
        }

        public static HostLogSettings Parse(string enabledText, string minimumLevelText, string bridgeLevelText)
        {
            return new HostLogSettings(ParseEnabled(enabledText),
                ParseLevel(minimumLevelText, DefaultLevel),
                ParseBridgeLevel(bridgeLevelText));
        }

        /// <summary>The bridge level, or the default when nothing was chosen or the word was not one of the levels.</summary>
        public static RemoteLogLevel ParseBridgeLevel(string text)
        {
            // "None" is not one of the six level names, so it is caught before ParseLevel would
            // turn it into the default.
            if (!string.IsNullOrWhiteSpace(text) && text.Trim().Equals("None", System.StringComparison.OrdinalIgnoreCase))
            {
                return BridgeOffLevel;
            }
            return ParseLevel(text, DefaultBridgeLevel);
        }

        public static readonly HostLogSettings Off = new HostLogSettings(false, DefaultLevel, DefaultBridgeLevel);

        /// <summary>
        /// The base used for remote logging. The API element from the global settings
        /// wins, and the production URL is only the fallback.
        /// </summary>
        public static string ResolveApiBaseUrl(string text)
        {
            return !string.IsNullOrWhiteSpace(text) ? text.Trim() : DefaultApiBaseUrl;
        }

        public static bool ParseEnabled(string text)
        {
            // Null, empty or whitespace reads as off, so a missing ENABLED never switches logging
            // on.
            if (string.IsNullOrWhiteSpace(text))
            {
                return false;
            }
            string value = text.Trim();
            // Anything other than these four words, such as "2" or "enabled", reads as off.
            return value.Equals("true", System.StringComparison.OrdinalIgnoreCase)
                || value.Equals("yes", System.StringComparison.OrdinalIgnoreCase)
                || value.Equals("on", System.StringComparison.OrdinalIgnoreCase)
                || value == "1";
        }

        /// <summary>
        /// Kept in the same order as LevelValues: index i of one names index i of the other.
        /// </summary>
        static readonly string[] LevelNames = { "Trace", "Debug", "Information", "Warning", "Error", "Critical" };
        static readonly RemoteLogLevel[] LevelValues =
        {
            RemoteLogLevel.Trace,
            RemoteLogLevel.Debug,
            RemoteLogLevel.Information,
            RemoteLogLevel.Warning,
            RemoteLogLevel.Error,
            RemoteLogLevel.Critical,
        };

        /// <summary>
        /// Case and surrounding space are ignored, so " warning " gives Warning; an unknown word
        /// gives the fallback rather than an error.
        /// </summary>
        public static RemoteLogLevel ParseLevel(string text, RemoteLogLevel fallback)
        {
            if (string.IsNullOrWhiteSpace(text))
            {
                return fallback;
            }
            string value = text.Trim();
            for (int i = 0; i < LevelNames.Length; i++)
            {
                if (LevelNames[i].Equals(value, System.StringComparison.OrdinalIgnoreCase))
                {
                    return LevelValues[i];
                }
            }
            return fallback;
        }

        public static HostLogSettings FromNodes(List<XmlNode> globalSettings)
        {
            // With no global settings yet, logging stays off instead of reading missing nodes.
            if (globalSettings == null)
            {
                return Off;
            }
            List<XmlNode> logging = XmlHelper.Node(globalSettings, "LOGGING");
            return Parse(XmlHelper.Text(XmlHelper.Node(logging, "ENABLED"), null),
                XmlHelper.Text(XmlHelper.Node(logging, "MIN_LEVEL"), null),
                XmlHelper.Text(XmlHelper.Node(logging, "TILOGGER_MIN_LEVEL"), null));
        }

        public override string ToString()
        {
            // The bridge level is not shown here, only the enabled state and the main level.
            return (Enabled ? "on" : "off") + ", " + MinimumLevel;
        }
    }
}
