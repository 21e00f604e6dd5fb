// Stand-in for the enumerations of System.Windows.Forms.DataVisualization.Charting (not served under Mono):
// only the values the program names, plus the default a property starts from.
using System;

namespace System.Windows.Forms.DataVisualization.Charting
{
    /// <summary>
    /// Members are numbered from zero in this order, so their values differ from the library's,
    /// where Line is 3 and Column 10.
    /// </summary>
    public enum SeriesChartType
    {
        Point,
        Line,
        Column,
        StackedBar100,
        StackedColumn100,
        Area,
        RangeColumn,
        Stock,
        Candlestick
    }

    public enum ChartDashStyle
    {
        Dash,
        Dot,
        Solid
    }

    public enum AxisName
    {
        X,
        Y,
        X2,
        Y2
    }

    public enum AxisType
    {
        Primary,
        Secondary
    }

    public enum AxisEnabled
    {
        Auto,
        True,
        False
    }

    public enum ArrowStyle
    {
        Simple,
        DoubleArrow
    }

    [Flags]
    public enum AreaAlignmentOrientations
    {
        None = 0,
        Horizontal = 2
    }

    public enum ChartImageWrapMode
    {
        Scaled
    }

    public enum ChartValueType
    {
        Auto,
        Double,
        DateTime,
        Time
    }

    public enum Docking
    {
        Bottom
    }

    public enum GradientStyle
    {
        None,
        TopBottom
    }

    public enum IntervalAutoMode
    {
        FixedCount,
        VariableCount
    }

    [Flags]
    public enum LabelAutoFitStyles
    {
        None = 0,
        IncreaseFont = 1,
        DecreaseFont = 2,
        WordWrap = 4,
        LabelsAngleStep30 = 8
    }

    public enum LabelMarkStyle
    {
        None
    }
}
