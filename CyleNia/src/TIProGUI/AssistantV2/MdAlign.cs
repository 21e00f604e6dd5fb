namespace CyleNia.TIProGUI.AssistantV2
{
    /// <summary>A markdown table column's alignment.</summary>
    public enum MdAlign
    {
        Left,
        Center,
        Right,
    }
}
