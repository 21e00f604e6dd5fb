namespace CyleNia.TIProGUI.ModernConfig
{
    /// <summary>What the config dialog's start screen shows.</summary>
    public enum StartScreenShows
    {
        Hero,
        Question,
        Nothing,
    }
}
