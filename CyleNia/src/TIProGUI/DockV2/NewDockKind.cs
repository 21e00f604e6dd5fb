namespace CyleNia.TIProGUI.DockV2
{
    /// <summary>A new dock window: a plain one, or one opened from the channel bar.</summary>
    public enum NewDockKind
    {
        Plain,
        ChannelBar
    }
}
