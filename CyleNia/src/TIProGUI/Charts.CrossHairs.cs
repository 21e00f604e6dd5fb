/*
 * Positions and restyles a fixed set of chart annotations as the pointer moves. These are
 * crosshairs with price and date labels, dotted buy/short reference lines, a trend line, a
 * bar-description box, last-value labels for indicators in other chart areas, and the last-price
 * label. Incoming coordinates are axis values, placed on AxisX and AxisY2. The crosshair and
 * reference-line methods first recalculate the axis scale and clamp to the axis range. Each
 * annotation object is a field that is added to chart1.Annotations only when no annotation with
 * its name exists, so later calls just move and restyle it. DoCrossHairs also feeds the OHLC
 * status line through SetStatusSection. Most methods catch and discard their exceptions.
 */
using System;
using System.Linq;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Management;
using System.Windows.Forms;
using System.Windows.Forms.DataVisualization.Charting;
using CyleNia.MiscSupport;
using CyleNia.ZenbeLio;
using CyleNia.TIProGUI.Charting;
using Facebook;

namespace CyleNia.TIProGUI
{
    public partial class Charts : Form, IAcceptSymbolLinking, ISaveLayout, ISnapToGrid, IDemoMode, ICultureListener, IFont, IAccountStatusChanged, TopListRequest.Listener, IHandlesAIData, IContextMenuStrip, ISymbolLinkingChannel
    {
        #region EventHandlers

        /// <summary>
        /// ClientRectangle always starts at 0,0, so x and y must already be relative to the short
        /// menu control itself, not to the chart or the form.
        /// </summary>
        private bool HoveringOnShort(int x, int y)
        {
            if (_MenuToolBar.ShortMenu.ClientRectangle.Contains(x, y))
                return true;

            return false;
        }

        /// <summary>
        /// NaN means there is no usable position and is never treated as on the toolbar. A y
        /// exactly equal to the heart annotation's Y does not count either; only strictly greater
        /// values do.
        /// </summary>
        private bool DrawingOnToolbar(double y)
        {
            if (Double.IsNaN(y))
                return false;

            if (y > _heartAnnotation.Y)
                return true;

            return false;
        }

        /// <summary>
        /// The incoming y is in pixels and is turned into a percentage of chart height, so slider.Y
        /// is compared as a percentage too. Because bufferPercent / 2 is integer division, the band
        /// is 1 percent either side, not 1.5. For example, a chart 400 pixels high with y 200 gives
        /// yy 50, which matches only a slider.Y strictly between 49 and 51.
        /// </summary>
        private bool HoveringOnChartAreaSlider(double x, double y,  ChartAreaResizer slider)
        {
            //margin of error equals 3% of chart height
            Int32 bufferPercent = 3;
            double yy = (y / chart1.Height) * 100;

            if (yy > slider.Y - (bufferPercent/2) && yy < slider.Y + (bufferPercent / 2))
            {
                 return true;
            }

            return false;
        }

        /// <summary>
        /// Scans a snapshot list of the price points and compares XValue with exact double
        /// equality, so a value that is off by any fraction finds nothing and returns null. The
        /// first match is cast directly to TIDataPoint, which throws if that point is of another
        /// type.
        /// </summary>
        private TIDataPoint GetTIDataPoint(double xValue)
        {
            foreach (var dataPoint in _priceSeries.Points.ToList())
            {
                var point = dataPoint;
                if (point.XValue == xValue)
                {
                    return (TIDataPoint)point;
                }
            }

            return null;
        }

        /// <summary>
        /// The anchor in _lineAnnotation.X and Y is set outside this method. Here only the size is
        /// stretched from that anchor to the current point in axis units, since
        /// IsSizeAlwaysRelative is false. For example, anchor 10, 50 and a current point of 15, 48
        /// give a width of 5 and a height of -2. Exceptions are caught and dropped.
        /// </summary>
        private void DoLineAnnotation(double xValue, double yValue)
        {
            try
            {
                _lineAnnotation.Name = "trendLine";
                _lineAnnotation.IsSizeAlwaysRelative = false;
                _lineAnnotation.LineDashStyle = ChartDashStyle.Solid;
                _lineAnnotation.Width = xValue - _lineAnnotation.X;
                _lineAnnotation.Height = yValue - _lineAnnotation.Y;
                _lineAnnotation.LineColor = DEFAULT_ANNOTATION_COLOR;
                _lineAnnotation.AxisX = _chartArea.AxisX;
                _lineAnnotation.AxisY = _chartArea.AxisY2;
                _lineAnnotation.Visible = true;

                // The name lookup keeps the shared annotation from being added twice; later calls
                // only change the object already in the collection.
                if (chart1.Annotations.FindByName(_lineAnnotation.Name) == null)
                {
                    chart1.Annotations.Add(_lineAnnotation);
                }
            }
            catch (Exception ex)
            {
                var processingException = ex.ToString();
            }
        }

