namespace CyleNia.TIProGUI.AssistantV2
{
    /// <summary>Who wrote a chat message.</summary>
    public enum AssistantRole
    {
        User,
        Assistant,
    }
}
