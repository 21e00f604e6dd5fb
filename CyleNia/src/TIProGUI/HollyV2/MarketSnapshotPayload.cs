namespace CyleNia.TIProGUI.HollyV2
{
    /// <summary>One market snapshot message from the server; Data is null when it carried none.</summary>
    public sealed class MarketSnapshotPayload
    {
        public MarketSnapshotData Data;

        public bool HasData { get { return Data != null; } }
    }

    /// <summary>The snapshot's windows.</summary>
    public sealed class MarketSnapshotData
    {
        public MarketSnapshotWindow Session;
        public MarketSnapshotWindow Last15m;
        public MarketSnapshotWindow Last5m;
    }
}