        /// <summary>
        /// Draws two dotted lines at the same clamped price across the full visible X range: red
        /// for short entry and green for buy entry. Each one is visible only while its matching
        /// toolbar annotation is the current drawing mode and _mouseInSide is true. Nothing is
        /// changed in PrimitiveMode.
        /// </summary>
        private void DoReferenceLine(double xValue, double yValue)
        {
            try
            {
                if (PrimitiveMode) return;
                // Axis Minimum and Maximum are read right after this call for clamping and line
                // width, so the scale is refreshed first.
                _chartArea.RecalculateAxesScale();

                // Clamping keeps the line inside the visible price range. With AxisY2 from 90 to
                // 100, a yValue of 120 becomes 100.
                if (yValue < _chartArea.AxisY2.Minimum)
                {
                    yValue = _chartArea.AxisY2.Minimum;
                }
                else if (yValue > _chartArea.AxisY2.Maximum)
                {
                    yValue = _chartArea.AxisY2.Maximum;
                }

                _shortReferenceLineHorizontal.Name = "shortReferenceLineHorizontal";
                _shortReferenceLineHorizontal.IsSizeAlwaysRelative = false;
                _shortReferenceLineHorizontal.LineDashStyle = ChartDashStyle.Dot;
                _shortReferenceLineHorizontal.X = _chartArea.AxisX.Minimum;
                _shortReferenceLineHorizontal.Y = yValue;
                _shortReferenceLineHorizontal.Width = _chartArea.AxisX.Maximum - _chartArea.AxisX.Minimum;
                _shortReferenceLineHorizontal.LineColor = Color.Red;
                _shortReferenceLineHorizontal.AxisX = _chartArea.AxisX;
                _shortReferenceLineHorizontal.AxisY = _chartArea.AxisY2;
                _shortReferenceLineHorizontal.Visible = _currentDrawingMode != null && _currentDrawingMode == _toolBarShortAnnotation && _mouseInSide;

                if (chart1.Annotations.FindByName(_shortReferenceLineHorizontal.Name) == null)
                {
                    // Inserting at index 0 puts the line ahead of annotations that are appended
                    // with Add, such as the trend line and the x-axis label.
                    chart1.Annotations.Insert(0, _shortReferenceLineHorizontal);
                }

                _buyReferenceLineHorizontal.Name = "buyReferenceLineHorizontal";
                _buyReferenceLineHorizontal.IsSizeAlwaysRelative = false;
                _buyReferenceLineHorizontal.LineDashStyle = ChartDashStyle.Dot;
                _buyReferenceLineHorizontal.X = _chartArea.AxisX.Minimum;
                _buyReferenceLineHorizontal.Y = yValue;
                _buyReferenceLineHorizontal.Width = _chartArea.AxisX.Maximum - _chartArea.AxisX.Minimum;
                _buyReferenceLineHorizontal.LineColor = Color.Green;
                _buyReferenceLineHorizontal.AxisX = _chartArea.AxisX;
                _buyReferenceLineHorizontal.AxisY = _chartArea.AxisY2;
                _buyReferenceLineHorizontal.Visible = _currentDrawingMode != null && _currentDrawingMode == _toolBarBuyAnnotation && _mouseInSide;

                if (chart1.Annotations.FindByName(_buyReferenceLineHorizontal.Name) == null)
                {
                    chart1.Annotations.Insert(0, _buyReferenceLineHorizontal);
                }

            }
            catch (Exception ex)
            {
                var processingException = ex.ToString();
            }
        }

