/*
 * Declares four enums for a single stock window: layout mode, related mode, configuration tab and
 * the four panel identifiers.
 */
using System.Windows.Forms;

namespace CyleNia.TIProGUI.SingleStockV2
{
    public enum SingleStockLayoutMode
    {
        Tabbed,
        Docked,
    }

    public enum SingleStockRelatedMode
    {
        Competitors,
        PriceAction,
    }

    public enum SsConfigTab
    {
        Appearance,
        Arrange,
    }

    public enum SsPanelId
    {
        Details,
        News,
        Profile,
        Related,
    }
}
