/*
 * Names three logo load results: an image, no logo, or failure.
 */
using Newtonsoft.Json.Linq;
using CyleNia.ZenbeLio;

namespace CyleNia.TIProGUI.SymbolPlus
{
    public enum LogoOutcome { Image, NoLogo, Failed }
}
