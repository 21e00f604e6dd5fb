/*
 * Names the four edges a stock panel can be docked against.
 */
namespace CyleNia.TIProGUI.ChartV2
{
    public enum StockPanelDock { Left, Top, Right, Bottom }
}