        /// <summary>
        /// Moves the crosshairs to the pointer and updates the price label, the date label and the
        /// status line from the data point under the cursor. It does nothing in PrimitiveMode. Both
        /// coordinates are clamped to the current axis ranges first, so a pointer past the plot
        /// edge pins the lines to that edge.
        /// </summary>
        private void DoCrossHairs(double xValue, double yValue)
        {
            if (PrimitiveMode) return;
            try
            {
                _chartArea.RecalculateAxesScale();

                if (xValue < _chartArea.AxisX.Minimum)
                {
                    xValue = _chartArea.AxisX.Minimum;
                }
                else if (xValue > _chartArea.AxisX.Maximum)
                {
                    xValue = _chartArea.AxisX.Maximum;
                }

                if (yValue < _chartArea.AxisY2.Minimum)
                {
                    yValue = _chartArea.AxisY2.Minimum;
                }
                else if (yValue > _chartArea.AxisY2.Maximum)
                {
                    yValue = _chartArea.AxisY2.Maximum;
                }

                _crossHairsVertical.Name = @"crossHairsVertical";
                _crossHairsVertical.IsSizeAlwaysRelative = false;
                _crossHairsVertical.LineDashStyle = ChartDashStyle.Dash;
                // Rounding snaps the vertical line to a whole x value. Math.Round uses banker's
                // rounding, so 12.6 gives 13 and 12.5 gives 12.
                _crossHairsVertical.X = Math.Round(xValue, 0);
                _crossHairsVertical.Y = _chartArea.AxisY2.Minimum;
                _crossHairsVertical.Height = _chartArea.AxisY2.Maximum - _chartArea.AxisY2.Minimum;
                // The clamped but unrounded x is what gets stored for the context menu.
                _lastContextMenuLocationX = xValue;
                _crossHairsVertical.LineColor = LINE_COLOR;
                _crossHairsVertical.AxisX = _chartArea.AxisX;
                _crossHairsVertical.AxisY = _chartArea.AxisY2;
                _crossHairsVertical.Visible = _crossHairsEnabled;

                _crossHairsHorizontal.Name = @"crossHairsHorizontal";
                _crossHairsHorizontal.IsSizeAlwaysRelative = false;
                _crossHairsHorizontal.LineDashStyle = ChartDashStyle.Dash;
                _crossHairsHorizontal.X = _chartArea.AxisX.Minimum;
                _crossHairsHorizontal.Y = yValue;
                _crossHairsHorizontal.Width = _chartArea.AxisX.Maximum - _chartArea.AxisX.Minimum;
                _crossHairsHorizontal.LineColor = LINE_COLOR;
                _crossHairsHorizontal.AxisX = _chartArea.AxisX;
                _crossHairsHorizontal.AxisY = _chartArea.AxisY2;
                _crossHairsHorizontal.Visible = _crossHairsEnabled;

                if (chart1.Annotations.FindByName(_crossHairsVertical.Name) == null)
                {
                    chart1.Annotations.Insert(0, _crossHairsVertical);
                }

                if (chart1.Annotations.FindByName(_crossHairsHorizontal.Name) == null)
                {
                    chart1.Annotations.Insert(0, _crossHairsHorizontal);
                }

                // y axis label
                _yAxisAnnotation.Name = "yAxisAnnotation";
                // Tag keeps the raw clamped price, while Text holds the formatted string chosen by
                // GetPriceFormat for this value.
                _yAxisAnnotation.Tag = yValue;
                _yAxisAnnotation.Text = GetCrossHairYAxisAnnotationText(yValue);
                _yAxisAnnotation.X = _chartArea.AxisX.Maximum;
                SizeF priceSize = MeasureChartText(_yAxisAnnotation.Text, _yAxisAnnotation.Font);
                // The label's Y comes from the measured text height as well as the price, so the
                // font must be set before measuring.
                _yAxisAnnotation.Y = GetTextAnnotationYPosition(priceSize.Height, yValue, _chartArea.AxisY2);
                // The same clamped price is recorded as both the context-menu location and the
                // last price clicked.
                _lastContextMenuLocationY = yValue;
                _lastPriceClicked = yValue;
                _yAxisAnnotation.IsSizeAlwaysRelative = false;
                _yAxisAnnotation.BackColor = LINE_COLOR;
                _yAxisAnnotation.LineWidth = 0;
                _yAxisAnnotation.ForeColor = Color.White;
                _yAxisAnnotation.AxisX = _chartArea.AxisX;
                _yAxisAnnotation.AxisY = _chartArea.AxisY2;

                SizePriceAnnotation(_yAxisAnnotation);

                // The price label is hidden while the chart is in comparison percentage mode.
                _yAxisAnnotation.Visible = !IsComparisonPercentageMode();
                _yAxisAnnotation.BringToFront();

                // x axis label
                _xAxisAnnotation.Name = "xAxisAnnotation";
                _barDescriptionAnnotation.Name = "barDescriptionAnnotation";

                // When no data point exists at this x, the date label, status line and
                // bar-description state are left exactly as the previous hover set them.
                var statusLineData = GetDataPoint(xValue);
                if (statusLineData != null)
                {
                    _xAxisAnnotation.Text = statusLineData.Start.ToString(GetAnnotationDateFormat());
                    _xAxisAnnotation.Tag = xValue;
                    MeasureChartText(_xAxisAnnotation.Text, _xAxisAnnotation.Font);
                    _xAxisAnnotation.IsSizeAlwaysRelative = false;
                    _xAxisAnnotation.BackColor = LINE_COLOR;
                    _xAxisAnnotation.LineWidth = 0;
                    _xAxisAnnotation.ForeColor = Color.White;
                    _xAxisAnnotation.AxisX = _chartArea.AxisX;
                    _xAxisAnnotation.AxisY = _chartArea.AxisY2;
                    _xAxisAnnotation.Visible = true;
                    _xAxisAnnotation.BringToFront();

                    SizeDateAnnotation(_xAxisAnnotation);

                    SetStatusSection(statusLineData);

                    _lastHoveredDataPoint = statusLineData;

                    // Color.Empty means no background color has been chosen, so the dark or light
                    // theme default is used instead.
                    if (SelectedChartBackgroundColor != Color.Empty)
                    {
                        SetSeriesBackgroundColor(SelectedChartBackgroundColor);
                    }
                    else
                    {
                        var backgroundColor = IsDarkTheme ? THEME_BACKGROUND_COLOR_DARK : THEME_BACKGROUND_COLOR_LIGHT;
                        SetSeriesBackgroundColor(backgroundColor);
                    }

                    StyleStatusSection();
                    // The floating bar description is hidden whenever a data point is under the
                    // cursor, because the status line is showing that bar.
                    _barDescriptionAnnotation.Visible = false;
                }



                // The date label is appended to the end, while the price label goes to the index
                // given by GetInsertionIndex. SetAnnotationZOrder then runs after both insertions.
                if (chart1.Annotations.FindByName(_xAxisAnnotation.Name) == null)
                {
                    chart1.Annotations.Add(_xAxisAnnotation);
                }

                if (chart1.Annotations.FindByName(_yAxisAnnotation.Name) == null)
                {
                    chart1.Annotations.Insert(GetInsertionIndex(_yAxisAnnotation), _yAxisAnnotation);
                }

                SetAnnotationZOrder();
            }
            catch (Exception ex)
            {
                // A failure partway through is swallowed, so any annotation changes made before it
                // stay in place.
                var processingException = ex.ToString();
            }
        }

