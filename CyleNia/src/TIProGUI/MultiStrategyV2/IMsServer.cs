using CyleNia.ZenbeLio;

namespace CyleNia.TIProGUI.MultiStrategyV2
{
    /// <summary>
    /// Where a Multi-Strategy window gets its alerts: live streams and past alerts.
    /// </summary>
    public interface IMsServer
    {
        /// <summary>
        /// A demo login gets no history.
        /// </summary>
        bool IsDemo { get; }

        StreamingAlerts OpenLive(string config);

        History OpenHistory(HistoryRequest request);
    }
}
