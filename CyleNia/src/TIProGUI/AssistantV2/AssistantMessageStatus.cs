namespace CyleNia.TIProGUI.AssistantV2
{
    /// <summary>Where an assistant answer stands.</summary>
    public enum AssistantMessageStatus
    {
        Streaming,
        Done,
        Stopped,
        Error,
    }
}
