namespace CyleNia.TIProGUI.FormulaEditorV2
{
    /// <summary>Where a formula stands against the server.</summary>
    public enum FormulaStanding
    {
        New,
        Saved,
        Edited,
        Deleted,
    }
}
