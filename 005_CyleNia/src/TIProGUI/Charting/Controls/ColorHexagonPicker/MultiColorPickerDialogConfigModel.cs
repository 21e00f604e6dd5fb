using System.Collections.Generic;
using System.Drawing;
using CyleNia.TIProGUI.Charting.Controls.ComparisonSymbol;

namespace CyleNia.TIProGUI.Charting.Controls.ColorHexagonPicker
{
    /// <summary>
    /// What MultiColorPickerDialog opens with: the chart's chosen colours (Color.Empty where none
    /// was chosen, so the matching default applies), its per-chart-type line settings and its
    /// comparison symbols.
    /// </summary>
    public class MultiColorPickerDialogConfigModel
    {
        public Color BackgroundSelectedColor { get; set; }
        public Color GradientSelectedColor { get; set; }
        public Color PriceTextSelectedColor { get; set; }
        public Color DateTextSelectedColor { get; set; }
        public Color StatusLineTextSelectedColor { get; set; }
        public Color UpCandleSelectedColor { get; set; }
        public Color DownCandleSelectedColor { get; set; }
        public Color OutlineWickSelectedColor { get; set; }
        public Color DisplayPriorDayCloseSelectedColor { get; set; }
        public bool IsGradientChecked { get; set; }
        public bool IsGradientAreaColorChecked { get; set; }
        public bool IsDisplayPriorDayCloseChecked { get; set; }
        public bool IsWatermarkDarkTheme { get; set; }
        public int? WatermarkOpacity { get; set; }
        public TIChartType ChartType { get; set; }
        public Color DefaultColor { get; set; }
        public Color DefaultTextColor { get; set; }
        public Color DefaultStatusLineTextColor { get; set; }
        public Color DefaultUpCandleColor { get; set; }
        public Color DefaultDownCandleColor { get; set; }
        public Color DefaultOutlineWickColor { get; set; }
        public Color DefaultDisplayPriorDayCloseSelectedColor { get; set; }
        public Dictionary<TIChartType, bool> ChartTypeColorMode { get; set; } = new Dictionary<TIChartType, bool>();
        public Dictionary<TIChartType, int> ChartTypeLineWidth { get; set; } = new Dictionary<TIChartType, int>();
        public Dictionary<TIChartType, Color> ChartTypeLineColor { get; set; } = new Dictionary<TIChartType, Color>();
        public List<ComparisonSymbolModel> ComparisonSymbols { get; set; } = new List<ComparisonSymbolModel>();
        public List<Color> DefaultComparisonSymbolColors { get; set; } = new List<Color>();
    }
}
