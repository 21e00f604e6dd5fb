using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms.DataVisualization.Charting;
using System.Drawing;

namespace CyleNia.TIProGUI.CBT
{
	/// <summary>
	/// Show where the min and max are in a MS Chart.
	/// </summary>
	public class MinMaxSummary
	{
		#region Interface
		/// <summary>
		/// Construct a new MinMaxSummary.  This can then be used to show one particular
		/// ChartArea on one particular chart.
		/// </summary>
		/// <param name="chart"></param>
		/// <param name="chartArea"></param>
		public MinMaxSummary (Chart chart, ChartArea chartArea = null)
		{
			// Without a chart area, the first one is used. X starts at the point count of the
			// first series so the marks sit just past the existing data. With no series, X stays 0
			// and no placeholder series is added.
			Chart = chart;
			if (null == chartArea)
				ChartArea = chart.ChartAreas [0];
			else
				ChartArea = chartArea;
			if (chart.Series.Count > 0)
				X = chart.Series [0].Points.Count;
		}

		public Chart Chart { get; private set; }

		public ChartArea ChartArea { get; private set; }

		private int _x;

		/// <summary>
		/// Where on the X axis to draw our annotations.  AnchorX is set to this
		/// value plus one.  That way the left size of the min/max bar will be on
		/// the very right of the x-axis.  Only the very last spot on the far x-axis
		/// will be visible.
		/// </summary>
		public int X
		{
			get
			{
				return _x;
			}
			set
			{
				// The placeholder holds value + 1 empty points, indices 0 to value, in the same
				// chart area. Empty points take x positions without drawing. For example, X = 50
				// adds 51 points and the marks anchor at 51.
				_x = value;
				if (null == _placeHolder)
				{
					_placeHolder = new Series();
					Chart.Series.Add(_placeHolder);
					_placeHolder.ChartArea = ChartArea.Name;
				}
				else
				{
					// Cleared so that repeated sets do not pile up points.
					_placeHolder.Points.Clear();
				}
				for (int i = 0; i <= value; i++)
				{
					DataPoint dp = new DataPoint();
					dp.IsEmpty = true;
					_placeHolder.Points.Add(dp);
				}
			}
		}

		/// <summary>
		/// Draw the blue vertical line at this y value.  This should be the same
		/// coordinate system as our Y axis.  Leave MinValue and MaxValue empty if
		/// either one is inapplicable.
		/// </summary>
		public double? MinValue { get; set; }

		/// <summary>
		/// Draw the blue vertical line at this y value.  This should be the same
		/// coordinate system as our Y axis.  Leave MinValue and MaxValue empty if
		/// either one is inapplicable.
		/// </summary>
		public double? MaxValue { get; set; }

		private List<Annotation> _annotations = new List<Annotation>();

		/// <summary>
		/// Call this before every frame to render everything we want on the
		/// system.  We'll remove any work leftover from the old frame, and
		/// regenerate only what is needed for this frame.
		/// </summary>
		public void Update()
		{
			// Removes the previous frame's annotations first so they never accumulate.
			Hide();
			var yAxis = ChartArea.AxisY;
			// With no bounds, one neutral double arrow spans the whole y axis.
			if (!MinValue.HasValue && !MaxValue.HasValue)
			{
				ArrowAnnotation f = new ArrowAnnotation();
				f.AnchorY = yAxis.Minimum;
				f.ArrowStyle = ArrowStyle.DoubleArrow;
				f.AnchorAlignment = ContentAlignment.TopCenter;
				f.BackColor = NEUTRAL_COLOR;
				f.LineWidth = 0;
				f.Height = yAxis.Maximum - yAxis.Minimum;
				f.Width = 0;
				CommonInit(f);
				return;
			}

			if (!MinValue.HasValue)
			{
				DrawMax();
				return;
			}
			if (!MaxValue.HasValue)
			{
				DrawMin();
				return;
			}
			if (MinValue.Value == MaxValue.Value)
			{
				var horizontalLine = new HorizontalLineAnnotation();
				horizontalLine.AnchorY = MinValue.Value;
				horizontalLine.AnchorAlignment = ContentAlignment.MiddleCenter;
				horizontalLine.LineColor = NEUTRAL_COLOR;
				horizontalLine.LineWidth = 3;
				horizontalLine.Width = 0.7;
				CommonInit(horizontalLine);
				return;
			}
			// When min exceeds max, control falls through to draw both one-sided marks: an arrow
			// up from the bottom to max and one down from the top to min.
			if (MinValue.Value < MaxValue.Value)
			{
				// Draw vertical from min to max.
				var verticalLine = new VerticalLineAnnotation();
				// Clamped so the bar stays on the visible axis. For example, an axis of 0 to 100
				// with min -20 and max 150 gives a bar from 0 to 100.
				double top = Math.Min(yAxis.Maximum, MaxValue.Value);
				double bottom = Math.Max(yAxis.Minimum, MinValue.Value);
				verticalLine.AnchorY = top;
				verticalLine.AnchorAlignment = ContentAlignment.BottomCenter;
				verticalLine.LineColor = NEUTRAL_COLOR;
				verticalLine.LineWidth = 10;
				verticalLine.Height = top - bottom;
				CommonInit(verticalLine);
				// Mark both ends of the range.
				var minLine = new HorizontalLineAnnotation();
				minLine.AnchorY = MinValue.Value;
				minLine.LineColor = MIN_COLOR;
				minLine.LineWidth = 3;
				minLine.Width = 0.7;
				minLine.AnchorAlignment = ContentAlignment.MiddleCenter;
				CommonInit(minLine);
				var maxLine = new HorizontalLineAnnotation();
				maxLine.AnchorY = MaxValue.Value;
				maxLine.LineColor = MAX_COLOR;
				maxLine.LineWidth = 3;
				maxLine.Width = 0.7;
				maxLine.AnchorAlignment = ContentAlignment.MiddleCenter;
				CommonInit(maxLine);
				return;
			}
			DrawMin();
			DrawMax();
		}

