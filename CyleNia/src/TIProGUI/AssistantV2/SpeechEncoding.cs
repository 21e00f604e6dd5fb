namespace CyleNia.TIProGUI.AssistantV2
{
    /// <summary>The audio format sent to the speech service.</summary>
    public enum SpeechEncoding
    {
        Linear16,
        Wav,
    }
}
