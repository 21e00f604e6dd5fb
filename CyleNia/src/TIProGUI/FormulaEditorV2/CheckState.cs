namespace CyleNia.TIProGUI.FormulaEditorV2
{
    /// <summary>Where the syntax check of the formula being typed stands.</summary>
    public enum CheckState
    {
        Idle,
        Checking,
        Valid,
        Invalid,
        NoAnswer,
    }
}
