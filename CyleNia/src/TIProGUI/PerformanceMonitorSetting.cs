namespace CyleNia.TIProGUI
{
    /// <summary>
    /// The server's limits for one performance measure (its Type): the warning and critical
    /// lines for the measure itself, for the number of grids and for the number of rows, and a
    /// page that explains them.
    /// </summary>
    public class PerformanceMonitorSetting
    {
        public string Type;
        public int WarningThreshold;
        public int CriticalThreshold;
        public int GridsWarningThreshold;
        public int GridsCriticalThreshold;
        public int RowsWarningThreshold;
        public int RowsCriticalThreshold;
        public string InfoURL;
    }
}
