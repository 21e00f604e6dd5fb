namespace CyleNia.TIProGUI.OddsMakerV2
{
    /// <summary>What the "why" graphic draws.</summary>
    public enum OmWhyEventsKind
    {
        OnePath,
        Events,
        Edge,
        CardCount,
    }
}