        /// <summary>
        /// The format is chosen from the value itself, so prices of different sizes can show
        /// different decimal counts.
        /// </summary>
        private string GetCrossHairYAxisAnnotationText(double yValue)
        {
            return yValue.ToString(GetPriceFormat(yValue));
        }

        /// <summary>
        /// flowLayoutPanelStatusLine.Tag caches the point last shown. A null Tag means the labels
        /// have not been built, so the full label set is created first. The second block then fills
        /// in the text and sets Tag, which is what marks the panel as built. On later calls only
        /// the text of the existing labels changes, and only when a different point arrives.
        /// </summary>
        private void SetStatusSection(TIDataPoint point)
        {
            var lastStatusLineUpdate = flowLayoutPanelStatusLine.Tag as TIDataPoint;

            if (lastStatusLineUpdate == null)
            {
                ResetStatusLine();

                // Turning off wrapping keeps all the status labels on a single row.
                flowLayoutPanelStatusLine.WrapContents = false;

                _dateLabel = new StatusLabel(point.Start.ToString(GetAnnotationDateFormatLong(true)), StatusLabelType.DateTime, _isDarkTheme, SelectedStatusLineTextColor, SelectedPriceTextColor);
                _openHeaderLabel = new StatusLabel("O", StatusLabelType.Header, _isDarkTheme, SelectedStatusLineTextColor, SelectedPriceTextColor);
                _openLabel = new StatusLabel(point.Open.ToString(GetPriceFormat(point.Open)), StatusLabelType.OHLC, _isDarkTheme, SelectedStatusLineTextColor, SelectedPriceTextColor);
                _highHeaderLabel = new StatusLabel("H", StatusLabelType.Header, _isDarkTheme, SelectedStatusLineTextColor, SelectedPriceTextColor);
                _highLabel = new StatusLabel(point.High.ToString(GetPriceFormat(point.High)), StatusLabelType.OHLC, _isDarkTheme, SelectedStatusLineTextColor, SelectedPriceTextColor);
                _lowHeaderLabel = new StatusLabel("L", StatusLabelType.Header, _isDarkTheme, SelectedStatusLineTextColor, SelectedPriceTextColor);
                _lowLabel = new StatusLabel(point.Low.ToString(GetPriceFormat(point.Low)), StatusLabelType.OHLC, _isDarkTheme, SelectedStatusLineTextColor, SelectedPriceTextColor);
                _closeHeaderLabel = new StatusLabel("C", StatusLabelType.Header, _isDarkTheme, SelectedStatusLineTextColor, SelectedPriceTextColor);
                _closeLabel = new StatusLabel(point.Close.ToString(GetPriceFormat(point.Close)), StatusLabelType.OHLC, _isDarkTheme, SelectedStatusLineTextColor, SelectedPriceTextColor);

                flowLayoutPanelStatusLine.Controls.Add(_dateLabel);
                flowLayoutPanelStatusLine.Controls.Add(_openHeaderLabel);
                flowLayoutPanelStatusLine.Controls.Add(_openLabel);
                flowLayoutPanelStatusLine.Controls.Add(_highHeaderLabel);
                flowLayoutPanelStatusLine.Controls.Add(_highLabel);
                flowLayoutPanelStatusLine.Controls.Add(_lowHeaderLabel);
                flowLayoutPanelStatusLine.Controls.Add(_lowLabel);
                flowLayoutPanelStatusLine.Controls.Add(_closeHeaderLabel);
                flowLayoutPanelStatusLine.Controls.Add(_closeLabel);

                // The dictionary maps each extra data point to its value label, so the update loop
                // below can find it. It is rebuilt together with the labels.
                _extraStatusLabels.Clear();
                var showGoNoGoStatus = ChartGlobalSettings.Charts.SHOW_GO_NO_GO_STATUS_LINE;
                foreach (var extraPoint in _extraDataPoints.ToList())
                {
                    // An extra point gets labels when it has no indicator, when its indicator's
                    // resolved name is not the Go level bar name (compared ignoring case), or when
                    // the global Go/No-Go status-line setting is on.
                    if (extraPoint.ChartIndicator == null || !extraPoint.ChartIndicator.ResolvedReferenceName().EqualsIgnoreCase(GoLevelBarIndicator.Name) || showGoNoGoStatus)
                    {
                        var statusLabel = new StatusLabel(extraPoint.FriendlyName, StatusLabelType.ExtraHeader, _isDarkTheme, SelectedStatusLineTextColor, SelectedPriceTextColor);
                        flowLayoutPanelStatusLine.Controls.Add(statusLabel);

                        // A missing row key gives NaN, and NaN is shown as empty text rather than
                        // a number.
                        double rowValue = point.RowData.GetAsDouble(extraPoint.RowDataKey, double.NaN);
                        string text = "";
                        if (!double.IsNaN(rowValue))
                        {
                            text = rowValue.ToFriendlyString();
                        }

                        var extraText = new StatusLabel(text, StatusLabelType.ExtraValue, _isDarkTheme, SelectedStatusLineTextColor, SelectedPriceTextColor, point.GetIndicatorPoint(extraPoint.ChartIndicator));

                        flowLayoutPanelStatusLine.Controls.Add(extraText);
                        _extraStatusLabels.Add(extraPoint, extraText);
                    }
                }

            }

            // This block runs on the first build and whenever the hovered point is a different
            // one.
            if (lastStatusLineUpdate == null || point != lastStatusLineUpdate)
            {
                flowLayoutPanelStatusLine.Tag = point;

                _dateLabel.SetText(point.Start.ToString(GetAnnotationDateFormatLong(true)));
                _dateLabel.Visible = true;
                _openLabel.SetText(point.Open.ToString(GetPriceFormat(point.Open)));
                _openLabel.Visible = true;
                _highLabel.SetText(point.High.ToString(GetPriceFormat(point.High)));
                _highLabel.Visible = true;
                _lowLabel.SetText(point.Low.ToString(GetPriceFormat(point.Low)));
                _lowLabel.Visible = true;
                _closeLabel.SetText(point.Close.ToString(GetPriceFormat(point.Close)));

                foreach (var extraPoint in _extraDataPoints.ToList())
                {
                    double rowValue = point.RowData.GetAsDouble(extraPoint.RowDataKey, double.NaN);
                    string text = "";
                    if (!double.IsNaN(rowValue))
                    {
                        text = rowValue.ToFriendlyString();
                    }

                    // Extra points filtered out during the build have no label, so the ContainsKey
                    // check skips them.
                    if (_extraStatusLabels.ContainsKey(extraPoint))
                    {
                        _extraStatusLabels[extraPoint].SetText(text);
                        _extraStatusLabels[extraPoint].Visible = true;
                    }
                }

                // Refresh repaints the panel right away instead of waiting for the next paint
                // message.
                flowLayoutPanelStatusLine.Refresh();
            }
        }

