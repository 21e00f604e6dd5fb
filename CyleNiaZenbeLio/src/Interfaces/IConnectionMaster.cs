namespace CyleNia.ZenbeLio.Interfaces
{
    /// <summary>
    /// One connection to the data server and the managers that share it, as the GUI, the
    /// extensions and the brokers see it. ConnectionMaster is the implementation.
    /// </summary>
    public interface IConnectionMaster
    {
        ISendManager SendManager { get; }
        ILoginManager LoginManager { get; }
        PingManager PingManager { get; }
        ListManager ListManager { get; }
        StreamingAlertsManager StreamingAlertsManager { get; }
        HistoryManager HistoryManager { get; }
        TopListManager TopListManager { get; }
        OddsMakerManager OddsMakerManager { get; }
        ImageCacheManager ImageCacheManager { get; }
        CompanyProfileManager CompanyProfileManager { get; }
        SymbolDetailsCacheManager SymbolDetailsCacheManager { get; }
        InsidersManager InsidersManager { get; }
        TraditionalAlertsManager TraditionalAlertsManager { get; }
        ConnectionBase ConnectionBase { get; }
    }
}
