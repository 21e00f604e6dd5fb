using System;

namespace CyleNia.TIProGUI.ToolbarV2 {
    /// <summary>
    /// The words the toolbar's connection indicator shows for a connection state,
    /// its round trip and the age of its last good data.
    /// </summary>
    public static class ConnectionText {
        /// <summary>The round trip in whole milliseconds, "—" before any sample.</summary>
        public static string Latency(double? pingMilliseconds) {
            if (pingMilliseconds.HasValue)
                return Math.Round(pingMilliseconds.Value).ToString("0") + " ms";
            return "—";
        }

        /// <summary>A sentence describing the state.</summary>
        public static string Status(ConnectionLevel level) {
            switch (level) {
                case ConnectionLevel.Good:
                    return "Connected";
                case ConnectionLevel.Unstable:
                    return "The connection is unstable";
                case ConnectionLevel.Disconnected:
                    return "Disconnected (the Account menu says why)";
                case ConnectionLevel.Resetting:
                    return "Reconnecting";
                default:
                    return "Waiting for the first data from the server";
            }
        }

        /// <summary>One word for the state.</summary>
        public static string Word(ConnectionLevel level) {
            switch (level) {
                case ConnectionLevel.Good:
                    return "Connected";
                case ConnectionLevel.Unstable:
                    return "Unstable";
                case ConnectionLevel.Disconnected:
                    return "Disconnected";
                case ConnectionLevel.Resetting:
                    return "Reconnecting";
                default:
                    return "Waiting";
            }
        }

        /// <summary>How long ago good data last arrived, in words.</summary>
        public static string Age(TimeSpan? sinceLastGoodData) {
            if (!sinceLastGoodData.HasValue)
                return "none yet";
            // A negative span, as when the clock goes back, is clamped to zero and reads "just
            // now".
            double seconds = Math.Max(0d, sinceLastGoodData.Value.TotalSeconds);
            if (seconds < 1d)
                return "just now";
            if (seconds < 60d)
                return Math.Floor(seconds).ToString("0") + " s ago";
            if (seconds < 3600d)
                return Math.Floor(seconds / 60d).ToString("0") + " min ago";
            return "over an hour ago";
        }

        /// <summary>The state sentence, then the server and the round trip when known, one per line.</summary>
        public static string ToolTip(ConnectionLevel level, string connectionName, double? pingMilliseconds) {
            string text = Status(level);
            // A null or empty name adds no server line.
            if (!string.IsNullOrEmpty(connectionName))
                text = text + "\nServer: " + connectionName;
            if (pingMilliseconds.HasValue)
                text = text + "\nRound trip: " + Latency(pingMilliseconds);
            return text;
        }

        /// <summary>Classifies TickPanel's lamp colour.</summary>
        public static ConnectionLevel LevelOf(TickPanel.StatusLevel orb) {
            switch (orb) {
                case TickPanel.StatusLevel.Green:
                    return ConnectionLevel.Good;
                case TickPanel.StatusLevel.Yellow:
                    return ConnectionLevel.Unstable;
                case TickPanel.StatusLevel.Red:
                    return ConnectionLevel.Disconnected;
                case TickPanel.StatusLevel.Blue:
                    return ConnectionLevel.Resetting;
                // Any other lamp colour, including values added later, falls back to Unknown,
                // which the text methods show as waiting.
                default:
                    return ConnectionLevel.Unknown;
            }
        }
    }
}