        /// <summary>
        /// Builds a multi-line text of date, open, high, low and close, one per line. Each extra
        /// data point is appended as ", FriendlyName: value" onto the close line, so that line
        /// grows with the number of extra points.
        /// </summary>
        private string GetBarDescription(TIDataPoint point)
        {
            string barDescription = "D: " + point.Start.ToString(GetAnnotationDateFormatLong(false)) +
                                    "\nO: " + point.Open.ToString(GetPriceFormat(point.Open)) +
                                    "\nH: " + point.High.ToString(GetPriceFormat(point.High)) +
                                    "\nL: " + point.Low.ToString(GetPriceFormat(point.Low)) +
                                    "\nC: " + point.Close.ToString(GetPriceFormat(point.Close));

            var index = _priceSeries.Points.IndexOf(point);
            foreach (var extraPoint in _extraDataPoints.ToList())
            {
                barDescription += $", {extraPoint.FriendlyName}: {point.RowData.GetAsDouble(extraPoint.RowDataKey).ToFriendlyString()}";
            }
            return barDescription;
        }

        /// <summary>
        /// Colors come from the current watermark and bar-description fields, so this must run
        /// again after those fields change.
        /// </summary>
        private void SetBarDescriptionTheme()
        {
            _barDescriptionAnnotation.BackColor = _watermarkColor;
            _barDescriptionAnnotation.ForeColor = _barDescriptionForeColor;
        }

