namespace CyleNia.TIProGUI.MultiStrategyV2
{
    /// <summary>
    /// What sending a strategy to a Multi-Strategy window does.
    /// </summary>
    public enum MsSendChoice
    {
        AddToOnly,
        OpenNew,
        Choose
    }
}
