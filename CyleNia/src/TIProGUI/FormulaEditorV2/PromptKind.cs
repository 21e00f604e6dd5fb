namespace CyleNia.TIProGUI.FormulaEditorV2
{
    /// <summary>The question the formula editor is asking.</summary>
    public enum PromptKind
    {
        None,
        Delete,
        SwitchAway,
        Leave,
    }
}
