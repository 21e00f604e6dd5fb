using System;

namespace CyleNia.TIProGUI.HostLogging
{
    /// <summary>
    /// The connection type sent with remote log lines.
    /// </summary>
    public static class HostLogConnectionTypes
    {
        /// <summary>
        /// "tcpIp", "websocket", or "http" for the matching connection class name, and
        /// null for anything else.
        /// </summary>
        public static string FromClassName(string className)
        {
            if (string.IsNullOrWhiteSpace(className)) return null;
            string trimmed = className.Trim();
            // Matching ignores case and surrounding whitespace; for example, " tcpipconnection "
            // gives "tcpIp".
            if (string.Equals(trimmed, "TcpIpConnection", StringComparison.OrdinalIgnoreCase)) return "tcpIp";
            if (string.Equals(trimmed, "WebSocketConnection", StringComparison.OrdinalIgnoreCase)) return "websocket";
            if (string.Equals(trimmed, "HttpConnection", StringComparison.OrdinalIgnoreCase)) return "http";
            return null;
        }
    }
}
