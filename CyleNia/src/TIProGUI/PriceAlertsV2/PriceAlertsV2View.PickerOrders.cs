using System.Windows;
using System.Windows.Controls;

namespace CyleNia.TIProGUI.PriceAlertsV2
{
  /// <summary>
  /// The fixed orders the view's pickers step through.
  /// </summary>
  public partial class PriceAlertsV2View : UserControl, System.IDisposable
  {
    /// <summary>
    /// The percent offsets offered as preset buttons beside the price, lowest first.
    /// </summary>
    private static readonly double[] PresetPercents = { -5, -2, -1, 1, 2, 5 };

    /// <summary>
    /// The picker's themes in the order it shows them (<see cref="ModernTheme.ModernPalette.PickerOrder"/>),
    /// so Previous and Next move through them the same way.
    /// </summary>
    private static readonly ModernTheme.ModernPalette[] ThemesInOrder =
      ModernTheme.ModernPalette.PickerOrder;
 
    /// <summary>
    /// The Symbol Plus choices in the order they are offered, so Previous and
    /// Next move through them the same way. Off first, then the five layouts.
    /// </summary>
    private static readonly SymbolPlus.SymbolPlusLayout[] PlusChoicesInOrder =
    {
      global::CyleNia.TIProGUI.SymbolPlus.SymbolPlusLayout.Off,
      global::CyleNia.TIProGUI.SymbolPlus.SymbolPlusLayout.Normal,
      global::CyleNia.TIProGUI.SymbolPlus.SymbolPlusLayout.NoLogo,
      global::CyleNia.TIProGUI.SymbolPlus.SymbolPlusLayout.SymbolLogo,
      global::CyleNia.TIProGUI.SymbolPlus.SymbolPlusLayout.SymbolLogoSmall,
      global::CyleNia.TIProGUI.SymbolPlus.SymbolPlusLayout.LogoOnly
    };
  }
}
