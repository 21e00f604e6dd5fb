/*
 * Draws a small WPF line chart of a number series, coloured by whether the series ends at or above
 * a reference level. The static Layout maps values into the element's box with a 2-pixel margin,
 * using either zero or the first value as the reference; OnRender calls it, draws a dotted line at
 * the reference, then the polyline and a dot on the last point. Every dependency property is
 * registered with AffectsRender, so assigning any of them schedules a redraw.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Media;

namespace CyleNia.TIProGUI.PriceAlertsV2 {
	/// <summary>
	/// Tiny, dependency-free sparkline.  Geometry is frozen, so re-renders are cheap.
	/// </summary>
	public sealed class PriceAlertSparkline : FrameworkElement {
		/// <summary>
		/// Changing the contents of the same list in place does not change the property value, so
		/// assign a new list to get a redraw.
		/// </summary>
		public static readonly DependencyProperty ValuesProperty = DependencyProperty.Register(
				nameof(Values), typeof(IReadOnlyList<double>), typeof(PriceAlertSparkline),
				new FrameworkPropertyMetadata(null, FrameworkPropertyMetadataOptions.AffectsRender));
		public static readonly DependencyProperty GainBrushProperty = DependencyProperty.Register(
				nameof(GainBrush), typeof(Brush), typeof(PriceAlertSparkline),
				new FrameworkPropertyMetadata(Brushes.Green, FrameworkPropertyMetadataOptions.AffectsRender));
		public static readonly DependencyProperty LossBrushProperty = DependencyProperty.Register(
				nameof(LossBrush), typeof(Brush), typeof(PriceAlertSparkline),
				new FrameworkPropertyMetadata(Brushes.Red, FrameworkPropertyMetadataOptions.AffectsRender));
		public static readonly DependencyProperty BaselineProperty = DependencyProperty.Register(
				nameof(Baseline), typeof(SparklineBaseline), typeof(PriceAlertSparkline),
				new FrameworkPropertyMetadata(SparklineBaseline.Zero, FrameworkPropertyMetadataOptions.AffectsRender));
		public static readonly DependencyProperty BaselineBrushProperty = DependencyProperty.Register(
				nameof(BaselineBrush), typeof(Brush), typeof(PriceAlertSparkline),
				new FrameworkPropertyMetadata(Brushes.Gray, FrameworkPropertyMetadataOptions.AffectsRender));

		/// <summary>Chronological series, e.g. normalized price history growth.</summary>
		public IReadOnlyList<double> Values {
			get => (IReadOnlyList<double>)GetValue ( ValuesProperty );
			set => SetValue ( ValuesProperty, value );
		}

		public Brush GainBrush {
			get => (Brush)GetValue ( GainBrushProperty );
			set => SetValue ( GainBrushProperty, value );
		}

		public Brush LossBrush {
			get => (Brush)GetValue ( LossBrushProperty );
			set => SetValue ( LossBrushProperty, value );
		}

		public Brush BaselineBrush {
			get => (Brush)GetValue ( BaselineBrushProperty );
			set => SetValue ( BaselineBrushProperty, value );
		}

		public SparklineBaseline Baseline {
			get => (SparklineBaseline)GetValue ( BaselineProperty );
			set => SetValue ( BaselineProperty, value );
		}

		/// <summary>
		/// With unlimited space on an axis (for example inside a StackPanel) it falls back to 100
		/// wide or 22 high; otherwise it takes everything offered.
		/// </summary>
		protected override Size MeasureOverride ( Size availableSize ) {
			return new Size (
					double.IsInfinity ( availableSize.Width ) ? 100 : availableSize.Width,
					double.IsInfinity ( availableSize.Height ) ? 22 : availableSize.Height );
		}

		/// <summary>Maps values onto points inside a width×height box (x left→right, y inverted).</summary>
		public static List<Point> Layout ( IReadOnlyList<double> values, double width, double height, out double zeroY ) {
			return Layout ( values, width, height, SparklineBaseline.Zero, out zeroY );
		}

		public static List<Point> Layout ( IReadOnlyList<double> values, double width, double height,
				SparklineBaseline baseline, out double baselineY ) {
			var points = new List<Point> ();
			// Set before the early return so the out value is always defined, even for an empty
			// series.
			baselineY = height / 2;
			if (values == null || values.Count == 0 || width <= 0 || height <= 0)
				return points;
			bool range = baseline == SparklineBaseline.Range;
			double reference = range ? values[0] : 0;
			// Zero mode widens the range to include 0 and Range mode to include the first value,
			// so the baseline always falls inside the box.
			double min = range ? Math.Min ( values.Min (), reference ) : Math.Min ( 0, values.Min () );
			double max = range ? Math.Max ( values.Max (), reference ) : Math.Max ( 0, values.Max () );
			double span = max - min;
			// A flat series such as {5,5} gives span 0; using 1 avoids dividing by zero and puts
			// every point at min, on the bottom edge.
			if (span <= 0)
				span = 1;
			// min maps to height-2 and max to 2. With height 22 and values {1,3,2} in Zero mode
			// (min 0, span 3), y is 14, 2 and 8, and the zero baseline sits at 20.
			Func<double, double> toY = v => height - 2 - (v - min) / span * (height - 4);
			baselineY = toY ( reference );
			// A single point is centred; otherwise x runs evenly from 2 to width-2, so width 100
			// with three points gives 2, 50 and 98.
			for (int i = 0; i < values.Count; i++)
				points.Add ( new Point (
						values.Count == 1 ? width / 2 : 2 + i * (width - 4) / (values.Count - 1),
						toY ( values[i] ) ) );
			return points;
		}

		protected override void OnRender ( DrawingContext dc ) {
			base.OnRender ( dc );
			double width = ActualWidth, height = ActualHeight;
			var series = Values;
			var baseline = Baseline;
			var points = Layout ( series, width, height, baseline, out double baselineY );
			if (points.Count == 0)
				return;
			var basePen = new Pen ( BaselineBrush ?? Brushes.Gray, 1 ) { DashStyle = DashStyles.Dot };
			// Rounding plus 0.5 centres the 1-pixel line on a pixel row so it draws sharp rather
			// than blurred across two rows.
			dc.DrawLine ( basePen, new Point ( 0, Math.Round ( baselineY ) + 0.5 ),
					new Point ( width, Math.Round ( baselineY ) + 0.5 ) );
			double last = series[series.Count - 1];
			// Ending exactly on the reference counts as a gain.
			Brush stroke = (baseline == SparklineBaseline.Range ? last >= series[0] : last >= 0)
					? GainBrush : LossBrush;
			stroke = stroke ?? Brushes.Gray;
			// One point cannot form a line, so only the dot is drawn.
			if (points.Count == 1) {
				dc.DrawEllipse ( stroke, null, points[0], 2.5, 2.5 );
				return;
			}
			var geo = new StreamGeometry ();
			using (var ctx = geo.Open ()) {
				ctx.BeginFigure ( points[0], false, false );
				ctx.PolyLineTo ( points.Skip ( 1 ).ToList (), true, true );
			}
			// Freezing makes the geometry read-only, so WPF does not need to track it for changes.
			geo.Freeze ();
			dc.DrawGeometry ( null, new Pen ( stroke, 1.5 ) {
						LineJoin = PenLineJoin.Round,
						StartLineCap = PenLineCap.Round,
						EndLineCap = PenLineCap.Round,
					}, geo );
			dc.DrawEllipse ( stroke, null, points[points.Count - 1], 2.5, 2.5 );
		}
	}
}
