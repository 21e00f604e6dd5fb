namespace CyleNia.TIProGUI.AssistantV2
{
    /// <summary>A streamed event from the assistant service.</summary>
    public enum AssistantEventKind
    {
        Other,
        Service,
        RequestId,
        SessionId,
        Token,
        MarketSnapshotData,
        MarketSnapshotAsOf,
        Links,
        Done,
        Error,
    }
}
