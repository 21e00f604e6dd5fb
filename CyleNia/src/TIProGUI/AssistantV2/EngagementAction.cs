namespace CyleNia.TIProGUI.AssistantV2
{
    /// <summary>Something the user did with the assistant.</summary>
    public enum EngagementAction
    {
        Asked,
        Sent,
        WindowOpened,
        Rated,
        Refined,
        RefineSent,
    }
}
