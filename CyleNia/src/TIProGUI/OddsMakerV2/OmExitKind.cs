namespace CyleNia.TIProGUI.OddsMakerV2
{
    /// <summary>How a trade's time exit is set.</summary>
    public enum OmExitKind
    {
        MinutesAfterEntry,
        TimeOfDay,
        FutureOpen,
        FutureClose,
        Clock,
    }
}
