using System;
using System.Collections.Generic;
using System.Windows;

namespace CyleNia.TIProGUI.ChartV2
{
    // The tickers that ride the price axis. ChartCanvas owns the drawing and the drag gesture;
    // the host owns the values and the meaning.
    public sealed partial class ChartCanvas
    {
        /// <summary>A marker was moved to a new price.</summary>
        public event Action<PriceMarker, double> MarkerMoved;

        /// <summary>A marker was clicked in place.</summary>
        public event Action<PriceMarker> MarkerActivated;

        /// <summary>A right-click landed; the host decides what - if anything - to show.</summary>
        public event Action<ChartContextMenuArgs> ContextMenuRequested;

        public IList<PriceMarker> Markers => _markers;

        public void SetMarkers(IList<PriceMarker> markers)
        {
            _markers = markers ?? new List<PriceMarker>();
            _movedMarkers.Clear();
            // A hovered marker that is absent from the new list is dropped, so hover never points
            // at a stale object.
            if (_hoverMarker != null && !_markers.Contains(_hoverMarker)) _hoverMarker = null;
            RenderPriceAxis();
            RenderDrawings();
        }

        double MarkerPrice(PriceMarker marker)
        {
            if (_dragMarker != null && ReferenceEquals(marker, _dragMarker)) return _dragMarkerPrice;
            // During a drag the live price wins; next comes a price moved by id since the last
            // SetMarkers, and then the marker's own price.
            return marker.Id != null && _movedMarkers.TryGetValue(marker.Id, out var price) ? price : marker.Price;
        }

        // A marker outside the drawable band is off the ruler - not drawn, not answering a grab.
        bool MarkerShown(PriceMarker marker)
        {
            double y = _view.PriceToY(MarkerPrice(marker));
            // The visible band runs from the change label's band down to 2 units below the plot
            // floor.
            return y >= ChangeBand - 0.5 && y <= _view.PlotHeight + 2;
        }

        /// <summary>The nearest marker shown within 6dp of y; markers off the ruler never grab the pointer.</summary>
        PriceMarker FindMarker(double y)
        {
            PriceMarker result = null;
            // The small epsilon keeps exactly 6 units in range; with <=, a later marker at an
            // equal distance wins.
            double best = 6 + 1e-9;
            foreach (var marker in _markers)
            {
                if (!MarkerShown(marker)) continue;
                double d = Math.Abs(_view.PriceToY(MarkerPrice(marker)) - y);
                if (d <= best) { result = marker; best = d; }
            }
            return result;
        }

    }
}