        /// <summary>
        /// Compares the top placement (normal) with the bottom placement (flipped) by counting how
        /// many price bars each would cover. The top is kept if it covers nothing or covers fewer
        /// bars than the bottom. Normal 0 and flipped 4 keeps the top, normal 3 and flipped 5 keeps
        /// the top, and normal 3 and flipped 1 flips it. A tie such as 2 and 2 also flips it.
        /// </summary>
        public void SetBarDescriptionLocation()
        {
            var normalPointsObstructed = GetPointsPartiallyHidden(GetBarDescriptionRectangle(true));
            var flippedPointsObstructed = GetPointsPartiallyHidden(GetBarDescriptionRectangle(false));

            _barDescriptionNormal = normalPointsObstructed == 0 || flippedPointsObstructed > normalPointsObstructed;
        }

        /// <summary>
        /// The rectangle is in axis units. A point counts when its XValue is at or left of the
        /// right edge and its High or Low lies strictly inside the vertical span. The left edge is
        /// not checked. A bar that spans the whole box without either end inside is not counted:
        /// with a span from 100 to 110, a bar from 95 to 115 adds nothing.
        /// </summary>
        private int GetPointsPartiallyHidden(ChartRectangle rectangle)
        {
            var pointsHidden = 0;
            var y = rectangle.Y + rectangle.Height;
            var yy = rectangle.Y;
            var xx = rectangle.X + rectangle.Width;

            foreach (var point in _priceSeries.Points.OfType<TIDataPoint>().ToList())
            {
                if (point.XValue <= xx)
                {
                    if ((point.High < y && point.High > yy || point.Low < y && point.Low > yy))
                    {
                        pointsHidden += 1;
                    }
                }
            }

            return pointsHidden;
        }

        /// <summary>
        /// Measures the description text, enlarges it by 10 percent, and turns that pixel size and
        /// a 5-pixel margin into axis units. The box is then anchored at the left edge. For
        /// example, with AxisY2 from 100 to 200, a height of 10 and a margin of 2, the top
        /// placement gets y 188 and the bottom placement gets y 102.
        /// </summary>
        private ChartRectangle GetBarDescriptionRectangle(bool normal)
        {
            var buffer = 5;
            var barDescriptionTextSize = MeasureChartText(_barDescriptionAnnotation.Text, _barDescriptionAnnotation.Font);
            var yAxis = _chartArea.AxisY2;
            var xAxis = _chartArea.AxisX;
            var barDescriptionHeight = barDescriptionTextSize.Height * 1.1;
            var barDescriptionHeightInAxis = GetAxisDistance(barDescriptionHeight, yAxis);
            var barDescriptionWidth = barDescriptionTextSize.Width * 1.1;
            var barDescriptionWidthInAxis = GetAxisDistance(barDescriptionWidth, xAxis);
            var bufferInYAxis = GetAxisDistance(buffer, yAxis);
            var bufferInXAxis = GetAxisDistance(buffer, xAxis);

            var x = xAxis.Minimum + bufferInXAxis;
            var y = yAxis.Maximum - barDescriptionHeightInAxis - bufferInYAxis;

            if (!normal)
            {
                y = yAxis.Minimum + bufferInYAxis;
            }

            return new ChartRectangle(x, y, barDescriptionWidthInAxis, barDescriptionHeightInAxis);
        }

        /// <summary>
        /// Applies the chosen placement. The box is shown only when the description is switched on
        /// and it covers less than 30 percent of both axis ranges. A width of 40 on an X range of
        /// 100 is 40 percent, so the box is hidden.
        /// </summary>
        public void SizeBarDescription()
        {
            var rectangle = GetBarDescriptionRectangle(_barDescriptionNormal);
            _barDescriptionAnnotation.Width = rectangle.Width;
            _barDescriptionAnnotation.Height = rectangle.Height;
            _barDescriptionAnnotation.X = rectangle.X;
            _barDescriptionAnnotation.Y = rectangle.Y;

            var xAxisPercentage = GetPercentOfAxisDistance(rectangle.Width, chart1.ChartAreas[0].AxisX);
            var yAxisPercentage = GetPercentOfAxisDistance(rectangle.Height, chart1.ChartAreas[0].AxisY2);

            if (_showBarDescription)
            {
                _barDescriptionAnnotation.Visible = xAxisPercentage < 30 && yAxisPercentage < 30;
            }
            else
            {
                _barDescriptionAnnotation.Visible = false;
            }
        }

        /// <summary>
        /// Gives the share of the axis range as a percentage, or 0 if reading the axis throws. A
        /// zero range gives infinity or NaN from double division, not an exception, and either
        /// value fails the under-30 test in SizeBarDescription.
        /// </summary>
        private double GetPercentOfAxisDistance(double axisPoints, Axis axis)
        {
            try
            {
                var axisMinimum = axis.Minimum;
                var axisRange = axis.Maximum - axisMinimum;

                return (axisPoints / (axisRange)) * 100;
            }
            catch
            {
            }
            return 0;
        }

