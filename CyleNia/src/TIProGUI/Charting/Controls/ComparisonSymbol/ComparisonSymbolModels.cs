using System;
using System.Collections.Generic;
using System.Drawing;

namespace CyleNia.TIProGUI.Charting.Controls.ComparisonSymbol
{
    /// <summary>
    /// One of the comparison symbol slots of the chart style dialog. HasAlreadySelectedCheckbox
    /// says the user has ticked or unticked the slot at least once, so typing a symbol no longer
    /// ticks it by itself.
    /// </summary>
    public class ComparisonSymbolModel
    {
        public string Symbol { get; set; } = string.Empty;
        public bool IsEnabled { get; set; }
        public Color SelectedColor { get; set; }
        public bool HasAlreadySelectedCheckbox { get; set; }
    }

    /// <summary>
    /// How the chart compares symbols now: in percentage or price mode, the primary symbol's chart
    /// style and line width to use in price mode, and the anchor bar the user picked, if any.
    /// </summary>
    public class ComparisonSymbolCurrentStateModel
    {
        public ComparisonSymbolCompareMode Mode { get; set; } = ComparisonSymbolCompareMode.Percentage;
        public TIChartType PriceModeChartStyle { get; set; }
        public int PriceModeLineWidth { get; set; } = 1;
        public Charts.TIDataPoint ManualSelectedAnchorPoint { get; set; }

        /// <summary>
        /// Remembers the chart's own style for price mode. In percentage mode the chart draws
        /// every symbol as a line, so the style in use then is not the one to return to.
        /// </summary>
        public void SetPriceModeChartStyles(TIChartType chartType, bool isPercentageMode, int lineWidth)
        {
            if (isPercentageMode)
                return;
            PriceModeChartStyle = chartType;
            PriceModeLineWidth = lineWidth;
        }
    }

    /// <summary>
    /// A comparison symbol that is switched on, with its bars as loaded (OriginalPoints, from
    /// CsvData) and the ratio that scales them to the primary symbol at the anchor bar.
    /// </summary>
    public class EnabledComparisonSymbolData
    {
        public string Symbol { get; set; }
        public Color SelectedColor { get; set; }
        public string CsvData { get; set; }
        public List<Charts.TIDataPoint> OriginalPoints { get; set; } = new List<Charts.TIDataPoint>();
        public double Ratio { get; set; } = 1.0;
        public int TotalRenderPoint { get; set; }
        public DateTime? StartTime { get; set; }
        public double XValue { get; set; }
        public Charts.TIDataPoint AnchorDataPoint { get; set; }
    }
}
