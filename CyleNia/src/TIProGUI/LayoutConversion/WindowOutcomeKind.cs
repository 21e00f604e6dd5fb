namespace CyleNia.TIProGUI.LayoutConversion
{
    /// <summary>What the conversion did with one window of a layout.</summary>
    public enum WindowOutcomeKind
    {
        None,
        Converted,
        KeptOnPurpose,
        KeptThisOne,
        KeptAlreadyV2,
        KeptNoCounterpart,
        KeptNothingToConvert
    }
}
