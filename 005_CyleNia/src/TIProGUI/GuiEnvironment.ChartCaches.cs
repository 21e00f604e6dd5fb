
namespace CyleNia.TIProGUI
{
    /// <summary>
    /// What every chart shares: the annotations and the drawing tools the user drew.
    /// </summary>
    public static partial class GuiEnvironment
    {
        public static ChartAnnotationCache ChartAnnotationCache = new ChartAnnotationCache();
        public static BrowserChartDrawingToolsCache BrowserChartDrawingToolsCache = new BrowserChartDrawingToolsCache();
    }
}
