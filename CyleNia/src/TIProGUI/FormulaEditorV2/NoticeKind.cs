namespace CyleNia.TIProGUI.FormulaEditorV2
{
    /// <summary>The notice under the formula editor.</summary>
    public enum NoticeKind
    {
        None,
        Saving,
        Saved,
        SaveFailed,
        Deleting,
        Deleted,
        DeleteFailed,
    }
}
