namespace CyleNia.TIProGUI.OptionsV2
{
    /// <summary>Whether the layout is saved on exit.</summary>
    public enum LayoutSaving
    {
        Always,
        Never,
        Ask
    }

    /// <summary>The screen corner notifications show in.</summary>
    public enum NotificationCorner
    {
        BottomRight,
        BottomLeft,
        TopRight,
        TopLeft
    }

    /// <summary>The panes of the Brokerage page.</summary>
    public enum BrokerageTab
    {
        Orders,
        QuickButtons,
        Connect,
        Calculations
    }
}
