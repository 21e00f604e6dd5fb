namespace CyleNia.TIProGUI.AssistantV2
{
    /// <summary>What the user asked the assistant for.</summary>
    public enum AssistantIntent
    {
        None,
        Alert,
        TopList,
        Refine,
    }
}
