namespace CyleNia.TIProGUI.Messaging
{
    /// <summary>Which way a message's news reads.</summary>
    public enum MessageTone
    {
        Neutral,
        Up,
        Down,
    }
}
