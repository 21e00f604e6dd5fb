/*
 * Declares six layout choices, with Off first as zero, and three background styles.
 */
namespace CyleNia.TIProGUI.SymbolPlus
{
    public enum SymbolPlusLayout
    {
        Off,
        Normal,
        LogoOnly,
        NoLogo,
        SymbolLogo,
        SymbolLogoSmall,
    }

    public enum SymbolPlusBackground { Card, Row, Black }
}
