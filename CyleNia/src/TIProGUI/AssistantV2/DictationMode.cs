namespace CyleNia.TIProGUI.AssistantV2
{
    /// <summary>What dictation does at a pause.</summary>
    public enum DictationMode
    {
        StopAtPause,
        SendAtPause,
        Continuous,
    }
}
