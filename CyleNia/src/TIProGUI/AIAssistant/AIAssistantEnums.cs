/*
 * Enumerations for the AI assistant's help type, cloud link kind and target, and where its dock
 * pane is placed.
 */
namespace CyleNia.TIProGUI.AIAssistant
{
    public enum AIHelpType
    {
        Normal,
        AlertsAnTopLists,
    }

    public enum AiAssistantCloudLinkKind
    {
        Cloud,
        Collaborate,
    }

    public enum AiAssistantCloudLinkTarget
    {
        NewWindow,
        AssistantDock,
    }

    public enum AiAssistantDockPlacement
    {
        FirstPane,
        BelowFirst,
        TabWithSecond,
    }
}
