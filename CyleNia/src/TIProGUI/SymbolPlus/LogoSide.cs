/*
 * Declares a two-value side enum in which Left is zero and Right is one.
 */
using CyleNia.ZenbeLio;

namespace CyleNia.TIProGUI.SymbolPlus
{
    public enum LogoSide { Left, Right }
}