        /// <summary>
        /// Turns a pixel length into axis units by moving that many pixels from a fixed axis end
        /// and reading the value there. The X axis measures rightwards from Minimum. The Y axis
        /// measures downwards from the pixel position of Maximum, which makes Maximum minus the
        /// result positive. With X from 0 to 100 drawn over pixels 50 to 450, 20 pixels maps to
        /// value 5. The method returns 0 for a null axis, a minimized window, a NaN maximum, an
        /// infinite result or an exception.
        /// </summary>
        private double GetAxisDistance(double pixels, Axis axis)
        {
            if (axis == null || WindowState == FormWindowState.Minimized) return 0;

            try
            {
                if (axis.AxisName == AxisName.X && !double.IsNaN(axis.Maximum))
                {
                    var addedPixelsInAxis = Math.Abs(axis.ValueToPixelPosition(axis.Minimum)) + pixels;
                    var result = (axis.PixelPositionToValue(addedPixelsInAxis) - axis.Minimum);
                    return double.IsInfinity(result) ? 0 : result;
                }
                else if (!double.IsNaN(axis.Maximum))
                {
                    var addedPixelsInAxis = Math.Abs(axis.ValueToPixelPosition(axis.Maximum)) + pixels;
                    var axisResult = axis.PixelPositionToValue(addedPixelsInAxis);
                    var resultValue = axis.Maximum - axisResult;
                    return double.IsInfinity(resultValue) ? 0 : resultValue;
                }
            }
            catch (Exception ex)
            {
                var stackTrace = ex.StackTrace;
            }
            return 0;
        }

        private void SetIndicatorAnnotations()
        {
            if (PrimitiveMode) return;
            TIDataPoint lastPoint = null;
            // Future points take priority, and the first entry of the last future row is used.
            // Otherwise the last real price point is used. If neither exists, no label is updated.
            if (_futurePricePoints.Count > 0)
            {
                lastPoint = _futurePricePoints.Last()[0] as TIDataPoint;
            }
            else if (chart1.HasSeries() && _priceSeries.HasPoints())
            {
                lastPoint = _priceSeries.Points.Last() as TIDataPoint;
            }

            if (lastPoint != null)
            {
                // i counts only indicators outside the main chart area, and the name built from it
                // is assigned only when an annotation is first created, so existing labels keep
                // their names.
                int i = 0;
                var nonMainPaneIndicators = CurrentChartIndicators.ToList();

                foreach (var chartIndicator in nonMainPaneIndicators)
                {
                    // Indicators drawn in the main price area are skipped; only separate panes get
                    // a last-value label.
                    if (chartIndicator.ChartArea != _chartArea)
                    {
                        var lastChartIndicatorValue = lastPoint.GetIndicatorValue(chartIndicator);
                        // The label color depends on the indicator's last value and on whether the
                        // last bar is an up bar. The text color is derived from that color through
                        // GradientInfo.AltColor.
                        var chartIndicatorColor = Charts.TIDataPoint.GetIndicatorColor(chartIndicator, lastChartIndicatorValue, lastPoint.IsUpBar());

                        var indicatorLastPrice = new YAxisLabelAnnotation();
                        if (_indicatorAnnotations.ContainsKey(chartIndicator))
                        {
                            indicatorLastPrice = _indicatorAnnotations[chartIndicator];
                        }
                        else
                        {
                            indicatorLastPrice.Name = $"yaxis-indicator-{i}";
                            _indicatorAnnotations[chartIndicator] = indicatorLastPrice;
                        }

                        indicatorLastPrice.ChartArea = chartIndicator.ChartArea;
                        indicatorLastPrice.AxisX = chartIndicator.ChartArea.AxisX;
                        indicatorLastPrice.AxisY = chartIndicator.ChartArea.AxisY2;
                        indicatorLastPrice.BackColor = chartIndicatorColor;
                        indicatorLastPrice.ForeColor = GradientInfo.AltColor(chartIndicatorColor);
                        indicatorLastPrice.Tag = lastChartIndicatorValue;

                        SetCustomPriceAnnotation(indicatorLastPrice, lastChartIndicatorValue, lastChartIndicatorValue.ToFriendlyString(), indicatorLastPrice.AxisX, indicatorLastPrice.AxisY);

                        i += 1;
                    }
                }
            }
        }

