using System.Windows;

namespace CyleNia.TIProGUI.ChartV2
{
    // Which plane the price pane is drawn on - flat or tilted - and the mapping onto it.
    public sealed partial class ChartCanvas
    {
        public bool Is3D => !_plane.IsFlat;

        /// <summary>A layout-space point, onto the plane the price pane is drawn on.</summary>
        public Point PlotToScreen(double x, double y) => _plane.Map(x, y);

        public Point ScreenToPlot(double x, double y) => _plane.Unmap(x, y);

        public int PaneUnder(Point screen) => PaneAt(screen);

        bool Wants3D => _candleStyle.Chart3D && !_compact && !_aiOnlyView;

        void UpdatePlane()
        {
            // 3D also requires a plot at least the minimum size; otherwise it falls back to flat.
            bool on = Wants3D && _view.PlotWidth >= Min3DPlotWidth && _view.PlotHeight >= Min3DPlotHeight;
            // The board spans the taller of the plot height and the total height, so sub-panes map
            // consistently.
            _plane = on ? Plane3D.Kite(_view.PlotWidth, System.Math.Max(_view.PlotHeight, _totalHeight))
                        : Plane3D.Flat;
        }
    }
}
