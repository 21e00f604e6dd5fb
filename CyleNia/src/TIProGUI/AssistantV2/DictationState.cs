/*
 * Dictation's stages, from idle through connecting and listening to finishing.
 */
namespace CyleNia.TIProGUI.AssistantV2
{
    /// <summary>Where dictation stands.</summary>
    public enum DictationState
    {
        Idle,
        Connecting,
        Listening,
        Finishing,
    }
}
