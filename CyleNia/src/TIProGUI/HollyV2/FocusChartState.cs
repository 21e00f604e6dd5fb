namespace CyleNia.TIProGUI.HollyV2
{
    /// <summary>
    /// The focus chart's saved choices: the pinned symbol, the bar size (null: chosen from the
    /// signal), the zoom step and the overlays (value area and its kinds, trend line, VWAP,
    /// pre- and post-market).
    /// </summary>
    public sealed class FocusChartState
    {
        public string Symbol;
        public bool Pinned;
        public string Size;
        public int ZoomIndex;
        public bool ShowValueArea;
        public bool ValueAreaByTime;
        public bool ValueAreaSession;
        public bool ShowRegression;
        public bool ShowVwap;
        public bool ShowPremarket;
        public bool ShowPostmarket;
    }
}