        private void SetLastPriceAnnotation(bool clear = false)
        {
            // The whole body runs as a delegate passed to MiscHelper.BeginInvokeIfRequired with
            // this form, and any exception inside it is caught and dropped.
            MiscHelper.BeginInvokeIfRequired(this, delegate
            {
                try
                {
                    var lastPrice = GetLastPrice();
                    if (_chartDrawn)
                    {
                        // clear forces a rebuild by removing the label first. Without clear, a
                        // label already in the collection is left as it is and is not updated
                        // here.
                        if (clear && chart1.Annotations.Contains(_lastPriceAnnotation))
                        {
                            chart1.Annotations.Remove(_lastPriceAnnotation);
                        }
                        if (!chart1.Annotations.Contains(_lastPriceAnnotation))
                        {
                            _chartArea.RecalculateAxesScale();
                            // A last price of zero or below adds no label. The script bridge below
                            // is still called with that value.
                            if (lastPrice > 0)
                            {
                                _lastPriceAnnotation.Name = "lastPriceAnnotation";
                                _lastPriceAnnotation.Tag = GetLastPriceTag(lastPrice);
                                _lastPriceAnnotation.Font = GetLastPriceFont();
                                _lastPriceAnnotation.Alignment = GetLastPriceAlignment();
                                _lastPriceAnnotation.Text = GetPrimarySymbolLastPriceOrPercentage(lastPrice, null, true);
                                _lastPriceAnnotation.X = _chartArea.AxisX.Maximum;
                                var measure = MeasureChartText(_lastPriceAnnotation.Text, _lastPriceAnnotation.Font);

                                // The price axis is widened to include the last price so the label
                                // is never placed outside the range. With AxisY2 from 90 to 100, a
                                // last price of 102 raises Maximum to 102.
                                if (_chartArea.AxisY2.Maximum < lastPrice)
                                {
                                    _chartArea.AxisY2.Maximum = lastPrice;
                                }

                                if (_chartArea.AxisY2.Minimum > lastPrice)
                                {
                                    _chartArea.AxisY2.Minimum = lastPrice;
                                }

                                _lastPriceAnnotation.Y = GetTextAnnotationYPosition(measure.Height, lastPrice, _chartArea.AxisY2);
                                // The computed position is also saved as PreferredYValue before
                                // ArrangeYAxisLabels may move labels around.
                                _lastPriceAnnotation.PreferredYValue = _lastPriceAnnotation.Y;
                                _lastPriceAnnotation.IsSizeAlwaysRelative = false;
                                _lastPriceAnnotation.BackColor = GetLastPriceForeColor();
                                _lastPriceAnnotation.Width = measure.Width;
                                _lastPriceAnnotation.LineWidth = 1;
                                _lastPriceAnnotation.LineColor = LINE_COLOR;
                                _lastPriceAnnotation.ForeColor = Color.White;
                                _lastPriceAnnotation.AxisX = _chartArea.AxisX;
                                _lastPriceAnnotation.AxisY = _chartArea.AxisY2;
                                _lastPriceAnnotation.Height = Double.NaN;

                                SizePriceAnnotation(_lastPriceAnnotation);
                                _lastPriceAnnotation.Visible = true;

                                // The insertion index comes from GetInsertionIndex, and
                                // SetAnnotationZOrder and ArrangeYAxisLabels then run with the new
                                // label already in the collection.
                                var index = GetInsertionIndex(_lastPriceAnnotation);
                                chart1.Annotations.Insert(index, _lastPriceAnnotation);

                                SetAnnotationZOrder();

                                ArrangeYAxisLabels();


                                UpdateCurrentPositionLabelPanel();
                            }
                        }
                    }
                    //Update JS Legend
                    _chartJSBridgeExcuteScript?.ExecuteUpdateLastPriceData(lastPrice);
                }
                catch (Exception ex)
                {
                    var processingException = ex.ToString();
                }
            });
        }

        private object GetLastPriceTag(double lastPrice)
        {
            // In comparison percentage mode the tag is null instead of the numeric price.
            if (IsComparisonPercentageMode()) return null;
            return lastPrice;
        }

        private ContentAlignment GetLastPriceAlignment()
        {
            // In comparison percentage mode the text is left-aligned; otherwise it is centered.
            if (IsComparisonPercentageMode()) return ContentAlignment.MiddleLeft;
            return ContentAlignment.MiddleCenter;
        }

        private Font GetLastPriceFont()
        {
            // Percentage mode uses 7pt, or 6.5pt when Symbol has four or more characters;
            // otherwise 8pt is used. A new Font object is created on every call.
            if (IsComparisonPercentageMode())
            {
                var fontSize = 7f;
                if (this.Symbol.Length >= 4) fontSize = 6.5f;
                return new Font(FontFamily.GenericSansSerif, fontSize, FontStyle.Regular);
            }

            return new Font(FontFamily.GenericSansSerif, 8, FontStyle.Regular);
        }

        private Color GetLastPriceForeColor()
        {
            // In percentage mode the label takes the current chart type's line color; otherwise it
            // is lime green.
            if (IsComparisonPercentageMode()) return GetCurrentChartTypeLineColor();
            return Color.LimeGreen;
        }

        #endregion EventHandlers
    }
}
