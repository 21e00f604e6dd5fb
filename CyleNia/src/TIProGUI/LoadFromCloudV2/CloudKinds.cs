namespace CyleNia.TIProGUI.LoadFromCloudV2
{
    /// <summary>Where the cloud list is in its loading.</summary>
    public enum CloudPhase
    {
        Unloaded,
        Loading,
        Ready,
        Working,
        Failed
    }

    /// <summary>The columns of the cloud list, in the order they show.</summary>
    public enum CloudColumn
    {
        Title,
        Type,
        Windows,
        Created
    }

    /// <summary>What a pasted text turned out to be.</summary>
    public enum ImportKind
    {
        Nothing,
        CloudLink,
        CollaborateLink
    }

    /// <summary>What kind of window a collaborate link configures.</summary>
    public enum CollaborateTarget
    {
        Unreadable,
        Unrecognized,
        Alert,
        TopList,
        MultiStrategy
    }

    /// <summary>What the detail pane shows: nothing chosen, an import, several items or one.</summary>
    public enum CloudDetail
    {
        Nothing,
        Import,
        Many,
        One
    }
}
