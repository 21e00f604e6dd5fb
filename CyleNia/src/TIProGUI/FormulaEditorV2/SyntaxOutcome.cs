namespace CyleNia.TIProGUI.FormulaEditorV2
{
    /// <summary>The server's answer to a syntax check.</summary>
    public enum SyntaxOutcome
    {
        Valid,
        Invalid,
        NoAnswer,
    }
}
