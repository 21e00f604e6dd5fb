/*
 * Fits the axes of a stock chart form and draws its own grid and price labels in place of the
 * built-in grid. SetMarginSettings first derives the right margin in bars and the top and bottom
 * padding ratios from config, or from pixel sizes of the earnings and loss/profit markers.
 * SetChartMaxAndMin then uses those values to set the price, volume and X bounds and to fit each
 * secondary pane. SetGridLines removes the horizontal lines it drew before and adds new dashed
 * lines with custom labels, as percentages from an anchor price in comparison mode.
 * ArrangeYAxisLabels moves right-axis labels apart so that none overlaps another.
 */
#region Using directives

using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Globalization;
using System.Linq;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using System.Windows.Forms.DataVisualization.Charting;
using CyleNia.MiscSupport;
using CyleNia.ZenbeLio;
using CyleNia.TIProGUI;
using CyleNia.TIProSpeechManager;
using CyleNia.XML;

#endregion

namespace CyleNia.TIProGUI
{
    public partial class Charts : Form, IAcceptSymbolLinking, ISaveLayout, ISnapToGrid, IDemoMode, ICultureListener, IFont, IAccountStatusChanged, TopListRequest.Listener, IHandlesAIData, IContextMenuStrip, ISymbolLinkingChannel
    {
        #region Methods

