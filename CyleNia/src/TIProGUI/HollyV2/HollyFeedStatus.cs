namespace CyleNia.TIProGUI.HollyV2
{
    /// <summary>
    /// The feed's status texts shown while it is still loading for the first time.
    /// </summary>
    public static class HollyFeedStatus
    {
        public const string Connecting = "Connecting…";
        public const string WaitingForSignals = "Waiting for signals…";

        /// <summary>
        /// True only while one of these exact texts is shown; any other status, including empty,
        /// counts as loaded.
        /// </summary>
        public static bool IsFirstLoad(string status)
        {
            return status == Connecting || status == WaitingForSignals;
        }
    }
}
