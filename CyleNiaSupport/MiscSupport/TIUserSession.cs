using System;

namespace CyleNia.MiscSupport
{
    /// <summary>
    /// Who is signed in, shared by the whole program: the login, the session the data server
    /// gave, and the web token (TokenNew) that the web services take.
    /// </summary>
    public static class TIUserSession
    {
        public static string UserName { get; set; }

        public static string Password { get; set; }

        /// <summary>
        /// The data server's session token, sent with broker and market-data requests.
        /// </summary>
        public static string Token { get; set; }

        /// <summary>
        /// When Token was last received, by ServerFormats.Now; null before that.
        /// </summary>
        public static DateTime? TokenDateTime { get; set; }

        /// <summary>
        /// The session id, as text.
        /// </summary>
        public static string Id { get; set; }

        /// <summary>
        /// The web services' access token and when it runs out (by ServerFormats.Now).
        /// </summary>
        public static string TokenNew { get; set; }

        public static DateTime TokenNewExpires { get; set; }

        /// <summary>
        /// True while there is a web token that has not run out.
        /// </summary>
        public static bool TokenNewIsValid()
        {
            return !string.IsNullOrEmpty(TokenNew) && TokenNewExpires > ServerFormats.Now;
        }

        /// <summary>
        /// The program's version, as it reports it to the services.
        /// </summary>
        public static string ApplicationVersion { get; set; }

        /// <summary>
        /// The class name of the connection in use ("TcpIpConnection", "WebSocketConnection",
        /// "HttpConnection").
        /// </summary>
        public static string ConnectionType { get; set; }
    }
}
