namespace CyleNia.TIProGUI.ModernCollaborate
{
    /// <summary>The tab the Collaborate card opens on; Auto picks one from the clipboard.</summary>
    public enum CollaborateTab
    {
        Auto,
        Share,
        Import,
        Cloud
    }
}
