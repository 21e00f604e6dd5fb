using System;

namespace CyleNia.TIProGUI.ChartV2.Indicators
{
    /// <summary>One data series within an indicator instance — multi-output indicators (MACD: two
    /// lines + one histogram; Bollinger: three lines) carry one series per output, each with its
    /// own <see cref="IndicatorStyle"/>.</summary>
    public sealed class IndicatorSeries
    {
        public IndicatorInstance Owner;
        public IndicatorDef Def;
        public IndicatorStyle Style;
        public string Column, Formula; // resolved column name and its formula
        public string Label;          // in-instance label composed by the chart view
        public IndicatorKind Kind;
        /// <summary>
        /// Position of this output within its instance.
        /// </summary>
        public int Index;
    }
}
