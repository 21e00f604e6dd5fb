/*
 * Holds the state a chart styles dialog works with: the colours the user picked beside their
 * default values, display flags, the chart type, comparison symbol settings, the active tab and
 * the chart themes. The three per-chart-type dictionaries can only be replaced through the Set
 * methods, which copy the entries of the given dictionary into a new one. Changes the caller later
 * makes to its own dictionary therefore do not show up here.
 */
using System.Collections.Generic;
using System.Drawing;
using CyleNia.TIProGUI.Charting.Controls.ComparisonSymbol;

namespace CyleNia.TIProGUI.Charting.Controls.ColorHexagonPicker
{
    public class ChartStylesDialogConfigModel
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
        public bool IsLogarithmicMode { get; set; }
        public int? WatermarkOpacity { get; set; }
        public TIChartType ChartType { get; set; }
        public Color DefaultColor { get; set; }
        public Color DefaultTextColor { get; set; }
        public Color DefaultStatusLineTextColor { get; set; }
        public Color DefaultUpCandleColor { get; set; }
        public Color DefaultDownCandleColor { get; set; }
        public Color DefaultOutlineWickColor { get; set; }
        public Color DefaultDisplayPriorDayCloseSelectedColor { get; set; }
        /// <summary>
        /// The setter is private, so only the Set methods below replace these dictionaries. The
        /// getter still hands out the live instance, though, so callers can add or change entries
        /// in place.
        /// </summary>
        public Dictionary<TIChartType, bool> ChartTypeColorMode { get; private set; } = new Dictionary<TIChartType, bool>();
        public Dictionary<TIChartType, int> ChartTypeLineWidth { get; private set; } = new Dictionary<TIChartType, int>();
        public Dictionary<TIChartType, Color> ChartTypeLineColor { get; private set; } = new Dictionary<TIChartType, Color>();
        public List<ComparisonSymbolModel> ComparisonSymbols { get; set; } = new List<ComparisonSymbolModel>();
        public ComparisonSymbolCurrentStateModel ComparisonSymbolState { get; set; } = new ComparisonSymbolCurrentStateModel();
        public int ComparisonSymbolLineWidth { get; set; }
        public List<Color> DefaultComparisonSymbolColors { get; set; } = new List<Color>();
        public int SelectedActiveTab { get; set; }
        public LayoutChartStyleModel SelectedPIPChartStyle { get; set; }
        public string SelectedChartThemeValue { get; set; } = string.Empty;
        public List<ChartThemesModel> ChartThemes { get; set; } = new List<ChartThemesModel>();
        /// <summary>
        /// Builds a fresh dictionary before copying, so the model does not share an instance with
        /// the caller. Because the source is itself a dictionary, its keys are unique and Add never
        /// meets a duplicate. Passing this model's own ChartTypeColorMode also works: the parameter
        /// still points at the old instance while the new one fills.
        /// </summary>
        public void SetChartTypeColorMode(Dictionary<TIChartType, bool> value)
        {
            ChartTypeColorMode = new Dictionary<TIChartType, bool>();
            foreach (var keyValuePair in value)
            {
                ChartTypeColorMode.Add(keyValuePair.Key, keyValuePair.Value);
            }
        }
        /// <summary>
        /// Follows the same copy rule as SetChartTypeColorMode, here for the line width of each
        /// chart type.
        /// </summary>
        public void SetChartTypeLineWidth(Dictionary<TIChartType, int> value)
        {
            ChartTypeLineWidth = new Dictionary<TIChartType, int>();
            foreach (var keyValuePair in value)
            {
                ChartTypeLineWidth.Add(keyValuePair.Key, keyValuePair.Value);
            }
        }
        /// <summary>
        /// Follows the same copy rule again, for the line colour of each chart type.
        /// </summary>
        public void SetChartTypeLineColor(Dictionary<TIChartType, Color> value)
        {
            ChartTypeLineColor = new Dictionary<TIChartType, Color>();
            foreach (var keyValuePair in value)
            {
                ChartTypeLineColor.Add(keyValuePair.Key, keyValuePair.Value);
            }
        }
    }
}