		/// <summary>
		/// Remove all visible annotations.
		/// </summary>
		public void Hide()
		{
			// Each annotation is taken off the chart before it is disposed. The list is cleared so
			// the next Hide does not touch them again.
			foreach (var annotation in _annotations)
			{
				Chart.Annotations.Remove(annotation);
				annotation.Dispose();
			}
			_annotations.Clear();
		}
		#endregion

		private void CommonInit(Annotation annotation)
		{
			annotation.AnchorX = _x + 1;
			// Sizes are in axis units, which is why the heights here are differences of y values.
			annotation.IsSizeAlwaysRelative = false;
			annotation.AxisX = ChartArea.AxisX;
			annotation.AxisY = ChartArea.AxisY;
			annotation.SmartLabelStyle = SMART_LABEL_STYLE;
			_annotations.Add(annotation);
			Chart.Annotations.Add(annotation);
		}

		private void DrawMax()
		{
			var yAxis = ChartArea.AxisY;
			double value = MaxValue.Value;
			// The horizontal tick appears only when max is on the visible axis. The arrow needs
			// max at or above the axis minimum, so a max below the axis draws nothing.
			if (value >= yAxis.Minimum && value <= yAxis.Maximum)
			{
				// Draw horizontal at the max.
				var horizontalLine = new HorizontalLineAnnotation();
				horizontalLine.AnchorY = value;
				horizontalLine.LineColor = MAX_COLOR;
				horizontalLine.LineWidth = 3;
				horizontalLine.Width = 0.7;
				horizontalLine.AnchorAlignment = ContentAlignment.MiddleCenter;
				CommonInit(horizontalLine);
			}
			if (value >= yAxis.Minimum)
			{
				// Draw vertical from bottom of axis to the max.
				double top = Math.Min(yAxis.Maximum, value);
				var verticalLine = new ArrowAnnotation();
				verticalLine.AnchorY = top;
				verticalLine.BackColor = MAX_COLOR; // ArrowAnnotation ignores ForeColor.
				verticalLine.LineWidth = 0;
				verticalLine.Height = top - yAxis.Minimum;
				verticalLine.Width = 0;
				verticalLine.AnchorAlignment = ContentAlignment.BottomCenter;
				CommonInit(verticalLine);
			}
		}

		private void DrawMin()
		{
			var yAxis = ChartArea.AxisY;
			double value = MinValue.Value;
			if (value >= yAxis.Minimum && value <= yAxis.Maximum)
			{
				var horizontalLine = new HorizontalLineAnnotation();
				horizontalLine.AnchorY = value;
				horizontalLine.LineColor = MIN_COLOR;
				horizontalLine.LineWidth = 3;
				horizontalLine.Width = 0.7;
				horizontalLine.AnchorAlignment = ContentAlignment.MiddleCenter;
				CommonInit(horizontalLine);
			}
			// A min above the axis draws nothing. The arrow starts at the axis top with a zero or
			// negative height reaching down to the min. For example, an axis of 0 to 100 with min
			// 30 gives Y 100 and Height -70.
			if (value <= yAxis.Maximum)
			{
				// Draw vertical line down from top.
				double bottom = Math.Max(yAxis.Minimum, value);
				var verticalLine = new ArrowAnnotation();
				verticalLine.Y = yAxis.Maximum;
				verticalLine.BackColor = MIN_COLOR; // ArrowAnnotation ignores ForeColor.
				verticalLine.LineWidth = 0;
				verticalLine.Height = bottom - yAxis.Maximum;
				verticalLine.Width = 0;
				verticalLine.AnchorAlignment = ContentAlignment.TopCenter;
				CommonInit(verticalLine);
			}
		}

		private Series _placeHolder;

		private static readonly Color MIN_COLOR = Color.FromArgb(0, 192, 192);
		private static readonly Color MAX_COLOR = Color.FromArgb(158, 0, 192);
		private static readonly Color NEUTRAL_COLOR = Color.FromArgb(79, 96, 192);
		private static readonly AnnotationSmartLabelStyle SMART_LABEL_STYLE = new AnnotationSmartLabelStyle()
		{
			IsMarkerOverlappingAllowed = true
		};
	}
}
