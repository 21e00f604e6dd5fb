namespace CyleNia.TIProGUI.FormulaEditorV2
{
    /// <summary>The answer to a formula editor question.</summary>
    public enum PromptAnswer
    {
        Keep,
        Discard,
        Delete,
        Save,
        Confirm,
    }
}
