namespace CyleNia.TIProGUI.ChannelBarV2
{
    /// <summary>How much of the channel panel shows.</summary>
    public enum ChannelPanelState
    {
        Full,
        Icons,
        Hidden
    }

    /// <summary>How the channels are drawn; saved by name (VIEW).</summary>
    public enum ChannelView
    {
        Tiles,
        Icons,
        Rail
    }

    /// <summary>How the channel tiles are laid out.</summary>
    public enum ChannelArrangement
    {
        Wrap,
        Row,
        Strip
    }

    /// <summary>Whether a channel's windows are added to the dock or replace what is there.</summary>
    public enum ChannelOpenMode
    {
        Replace,
        Add
    }

    /// <summary>Why the channel list is fetched again.</summary>
    public enum ChannelRefreshReason
    {
        Shown,
        Timer
    }

    /// <summary>What a channel's command does.</summary>
    public enum ChannelCommandKind
    {
        Other,
        Cloud,
        Link,
        Code,
        Select
    }
}
