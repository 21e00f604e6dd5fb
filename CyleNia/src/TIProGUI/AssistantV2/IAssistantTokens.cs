namespace CyleNia.TIProGUI.AssistantV2
{
    /// <summary>Sign-in tokens for the assistant service.</summary>
    public interface IAssistantTokens
    {
        /// <summary>A token for the host; renew asks for a fresh one instead of the cached one.</summary>
        string Get(string host, bool renew);
    }
}
