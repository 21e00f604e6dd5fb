/*
 * Draws a series of numbers as one open line stretched to fill the element, with a one-pixel
 * margin, and tests whether the series ended above its start. Only a Stroke change asks for a
 * redraw by itself; setting Values does not.
 */
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Media;

namespace CyleNia.TIProGUI.OddsMakerV2
{
    /// <summary>
    /// A strategy's money curve, drawn small as a single line scaled to fit.
    ///
    /// Stroke is a `DependencyProperty` so the curve redraws when the brush
    /// handed to it changes.
    /// </summary>
    public sealed class OmSparkline : FrameworkElement
    {
        public static readonly DependencyProperty StrokeProperty =
            DependencyProperty.Register(nameof(Stroke), typeof(Brush), typeof(OmSparkline),
                new FrameworkPropertyMetadata(Brushes.Gray, FrameworkPropertyMetadataOptions.AffectsRender));

        public Brush Stroke
        {
            get => (Brush)GetValue(StrokeProperty);
            set => SetValue(StrokeProperty, value);
        }

        public IReadOnlyList<double> Values { get; set; }

        /// <summary>Whether the curve ended above where it started.</summary>
        public static bool EndedUp(IReadOnlyList<double> v)
        {
            // Needs at least two points, and a curve whose last point equals its first counts as
            // not up.
            return v != null && v.Count > 1 && v[v.Count - 1] > v[0];
        }

        protected override void OnRender(DrawingContext dc)
        {
            var v = Values;
            if (v == null || v.Count < 2 || ActualWidth <= 0 || ActualHeight <= 0) return;

            var lo = v.Min();
            var span = v.Max() - lo;
            // A flat curve has no span; using 1 avoids dividing by zero and lays the line along
            // the bottom edge.
            if (span <= 0) span = 1;

            var geometry = new StreamGeometry();
            using (var sg = geometry.Open())
            {
                for (var i = 0; i < v.Count; i++)
                {
                    // With width 102 and three points, x comes out at 1, 51 and 101.
                    var x = i * (ActualWidth - 2) / (v.Count - 1) + 1;
                    // Screen y grows downward, so the lowest value lands at height minus 1 and the
                    // highest at 1.
                    var y = 1 + (ActualHeight - 2) * (1 - (v[i] - lo) / span);
                    var pt = new Point(x, y);
                    // The figure is neither filled nor closed, so only the line shows.
                    if (i == 0) sg.BeginFigure(pt, false, false);
                    else sg.LineTo(pt, true, true);
                }
            }
            geometry.Freeze();
            dc.DrawGeometry(null, new Pen(Stroke, 1.6) { LineJoin = PenLineJoin.Round }, geometry);
        }
    }
}
