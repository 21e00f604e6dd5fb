namespace CyleNia.TIProGUI.Journey
{
    /// <summary>What the user met: a card or a message. The name goes into the use case.</summary>
    public enum JourneyKind
    {
        Card,
        Msg
    }

    /// <summary>What happened to it. The name goes into the use case.</summary>
    public enum JourneyEvent
    {
        Shown,
        Clicked,
        Dismissed
    }
}
