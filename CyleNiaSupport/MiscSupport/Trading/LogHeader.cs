namespace CyleNia.MiscSupport
{
    /// <summary>
    /// The head of one structured log line from a broker plug-in or the market-data client: who,
    /// which build, which broker and session, where in the code, and what happened. The fields
    /// are lower case because the header is serialized to JSON as it stands.
    /// </summary>
    public class LogHeader
    {
        public string userName { get; set; }
        public string version { get; set; }
        public string broker { get; set; }
        public string sessionId { get; set; }
        public string location { get; set; }
        public string message { get; set; }
        public object data { get; set; }

        /// <summary>
        /// The line a text logger writes when handed the header itself.
        /// </summary>
        public override string ToString()
        {
            return "[" + broker + " " + location + "] " + message + (data == null ? "" : " " + data) +
                " (user " + userName + ", session " + sessionId + ", version " + version + ")";
        }
    }
}
