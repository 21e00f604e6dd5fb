
namespace CyleNia.TIProGUI
{
    /// <summary>
    /// What every chart shares: the annotations and the drawing tools the user drew.
    /// </summary>
    public static partial class GuiEnvironment
    {
        private static ChartAnnotationCache _chartAnnotationCache;
        private static BrowserChartDrawingToolsCache _browserChartDrawingToolsCache;

        /// <summary>Made when first used, so that loading GuiEnvironment builds nothing else.</summary>
        public static ChartAnnotationCache ChartAnnotationCache
        {
            get { return _chartAnnotationCache ?? (_chartAnnotationCache = new ChartAnnotationCache()); }
        }

        public static BrowserChartDrawingToolsCache BrowserChartDrawingToolsCache
        {
            get { return _browserChartDrawingToolsCache ?? (_browserChartDrawingToolsCache = new BrowserChartDrawingToolsCache()); }
        }
    }
}
