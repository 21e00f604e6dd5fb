namespace CyleNia.TIProGUI.ModernConfig
{
    /// <summary>How the user prefers to set up a window: by hand or by asking.</summary>
    public enum ConfigEntryMethod
    {
        Manual,
        Assistant,
    }
}
