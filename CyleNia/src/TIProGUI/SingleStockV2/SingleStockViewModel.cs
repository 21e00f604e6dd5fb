/*
 * Declares the four single stock views and three display densities, Expanded through Compressed.
 */
namespace CyleNia.TIProGUI.SingleStockV2
{
    public enum SingleStockView
    {
        Details,
        News,
        Profile,
        Related,
    }
    public enum SingleStockDensity
    {
        Expanded,
        Normal,
        Compressed,
    }
}
