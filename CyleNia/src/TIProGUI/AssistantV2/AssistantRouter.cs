/*
 * Carries where a question goes: its intent, the service number and the message as sent.
 * AsksForWindow is true only for the TopList and Alert intents, through IsWindowRequest.
 */
namespace CyleNia.TIProGUI.AssistantV2
{
    public static class AssistantIntentExtensions
    {
        public static bool IsWindowRequest(this AssistantIntent intent)
        {
            return intent == AssistantIntent.TopList || intent == AssistantIntent.Alert;
        }
    }

    public sealed class AssistantRoute
    {
        public AssistantIntent Intent;
        public int? AIService;
        // The question as it is sent.
        public string Message;

        public bool AsksForWindow
        {
            get { return Intent.IsWindowRequest(); }
        }
    }
}
