namespace CyleNia.TIProGUI.CompareCountV2
{
    /// <summary>
    /// Where the history request of a Compare Count window stands.
    /// </summary>
    public enum CompareHistoryState
    {
        None,
        Loading,
        Loaded,
        Failed
    }
}