        /// <summary>
        /// Computes Min and Max for chart axes and sets them after adding custom annotations for
        /// take-profit stop-loss, if present.
	    /// Also considering attentions for min max setting.
        /// </summary>
        private void SetChartMaxAndMin(double low, double high)
        {
            // Any exception is swallowed and the string built from it is discarded, so a failure
            // partway through leaves the bounds set up to that step. For example, Max on an empty
            // volume series throws here.
            try
            {
                // Without price points there are no X bounds to take, so nothing is changed.
                if (_priceSeries == null || _priceSeries.Points == null || _priceSeries.Points.Count == 0)
                    return;

               
                double topPaddingRatio = _topPaddingRangeRatio;
                // ChartYAxisRange supplies the first padded bounds from the price low and high.
                // The loop below only widens them.
                ChartYAxisRange ChartYAxisRange = new ChartYAxisRange(low, high, topPaddingRatio, _bottomPaddingRangeRatio);
                double range = ChartYAxisRange.Range;
                double chartMin = ChartYAxisRange.ChartMin;
                double chartMax = ChartYAxisRange.ChartMax;

                // Annotations on the price axis that ConsiderForMinMax accepts can stretch the
                // bounds, so that lines such as take-profit or stop-loss stay in view. ToList
                // takes a snapshot, so the collection can be read without being enumerated live.
                foreach (var element in chart1.Annotations.ToList())
                {
                    if (ConsiderForMinMax(element))
                    {
                        if (element.AxisY == _chartArea.AxisY2)
                        {
                            // A NaN AnchorY means the annotation is placed by its own Y, so that
                            // value is used instead.
                            double value = double.IsNaN(element.AnchorY) ? element.Y : element.AnchorY;
                            // For example, with low 90, high 100, top ratio 0.05 and an annotation
                            // at 110: high becomes 110, range becomes 20 and chartMax becomes 111.
                            // chartMin keeps its earlier value, because it is recomputed only in
                            // the branch below.
                            if (value > high)
                            {
                                high = value;
                                range = high - low;
                                chartMax = value + range * topPaddingRatio;
                            }

                            if (value < low)
                            {
                                low = value;
                                range = high - low;
                                // The lower bound is clamped at 0, so padding never pushes the
                                // price axis negative.
                                chartMin = Math.Max(value - range * _bottomPaddingRangeRatio, 0);
                            }
                        }
                    }
                }

                _chartArea.AxisY2.SetBoundsOrAuto(chartMin, chartMax);
                double maxVolume = Math.Max(
                    _volumeSeries.Points.Max(x => x.YValues[0]),
                    _volumeAvgSeries.Points.Max(x => x.YValues[0]));
                // Setting the volume maximum to five times the largest bar keeps the volume
                // columns in the lower fifth of the area. The floor of 1 gives a nonzero span when
                // all volumes are 0.
                _chartArea.AxisY.SetBoundsOrAuto(0, Math.Max(maxVolume * 5, 1));
                // One bar of space comes before the first point. After the last point come one bar
                // plus _numberOfRightMarginBars, which SetMarginSettings must have set beforehand.
                _chartArea.AxisX.SetBoundsOrAuto(
                    _priceSeries.Points.First().XValue - 1,
                    _priceSeries.Points.Last().XValue + 1 + _numberOfRightMarginBars);
                // Every pane copies the main X bounds, so bars in stacked panes line up
                // vertically.
                foreach (var chartAreaItem in chart1.ChartAreas.ToList())
                {
                    chartAreaItem.AxisX.SetBoundsOrAuto(_chartArea.AxisX.Minimum, _chartArea.AxisX.Maximum);
                }

                // For each chart area name: seenValidValue stays true only if every series in that
                // area is a Column chart, and seenOtherValues becomes true once any series there
                // has a non-NaN first Y value. The two maps hold the largest and smallest such
                // value.
                Dictionary<string, bool> seenValidValue = new Dictionary<string, bool>();
                Dictionary<string, bool> seenOtherValues = new Dictionary<string, bool>();
                Dictionary<string, double> maxMapByChartArea = new Dictionary<string, double>();
                Dictionary<string, double> minMapByChartArea = new Dictionary<string, double>();

                foreach (var series in chart1.Series)
                {
                    if (!seenValidValue.ContainsKey(series.ChartArea))
                        seenValidValue.Add(series.ChartArea, true);
                    if (!seenOtherValues.ContainsKey(series.ChartArea))
                        seenOtherValues.Add(series.ChartArea, false);
                    var isOtherSeries = true;
                    // A single non-column series clears the all-columns flag for its whole area.
                    if (series.ChartType != SeriesChartType.Column)
                        seenValidValue[series.ChartArea] = false;
                    foreach (var point in series.Points)
                    {
                        if (!double.IsNaN(point.YValues[0]))
                        {
                            if (isOtherSeries)
                                isOtherSeries = false;
                            if (!maxMapByChartArea.ContainsKey(series.ChartArea) ||
                                point.YValues[0] > maxMapByChartArea[series.ChartArea])
                                maxMapByChartArea[series.ChartArea] = point.YValues[0];
                            if (!minMapByChartArea.ContainsKey(series.ChartArea) ||
                                point.YValues[0] < minMapByChartArea[series.ChartArea])
                                minMapByChartArea[series.ChartArea] = point.YValues[0];
                        }
                    }

                    if (!isOtherSeries)
                        seenOtherValues[series.ChartArea] = true;
                }

                // The main price area is skipped, because its bounds were set above.
                foreach (var chartAreaName in seenOtherValues.Keys)
                {
                    List<ChartArea> chartAreas = chart1.ChartAreas.Where(x => x.Name == chartAreaName).ToList();
                    if (chartAreas.Count > 0)
                    {
                        var chartArea = chartAreas[0];
                        if (chartArea != _chartArea)
                        {
                            // A pane with no real values gets a fixed 0 to 1 axis, so it still has
                            // valid bounds.
                            if (!seenOtherValues[chartAreaName])
                            {
                                chartArea.AxisY2.Minimum = 0;
                                chartArea.AxisY2.Maximum = 1;
                                chartArea.AxisY2.Interval = 1;
                            }
                            else if (maxMapByChartArea.ContainsKey(chartAreaName) &&
                                     minMapByChartArea.ContainsKey(chartAreaName))
                            {
                                // Both ends are padded by the bottom ratio. For example, values
                                // from 2 to 6 with ratio 0.05 give a spread of 4 and bounds of 1.8
                                // to 6.2, and an area of columns only starts at 0 instead.
                                double spread = maxMapByChartArea[chartAreaName] - minMapByChartArea[chartAreaName];
                                double newMaximum = maxMapByChartArea[chartAreaName] +
                                                    spread * _bottomPaddingRangeRatio;
                                double newMinimum = minMapByChartArea[chartAreaName] - spread * _bottomPaddingRangeRatio;
                                if (seenValidValue.ContainsKey(chartAreaName) && seenValidValue[chartAreaName])
                                {
                                    newMinimum = 0;
                                }

                                // A flat series would give equal bounds, so the span is forced to
                                // 1.
                                if (newMaximum - newMinimum == 0)
                                {
                                    newMaximum = newMinimum + 1;
                                }

                                chartArea.AxisY2.SetBoundsOrAuto(newMinimum, newMaximum);
                                chartArea.AxisY2.Interval = 1;
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                ex.ToString();
            }
        }

        private bool _isEarningDatePresent
        {
            get
            {
                // True when a price point, cast to TIDataPoint, starts on the calendar day of the
                // past earnings date. Time of day is ignored.
                return _priceSeries != null && _priceSeries.Points != null && _priceSeries.Points.Any() &&
                       _pastEarningsDate.HasValue && _pastEarningsDate != null && _priceSeries.Points.Any(point => ((TIDataPoint)point).Start.Date == _pastEarningsDate.Value.Date); 
             }
        }

        /// <summary>
        /// setting right margin and bottom compensation according tp chart type
        /// </summary>
        private void SetMarginSettings()
        {
            // In PrimitiveMode no bars are reserved on the right, and the top padding keeps
            // whatever value it already had.
            if (PrimitiveMode)
            {
                _numberOfRightMarginBars = 0;
                _bottomPaddingRangeRatio = XmlHelper.Property(XmlHelper.Node(GuiEnvironment.AppConfig, "CHARTS"), "BOTTOM_PADDING_RANGE_RATIO", GetBottomPaddingRatio());
            }
            else
            {
                // The default arguments are computed before XmlHelper.Property runs, so
                // GetRightMarginPercent and GetBottomPaddingRatio are evaluated even when the
                // config supplies a value.
                var rightMarginPercent= XmlHelper.Property(XmlHelper.Node(GuiEnvironment.AppConfig, "CHARTS"), "RIGHT_MARGIN_BARS_PERCENT", GetRightMarginPercent());
                // Without points, the percent truncated to an int serves as a bar count.
                _numberOfRightMarginBars = (int)rightMarginPercent;
                if (_priceSeries.HasPoints())
                {
                    // With points, the percent is applied to the bar count and rounded up to at
                    // least one bar. For example, 200 points at 5% give 10 bars, and 10 points at
                    // 5% give ceil(0.5) = 1.
                    var rightMarginPointsCount = Math.Ceiling(_priceSeries.Points.Count * (rightMarginPercent / 100));
                    _numberOfRightMarginBars = Math.Max((int) rightMarginPointsCount, 1);
                }
                _topPaddingRangeRatio = XmlHelper.Property(XmlHelper.Node(GuiEnvironment.AppConfig, "CHARTS"), "TOP_PADDING_RANGE_RATIO", 0.05);
                _bottomPaddingRangeRatio = XmlHelper.Property(XmlHelper.Node(GuiEnvironment.AppConfig, "CHARTS"), "BOTTOM_PADDING_RANGE_RATIO", GetBottomPaddingRatio());
            }
        }

        private double GetRightMarginPercent()
        {
            // A default of 5% is used when there are no points or the X bounds are not yet set,
            // since the pixel conversion below needs real bounds.
            var rightMarginPercent = 5d;
            if (_priceSeries.Points == null || !_priceSeries.Points.Any() || 
                double.IsNaN(_chartArea.AxisX.Maximum) || double.IsNaN(_chartArea.AxisX.Minimum))
            {
                return rightMarginPercent;
            }
            // Moves _lossProfitZonePixelWidth pixels left from the right edge of the axis,
            // clamping at pixel 0, then turns that position back into an X value.
            double maximumXValueInPixels = _chartArea.AxisX.ValueToPixelPosition(_chartArea.AxisX.Maximum) - _lossProfitZonePixelWidth;
            maximumXValueInPixels = maximumXValueInPixels < 0 ? 0 : maximumXValueInPixels;

            double maximumXValueBasedAccordingLossPoint = _chartArea.AxisX.PixelPositionToValue(maximumXValueInPixels);
            // The zone's width in axis units is expressed as a percent of the visible span. For
            // example, with an axis of 0 to 100 drawn over 500 pixels, a 50 pixel zone is 10
            // units, which gives 10%.
            rightMarginPercent = ((_chartArea.AxisX.Maximum - maximumXValueBasedAccordingLossPoint) * 100) /
                                 (_chartArea.AxisX.Maximum - _chartArea.AxisX.Minimum);
            return rightMarginPercent;
        }

        private double GetBottomPaddingRatio()
        {
            // A default of 0.05 is used when there are no points or the price axis bounds are NaN.
            var bottomPaddingRatio = 0.05;

            if (_priceSeries.Points == null || !_priceSeries.Points.Any() ||
                double.IsNaN(_chartArea.AxisY2.Maximum) || double.IsNaN(_chartArea.AxisY2.Minimum))
            {
                return bottomPaddingRatio;
            }

            // Extra room is reserved only when an earnings marker is shown or a bar falls on the
            // past earnings date.
            if ((_earningsAnnotation != null && chart1.Annotations.Contains(_earningsAnnotation) ||
                 _isEarningDatePresent))
            {
                // Pixel Y grows downward, so subtracting the marker height moves up from the axis
                // minimum. Converting back gives the marker height in price units.
                double minimumYValueInPixels = _chartArea.AxisY2.ValueToPixelPosition(_chartArea.AxisY2.Minimum) - _pastEarningsAnnotationPixelHeight;
                var anchorToMinimumYValueDifference = _chartArea.AxisY2.PixelPositionToValue(minimumYValueInPixels) - _chartArea.AxisY2.Minimum;
                var yAxisDifferenceOfMinimumAndMaximum = _chartArea.AxisY2.Maximum - _chartArea.AxisY2.Minimum;
                // That height is taken as a share of the axis span, but never less than 0.05. For
                // example, an axis of 0 to 100 over 400 pixels with a 40 pixel marker gives 0.1.
                bottomPaddingRatio = Math.Max((anchorToMinimumYValueDifference / yAxisDifferenceOfMinimumAndMaximum), bottomPaddingRatio);
            }

            return bottomPaddingRatio;
        }

        private void SetYAxisLabelArrangeability()
        {
            // A non-arrangeable label is placed first as a fixed obstacle in ArrangeYAxisLabels
            // and is never moved by PlaceYAxisAnnotation.
            _lastPriceAnnotation.Arrangeable = false;
        }

        private void ArrangeYAxisLabels()
        {
            // Nothing is rearranged while the form is minimized.
            if (WindowState == FormWindowState.Minimized)
            {
                return;
            }
            // Labels are placed from the highest preferred value downward, so higher labels keep
            // their spots and later ones move around them.
            List<YAxisLabelAnnotation> arrangeableAnnotations = chart1.Annotations.ToList().OfType<YAxisLabelAnnotation>()
                .Where(x => x.Arrangeable).OrderByDescending(x => x.PreferredYValue).ToList();
            List<YAxisLabelAnnotation> placedAnnotations = new List<YAxisLabelAnnotation>();
            var notArrangeableAnnotations =
                chart1.Annotations.ToList().OfType<YAxisLabelAnnotation>().Where(x => !x.Arrangeable)
                    .OrderByDescending(x => x.PreferredYValue).ToList();
            foreach (var notArrangeableAnnotation in notArrangeableAnnotations)
            {
                placedAnnotations.Add(notArrangeableAnnotation);
            }
            foreach (var annotation in arrangeableAnnotations)
            {
                PlaceYAxisAnnotation(annotation, placedAnnotations);

                // Only labels whose Name contains "annotation" become obstacles for the labels
                // placed after them. Other labels are positioned but do not block later ones.
                if (annotation.Name.Contains("annotation"))
                {
                    placedAnnotations.Add(annotation);
                }
            }
        }

        private void PlaceYAxisAnnotation(YAxisLabelAnnotation annotation, List<YAxisLabelAnnotation> placedAnnotations)
        {
            double axisDistance = GetAxisDistance(1.0, annotation.AxisY); //One tick distance - height of free axis one pixel
            // A gap of zero axis units could not separate labels, so the label stays where it is.
            if (axisDistance == 0)
            {
                return;
            }
            // The label is first tested at its preferred value. Its span runs from PreferredYValue
            // up to PreferredYValue + Height.
            double topEdge = annotation.PreferredYValue + annotation.Height;
            double bottomEdge = annotation.PreferredYValue;
            Annotation overlappingAnnotation = OverlapsWithAnyAnnotation(topEdge, bottomEdge, placedAnnotations);
            
            // The label is moved repeatedly until it clears every placed label. Each move can land
            // it on another placed label, which is then tested in turn. A label whose Y is NaN is
            // not moved.
            while (overlappingAnnotation != null && !double.IsNaN(annotation.Y))
            {
                // A label whose bottom is at or below the obstacle's bottom moves beneath it, one
                // axisDistance under. Otherwise it moves above the obstacle's top by the same gap.
                if (bottomEdge <= overlappingAnnotation.Y)
                {
                    topEdge = overlappingAnnotation.Y - axisDistance;
                    bottomEdge = topEdge - annotation.Height;
                }
                else if (bottomEdge > overlappingAnnotation.Y)
                {
                    bottomEdge = overlappingAnnotation.Y + overlappingAnnotation.Height + axisDistance;
                    topEdge = bottomEdge + annotation.Height;
                }
                
                overlappingAnnotation = OverlapsWithAnyAnnotation(topEdge, bottomEdge, placedAnnotations);
            }
            // Only Y is written. PreferredYValue is left unchanged, so the next arrangement starts
            // again from the preferred spot.
            annotation.Y = bottomEdge;
        }

        private Annotation OverlapsWithAnyAnnotation(double topEdge, double bottomEdge,
            List<YAxisLabelAnnotation> placedAnnotations)
        {
            // The search iterates a copy of the list and returns the first placed label that
            // overlaps, in list order, or null if none does.
            var placedAnnotationList = placedAnnotations.ToList();
            foreach (var overlappingCandidate in placedAnnotationList)
            {
                if (OverlapsWithAnnotation(topEdge, bottomEdge, overlappingCandidate))
                {
                    return overlappingCandidate;
                }
            }
            return null;
        }

        private bool OverlapsWithAnnotation(double topEdge, double bottomEdge, Annotation annotation)
        {
            double anotherTopEdge = annotation.Y + annotation.Height;
            double anotherBottomEdge = annotation.Y;
            
            // Only the candidate's two edges are tested, inclusive at both ends. For example, a
            // placed label at Y 10 with Height 2 spans 10 to 12, and a candidate with bottom 11
            // and top 13 overlaps because its bottom edge lies inside that span.
            return (topEdge <= anotherTopEdge && topEdge >= anotherBottomEdge) ||
                   (bottomEdge <= anotherTopEdge && bottomEdge >= anotherBottomEdge);
        }

        private double GetTotalHoursInChart()
        {
            double totalHours = 0;
            // Returns 0 when there are no series or no price points. Otherwise it returns the
            // hours between the Start of the first and last TIDataPoint.
            if (chart1.HasSeries() && _priceSeries.HasPoints())
            {
                var firstPoint = _priceSeries.Points.OfType<TIDataPoint>().First();
                var lastPoint = _priceSeries.Points.OfType<TIDataPoint>().Last();
                if (firstPoint != null && lastPoint != null)
                {
                    return (lastPoint.Start - firstPoint.Start).TotalHours;
                }
            }
            return totalHours;
        }

        /// <summary>
        /// Method to construct localized date label format.
        /// Considering date separater based on culture info and year format.
        /// In order to show svaed string on chart, svaing language based formatting.
        /// </summary>
        private string DateLabelFormat(bool yearIncluded = true)
        {
            var labelFormat = "M/d";
            DateTimeFormatInfo dateTimeFormat = CultureInfo.CurrentCulture.DateTimeFormat;
            string monthPlaceholder = dateTimeFormat.MonthDayPattern;
            string dateSeparator = dateTimeFormat.DateSeparator;
            // The first character of the culture's month-day pattern decides the order. For
            // example, en-US has the pattern "MMMM d" and the separator "/", so the result is
            // "M/d", then "M/d/yy" with the year.
            if (monthPlaceholder.Substring(0, 1).Equals("d")) // for few culture like arabic m/d will get messed up
            {
                labelFormat = "d" + dateSeparator + "M";
            }
            else
            {
                labelFormat = "M" + dateSeparator + "d";
            }
            if (yearIncluded == true)
            {
                // The year is appended as two digits after the same separator.
                labelFormat = labelFormat + dateSeparator + "yy";
            }

            return labelFormat;
        }

        /// <summary>
        /// Adds A vertical Line As gridline
        /// </summary>
        /// <param name="value"></param>
        /// <param name="alpha"></param>
        private void AddCustomVerticalGridline(double value, int alpha = 50)
        {
            try
            {
                
                // One line is added for each chart area, so the marker runs through every stacked
                // pane. Each area has its own try, so a failure in one pane does not stop the
                // others.
                foreach (var chartArea in chart1.ChartAreas.ToList())
                {
                    try
                    {
                        var annotation = new VerticalLineAnnotation();
                        annotation.X = value;
                        annotation.Y = chartArea.AxisY2.Minimum;
                        // With IsSizeAlwaysRelative false, X, Y and Height are in axis units. The
                        // line therefore starts at the pane's Y2 minimum and covers that pane's Y2
                        // span.
                        annotation.IsSizeAlwaysRelative = false;
                        var difference = chartArea.AxisY2.Maximum - chartArea.AxisY2.Minimum;
                        annotation.Height = ValidAnnotationHeightWidth(difference);
                        annotation.LineColor = Color.FromArgb(alpha, Color.Gray);
                        annotation.LineDashStyle = ChartDashStyle.Dash;
                        annotation.AxisX = chartArea.AxisX;
                        annotation.AxisY = chartArea.AxisY2;
                        annotation.Visible = true;
                        // The "gridline" tag sets these vertical lines apart from other
                        // annotations that code may look for.
                        annotation.Tag = "gridline";
                        chart1.Annotations.Add(annotation);
                        // SendToBack draws the line behind the series and labels.
                        annotation.SendToBack();
                    }
                    catch (Exception exc)
                    {
                        exc.StackTrace.ToString();
                    }
                }
                
            }
            catch (Exception ex)
            {
                ex.ToString();
            }
        }

        /// <summary>
        /// Adds custom horizontal gridline.
        /// </summary>
        /// <param name="value">The value.</param>
        private void AddCustomHorizontalGridline(double value, ChartArea chartArea)
        {
            // The line spans the area's current X bounds in axis units at price value. It carries
            // no Tag, so the next SetGridLines call removes it again.
            var annotation = new HorizontalLineAnnotation();
            annotation.X = chartArea.AxisX.Minimum;
            annotation.Y = value;
            annotation.IsSizeAlwaysRelative = false;
            annotation.Width = chartArea.AxisX.Maximum - chartArea.AxisX.Minimum;
            annotation.LineColor = Color.FromArgb(35, Color.Gray);
            annotation.LineDashStyle = ChartDashStyle.Dash;
            annotation.AxisX = chartArea.AxisX;
            annotation.AxisY = chartArea.AxisY2;
            annotation.Visible = true;
            chart1.Annotations.Add(annotation);
            annotation.SendToBack();
        }

        /// <summary>
        /// Sets the grid lines.
        /// </summary>
        public void SetGridLines()
        {
            try
            {
                // Every horizontal line is removed except those tagged as user lines, limit alerts
                // or orders. This clears the gridlines drawn by the previous call before new ones
                // are added.
                foreach (var annotation in chart1.Annotations.ToList())
                {
                    var horizontalLineAnnotation = annotation as HorizontalLineAnnotation;
                    if (horizontalLineAnnotation != null)
                    {
                        if (horizontalLineAnnotation.Tag == null ||
                            (horizontalLineAnnotation.Tag.ToString() != _userAnnotationTag &&
                             horizontalLineAnnotation.Tag.ToString() != "limitalert" &&
                             horizontalLineAnnotation.Tag.ToString() != ORDER_ANNOTATION_PREFIX))
                            chart1.Annotations.Remove(horizontalLineAnnotation);
                    }
                }

                Dictionary<string, List<Series>> seriesMapByChartArea = new Dictionary<string, List<Series>>();
                Dictionary<string, double> maxMapByChartArea = new Dictionary<string, double>();
                Dictionary<string, double> minMapByChartArea = new Dictionary<string, double>();

                foreach (var series in chart1.Series.ToList())
                {
                    string chartArea = series.ChartArea;
                    var seriesList = new List<Series>();
                    if (seriesMapByChartArea.ContainsKey(chartArea))
                    {
                        seriesList = seriesMapByChartArea[chartArea];
                    }

                    seriesList.Add(series);

                    // The variable named maxValue holds the smallest of all Y values, and minValue
                    // holds the largest. Only points whose first Y is not NaN are counted, and all
                    // Y values of a point are included, for example each price in a candle.
                    double maxValue = double.NaN;
                    if (series.HasPoints())
                    {
                        if (series.Points.Where(x => !double.IsNaN(x.YValues[0])).Count() > 0)
                        {
                            maxValue = series.Points.Where(x => !double.IsNaN(x.YValues[0])).Min(x => x.YValues.Min());
                        }
                    }
                    double minValue = double.NaN;
                    if (series.HasPoints())
                    {
                        if (series.Points.Where(x => !double.IsNaN(x.YValues[0])).Count() > 0)
                        {
                            minValue = series.Points.Where(x => !double.IsNaN(x.YValues[0])).Max(x => x.YValues.Max());
                        }
                    }

                    // maxMapByChartArea collects the largest value per area and minMapByChartArea
                    // the smallest. These are used only as fallbacks below when the axis bounds
                    // are NaN.
                    if (!double.IsNaN(minValue) &&
                        (!maxMapByChartArea.ContainsKey(chartArea) || maxMapByChartArea[chartArea] < minValue))
                        maxMapByChartArea[chartArea] = minValue;
                    if (!double.IsNaN(maxValue) &&
                        (!minMapByChartArea.ContainsKey(chartArea) || minMapByChartArea[chartArea] > maxValue))
                        minMapByChartArea[chartArea] = maxValue;
                }
                
                foreach (var chartArea in chart1.ChartAreas.ToList())
                {
                    // The built-in grids and labels are turned off and cleared on every area, so
                    // only the custom lines and labels drawn below show up.
                    chartArea.AxisX.MajorGrid.Enabled = false;
                    chartArea.AxisX.MinorGrid.Enabled = false;
                    chartArea.AxisY2.MajorGrid.Enabled = false;
                    chartArea.AxisY2.MinorGrid.Enabled = false;
                    chartArea.AxisY2.Interval = 0;
                    chartArea.AxisY2.CustomLabels.Clear();
                    if (_gridLineEnabled)
                    {

                        // Recalculating the scale makes the Y2 Minimum and Maximum read below
                        // current. If they are still NaN, the per-area data extremes stand in for
                        // them.
                        chartArea.RecalculateAxesScale();

                        double maximum2 = chartArea.AxisY2.Maximum;
                        if (double.IsNaN(maximum2) && maxMapByChartArea.ContainsKey(chartArea.Name))
                        {
                            maximum2 = maxMapByChartArea[chartArea.Name];
                        }

                        double minimum2 = chartArea.AxisY2.Minimum;
                        if (double.IsNaN(minimum2) && maxMapByChartArea.ContainsKey(chartArea.Name))
                        {
                            minimum2 = minMapByChartArea[chartArea.Name];
                        }

                        chartArea.AxisY2.IntervalOffset = maximum2;
                        chartArea.AxisY2.StripLines.Clear();
                        // Equal bounds are widened to a span of 1 before labels are computed.
                        if (maximum2 - minimum2 == 0)
                        {
                            maximum2 = minimum2 + 1;
                        }
                        SetGridLineCustomLabel(minimum2, maximum2, chartArea);
                    }
                }
            }
            catch (Exception ex)
            {
                ex.StackTrace.ToString();
            }
        }

        private void SetGridLineCustomLabel(double min, double max, ChartArea chartArea)
        {
            // The theme picks the default label color. When SelectedDateTextColor is set,
            // SelectedPriceTextColor is used instead.
            Color currentLabelColor = IsDarkTheme ? THEME_TEXTLABEL_COLOR_DARK : THEME_TEXTLABEL_COLOR_LIGHT;
            if (SelectedDateTextColor != Color.Empty)
            {
                currentLabelColor = SelectedPriceTextColor;
            }

            // Percentage labels apply only to the main price area in comparison mode. All other
            // areas get nice-scale labels.
            if (_chartArea == chartArea && IsComparisonPercentageMode())
            {
                SetGridLineCustomLabelWithPercentage(chartArea, currentLabelColor);
                return;
            }

            SetGridLineCustomLabelWithNiceScale(min, max, chartArea, currentLabelColor);
        }

        private void SetGridLineCustomLabelWithPercentage(ChartArea chartArea, Color currentLabelColor)
        {
            double anchorPoint = GetCurrentPrimaryAnchorPoint();
            // A zero anchor would make every percentage a division by zero, so no labels or lines
            // are drawn.
            if (anchorPoint == 0)
            {
                return;
            }

            double minimum = chartArea.AxisY2.Minimum;
            double maximum = chartArea.AxisY2.Maximum;
            // The axis span sets how many lines are drawn, while each line lies a further tenth of
            // the anchor price away from it.
            double step = (maximum - minimum) / 10;
            double distanceAbove = maximum - anchorPoint;
            double distanceBelow = minimum - anchorPoint;
            // Math.Round rounds halves to even. For example, with an axis of 90 to 130 and an
            // anchor of 100, the step is 4, lines above come to round(7.5) = 8 and lines below to
            // round(2.5) = 2.
            int linesAbove = (int)Math.Round(Math.Abs(distanceAbove / step));
            int linesBelow = (int)Math.Round(Math.Abs(distanceBelow / step));

            // Each label covers value ± CUSTOM_LABEL_OFFSET on the axis, so its text is centred on
            // the gridline. The anchor itself is labeled 0.00%.
            var zeroLabel = new CustomLabel(anchorPoint - CUSTOM_LABEL_OFFSET, anchorPoint + CUSTOM_LABEL_OFFSET, "0.00%", 0, LabelMarkStyle.None);
            zeroLabel.ForeColor = currentLabelColor;
            chartArea.AxisY2.CustomLabels.Add(zeroLabel);
            AddCustomHorizontalGridline(anchorPoint, chartArea);

            for (int index = 1; index <= linesAbove; index++)
            {
                double fraction = index / 10d;
                double value = anchorPoint * (1 + fraction);
                // Only levels inside the current scale view get a label and a line. In the example
                // above, 110, 120 and 130 are drawn, and 140 to 180 are skipped.
                if (chartArea.AxisY2.ScaleView.ViewMinimum <= value && value <= chartArea.AxisY2.ScaleView.ViewMaximum)
                {
                    // The percent is rounded to a whole number and then formatted with "F", which
                    // gives two decimals in the current culture, as in "10.00%".
                    string text = Math.Round(Math.Abs((value / anchorPoint - 1) * 100)).ToString("F") + "%";
                    var label = new CustomLabel(value - CUSTOM_LABEL_OFFSET, value + CUSTOM_LABEL_OFFSET, text, 0, LabelMarkStyle.None);
                    label.ForeColor = currentLabelColor;
                    chartArea.AxisY2.CustomLabels.Add(label);
                    AddCustomHorizontalGridline(value, chartArea);
                }
            }

            for (int index = 1; index <= linesBelow; index++)
            {
                double fraction = index / 10d;
                // Levels below the anchor step down by the same tenths, for example 90 and 80 for
                // an anchor of 100.
                double value = anchorPoint * (1 - fraction);
                if (chartArea.AxisY2.ScaleView.ViewMinimum <= value && value <= chartArea.AxisY2.ScaleView.ViewMaximum)
                {
                    double percentage = (value / anchorPoint - 1) * 100;
                    // The sign is written by hand in front of the rounded absolute value, giving
                    // text such as "-10.00%".
                    string text = "-" + Math.Round(Math.Abs(percentage)).ToString("F") + "%";
                    var label = new CustomLabel(value - CUSTOM_LABEL_OFFSET, value + CUSTOM_LABEL_OFFSET, text, 0, LabelMarkStyle.None);
                    label.ForeColor = currentLabelColor;
                    chartArea.AxisY2.CustomLabels.Add(label);
                    AddCustomHorizontalGridline(value, chartArea);
                }
            }
        }
        #endregion
    }
}
