namespace CyleNia.TIProGUI.AssistantV2
{
    /// <summary>A message from the speech service.</summary>
    public enum SpeechMessageKind
    {
        Ready,
        Partial,
        Final,
        Error,
    }
}
