namespace CyleNia.TIProGUI.FirstRunV2
{
    /// <summary>What a guide overlay points at on the toolbar or the trade ticket.</summary>
    public enum GuideTarget
    {
        Toolbar,
        NewButton,
        HollyItem,
        TradeTab,
        TicketTab
    }
}
