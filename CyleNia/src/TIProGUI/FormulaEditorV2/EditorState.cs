namespace CyleNia.TIProGUI.FormulaEditorV2
{
    /// <summary>Whether the formula list has loaded.</summary>
    public enum EditorState
    {
        Loading,
        Ready,
        LoadFailed,
    }
}
