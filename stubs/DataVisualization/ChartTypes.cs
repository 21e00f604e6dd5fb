// Stand-in for the namespace System.Windows.Forms.DataVisualization.Charting.ChartTypes: the chart window's
// files import it (using) and use none of its types, so it holds only what makes the namespace exist.
namespace System.Windows.Forms.DataVisualization.Charting.ChartTypes
{
    internal static class NamespaceHolder
    {
    }
}
