/*
 * Three lane sizes numbered 0 to 2, so a default value means Small.
 */
namespace CyleNia.TIProGUI.RealTimeStockRace
{
    public enum LaneSizeMode
    {
        Small,
        Normal,
        Large
    }
}
