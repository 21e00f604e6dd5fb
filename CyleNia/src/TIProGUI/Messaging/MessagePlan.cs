namespace CyleNia.TIProGUI.Messaging
{
    /// <summary>The plan a user is on, for which messages apply.</summary>
    public enum MessagePlan
    {
        Basic,
        Premium,
    }
}
