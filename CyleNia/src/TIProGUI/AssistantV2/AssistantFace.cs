namespace CyleNia.TIProGUI.AssistantV2
{
    /// <summary>Which face the assistant shows.</summary>
    public enum AssistantFace
    {
        Basic,
        Holly,
    }
}
