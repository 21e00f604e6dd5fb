using System;
using System.Windows;

namespace CyleNia.TIProGUI.ChartV2
{
    // The host-facing state: what a window may ask of the chart, and what the chart hands back at
    // quote time without re-deriving from bars.
    public sealed partial class ChartCanvas
    {
        public bool ShowChangeLabel { get => _showChangeLabel; set { if (_showChangeLabel != value) { _showChangeLabel = value; RenderAll(); } } }

        // The band the change label owns above the plot.
        double ChangeBand => Math.Max(ShowChangeLabel ? (_compact ? 30 : 62) * Scale : 0, EarningsBand);

        /// <summary>The last candle's own rectangle, padded for the overlay's ring and dot.</summary>
        public Rect LastCandleBox
        {
            get
            {
                int count = _bars.Count;
                // Empty when the slot table doesn't yet cover all bars.
                if (count == 0 || _barSlots == null || _barSlots.Length < count) return Rect.Empty;
                double slot = _barSlots[count - 1];
                double x1 = _view.SlotToX(slot), x2 = _view.SlotToX(slot + 1);
                var bar = _bars[count - 1];
                bool followsCloses = ChartKinds.FollowsCloses(_candleStyle.Kind);
                double topY = _view.PriceToY(followsCloses ? bar.Close : bar.High);
                double bottomY = _view.PriceToY(followsCloses ? bar.Close : bar.Low);
                if (bottomY < topY) (topY, bottomY) = (bottomY, topY);
                // Line-type charts get more vertical padding, for the ring and dot around a single
                // close point.
                double v = followsCloses ? 6 : 3;
                var result = new Rect(x1 - 3, topY - v, Math.Max(4, x2 - x1) + 2 * 3, bottomY - topY + 2 * v);
                return result.Right < 0 || result.Left > _view.PlotWidth || result.Bottom < 0 || result.Top > _view.PlotHeight
                    ? Rect.Empty : result;
            }
        }

        // Slides a bubble left, off the last candle and - unless told otherwise - off the change label.
        Rect OffLastCandle(Rect bubble, bool offChangeLabel = true)
        {
            var result = bubble;
            // Runs two passes, because moving off the change label can land the bubble back on the
            // candle, or the reverse.
            for (int pass = 0; pass < 2; pass++)
            {
                var candle = LastCandleBox;
                if (!candle.IsEmpty && result.IntersectsWith(candle))
                    result = new Rect(Math.Max(2, candle.Left - result.Width - 2), result.Top, result.Width, result.Height);
                if (offChangeLabel && !_changePlanBox.IsEmpty && result.IntersectsWith(_changePlanBox))
                    result = new Rect(Math.Max(2, _changePlanBox.Left - result.Width - 6), result.Top, result.Width, result.Height);
            }
            return result;
        }

        public Rect ChangeLabelBox => _changeBox;

        public bool ShowVolume { get => _showVolume; set { if (_showVolume != value) { _showVolume = value; RenderAll(); } } }
        public int VolumeBarsDrawn { get; private set; }

        public bool ShowGrid { get => _showGrid; set { if (_showGrid != value) { _showGrid = value; RenderAll(); } } }
        public bool ShowCrosshair { get => _showCrosshair; set { if (_showCrosshair != value) { _showCrosshair = value; RenderOverlay(); } } }
    }
}
