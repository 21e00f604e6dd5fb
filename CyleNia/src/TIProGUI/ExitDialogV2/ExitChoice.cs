namespace CyleNia.TIProGUI.ExitDialogV2
{
    /// <summary>What the exit card was answered with.</summary>
    public enum ExitChoice
    {
        /// <summary>Save the workspace as it is, to open it next time.</summary>
        OpenNextTime,
        /// <summary>Leave the last saved workspace as it is.</summary>
        KeepLastSaved
    }
}
